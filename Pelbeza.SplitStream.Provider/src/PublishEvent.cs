/*
 * Carries a payload published on a topic between nodes, serializes both through the fast
 * serializer, and on arrival hands them to the receiving SplitStreamProvider. Deliver refreshes
 * heartbeats for the sender, forwards the payload along the topic, records payload statistics for
 * split events, then reports the message as received.
 */
using System;
using System.Runtime.Serialization;
using System.Reflection;
using log4net;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;
using Pelbeza.Configuration;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.SplitStream.Interfaces;
using Pelbeza.StatisticsInterfaces;
using AnnealingStream;

namespace Pelbeza.SplitStream.Provider
{
    [Serializable]
    public class PublishEvent : AnnealingStream.Event, IFastSerializable
    {
        public TopicId topic;
        private Object payload;

        public Object Payload {
            get {
                return payload;
            }
        }

        /// <summary>
        /// Reads the block stored under the same key that GetObjectData writes, in the same order:
        /// topic, then payload. The payload comes back typed as SplitEvent.
        /// </summary>
        public PublishEvent(FastSerializationInfo info, StreamingContext context) : base(info, context) {
            SerializationReader reader = Pelbeza.Sys.FastSerializer.SerializationReader.GetReader(info,   "PublishEvent");
            topic = (TopicId)reader.ReadObject(typeof(TopicId));
            payload = (SplitEvent)reader.ReadObject(typeof(SplitEvent));
        }

        /// <summary>
        /// The base state is written first; this class's two fields then go into their own block,
        /// which the deserializing constructor reads back.
        /// </summary>
        public override void GetObjectData(FastSerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context); 
            SerializationWriter writer = Pelbeza.Sys.FastSerializer.SerializationWriter.GetWriter();
            writer.WriteObject(topic);
            writer.WriteObject(payload);
            writer.AddToInfo(info, "PublishEvent");
        }

        public PublishEvent(TopicId topic, Object e)
        {
            this.topic = topic;
            payload = e;
        }

        public override void Deliver(Application app, Node state)
        {
            SplitStreamProvider splitStream = (SplitStreamProvider)app;

            // Hack to work around the lack of JOIN messages...handles heartbeats for nodes that
            // haven't propogated their JOIN messages yet
            if (Source != null)
            {
                splitStream.SetTopicHeartBeatsHACK(Source);
            }

            if (topic != null)
            {
                // Forwarding needs a topic and treats the payload as a SplitEvent. With no topic,
                // only an error is logged, and the steps below still run.
                splitStream.Forward(topic, (SplitEvent)payload);             
            }
            else
            {
                log.Error("PublishEvent Deliver: topic == null.");
            }

            if (payload is SplitEvent)
            {
                splitStream.RecordPayloadStats(((SplitEvent)payload).payload, topic);
            }

            // Runs for every delivery, whether or not forwarding or statistics happened, even when
            // the topic or source is null.
            splitStream.ReceivedMessage(payload, topic, Source);
        }

        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);        
    }
}
