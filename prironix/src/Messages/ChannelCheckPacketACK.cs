using AnnealingStream;

using prironix.Messages;

namespace prironix.Messages
{
	/// <summary>
	/// ChannelPacketACK is sent to a channel to check if there hasn't been an ack seen.
	/// </summary>
	internal class ChannelCheckPacketACK : MsgToDeliver
	{
		public string channel;
		public int packetId;
		
		/// <summary>
		/// The base gets null for both of its first two arguments and only the delay, so this
		/// message just triggers a check later.
		/// </summary>
		public ChannelCheckPacketACK(string channelId, int packId, long delay) : base( null, null, delay)
		{
			channel = channelId;
			packetId = packId;
		}


		/**
		 * This is the actual messaging queue conusmer threaded function
		 */
		public override void Handle(CommsManager mgr)
		{
			// The channel may have closed in the meantime; if so, there is nothing to check.
			NodeChannel chan = (NodeChannel)mgr.mapNodeIdToChannel[channel];

			if(chan != null)
			{
				chan.CheckPacketACK(packetId);
			}
		}
	}
}
