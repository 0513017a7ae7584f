/*
 * Parses, and for some types rewrites, the mac-to-viewer messages. Each stream constructor first
 * lets the MMSTcpMessageHeader base read from the stream. It then reads its own fixed fields in
 * wire order with BinaryReader and discards bytes until stream position messageLength + 16, which
 * assumes the message starts at position 0 of the stream. Classes that override GetObjectData
 * write the base part first and then their fields in the order they were read. The ping also sets
 * its own length fields before writing, so its output has fixed lengths.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace MediaLib
{
    /// <summary>
    /// mac to viewer ping
    /// </summary>
    internal class MMSLinkMacToViewerPing : MMSTcpMessageHeader
    {
        /// <summary>
        /// Starts as the ping's message id but is replaced by the value read from the stream.
        /// </summary>
        protected int MID = 0x4001B;
        /// <summary>
        /// Body length in 8-byte units, either as read or as set by GetObjectData.
        /// </summary>
        protected int chunkLen;
        protected UInt32 dwParam1;
        protected UInt32 dwParam2;

        public MMSLinkMacToViewerPing(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            dwParam1 = br.ReadUInt32();
            dwParam2 = br.ReadUInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int) (messageLength + 16 - stream.Position);
            // When the stream is already at or past messageLength + 16 the count is zero or
            // negative and nothing is read.
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            // The body is four 32-bit values, 16 bytes, so chunkLen is 2 eight-byte units,
            // chunkCount is 4 and messageLength is 32, which keeps chunkCount × 8 equal to
            // messageLength. They are set before base.GetObjectData so they already hold this
            // message's values when the base writes its part.
            chunkLen = 2;
            chunkCount = (UInt32)chunkLen + 2;
            messageLength = 32;

            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write(dwParam1);
            bw.Write(dwParam2);
        }

        public UInt32 Param1
        {
            get { return dwParam1; }
        }

        public UInt32 Param2
        {
            get { return dwParam2; }
        }
    }


    /// <summary>
    /// mac to viewer 2.0 report connected
    /// </summary>
    internal class MMSLinkMacToViewerReportConnectedEx : MMSTcpMessageHeader
    {
        protected int MID = 0x40001;
        protected int chunkLen;
        protected int hr;
        protected int macToViewerProtocolRevision = 0x4000B;
        protected int viewerToMacProtocolRevision = 0x3001C;
        protected UInt32 playIncarnation;
        protected UInt32 blockGroupBlocks = 1;
        protected Double blockGroupPlayTime;
        protected UInt32 nMaxOpenFiles = 1;
        protected UInt32 nBlockMaxBytes = 0x8000;
        protected UInt32 maxBitRate = 10000000;
        /// <summary>
        /// Counts of 16-bit characters, not bytes, for the four strings that follow the fixed
        /// fields.
        /// </summary>
        protected UInt32 cbServerVersionInfo;
        protected UInt32 cbVersionInfo;
        protected UInt32 cbVersionUrl;
        protected UInt32 cbAuthenPackage;
        protected string serverVersionInfo;
        protected string versionInfo;
        protected string versionUrl;
        protected string authenPackage;

        /// <summary>
        /// Reads the fixed fields, checks that the four strings fit in the message, then reads them
        /// in order: server version, version, version URL, authentication package.
        /// </summary>
        public MMSLinkMacToViewerReportConnectedEx(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();
            macToViewerProtocolRevision = br.ReadInt32();
            viewerToMacProtocolRevision = br.ReadInt32();
            // On the wire the double comes before blockGroupBlocks, unlike the declaration order;
            // GetObjectData writes it in the same position.
            blockGroupPlayTime = br.ReadDouble();
            blockGroupBlocks = br.ReadUInt32();
            nMaxOpenFiles = br.ReadUInt32();
            nBlockMaxBytes = br.ReadUInt32();
            maxBitRate = br.ReadUInt32();
            cbServerVersionInfo = br.ReadUInt32();
            cbVersionInfo = br.ReadUInt32();
            cbVersionUrl = br.ReadUInt32();
            cbAuthenPackage = br.ReadUInt32();

            // strings are 16-bit unicode and must lie within this message
            long stringBytes = 2L * ((long)cbServerVersionInfo + cbVersionInfo + cbVersionUrl + cbAuthenPackage);
            // The sum is done in 64 bits so four large counts cannot overflow. For example, counts
            // 10, 5, 0 and 0 need 30 bytes, and at least that many must remain before the message
            // end at messageLength + 16.
            if (stringBytes > (long)messageLength + 16 - stream.Position)
            {
                throw new InvalidDataException("version strings exceed message length");
            }
            
            StringBuilder strb = new StringBuilder();
            // Each character is read as a signed 16-bit value and cast to char, giving one UTF-16
            // code unit per count; no terminator is looked for.
            for (UInt32 i = 0; i < cbServerVersionInfo; i++)
            {
                strb.Append( (Char) br.ReadInt16() );
            }
            serverVersionInfo = strb.ToString();

            strb = new StringBuilder();
            for (UInt32 i = 0; i < cbVersionInfo; i++)
            {
                strb.Append((Char)br.ReadInt16());
            }
            versionInfo = strb.ToString();

            strb = new StringBuilder();
            for (UInt32 i = 0; i < cbVersionUrl; i++)
            {
                strb.Append((Char)br.ReadInt16());
            }
            versionUrl = strb.ToString();

            strb = new StringBuilder();
            for (UInt32 i = 0; i < cbAuthenPackage; i++)
            {
                strb.Append((Char)br.ReadInt16());
            }
            authenPackage = strb.ToString();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            // Whatever follows the strings up to messageLength + 16 is skipped.
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            // The base part goes first, then the fixed fields in the order the constructor read
            // them.
            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write(hr);
            bw.Write(playIncarnation);
            bw.Write(macToViewerProtocolRevision);
            bw.Write(viewerToMacProtocolRevision);
            bw.Write(blockGroupPlayTime);
            bw.Write(blockGroupBlocks);
            bw.Write(nMaxOpenFiles);
            bw.Write(nBlockMaxBytes);
            bw.Write(maxBitRate);
            bw.Write(cbServerVersionInfo);
            bw.Write(cbVersionInfo);
            bw.Write(cbVersionUrl);
            bw.Write(cbAuthenPackage);
        }

        public int HResult
        {
            get { return hr; }
        }

    }



    /// <summary>
    /// mac to viewer report connected funnel
    /// </summary>
    internal class MMSLinkMacToViewerReportConnectedFunnel : MMSTcpMessageHeader
    {
        protected int MID = 0x40002;
        protected int chunkLen;
        protected int hr;
        /// <summary>
        /// The default name is replaced by whatever the stream constructor reads.
        /// </summary>
        protected String funnelName = "Funnel Of The Gods";
        protected UInt32 playIncarnation;
        protected UInt32 packetPayloadSize;

        public MMSLinkMacToViewerReportConnectedFunnel(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();
            packetPayloadSize = br.ReadUInt32();

            // The name fills the rest of the message, so 16 plus the 20 bytes of the five fields
            // read above come off messageLength. For example, messageLength 60 leaves 24 bytes,
            // read as 12 characters. An odd byte count leaves its last byte to the skip loop, and
            // a messageLength under 38 gives no characters.
            int funnelBytes = ((int)messageLength) - 16 - 20;
            int funnelChars = funnelBytes / 2;

            StringBuilder strb = new StringBuilder();
            for (int i = 0; i < funnelChars; i++)
            {
                strb.Append((Char)br.ReadInt16());
            }
            funnelName = strb.ToString();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            // Writes the base part and the five fixed fields.
            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write(hr);
            bw.Write(playIncarnation);
            bw.Write(packetPayloadSize);
        }

        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report disconnected funnel
    /// </summary>
    internal class MMSLinkMacToViewerReportDisconnectedFunnel : MMSTcpMessageHeader
    {
        protected int MID = 0x40003;
        protected int chunkLen;
        protected int hr;
        protected UInt32 playIncarnation;

        /// <summary>
        /// Reads four 32-bit fields, 16 bytes, after the base and skips the rest of the message.
        /// </summary>
        public MMSLinkMacToViewerReportDisconnectedFunnel(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write(hr);
            bw.Write(playIncarnation);
        }

        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report end of streaam
    /// </summary>
    internal class MMSLinkMacToViewerReportEndOfStream : MMSTcpMessageHeader
    {
        protected int MID = 0x4001E;
        protected int chunkLen;
        protected int hr;
        protected UInt32 playIncarnation;

        /// <summary>
        /// Reads four 32-bit fields, 16 bytes, after the base and skips the rest of the message.
        /// </summary>
        public MMSLinkMacToViewerReportEndOfStream(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write(hr);
            bw.Write(playIncarnation);
        }

        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report funnel info
    /// </summary>
    internal class MMSLinkMacToViewerReportFunnelInfo : MMSTcpMessageHeader
    {
        protected int MID = 0x40015;
        protected int chunkLen;
        protected int hr;
        protected UInt32 playIncarnation;
        protected int transportMask = 8;
        protected int nBlockFragments = 1;
        protected int fragmentBytes = 0x10000;
        protected int nCubs;
        protected int failedCubs;
        protected int nDisks = 1;
        protected int decluster;
        protected int cubddDatagramSize;
        protected byte[] packetPairPacket;

        /// <summary>
        /// Reads twelve 32-bit fields, 48 bytes, after the base; any bytes after them up to
        /// messageLength + 16 are skipped.
        /// </summary>
        public MMSLinkMacToViewerReportFunnelInfo(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();
            transportMask = br.ReadInt32();
            nBlockFragments = br.ReadInt32();
            fragmentBytes = br.ReadInt32();
            nCubs = br.ReadInt32();
            failedCubs = br.ReadInt32();
            nDisks = br.ReadInt32();
            decluster = br.ReadInt32();
            cubddDatagramSize = br.ReadInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write(hr);
            bw.Write(playIncarnation);
            bw.Write(transportMask);
            bw.Write(nBlockFragments);
            bw.Write(fragmentBytes);
            bw.Write(nCubs);
            bw.Write(failedCubs);
            bw.Write(nDisks);
            bw.Write(decluster);
            bw.Write(cubddDatagramSize);

            // packetPairPacket is appended only when every bit of 0xF0F0F0F0 is set in
            // playIncarnation and the array exists. For example, 0xF0F0F0F5 passes but 0xF0F0F0E0
            // does not.
            const UInt32 c_packetPair = 0xF0F0F0F0;
            if ((playIncarnation & c_packetPair) == c_packetPair && packetPairPacket != null)
            {
                bw.Write(packetPairPacket);
            }
        }
        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report open file
    /// </summary>
    internal class MMSLinkMacToViewerReportOpenFile : MMSTcpMessageHeader
    {
        protected int MID = 0x40006;
        protected int chunkLen;
        protected int hr;
        protected UInt32 playIncarnation;
        protected UInt32 openFileId;
        protected Int32 padding2;
        /// <summary>
        /// Read and written as a 32-bit integer, not as text.
        /// </summary>
        protected Int32 fileName;
        protected UInt32 fileAttribute;
        protected Double fileDuration;
        protected UInt32 fileBlocks;
        protected byte[] unused = new byte[16];          // ulBlockStatusVector, ulBlockStatusStart, pbBlockStatusVector     : HAVE NO IDEA WHAT THIS IS BUT IT SEEMS TO BE THE RIGHT SIZE
        protected UInt32 filePacketSize;
        protected UInt32 filePacketCount;
        protected UInt32 fileBitRate;
        protected UInt32 fileHeaderSize;
        protected byte[] unused2 = new byte[36];         // FILETIME ftLastModified;
                                                 // ULONG cbSprstCblHeaderSize;
                                                 // DWORD dwRequestIncarnation;
                                                 // URL_AUTH aaContainerAuthen;

        public MMSLinkMacToViewerReportOpenFile(Stream stream)
            : base(stream)
        {
            // Reads a fixed 112-byte body after the base: thirteen 32-bit fields, one double, and
            // two opaque blocks of 16 and 36 bytes.
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();
            openFileId = br.ReadUInt32();
            padding2 = br.ReadInt32();
            fileName = br.ReadInt32();
            fileAttribute = br.ReadUInt32();
            fileDuration = br.ReadDouble();
            fileBlocks = br.ReadUInt32();
            // The opaque blocks are kept as read so GetObjectData writes them back byte for byte;
            // a short stream gives a shorter array without error.
            unused = br.ReadBytes(16);
            filePacketSize = br.ReadUInt32();
            filePacketCount = br.ReadUInt32();
            fileBitRate = br.ReadUInt32();
            fileHeaderSize = br.ReadUInt32();
            unused2 = br.ReadBytes(36);

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public UInt32 OpenFileId
        {
            get { return openFileId; }
        }
        public int HResult
        {
            get { return hr; }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            // Writes the base part and then the same 112 bytes in the order they were read.
            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write(hr);
            bw.Write(playIncarnation);
            bw.Write(openFileId);
            bw.Write(padding2);
            bw.Write(fileName);
            bw.Write(fileAttribute);
            bw.Write(fileDuration);
            bw.Write(fileBlocks);
            bw.Write(unused);
            bw.Write(filePacketSize);
            bw.Write(filePacketCount);
            bw.Write(fileBitRate);
            bw.Write(fileHeaderSize);
            bw.Write(unused2);
        }
    }

    /// <summary>
    /// mac to viewer report read block
    /// </summary>
    internal class MMSLinkMacToViewerReportReadBlock : MMSTcpMessageHeader
    {
        protected int MID = 0x40011;
        protected int chunkLen;
        protected int hr;
        protected UInt32 playIncarnation;
        protected int playSequence;

        /// <summary>
        /// Parse-only: reads five 32-bit fields, 20 bytes, after the base and skips the rest of the
        /// message.
        /// </summary>
        public MMSLinkMacToViewerReportReadBlock(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();
            playSequence = br.ReadInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report started playing one
    /// </summary>
    internal class MMSLinkMacToViewerReportStartedPlaying : MMSTcpMessageHeader
    {
        protected int MID = 0x40005;
        protected int chunkLen;
        protected int hr;
        protected UInt32 playIncarnation;

        protected int tigerFileId;
        protected int numFileBlocks;

        /// <summary>
        /// Parse-only: reads six 32-bit fields, 24 bytes, after the base and skips the rest of the
        /// message.
        /// </summary>
        public MMSLinkMacToViewerReportStartedPlaying(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();

            tigerFileId = br.ReadInt32();
            numFileBlocks = br.ReadInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report start striding
    /// </summary>
    internal class MMSLinkMacToViewerReportStartStriding : MMSTcpMessageHeader
    {
        protected int MID = 0x4000A;
        protected int chunkLen;
        protected int hr;
        protected UInt32 playIncarnation;
        protected int spare;

        /// <summary>
        /// Parse-only: reads five 32-bit fields, 20 bytes, after the base and skips the rest of the
        /// message.
        /// </summary>
        public MMSLinkMacToViewerReportStartStriding(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            playIncarnation = br.ReadUInt32();
            spare = br.ReadInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report stream change 
    /// </summary>
    internal class MMSLinkMacToViewerReportStreamChange : MMSTcpMessageHeader
    {
        protected int MID = 0x40020;
        protected int chunkLen;
        protected int hr;
        protected int dwTcpHdrIncarnation = 0xFF;
        protected UInt32 cbPacketSize;
        protected UInt32 cbHeaderSize;    // for the FUTURE
        protected UInt32 dwBitrate;
        protected int dwStreamId;

        /// <summary>
        /// Parse-only: reads eight 32-bit fields, 32 bytes, after the base and skips the rest of
        /// the message.
        /// </summary>
        public MMSLinkMacToViewerReportStreamChange(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();
            dwTcpHdrIncarnation = br.ReadInt32();
            cbPacketSize = br.ReadUInt32();
            cbHeaderSize = br.ReadUInt32();
            dwBitrate = br.ReadUInt32();
            dwStreamId = br.ReadInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public int HResult
        {
            get { return hr; }
        }
    }

    /// <summary>
    /// mac to viewer report stream switch
    /// </summary>
    internal class MMSLinkMacToViewerReportStreamSwitch : MMSTcpMessageHeader
    {
        protected int MID = 0x40021;
        protected int chunkLen;
        protected int hr;

        /// <summary>
        /// Parse-only: reads three 32-bit fields, 12 bytes, after the base and skips the rest of
        /// the message.
        /// </summary>
        public MMSLinkMacToViewerReportStreamSwitch(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            hr = br.ReadInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public int HResult
        {
            get { return hr; }
        }

    }

}
