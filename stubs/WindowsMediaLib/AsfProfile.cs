// Stub: ASF header and profile handling of the WindowsMediaLib replacement (see Interfaces.cs):
// profile XML (the shape the SDK saves and loads) to and from the ASF header objects, written from
// the ASF container format specification.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using DirectShowLib;

namespace WindowsMediaLib
{
    internal static class AsfGuids
    {
        public static readonly Guid Header = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        public static readonly Guid Data = new Guid("75B22636-668E-11CF-A6D9-00AA0062CE6C");
        public static readonly Guid FileProperties = new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365");
        public static readonly Guid StreamProperties = new Guid("B7DC0791-A9B7-11CF-8EE6-00C00C205365");
        public static readonly Guid HeaderExtension = new Guid("5FBF03B5-A92E-11CF-8EE3-00C00C205365");
        public static readonly Guid Reserved1 = new Guid("ABD3D211-A9BA-11CF-8EE6-00C00C205365");
        public static readonly Guid Metadata = new Guid("C5F8CBEA-5BAF-4877-8467-AA8C44FA4CCA");
        public static readonly Guid StreamBitrate = new Guid("7BF875CE-468D-11D1-8D82-006097C9A2B2");
        public static readonly Guid CodecList = new Guid("86D15240-311D-11D0-A3A4-00A0C90348F6");
        public static readonly Guid CodecListReserved = new Guid("86D15241-311D-11D0-A3A4-00A0C90348F6");
        public static readonly Guid AudioMedia = new Guid("F8699E40-5B4D-11CF-A8FD-00805F5C442B");
        public static readonly Guid VideoMedia = new Guid("BC19EFC0-5B4D-11CF-A8FD-00805F5C442B");
        public static readonly Guid NoErrorCorrection = new Guid("20FB5700-5B55-11CF-A8FD-00805F5C442B");

        /// <summary>
        /// Media subtype GUID for a format tag or FOURCC.
        /// </summary>
        public static Guid SubType(int code)
        {
            return new Guid(code, 0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71);
        }
    }

    /// <summary>
    /// One stream of a profile: the SDK's stream config, kept as the ASF type-specific data.
    /// </summary>
    internal class AsfStream : IWMStreamConfig, IWMOutputMediaProps
    {
        public short Number;
        public Guid MajorType;
        public int Bitrate;
        public int BufferWindow;
        public long AvgTimePerFrame;
        public byte[] TypeData;

        public int GetStreamType(out Guid pguidStreamType)
        {
            pguidStreamType = MajorType;
            return 0;
        }

        public int GetStreamNumber(out short pwStreamNum)
        {
            pwStreamNum = Number;
            return 0;
        }

        public bool IsAudio
        {
            get { return MajorType == MediaType.Audio; }
        }

        private static uint Attr(XmlElement e, string name)
        {
            string v = e.GetAttribute(name);
            return v.Length == 0 ? 0 : (uint)long.Parse(v, CultureInfo.InvariantCulture);
        }

        private static byte[] Hex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
            return bytes;
        }

        private static string Hex(byte[] bytes, int offset)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Reads a streamconfig element; null for a stream that is neither audio nor video.
        /// </summary>
        public static AsfStream FromXml(XmlElement config)
        {
            AsfStream s = new AsfStream();
            s.MajorType = new Guid(config.GetAttribute("majortype"));
            s.Number = (short)Attr(config, "streamnumber");
            s.Bitrate = (int)Attr(config, "bitrate");
            s.BufferWindow = (int)Attr(config, "bufferwindow");
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            if (s.IsAudio)
            {
                XmlElement wf = (XmlElement)config.GetElementsByTagName("waveformatex")[0];
                byte[] extra = Hex(wf.GetAttribute("codecdata"));
                w.Write((ushort)Attr(wf, "wFormatTag"));
                w.Write((ushort)Attr(wf, "nChannels"));
                w.Write(Attr(wf, "nSamplesPerSec"));
                w.Write(Attr(wf, "nAvgBytesPerSec"));
                w.Write((ushort)Attr(wf, "nBlockAlign"));
                w.Write((ushort)Attr(wf, "wBitsPerSample"));
                w.Write((ushort)extra.Length);
                w.Write(extra);
            }
            else if (s.MajorType == MediaType.Video)
            {
                XmlElement vih = (XmlElement)config.GetElementsByTagName("videoinfoheader")[0];
                XmlElement bih = (XmlElement)config.GetElementsByTagName("bitmapinfoheader")[0];
                s.AvgTimePerFrame = Attr(vih, "avgtimeperframe");
                byte[] extra = Hex(bih.GetAttribute("codecdata"));
                string compression = bih.GetAttribute("bicompression");
                w.Write(Attr(bih, "biwidth"));
                w.Write(Attr(bih, "biheight"));
                w.Write((byte)2);
                w.Write((ushort)(40 + extra.Length));
                w.Write((uint)(40 + extra.Length));
                w.Write(Attr(bih, "biwidth"));
                w.Write(Attr(bih, "biheight"));
                w.Write((ushort)Attr(bih, "biplanes"));
                w.Write((ushort)Attr(bih, "bibitcount"));
                w.Write(compression.Length == 4 ? BitConverter.ToUInt32(Encoding.ASCII.GetBytes(compression), 0) : Attr(bih, "bicompression"));
                foreach (string name in new string[] { "bisizeimage", "bixpelspermeter", "biypelspermeter", "biclrused", "biclrimportant" })
                    w.Write(Attr(bih, name));
                w.Write(extra);
            }
            else
            {
                return null;
            }
            s.TypeData = ms.ToArray();
            return s;
        }

