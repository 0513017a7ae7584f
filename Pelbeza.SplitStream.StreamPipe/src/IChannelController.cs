/*
 * Contract for tuning a channel, stopping it, listing its available stripes and exposing its Node.
 */
using Pelbeza.SplitStream.Provider;
using AnnealingStream;

namespace Pelbeza.SplitStream.StreamPipe
{
    public interface IChannelController
    {
        
        void TuneChannel(Pelbeza.SplitStream.Interfaces.ITuneRequest tuneRequest);
        void StopChannel();
        int[] GetAvailableStripes();

        Node Node { get; }
    }
}
