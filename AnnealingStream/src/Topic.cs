/*
 * Holds one node's tree state for a single topic. This covers a current parent, an optional
 * potential peer parent, two tables of children (full and potential) keyed by node with TimeInfo
 * timestamps, heartbeat times to and from parents, and a bounded block list of node ids. A
 * potential parent is promoted through UpgradePotentialParentToCurrentParent, which carries its
 * heartbeat over. A potential child is promoted to a full child together with its TimeInfo. Most
 * child-table operations take lock(this), while the parent fields, heartbeat properties, heartbeat
 * getters and setters, and block list are used without locking.
 */
using System;
using System.Collections;

namespace AnnealingStream
{
    public class Topic
    {
        /// <summary>
        /// Null means no current parent. SetParent accepts null.
        /// </summary>
        NodeIdAddressBind currentParent;
        NodeIdAddressBind potentialPeerParent;

        /// <summary>
        /// Both tables map a NodeIdAddressBind to a TimeInfo holding recievedFrom and sentTo. The
        /// add methods do not check the other table, so a node can sit in both, and the lookups
        /// consult fullChildren first.
        /// </summary>
        Hashtable fullChildren = new Hashtable();
        Hashtable potentialChildren = new Hashtable();

        /// <summary>
        /// Ordered oldest first and capped at MAX_TOPIC_BLOCKLIST_SIZE by AddToParentBlockList.
        /// </summary>
        ArrayList newParentBlockList = new ArrayList();

        /// <summary>
        /// Assigned only here, when the Topic is constructed.
        /// </summary>
        DateTime stateChangeTime = DateTime.Now;
        public DateTime StateChangeTime
        {
            get { return stateChangeTime; }
        }

        TopicId topic;
        /// <summary>
        /// The two "From" values are also stamped by SetParent, SetPotentialParent and the parent
        /// upgrade. The "To" values change only through their properties.
        /// </summary>
        long heartbeatFromCurrentPeerParent;
        long heartbeatFromPotentialPeerParent;
        long heartbeatToCurrentPeerParent;
        long heartbeatToPotentialPeerParent;

        public long HeartBeatFromCurrentPeerParent
        {
            get { return heartbeatFromCurrentPeerParent; }
            set { heartbeatFromCurrentPeerParent = value; }
        }

        public long HeartBeatFromPotentialPeerParent
        {
            get { return heartbeatFromPotentialPeerParent; }
            set { heartbeatFromPotentialPeerParent = value; }
        }

        public long HeartBeatToCurrentPeerParent
        {
            get { return heartbeatToCurrentPeerParent; }
            set { heartbeatToCurrentPeerParent = value; }
            
        }

        public long HeartBeatToPotentialPeerParent
        {
            get { return heartbeatToPotentialPeerParent; }
            set { heartbeatToPotentialPeerParent = value; }
        }

        /// <summary>
        /// Checks full children before potential children. It throws a plain Exception when the
        /// node is in neither table, so callers must know the node is a child.
        /// </summary>
        public long GetHeartBeatFromChild(NodeIdAddressBind n)
        {
            if (fullChildren.Contains(n))
            {
                return ((TimeInfo)fullChildren[n]).recievedFrom;
            }
            else if (potentialChildren.Contains(n))
            {
                return ((TimeInfo)potentialChildren[n]).recievedFrom;
            }

            throw new Exception("n is not a full or potential child.");
        }

        /// <summary>
        /// Uses the same lookup order and throws in the same way as GetHeartBeatFromChild.
        /// </summary>
        public void SetHeartBeatFromChild(NodeIdAddressBind n, long time)
        {
            if (fullChildren.Contains(n))
            {
                ((TimeInfo)fullChildren[n]).recievedFrom = time;
            }
            else if (potentialChildren.Contains(n))
            {
                ((TimeInfo)potentialChildren[n]).recievedFrom = time;
            }
            else
            {
                throw new Exception("n is not a full or potential child.");
            }
        }

        public bool IsActive
        {
            get
            {
                // Always reports the topic as active.
                return true;
            }
        }

        public TopicId GetTopicId
        {
            get
            {
                return topic;
            }
        }

