namespace Pelbeza.SplitStream.Interfaces
{
	/// <summary>
	/// Source of stripe packets that assemblers connect to; it also sends regenerated stripes on
	/// to peers.
	/// </summary>
	public interface ISplitStreamProvider
	{
		/// <summary>
		/// Sends one stripe payload, with its timestamp and priority, to peers.
		/// </summary>
		void Forward(int stripeId, long timestamp, int priority, byte[] payload);
		void AddSplitStreamSink(ISplitStreamSink sink);
	}
}
