using Pelbeza.Sys.FastSerializer;
using System.Reflection;
using log4net;

namespace AnnealingStream
{		
	/// <summary>
	/// This is a watchdog which makes sure that there are never any absolute inconsistencies which are caused
	/// by bugs elsewhere.
	/// </summary>
	public class TempSanityWatchdog : Event
	{		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);	

		/// <summary>
		/// Restarts parent finding for each topic that has no current parent. It reschedules itself
		/// every 10000 time units unconditionally, so once started it runs for the node's lifetime.
		/// </summary>
		public override void Deliver(Application app, Node node)
		{
			StripeJunction stripeJunction = (StripeJunction) app;			

			foreach (TopicId topicId in stripeJunction.Topics.GetKeys)
			{
				Topic topic = stripeJunction.Topics.GetTopic(topicId);
					
				// If I don't have a parent, start the get parent process again
				if(topic != null && topic.CurrentParent == null)
				{
					stripeJunction.ImmediateGetParent(topicId, null);
					log.Error("SANITY WATCHDOG KICKING IN - There is a topic with no parent!");
				}								
			}
			
			stripeJunction.state.InternalEventDelay(this, 10000 , stripeJunction);			
		}
	}
}
