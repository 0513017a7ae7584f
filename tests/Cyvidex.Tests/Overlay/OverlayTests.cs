using System;
using System.Collections;
using AnnealingStream;
using Pelbeza.Applications.PastryControl;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The stripe tree between nodes of a TestNet; the topic is stripe 3, so only nodes whose id
    /// starts with 3 take children.
    /// </summary>
    public class OverlayTests : IDisposable
    {
        const string P1 = "30000000000000000000000000000001", P2 = "30000000000000000000000000000002";
        const string C1 = "50000000000000000000000000000001", C2 = "60000000000000000000000000000001";
        TestNet net = new TestNet();
        TopicId topic = new TopicId("channel");

        public OverlayTests() { topic.SetDomainAtLevel(0, 3); }
        public void Dispose() { net.Dispose(); }

        Topic T(Node n) { return TestNet.Junction(n).Topics.GetTopic(topic); }
        Node Peer(string id) { return net.Peer(id, topic); }
        void PoolAnswers(Node child, Node parent) { net.PoolAnswers(child, parent, topic); }

        [Fact]
        public void ChildSubscribesGetsHeartbeatsAndDropsASilentParent()
        {
            Node p = Peer(P1), c = Peer(C1);
            PoolAnswers(c, p);
            Assert.Equal(p.NodeIdAddressBind, T(c).CurrentParent);
            Assert.True(T(p).ContainsFullChild(c.NodeIdAddressBind));

            net.Run(30000);
            Assert.Equal(p.NodeIdAddressBind, T(c).CurrentParent);

            net.down.Add(p.NodeId);
            net.Run(Consts.LinkCheckBeatTimeout);
            Assert.Null(T(c).CurrentParent);
            Assert.True(T(c).GetClonedBlockList.Contains(p.NodeId));
            Assert.False(T(p).ContainsFullChild(c.NodeIdAddressBind));
        }

        [Fact]
        public void ForwardReachesEachChildOnce()
        {
            Node p = Peer(P1);
            ArrayList got = new ArrayList();
            foreach (Node c in new Node[] { Peer(C1), Peer(C2) })
            {
                PoolAnswers(c, p);
                PastryControl control = new PastryControl(c, net);
                control.AddHandler("count", delegate(PastryControl a, Node n, PastryControlMessageEvent e) { got.Add(n.NodeId); });
                c.RegisterApplication(control);
            }
            PastryControlMessageEvent data = new PastryControlMessageEvent();
            data.Message = new PastryControlMessage("count");
            TestNet.Junction(p).Forward(new PastryControl(p, net), topic, data);
            net.Run(0);
            Assert.Equal(2, got.Count);
            Assert.True(got.Contains(NodeId.Parse(C1)) && got.Contains(NodeId.Parse(C2)));
        }

        [Fact]
        public void AnnealStepUpgradesToABetterPotentialParent()
        {
            Node p1 = Peer(P1), p2 = Peer(P2), c = Peer(C1);
            net.relayed.Add(p1.NodeId);
            PoolAnswers(c, p1);
            PoolAnswers(c, p2);
            Assert.Equal(p2.NodeIdAddressBind, T(c).PotentialPeerParent);

            net.Run(Consts.ANNEALING_INTERVAL);
            Assert.Equal(p2.NodeIdAddressBind, T(c).CurrentParent);
            Assert.True(T(p2).ContainsFullChild(c.NodeIdAddressBind));
            Assert.False(T(p1).ContainsFullChild(c.NodeIdAddressBind));
        }

        [Fact]
        public void PingGetsItsPong()
        {
            Node a = net.AddNode(C1), b = net.AddNode(P1);
            PastryControl control = new PastryControl(a, net);
            a.RegisterApplication(control);
            b.RegisterApplication(new PastryControl(b, net));
            string reply = null;
            control.ControlWatcherMap.Add("pingreply", new PastryControlWatcher(delegate(string data, string seq) { reply = seq + ": " + data; }));

            PastryControlMessage ping = new PastryControlMessage("ping");
            ping.parameters[PastryControlMessage.SEQUENCE_NUMBER] = "7";
            ping.parameters.Add(PastryControlMessage.SENDTO_KEY, b.NodeId.ToString());
            control.sendControlMessage(ping);
            net.Run(0);
            Assert.Equal("7: pp reply [7] from " + b.NodeIdAddressBind, reply);
        }
    }
}
