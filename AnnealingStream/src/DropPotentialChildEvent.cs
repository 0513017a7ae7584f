/*
 * Event telling a node that a peer it tried to attach to as parent has dropped it for a topic. On
 * delivery the junction treats that peer, the event's Source, as a failed potential parent with
 * cause Dropped.
 */
using System;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream
{
	[Serializable]
	internal class DropPotentialChildEvent : Event, IFastSerializable
	{
        public DropPotentialChildEvent(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            SerializationReader reader = SerializationReader.GetReader(info, "DropPotentialChildEvent");
            topic = (TopicId)reader.ReadObject(typeof(TopicId));
        }

        /// <summary>
        /// The base event fields are written first and read first in the matching constructor. The
        /// topic follows under its own key, so both sides must use the same key string.
        /// </summary>
        public override void GetObjectData(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            SerializationWriter writer = SerializationWriter.GetWriter();
            writer.WriteObject(topic);
            writer.AddToInfo(info, "DropPotentialChildEvent");
        }

		public DropPotentialChildEvent(TopicId topic)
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
