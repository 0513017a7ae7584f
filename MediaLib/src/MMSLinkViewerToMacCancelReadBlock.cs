/*
 * Reads and writes one message: the shared 32-byte header, then chunk length, MID and play
 * incarnation as three little-endian 4-byte fields.
 */
using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacCancelReadBlock.
	/// </summary>
	internal class MMSLinkViewerToMacCancelReadBlock : MMSTcpMessageHeader
	{
		public MMSLinkViewerToMacCancelReadBlock(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			playIncarnation = br.ReadUInt32();
		}
		protected int chunkLen;
		protected int MID = 0x00030025;
		protected uint playIncarnation;

		public override void GetObjectData(Stream stream)
		{
			// The header goes first because the body fields follow it on the wire.
			base.GetObjectData(stream);
			BinaryWriter bw = new  BinaryWriter(stream);
			bw.Write(chunkLen);
			bw.Write(MID);
			bw.Write(playIncarnation);
		}
	}
}
