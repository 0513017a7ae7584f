namespace AnnealingStream
{
	/// <summary>
	/// Gives the ability to send a message to a destination, or contact a configuration
	/// server for more information.
	/// </summary>
	public interface SendMessage
	{
		/// <summary>
		/// Send an Event to a destination
		/// </summary>
		/// <param name="source">Where the event is coming from</param>
		/// <param name="dest">Where it is going to</param>
		/// <param name="msg">The message</param>
		/// <returns>Usuall a connection was unable to be established, ie could be
		/// a transient or permanent failure</returns>
		bool Send(NodeIdAddressBind source, NodeIdAddressBind dest, Event msg);
	}
}
