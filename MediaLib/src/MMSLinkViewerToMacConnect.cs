/*
 * Parses or builds a connect message whose body is five 4-byte fields followed by a NUL-terminated
 * UTF-16 subscriber name, padded with zero bytes to a multiple of 8. Reading takes the header
 * through the base constructor, then the body, then skips bytes up to the message end. Writing
 * computes the lengths first so that the base header written by GetObjectData carries them.
 */
using System;
using System.IO;
using System.Text;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacConnect.
	/// </summary>
	internal class MMSLinkViewerToMacConnect : MMSTcpMessageHeader
	{
		public MMSLinkViewerToMacConnect(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream, Encoding.Unicode);

			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			playIncarnation = br.ReadUInt32();
			macToViewerProtocolVersion = br.ReadInt32();
			viewerToMacProtocolVersion = br.ReadInt32();

			// Bytes of the body left for the name after the five fixed fields, taken from chunkLen
			// 8-byte units.
			int remaining = chunkLen * 8 - (4 + 4 + 4 + 4 + 4);
			StringBuilder sb = new StringBuilder();
			char c;
			do
			{
				// ReadChar decodes one UTF-16 code unit; the loop stops at a NUL or when
				// the counted body bytes run out.
				c = br.ReadChar();
				sb.Append(c);
				remaining -= 2;
			} while(c != 0 && remaining > 0);

			this.subscriberName = sb.ToString().Trim('\0');
			// 16 + messageLength is the full message size counted from offset 0; any padding
			// between the read position and that end is discarded.
			int mod = (int)(messageLength + 16 - stream.Position);
			for(int i = 0; i < mod; i++)
			{
				br.ReadByte();
			}
		}

		public MMSLinkViewerToMacConnect(uint playIncarnation, string subscriberName) : base(0)
		{
			this.playIncarnation = playIncarnation;
			this.subscriberName = subscriberName;
		}

		public const uint MmsDisablePacketPair=0xF0F0F0EF;
		public const uint MmsUsePacketPair=0xF0F0F0F0;

		// Chunk data. Five fields, DWORD each, channel ID + countery (UTF-16?)
		protected int chunkLen;
		protected int MID = 0x00030001;
		protected uint playIncarnation;
		protected int macToViewerProtocolVersion = 0x0004000b;
		protected int viewerToMacProtocolVersion = 0x0003001c;
		protected string subscriberName;

		public override void GetObjectData(Stream stream)
		{
			// Example: the name "abc" gives 20 + 8 = 28 bytes, padded by 4 to 32, so chunkLen is
			// 4, chunkCount 6 and messageLength 48.
			Int32 contentLen = 4 + 4 + 4 + 4 + 4 + (subscriberName.Length + 1) * 2;
			Int32 mod = contentLen % 8;
			if(mod > 0)
			{
				mod = 8 - mod;
				contentLen += mod;
			}
			chunkLen = contentLen / 8;
			
			chunkCount = (uint)(chunkLen + 2);
			messageLength = (uint)(contentLen + 16);

			base.GetObjectData(stream);

			BinaryWriter bw = new  BinaryWriter(stream);
			bw.Write(chunkLen);
			bw.Write(MID);
			bw.Write(playIncarnation);
			bw.Write(macToViewerProtocolVersion);
			bw.Write(viewerToMacProtocolVersion);
			Int32 i = 0;
			for(; i < subscriberName.Length; i++)
			{
				bw.Write((UInt16)subscriberName[i]);
			}
			bw.Write((UInt16)0);

			if(mod > 0)
			{
				for(i = 0; i < mod; i++)
					bw.Write((byte)0);
			}
		}
	}
}
