/*
 * Delayed message that, when handled, finds the node channel for its id in the manager's map and
 * improves that channel's connection; unknown ids are ignored.
 */
using AnnealingStream;

namespace prironix.Messages
{
	internal class ChannelImprovementMessage:MsgToDeliver
	{
		public string channel;

		public ChannelImprovementMessage(string id, long delay):base(null, null, delay)
		{
			channel=id;
		}
		public override void Handle( CommsManager mgr )
		{
			NodeChannel nodeChannel = (NodeChannel)mgr.mapNodeIdToChannel[channel];
			if( nodeChannel != null )
			{
				nodeChannel.ImproveConnection();
			}
		}
	}
}
