/*
 * Parses or builds an open-file message: six 4-byte fields, among them the token byte count, then
 * a NUL-terminated UTF-16 file name, zero padding, and the raw token bytes. The parsing
 * constructor reads only the fixed fields and skips the rest of the message, so fileName and
 * tokenData stay unset there.
 */
using System;
using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacOpenFile.
	/// </summary>
	internal class MMSLinkViewerToMacOpenFile : MMSTcpMessageHeader
	{
		public MMSLinkViewerToMacOpenFile(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			playIncarnation = br.ReadUInt32();
			spare = br.ReadInt32();
			token = br.ReadUInt32();
			cbToken = br.ReadUInt32();
			int mod = (int)(messageLength + 16 - stream.Position);
			for(int i = 0; i < mod; i++)
			{
				br.ReadByte();
			}
		}

		public MMSLinkViewerToMacOpenFile(uint playIncarnation, byte[] tokenData, string fileName) : base(0)
		{
			this.playIncarnation = playIncarnation;
			this.tokenData = tokenData;
			this.fileName = fileName;
			// A null token counts as zero bytes, so GetObjectData writes no token data.
			cbToken = tokenData == null ? 0 : (uint)tokenData.Length;
		}

		protected int chunkLen;
		protected int MID = 0x00030005;
		protected uint playIncarnation = 0x00000001;
		protected int spare = 0x00000000;
		protected uint token = 0x00000000;
		protected uint cbToken = 0;
		protected string fileName;
		protected byte[] tokenData;

		public override void GetObjectData(Stream stream)
		{
			// The path size is the UTF-16 name plus its terminator.
			Int32 pathSize = (fileName.Length + 1) * 2;
			Int32 tokenDataSize = tokenData == null ? 0 : tokenData.Length;

			// Example: "a.asf" with no token gives 24 + 12 = 36, padded by 4 to 40, so chunkLen is
			// 5 and messageLength 56. Padding is computed over the name and the token together.
			Int32 contentLen = 4 + 4 + 4 + 4 + 4 + 4 + pathSize + tokenDataSize;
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
			bw.Write(spare);
			bw.Write(token);
			bw.Write(cbToken);

			Int32 i = 0;
			for(; i < fileName.Length; i++)
			{
				bw.Write((UInt16)fileName[i]);
			}

			bw.Write((UInt16)0);

			// These zero bytes are the padding computed above, written before any token bytes.
			for(i = 0; i < mod; i++)
				bw.Write((byte)0);

			if(cbToken > 0 && tokenData != null)
			{
				bw.Write(tokenData);
			}
		}
	}
}
