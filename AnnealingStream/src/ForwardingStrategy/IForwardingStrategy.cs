using AnnealingStream.Metrics;

namespace AnnealingStream.ForwardingStrategy
{
	/// <summary>
	/// An interface for a forwarding strategy.  At any point in time the forwarding strategy should only
	/// emit stripes for which it has a full parent.
	/// </summary>
	public interface IForwardingStrategy
	{
        /// <summary>
        /// Picks the next stripe to forward, which should only be one with a full parent.
        /// </summary>
        TopicId StripeToForward();
	}
}
