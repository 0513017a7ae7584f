using System;
using System.Collections;
using System.Reflection;
using AnnealingStream.Metrics;
using log4net;
using Pelbeza.Sys.FastSerializer;
namespace AnnealingStream
{
    /// <summary>
    /// Creates a heartbeat event and sends it to
    /// all neighbours once every LinkCheckBeatTimeout
    /// time units.  Also detects if a neighbour should have
    /// sent a heartbeat.
    /// </summary>
    [Serializable]
    internal class HeartbeatCheckEvent : Event
    {

        /// <summary>
        /// The counter starts at zero and counts completed runs for the debug log only; scheduling
        /// never reads it.
        /// </summary>
        public HeartbeatCheckEvent()
        {
            counter = 0;
        }
  
        // counter is the number of times that this event has been run.
        // only used for logging.  Initialised to 0.
        private int counter;

        /**
         * Loop through a peer's parents and peer-parents, looking for ones with expired heartbeat timers. For any
         * that are found call their ParentFailed methods. Returns the time for the next timer.
         */
	 private long DoParents(StripeJunction stripeJunction, Node state) {
		    //Results of this algorithm: Distinct addresses of parents and peer-parents with:
		    //		1) Agreement AND still expired failure
		    //		2) Expired failure, not checked agreement.
		    Hashtable expiredFailures = new Hashtable ();
		    //Check for timers that are expired in parent lists.
		    foreach (TopicId key in stripeJunction.Topics.GetKeys)
		    {
		        // Parents are gathered across every topic first so that a peer serving several
		        // topics is checked once, keyed by address, with the heartbeat time seen in the
		        // first topic that named it.
		        Topic t = stripeJunction.Topics.GetTopic(key);
		        if (t.IsActive)
		        {
		            //Check the current parents.
		            if ((t.CurrentParent != null) && (!expiredFailures.Contains(t.CurrentParent)))
		            {
		                // The value stored for the current parent comes from
		                // HeartBeatFromCurrentPeerParent; later topics naming the same address do
		                // not overwrite it.
		                expiredFailures.Add(t.CurrentParent, t.HeartBeatFromCurrentPeerParent);
		            }
		            //Check the peer-parents
		            if ((t.PotentialPeerParent != null) && (!expiredFailures.Contains(t.PotentialPeerParent)))
		            {
		                expiredFailures.Add(t.PotentialPeerParent, t.HeartBeatFromPotentialPeerParent);
		            }
		        }
		    }
		
		    //Check for agreements by iterating over all the expiredFailures, and call appropriate methods
		    ArrayList toRemove = new ArrayList();
		    long nextTime = Int64.MaxValue;
		    // Peers that do not require a heartbeat are left out of nextTime as well, so a node
		    // with only such peers gets Int64.MaxValue back from here.
		    foreach (NodeIdAddressBind address in expiredFailures.Keys)
		    {
		        //If it's not a required heartbeat, just skip it.
		        if (!(address.RequiresHeartbeat)) continue;
                
		        // The deadline is the last heartbeat plus LinkCheckBeatTimeout; with a heartbeat
		        // at 1000 and a timeout of 500, the peer is overdue once TimeNow reaches 1500.
		        long curTime = (long)(expiredFailures[address]) + Consts.LinkCheckBeatTimeout;
		
		        //Check whether lastHeartbeatTimer has expired
		        if (curTime <= state.TimeNow)
		            //We've done all we can for this event
		        {
		            // An expired peer still contributes a wake-up one full timeout from now, so
		            // the next run lands after the failure handling has had time to take effect
		            // instead of firing immediately again.
		            toRemove.Add(address);
		            curTime = state.TimeNow + Consts.LinkCheckBeatTimeout;
		        }
		
		        // nextTime keeps the earliest deadline among all checked peers, so the event wakes
		        // for whichever link may expire first.
		        if (curTime < nextTime)
		        {
		            nextTime = curTime;
		        }
		
		    }
		
		    //At this point, the toRemove contains all the NodeIdAddressBinds whose timers are expired.
		    //Loop through the parent-lists that of all the TopicIds. If both the agreement
		    //and the failure are true, fire the appropriate event.
		    if (toRemove.Count > 0)
		    {
		        // A second pass over the topics is needed because one failed address may be a
		        // parent in several topics, and each topic must be told separately.
		        foreach (TopicId key in stripeJunction.Topics.GetKeys)
		        {
		            Topic t = stripeJunction.Topics.GetTopic(key);
		            if (t.IsActive)
		            {
		                //Check the current parents.
		                if ((t.CurrentParent != null) && (toRemove.Contains(t.CurrentParent)))
		                    stripeJunction.CurrentParentFailed(t.GetTopicId, t.CurrentParent, ParentFailedCause.HBFailed); //Fire event
		                
		                // The same address can be both current parent and potential peer-parent of
		                // a topic; both checks run, so both failure calls may fire.
		                if ((t.PotentialPeerParent != null) && (toRemove.Contains(t.PotentialPeerParent)))
		                    stripeJunction.PotentialParentFailed(t.GetTopicId, t.PotentialPeerParent, ParentFailedCause.HBFailed); //Fire event
		                    
		            }
		        }
		    }
		    
		    //Finished, return the time at which the next parent heartbeat should be due
		    return nextTime;
		}

