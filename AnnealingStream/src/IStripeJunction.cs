namespace AnnealingStream
{
	/// <summary>
	/// Used to talk to the junction from a remote call.
	/// </summary>
	public interface IStripeJunction
	{
		/// <summary>
		/// Starts receiving the given stripe on this node.
		/// </summary>
		void RegisterForStripe(TopicId topic);
		void DeRegisterForStripe(TopicId topic);
		void Forward(Application app, TopicId topic, Event data);
	}

	/// <summary>
	/// This delegate will be used when we receive a stripe for this node.
	/// </summary>
	public delegate void StripeDataReceived(object data, TopicId topic, NodeIdAddressBind from);
}
