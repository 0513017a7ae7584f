using System.Runtime.Serialization;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream
{
	/// <summary>
	/// Parent->child: you are my full child for the topic (the answer to SubscribeEvent).
	/// </summary>
	internal class AcceptedAsChildEvent : Event, IFastSerializable
	{
		private TopicId topic;

		public AcceptedAsChildEvent(FastSerializationInfo info, StreamingContext context) : base(info, context)
		{
			SerializationReader rdr = SerializationReader.GetReader(info, "AcceptedAsChildEvent");
			topic = (TopicId)rdr.ReadObject(typeof(TopicId));
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			SerializationWriter wtr = SerializationWriter.GetWriter();
			wtr.WriteObject(topic);
			wtr.AddToInfo(info, "AcceptedAsChildEvent");
		}

		public AcceptedAsChildEvent(TopicId topic)
		{
			this.topic = topic;
		}

		/// <summary>
		/// The sender becomes the topic's parent and the CDN stream, if any, stops.
		/// </summary>
		public override void Deliver(Application app, Node node)
		{
			StripeJunction stripeJunction = (StripeJunction)app;
			stripeJunction.Topics.SetParent(topic, Source, node.TimeNow);
			if (stripeJunction.nodeMetrics.ContainsNode(Source))
			{
				stripeJunction.nodeMetrics.GetMetric(Source).contacted = true;
			}
			stripeJunction.cdnStrategy.DisconnectCDN(node, topic);
		}
	}
}