        /// <summary>
        /// Writes the streamconfig element in the shape the SDK saves.
        /// </summary>
        public string ToXml(int inputIndex)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(TypeData));
            string kind = IsAudio ? "audio" : "video";
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<streamconfig majortype=\"{0}\" streamnumber=\"{1}\" streamname=\"{2} {1}\" inputname=\"{3}\" bitrate=\"{4}\" bufferwindow=\"{5}\" reliabletransport=\"0\" decodercomplexity=\"\" rfc1766langid=\"en-us\" >",
                MajorType.ToString("B").ToUpper(), Number, kind, inputIndex, Bitrate, BufferWindow);
            if (IsAudio)
            {
                ushort tag = r.ReadUInt16(), channels = r.ReadUInt16();
                uint rate = r.ReadUInt32(), avg = r.ReadUInt32();
                ushort align = r.ReadUInt16(), bits = r.ReadUInt16();
                sb.AppendFormat("<wmmediatype subtype=\"{0}\"  bfixedsizesamples=\"1\" btemporalcompression=\"0\" lsamplesize=\"{1}\">", AsfGuids.SubType(tag).ToString("B").ToUpper(), align);
                sb.AppendFormat("<waveformatex wFormatTag=\"{0}\" nChannels=\"{1}\" nSamplesPerSec=\"{2}\" nAvgBytesPerSec=\"{3}\" nBlockAlign=\"{4}\" wBitsPerSample=\"{5}\" codecdata=\"{6}\"/>",
                    tag, channels, rate, avg, align, bits, Hex(TypeData, 18));
            }
            else
            {
                r.ReadBytes(11);
                uint[] v = new uint[11];
                for (int i = 0; i < v.Length; i++)
                    v[i] = i == 3 || i == 4 ? r.ReadUInt16() : r.ReadUInt32();
                byte[] fourcc = BitConverter.GetBytes(v[5]);
                bool printable = Array.TrueForAll(fourcc, delegate(byte b) { return b >= 0x20 && b < 0x7F; });
                sb.AppendFormat("<videomediaprops maxkeyframespacing=\"0\" quality=\"0\"/><wmmediatype subtype=\"{0}\"  bfixedsizesamples=\"0\" btemporalcompression=\"1\" lsamplesize=\"0\">", AsfGuids.SubType((int)v[5]).ToString("B").ToUpper());
                sb.AppendFormat("<videoinfoheader dwbitrate=\"{0}\" dwbiterrorrate=\"0\" avgtimeperframe=\"{1}\"><rcsource left=\"0\" top=\"0\" right=\"{2}\" bottom=\"{3}\"/><rctarget left=\"0\" top=\"0\" right=\"{2}\" bottom=\"{3}\"/>",
                    Bitrate, AvgTimePerFrame, v[1], v[2]);
                sb.AppendFormat("<bitmapinfoheader biwidth=\"{0}\" biheight=\"{1}\" biplanes=\"{2}\" bibitcount=\"{3}\" bicompression=\"{4}\" bisizeimage=\"{5}\" bixpelspermeter=\"{6}\" biypelspermeter=\"{7}\" biclrused=\"{8}\" biclrimportant=\"{9}\" codecdata=\"{10}\" /></videoinfoheader>",
                    v[1], v[2], v[3], v[4], printable ? Encoding.ASCII.GetString(fourcc) : v[5].ToString(), v[6], v[7], v[8], v[9], v[10], Hex(TypeData, 51));
            }
            sb.Append("</wmmediatype></streamconfig>");
            return sb.ToString();
        }
    }
}

