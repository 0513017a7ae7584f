/*
 * Contract for forwarding a payload on a numbered stripe and for registering stripe sinks.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer.Client
{
    public interface ISplitStreamProvider
    {
        void Forward(int stripeId, long timestamp, int priority, byte[] payload);
        void AddSplitStreamSink(ISplitStreamSink sink);
    }

}
