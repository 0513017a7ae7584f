namespace Pelbeza.SplitStream.ChannelCodec {
	/// <summary>
	/// This interface is meant to be implemented by software that
	/// wants to be notified when a new stripes packet is available.
	/// This interface extends the Ringo model with a priority (importance)
	/// level for the packets.
	/// </summary>	
	public interface ISplitStreamPacketizerSink {
		/// <summary>
		/// This function is called when stripes are available
		/// Ownership of this packet is passed ASAP, so 
		/// make a private copy of this packet to avoid corruption
		/// </summary>
		/// <param name="stripes"></param>
		/// <param name="priority"></param>
		void OnStripesAvailable(object[] stripes, int priority);
	}
}
