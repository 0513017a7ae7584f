/*
 * Declares a single parameterless callback for a ready packet.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer.Client
{
    public interface ISplitStreamAssembler
    {
        void OnPacketReady();
    }
}
