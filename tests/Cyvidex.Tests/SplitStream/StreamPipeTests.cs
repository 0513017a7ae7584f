using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using MediaLib;
using Pelbeza.SplitStream.LayeredPacketizer.Client;
using Pelbeza.SplitStream.LayeredPacketizer.Server;
using Pelbeza.SplitStream.Interfaces;
using Pelbeza.SplitStream.Provider;
using Pelbeza.SplitStream.StreamPipe;
using Pelbeza.Sys.FastSerializer;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The channel pipe of the program (SplitStreamPipe) with its sources, the P2P provider over
    /// a TestNet node, and the local MMSH server sink that the player connects to.
    /// </summary>
    public class StreamPipeTests : IDisposable
    {
        internal class Tune : ITuneRequest
        {
            private string name, profile, mmsUrl;
            public Tune(string name, string profile, string mmsUrl) { this.name = name; this.profile = profile; this.mmsUrl = mmsUrl; }
            public string GetChannelName { get { return name; } }
            public string GetTreeServer { get { return ""; } }
            public string GetCDNUrl { get { return ""; } }
            public string GetPoolServer { get { return ""; } }
            public string GetMediaProfile { get { return profile; } }
            public string GetMMSServerURL { get { return mmsUrl; } }
            public double GetExponent { get { return 1.0; } }
        }

        private class Player : IMediaServerObserver
        {
            public string Url;
            public void Connect(string serverUrl) { Url = serverUrl; }
            public void Disconnect() { }
            public void OnError(object sender, string state) { }
        }

        internal static readonly byte[] File = System.IO.File.ReadAllBytes(MediaLibTests.TestFile);
        internal static readonly string Profile = "<mediaProfile>" + WMAsf.HeaderToXml(MediaLibTests.TestFile) + "<packetSize>1300</packetSize></mediaProfile>";

        internal static byte[] Packet(int n)
        {
            return File.Skip(709 + 1300 * n).Take(1300).ToArray();
        }

        internal static void FromCdn(SplitStreamProvider provider, int stripe, long ts, int priority, byte[] payload)
        {
            SplitEvent ev = new SplitEvent(ts, (byte)stripe);
            ev.priority = (byte)priority;
            ev.payload = payload;
            MemoryStream ms = new MemoryStream();
            new FastFormatter().Serialize(ms, ev);
            provider.ReceivedSplitEvent(ms.ToArray(), provider.channel.GetStripeId(stripe), SplitStreamProvider.applicationName);
        }

        TestNet net = new TestNet();

        public StreamPipeTests() { EntryAssembly.Ensure(); }
        public void Dispose() { net.Dispose(); }

        /// <summary>An MMSH request to url, read up to the body of its answer.</summary>
        internal static NetworkStream Request(string url, string pragma)
        {
            Uri uri = new Uri(url);
            NetworkStream stream = new TcpClient(uri.Host, uri.Port).GetStream();
            stream.ReadTimeout = 10000;
            byte[] request = Encoding.ASCII.GetBytes("GET /news HTTP/1.0\r\nUser-Agent: NSPlayer/11.0\r\nPragma: " + pragma + "\r\n\r\n");
            stream.Write(request, 0, request.Length);
            for (int n = 0; n < 4; )
                n = stream.ReadByte() == "\r\n\r\n"[n] ? n + 1 : (n == 2 ? 1 : 0);
            return stream;
        }

        private class Recorder : ISplitStreamAssemblerSink, ISplitStreamPacketizerSink
        {
            public ArrayList Events = new ArrayList(), Stripes = new ArrayList();
            public void OnStripesAvailable(object[] stripes) { Stripes.Add(stripes.Select(s => ((byte[])s).Clone()).ToArray()); }
            public void OnPacketReady(SplitStreamAssembler source, byte[] packetBuffer, bool checkStream) { lock (Events) Events.Add(new object[] { DateTime.Now, packetBuffer }); }
            public void OnChannelChanged(string newMediaProfile) { lock (Events) Events.Add(newMediaProfile); }
            public void OnPacketCompleted(SplitStreamAssembler source, Pelbeza.SplitStream.LayeredPacketizer.PacketBuffer packetBuffer, bool checkStream) { }
            public ArrayList Errors = ArrayList.Synchronized(new ArrayList());
            public void OnError(object sender, string message) { Errors.Add(message); }

            public object[] WaitFor(int count)
            {
                Wait.Until(() => Events.Count >= count);
                lock (Events) return Events.ToArray();
            }
        }

        [Fact]
        public void P2PChannelPlaysOnTheLocalMmshServer()
        {
            SplitStreamPipe pipe = new SplitStreamPipe(net.AddNode("30000000000000000000000000000001"));
            MMSSeverSink sink = new MMSSeverSink("mms://127.0.0.1:0/");
            Player player = new Player();
            sink.AddObserver(player);
            pipe.AddOldAssemblerSink(sink);
            pipe.AddAssemblerSink(sink);
            pipe.AddOldStreamObserver(sink);
            try
            {
                pipe.TuneChannel(new Tune("news", Profile, null));
                net.Run(0);
                Assert.Equal("mms://127.0.0.1:" + sink.ListenPort, player.Url);

                ChunkInfo header = ChunkInfo.ParseChunk(Request(player.Url, "no-cache,rate=1.000000,stream-time=0"));
                NetworkStream stream = Request(player.Url, "no-cache,xPlayStrm=1");
                Assert.Equal(header.ToArray(), ChunkInfo.ParseChunk(stream).ToArray());
                Assert.Equal(0x4824, header.type);
                ASFHeader asf = new ASFHeader();
                asf.ParseHeader(header.data);
                Assert.Equal(1300u, asf.MaxPacketSize);
                MMSHServer server = (MMSHServer)typeof(MMSSeverSink).GetField("mmsServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sink);
                Wait.Until(() => server.NumberOfClients > 0, 5);

                // One ASF packet a slot: a slot goes out when the ring of 10 is full.
                for (int ts = 1; ts <= 13; ts++)
                {
                    FromCdn(pipe.GetStreamProvider, 0, ts, 1, Packet(ts - 1));
                    net.Run(0);
                }
                for (int n = 0; n < 3; n++)
                    Assert.Equal(ChunkInfo.CreateChunk(0x4424, (uint)n + 2, Packet(n)).ToArray(), ChunkInfo.ParseChunk(stream).ToArray());
            }
            finally
            {
                pipe.StopChannel();
                sink.Dispose();
            }
        }

        [Fact]
        public void ProviderHandsAsfStripesToTheChannelCodecAndLayeredStripesToTheLayeredAssembler()
        {
            SplitStreamPipe pipe = new SplitStreamPipe(net.AddNode("30000000000000000000000000000001"));
            Recorder layers = new Recorder();
            pipe.AddAssemblerSink(layers);
            pipe.TuneChannel(new Tune("news", "<mediaProfile/>", null));
            net.Run(0);
            SplitStreamPacketizer packetizer = new SplitStreamPacketizer();
            packetizer.AddObserver(layers);
            byte[] frame = new byte[2000];
            GCHandle pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
            for (int i = 0; i < 40; i++)
                packetizer.OnSampleReceived(new int[] { 1, 10, 2, 3 }[i % 4], pin.AddrOfPinnedObject(), frame.Length, 400000L * (i + 1));
            pin.Free();
            for (int ts = 0; ts < layers.Stripes.Count; ts++)
                for (int stripe = 0; stripe < 16; stripe++)
                {
                    byte[] payload = (byte[])((object[])layers.Stripes[ts])[stripe];
                    FromCdn(pipe.GetStreamProvider, stripe, ts + 1, payload[1], payload);
                    net.Run(0);
                }
            Assert.Contains(layers, pipe.AssemblerSinks.Cast<object>());
            Assert.True(layers.Events.Count > 2);
            Assert.All(layers.Events.Cast<object[]>().Skip(1), e => Assert.Equal(0x82, ((byte[])e[1])[0]));

            FromCdn(pipe.GetStreamProvider, 0, 1, 1, Packet(0));
            net.Run(0);
            Assert.DoesNotContain(layers, pipe.AssemblerSinks.Cast<object>());
        }

        [Fact]
        public void FileProviderPacesThePacketsByTheHeaderBitrateAndLoops()
        {
            Recorder sink = new Recorder();
            FileProvider provider = new FileProvider();
            provider.AddObserver(sink);
            provider.JoinChannel("news", MediaLibTests.TestFile, "");
            object[] got = sink.WaitFor(17);
            provider.LeaveChannel();
            // A file that is not ASF is reported to the sinks instead of ending the program.
            string notAsf = Path.GetTempFileName();
            System.IO.File.WriteAllBytes(notAsf, new byte[100]);
            provider.JoinChannel("news", notAsf, "");
            Assert.True(Wait.Until(() => sink.Errors.Count > 0));
            System.IO.File.Delete(notAsf);
            provider.Dispose();

            Assert.Equal(Profile, got[0]);
            for (int n = 0; n < 13; n++)
                Assert.Equal(Packet(n), ((object[])got[n + 1])[1]);
            Assert.Equal(File.Skip(709 + 13 * 1300).ToArray(), ((object[])got[14])[1]);
            TimeSpan elapsed = (DateTime)((object[])got[13])[0] - (DateTime)((object[])got[2])[0];
            Assert.InRange(elapsed.TotalMilliseconds, 11 * 150, 11 * 250);
            Assert.Equal(Profile, got[15]);
            Assert.Equal(Packet(0), ((object[])got[16])[1]);
        }

        [Fact]
        public void MmsChannelRelaysTheHeaderAndPacketsOfAnMmshOrigin()
        {
            MMSHServer origin = new MMSHServer();
            origin.Start("mms://127.0.0.1:0/");
            origin.SetMediaSource(ChunkInfo.CreateChunk(0x4824, 0, File.Take(709).ToArray()));
            SplitStreamPipe pipe = new SplitStreamPipe(net.AddNode("30000000000000000000000000000001"));
            Recorder sink = new Recorder();
            pipe.AddAssemblerSink(sink);
            pipe.IsMMSStreaming = true;
            try
            {
                pipe.TuneChannel(new Tune("news", "", "mms://127.0.0.1:" + origin.ListenPort + "/live"));
                Wait.Until(() => origin.NumberOfClients > 0);
                for (int n = 0; n < 3; n++)
                    origin.ServeClients(ChunkInfo.CreateChunk(0x4424, (uint)n, Packet(n)));
                object[] got = sink.WaitFor(5);

                // The header comes with both requests, and each time the profile goes out.
                Assert.Equal(new object[] { Profile, Profile }, got.Take(2));
                for (int n = 0; n < 3; n++)
                    Assert.Equal(ChunkInfo.CreateChunk(0x4424, (uint)n, Packet(n)).ToArray(), ((object[])got[n + 2])[1]);
            }
            finally
            {
                pipe.StopChannel();
                origin.Stop();
            }
        }
    }
}
