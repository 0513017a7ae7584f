namespace AnnealingStream.AdvertisingStrategy
{
	/// <summary>
	/// The advertising strategy is used to get the lastest node addresses in our address book,
	/// who potentially have our required stripe.  This strategy may also ask nodes to send more
	/// than one node to us if it has some idea how this information may enhance routing.
	/// </summary>
	public interface IAdvertisingStrategy
	{
        /// <summary>
        /// Advertises that this node can supply the topic.
        /// </summary>
        void AdvertiseAvailability(Node node, TopicId topic);
        /// <summary>
        /// Stops all advertising for the node; called once no topics remain.
        /// </summary>
        void StopAdvertising(Node node);

        bool IsRunning(Node node);
	}
}
