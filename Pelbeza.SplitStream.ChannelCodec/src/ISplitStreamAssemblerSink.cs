namespace Pelbeza.SplitStream.ChannelCodec 
{
	/// <summary>
	/// This interface is meant to be implemented by software that
	/// wants to be notified when a full payload buffer is available
	/// in an externally provided ringo .
	/// </summary>
	/// 
	public interface ISplitStreamAssemblerSink 
	{
		/// <summary>
		/// Called when the completion status of a payload packet change, 
		/// e.g., full FEC packet set is present or ready broadcasting.
		/// </summary>
		/// <param name="source">Stream state</param>
		/// <param name="packetBuffer">ASF packet stripes</param>
		/// <param name="checkStream"></param>
		void OnPacketCompleted(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream);
		
		/// <summary>
		/// Invoked when a given ASF packet is released to the ASF splitter
		/// </summary>
		/// <param name="source">Assembler the request originated from</param>
		/// <param name="packetBuffer">ASF packet stripes</param>
		/// <param name="checkStream"></param>
		void OnPacketReady(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream);

		/// <summary>
		/// Invoked when a new channel on the specified addr is detected by the ASF Splitter
		/// </summary>
		/// <param name="newMediaProfile">New profile</param>
		void OnChannelChanged(string newMediaProfile);
		
		/// <summary>
		/// Invoked when the ASF splitter reports an error and the packetizer sink has been formerly notified of a new MediaType.
		/// The new MediaProfile, however, was still not provided to the ASF parser and therefore the ASF packets are right but the streams are still unknown and therefore the splitter will reject them.
		/// The only solution is to declare a new MediaProfile and make the Parser detect new channels.
		/// </summary>
		void OnError(object sender, string message);
	}
}
