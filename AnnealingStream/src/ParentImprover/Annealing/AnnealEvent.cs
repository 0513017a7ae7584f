using System.Reflection;
using System.Collections;
using log4net;
using AnnealingStream.Metrics;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream.ParentImprover.Annealing
{
	/// <summary>
	/// Summary description for AnnealEvent.
	/// </summary>
	internal class AnnealEvent : Event
	{
		StripeSelector selector;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);	
		
		long lastUpgrade;

		/// <summary>
		/// Recurring event. The same instance is re-registered each tick, so lastUpgrade and the
		/// selector persist across runs.
		/// </summary>
		public AnnealEvent(StripeJunction app)
		{
			selector = new StripeSelector(app);
			// Starting from now means no upgrade happens within the first 5000 time units after
			// creation.
			lastUpgrade = app.state.TimeNow;
		}


		public override void Deliver(Application app, Node node)
		{
			StripeJunction stripeJunction = (StripeJunction)app;

			// wait for a few seconds for queries to return before upgrading from potential parents
			// to current parents. This also stops the coelecse peer parent process from dropping the
			// potential whilst a potential parent is being processed.
			
			if(stripeJunction.state.TimeNow - lastUpgrade >= 5000)
			{
				bool hasUpgradedAParent = false;
				// At most one topic is upgraded per tick. The others wait, because lastUpgrade
				// then holds the gate shut for another 5000.
				foreach (TopicId topicId in stripeJunction.Topics.GetKeys)
				{
					// if we haven't already upgrade a parent, either upgrade the potential peer parent
					// for a topic that didn't have a parent - or attempt to upgrade the potential parent
					// if it is better
					
					if(!hasUpgradedAParent)
					{
						Topic currentTopic = stripeJunction.Topics.GetTopic(topicId);
					
						// if there is a potential peer parent to upgrade to...
						if(currentTopic.PotentialPeerParent != null)
						{							
							// if the node metrics have the potential peer parent
							if(stripeJunction.nodeMetrics.ContainsNode(currentTopic.PotentialPeerParent))
							{
								NodeMetric potentialmetric = stripeJunction.nodeMetrics.GetMetric(currentTopic.PotentialPeerParent);

								// sanity check (the pool server should have given me the latest information) 
								// passed to the stripejunction.
								if(potentialmetric.IsReady() && potentialmetric.IsDirectConnection())
								{
									// A CDN current parent is let through even when it has no
									// metric entry.
									if((currentTopic.CurrentParent == null) || (stripeJunction.nodeMetrics.ContainsNode(currentTopic.CurrentParent)) || currentTopic.CurrentParent.IsCDN)
									{
										NodeMetric currentmetric = stripeJunction.nodeMetrics.GetMetric(currentTopic.CurrentParent);
									
										// if there is no current metric or the potential parent is better, upgrade
										if((currentmetric == null) || (stripeJunction.parentComparer.Compare(currentmetric, potentialmetric) < 0))
										{
											stripeJunction.StartUpgradePotentialParent(topicId, currentTopic.CurrentParent, currentTopic.PotentialPeerParent);
											lastUpgrade = stripeJunction.state.TimeNow;
											hasUpgradedAParent = true;
										}
										else
										{
											// otherwise drop it as a potential parent silently - don't upgrade, don't contact the parent		
											stripeJunction.PotentialParentFailed(topicId, currentTopic.PotentialPeerParent, ParentFailedCause.NoGood);																						
										}
									}
									else
									{
										//if the current parent not being in the node metrics is the problem - this should now never happen anymore (it was a bug
										// in transit when you had a previous parent then saw a new parent)
										log.Error("Current parent is not in the node metrics collection - upgrading potential parent");
										stripeJunction.StartUpgradePotentialParent(topicId, currentTopic.CurrentParent, currentTopic.PotentialPeerParent);
										lastUpgrade = stripeJunction.state.TimeNow;
										hasUpgradedAParent = true;										
									}
								}
							}
							else
							{
								// if we don't know about the node we don't promote it to current - and never query it
								// (it's too late to wait)
								log.Debug("Potential parent not in node metrics, dropping as potential parent");								 
								stripeJunction.PotentialParentFailed(topicId, currentTopic.PotentialPeerParent, ParentFailedCause.NoGood);
							}
							

							
						}
					}
				}
			}
									
			// Runs every tick regardless of the upgrade gate, so parent searching continues while
			// upgrades are held back.
			TopicId current = selector.GetStripeToImprove();

			if(current != null)
			{
				// make a new array containing just the current parent
				ArrayList peerNodes = new ArrayList();

				Topic currentTopic = stripeJunction.Topics.GetTopic(current);
				
				if(currentTopic != null)
				{
					if(currentTopic.CurrentParent != null)
					{
						// Passes only the current parent's id, or an empty list when there is no
						// parent or the topic is gone.
						peerNodes.Add(currentTopic.CurrentParent.NodeId);
					}
				}

				stripeJunction.parentFindingStrategy.FindParent(stripeJunction.state, current, peerNodes);
			}
				
			// set it off again - don't wait to wait for some replies in this case
			stripeJunction.state.InternalEventDelay(this, Consts.ANNEALING_INTERVAL, stripeJunction);					
		}
	}
}
