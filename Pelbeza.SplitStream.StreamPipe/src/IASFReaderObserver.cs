/*
 * Callback contract for an ASF reader: it gets each stream sample and a notice when the stream
 * changes.
 */
using MediaLib;
using Pelbeza.SplitStream.ChannelCodec;

namespace Pelbeza.SplitStream.StreamPipe
{
    public interface IASFReaderObserver
    {

        int OnStreamSample(short wStreamNum, long cnsSampleTime, long cnsSampleDuration, int dwFlags, byte[] pSample);
        int OnStreamChange(long lastPrevious, long cnsSampleTime);

    }
}
