/*
 * Carries a topic id between nodes. On delivery, it marks the sender as contacted in the receiving
 * stripe junction's node metrics, but only when that sender is already tracked there. The topic is
 * serialized but not read by Deliver.
 */
using Pelbeza.Sys.FastSerializer;
using System.Runtime.Serialization;

namespace AnnealingStream
{	
	internal class AcceptedAsPotentialChildEvent : Event, IFastSerializable
	{
		private TopicId topic;		

		public AcceptedAsPotentialChildEvent(FastSerializationInfo info, StreamingContext context) : base(info, context)
		{
			// The key and field order must match GetObjectData, which writes the topic after the
			// base Event fields.
			SerializationReader rdr = SerializationReader.GetReader(info, "AcceptedAsPotentialChildEvent");
			topic = (TopicId)rdr.ReadObject(typeof(TopicId));
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			SerializationWriter wtr = SerializationWriter.GetWriter();
			wtr.WriteObject(topic);
			wtr.AddToInfo(info, "AcceptedAsPotentialChildEvent");
		}
		
		public AcceptedAsPotentialChildEvent(TopicId topic)
		{
			this.topic = topic;
		}

		public override void Deliver(Application app, Node node)
		{
			StripeJunction stripeJunction = (StripeJunction)app;
			// An unknown sender is ignored, so delivery never adds a metric entry.
			if(stripeJunction.nodeMetrics.ContainsNode(Source))
			{
				stripeJunction.nodeMetrics.GetMetric(Source).contacted = true;
			}	
		}		
	}
}
