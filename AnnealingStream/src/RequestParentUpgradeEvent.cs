/*
 * Promotes the sender from potential child to full child for a topic. The parent refuses with
 * RefusedAsParentEvent if it has no such topic or if the sender is neither a potential nor a full
 * child. Otherwise it upgrades the sender and replies ConfirmAsParentEvent.
 */
using System.Runtime.Serialization;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

using AnnealingStream;

namespace AnnealingStream{
	/**
	 * This event indicates the parent that we are switching to him
	 */ 
	class RequestParentUpgradeEvent : Event, IFastSerializable {

		TopicId topic;
		
		public RequestParentUpgradeEvent(FastSerializationInfo info, StreamingContext context) : base(info,context) {
			
			SerializationReader reader = SerializationReader.GetReader(info, "RequestParentUpgradeEvent");
			
            this.topic = (TopicId)reader.ReadObject(typeof(TopicId));
		    
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context){
			base.GetObjectData(info, context);
    		SerializationWriter writer = SerializationWriter.GetWriter();

            writer.WriteObject(topic);
			
			writer.AddToInfo(info, "RequestParentUpgradeEvent");
		}

		public RequestParentUpgradeEvent(TopicId topic) {
            this.topic = topic;
		}

		public override void Deliver(Application app, Node node) {

		    //Upgrades a potential child to a full child
			StripeJunction stripanode = (StripeJunction) app;
            Topic topicobj = stripanode.Topics.GetTopic(topic);

            // Accepting a sender that is already a full child means a repeated request is
            // confirmed again instead of refused.
            if(topicobj == null || !(topicobj.ContainsPotentialChild(Source) || topicobj.ContainsFullChild(Source))) {
		    	stripanode.state.SendEventNode(Source, new RefusedAsParentEvent(topic), stripanode);
		    } else {
		    	topicobj.UpgradePotentialChildToFullChild(Source, stripanode);
		    	stripanode.state.SendEventNode(Source, new ConfirmAsParentEvent(topic), stripanode);
		    }
		}

	}
}
