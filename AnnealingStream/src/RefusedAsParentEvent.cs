/*
 * Event sent back when a peer refuses to become this node's parent for a topic. Delivery reports
 * the sender as a failed potential parent, using the same Dropped cause as
 * DropPotentialChildEvent.
 */
using System;

using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream
{
	[Serializable]
	internal class RefusedAsParentEvent : Event, IFastSerializable
    {
        public RefusedAsParentEvent(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            SerializationReader reader = SerializationReader.GetReader(info, "RefusedAsParentEvent");
            topic = (TopicId)reader.ReadObject(typeof(TopicId));
        }

        /// <summary>
        /// The topic is stored under the key RefusedAsParentEvent after the base fields. The
        /// deserializing constructor must read it back with that same key and in that order.
        /// </summary>
        public override void GetObjectData(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            SerializationWriter writer = SerializationWriter.GetWriter();
            writer.WriteObject(topic);
            writer.AddToInfo(info, "RefusedAsParentEvent");
        }

		public RefusedAsParentEvent(TopicId topic)
		{
			this.topic = topic;
		}

		public override void Deliver(Application app, Node node) 
		{
			StripeJunction stripeJunction = (StripeJunction)app;
			stripeJunction.PotentialParentFailed(topic, this.Source, ParentFailedCause.Dropped);
		}

		private TopicId topic;
	}
}
