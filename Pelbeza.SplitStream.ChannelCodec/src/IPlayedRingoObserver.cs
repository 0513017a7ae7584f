namespace Pelbeza.SplitStream.ChannelCodec
{
	/// <summary>
	/// This interface is meant to be implemented by software that
	/// wants to be notified when a played buffer is available.
	/// </summary>
	public interface IPlayedRingoObserver
	{
		/// <summary>
		/// This function is called when a played buffer is available.
		/// </summary>
		/// <param name="front">Front buffer, which is going to be played</param>
		void OnBufferFull(RingoItem front);
	}
}
