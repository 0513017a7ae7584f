using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using AnnealingStream;
using AnnealingStream.ParentFindingStrategy.BasicCDNPool;
using Pelbeza.Sys.FastSerializer;

namespace Cyvidex.Tests
{
    /// <summary>A node's address in TestNet: its name.</summary>
    public class TestAddress : NodePhysicalAddress, IFastSerializable
    {
        public string name;
        public TestAddress(string name) { this.name = name; }
        public TestAddress(FastSerializationInfo info, StreamingContext context) { name = SerializationReader.GetReader(info, "TestAddress").ReadString(); }
        public void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            SerializationWriter w = SerializationWriter.GetWriter();
            w.Write(name);
            w.AddToInfo(info, "TestAddress");
        }
        public override bool Failed { get; set; }
        public override string ToString() { return name; }
    }

    /// <summary>
    /// In-memory stand-in for the comms layer (prironix in the program): one clock for all nodes,
    /// driven by Run, and events carried between nodes through FastFormatter as on the wire.
    /// </summary>
    public class TestNet : ICommsProvider, AnnealingStream.Timer, SendMessage, IDisposable
    {
        public long now = 1000000;
        public Hashtable nodes = new Hashtable();
        public ArrayList down = new ArrayList();     // NodeIds whose traffic is lost
        public ArrayList relayed = new ArrayList();  // NodeIds reached only through a relay
        private ArrayList timers = new ArrayList();  // object[] { time, node }

        public TestNet() { FastFormatter.typeFilterHelperCallback += Filter; }
        public void Dispose() { FastFormatter.typeFilterHelperCallback -= Filter; }
        private static Type Filter(Type t) { return t == typeof(NodePhysicalAddress) ? typeof(TestAddress) : t; }

        public Node AddNode(string id)
        {
            LocalPhysicalAddress = new TestAddress(id);
            Node node = new NodeFactory().CreateSimNode(NodeId.Parse(id), this);
            nodes[node.NodeId] = node;
            return node;
        }

        /// <summary>A node's stripe tree application.</summary>
        public static StripeJunction Junction(Node n) { return (StripeJunction)n.GetApplication(new StripeJunction()); }

        /// <summary>A node whose StripeJunction receives topic.</summary>
        public Node Peer(string id, TopicId topic)
        {
            Node n = AddNode(id);
            n.RegisterApplication(new StripeJunction());
            Junction(n).RegisterForStripe(topic);
            Run(0);
            return n;
        }

        /// <summary>The pool server's answer naming parent for topic, queued as the parent finder does.</summary>
        public void PoolAnswers(Node child, Node parent, TopicId topic)
        {
            child.InternalEventDelay(new PossibleParentReplyEvent(0, parent.NodeIdAddressBind, topic), 0, Junction(child));
            Run(0);
        }

        /// <summary>Runs the wake-ups due in the next ms milliseconds in time order.</summary>
        public void Run(long ms)
        {
            long end = now + ms;
            for (object[] next = Next(end); next != null; next = Next(end))
            {
                now = Math.Max(now, (long)next[0]);
                ((Node)next[1]).EventManager.ProcessDueEvents();
            }
            now = end;
        }

        /// <summary>Takes the earliest wake-up due by end; timers also come from HTTP reply threads.</summary>
        private object[] Next(long end)
        {
            object[] next = null;
            lock (timers)
            {
                foreach (object[] t in timers)
                    if ((long)t[0] <= end && (next == null || (long)t[0] < (long)next[0]))
                        next = t;
                timers.Remove(next);
            }
            return next;
        }

        public void RegisterTimer(long time, Node node) { lock (timers) timers.Add(new object[] { time, node }); }
        public long TimeNow() { return now; }

        public bool Send(NodeIdAddressBind source, NodeIdAddressBind dest, Event msg)
        {
            if (down.Contains(source.NodeId) || down.Contains(dest.NodeId))
                return false;
            MemoryStream ms = new MemoryStream();
            new FastFormatter().Serialize(ms, msg);
            ms.Position = 0;
            ((Node)nodes[dest.NodeId]).EventManager.RegisterLocalEvent((Event)new FastFormatter().Deserialize(ms), 0);
            return true;
        }

        public bool KnowsNodeId(NodeId node) { return true; }
        public bool FinishedNat(NodeId node) { return true; }
        public bool IsDirectConnection(NodeId node) { return !relayed.Contains(node); }
        public NodePhysicalAddress LocalPhysicalAddress { get; set; }
        public string LocalURI { get; set; }
        public AnnealingStream.Timer GetTimer() { return this; }
        public SendMessage GetSendMessage() { return this; }
        public Topology GetTopology() { return null; }
        public ISeeder CreateSeeder(string relay) { return null; }
        public void NotifyNodeCreated(Node localNode, ISeeder seeder) { }
        public void NotifyNodeCreated(Node localNode, ISeeder seeder, int port) { }
        public void SetOnPoorConnectionHandler(PoorConnectionEventHandler poorConn) { }
        public void SetOnNATImprovementHandler(NATImprovedConnectionEventHandler n) { }
        public void SetOnNetworkRejoinHandler(NetworkRejoinEventHandler rejoinHanler) { }
        public void SetOnPoorUploadCapacityHandler(PoorUploadCapabilityHandler poorUpload) { }
        public void StartCommsStatistics() { }
        public Hashtable GetStaticRoutes() { return new Hashtable(); }
        public void PopulateStaticRoutes() { }
        public bool HasRelayServer(NodeId node) { return false; }
        public void Run() { }
        public Thread ForkRun() { return null; }
        public int ThreadId() { return 0; }
        public void SetCommsFailedEvent(EventLoopFailedEvent he) { }
    }
}
