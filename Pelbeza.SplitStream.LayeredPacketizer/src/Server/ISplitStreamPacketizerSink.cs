/*
 * Receives the 16 stripe arrays each time SplitStreamPacketizer sends a layered packet.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer.Server
{
    public interface ISplitStreamPacketizerSink
    {
        void OnStripesAvailable(object[] stripes);
    }
}