namespace WindowsMediaLib
{
    internal class AsfCodec
    {
        public CodecInfoType Type;
        public string Name;
        public string Description;
        public byte[] Info;
    }

    /// <summary>
    /// A profile with the header information around it: streams, packet size, preroll, codec list
    /// and metadata. The profile object, the writer and the readers all are one of these.
    /// </summary>
    internal class AsfHeaderInfo : IWMProfile, IWMPacketSize, IWMHeaderInfo3
    {
        public const int DefaultPacketSize = 1300;

        protected ArrayList streams = new ArrayList();
        protected ArrayList codecs = new ArrayList();
        protected int packetSize = DefaultPacketSize;
        /// <summary>
        /// Milliseconds added to every presentation time.
        /// </summary>
        protected long preroll;
        protected Guid fileId = Guid.NewGuid();
        private MemoryStream metadata = new MemoryStream();
        private int metadataCount;

        public ArrayList Streams
        {
            get { return streams; }
        }

        public int PacketSize
        {
            get { return packetSize; }
        }

        public int GetStreamCount(out int pcStreams)
        {
            pcStreams = streams.Count;
            return 0;
        }

        public int GetStream(int dwStreamIndex, out IWMStreamConfig ppConfig)
        {
            ppConfig = dwStreamIndex >= 0 && dwStreamIndex < streams.Count ? (IWMStreamConfig)streams[dwStreamIndex] : null;
            return ppConfig == null ? WMUtils.E_INVALIDARG : 0;
        }

        public int GetMaxPacketSize(out int pdwMaxPacketSize)
        {
            pdwMaxPacketSize = packetSize;
            return 0;
        }

        /// <summary>
        /// Zero leaves the choice to the writer, which keeps its default.
        /// </summary>
        public int SetMaxPacketSize(int dwMaxPacketSize)
        {
            if (dwMaxPacketSize > 0)
                packetSize = dwMaxPacketSize;
            return 0;
        }

        public int SetAttribute(short wStreamNum, string pszName, AttrDataType Type, IntPtr pValue, short cbLength)
        {
            byte[] name = Encoding.Unicode.GetBytes(pszName + "\0");
            byte[] value = new byte[cbLength];
            Marshal.Copy(pValue, value, 0, cbLength);
            BinaryWriter w = new BinaryWriter(metadata);
            w.Write((ushort)0);
            w.Write(wStreamNum);
            w.Write((ushort)name.Length);
            // ASF metadata value types: 2 BOOL, 3 DWORD.
            w.Write((ushort)(Type == AttrDataType.BOOL ? 2 : 3));
            w.Write(value.Length);
            w.Write(name);
            w.Write(value);
            metadataCount++;
            return 0;
        }

        public int GetCodecInfoCount(out int pcCodecInfos)
        {
            pcCodecInfos = codecs.Count;
            return 0;
        }

        public int GetCodecInfo(int wIndex, ref short pcchName, char[] pwszName, ref short pcchDescription, char[] pwszDescription, ref CodecInfoType pCodecType, ref short pcbCodecInfo, byte[] pbCodecInfo)
        {
            if (wIndex < 0 || wIndex >= codecs.Count)
                return WMUtils.E_INVALIDARG;
            AsfCodec c = (AsfCodec)codecs[wIndex];
            pcchName = (short)(c.Name.Length + 1);
            pcchDescription = (short)(c.Description.Length + 1);
            pcbCodecInfo = (short)c.Info.Length;
            pCodecType = c.Type;
            if (pwszName != null)
                c.Name.CopyTo(0, pwszName, 0, c.Name.Length);
            if (pwszDescription != null)
                c.Description.CopyTo(0, pwszDescription, 0, c.Description.Length);
            if (pbCodecInfo != null)
                Array.Copy(c.Info, pbCodecInfo, c.Info.Length);
            return 0;
        }

        public int AddCodecInfo(string pwszName, string pwszDescription, CodecInfoType codecType, short cbCodecInfo, IntPtr pbCodecInfo)
        {
            AsfCodec c = new AsfCodec();
            c.Name = pwszName;
            c.Description = pwszDescription;
            c.Type = codecType;
            c.Info = new byte[cbCodecInfo];
            if (cbCodecInfo > 0)
                Marshal.Copy(pbCodecInfo, c.Info, 0, cbCodecInfo);
            codecs.Add(c);
            return 0;
        }

