using System;
using System.Collections;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using AnnealingStream;
using Pelbeza.SplitStream.Provider;
using Pelbeza.Sys.FastSerializer;
using prironix;
using prironix.Messages;
using Xunit;

namespace Cyvidex.Tests
{
    using Application = AnnealingStream.Application;

    /// <summary>An event carrying a text, which the Inbox it is delivered to keeps.</summary>
    public class Note : Event
    {
        public string text;
        public Note(string text) { this.text = text; }
        public Note(FastSerializationInfo info, StreamingContext context) : base(info, context) { text = SerializationReader.GetReader(info, "Note").ReadString(); }
        public override void GetObjectData(FastSerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            SerializationWriter w = SerializationWriter.GetWriter();
            w.Write(text);
            w.AddToInfo(info, "Note");
        }
        public override void Deliver(Application app, Node node) { ((Inbox)app).got.Add(text); }
    }

    public class Inbox : Application
    {
        public ArrayList got = ArrayList.Synchronized(new ArrayList());
        public string GetName() { return "Inbox"; }
        public void SetNode(Node node) { }
    }

    /// <summary>
    /// Nodes joined through NodeFactory and the prironix provider, a relay (RelayManager) on
    /// loopback; every test has its own ports, since nodes keep theirs open.
    /// </summary>
    public class PrironixTests : IDisposable
    {
        ArrayList relays = new ArrayList();

        public void Dispose()
        {
            foreach (RelayManager relay in relays)
                relay.Stop();
        }

        RelayManager StartRelay(int port, ArrayList seen)
        {
            RelayManager relay = new RelayManager();
            relay.V4Port = port;
            relay.V6Port = port;
            ManualResetEvent started = new ManualResetEvent(false);
            relay.RelayStarted += delegate { started.Set(); };
            relay.PacketRecieved += delegate(object s, RelayManager.RelayManagerEventArgs e) { seen.Add(e.PacketType + ":" + e.FromNode + ":" + e.ToNode); };
            relay.Start();
            relays.Add(relay);
            started.WaitOne(5000);
            return relay;
        }

        static Node Join(int relayPort, int port, Inbox inbox, bool run)
        {
            NodeFactory f = new NodeFactory();
            f.SetCommsProvider("prironix", 1, false);
            f.SetSeeder(new SeederDriver(new IPEndPoint(IPAddress.Loopback, relayPort)));
            f.LocalPort = port;
            Node n = f.CreateNode(false);
            n.RegisterApplication(inbox);
            f.JoinCloud(n);
            if (run)
                n.CommsProvider.ForkRun();
            return n;
        }

        [Fact]
        public void NodesRegisterWithTheRelayAndTalkThroughItThenDirectly()
        {
            ArrayList seen = ArrayList.Synchronized(new ArrayList());
            StartRelay(22591, seen);
            Inbox inA = new Inbox(), inB = new Inbox();
            Node a = Join(22591, 22592, inA, true), b = Join(22591, 22593, inB, true);
            string ida = a.NodeId.ToString(), idb = b.NodeId.ToString();
            Assert.True(a.CommsProvider.HasRelayServer(a.NodeId) && b.CommsProvider.HasRelayServer(b.NodeId));
            Assert.True(seen.Contains("Request:" + idb + ":"));
            Assert.True(Wait.Until(() => seen.Contains("Heartbeat:" + ida + ":") && seen.Contains("Heartbeat:" + idb + ":"), 30));

            a.SendEventNode(b.NodeIdAddressBind, new Note("through the relay"), inA);
            Assert.True(Wait.Until(() => inB.got.Contains("through the relay"), 30));
            Assert.False(a.CommsProvider.IsDirectConnection(b.NodeId));

            b.SendEventNode(a.NodeIdAddressBind, new Note("reply"), inB);
            Assert.True(Wait.Until(() => inA.got.Contains("reply") && a.CommsProvider.IsDirectConnection(b.NodeId), 30));
            int relayed = seen.Count;
            a.SendEventNode(b.NodeIdAddressBind, new Note("directly"), inA);
            Assert.True(Wait.Until(() => inB.got.Contains("directly"), 30));
            Assert.False(seen.GetRange(relayed, seen.Count - relayed).Contains("Other:" + ida + ":" + idb));
        }

        [Fact]
        public void ALargePublishEventArrivesWhole()
        {
            StartRelay(22594, new ArrayList());
            Inbox inA = new Inbox(), inB = new Inbox();
            Node a = Join(22594, 22595, inA, true), b = Join(22594, 22596, inB, true);
            b.SendEventNode(a.NodeIdAddressBind, new Note("join"), inB);
            Assert.True(Wait.Until(() => inA.got.Contains("join"), 30));

            object got = null;
            CommsManager mb = (CommsManager)b.CommsProvider.GetSendMessage();
            ((NodeChannel)mb.mapNodeIdToChannel[b.NodeId.ToString() + a.NodeId.ToString()]).OnReceiveObject += delegate(NodeChannel c, object o) { got = o; };
            SplitEvent se = new SplitEvent(7, 3);
            se.payload = new byte[5000];
            new Random(1).NextBytes(se.payload);
            a.SendEventNode(b.NodeIdAddressBind, new PublishEvent(new TopicId("channel"), se), inA);

            Assert.True(Wait.Until(() => got != null, 30));
            SplitEvent arrived = (SplitEvent)((PublishEvent)got).Payload;
            Assert.Equal(se.payload, arrived.payload);
            Assert.Equal(7L, arrived.time);

            // A piece that comes twice, as after a lost acknowledgement, fills its place once.
            MessageAssembler assembler = new MessageAssembler();
            Assert.Null(assembler.Reconstruct(0, 1, new byte[] { 1 }));
            Assert.Null(assembler.Reconstruct(2, 3, new byte[] { 3 }));
            Assert.Null(assembler.Reconstruct(2, 3, new byte[] { 3 }));
            Assert.Null(assembler.Reconstruct(3, 2, new byte[] { 4 }));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, assembler.Reconstruct(1, 3, new byte[] { 2 }));
        }

        [Fact]
        public void ANodeWhoseRelayStopsGoesToRestartIt()
        {
            RelayManager relay = StartRelay(22597, new ArrayList());
            Node n = Join(22597, 22598, new Inbox(), false);
            ArrayList rejoins = new ArrayList();
            n.CommsProvider.SetOnNetworkRejoinHandler(delegate(bool connected) { rejoins.Add(connected); });
            CommsManager m = (CommsManager)n.CommsProvider.GetSendMessage();
            Assert.True(n.CommsProvider.HasRelayServer(n.NodeId));

            relays.Remove(relay);
            relay.Stop();
            for (int i = 0; i <= CommsConsts.RELAY_HEARTBEAT_ALLOW_MISS; i++)
                m.commsRelayClient.SendKeepAlive();
            new CommsFailureWatchDogMessage(0).Handle(m);

            Assert.Equal(new object[] { false }, rejoins.ToArray());
            Assert.False(n.CommsProvider.HasRelayServer(n.NodeId));
        }
    }
}
