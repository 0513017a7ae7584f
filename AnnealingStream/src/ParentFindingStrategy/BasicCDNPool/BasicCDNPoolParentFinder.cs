using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;
using Pelbeza.Sys.FastSerializer;
using Pelbeza.Sys.Net.Resolver;

namespace AnnealingStream.ParentFindingStrategy.BasicCDNPool
{
	/// <summary>
	/// Finds parents through the channel's pool server, falling back to the CDN when the pool
	/// names nobody in time.
	///
	/// Pool server exchange (the same DNS-over-HTTP form as CapactityRegistrationEvent): an HTTP
	/// POST to the topic's PoolUrl, Content-Type text/*, whose body is the XmlSerializer form of
	/// DNSMessage.CreateSimpleRequest("beta.broadcast.example", data), data being the FastFormatter
	/// bytes of a RequestParentData (version, topic, the asking node's NodeIdAddressBind, and the
	/// NodeIds it will not take as parent). The pool answers with a DNSMessage in the same XML form
	/// whose additionals[0] is a DNSBodyMessage2 with userData = the FastFormatter bytes of a
	/// PossibleParentReplyEvent (version, a node with spare capacity for the topic or null, topic).
	/// The pool tells this request from a capacity registration by the type in data.
	/// </summary>
	public class BasicCDNPoolParentFinder : IParentFinderStrategy
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private StripeJunction stripeJunction;
		private DNSClient client;

		/// <summary>
		/// Topics whose search was started by FindParentNow: the answer is subscribed to at once.
		/// </summary>
		private Hashtable waiting = new Hashtable();

		public event ParentFoundHandler FoundParent;

		public BasicCDNPoolParentFinder(StripeJunction stripeJunction)
		{
			this.stripeJunction = stripeJunction;
			client = new DNSClient();
			client.Formatter = new TextFormatter();
			client.Parser = new TextParser();
			client.Transport = new HttpClientBase();
			client.onReplyEvent += new DNSRelpyEvent(client_onReplyEvent);
		}

		/// <summary>
		/// The pool answers later, so this returns null; the answer is subscribed to when it comes,
		/// and the CDN is used if none comes within POOL_REPLY_NODE_EXPIRY.
		/// </summary>
		public NodeIdAddressBind FindParentNow(Node node, TopicId topic, ArrayList additionalBlockList)
		{
			waiting[topic] = true;
			FindParent(node, topic, additionalBlockList);
			node.InternalEventDelay(new PoolReplyTimeoutEvent(topic), PoolConsts.POOL_REPLY_NODE_EXPIRY, stripeJunction);
			return null;
		}

		public void FindParent(Node node, TopicId topic, ArrayList additionalBlockList)
		{
			Topic t = stripeJunction.Topics.GetTopic(topic);
			if (t == null || t.GetTopicId.PoolUrl == null || t.GetTopicId.PoolUrl == String.Empty)
			{
				return;
			}
			ArrayList blockList = t.GetClonedBlockList;
			if (additionalBlockList != null)
			{
				blockList.AddRange(additionalBlockList);
			}
			MemoryStream ms = new MemoryStream();
			new FastFormatter().Serialize(ms, new RequestParentData(t.GetTopicId, node.NodeIdAddressBind, blockList));

			ArrayList list = new ArrayList();
			list.Add(t.GetTopicId.PoolUrl);
			list.Add(ms.ToArray());
			ThreadPool.QueueUserWorkItem(new WaitCallback(SendRequest), list);
		}

		public void AbortFindParent(Node node, TopicId topic)
		{
			waiting.Remove(topic);
		}

		/// <summary>
		/// Called with a parent the pool named (new to the metrics): subscribes to it if the
		/// topic is waiting for a parent, else offers it as a possible better parent.
		/// </summary>
		public void GotParent(TopicId topic, NodeIdAddressBind parent)
		{
			if (waiting.Contains(topic))
			{
				waiting.Remove(topic);
				if (stripeJunction.Topics.Contains(topic))
				{
					stripeJunction.state.SendEventNode(parent, new SubscribeEvent(topic), stripeJunction);
				}
			}
			else if (FoundParent != null)
			{
				FoundParent(stripeJunction.state, topic, parent);
			}
		}

		/// <summary>
		/// No parent came for a waiting topic: a topic still without parent goes to the CDN.
		/// </summary>
		internal void ReplyTimedOut(TopicId topic)
		{
			if (!waiting.Contains(topic))
			{
				return;
			}
			waiting.Remove(topic);
			Topic t = stripeJunction.Topics.GetTopic(topic);
			string cdnUrl = (string)stripeJunction.cdnUrls[topic];
			if (t != null && t.CurrentParent == null && cdnUrl != null && cdnUrl != String.Empty)
			{
				NodeIdAddressBind cdn = new NodeIdAddressBind(null, t.GetTopicId);
				cdn.Url = cdnUrl;
				stripeJunction.cdnStrategy.ConnectToCDN(stripeJunction.state, t.GetTopicId, cdn);
			}
		}

		private void SendRequest(object data)
		{
			try
			{
				ArrayList list = (ArrayList)data;
				client.DNSQuery((string)list[0],
					DNSMessage.CreateSimpleRequest("beta.broadcast.example", (byte[])list[1]));
			}
			catch (Exception e)
			{
				log.Error("Error asking the pool server for a parent.", e);
			}
		}

		private void client_onReplyEvent(string source, DNSMessage response)
		{
			try
			{
				byte[] buf = ((DNSBodyMessage2)response.additionals[0]).userData;
				Event reply = (Event)new FastFormatter().Deserialize(new MemoryStream(buf));
				stripeJunction.state.InternalEventDelay(reply, 0, stripeJunction);
			}
			catch (Exception e)
			{
				log.Error("Bad reply from the pool server " + source, e);
			}
		}
	}

	/// <summary>
	/// Fires POOL_REPLY_NODE_EXPIRY after FindParentNow.
	/// </summary>
	internal class PoolReplyTimeoutEvent : Event
	{
		private TopicId topic;

		public PoolReplyTimeoutEvent(TopicId topic)
		{
			this.topic = topic;
		}

		public override void Deliver(Application app, Node node)
		{
			((BasicCDNPoolParentFinder)((StripeJunction)app).parentFindingStrategy).ReplyTimedOut(topic);
		}
	}
}
