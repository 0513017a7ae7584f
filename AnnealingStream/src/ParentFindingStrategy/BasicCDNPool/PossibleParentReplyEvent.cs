/*
 * A network reply that offers a candidate parent for a topic. Version, candidate and topic are
 * written in that order and must be read back the same way. On delivery a null candidate is
 * ignored. Otherwise the candidate goes to the node metrics with the value 5000, and it is passed
 * on to the parent finder only if that call returns true.
 */
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;
using System.Runtime.Serialization;

using AnnealingStream;

namespace AnnealingStream.ParentFindingStrategy.BasicCDNPool{
	public class PossibleParentReplyEvent  : Event, IFastSerializable{

		public int version; //Not used (yet)
		public NodeIdAddressBind possParent; //Possible parent
		public TopicId topic; //Topic the parent is for

		public PossibleParentReplyEvent(FastSerializationInfo info, StreamingContext context) : base(info,context) {
			SerializationReader reader = SerializationReader.GetReader(info, "PossibleParentReplyEvent");
			
			this.version = reader.ReadInt32();
			this.possParent = (NodeIdAddressBind)reader.ReadObject(typeof(NodeIdAddressBind));
			this.topic = (TopicId)reader.ReadObject(typeof(TopicId));
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context){
			base.GetObjectData(info, context);
			SerializationWriter writer = SerializationWriter.GetWriter();

			writer.Write(version);
			writer.WriteObject(possParent);
			writer.WriteObject(topic);
			
			writer.AddToInfo(info, "PossibleParentReplyEvent");
		}

		public PossibleParentReplyEvent(int version, NodeIdAddressBind possParent, TopicId topic) {
			this.version = version;
			this.possParent = possParent;
			this.topic = topic;
		}

		public override void Deliver(Application app, Node node) {
			StripeJunction stripanode = (StripeJunction)app;
			if(possParent == null)
				return;

			// The cast assumes the node's parent-finding strategy is a BasicCDNPoolParentFinder;
			// any other strategy makes it throw InvalidCastException.
			if(stripanode.nodeMetrics.AddNode(possParent, 5000)) {
				((BasicCDNPoolParentFinder)stripanode.parentFindingStrategy).GotParent(topic, possParent);
			}
		}
	}
}
