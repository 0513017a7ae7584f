using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AnnealingStream;
using AnnealingStream.AdvertisingStrategy.PoolServer;
using AnnealingStream.CDNStrategy;
using AnnealingStream.ParentFindingStrategy.BasicCDNPool;
using Cyvidex;
using Pelbeza.Configuration;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.SplitStream.Provider;
using Pelbeza.Sys.FastSerializer;
using StandIns;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The client code that calls the stand-in web server (stubs/StandIns, with its data folder):
    /// the overlay's pool and CDN clients (AnnealingStream) on TestNet nodes.
    /// </summary>
    public class StandInsTests : IDisposable
    {
        static readonly string Data = Path.Combine(Path.GetDirectoryName(typeof(WebServer).Assembly.Location), "data");
        TestNet net = new TestNet();
        WebServer server;

        public StandInsTests() { EntryAssembly.Ensure(); }

        public void Dispose()
        {
            if (server != null)
                server.Dispose();
            net.Dispose();
        }

        /// <summary>A stand-in web server of the test's own, stopped at its end; its URL.</summary>
        private string Start()
        {
            int port = LoopbackHttp.FreePort();
            server = new WebServer(port, Data, Path.Combine(Data, "channel.wmv"));
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>Runs the net while HTTP replies come in, until done or 15 s.</summary>
        private bool Until(Func<bool> done)
        {
            for (int i = 0; i < 150 && !done(); i++)
            {
                Thread.Sleep(100);
                net.Run(0);
            }
            return done();
        }

        [Fact]
        public void PoolNamesARegisteredNodeAsParent()
        {
            string url = Start();
            TopicId topic = new TopicId("news");
            topic.SetDomainAtLevel(0, 3);
            topic.PoolUrl = url + "pool";
            Node parent = net.Peer("30000000000000000000000000000001", topic);
            // The registration that PoolServerStrategy would post 5 s on, awaited.
            CapactityRegistrationEvent registration = new CapactityRegistrationEvent();
            ManualResetEvent registered = new ManualResetEvent(false);
            registration.client.onReplyEvent += delegate { registered.Set(); };
            parent.InternalEventDelay(registration, 0, TestNet.Junction(parent));
            net.Run(0);
            Assert.True(registered.WaitOne(15000));

            Node child = net.Peer("50000000000000000000000000000001", topic);
            Assert.True(Until(() => TestNet.Junction(child).Topics.GetTopic(topic).CurrentParent != null));
            Assert.Equal(parent.NodeIdAddressBind, TestNet.Junction(child).Topics.GetTopic(topic).CurrentParent);
        }

        private class Recorder : ISSProvider, ISplitStreamAssemblerSink
        {
            public Queue Events = Queue.Synchronized(new Queue());
            public ArrayList Completed = new ArrayList();

            public void ReceivedSplitEvent(byte[] serializedSplitEvent, TopicId topicId, string appName)
            {
                Events.Enqueue(new FastFormatter().Deserialize(new MemoryStream(serializedSplitEvent)));
            }

            public void OnPacketCompleted(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream)
            {
                byte[] data = new byte[packetBuffer.GetPayloadSize()];
                packetBuffer.GetPayload(data, 0);
                Completed.Add(new object[] { packetBuffer.Timestamp, data });
            }

            public void OnPacketReady(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream) { }
            public void OnChannelChanged(string newMediaProfile) { }
            public void OnError(object sender, string message) { }
        }

        [Fact]
        public void CdnStripesReassembleIntoTheVideosPackets()
        {
            string url = Start();
            server.Cdn.EventsPerFile = 2;
            Node node = net.AddNode("30000000000000000000000000000001");
            StripeJunction junction = new StripeJunction();
            node.RegisterApplication(junction);
            Recorder recorder = new Recorder();
            junction.Provider = recorder;
            ChannelDescriptionEx channel = new ChannelDescriptionEx("news", "", url + "cdn/news/", "", 5.0);
            // Each stripe's parent search ends POOL_REPLY_NODE_EXPIRY after it is registered; the
            // stripes come 200 ms apart, so their "now" requests, which block pool threads (Mono
            // adds some two a second), go one at a time.
            for (int i = 0; i < 16; i++)
            {
                TopicId stripe = channel.GetStripeId(i);
                stripe.CDNUrl = channel.CDNUrl;
                stripe.Exponent = channel.Exponent;
                junction.RegisterForStripe(stripe);
                net.Run(200);
            }
            net.Run(PoolConsts.POOL_REPLY_NODE_EXPIRY - 16 * 200);
            for (int i = 1; i <= 16; i++)
            {
                Assert.True(Until(() => ((CDNController)junction.cdnStrategy).CDNclients.Count >= i));
                net.Run(200);
            }

            SplitStreamAssembler assembler = new SplitStreamAssembler(10, 16, 2);
            assembler.AddObserver(recorder);
            for (int i = 0; i < 150 && recorder.Completed.Count < 3; i++)
            {
                Thread.Sleep(100);
                while (recorder.Events.Count > 0)
                {
                    SplitEvent e = (SplitEvent)recorder.Events.Dequeue();
                    assembler.StripePacketReceived(e.stripenum, e.priority, e.time, e.payload);
                }
            }
            byte[] video = File.ReadAllBytes(Path.Combine(Data, "channel.wmv"));
            // The ASF packets after the 759-byte header and the 50-byte data object header.
            byte[][] packets = Enumerable.Range(0, (video.Length - 809) / 1300).Select(p => video.Skip(809 + 1300 * p).Take(1300).ToArray()).ToArray();
            Assert.True(recorder.Completed.Count >= 3);
            long first = (long)((object[])recorder.Completed[0])[0];
            for (int n = 0; n < recorder.Completed.Count; n++)
            {
                // Slots one after another (both halves of each stripe file) with the file's packets.
                object[] block = (object[])recorder.Completed[n];
                Assert.Equal(first + n, (long)block[0]);
                Assert.Equal(Enumerable.Range(0, 11).SelectMany(j => packets[((first + n - 1) * 11 + j) % packets.Length]), (byte[])block[1]);
            }
        }
    }
}
