using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Pelbeza.SplitStream.LayeredPacketizer;
using Pelbeza.SplitStream.LayeredPacketizer.Client;
using Pelbeza.SplitStream.LayeredPacketizer.Server;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// LayeredPacketizer's packetizer chained into its assembler, whose writer (the WindowsMediaLib stub) muxes
    /// the rebuilt frames into ASF.
    /// </summary>
    public class LayeredPacketizerTests
    {
        private class Recorder : ISplitStreamPacketizerSink, ISplitStreamAssemblerSink
        {
            public ArrayList Layers = new ArrayList(), Units = new ArrayList();

            public void OnStripesAvailable(object[] stripes)
            {
                object[] copy = new object[16];
                for (int i = 0; i < 16; i++)
                    copy[i] = ((byte[])stripes[i]).Clone();
                Layers.Add(copy);
            }

            public void OnPacketReady(SplitStreamAssembler source, byte[] packetBuffer, bool checkStream)
            {
                Units.Add(packetBuffer);
            }

            public void OnPacketCompleted(SplitStreamAssembler source, PacketBuffer packetBuffer, bool checkStream) { }
            public void OnChannelChanged(string newMediaProfile) { }
            public void OnError(object sender, string message) { }
        }

        /// <summary>
        /// Reads the payloads of the writer's packets back into whole media objects:
        /// (stream, key, presentation ms, bytes).
        /// </summary>
        private static ArrayList Demux(ArrayList packets)
        {
            ArrayList frames = new ArrayList();
            MemoryStream current = null;
            foreach (byte[] packet in packets)
            {
                BinaryReader r = new BinaryReader(new MemoryStream(packet, 13, packet.Length - 13));
                for (int n = r.ReadByte() & 0x3F; n > 0; n--)
                {
                    byte stream = r.ReadByte();
                    r.ReadByte();
                    int offset = r.ReadInt32();
                    r.ReadByte();
                    int size = r.ReadInt32();
                    int time = r.ReadInt32();
                    byte[] data = r.ReadBytes(r.ReadUInt16());
                    if (offset == 0)
                    {
                        current = new MemoryStream();
                        frames.Add(new object[] { stream & 0x7F, (stream & 0x80) != 0, time, current });
                    }
                    current.Write(data, 0, data.Length);
                    Assert.True(current.Length <= size);
                }
            }
            return frames;
        }

        [Fact]
        public void FramesCrossTheStripesIntoAsfPacketsInTimestampOrder()
        {
            Recorder recorder = new Recorder();
            SplitStreamPacketizer packetizer = new SplitStreamPacketizer();
            packetizer.AddObserver(recorder);
            int[] types = { Parameters.IFrameType, Parameters.AudioType, Parameters.PFrameType, Parameters.BFrameType };
            ArrayList sent = new ArrayList();
            Random rnd = new Random(3);
            for (int i = 0; i < 120; i++)
            {
                byte[] frame = new byte[300 + rnd.Next(2500)];
                rnd.NextBytes(frame);
                sent.Add(frame);
                GCHandle pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
                packetizer.OnSampleReceived(types[i % 4], pin.AddrOfPinnedObject(), frame.Length, 400000L * (i + 1));
                pin.Free();
            }

            SplitStreamAssembler assembler = new SplitStreamAssembler();
            assembler.AddObserver(recorder);
            assembler.OnChannelChanged("<mediaProfile/>");
            for (int ts = 0; ts < recorder.Layers.Count; ts++)
                for (int stripe = 0; stripe < 16; stripe++)
                    if (stripe != ts % 16 && stripe != 7)
                        assembler.StripePacketReceived((byte[])((object[])recorder.Layers[ts])[stripe], ts + 1, stripe);

            byte[] header = (byte[])recorder.Units[0];
            Assert.Equal(new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C"), new Guid(new ArraySegment<byte>(header, 0, 16).ToArray()));
            recorder.Units.RemoveAt(0);
            Assert.All(recorder.Units.Cast<byte[]>(), p => Assert.Equal(new byte[] { 0x82, 0, 0 }, p.Take(3)));
            // The writer still holds the end of the last frame.
            ArrayList frames = Demux(recorder.Units);
            Assert.True(frames.Count > 60, "frames out: " + frames.Count);
            for (int i = 0; i < frames.Count - 1; i++)
            {
                object[] f = (object[])frames[i];
                Assert.Equal(i % 4 == 1 ? 1 : 2, f[0]);
                Assert.Equal(i % 4 == 0, f[1]);
                Assert.Equal(((byte[])sent[i]), ((MemoryStream)f[3]).ToArray());
            }

            assembler.OnChannelChanged("<mediaProfile/>");
            assembler.StripePacketReceived((byte[])((object[])recorder.Layers[0])[0], 1, 0);
        }
    }
}
