/*
 * Callbacks for a consumer of SplitStreamAssembler output: finished packets as PacketBuffer or raw
 * bytes, media-profile changes and error messages.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer.Client
{
    public interface ISplitStreamAssemblerSink
    {
        // Forces Listers to handle
        // the packet
        void OnPacketCompleted(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream);
        void OnPacketReady(SplitStreamAssembler source, byte[] packetBuffer, bool checkStream);
        void OnChannelChanged(string newMediaProfile);
        void OnError(object sender, string message);
    }
}
