using System;
using System.Collections;
using System.Reflection;
using log4net;
using AnnealingStream.AdvertisingStrategy;
using AnnealingStream.AdvertisingStrategy.PoolServer;
using AnnealingStream.CDNStrategy;
using AnnealingStream.ForwardingStrategy;
using AnnealingStream.ForwardingStrategy.NodeIdMatching;
using AnnealingStream.Metrics;
using AnnealingStream.ParentComparer;
using AnnealingStream.ParentFindingStrategy;
using AnnealingStream.ParentFindingStrategy.BasicCDNPool;
using AnnealingStream.ParentImprover;
using AnnealingStream.ParentImprover.Annealing;

namespace AnnealingStream
{
	/// <summary>
	/// The stripe tree application of a node: keeps a parent, a potential parent and children
	/// per stripe (topic), forwards stripe data to the children and repairs the tree when links
	/// fail. The constructor touches no node, so a fresh instance may be used as a lookup key.
	/// </summary>
	public class StripeJunction : Application, IStripeJunction
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public Node state;
		public TopicList Topics = new TopicList();
		public NodeMetricsCollection nodeMetrics;
		public IParentFinderStrategy parentFindingStrategy;
		public IAdvertisingStrategy advertisingStrategy;
		public IForwardingStrategy forwardingStrategy;
		public IParentComparer parentComparer;
		public IParentImprover parentImprover;
		public ICDNProvider cdnStrategy;
		public Hashtable cdnUrls = new Hashtable();
		public Hashtable channelShortNames = new Hashtable();
		public Random rand = new Random();
		public ISSProvider provider;
		private int capacity = Consts.DEFAULT_CAPACITY;
		private bool isClientStreaming = false;
		internal bool sanityWatchdogStarted = false;

		public string GetName()
		{
			return "StripeJunction";
		}

		public void SetNode(Node node)
		{
			state = node;
			nodeMetrics = new NodeMetricsCollection(this);
			forwardingStrategy = new NodeIdMatchingStrategy(this);
			advertisingStrategy = new PoolServerStrategy(this);
			parentFindingStrategy = new BasicCDNPoolParentFinder(this);
			parentComparer = new NodeMetricsParentComparer();
			parentImprover = new AnnealingStrategy(this);
			cdnStrategy = new CDNController(this);
		}

		public ISSProvider Provider
		{
			get { return provider; }
			set { provider = value; }
		}

		/// <summary>
		/// Number of children (full and potential, over all topics) this node takes.
		/// </summary>
		public int Capacity
		{
			get { return capacity; }
			set { capacity = value; }
		}

		public int SpareCapacity
		{
			get { return capacity - Topics.CountChildren(); }
		}

		public bool IsClientStreaming
		{
			get { return isClientStreaming; }
			set { isClientStreaming = value; }
		}

		/// <summary>
		/// Starts receiving the stripe. The work is done by an event on the comms thread.
		/// </summary>
		public void RegisterForStripe(TopicId topic)
		{
			state.InternalEventDelay(new StripeRegisterEvent(topic), 0, this);
		}

		public void DeRegisterForStripe(TopicId topic)
		{
			state.InternalEventDelay(new StripeDeregisterEvent(topic), 0, this);
		}

		/// <summary>
		/// Sends data to every full child of the topic.
		/// </summary>
		public void Forward(Application app, TopicId topic, Event data)
		{
			Topic t = Topics.GetTopic(topic);
			if (t == null)
			{
				return;
			}
			foreach (NodeIdAddressBind child in t.FullChildren)
			{
				state.SendEventNode(child, data, app);
				t.TimeSentMessageToChild(child, this);
			}
		}

		public void SetTopicHeartBeatsHACK(NodeIdAddressBind from)
		{
			Topics.SetTopicHeartBeats(from, state);
		}

		/// <summary>
		/// Asks the parent finder for a parent to subscribe to. A finder that answers later
		/// subscribes by itself when the answer comes.
		/// </summary>
		public void ImmediateGetParent(TopicId topic, ArrayList additionalBlockList)
		{
			NodeIdAddressBind parent = parentFindingStrategy.FindParentNow(state, topic, additionalBlockList);
			if (parent != null)
			{
				state.SendEventNode(parent, new SubscribeEvent(topic), this);
			}
		}

		/// <summary>
		/// Tells the potential parent that we switch to it; its ConfirmAsParentEvent completes
		/// the switch.
		/// </summary>
		public void StartUpgradePotentialParent(TopicId topic, NodeIdAddressBind current, NodeIdAddressBind potential)
		{
			log.Debug("Upgrading parent of " + topic + " to " + potential.NodeId);
			state.SendEventNode(potential, new RequestParentUpgradeEvent(topic), this);
		}

		/// <summary>
		/// The link to node could not be made direct: a potential parent on it is never upgraded,
		/// so it is let go.
		/// </summary>
		public void NatFailed(NodeIdAddressBind node)
		{
			foreach (TopicId key in Topics.GetKeys)
			{
				if (node.Equals(Topics.GetTopic(key).PotentialPeerParent))
				{
					PotentialParentFailed(key, node, ParentFailedCause.NoGood);
				}
			}
		}

