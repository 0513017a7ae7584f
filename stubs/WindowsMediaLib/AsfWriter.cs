// Stub: the ASF writer of the WindowsMediaLib replacement (see Interfaces.cs). It muxes
// compressed samples into fixed-size ASF data packets, written from the ASF container format.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace WindowsMediaLib
{
    /// <summary>
    /// Writer for a live stream: BeginWriting hands the header (with the data object header) to
    /// each sink, and every filled packet goes to the sinks as a data unit. Packets hold several
    /// payloads (17-byte payload headers with the media object size and presentation time);
    /// samples larger than the room left are split over packets.
    /// </summary>
    internal class AsfWriter : AsfHeaderInfo, IWMWriter, IWMWriterAdvanced
    {
        private const int PacketHeaderSize = 14;
        private const int PayloadHeaderSize = 17;

        private ArrayList sinks = new ArrayList();
        private MemoryStream payloads = new MemoryStream();
        private int payloadCount;
        private uint sendTime;
        private byte[] objectNumbers = new byte[128];

        public int SetProfile(IWMProfile pProfile)
        {
            AsfHeaderInfo profile = pProfile as AsfHeaderInfo;
            if (profile == null)
                return WMUtils.E_INVALIDARG;
            streams = new ArrayList(profile.Streams);
            packetSize = profile.PacketSize;
            return 0;
        }

        public int GetInputCount(out int pcInputs)
        {
            pcInputs = streams.Count;
            return 0;
        }

        public int SetInputProps(int dwInputNum, IWMInputMediaProps pInput)
        {
            return dwInputNum >= 0 && dwInputNum < streams.Count ? 0 : WMUtils.E_INVALIDARG;
        }

        public int AddSink(IWMWriterSink pSink)
        {
            sinks.Add(pSink);
            return 0;
        }

        public int BeginWriting()
        {
            if (streams.Count == 0)
                return WMUtils.E_INVALIDARG;
            Deliver(BuildHeader(), true);
            return 0;
        }

        public int AllocateSample(int dwSampleSize, out INSSBuffer ppSample)
        {
            ppSample = new NSSBuffer(dwSampleSize);
            return 0;
        }

        public int WriteStreamSample(short wStreamNum, long cnsSampleTime, int msSampleSendTime, long cnsSampleDuration, WriteFlags dwFlags, INSSBuffer pSample)
        {
            if (wStreamNum < 1 || wStreamNum > 127 || pSample == null || packetSize <= PacketHeaderSize + PayloadHeaderSize)
                return WMUtils.E_INVALIDARG;
            byte[] data = NSSBuffer.ToArray(pSample);
            uint presentation = (uint)(cnsSampleTime / 10000 + preroll);
            byte number = objectNumbers[wStreamNum]++;
            int offset = 0;
            do
            {
                int room = packetSize - PacketHeaderSize - (int)payloads.Length - PayloadHeaderSize;
                if (room <= 0 || payloadCount == 63)
                {
                    FlushPacket();
                    continue;
                }
                if (payloadCount == 0)
                    sendTime = (uint)(cnsSampleTime / 10000);
                int length = Math.Min(room, data.Length - offset);
                BinaryWriter w = new BinaryWriter(payloads);
                w.Write((byte)((dwFlags & WriteFlags.CleanPoint) != 0 ? wStreamNum | 0x80 : wStreamNum));
                w.Write(number);
                w.Write(offset);
                w.Write((byte)8);
                w.Write(data.Length);
                w.Write(presentation);
                w.Write((ushort)length);
                w.Write(data, offset, length);
                payloadCount++;
                offset += length;
            }
            while (offset < data.Length);
            return 0;
        }

        public int Flush()
        {
            FlushPacket();
            return 0;
        }

        /// <summary>
        /// Sends the packet being filled, padded to the packet size.
        /// </summary>
        private void FlushPacket()
        {
            if (payloadCount == 0)
                return;
            byte[] packet = new byte[packetSize];
            BinaryWriter w = new BinaryWriter(new MemoryStream(packet));
            w.Write(new byte[] { 0x82, 0, 0, 0x11, 0x5D });
            w.Write((ushort)(packetSize - PacketHeaderSize - payloads.Length));
            w.Write(sendTime);
            w.Write((ushort)0);
            w.Write((byte)(0x80 | payloadCount));
            payloads.WriteTo(w.BaseStream);
            payloads.SetLength(0);
            payloadCount = 0;
            Deliver(packet, false);
        }

        private void Deliver(byte[] bytes, bool header)
        {
            foreach (IWMWriterSink sink in sinks)
            {
                INSSBuffer unit;
                IntPtr ptr;
                Marshal.ThrowExceptionForHR(sink.AllocateDataUnit(bytes.Length, out unit));
                unit.GetBuffer(out ptr);
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                unit.SetLength(bytes.Length);
                Marshal.ThrowExceptionForHR(header ? sink.OnHeader(unit) : sink.OnDataUnit(unit));
            }
        }
    }
}
