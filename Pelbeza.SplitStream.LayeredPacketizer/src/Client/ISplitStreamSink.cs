/*
 * Receives stripe payloads with their timestamp and index, as well as media-profile changes.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer.Client
{
    public interface ISplitStreamSink
    {
        void StripePacketReceived(byte[] Stripe, int TimeStamp, int StripeIndex);
		void OnChannelChanged(string newMediaProfile);
    }
}
