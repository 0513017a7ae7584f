/*
 * Handles the reply to a CDN request by starting HTTP streaming for a topic. Delivery ignores
 * topics the node no longer holds and clears the outstanding request. It then ends any client
 * already streaming for the topic, installs and starts a new HttpCDNClient from the reply's URL,
 * minimum value and stripe, and schedules a CDNStreamingWatchdog bound to the same CDN parent.
 */
using System;
using Pelbeza.Sys;

namespace AnnealingStream.CDNStrategy{
	public class OnCDNNowReplyEvent : Event {
		private TopicId topic;
		private ClientStripe strp;
		private string streamUrl;
		private int minVal;
		private NodeIdAddressBind cdnParent;

		public OnCDNNowReplyEvent(TopicId topic, ClientStripe strp, string streamUrl, int minVal, NodeIdAddressBind cdnParent) {
			this.topic = topic;
			this.strp = strp;
			this.streamUrl = streamUrl;
			this.minVal = minVal;
			this.cdnParent = cdnParent;
		}

		public override void Deliver(Application app, Node node) {
			StripeJunction stripanode = (StripeJunction)app;

			if(!stripanode.Topics.Contains(topic))
				return;

			((CDNController)stripanode.cdnStrategy).RemoveOutstandingCDNNowRequest(topic);

			// The old client is ended before its slot is overwritten, so its streaming thread does
			// not keep running unreachable.
			if(((CDNController)stripanode.cdnStrategy).CDNclients[topic] != null && ((HttpCDNClient)((CDNController)stripanode.cdnStrategy).CDNclients[topic]).th != null) {
				((HttpCDNClient)((CDNController)stripanode.cdnStrategy).CDNclients[topic]).EndStreaming();
			}

			//Initialize streaming, first the CDN client is made
			((CDNController)stripanode.cdnStrategy).CDNclients[topic] = new HttpCDNClient(node, stripanode, stripanode.GetName(), streamUrl, minVal, strp, topic);
			((HttpCDNClient)((CDNController)stripanode.cdnStrategy).CDNclients[topic]).DoStreaming();

			//Schedule watchdog
			node.InternalEventDelay(new CDNStreamingWatchdog(cdnParent, topic), Consts.CDN_STREAM_WATCHDOG_INTERVAL, stripanode);
		}
	}
}