        /**
         * Loop through a peer's children and potential-children, looking for ones with expired heartbeat timers. For any
         * that are found call their ChildFailed methods. Returns the time for the next timer.
         */
        private long DoChildren(StripeJunction stripeJunction, Node state)
        {
            //Results of this algorithm: hastable containing distinct addresses of children and potential-children
            //and their last expiry time.
            Hashtable lastHeartbeat = new Hashtable();
            
            //Check for packets from children that are potentially overdue.
            foreach (TopicId key in stripeJunction.Topics.GetKeys)
            {
                // Children of inactive topics are neither collected nor failed, so they are never
                // timed out here.
                Topic t = stripeJunction.Topics.GetTopic(key);
                // we don't want to heartbeat if we're not active.
                if (t.IsActive)
                {
                    foreach(NodeIdAddressBind address in t.FullChildren)
                    {
                        if (!(lastHeartbeat.Contains(address)))
                        {
                            // Full and potential children share one table keyed by address; the
                            // first topic listing a child decides which heartbeat time is used.
                            lastHeartbeat.Add(address, t.GetHeartBeatFromChild(address));
                        }
                    }
                    foreach (NodeIdAddressBind address in t.PotentialChildren)
                    {
                        if (!(lastHeartbeat.Contains(address)))
                        {
                            lastHeartbeat.Add(address, t.GetHeartBeatFromChild(address));
                        }
                    }
                }
            }
            
            //Decide which children are dead
            ArrayList deadChildren = new ArrayList();
            long nextTime = Int64.MaxValue;
            foreach (NodeIdAddressBind addr in lastHeartbeat.Keys)
            {
                //If it's not a required heartbeat, just skip it.
                if (!(addr.RequiresHeartbeat)) continue;
                
                // Same rule as for parents: a heartbeat at 1000 with a timeout of 500 makes the
                // child dead once TimeNow is at least 1500.
                long lastTime = (long) (lastHeartbeat[addr]) + Consts.LinkCheckBeatTimeout;
                if (lastTime <= state.TimeNow)
                    //Child is dead, fire events to cause them to be removed
                {
                    deadChildren.Add(addr);
                    // A dead child is rescheduled one full timeout ahead so this run does not ask
                    // to be woken at a time already past.
                    lastTime = state.TimeNow + Consts.LinkCheckBeatTimeout;    
                }
                    if (lastTime < nextTime)
                        nextTime = lastTime;
            }
            
            //Loop through topic relevant lists and if necessary fire the childFailed events. 
            if (deadChildren.Count > 0)
            {
                foreach (TopicId key in stripeJunction.Topics.GetKeys)
                {
                    Topic t = stripeJunction.Topics.GetTopic(key);
                    if (t.IsActive)
                    {
                        foreach (NodeIdAddressBind addr in deadChildren)
                        {
                            // A child listed as full in this topic is failed only as a full child;
                            // the potential-child failure runs only if it is not a full child
                            // here.
                            if (t.ContainsFullChild(addr))
                                //Fire a childFailed event
                            {
                                stripeJunction.FullChildFailed(key, addr, ChildFailedCause.HBFailed);
                            }
                            else if (t.ContainsPotentialChild(addr))
                            {
                                stripeJunction.PotentialChildFailed(key, addr, ChildFailedCause.HBFailed);
                            }
                        }
                    }
                }
            }
            
            //Finished, return the time at which the next child is due to expire
            return (nextTime);
        }

