using System;
using System.Collections;
using System.Linq;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.SplitStream.Interfaces;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// ChannelCodec's packetizer, over the FEC library, chained into its assembler.
    /// </summary>
    public class ChannelCodecTests
    {
        private class Recorder : ISplitStreamProvider, ISplitStreamAssemblerSink, IStreamObserver, ISplitStreamPacketizerSink
        {
            public ArrayList Stripes = new ArrayList(), Completed = new ArrayList(), Forwarded = new ArrayList();
            public int Ready, StreamChanges;

            public void OnStripesAvailable(object[] stripes, int priority)
            {
                Stripes.Add(stripes.Select(s => (byte[])((byte[])s).Clone()).ToArray());
            }

            public void Forward(int stripeId, long timestamp, int priority, byte[] payload)
            {
                Forwarded.Add(new object[] { stripeId, timestamp, payload });
            }

            public void OnPacketCompleted(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream)
            {
                byte[] data = new byte[packetBuffer.GetPayloadSize()];
                packetBuffer.GetPayload(data, 0);
                Completed.Add(data);
            }

            public void OnPacketReady(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream) { Ready++; }
            public int OnStreamChange() { return ++StreamChanges; }
            public void AddSplitStreamSink(ISplitStreamSink sink) { }
            public void OnChannelChanged(string newMediaProfile) { }
            public void OnError(object sender, string message) { }
        }

        [Fact]
        public void PacketizedStripesReassembleByteExactAndRegeneratedStripesAreForwarded()
        {
            Random rnd = new Random(2);
            Recorder rec = new Recorder();
            SplitStreamPacketizer packetizer = new SplitStreamPacketizer(16, 1300);
            packetizer.AddObserver(rec);
            SplitStreamAssembler assembler = new SplitStreamAssembler(10, 16, 2);
            assembler.ConnectSource(rec);
            assembler.AddObserver(rec);
            assembler.AddStreamObserver(rec);

            int[] priorities = { 16, 1, 11, 5, 16, 8, 2, 11, 15, 3, 11, 11, 6, 9, 12, 4, 10, 7, 13, 14, 11, 11, 1, 11 };
            ArrayList sent = new ArrayList(), dropped = new ArrayList();
            for (int p = 0; p < priorities.Length; p++)
            {
                int k = priorities[p];
                byte[] data = new byte[1300 * k];
                rnd.NextBytes(data);
                sent.Add(data);
                packetizer.Write(data, data.Length, k);
                byte[][] stripes = (byte[][])rec.Stripes[p];
                int[] order = Enumerable.Range(0, 16).OrderBy(i => rnd.Next()).ToArray();
                int drop = rnd.Next(16 - k + 1);
                dropped.Add(order.Take(drop).ToArray());
                foreach (int i in order.Skip(drop))
                    assembler.StripePacketReceived(i, k, p + 1, stripes[i]);
            }

            Assert.Equal(priorities.Length - 2, rec.Completed.Count);
            for (int p = 0; p < rec.Completed.Count; p++)
                Assert.Equal((byte[])sent[p], (byte[])rec.Completed[p]);
            foreach (object[] f in rec.Forwarded)
            {
                int p = (int)(long)f[1] - 1;
                Assert.Contains((int)f[0], (int[])dropped[p]);
                Assert.Equal(((byte[][])rec.Stripes[p])[(int)f[0]], (byte[])f[2]);
            }
            Assert.Equal(Enumerable.Range(0, rec.Completed.Count).Sum(p => ((int[])dropped[p]).Length), rec.Forwarded.Count);

            RingBufferMonitor monitor = assembler.StripesMonitor;
            Assert.Equal(16 * (rec.Ready - 10), monitor.TotalStripesReceived + monitor.TotalStripesRecovered + monitor.TotalStripesLost + monitor.TotalStripesDropped);

            byte[] late = ((byte[][])rec.Stripes[0])[0];
            for (int n = 0; n < 101; n++)
                assembler.StripePacketReceived(0, 16, 1, late);
            Assert.Equal(0, rec.StreamChanges);
            assembler.StripePacketReceived(0, 16, 1, late);
            Assert.Equal(1, rec.StreamChanges);
        }
    }
}
