/*
 * Builds the messages the viewer sends to the mac side. Each GetObjectData first works out the
 * body length. It stores that length as chunkLen in 8-byte units, sets chunkCount two units higher
 * and messageLength 16 bytes higher, and calls the base to write its part. It then writes
 * chunkLen, the message id and the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;


namespace MediaLib
{
    internal class MmsLinkViewerToMacStreamSwitch : MMSTcpMessageHeader
    {
        /// <summary>
        /// One stream mapping, written as three 16-bit values, 6 bytes.
        /// </summary>
        public class StreamSwitchEntry
        {
            public UInt16 srcStreamNumber;

            public UInt16 dstStreamNumber;

            public UInt16 thinningLevel;

        }

        protected int MID = 0x30033;
        protected int chunkLen;
        protected IList<StreamSwitchEntry> entries;

        /// <summary>
        /// Only the base reads from the stream here and entries stays null. GetObjectData reads
        /// entries.Count, so only instances built from a list can be written.
        /// </summary>
        public MmsLinkViewerToMacStreamSwitch(Stream stream) : base(stream)
        {
        }

        public MmsLinkViewerToMacStreamSwitch(IList<StreamSwitchEntry> entries) : base(0)
        {
            this.entries = entries;
        }
        
        public override void GetObjectData(System.IO.Stream stream)
        {
            // 12 bytes cover chunkLen, the id and the entry count, plus 6 per entry, rounded up to
            // a multiple of 8. For 3 entries: 30 bytes, remainder 6, 2 padding bytes, size 32,
            // chunkLen 4, chunkCount 6, messageLength 48.
            int size = 12 + entries.Count * 3 * sizeof(UInt16);

            int mod = size % 8;
            if (mod > 0)
            {
                mod = 8 - mod;
                size += mod;
            }

            chunkLen = size / 8;

            this.chunkCount = (UInt32) chunkLen + 2;
            this.messageLength = (UInt32)size + 16;

            base.GetObjectData(stream);

            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(chunkLen);
            bw.Write(MID);
            bw.Write((UInt32)entries.Count);

            foreach (StreamSwitchEntry se in entries)
            {
                bw.Write(se.srcStreamNumber);
                bw.Write(se.dstStreamNumber);
                bw.Write(se.thinningLevel);
            }

            // mod now holds the number of zero padding bytes, 0 when size was already a multiple
            // of 8.
            for (int i = 0; i < mod; i++)
            {
                bw.Write(((Byte)0));
            }
        }

    }

    internal class MmsLinkViewerToMacPong : MMSTcpMessageHeader
    {
        protected int MID = 0x3001B;
        protected int chunkLen;
        protected UInt32 dwParam1;
        protected UInt32 dwParam2;

        /// <summary>
        /// Leaves dwParam1 and dwParam2 at zero.
        /// </summary>
        public MmsLinkViewerToMacPong()
            : base(0)
        {
        }

        public MmsLinkViewerToMacPong(Stream stream)
            : base(stream)
        {
            BinaryReader br = new BinaryReader(stream);
            chunkLen = br.ReadInt32();
            MID = br.ReadInt32();
            dwParam1 = br.ReadUInt32();
            dwParam2 = br.ReadUInt32();

            //eat all the rest of this packet since I don't do anything with the rest
            int leftToRead = (int)(messageLength + 16 - stream.Position);
            for (int i = 0; i < leftToRead; i++)
            {
                br.ReadByte();
            }
        }

        public override void GetObjectData(System.IO.Stream stream)
        {
            // A 16-byte body gives chunkLen 2, chunkCount 4 and messageLength 32, the same values
            // MMSLinkMacToViewerPing writes.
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

    }


}
