// Stub: the ASF readers of the WindowsMediaLib replacement (see Interfaces.cs): header parsing
// for the asynchronous reader and packet demultiplexing for the synchronous one, written from the
// ASF container format.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace WindowsMediaLib
{
    /// <summary>
    /// Asynchronous reader: opens a file or a stream, reads its header and reports Opened at once.
    /// Playback (Start) is not provided.
    /// </summary>
    internal class AsfReader : AsfHeaderInfo, IWMReader, IWMReaderAdvanced2
    {
        public int Open(string pwszURL, IWMReaderCallback pCallback, IntPtr pvContext)
        {
            byte[] header;
            try
            {
                using (BinaryReader file = new BinaryReader(File.OpenRead(pwszURL)))
                    header = ReadHeaderObject(file.ReadBytes);
            }
            catch (Exception)
            {
                return WMUtils.E_INVALIDARG;
            }
            return Opened(header, pCallback, pvContext);
        }

        public int OpenStream(UCOMIStream pStream, IWMReaderCallback pCallback, IntPtr pvContext)
        {
            return Opened(ReadHeaderObject(delegate(int count) { return ReadFrom(pStream, count); }), pCallback, pvContext);
        }

        private int Opened(byte[] header, IWMReaderCallback callback, IntPtr context)
        {
            if (header == null || !ParseHeader(header))
                return WMUtils.NS_E_INVALID_DATA;
            callback.OnStatus(Status.Opened, 0, AttrDataType.DWORD, null, context);
            return 0;
        }

        public int Start(long cnsStart, long cnsDuration, float fRate, IntPtr pvContext)
        {
            return WMUtils.E_NOTIMPL;
        }

        public int SetManualStreamSelection(bool fSelection)
        {
            return 0;
        }

        public int SetReceiveStreamSamples(short wStreamNum, bool fReceiveStreamSamples)
        {
            return 0;
        }

        /// <summary>
        /// Reads exactly one header object; null when the source ends first.
        /// </summary>
        internal static byte[] ReadHeaderObject(Converter<int, byte[]> read)
        {
            byte[] start = read(30);
            if (start == null || start.Length < 30)
                return null;
            long size = BitConverter.ToInt64(start, 16);
            if (size < 30 || size > int.MaxValue)
                return null;
            byte[] rest = read((int)size - 30);
            if (rest == null || rest.Length < size - 30)
                return null;
            byte[] header = new byte[size];
            start.CopyTo(header, 0);
            rest.CopyTo(header, 30);
            return header;
        }

        /// <summary>
        /// Reads count bytes from a COM stream; null when it ends first.
        /// </summary>
        internal static byte[] ReadFrom(UCOMIStream stream, int count)
        {
            byte[] bytes = new byte[count];
            IntPtr read = Marshal.AllocHGlobal(4);
            try
            {
                for (int total = 0; total < count; )
                {
                    byte[] part = new byte[count - total];
                    stream.Read(part, part.Length, read);
                    int n = Marshal.ReadInt32(read);
                    if (n <= 0)
                        return null;
                    Array.Copy(part, 0, bytes, total, n);
                    total += n;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
            return bytes;
        }
    }

    /// <summary>
    /// Synchronous reader over a stream holding a header, optionally the data object header, then
    /// data packets: GetNextSample reassembles the media objects of the packets and returns them
    /// in order with their presentation time (preroll taken off) and clean-point flag.
    /// </summary>
    internal class AsfSyncReader : AsfHeaderInfo, IWMSyncReader
    {
        private class Sample
        {
            public short Stream;
            public long Time;
            public bool Key;
            public byte[] Data;
            public int Filled;
        }

        private UCOMIStream source;
        private bool dataStarted;
        private Queue samples = new Queue();
        private Hashtable partial = new Hashtable();

        public int OpenStream(UCOMIStream pStream)
        {
            byte[] header = AsfReader.ReadHeaderObject(delegate(int count) { return AsfReader.ReadFrom(pStream, count); });
            if (header == null || !ParseHeader(header))
                return WMUtils.NS_E_INVALID_DATA;
            source = pStream;
            return 0;
        }

        public int Close()
        {
            source = null;
            return 0;
        }

        public int GetOutputCount(out int pcOutputs)
        {
            pcOutputs = streams.Count;
            return 0;
        }

        public int GetOutputProps(int dwOutputNum, out IWMOutputMediaProps ppOutput)
        {
            IWMStreamConfig config;
            int hr = GetStream(dwOutputNum, out config);
            ppOutput = (IWMOutputMediaProps)config;
            return hr;
        }

        public int SetOutputSetting(int dwOutputNum, string pszName, AttrDataType Type, byte[] pValue, short cbLength)
        {
            return 0;
        }

        public int SetReadStreamSamples(short wStreamNum, bool fCompressed)
        {
            return 0;
        }

        /// <summary>
        /// Stream 0 asks for the next sample of any stream.
        /// </summary>
        public int GetNextSample(short wStreamNum, out INSSBuffer ppSample, out long pcnsSampleTime, out long pcnsDuration, out int pdwFlags, out int pdwOutputNum, out short pwStreamNum)
        {
            ppSample = null;
            pcnsSampleTime = pcnsDuration = 0;
            pdwFlags = pdwOutputNum = pwStreamNum = 0;
            Sample sample = null;
            try
            {
                while (sample == null || (wStreamNum != 0 && sample.Stream != wStreamNum))
                {
                    while (samples.Count == 0)
                    {
                        byte[] packet = source == null ? null : ReadPacket();
                        if (packet == null)
                            return WMUtils.NS_E_NO_MORE_SAMPLES;
                        ParsePacket(packet);
                    }
                    sample = (Sample)samples.Dequeue();
                }
            }
            catch (IndexOutOfRangeException)
            {
                return WMUtils.NS_E_INVALID_DATA;
            }
            catch (ArgumentException)
            {
                return WMUtils.NS_E_INVALID_DATA;
            }
            ppSample = new NSSBuffer(sample.Data, 0, sample.Data.Length);
            pcnsSampleTime = sample.Time;
            pdwFlags = sample.Key ? 1 : 0;
            pwStreamNum = sample.Stream;
            for (int i = 0; i < streams.Count; i++)
                if (((AsfStream)streams[i]).Number == sample.Stream)
                    pdwOutputNum = i;
            return 0;
        }

        /// <summary>
        /// The next packet; the data object header, when it comes first, is skipped.
        /// </summary>
        private byte[] ReadPacket()
        {
            if (dataStarted)
                return AsfReader.ReadFrom(source, packetSize);
            dataStarted = true;
            byte[] start = AsfReader.ReadFrom(source, 16);
            if (start == null)
                return null;
            if (new Guid(start) == AsfGuids.Data)
                return AsfReader.ReadFrom(source, 34) == null ? null : ReadPacket();
            byte[] rest = AsfReader.ReadFrom(source, packetSize - 16);
            if (rest == null)
                return null;
            byte[] packet = new byte[packetSize];
            start.CopyTo(packet, 0);
            rest.CopyTo(packet, 16);
            return packet;
        }

        private static int ReadField(byte[] p, ref int pos, int type)
        {
            switch (type & 3)
            {
                case 1: return p[pos++];
                case 2: pos += 2; return BitConverter.ToUInt16(p, pos - 2);
                case 3: pos += 4; return BitConverter.ToInt32(p, pos - 4);
                default: return 0;
            }
        }

        private void ParsePacket(byte[] p)
        {
            int pos = (p[0] & 0x80) != 0 ? 1 + (p[0] & 0x0F) : 0;
            int lengthFlags = p[pos++];
            int propertyFlags = p[pos++];
            int packetLength = ReadField(p, ref pos, lengthFlags >> 5);
            ReadField(p, ref pos, lengthFlags >> 1);
            int padding = ReadField(p, ref pos, lengthFlags >> 3);
            pos += 6;
            int end = (packetLength == 0 ? p.Length : packetLength) - padding;
            bool multiple = (lengthFlags & 1) != 0;
            int count = multiple ? p[pos] & 0x3F : 1;
            int lengthType = multiple ? p[pos++] >> 6 : 0;
            for (int i = 0; i < count; i++)
            {
                short stream = (short)(p[pos] & 0x7F);
                bool key = (p[pos++] & 0x80) != 0;
                int number = ReadField(p, ref pos, propertyFlags >> 4);
                int offset = ReadField(p, ref pos, propertyFlags >> 2);
                int replicated = ReadField(p, ref pos, propertyFlags);
                int size = replicated >= 8 ? BitConverter.ToInt32(p, pos) : 0;
                long time = replicated >= 8 ? BitConverter.ToUInt32(p, pos + 4) : offset;
                int delta = replicated == 1 ? p[pos] : 0;
                pos += replicated;
                int length = multiple ? ReadField(p, ref pos, lengthType) : end - pos;
                if (replicated == 1)
                {
                    // Compressed payload: whole media objects, each after a one-byte size.
                    for (int stop = pos + length; pos < stop; time += delta)
                    {
                        int n = p[pos++];
                        Collect(stream, -1, 0, n, time, key, p, pos, n);
                        pos += n;
                    }
                    continue;
                }
                Collect(stream, number, offset, size, time, key, p, pos, length);
                pos += length;
            }
        }

        /// <summary>
        /// Adds one fragment; a media object whose start was missed is dropped.
        /// </summary>
        private void Collect(short stream, int number, int offset, int size, long time, bool key, byte[] p, int pos, int length)
        {
            int id = (stream << 8) | (number & 0xFF);
            Sample sample = (Sample)partial[id];
            if (offset == 0)
            {
                sample = new Sample();
                sample.Stream = stream;
                sample.Time = (time - preroll) * 10000;
                sample.Key = key;
                sample.Data = new byte[size];
            }
            partial.Remove(id);
            if (sample == null || sample.Filled != offset || offset + length > sample.Data.Length)
                return;
            Array.Copy(p, pos, sample.Data, offset, length);
            sample.Filled += length;
            if (sample.Filled == sample.Data.Length)
                samples.Enqueue(sample);
            else
                partial[id] = sample;
        }
    }
}
