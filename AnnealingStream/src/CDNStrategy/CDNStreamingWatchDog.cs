/*
 * A self-rescheduling timer event that watches one topic's HTTP CDN stream. Each delivery stops if
 * the node no longer holds the topic or has no CDN client for it. A healthy client gets this same
 * event scheduled again after the watchdog interval. A failed client is ended and a new CDN
 * connection is started through the parent given at construction, without rescheduling this event.
 * Exceptions are logged, not thrown.
 */
using System;
using Pelbeza.Sys;

namespace AnnealingStream.CDNStrategy{

	using ILog   = log4net.ILog;
	using LogMan = log4net.LogManager;

	class CDNStreamingWatchdog : Event{
		
		private NodeIdAddressBind cdnParent; //CDN Parent
		private TopicId topic; //Topic we subscribe to

		private int prefix;
		
		public CDNStreamingWatchdog(NodeIdAddressBind cdnParent, TopicId topic) {
			this.cdnParent = cdnParent;
			this.topic = topic;
			this.prefix = topic.GetDomainAtLevel(0);
		}

		public override void Deliver(Application app, Node node) {
			StripeJunction stripanode = (StripeJunction)app;
            try {

                // Returning here ends the watch loop for this topic, because nothing schedules the
                // event again.
                if(!stripanode.Topics.Contains(topic) || ((CDNController)stripanode.cdnStrategy).CDNclients[topic]==null) 
                    return;

                    ////Check HTTP stream
		        if(!((HttpCDNClient)((CDNController)stripanode.cdnStrategy).CDNclients[topic]).Failed) {
		    	    stripanode.state.InternalEventDelay(this, Consts.CDN_STREAM_WATCHDOG_INTERVAL, stripanode);
		        } else {
		    	    ((HttpCDNClient)((CDNController)stripanode.cdnStrategy).CDNclients[topic]).EndStreaming();
		    	    ///Start new one
		    	    stripanode.cdnStrategy.ConnectToCDN(stripanode.state, topic, cdnParent);
		        }		
            }   
            catch (Exception e){
                log.Error("Error in CDN streaming watchdog: ", e);                
            }
		}

        #region logging
        private static readonly ILog log = LogMan.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
	}
}
