/*
 * Tells a parent that the sending child has let it go for a topic; on delivery the parent removes
 * the sender from that topic's full children. The topic travels through the fast serializer after
 * the base event's own data.
 */
using AnnealingStream.ParentFindingStrategy;
using AnnealingStream.Metrics;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream
{
    [FastSerializable]
    class DropCurrentPeerParentEvent : Event, IFastSerializable
    {
        private TopicId topic;

        public DropCurrentPeerParentEvent(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            SerializationReader reader = SerializationReader.GetReader(info, "DropCurrentPeerParentEvent");
            // Reads exactly what GetObjectData writes, in the same order and under the same key.
            this.topic = (TopicId)reader.ReadObject(typeof(TopicId));
        }

        public override void GetObjectData(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            SerializationWriter writer = SerializationWriter.GetWriter();
            writer.WriteObject(this.topic);
            writer.AddToInfo(info, "DropCurrentPeerParentEvent");
        }

        public DropCurrentPeerParentEvent(TopicId topic)
        {
            this.topic = topic;
        }

        public override void Deliver(Application app, Node node)
        {
            StripeJunction sj = (StripeJunction)app;
            // The Dropped cause stops FullChildFailed from sending DropFullChildEvent back to a
            // child that has already left.
            sj.FullChildFailed(topic, Source, ChildFailedCause.Dropped);
        }

    }
}