        public void LoadXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            foreach (XmlElement config in doc.GetElementsByTagName("streamconfig"))
            {
                AsfStream s = AsfStream.FromXml(config);
                if (s != null)
                    streams.Add(s);
            }
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder("<profile version=\"589824\" storageformat=\"1\" name=\"\" description=\"\">");
            for (int i = 0; i < streams.Count; i++)
                sb.Append(((AsfStream)streams[i]).ToXml(i));
            return sb.Append("</profile>").ToString();
        }

        private static void WriteObject(BinaryWriter w, Guid guid, MemoryStream body)
        {
            w.Write(guid.ToByteArray());
            w.Write((ulong)(24 + body.Length));
            body.WriteTo(w.BaseStream);
        }

        /// <summary>
        /// The header object of a live (broadcast) stream followed by the 50-byte data object
        /// header. Sets the preroll to the largest buffer window.
        /// </summary>
        protected byte[] BuildHeader()
        {
            MemoryStream objects = new MemoryStream();
            BinaryWriter w = new BinaryWriter(objects);
            int maxBitrate = 0;
            preroll = 0;
            foreach (AsfStream s in streams)
            {
                maxBitrate += s.Bitrate;
                preroll = Math.Max(preroll, s.BufferWindow);
            }

            MemoryStream body = new MemoryStream();
            BinaryWriter o = new BinaryWriter(body);
            o.Write(fileId.ToByteArray());
            o.Write(new byte[40]);
            o.Write((ulong)preroll);
            o.Write(1);
            o.Write(packetSize);
            o.Write(packetSize);
            o.Write(maxBitrate);
            WriteObject(w, AsfGuids.FileProperties, body);

            body = new MemoryStream();
            o = new BinaryWriter(body);
            o.Write(AsfGuids.Reserved1.ToByteArray());
            o.Write((ushort)6);
            if (metadataCount > 0)
            {
                MemoryStream records = new MemoryStream();
                new BinaryWriter(records).Write((ushort)metadataCount);
                metadata.WriteTo(records);
                o.Write((int)records.Length + 24);
                WriteObject(o, AsfGuids.Metadata, records);
            }
            else
            {
                o.Write(0);
            }
            WriteObject(w, AsfGuids.HeaderExtension, body);

            body = new MemoryStream();
            BinaryWriter bitrates = new BinaryWriter(body);
            bitrates.Write((ushort)streams.Count);
            foreach (AsfStream s in streams)
            {
                MemoryStream sp = new MemoryStream();
                o = new BinaryWriter(sp);
                o.Write((s.IsAudio ? AsfGuids.AudioMedia : AsfGuids.VideoMedia).ToByteArray());
                o.Write(AsfGuids.NoErrorCorrection.ToByteArray());
                o.Write(0L);
                o.Write(s.TypeData.Length);
                o.Write(0);
                o.Write((ushort)s.Number);
                o.Write(0);
                o.Write(s.TypeData);
                WriteObject(w, AsfGuids.StreamProperties, sp);
                bitrates.Write((ushort)s.Number);
                bitrates.Write(s.Bitrate);
            }
            WriteObject(w, AsfGuids.StreamBitrate, body);
            int count = 3 + streams.Count;

            if (codecs.Count > 0)
            {
                body = new MemoryStream();
                o = new BinaryWriter(body);
                o.Write(AsfGuids.CodecListReserved.ToByteArray());
                o.Write(codecs.Count);
                foreach (AsfCodec c in codecs)
                {
                    o.Write((ushort)(c.Type == CodecInfoType.Video ? 1 : c.Type == CodecInfoType.Audio ? 2 : 0xFFFF));
                    o.Write((ushort)(c.Name.Length + 1));
                    o.Write(Encoding.Unicode.GetBytes(c.Name + "\0"));
                    o.Write((ushort)(c.Description.Length + 1));
                    o.Write(Encoding.Unicode.GetBytes(c.Description + "\0"));
                    o.Write((ushort)c.Info.Length);
                    o.Write(c.Info);
                }
                WriteObject(w, AsfGuids.CodecList, body);
                count++;
            }

            MemoryStream header = new MemoryStream();
            o = new BinaryWriter(header);
            o.Write(AsfGuids.Header.ToByteArray());
            o.Write((ulong)(30 + objects.Length));
            o.Write(count);
            o.Write((byte)1);
            o.Write((byte)2);
            objects.WriteTo(header);
            o.Write(AsfGuids.Data.ToByteArray());
            o.Write(50UL);
            o.Write(fileId.ToByteArray());
            o.Write(0UL);
            o.Write((ushort)0x0101);
            return header.ToArray();
        }

