namespace Pelbeza.SplitStream.ChannelCodec 
{
	/// <summary>
	/// This interface is meant to be implemented by software that
	/// wants to be notified when a ringo (pseudo circular buffer)
	/// is ready. 
	/// </summary>
	public interface IRingoObserver 
	{
			/// <summary>
			/// This function is called when a full or empty buffer is available.
			/// </summary>
			/// <param name="buffer">Empty or full buffer</param>
			void OnBufferFull(Ringo buffer);

			/// <summary>
			/// Called whenever new data is collected
			/// </summary>
			/// <param name="ringo"></param>
			void OnCollect(Ringo ringo);
	}
}
