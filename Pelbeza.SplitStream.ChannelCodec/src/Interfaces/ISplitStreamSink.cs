namespace Pelbeza.SplitStream.Interfaces
{
	/// <summary>
	/// Receives the stripe packets of the tuned channel and the channel changes.
	/// </summary>
	public interface ISplitStreamSink
	{
		void StripePacketReceived(int stripeId, int priority, long timestamp, byte[] payload);
		void OnChannelChanged(string newMediaProfile);
	}
}
