/*
 * Cleans up the node metrics, then reschedules itself 60000 ms later, so one delivered instance
 * keeps the cleanup repeating.
 */
namespace AnnealingStream.Metrics
{
    class MetricsCollectionCleanupWatchdog : Event
    {
        public MetricsCollectionCleanupWatchdog()
        {
        }

        public override void Deliver(Application app, Node node)
        {
            StripeJunction sj = (StripeJunction)app;
            
            sj.nodeMetrics.CleanUp();
            sj.state.InternalEventDelay(this, 60000, sj);

        }
    }
}
