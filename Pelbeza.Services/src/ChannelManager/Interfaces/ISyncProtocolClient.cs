namespace Pelbeza.Services.ChannelManager.Interfaces
{
	/// <summary>
	/// Defines synchronous protocol client functions that must be implemented at the NCS level
	/// </summary>
	public interface ISyncProtocolClient
	{
        event ControlMessageArrivedEventHandler ControlMessageArrived;

        void Reply(ControlMessage data);
	    void ReplyString(string messageBody);

	    void StartBackgroundThread();
	    /// <summary>
	    /// StartingMultiReply and FinishedMultiReply mark the start and end of a group of replies,
	    /// so they are meant to be called as a pair.
	    /// </summary>
	    void StartingMultiReply();
	    void FinishedMultiReply(); 
	}
}
