/*
 * Sent by a child to a would-be parent, for example from ImmediateGetParent. On delivery the
 * parent refuses if it has no spare capacity or if the topic's level-0 domain differs from its own
 * node id's. Otherwise it adds the sender as a full child and replies with an accept.
 */
using AnnealingStream.ParentFindingStrategy.BasicCDNPool;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream
{
    /// <summary>
    /// Child->parent: please adopt me.
    /// </summary>
    [FastSerializable]
    class SubscribeEvent : Event, IFastSerializable
    {
        private TopicId topic;

        public SubscribeEvent(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            SerializationReader reader = SerializationReader.GetReader(info, "SubscribeEvent");
            this.topic = (TopicId)reader.ReadObject(typeof(TopicId));
        }

        public override void GetObjectData(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            SerializationWriter writer = SerializationWriter.GetWriter();
            writer.WriteObject(this.topic);
            writer.AddToInfo(info, "SubscribeEvent");
        }

        public SubscribeEvent(TopicId topic)
        {
            this.topic = topic;
        }

        public override void Deliver(Application app, Node node)
        {
            // Cool.  A new child has joined us.
            StripeJunction sj = (StripeJunction)app;
            // SpareCapacity subtracts the children of all topics from Capacity, so a capacity of 4
            // with 4 children gives 0, and the request is refused.
            if (sj.SpareCapacity <= 0 || !(topic.GetDomainAtLevel(0) == sj.state.NodeId.GetDomainAtLevel(0)))
                sj.state.SendEventNode(Source, new RefusedAsChildEvent(topic), sj);
            else
            {
                // GetTopic's result is used directly, so this node must already hold the topic.
                sj.Topics.GetTopic(topic).AddFullChild(Source, sj);
                sj.state.SendEventNode(Source, new AcceptedAsChildEvent(topic), sj);
            }
        }
    }
}