        /// <summary>
        /// Irritatingly log4net bases its category names on namespaces,
        /// so we can't get something from application or node.  Since all
        /// children of this class log the same category name there doesn't
        /// seem much point having a property per class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Deliver sends a heartbeat cat to all our current neighbours for all our active
        /// topics.
        /// </summary>
        /// <param name="app">The application for all the topics (should be stripeJunction)</param>
        /// <param name="state">The node that's delivering the message.</param>
        public override void Deliver(Application app, Node state)
        {
            //Increment the counter if we have room.  If it comes back to
            //zero we should change to a dateTimeNow property.
            if (counter < Int32.MaxValue - 1)
            {
                // The counter stops one below Int32.MaxValue so the increment can never overflow.
                counter++;
            }
            //We handle any exceptions that we encounter since we don't wish this
            //event to stop completely if something goes wrong.
            log.Debug("Peer " + state.ToString() + " processing heartbeat timer. Run number: " + counter);

            long nextTime = Int64.MaxValue;
            bool exceptionCaught = false;
            // Deliver assumes the application is a StripeJunction; any other application throws an
            // invalid cast outside the try block.
            StripeJunction stripeJunction = (StripeJunction)app;
            
            try
            {
                // Parents and children are both checked every run, and the earlier of the two
                // deadlines sets the next wake-up.
                nextTime = DoParents(stripeJunction, state);
                long curTime = DoChildren(stripeJunction, state); 
                if (curTime < nextTime)
                {
                    nextTime = curTime;
                }
                                        
                // With topics present but no peer needing a heartbeat, a wake-up one timeout away
                // is forced so the check keeps running until a link appears.
                if ((nextTime == Int64.MaxValue) && (stripeJunction.Topics != null) && (stripeJunction.Topics.Count != 0))
                {
                    //We shouldn't have no agreements or failures, unless we struck no remote neighbours.
                    //In this case we don't wish to have 2*current+1 bins for agreement heartbeats.
                    //Simply insert an agreement event so we never have to deal with that case.
                    nextTime = state.TimeNow + Consts.LinkCheckBeatTimeout; 
                }
                

            }
            catch (Exception e)
            {
                log.Error(e);
                // A failure in either check stops the heartbeat from rescheduling itself; the flag
                // below decides that.
                exceptionCaught = true;
            }

            try
            {
                if (exceptionCaught)
                {
                    //We're in a very strange state.  Most likely we can send stuff, but
                    //events are no longer being scheduled.  This is considered not fixable
                    //programatically so we log it and stop ourselves presuming that the
                    //app has a way of automatically restarting us on a reconnect or otehr
                    //event.
                    log.Error("Error in heartbeat check, shutting down heartbeater.  Will resume on channel change.");
                    // Clearing this flag is how the heartbeat marks itself stopped; it is not
                    // rescheduled until something sets the check running again.
                    stripeJunction.Topics.runningHeartbeatCheck = false;
                }
                else if (nextTime != Int64.MaxValue)
                {
                    //This doesn't need to be placed in a state heartbeat event since it
                    //contains no information (we can refer directly to the local app rather
                    //than looking it up in the packet).
                    state.InternalEventDelay(this, nextTime - state.TimeNow, app);
                }
                else
                {
                    // Int64.MaxValue means no topics at all; the check still repeats every timeout
                    // instead of stopping.
                    state.InternalEventDelay(this, Consts.LinkCheckBeatTimeout, app);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            log.Debug("Finished processing heartbeat timer.");
        }
    }

    /// <summary>
    /// An Event to remove a particular metric node from the node metrics dictionary.
    /// It may no longer exist due to other node metrics recorded from same node, in
    /// this case it won't be removed.  Also it may be the metric has been updated
    /// since this event was scheduled (ie have been recorded from a different address
    /// or have a higher expiry time).  In this case the metric will not be removed.
    /// </summary>
    internal class MetricRemoveEvent : Event
    {
        /// <summary>
        /// The address and the expiry time together identify the metric entry this event was
        /// scheduled for.
        /// </summary>
        private NodeIdAddressBind metricNode;
        private long expires;

        /// <summary>
        /// Constructor to schedule a remove event.
        /// </summary>
        /// <param name="metricNode">The node whose metric should be removed.</param>
        /// <param name="expires">The expiry time that has expired.</param>
        public MetricRemoveEvent(NodeIdAddressBind metricNode, long expires)
        {
            this.metricNode = metricNode;
            this.expires = expires;
        }

        /// <summary>
        /// Remove the metric for a destination node after some time.
        /// </summary>
        /// <param name="app">Our StripeJunction</param>
        /// <param name="node">The current node, should be the uesr who wants to remove the
        /// metric - we will ignore this and do a lookup in our stripe junction, assuming
        /// the weird circumstances of self registration are not facing us.</param>
        public override void Deliver(Application app, Node node)
        {
            StripeJunction s = (StripeJunction) app;
            // The metric is removed only if it still exists, still carries the same expiry time,
            // and the node has no relationship in any topic; a refreshed or in-use metric
            // survives.
            if (s.nodeMetrics.ContainsNode(metricNode))
            {
                if (s.nodeMetrics.GetMetric(metricNode).expireTime.Equals(expires))
                {
                    if (!(s.Topics.HasAnyRelationship(metricNode)))
                    {
                        s.nodeMetrics.RemoveNode(metricNode);
                    }
                }
            }
        }
    }

    /// <summary>
    /// An event for telling us that a particular node has removed itself as a potential
    /// child (in response to a request from us to do so, effectively serialising potential
    /// child state changes).
    /// </summary>
    internal class DropPotentialPeerParentEvent : Event, IFastSerializable
    {
        private TopicId topic;

        public DropPotentialPeerParentEvent(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            // The section name read here must match the one written in GetObjectData, or
            // deserialization will not find the topic.
            SerializationReader r = SerializationReader.GetReader(info, "DropPotentialPeerParentEvent");
            topic = (TopicId) r.ReadObject(typeof (TopicId));
        }

        public override void GetObjectData(FastSerializationInfo info,
                                           System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);

            SerializationWriter w = SerializationWriter.GetWriter();
            w.WriteObject(topic);
            w.AddToInfo(info, "DropPotentialPeerParentEvent");
        }

        public DropPotentialPeerParentEvent(TopicId topic)
        {
            this.topic = topic;
        }

        /// <summary>
        /// Tell the given node, we've removed it from our list of
        /// potential peer parents for a particular topic.
        /// </summary>
        /// <param name="app">the stripeJunction</param>
        /// <param name="node">the node that we've browsed, will always be us.</param>
        public override void Deliver(Application app, Node node)
        {
            StripeJunction s = (StripeJunction) app;
            // Source is the remote node that sent this event; it is dropped as a potential child
            // of the topic.
            s.PotentialChildFailed(topic, Source, ChildFailedCause.Dropped);
        }
    }

