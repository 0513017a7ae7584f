using System;
using System.Reflection;
using log4net;
using AnnealingStream.ParentFindingStrategy;

namespace AnnealingStream.ParentImprover.Annealing
{
	/// <summary>
	/// A method of finding a parent based on Simulated Annealing.
	/// </summary>
	public class AnnealingStrategy : IParentImprover
	{
		static ILog log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private StripeJunction stripeJunction;

		private bool running = false;

		/// <summary>
		/// Create a new Simulated Annealing based Advertising instance.
		/// </summary>
		/// <param name="app">The StripeJunction instance over which to run</param>
		public AnnealingStrategy(StripeJunction app)
		{
			stripeJunction = app;
		}

		/// <summary>
		/// Detect if the AnnealingStrategy is running
		/// </summary>
		public bool IsRunning
		{
			get { return running; }
		}

		/// <summary>
		/// Start the AnnealingStrategy
		/// </summary>
		public void Start()
		{
			if (running == false)
			{		
				running = true;
				stripeJunction.parentFindingStrategy.FoundParent += new ParentFoundHandler(onFoundParent);
				stripeJunction.state.InternalEventDelay(new AnnealEvent(stripeJunction),Consts.ANNEALING_INTERVAL,stripeJunction);
			}
		}

		/// <summary>
		/// Process a 'found parent' event.
		/// The 'possibleParent' child will will simulated annealing if it would improve the stripe tree.
		/// </summary>
		/// <param name="node">the node that fishing for the parent.</param>
		/// <param name="topic">the topic of the node</param>
		/// <param name="possibleParent">the found possible parent</param>
		public void onFoundParent(Node node, TopicId topic, NodeIdAddressBind possibleParent)
		{
			Topic t = stripeJunction.Topics.GetTopic(topic);

			if (possibleParent != null && t != null)
			{
				if (t.PotentialPeerParent == null)
				{
					// Do this according otherwise we can have multiple ProvisionalSubscribeEvent's in flight
					// which is undesirable.
					if (possibleParent.Url == String.Empty)
					{
						// The potential parent is recorded before the request is sent, so a second
						// found-parent event arriving meanwhile is ignored.
						stripeJunction.Topics.GetTopic(topic).SetPotentialParent(possibleParent, stripeJunction.state.TimeNow);
						stripeJunction.state.SendEventNode(possibleParent, new ProvisionalSubscribeEvent(topic),stripeJunction);
					}		
				}
			}
		}
	}
}
