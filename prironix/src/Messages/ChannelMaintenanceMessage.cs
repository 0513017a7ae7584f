using AnnealingStream;

namespace prironix.Messages
{
	/// <summary>
	/// Lets a channel, if it still exists, run its periodic maintenance.
	/// </summary>
	internal class ChannelMaintenanceMessage : MsgToDeliver
	{
		public string channel;

		public ChannelMaintenanceMessage(string channelId, long delay) : base(null, null, delay)
		{
			channel = channelId;
		}

		public override void Handle(CommsManager mgr)
		{
			NodeChannel c = (NodeChannel)mgr.mapNodeIdToChannel[channel];
			if (c != null)
				c.Maintain();
		}
	}
}