    /// <summary>
    /// An event for telling us that a particular node has refused to accept us as
    /// a potential peer-child for a topic we want to peer-subscribe to.
    /// </summary>
    internal class RefusedAsPotentialChildEvent : Event, IFastSerializable
    {
        private TopicId topic;

        /// <summary>
        /// Construct object from serialization.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public RefusedAsPotentialChildEvent(FastSerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            // The section name must match the one written in GetObjectData below.
            SerializationReader r = SerializationReader.GetReader(info, "RefusedAsPotentialChildEvent");
            topic = (TopicId) r.ReadObject(typeof (TopicId));
        }

        public override void GetObjectData(FastSerializationInfo info,
                                           System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);

            SerializationWriter w = SerializationWriter.GetWriter();
            w.WriteObject(topic);
            w.AddToInfo(info, "RefusedAsPotentialChildEvent");
        }

        /// <summary>
        /// Construct a new one for a particular topic.
        /// </summary>
        /// <param name="topic">The topic we were refused in.</param>
        public RefusedAsPotentialChildEvent(TopicId topic)
        {
            this.topic = topic;
        }

        /// <summary>
        /// Tell the given node, we've removed it from our list of
        /// refused found peer-parents.
        ///
        /// This specific event is fired because we contacted a node asking
        /// them to be a potential peer-child, but they didn't want us.
        ///
        /// CurrentParentFailed() will therefore be called, which either calls
        /// FindParents() again with the protection of a max nodes/time space
        /// reduction (as compared to ParentFailed), or will schedule a 
        /// reduction.
        /// </summary>
        /// <param name="app">the stripeJunction</param>
        /// <param name="node">the node that we've browsed, will always be us.</param>
        public override void Deliver(Application app, Node node)
        {
            StripeJunction s = (StripeJunction) app;
            // Source is the node that refused us; it is failed as our potential peer-parent with
            // cause Dropped.
            s.PotentialParentFailed(topic, Source, ParentFailedCause.Dropped);
        }
    }

    /// <summary>
    /// This message, when recevied by us, tells us that a user has deregistered
    /// for a stripe.  This means we should no longer forward such packets, and
    /// now that there aren't any listeners, we should clear away the node for that
    /// stripe (notifying our peers that they can't route that stripe through us.)
    /// </summary>
    internal class StripeDeregisterEvent : Event
    {
        private TopicId topic;

        /// <summary>
        /// Constructor for an event with the given topic id.
        /// </summary>
        /// <param name="topic"></param>
        public StripeDeregisterEvent(TopicId topic)
        {
            this.topic = topic;
        }

        /// <summary>
        /// Process the event locally.  Just tell our children, potential children and
        /// peer-parents that we're removing them all.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="node"></param>
        public override void Deliver(Application app, Node node)
        {
            StripeJunction s = (StripeJunction)app;
            Topic t = s.Topics.GetTopic(topic);
            // An unknown topic is ignored, so deregistering twice does nothing.
            if (t != null)
            {
                if (s.cdnUrls.ContainsKey(topic))
                {
                    s.cdnUrls.Remove(topic);
                }
                if (s.channelShortNames.ContainsKey(topic))
                {
                    s.channelShortNames.Remove(topic);
                }
                //Iterate through children, notifying.
                ArrayList childList = new ArrayList();
                // Children are copied first because FullChildFailed changes the topic's child
                // list, which cannot be changed while it is being enumerated.
                foreach (NodeIdAddressBind child in t.FullChildren)
                {
                    childList.Add(child);
                }
                foreach (NodeIdAddressBind child in childList)
                {
                    s.FullChildFailed(topic, child, ChildFailedCause.Unsubscribe);
                }
                //Iterate through potential children, notifying.
                ArrayList potChildList = new ArrayList();
                // Copied for the same reason: PotentialChildFailed changes the list being
                // enumerated.
                foreach (NodeIdAddressBind child in t.PotentialChildren)
                {
                    potChildList.Add(child);
                }
                foreach (NodeIdAddressBind child in potChildList)
                {
                    s.PotentialChildFailed(topic, child, ChildFailedCause.Unsubscribe);
                }
                //Deal with peer-parent situation
                if (t.PotentialPeerParent != null)
                {
                    s.PotentialParentFailed(topic, t.PotentialPeerParent, ParentFailedCause.Unsubscribe);
                }
                //Deal with parent situation
                if (t.CurrentParent != null)
                {
                    s.CurrentParentFailed(topic, t.CurrentParent, ParentFailedCause.Unsubscribe);
                }
                // The topic is removed only after all links are released, so the failure handlers
                // above can still look it up.
                s.Topics.RemoveTopic(topic);
                //Now check for empty topic list, if we're empty
                //make sure we stop advertising.
                if (s.Topics.Count <= 0)
                {
                    // Advertising stops only when the last topic is gone; other streams keep being
                    // advertised.
                    s.advertisingStrategy.StopAdvertising(s.state);
                }
            }
        }
    }
}
