/*
 * Callback signatures reporting a closed channel or a failed relay.
 */
namespace prironix
{
	public delegate void ChannelClosedEventHandler(string channelID);
	public delegate void RelayFailedEventHandler(string nodeId);
}
