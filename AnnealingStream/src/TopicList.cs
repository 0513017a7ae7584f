/*
 * Keeps this node's topics in a hashtable keyed by TopicId and answers questions across all of
 * them. Adding the first topic also schedules the heartbeat timer and heartbeat check events, and
 * two public flags keep only one of each pending. Incoming heartbeats are stamped onto every topic
 * where the sender is parent, potential parent or child. The relationship queries scan the same
 * topics.
 */
using System;
using System.Collections;
using System.Reflection;
using log4net;
using Pelbeza.Configuration;
using Pelbeza.Sys.Net;

namespace AnnealingStream
{
	public class TopicList
	{
		static ILog log = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private Hashtable topics = new Hashtable();

		public bool runningHeartbeatTimer = false;

		public bool runningHeartbeatCheck = false;

		public void SetTopicHeartBeats(NodeIdAddressBind Source, Node state)
		{
            // One source can hold several roles in one topic, and roles in several topics, so
            // every topic is checked and no branch ends the loop early.
            foreach (Topic t in topics.Values)
            {
                if (t.CurrentParent != null && t.CurrentParent.Equals(Source))
                {
                    t.HeartBeatFromCurrentPeerParent = state.TimeNow;
                }
                if (t.PotentialPeerParent != null && t.PotentialPeerParent.Equals(Source))
                {
                    t.HeartBeatFromPotentialPeerParent = state.TimeNow;
                }
                if (t.ContainsFullChild(Source) || t.ContainsPotentialChild(Source))
                {
                    t.SetHeartBeatFromChild(Source, state.TimeNow);
                }
            }
		}

		public int Count
		{
			get
			{
				return this.topics.Count;
			}
		}

		public void AddTopic(TopicId topic, Node state, Application app)
		{
			// A topic that is already present is left untouched, so a duplicate add does not reset
			// its parent or its children.
			if (!this.topics.ContainsKey(topic))
			{				
				// Each flag is set right after its event is scheduled; while the flags stay true,
				// later topics schedule no further timer events.
				if (runningHeartbeatTimer == false)
				{
					HeartbeatTimerEvent heartbeatTimer = new HeartbeatTimerEvent();
					state.InternalEventDelay(heartbeatTimer, Consts.LinkHeartBeatTimeout, app);
					runningHeartbeatTimer = true;					
				}

				if (runningHeartbeatCheck == false)
				{
					HeartbeatCheckEvent heartbeatCheck = new HeartbeatCheckEvent();
					state.InternalEventDelay(heartbeatCheck, Consts.LinkCheckBeatTimeout, app);
					runningHeartbeatCheck = true;
				}				

				// The new topic is created with this node's own address.
				Topic t = new Topic(topic, state.NodeIdAddressBind);

				this.topics.Add(topic,t);
			}
		}

		public void RemoveTopic(TopicId topic)
		{
			// Hashtable.Remove does nothing for an absent key. Removing a topic leaves both
			// heartbeat flags as they are.
			this.topics.Remove(topic);
		}

		public ICollection GetKeys
		{
			get
			{				
				return topics.Keys;
			}		
		}

		public int CountChildren()
		{
			int result = 0;

            // Subscribers are summed per topic, so a child subscribed to two topics is counted
            // twice.
            foreach (Topic t in topics.Values)
            {
                result += t.CountSubscribers;
            }

			return result;
		}

		public int CountTopicsWithChildren()
		{
			int result = 0;

            foreach (Topic t in topics.Values)
            {
                if (t.CountSubscribers > 0)
                {
                    result++;
                }
            }

			return result;
		}

		public bool Contains(TopicId topic)
		{
			return topics.ContainsKey(topic);
		}

		/// <summary>
		/// Returns null for an unknown topic, as the Hashtable indexer does for a missing key;
		/// SetParent checks for that before using the result.
		/// </summary>
		public Topic GetTopic(TopicId topic)
		{
			return (Topic)topics[topic];
		}

		public void SetParent(TopicId topic, NodeIdAddressBind p, long currentTime)
		{			
			Topic t = (Topic)topics[topic];
			if (t != null)
			{
				t.SetParent(p, currentTime);
			}
		}

		/// <summary>
		/// Detects if the specified node has a parent/child relationship with
		/// this node.
		/// </summary>
		/// <param name="node">the node in question</param>
		/// <returns>true if node is a child/parent</returns>
		public bool HasAnyRelationship(NodeIdAddressBind node)
		{
			return HasAnyParentRelationship(node) || HasAnyChildRelationship(node);
		}

		public bool HasAnyParentRelationship(NodeIdAddressBind node)
		{
			// A null node returns false before any Equals call is made.
			if (node == null)
				return false;

            foreach (Topic t in topics.Values)
            {
                if (node.Equals(t.CurrentParent))
                {
                    return true;
                }

                if (node.Equals(t.PotentialPeerParent))
                {
                    return true;
                }
            }

			return false;
		}

		public bool HasAnyChildRelationship(NodeIdAddressBind node)
		{
			if (node == null)
				return false;

            foreach (Topic t in topics.Values)
            {
                // Full children are checked before potential children, and the first match in any
                // topic returns true.
                foreach (NodeIdAddressBind c in t.FullChildren)
                {
                    if (node.Equals(c))
                    {
                        return true;
                    }
                }

                foreach (NodeIdAddressBind c in t.PotentialChildren)
                {
                    if (node.Equals(c))
                    {
                        return true;
                    }
                }

            }

			return false;
		}
	}
}
