using AnnealingStream;
using log4net;

namespace prironix.Messages
{
  /// <summary>
  /// Sometimes connections are not timed out by idleTimeoutHandler - during a handshake for instance. This is a message
  /// which does the time out job - it needs to be on a timer to kick it off and it needs to receive an 'add timeout record'
  /// message for each state which nees a timeout to occur.
  /// </summary>
  internal class ChannelHeartbeatMessage : MsgToDeliver
  {
    public string channel;

    public ChannelHeartbeatMessage(string id, long delay) 
      : base(null, null, delay) 
    {
      channel = id;
    }

    /// <summary>
    /// Looks up the channel of the NodeId we were constructed with; if it
    /// still exists, lets it beat
    /// </summary>
    /// <param name="mgr">
    /// The CommsManager holding the channel table.
    /// </param>
    public override void Handle(CommsManager mgr)
    {
      // Hashtable returns null for a missing key, so a removed channel is skipped rather than
      // causing an error.
      NodeChannel c = (NodeChannel)mgr.mapNodeIdToChannel[channel];
      // Does not reschedule itself; any further beat must be queued elsewhere.
      if (c != null) 
        c.Beat();
    }
  }
}
