using System;
using System.Collections;
using System.IO;

namespace MediaLib
{
	/// <summary>
	/// An ASF header object as it comes from a file or a server: the file properties, the streams,
	/// and the raw bytes (with the 50-byte data object header when one follows).
	/// </summary>
	public class ASFHeader
	{
		public class StreamInfo
		{
			public ushort streamNumber;
			public MMSHConstants.AsfStreamType type;
			/// <summary>
			/// Byte offset sent back in a stream-switch entry; streams start at 0.
			/// </summary>
			public uint offset;
		}

		private const int dataHeaderLength = 50;

		private byte[] headerData;
		private Hashtable streams = new Hashtable();
		private uint minPacketSize = 0;
		private uint maxPacketSize = 0;
		private uint maxBitrate = 0;
		private long playDuration = 0;

		/// <summary>
		/// StreamInfo values keyed by stream number.
		/// </summary>
		public IDictionary GetStreams
		{
			get { return streams; }
		}

		public uint MinPacketSize
		{
			get { return minPacketSize; }
		}

		public uint MaxPacketSize
		{
			get { return maxPacketSize; }
		}

		public uint MaxBitrate
		{
			get { return maxBitrate; }
		}

		/// <summary>
		/// Length of the content in 100 ns units, preroll included.
		/// </summary>
		public long PlayDuration
		{
			get { return playDuration; }
		}

		public void ParseHeader(byte[] data)
		{
			ParseHeader(new MemoryStream(data));
		}

		/// <summary>
		/// Reads the header object and the data object header if one follows, leaving the stream
		/// at the first data packet.
		/// </summary>
		public void ParseHeader(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			long start = stream.Position;
			if (new Guid(reader.ReadBytes(16)) != MMSHConstants.asfHeaderGuid)
				throw new InvalidDataException("Not an ASF header");
			long end = start + reader.ReadInt64();
			uint count = reader.ReadUInt32();
			reader.ReadBytes(2);
			streams.Clear();
			for (uint i = 0; i < count; i++)
			{
				Guid guid = new Guid(reader.ReadBytes(16));
				long next = stream.Position - 16 + reader.ReadInt64();
				if (guid == MMSHConstants.asfFileHeaderGuid)
				{
					// file id, file size, creation date, data packets count
					reader.ReadBytes(40);
					playDuration = reader.ReadInt64();
					// send duration, preroll, flags
					reader.ReadBytes(20);
					minPacketSize = reader.ReadUInt32();
					maxPacketSize = reader.ReadUInt32();
					maxBitrate = reader.ReadUInt32();
				}
				else if (guid == MMSHConstants.asfStreamGuid)
				{
					StreamInfo info = new StreamInfo();
					Guid type = new Guid(reader.ReadBytes(16));
					info.type = type == MMSHConstants.asfVideoStreamGuid ? MMSHConstants.AsfStreamType.AsfStreamVideo
						: type == MMSHConstants.asfAudioStreamGuid ? MMSHConstants.AsfStreamType.AsfStreamAudio
						: MMSHConstants.AsfStreamType.AsfStreamUnknown;
					// error correction type, time offset, data lengths
					reader.ReadBytes(32);
					info.streamNumber = (ushort)(reader.ReadUInt16() & 0x7F);
					streams[info.streamNumber] = info;
				}
				stream.Position = next;
			}
			stream.Position = end;
			if (stream.Length - end >= dataHeaderLength && new Guid(reader.ReadBytes(16)) == MMSHConstants.asfDataGuid)
				end += dataHeaderLength;
			stream.Position = start;
			headerData = reader.ReadBytes((int)(end - start));
		}

		/// <summary>
		/// Writes the header as a $H chunk and leaves the stream at the chunk's start.
		/// </summary>
		public void CreateHeaderChunk(Stream stream)
		{
			long start = stream.Position;
			ChunkInfo.DumpChunk((ushort)AsfChunkType.ChunkTypeHeader, 0, headerData, stream);
			stream.Position = start;
		}
	}
}
