namespace Pelbeza.SplitStream.ChannelCodec 
{
	/// <summary>
	/// This interface is meant to be implemented by software that
	/// wants to be notified when switching to a new stream occurs.
	/// </summary>
	public interface IStreamObserver 
	{
			/// <summary>
			/// Called when the observed source switches to a new stream; returns an int status
			/// code.
			/// </summary>
			int OnStreamChange();
	}
}
