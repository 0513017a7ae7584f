/*
 * Records a node's contact and NAT progress together with an expiry time. Equality and hashing use
 * only the node bind, so two records for the same node match in hash-based collections whatever
 * their flags.
 */
using System;

namespace AnnealingStream.Metrics
{
    public class NodeMetric
    {
        public NodeIdAddressBind node;
        public long expireTime;
        public bool contacted = false;
        public bool finishedNAT = false;
        public bool direct = false;

        public NodeMetric(NodeIdAddressBind node, long expireTime)
        {
            this.node = node;
            this.expireTime = expireTime;
        }

        public override bool Equals(object obj)
        {
            // Requires the exact type, so a subclass instance never equals a NodeMetric.
            if (obj.GetType() != typeof(NodeMetric))
                return false;
            return node.Equals(((NodeMetric)obj).node);
        }

        public bool IsReady()
        {
            // Ready needs both contact and a finished NAT step; a direct link is not required.
            return contacted && finishedNAT;
        }

        public bool IsDirectConnection()
        {
            return direct;
        }

        public override int GetHashCode()
        {
            return node.GetHashCode();
        }
    }
}
