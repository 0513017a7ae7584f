/*
 * Carries a topic id between nodes. On delivery, the sender is acted on only when it equals the
 * topic's potential peer parent: the current parent is then reported failed with cause
 * Unsubscribe, and the potential parent is upgraded to current. An unknown topic, or any other
 * sender, leaves the topic untouched.
 */
using System;
using Pelbeza.Sys.FastSerializer;
using System.Runtime.Serialization;

namespace AnnealingStream
{	
	internal class ConfirmAsParentEvent : Event, IFastSerializable
	{
		private TopicId topic;

		public ConfirmAsParentEvent(FastSerializationInfo info, StreamingContext context) : base(info, context)
		{
			// The key and field order must match GetObjectData, which writes the topic after the
			// base Event fields.
			SerializationReader rdr = SerializationReader.GetReader(info, "ConfirmAsParentEvent");
			topic = (TopicId)rdr.ReadObject(typeof(TopicId));			
		}

		public override void GetObjectData(FastSerializationInfo info, StreamingContext context)
		{			
			base.GetObjectData(info, context);
			SerializationWriter wtr = SerializationWriter.GetWriter();
			wtr.WriteObject(topic);
			wtr.AddToInfo(info, "ConfirmAsParentEvent");
		}

		public ConfirmAsParentEvent(TopicId topic)
		{
			this.topic = topic;			
		}

		public override void Deliver(Application app, Node node)
		{
			StripeJunction stripeJunction = (StripeJunction)app;
			Topic currentTopic = stripeJunction.Topics.GetTopic(topic);

			// check for reserve parent upgraded to parent - currentParent failed
			if(currentTopic != null && currentTopic.PotentialPeerParent != null
									&& currentTopic.PotentialPeerParent.Equals(Source))
			{
				// The failure is reported before the upgrade call, while CurrentParent is read
				// from the topic before any change.
				stripeJunction.CurrentParentFailed(topic, currentTopic.CurrentParent, ParentFailedCause.Unsubscribe);

				// properly upgrade parent
				currentTopic.UpgradePotentialParentToCurrentParent();
			}									
		}	
	}
}
