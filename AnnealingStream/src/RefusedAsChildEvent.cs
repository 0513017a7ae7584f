/*
 * RefusedAsChildEvent reports that the sending node dropped this node as a child for one topic.
 * Delivery casts the application to StripeJunction and calls CurrentParentFailed with the event's
 * Source and ParentFailedCause.Dropped. The TopicId is the only field carried; it is written and
 * read as a single object under the "RefusedAsChildEvent" key.
 */
using System.Runtime.Serialization;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream {
	class RefusedAsChildEvent : Event, IFastSerializable {
		private TopicId topic;

		public  RefusedAsChildEvent(FastSerializationInfo info, StreamingContext context) : base(info, context){
			SerializationReader reader = SerializationReader.GetReader (info, "RefusedAsChildEvent");
			topic = (TopicId) reader.ReadObject (typeof (TopicId));
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context) {
			base.GetObjectData (info, context);

			SerializationWriter writer = SerializationWriter.GetWriter ();
			writer.WriteObject (topic);
			writer.AddToInfo (info, "RefusedAsChildEvent");
		}

		public RefusedAsChildEvent (TopicId topic) {
			this.topic = topic;
		}

		public override void Deliver (Application app, Node node){
			StripeJunction stripeJunction = (StripeJunction) app;

			stripeJunction.CurrentParentFailed (topic, Source, ParentFailedCause.Dropped);
		}
	}
}
