using System;
using System.Linq;
using AnnealingStream;
using Pelbeza.SplitStream.Provider;
using Pelbeza.SplitStream.StreamPipe;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// Stripes between SplitStreamProviders on TestNet nodes: the parent's id starts with 3, so it
    /// forwards stripe 3, and two children take that stripe from it.
    /// </summary>
    public class SplitStreamProviderTests : IDisposable
    {
        TestNet net = new TestNet();

        public SplitStreamProviderTests() { EntryAssembly.Ensure(); }
        public void Dispose() { net.Dispose(); }

        private SplitStreamProvider Child(string id, Node parent)
        {
            Node node = net.AddNode(id);
            SplitStreamProvider provider = new SplitStreamProvider();
            node.RegisterApplication(provider);
            provider.JoinChannel("news", "", "", "", "<mediaProfile/>", 1.0);
            net.Run(0);
            net.PoolAnswers(node, parent, provider.channel.GetStripeId(3));
            return provider;
        }

        [Fact]
        public void StripesReachEachChildOnceIncludingRegeneratedOnes()
        {
            Node parent = net.AddNode("30000000000000000000000000000001");
            SplitStreamPipe pipe = new SplitStreamPipe(parent);
            pipe.TuneChannel(new StreamPipeTests.Tune("news", "<mediaProfile/>", null));
            net.Run(0);
            SplitStreamProvider[] children = { Child("50000000000000000000000000000001", parent), Child("60000000000000000000000000000001", parent) };

            byte[] stripe3 = new byte[1300];
            StreamPipeTests.FromCdn(pipe.GetStreamProvider, 3, 1, 2, stripe3);
            StreamPipeTests.FromCdn(pipe.GetStreamProvider, 3, 1, 2, stripe3);
            net.Run(0);
            Assert.All(children, c => Assert.Equal(1, c.TotalPeerPackets));

            // Two ASF packets a slot on stripes 0 and 1: the parent rebuilds the other stripes
            // of each slot its collector passes (2 and 3) and sends stripe 3 on.
            for (int ts = 1; ts <= 5; ts++)
            {
                StreamPipeTests.FromCdn(pipe.GetStreamProvider, 0, ts, 2, StreamPipeTests.Packet(2 * ts - 2));
                StreamPipeTests.FromCdn(pipe.GetStreamProvider, 1, ts, 2, StreamPipeTests.Packet(2 * ts - 1));
                net.Run(0);
            }
            StreamPipeTests.FromCdn(pipe.GetStreamProvider, 3, 2, 2, stripe3);
            net.Run(0);
            Assert.All(children, c => Assert.Equal(3, c.TotalPeerPackets));
            Assert.All(children, c => Assert.Equal(3 * 1300, c.TotalPeerBytes));
        }
    }
}
