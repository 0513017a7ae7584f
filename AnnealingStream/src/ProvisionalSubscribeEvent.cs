/*
 * A request from another node to become a potential child for a topic, with the topic as its only
 * serialized field. On delivery the node accepts only when it has spare capacity and the topic
 * equals the stripe its forwarding strategy says to forward, with both cast to NodeId. It then
 * records the sender as a potential child and replies AcceptedAsPotentialChildEvent. Otherwise it
 * replies RefusedAsPotentialChildEvent.
 */
using System.Runtime.Serialization;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

using AnnealingStream;

namespace AnnealingStream{
	class ProvisionalSubscribeEvent : Event, IFastSerializable {

		TopicId topic;
		
		public ProvisionalSubscribeEvent(FastSerializationInfo info, StreamingContext context) : base(info,context) {
			SerializationReader reader = SerializationReader.GetReader(info, "ProvisionalSubscribeEvent");
            this.topic = (TopicId)reader.ReadObject(typeof(TopicId));
        
        }

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context){
			base.GetObjectData(info, context);
			SerializationWriter writer = SerializationWriter.GetWriter();

            writer.WriteObject(topic);
            
			writer.AddToInfo(info, "ProvisionalSubscribeEvent");
		}

		public ProvisionalSubscribeEvent(TopicId topic) {
            this.topic = topic;
		}

		public override void Deliver(Application app, Node node) {
	
			StripeJunction stripanode = (StripeJunction)app;
		
			//Check whether we have spare capacity for it
			if(stripanode.SpareCapacity > 0 && (NodeId)topic == (NodeId)stripanode.forwardingStrategy.StripeToForward()) {
			    // GetTopic's result is used without a null check, so the node must already hold
			    // this topic.
			    stripanode.Topics.GetTopic(topic).AddPotentialChild(Source, stripanode);
			    stripanode.state.SendEventNode(Source, new AcceptedAsPotentialChildEvent(topic), stripanode);
			} else {
			    stripanode.state.SendEventNode(Source, new RefusedAsPotentialChildEvent(topic), stripanode);
			}
		}

	}
}
