using System;
using System.Collections;
using AnnealingStream.Metrics;

namespace AnnealingStream.ParentImprover.Annealing{
	/// <summary>
	/// StripeSelector selects the stripe to improve every TIMER_INTERVAL
	/// </summary>
	internal class StripeSelector{
		private StripeJunction stripeJunction;
		private TopicId lastStripe = null;

		/// <summary>
		/// Constructor of StripeSelector
		/// </summary>
		/// <param name="app"></param>
		public StripeSelector(StripeJunction app){
			stripeJunction = app;
		}

		/// <summary>
		/// Returns the stripe to improve
		/// </summary>
		/// <returns>
		/// The stripe to improve
		/// </returns>
		public TopicId GetStripeToImprove(){
            // Candidates are streams outside this node's level-0 domain that have no peer parent
            // (none, or a CDN one) and no pending candidate parent.
            ArrayList possibleTopics = new ArrayList();
			foreach(TopicId topicId in stripeJunction.Topics.GetKeys){
				if(topicId.GetDomainAtLevel(0) != stripeJunction.state.NodeId.GetDomainAtLevel(0)){
					Topic topic = stripeJunction.Topics.GetTopic(topicId);
					if ( (topic.CurrentParent == null) || (topic.CurrentParent.IsCDN) ) {
						if (topic.PotentialPeerParent == null) {
							possibleTopics.Add(topicId);
						}
					}
				}
			}
            if (possibleTopics.Count > 0) {
                // Picks uniformly at random among candidates. Returns null when none qualify, so
                // callers must handle null.
                return (TopicId)possibleTopics[stripeJunction.rand.Next(possibleTopics.Count)];
            } else {
                return null;
            }
		}
	}
}
