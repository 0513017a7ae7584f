/*
 * Observer receiving a Ringo instance on buffer-full and collect events.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer
{
    public interface IRingoObserver
    {
        void OnBufferFull (Ringo buffer);
        void OnCollect(Ringo ringo);
    }
}