        /// <summary>
        /// Topic class constructor.
        /// </summary>
        public Topic(TopicId topic, NodeIdAddressBind myId)
        {
            // myId is not stored. Only the topic id is kept.
            this.topic = topic;
        }

        /// <summary>
        /// Sets the parent to the supplied address (or NULL)
        /// </summary>
        public void SetParent(NodeIdAddressBind node, long currentTime)
        {
            // Passing null clears the parent but still stamps the heartbeat with currentTime.
            this.currentParent = node;
            HeartBeatFromCurrentPeerParent = currentTime;
        }

        /// <summary>
        /// Sets the received potential parent (can be null).
        /// </summary>
        public void SetPotentialParent(NodeIdAddressBind node, long currentTime)
        {
            this.potentialPeerParent = node;
            HeartBeatFromPotentialPeerParent = currentTime;
        }

        public NodeIdAddressBind CurrentParent
        {
            get { return currentParent; }
        }

        public NodeIdAddressBind PotentialPeerParent
        {
            get { return potentialPeerParent; }
        }

        /// <summary>
        /// Upgrades the potential parent to the current parent and sets the 
        /// potential parent to NULL.
        /// </summary>
        public void UpgradePotentialParentToCurrentParent()
        {
            // The current parent is taken before the potential one is cleared. If there is no
            // potential parent, the current parent becomes null too, and it inherits the potential
            // parent's last heartbeat time.
            currentParent = potentialPeerParent;
            potentialPeerParent = null;
            HeartBeatFromCurrentPeerParent = HeartBeatFromPotentialPeerParent;    
        }

        /// <summary>
        /// Returns an array of node ids for each full child node.
        /// </summary>
        public ArrayList FullChildren
        {
            get
            {
                lock (this)
                {
                    if (null == fullChildren) return new ArrayList();
                    // Returns a fresh list of the keys, so callers can iterate it while the table
                    // changes under the lock.
                    ArrayList ret = new ArrayList();
                    foreach (NodeIdAddressBind node in fullChildren.Keys)
                    {
                        ret.Add(node);
                    }
                    return ret;
                }
            }
        }

        /// <summary>
        /// Returns an array of node ids for each potential child node.
        /// </summary>
        public ArrayList PotentialChildren
        {
            get
            {
                lock (this)
                {
                    if (null == potentialChildren) return new ArrayList();
                    ArrayList ret = new ArrayList();
                    foreach (NodeIdAddressBind node in potentialChildren.Keys)
                    {
                        ret.Add(node);
                    }
                    return ret;
                }
            }
        }

        /// <summary>
        /// Number of subscribers for statistical purposes
        /// </summary>
        public int CountSubscribers
        {
            get
            {
                lock (this)
                {
                    // Sums both tables. With 3 full and 2 potential children this gives 5, and a
                    // node held in both tables counts twice.
                    int ret = 0;
                    if (null != fullChildren)
                    {
                        ret += fullChildren.Count;
                    }
                    if (null != potentialChildren)
                    {
                        ret += potentialChildren.Count;
                    }
                    return ret;
                }
            }
        }

