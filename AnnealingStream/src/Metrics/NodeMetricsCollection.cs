/*
 * Keeps a list of per-node metric records, each with an expiry time, and drives their lifetime
 * through delayed events scheduled on stripeJunction.state. The first AddNode call schedules the
 * cleanup and NAT watchdog events, and each newly added node also gets a MetricRemoveEvent at its
 * expiry. CleanUp drops records that are well past expiry and whose node has no relationship in
 * any topic. UpdateNAT asks the comms provider about NAT traversal for each record and hands every
 * node whose connection ended up non-direct to stripeJunction.NatFailed. Lookups are linear scans
 * that match on the record's node using Equals.
 */
using System;
using System.Collections;
using System.Reflection;
using log4net;

namespace AnnealingStream.Metrics {
    public class NodeMetricsCollection {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        StripeJunction stripeJunction;
        /// <summary>
        /// Holds NodeMetric objects. Lookups compare their node field, not the record itself.
        /// </summary>
        ArrayList nodeMetrics = new ArrayList();

        /// <summary>
        /// Lets AddNode schedule the watchdog events only once, on its first call, instead of in
        /// the constructor.
        /// </summary>
        bool watchDogStarted = false;

        public NodeMetricsCollection(StripeJunction stripeJunction) {
            this.stripeJunction = stripeJunction;
            // Do not start watchdog here!! The instance variables inside stripeJunction are 
            // not ready at this time. It causes a weird problem if we start the event here.
            // Weird race with InternalEventDelay
        }

        /// <summary>
        /// expiryTime is relative to the current time. Duplicates are found through
        /// ArrayList.Contains and so depend on NodeMetric's equality. On a duplicate, nothing is
        /// scheduled and false is returned.
        /// </summary>
        public bool AddNode(NodeIdAddressBind node, long expiryTime) {
            if (!watchDogStarted) {
                stripeJunction.state.InternalEventDelay(new MetricsCollectionCleanupWatchdog(),
                                                        Consts.METRICS_CLEANUP_INTERVAL, stripeJunction);

                stripeJunction.state.InternalEventDelay(new NodeMetricsNATWatchdog(),
                                                        Consts.METRICS_NAT_CHECK_INTERVAL, stripeJunction);
                watchDogStarted = true;
            }
            // Absolute expiry time. For example, TimeNow 5000 with expiryTime 30000 gives 35000,
            // and the removal event below is delayed by the relative 30000.
            long expireTime = stripeJunction.state.TimeNow + expiryTime;
            NodeMetric nodeMetric = new NodeMetric(node, expireTime);
            if (!nodeMetrics.Contains(nodeMetric)) {
                nodeMetrics.Add((nodeMetric));
                stripeJunction.state.InternalEventDelay(new MetricRemoveEvent(node, expireTime),
                                                        expiryTime, stripeJunction);
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Removes only the first record whose node matches, since the loop stops once toRemove is
        /// set. An unknown node is a no-op.
        /// </summary>
        public void RemoveNode(NodeIdAddressBind node) {
            NodeMetric toRemove = null;
            for (int i = 0; i < nodeMetrics.Count && null == toRemove; i++) {
                if (((NodeMetric)nodeMetrics[i]).node.Equals(node)) {
                    toRemove = (NodeMetric)nodeMetrics[i];
                }
            }
            if (null != toRemove) {
                nodeMetrics.Remove(toRemove);
            }
        }

        public bool ContainsNode(NodeIdAddressBind node) {
            foreach (NodeMetric nodeMetric in nodeMetrics) {
                if (nodeMetric.node.Equals(node)) {
                    return true;
                }
            }
            return false;
        }

        public NodeMetric GetMetric(NodeIdAddressBind node) {
            foreach (NodeMetric nodeMetric in nodeMetrics) {
                if (nodeMetric.node.Equals(node)) {
                    return nodeMetric;
                }
            }
            return null;
        }

        /// <summary>
        /// The cutoff trails the current time by METRICS_NAT_CHECK_INTERVAL (1000). With TimeNow
        /// 100000 the cutoff is 99000, so a record expiring at 98999 is removed and one at 99000
        /// stays. Expired records are kept while their node still has a relationship in any topic.
        /// </summary>
        public void CleanUp() {
            long time = stripeJunction.state.TimeNow - Consts.METRICS_NAT_CHECK_INTERVAL;
            ArrayList toRemove = new ArrayList();
            foreach (NodeMetric nodeMetric in nodeMetrics) {
                if ((nodeMetric.expireTime < time) &&
                    (!stripeJunction.Topics.HasAnyRelationship(nodeMetric.node))) {
                    log.Debug("Expired node metric found which is not in a current relationship");

                    // Nodes are collected here and removed after the loop, because removing from
                    // nodeMetrics inside the foreach would invalidate its enumerator.
                    toRemove.Add(nodeMetric.node);
                }
            }

            foreach (NodeIdAddressBind node in toRemove) {
                RemoveNode(node);
            }
        }

        public void UpdateNAT() {
            ArrayList directConnectionFailed = new ArrayList();
            foreach (NodeMetric nodeMetric in nodeMetrics) {
                if (!nodeMetric.finishedNAT) {
                    // Once finishedNAT is set, the provider is not asked again, so the direct flag
                    // stays fixed for that record.
                    if( stripeJunction.state.commsProvider.KnowsNodeId(nodeMetric.node.NodeId) ) {
                        if (stripeJunction.state.commsProvider.FinishedNat(nodeMetric.node.NodeId)) {
                            nodeMetric.finishedNAT = true;
                            nodeMetric.direct = stripeJunction.state.commsProvider.IsDirectConnection(nodeMetric.node.NodeId);
                        }
                    } else {
                        // Dont know this node... weird
                        nodeMetric.finishedNAT = true;
                        nodeMetric.direct = false;
                    }
                }

                // A finished, non-direct record is reported on every UpdateNAT call for as long as
                // it stays in the collection, not just once.
                if (nodeMetric.finishedNAT) {
                    if (!nodeMetric.direct) {
                        // Direct connection failed. Act accordingly.
                        directConnectionFailed.Add(nodeMetric.node);
                    }
                }
            }

            // Do it out here to avoid modifying iterator
            foreach (NodeIdAddressBind node in directConnectionFailed) {
                stripeJunction.NatFailed(node);
            }
        }
    }
}
