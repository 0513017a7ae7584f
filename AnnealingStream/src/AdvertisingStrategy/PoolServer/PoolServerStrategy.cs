/*
 * Keeps a running flag for advertising and starts capacity registration by scheduling a delayed
 * internal event on the stripe junction's node. The node and topic arguments are ignored.
 */
namespace AnnealingStream.AdvertisingStrategy.PoolServer
{
	/// <summary>
	/// Summary description for PoolServerStrategy.
	/// </summary>
	public class PoolServerStrategy : IAdvertisingStrategy
	{		
		private StripeJunction stripeJunction;
		private bool running;
		private	bool started;


		public PoolServerStrategy(StripeJunction stripeJunction)
		{
			this.stripeJunction = stripeJunction;
			running = false;
			started = false;
		}

		public void AdvertiseAvailability(Node node, TopicId topic)
		{	
			running = true;

			// started is never reset, so stopping and then advertising again does not schedule a
			// second registration.
			if(!started)
			{
				stripeJunction.state.InternalEventDelay(new CapactityRegistrationEvent(), Consts.INITIAL_CAPACITY_REGISTRATION_DELAY, stripeJunction);					
				started = true;
			}
		}

		public void StopAdvertising(Node node)
		{
			running = false;
		}

		public bool IsRunning(Node node)
		{
			return running;
		}
	}
}
