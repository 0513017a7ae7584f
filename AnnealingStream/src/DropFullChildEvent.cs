/*
 * A serializable event a parent sends to drop a child from a topic. On delivery the receiver
 * treats the sender as its failed parent for that topic, with cause Dropped.
 */
using System.Runtime.Serialization;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

using AnnealingStream;

namespace AnnealingStream{
	class DropFullChildEvent : Event, IFastSerializable {

		TopicId topic;
		
		/// <summary>
		/// Reads back the single topic written by GetObjectData, so the section name and field
		/// order must match.
		/// </summary>
		public DropFullChildEvent(FastSerializationInfo info, StreamingContext context) : base(info,context) {
			SerializationReader reader = SerializationReader.GetReader(info, "DropFullChildEvent");
			this.topic = (TopicId)reader.ReadObject(typeof(TopicId));
			
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context){
			base.GetObjectData(info, context);
    		SerializationWriter writer = SerializationWriter.GetWriter();

    		writer.WriteObject(topic);
            
			writer.AddToInfo(info, "DropFullChildEvent");
		}

		public DropFullChildEvent(TopicId topic) {
			this.topic = topic;
		}

		public override void Deliver(Application app, Node node) {
			StripeJunction stripanode = (StripeJunction) app;
			
			stripanode.CurrentParentFailed(topic, Source, ParentFailedCause.Dropped);
		}

	}
}
