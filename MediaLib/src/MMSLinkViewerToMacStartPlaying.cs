/*
 * Parses and builds a start-playing request with MID 0x00030007 on top of the common TCP header.
 * Reading walks the fields in wire order and skips to the end of the message. Building sets the
 * length fields before the base writes its header, then writes the body in the same order.
 * frameOffset is not a constructor argument and stays 0 when built.
 */
using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSLinkViewerToMacStartPlaying.
	/// </summary>
	internal class MMSLinkViewerToMacStartPlaying : MMSTcpMessageHeader
	{
		/// <summary>
		/// Reads fixed fields that end with playIncarnation, then skips remaining padding.
		/// </summary>
		public MMSLinkViewerToMacStartPlaying(Stream stream) :  base(stream)
		{
			BinaryReader br = new BinaryReader(stream);
			chunkLen = br.ReadInt32();
			MID = br.ReadInt32();
			openFileId = br.ReadUInt32();
			padding2 = br.ReadInt32();
			position = br.ReadDouble();
			asfOffset = br.ReadUInt32();
			locationId = br.ReadUInt32();
			frameOffset = br.ReadUInt32();
			playIncarnation = br.ReadUInt32();
			// Position is absolute, so the skip assumes the message started at stream offset 0.
			int mod = (int)(messageLength + 16 - stream.Position);
			for(int i = 0; i < mod; i++)
			{
				br.ReadByte();
			}
		}
		public MMSLinkViewerToMacStartPlaying(uint openFileId, double position, uint asfOffset, uint locationId, uint playIncarnation) : base(0)
		{
			this.openFileId = openFileId;
			this.position = position;
			this.asfOffset = asfOffset;
			this.locationId = locationId;
			this.playIncarnation = playIncarnation;
		}

		protected int chunkLen;
		protected int MID = 0x00030007;
		protected uint openFileId;
		protected int padding2 = 0;
		protected double position = 0.0;
		protected uint asfOffset = 0;
		protected uint locationId = 0;
		protected uint frameOffset = 0;
		protected uint playIncarnation;

		public override void GetObjectData(Stream stream)
		{
			// Fixed body length: chunkLen 5 gives messageLength = 8*7 = 56.
			chunkLen = 5;
			chunkCount = (uint)(chunkLen + 2);
			messageLength = 8 * (uint)(chunkLen + 2);

			base.GetObjectData(stream);

			// Eight DWORDs and one double make 40 bytes, five 8-byte units; padding2 places the
			// double at body offset 16.
			BinaryWriter bw = new  BinaryWriter(stream);
			bw.Write(chunkLen);
			bw.Write(MID);
			bw.Write(openFileId);
			bw.Write(padding2);
			bw.Write(position);
			bw.Write(asfOffset);
			bw.Write(locationId);
			bw.Write(frameOffset);
			bw.Write(playIncarnation);
		}
	}
}
