/*
 * Parses and builds a read-block request with MID 0x00030015 on top of the common TCP header. The
 * stream constructor fills every field from the wire. The other constructor sets only the file id
 * and incarnation and keeps the defaults for the rest. GetObjectData fixes the length fields, lets
 * the base write its header, then writes the body in the order it is read.
 */
using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacReadBlock.
	/// </summary>
	internal class MMSLinkViewerToMacReadBlock : MMSTcpMessageHeader
	{
		/// <summary>
		/// Reads fixed fields: six DWORDs and one padding DWORD, two doubles, then two DWORDs, and
		/// skips anything left up to 16 + messageLength.
		/// </summary>
		public MMSLinkViewerToMacReadBlock(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			openFileId = br.ReadUInt32();
			fileBlockId = br.ReadUInt32();
			offset = br.ReadUInt32();
			length = br.ReadUInt32();
			flags = br.ReadUInt32();
			padding2 = br.ReadInt32();
			tEarliest = br.ReadDouble();
			tDeadline = br.ReadDouble();
			playIncarnation = br.ReadUInt32();
			playSequence = br.ReadUInt32();

			// Position is absolute, so this skip assumes the message began at stream offset 0; a
			// zero or negative count skips nothing.
			int mod = (int)(messageLength + 16 - stream.Position);
			for(int i = 0; i < mod; i++)
			{
				br.ReadByte();
			}
		}
		public MMSLinkViewerToMacReadBlock(uint openFileId, uint playIncarnation) : base(0)
		{
			this.openFileId = openFileId;
			this.playIncarnation = playIncarnation;
		}

		protected int chunkLen;
		protected int MID = 0x00030015;
		protected uint openFileId;
		protected uint fileBlockId;
		protected uint offset;
		protected uint length = 32768;
		protected uint flags = 0xFFFFFFFF;
		protected int padding2 = 0;
		protected double tEarliest = 0.0;
		protected double tDeadline = 3600.0;
		protected uint playIncarnation;
		protected uint playSequence;

		public override void GetObjectData(Stream stream)
		{
			// Fixed body length in 8-byte units. messageLength = 8*(7+2) = 72.
			chunkLen = 7;
			chunkCount = (uint)(chunkLen + 2);
			messageLength = 8 * (uint)(chunkLen + 2);

			base.GetObjectData(stream);

			// The body is ten DWORDs and two doubles, 56 bytes, which matches chunkLen 7; padding2
			// puts the doubles at body offsets 32 and 40.
			BinaryWriter bw = new  BinaryWriter(stream);
			bw.Write(chunkLen);
			bw.Write(MID);
			bw.Write(openFileId);
			bw.Write(fileBlockId);
			bw.Write(offset);
			bw.Write(length);
			bw.Write(flags);
			bw.Write(padding2);
			bw.Write(tEarliest);
			bw.Write(tDeadline);
			bw.Write(playIncarnation);
			bw.Write(playSequence);
		}
	}
}