		/// <summary>
		/// Clears the parent. Unless the parent dropped us, it is told; a CDN parent is
		/// disconnected instead. Unless we unsubscribed, the parent is blocked and a new one is
		/// searched for.
		/// </summary>
		public void CurrentParentFailed(TopicId topic, NodeIdAddressBind parent, ParentFailedCause cause)
		{
			Topic t = Topics.GetTopic(topic);
			if (t == null || parent == null)
			{
				return;
			}
			if (parent.Equals(t.CurrentParent))
			{
				t.SetParent(null, state.TimeNow);
				if (parent.IsCDN)
				{
					cdnStrategy.DisconnectCDN(state, topic);
				}
				else if (cause != ParentFailedCause.Dropped)
				{
					state.SendEventNode(parent, new DropCurrentPeerParentEvent(topic), this);
				}
			}
			if (cause != ParentFailedCause.Unsubscribe)
			{
				log.Info("Parent " + parent.NodeId + " of " + topic + " failed: " + cause);
				if (!parent.IsCDN)
				{
					t.AddToParentBlockList(parent.NodeId);
				}
				if (t.CurrentParent == null)
				{
					ImmediateGetParent(topic, null);
				}
			}
		}

		/// <summary>
		/// Clears the potential parent and tells it, unless it dropped us or is let go silently
		/// (NoGood).
		/// </summary>
		public void PotentialParentFailed(TopicId topic, NodeIdAddressBind parent, ParentFailedCause cause)
		{
			Topic t = Topics.GetTopic(topic);
			if (t == null || parent == null || !parent.Equals(t.PotentialPeerParent))
			{
				return;
			}
			t.SetPotentialParent(null, state.TimeNow);
			if (cause == ParentFailedCause.Unsubscribe || cause == ParentFailedCause.HBFailed)
			{
				state.SendEventNode(parent, new DropPotentialPeerParentEvent(topic), this);
			}
		}

		public void FullChildFailed(TopicId topic, NodeIdAddressBind child, ChildFailedCause cause)
		{
			Topic t = Topics.GetTopic(topic);
			if (t == null)
			{
				return;
			}
			t.RemoveFullChild(child);
			if (cause != ChildFailedCause.Dropped)
			{
				state.SendEventNode(child, new DropFullChildEvent(topic), this);
			}
		}

		public void PotentialChildFailed(TopicId topic, NodeIdAddressBind child, ChildFailedCause cause)
		{
			Topic t = Topics.GetTopic(topic);
			if (t == null)
			{
				return;
			}
			t.RemovePotentialChild(child);
			if (cause != ChildFailedCause.Dropped)
			{
				state.SendEventNode(child, new DropPotentialChildEvent(topic), this);
			}
		}

		/// <summary>
		/// Fills binds with TopicId -> parent bind for every topic that has a parent.
		/// </summary>
		public void GetParentNodeAddressBinds(ref Hashtable binds)
		{
			foreach (TopicId key in Topics.GetKeys)
			{
				Topic t = Topics.GetTopic(key);
				if (t.CurrentParent != null)
				{
					binds[key] = t.CurrentParent;
				}
			}
		}

		/// <summary>
		/// Fills binds with TopicId -> ArrayList of the full children's binds.
		/// </summary>
		public void GetChildrenNodeAddressBinds(ref Hashtable binds)
		{
			foreach (TopicId key in Topics.GetKeys)
			{
				binds[key] = Topics.GetTopic(key).FullChildren;
			}
		}
	}

	/// <summary>
	/// Adds a stripe on the comms thread: the topic and its URLs, capacity advertising for the
	/// stripe this node forwards, the annealer, the sanity watchdog and the first parent search
	/// (which falls back to the CDN).
	/// </summary>
	internal class StripeRegisterEvent : Event
	{
		private TopicId topic;

		public StripeRegisterEvent(TopicId topic)
		{
			this.topic = topic;
		}

		public override void Deliver(Application app, Node node)
		{
			StripeJunction s = (StripeJunction)app;
			if (s.Topics.Contains(topic))
			{
				return;
			}
			s.Topics.AddTopic(topic, node, s);
			s.cdnUrls[topic] = topic.CDNUrl;
			s.channelShortNames[topic] = topic.ChannelShortName;
			if (topic.Equals(s.forwardingStrategy.StripeToForward()))
			{
				s.advertisingStrategy.AdvertiseAvailability(node, topic);
			}
			s.parentImprover.Start();
			if (!s.sanityWatchdogStarted)
			{
				s.sanityWatchdogStarted = true;
				node.InternalEventDelay(new TempSanityWatchdog(), Consts.SANITY_WATCHDOG_INTERVAL, s);
			}
			s.ImmediateGetParent(topic, null);
		}
	}
}
