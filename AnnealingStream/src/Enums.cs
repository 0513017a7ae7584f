namespace AnnealingStream
{
	public enum CDNType
	{
		HTTP,
		WMS,
		UDPPUMP
	}

	public enum ChannelFailedReason
	{
		CHANNEL_FULL,
		TREE_BUILDER_NOT_RESPONDING_NO_CDN,
		RELAY_FAILED_NO_CDN
	}

	/// <summary>
	/// Why a child or potential child was removed.
	/// </summary>
	public enum ChildFailedCause
	{
		/// <summary>
		/// Unsubscribe is used when this node deregisters the stripe, Dropped when the peer removed
		/// itself, HBFailed when its heartbeat was overdue.
		/// </summary>
		Unsubscribe,
		Dropped,
		HBFailed
	}

	/// <summary>
	/// Why a parent or potential peer-parent was removed.
	/// </summary>
	public enum ParentFailedCause
	{
		Unsubscribe,
		Dropped,
		HBFailed,
		/// <summary>
		/// NoGood is a cause for parents only; children have no matching value.
		/// </summary>
		NoGood
	}

	public enum SubscriptionReason
	{
		INITIAL_SUBSCRIPTION,
		PARENT_REFUSED,
		SUPPLIED_PARENT_NOT_RESPONDING,
		PARENT_FAILED,
		PARENT_DROPPED,
		CYCLE_DETECTED,
		UNABLE_TO_NAT_TRAVERSE_PARENT
	}

	public enum SubscriptionRefusedReason
	{
		NO_CAPACITY,
		UNKNOWN_TOPIC,
		IMPERFECT_CHILD
	}

	public enum TreeServerConnectionMethods
	{
		HTTP,
		DNS
	}
}
