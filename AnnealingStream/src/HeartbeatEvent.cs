using System.Runtime.Serialization;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream
{
	/// <summary>
	/// Keep-alive sent to every parent and child of the active topics; it carries nothing but its
	/// source.
	/// </summary>
	internal class HeartbeatEvent : Event, IFastSerializable
	{
		public HeartbeatEvent(FastSerializationInfo info, StreamingContext context) : base(info, context)
		{
			SerializationReader.GetReader(info, "HeartbeatEvent");
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			SerializationWriter wtr = SerializationWriter.GetWriter();
			wtr.AddToInfo(info, "HeartbeatEvent");
		}

		public HeartbeatEvent()
		{
		}

		public override void Deliver(Application app, Node node)
		{
			((StripeJunction)app).Topics.SetTopicHeartBeats(Source, node);
		}
	}
}