        /// <summary>
        /// Record the time at which a message was sent to the specified node with the topic.
        /// </summary>
        public void TimeSentMessageToChild(NodeIdAddressBind node, StripeJunction app)
        {
            lock (this)
            {
                if (null != fullChildren)
                {
                    // The potential table is only checked when the node is not a full child. The
                    // send time comes from app.state.TimeNow.
                    if (fullChildren.ContainsKey(node))
                    {
                        TimeInfo ti = (TimeInfo)fullChildren[node];
                        ti.sentTo = app.state.TimeNow;
                    }
                    else
                    {
                        if (potentialChildren.ContainsKey(node))
                        {
                            TimeInfo ti = (TimeInfo)potentialChildren[node];
                            ti.sentTo = app.state.TimeNow;
                        }
                        else
                        {
                            // A node in neither table is an error, so sends must only be recorded
                            // for current children.
                            throw new Exception("Not in topic!");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the last time a message was sent to the supplied node.
        /// </summary>
        public long TimeLastSentMessage(NodeIdAddressBind node)
        {
            lock (this)
            {
                // Checks full children before potential children, as the other lookups do.
                if (fullChildren.Contains(node))
                {
                    return ((TimeInfo)fullChildren[node]).sentTo;
                }
                else if (potentialChildren.Contains(node))
                {
                    return ((TimeInfo)potentialChildren[node]).sentTo;
                }
                else
                {
                    throw new Exception("node is not a valid full or potential child");
                }
            }
        }

        /// <summary>
        /// Adds the supplied node to fullChildren,
        /// </summary>
        public void AddFullChild(NodeIdAddressBind node, StripeJunction app)
        {
            lock (this)
            {
                // Adding the local node itself is rejected.
                if (app.state.NodeIdAddressBind.Equals(node))
                {
                    throw new Exception("Can't add self");
                }
                if (null == fullChildren)
                {
                    fullChildren = new Hashtable();
                }
                // A node that is already present keeps its existing TimeInfo, so its timestamps
                // are not reset.
                if (!fullChildren.ContainsKey(node))
                {
                    // The new entry's TimeInfo is created from the current time.
                    fullChildren.Add(node, new TimeInfo(app.state.TimeNow));
                }
            }
        }

        public void AddPotentialChild(NodeIdAddressBind node, StripeJunction app)
        {
            lock (this)
            {
                // Applies the same self check and the same keep-existing rule as AddFullChild.
                if (app.state.NodeIdAddressBind.Equals(node))
                {
                    throw new Exception("Can't add self");
                }
                if (null == potentialChildren)
                {
                    potentialChildren = new Hashtable();
                }
                if (!potentialChildren.ContainsKey(node))
                {
                    potentialChildren.Add(node, new TimeInfo(app.state.TimeNow));
                }
            }
        }

        /// <summary>
        /// Ensures that the supplied node is not in fullChildren.
        /// </summary>
        public void RemoveFullChild(NodeIdAddressBind node)
        {
            lock (this)
            {
                if (null != fullChildren)
                {
                    // Removing an absent node is a no-op.
                    if (fullChildren.Contains(node))
                    {
                        fullChildren.Remove(node);
                    }
                }
            }
        }
        public void RemovePotentialChild(NodeIdAddressBind node)
        {
            lock (this)
            {
                if (null != potentialChildren)
                {
                    if (potentialChildren.Contains(node))
                    {
                        potentialChildren.Remove(node);
                    }
                }
            }
        }

        public void UpgradePotentialChildToFullChild(NodeIdAddressBind node, StripeJunction app)
        {
            lock (this)
            {
                // Does nothing unless the node is a potential child. The same TimeInfo object
                // moves across, so heartbeat and send times carry over, and it replaces any entry
                // the node already had in fullChildren.
                if (potentialChildren.ContainsKey(node))
                {
                    TimeInfo ti = (TimeInfo)potentialChildren[node];
                    potentialChildren.Remove(node);
                    if (!fullChildren.ContainsKey(node))
                    {
                        fullChildren.Add(node, ti);
                    }
                    else
                    {
                        fullChildren[node] = ti;
                    }
                }
            }
        }

        /// <summary>
        /// Tells you whether we have a full child in this topic with the supplied node id.
        /// </summary>
        public bool ContainsFullChild(NodeIdAddressBind node)
        {
            lock (this)
            {
                if (null == fullChildren) return false;
                return fullChildren.Contains(node);
            }
        }

        public bool ContainsPotentialChild(NodeIdAddressBind node)
        {
            lock (this)
            {
                if (null == potentialChildren) return false;
                return potentialChildren.Contains(node);
            }
        }

        public void AddToParentBlockList(NodeId nodeid)
        {
            // Duplicates are ignored. When the list is full, the oldest entry at index 0 is
            // evicted, so with 10 entries a new 11th id pushes out the first one added.
            if (!newParentBlockList.Contains(nodeid))
            {
                if (newParentBlockList.Count >= Consts.MAX_TOPIC_BLOCKLIST_SIZE)
                {
                    newParentBlockList.RemoveAt(0);
                }
                newParentBlockList.Add(nodeid);
            }
        }
        public ArrayList GetClonedBlockList
        {
            get
            {
                // Shallow copy of the list, so callers can change it without touching the topic's
                // own block list.
                ArrayList clone = new ArrayList();
                foreach (NodeId n in newParentBlockList)
                {
                    clone.Add(n);
                }
                return clone;
            }
        }
    }
}
