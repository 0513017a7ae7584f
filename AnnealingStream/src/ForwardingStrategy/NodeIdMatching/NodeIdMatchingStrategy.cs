/*
 * Picks the stripe to forward. It keeps returning the cached topic while the junction still holds
 * it. Otherwise it caches and returns the first topic whose level-0 domain equals this node's, or
 * null when none matches.
 */
using System;

namespace AnnealingStream.ForwardingStrategy.NodeIdMatching
{
	/// <summary>
	/// Summary description for NodeIdMatchingStrategy.
	/// </summary>
	public class NodeIdMatchingStrategy : IForwardingStrategy
	{
		private StripeJunction stripeJunction;
		private TopicId current = null;
		
		public NodeIdMatchingStrategy(StripeJunction stripeJunction)
		{
			this.stripeJunction = stripeJunction;
		}

		public TopicId StripeToForward()
		{
			if(current != null && stripeJunction.Topics.Contains(current))
			{
				return current;
			}
			else
			{
				if(stripeJunction.Topics.Count > 0)
				{
					// When several topics match, the one chosen depends on the order in which
					// GetKeys yields them.
					foreach (TopicId topicId in stripeJunction.Topics.GetKeys)
					{
						if(stripeJunction.state.NodeId.GetDomainAtLevel(0) == topicId.GetDomainAtLevel(0))
						{
							current = topicId;
							return topicId;
						}
							
					}
				}
			}

			return null;
		}
	}
}
