/*
 * Observer told of a full-buffer event, with the front RingoItem.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer
{
    public interface IPlayedRingoObserver
    {
        void OnBufferFull(RingoItem front);
    }
}
