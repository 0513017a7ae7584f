/*
 * A periodic timer event that refreshes the node's NAT measurements and then schedules itself
 * again 1000 later, so one delivery starts an endless loop.
 */
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;

namespace AnnealingStream.Metrics{
	class NodeMetricsNATWatchdog : Event{

		public NodeMetricsNATWatchdog(): base() { }

    	public override void Deliver(Application app, Node node) {
    	    StripeJunction stripanode = (StripeJunction)app;
    	    //Set NAT measurements    	
	    	stripanode.nodeMetrics.UpdateNAT();
    	    //Set timer back
    	  	stripanode.state.InternalEventDelay(this, 1000, stripanode);
        }
    }
}