        /// <summary>
        /// Reads a whole header object; false when the bytes are not an ASF header.
        /// </summary>
        protected bool ParseHeader(byte[] header)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(header));
            if (header.Length < 30 || new Guid(r.ReadBytes(16)) != AsfGuids.Header)
                return false;
            r.ReadUInt64();
            int count = r.ReadInt32();
            r.ReadBytes(2);
            Hashtable bitrates = new Hashtable();
            int maxBitrate = 0;
            for (int i = 0; i < count; i++)
            {
                Guid guid = new Guid(r.ReadBytes(16));
                BinaryReader o = new BinaryReader(new MemoryStream(r.ReadBytes((int)r.ReadUInt64() - 24)));
                if (guid == AsfGuids.FileProperties)
                {
                    fileId = new Guid(o.ReadBytes(16));
                    o.ReadBytes(40);
                    preroll = (long)o.ReadUInt64();
                    o.ReadInt32();
                    packetSize = o.ReadInt32();
                    o.ReadInt32();
                    maxBitrate = o.ReadInt32();
                }
                else if (guid == AsfGuids.StreamProperties)
                {
                    AsfStream s = new AsfStream();
                    Guid type = new Guid(o.ReadBytes(16));
                    o.ReadBytes(24);
                    int length = o.ReadInt32();
                    o.ReadInt32();
                    s.Number = (short)(o.ReadUInt16() & 0x7F);
                    o.ReadInt32();
                    s.TypeData = o.ReadBytes(length);
                    s.MajorType = type == AsfGuids.AudioMedia ? MediaType.Audio : type == AsfGuids.VideoMedia ? MediaType.Video : Guid.Empty;
                    if (s.MajorType != Guid.Empty)
                        streams.Add(s);
                }
                else if (guid == AsfGuids.StreamBitrate)
                {
                    for (int n = o.ReadUInt16(); n > 0; n--)
                        bitrates[(short)(o.ReadUInt16() & 0x7F)] = o.ReadInt32();
                }
                else if (guid == AsfGuids.CodecList)
                {
                    o.ReadBytes(16);
                    for (int n = o.ReadInt32(); n > 0; n--)
                    {
                        AsfCodec c = new AsfCodec();
                        int type = o.ReadUInt16();
                        c.Type = type == 1 ? CodecInfoType.Video : type == 2 ? CodecInfoType.Audio : CodecInfoType.InfoUnknown;
                        c.Name = Encoding.Unicode.GetString(o.ReadBytes(2 * o.ReadUInt16())).TrimEnd('\0');
                        c.Description = Encoding.Unicode.GetString(o.ReadBytes(2 * o.ReadUInt16())).TrimEnd('\0');
                        c.Info = o.ReadBytes(o.ReadUInt16());
                        codecs.Add(c);
                    }
                }
            }
            // Without a bitrate object, audio takes its average byte rate and video the rest of
            // the file's maximum.
            foreach (AsfStream s in streams)
            {
                s.BufferWindow = (int)preroll;
                s.Bitrate = bitrates.Contains(s.Number) ? (int)bitrates[s.Number] : s.IsAudio ? 8 * BitConverter.ToInt32(s.TypeData, 8) : 0;
                maxBitrate -= s.Bitrate;
            }
            foreach (AsfStream s in streams)
                if (s.Bitrate == 0)
                    s.Bitrate = Math.Max(0, maxBitrate);
            return true;
        }
    }

    internal class AsfProfileManager : IWMProfileManager
    {
        public int LoadProfileByData(string pwszProfile, out IWMProfile ppProfile)
        {
            AsfHeaderInfo profile = new AsfHeaderInfo();
            ppProfile = null;
            try
            {
                profile.LoadXml(pwszProfile);
            }
            catch (Exception)
            {
                return WMUtils.NS_E_INVALID_DATA;
            }
            ppProfile = profile;
            return 0;
        }

        public int SaveProfile(IWMProfile pIWMProfile, char[] pwszProfile, ref int pdwLength)
        {
            AsfHeaderInfo profile = pIWMProfile as AsfHeaderInfo;
            if (profile == null)
                return WMUtils.E_INVALIDARG;
            string xml = profile.ToXml();
            if (pwszProfile != null && pwszProfile.Length <= xml.Length)
                return WMUtils.E_INVALIDARG;
            pdwLength = xml.Length + 1;
            if (pwszProfile != null)
                xml.CopyTo(0, pwszProfile, 0, xml.Length);
            return 0;
        }
    }
}
