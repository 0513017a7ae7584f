/*
 * Parses or builds a funnel-connect message: seven 4-byte fields, among them block, funnel and
 * bit-rate limits and a mode, then a NUL-terminated UTF-16 funnel name, zero-padded to an 8-byte
 * boundary. The lengths written into the base header are derived from the name before
 * base.GetObjectData runs.
 */
using System;
using System.IO;
using System.Text;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacConnectFunnel.
	/// </summary>
	internal class MMSLinkViewerToMacConnectFunnel : MMSTcpMessageHeader
	{
		public MMSLinkViewerToMacConnectFunnel(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream, Encoding.Unicode);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			playIncarnation = br.ReadUInt32();
			maxBlockBytes = br.ReadUInt32();
			maxFunnelBytes = br.ReadUInt32();
			maxBitRate = br.ReadInt32();
			funnelMode = br.ReadInt32();

			// The seven fixed fields take 28 bytes; the rest of chunkLen * 8 bounds the name read,
			// at two bytes per char.
			int remaining = chunkLen * 8 - (4 + 4 + 4 + 4 + 4 + 4 + 4);
			StringBuilder sb = new StringBuilder();
			char c;
			do
			{
				c = br.ReadChar();
				sb.Append(c);
				remaining -= 2;
			} while(c != 0 && remaining > 0);

			this.funnelName = sb.ToString().Trim('\0');
			// Bytes up to the end of the message, 16 + messageLength from offset 0, are read and
			// dropped.
			int mod = (int)(messageLength + 16 - stream.Position);
			for(int i = 0; i < mod; i++)
			{
				br.ReadByte();
			}
		}

		public MMSLinkViewerToMacConnectFunnel(uint playIncarnation, string funnelName) : base(0)
		{
			this.playIncarnation = playIncarnation;
			this.funnelName = funnelName;
		}

		protected int chunkLen;
		protected int MID = 0x00030002;
		protected uint playIncarnation;
		protected uint maxBlockBytes = 0xFFFFFFFF; // max
		protected uint maxFunnelBytes = 0;
		protected int maxBitRate = 10000000;
		protected int funnelMode = 2;

		protected string funnelName;

		public override void GetObjectData(Stream stream)
		{
			// Example: the name "ab" gives 28 + 6 = 34, padded by 6 to 40, so chunkLen is 5,
			// chunkCount 7 and messageLength 56.
			Int32 contentLen = 4 + 4 + 4 + 4 + 4 + 4 + 4 + (funnelName.Length + 1) * 2;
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
			bw.Write(maxBlockBytes);
			bw.Write(maxFunnelBytes);
			bw.Write(maxBitRate);
			bw.Write(funnelMode);
			Int32 i = 0;
			for(; i < funnelName.Length; i++)
			{
				bw.Write((UInt16)funnelName[i]);
			}
			// This is the terminating NUL char already counted in contentLen.
			bw.Write((UInt16)0);

			if(mod > 0)
			{
				for(i = 0; i < mod; i++)
					bw.Write((byte)0);
			}
		}


	}
}
