/*
 * Builds or parses a message that carries a play incarnation and an open file id after the shared
 * header; the outgoing constructor fills both, and GetObjectData sizes the message before writing
 * it.
 */
using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacCloseFile.
	/// </summary>
	internal class MMSLinkViewerToMacCloseFile : MMSTcpMessageHeader
	{
		public MMSLinkViewerToMacCloseFile(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			playIncarnation = br.ReadUInt32();
			openFileId = br.ReadUInt32();
		}

		public MMSLinkViewerToMacCloseFile(uint openFileId, uint playIncarnation) : base(0)
		{
			this.openFileId = openFileId;
			this.playIncarnation = playIncarnation;
		}

		protected int chunkLen;
		protected int MID = 0x0003000D;
		protected uint playIncarnation;
		protected uint openFileId;
		
		public override void GetObjectData(Stream stream)
		{
			// The body is four 4-byte fields, 16 bytes or 2 units of 8, so chunkCount is 2 + 2 = 4
			// and messageLength is 8 * 4 = 32.
			chunkLen = 2;
			chunkCount = (uint)(chunkLen + 2);
			messageLength = 8 * (uint)(chunkLen + 2);

			base.GetObjectData(stream);

			BinaryWriter bw = new  BinaryWriter(stream);
			bw.Write(chunkLen);
			bw.Write(MID);
			bw.Write(playIncarnation);
			bw.Write(openFileId);

		}
	}
}
