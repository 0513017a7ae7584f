using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using log4net;

namespace AnnealingStream.CDNStrategy
{
	/// <summary>
	/// Streams stripes from the channel's CDN over HTTP while a topic has no peer parent.
	///
	/// CDN "now" exchange: HTTP GET &lt;cdnUrl&gt;now, answered 200 with a plain text body
	/// "&lt;seq&gt; &lt;length&gt; &lt;offset&gt;" (decimal, whitespace between): the sequence
	/// number being written now, the byte length of one whole &lt;stripe&gt;/&lt;seq&gt;.bin file,
	/// and the byte offset (below length) to start reading the current one at. The stripes are
	/// then read from &lt;cdnUrl&gt; by HttpCDNClient. The request is made up to CDN_NOW_ATTEMPTS
	/// times, CDN_NOW_WATCHDOG_INTERVAL apart.
	/// </summary>
	public class CDNController : ICDNProvider
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private StripeJunction stripeJunction;

		/// <summary>
		/// TopicId -> HttpCDNClient of the topics streaming from the CDN.
		/// </summary>
		public Hashtable CDNclients = new Hashtable();

		/// <summary>
		/// TopicId -> attempts made, for the "now" requests not answered yet.
		/// </summary>
		internal Hashtable outstanding = Hashtable.Synchronized(new Hashtable());

		public CDNController(StripeJunction stripeJunction)
		{
			this.stripeJunction = stripeJunction;
		}

		/// <summary>
		/// Makes the CDN the topic's parent and asks it where the stream is now.
		/// </summary>
		public void ConnectToCDN(Node node, TopicId topic, NodeIdAddressBind cdn)
		{
			stripeJunction.Topics.SetParent(topic, cdn, node.TimeNow);
			if (outstanding.Contains(topic))
			{
				return;
			}
			outstanding[topic] = 1;
			RequestNow(topic, cdn);
			node.InternalEventDelay(new CDNNowWatchdog(topic, cdn), Consts.CDN_NOW_WATCHDOG_INTERVAL, stripeJunction);
		}

		public void DisconnectCDN(Node node, TopicId topic)
		{
			outstanding.Remove(topic);
			HttpCDNClient client = (HttpCDNClient)CDNclients[topic];
			if (client != null)
			{
				client.EndStreaming();
				CDNclients.Remove(topic);
			}
		}

		public void RemoveOutstandingCDNNowRequest(TopicId topic)
		{
			outstanding.Remove(topic);
		}

		internal void RequestNow(TopicId topic, NodeIdAddressBind cdn)
		{
			ArrayList list = new ArrayList();
			list.Add(topic);
			list.Add(cdn);
			ThreadPool.QueueUserWorkItem(new WaitCallback(SendRequest), list);
		}

		private void SendRequest(object data)
		{
			TopicId topic = (TopicId)((ArrayList)data)[0];
			NodeIdAddressBind cdn = (NodeIdAddressBind)((ArrayList)data)[1];
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(cdn.Url + "now");
				request.Timeout = Consts.CDN_NOW_WATCHDOG_INTERVAL;
				string[] now;
				using (HttpWebResponse rsp = (HttpWebResponse)request.GetResponse())
				using (StreamReader reader = new StreamReader(rsp.GetResponseStream()))
				{
					now = reader.ReadToEnd().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				}
				ClientStripe stripe = new ClientStripe();
				stripe.stripeId = topic.GetDomainAtLevel(0);
				stripe.seq = int.Parse(now[0]);
				stripe.length = int.Parse(now[1]);
				stripe.splitEventLength = HttpCDNClient.defaultMessageSize;
				if (outstanding.Contains(topic))
				{
					stripeJunction.state.InternalEventDelay(
						new OnCDNNowReplyEvent(topic, stripe, cdn.Url, int.Parse(now[2]), cdn), 0, stripeJunction);
				}
			}
			catch (Exception e)
			{
				log.Warn("CDN now request to " + cdn.Url + " failed.", e);
			}
		}
	}

	/// <summary>
	/// Repeats an unanswered CDN "now" request; after the last attempt the CDN is given up as
	/// parent, so the sanity watchdog searches again.
	/// </summary>
	internal class CDNNowWatchdog : Event
	{
		private TopicId topic;
		private NodeIdAddressBind cdn;

		public CDNNowWatchdog(TopicId topic, NodeIdAddressBind cdn)
		{
			this.topic = topic;
			this.cdn = cdn;
		}

		public override void Deliver(Application app, Node node)
		{
			StripeJunction stripeJunction = (StripeJunction)app;
			CDNController controller = (CDNController)stripeJunction.cdnStrategy;
			object attempts = controller.outstanding[topic];
			if (attempts == null)
			{
				return;
			}
			if ((int)attempts < Consts.CDN_NOW_ATTEMPTS)
			{
				controller.outstanding[topic] = (int)attempts + 1;
				controller.RequestNow(topic, cdn);
				node.InternalEventDelay(this, Consts.CDN_NOW_WATCHDOG_INTERVAL, stripeJunction);
			}
			else
			{
				controller.outstanding.Remove(topic);
				Topic t = stripeJunction.Topics.GetTopic(topic);
				if (t != null && cdn.Equals(t.CurrentParent))
				{
					t.SetParent(null, node.TimeNow);
				}
			}
		}
	}
}
