/*
 * Holds the 32-byte header shared by every message class here. One constructor reads it field by
 * field from a stream, and GetObjectData writes it back in the same order; subclasses override
 * GetObjectData to append their body after it.
 */
using System.Net.Sockets;
using System.IO;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSTcpMessageHeader.
	/// </summary>
	internal class MMSTcpMessageHeader 
	{
		protected byte rep = 0x01;
		protected byte version = 0x00;
		protected byte versionMinor = 0x00;
		protected byte padding = 0x00;
		protected uint sessionId = 0xB00BFACE;
		/// <summary>
		/// Counts the bytes after seal: the 16 header bytes from chunkCount on plus the body, as
		/// the subclasses compute it.
		/// </summary>
		protected uint messageLength;
		protected int seal = 0x20534D4D;
		/// <summary>
		/// Body length in 8-byte units, plus 2 for those 16 header bytes.
		/// </summary>
		protected uint chunkCount;
		protected ushort seq;
		protected short MBZ = 0x0000;
		protected ulong timeSent;

		public ulong TimeSent
		{
			get{return timeSent;}
		}

		public ushort Seq
		{
			get{return this.seq;}
			set{this.seq = value;}
		}

		#region serialization/deserialization
		public MMSTcpMessageHeader(Stream stream)
		{
			BinaryReader br = new BinaryReader(stream);
			rep = br.ReadByte();
			version = br.ReadByte();
			versionMinor = br.ReadByte();
			padding = br.ReadByte();
			sessionId = br.ReadUInt32();
			messageLength = br.ReadUInt32();
			seal = br.ReadInt32();
			chunkCount = br.ReadUInt32();
			seq = br.ReadUInt16();
			MBZ = br.ReadInt16();
			timeSent = br.ReadUInt64();
		}
		protected MMSTcpMessageHeader(ulong timeSent)
		{
			this.timeSent = 0;
		}
		public virtual void GetObjectData(Stream stream)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			bw.Write(rep);
			bw.Write(version);
			bw.Write(versionMinor);
			bw.Write(padding);
			bw.Write(sessionId);
			bw.Write(messageLength);
			bw.Write(seal);
			bw.Write(chunkCount);
			bw.Write(seq);
			bw.Write(MBZ);
			bw.Write(timeSent);
		}

		#endregion

	}
}
