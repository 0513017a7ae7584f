/*
 * Declares the shared MMSH types: an abstract base for the client and server, the ASF chunk type
 * codes, the two WMV9 FourCC choices, and a listener interface through which a client passes
 * header and data chunks to its consumer.
 */
using log4net;

namespace MediaLib
{
	public enum MMSHType
	{
		MMSH_CLIENT,
		MMSH_SERVER
	}

	/// <summary>
	/// Common base of the MMSH client and server.
	/// </summary>
	public abstract class MMSH
	{
		protected MMSH(MMSHType mmshType)
		{
		}
	}

	public enum AsfChunkType
	{
		ChunkTypeHeader = 0x4824,   // "$H"
		/// <summary>
		/// Each member ending in 2 equals its partner above with bit 0x80 set in the low byte, for
		/// example 0x4824 | 0x80 = 0x48a4.
		/// </summary>
		ChunkTypeHeader2 = 0x48a4,
		ChunkTypeData = 0x4424,     // "$D"
		ChunkTypeData2 = 0x44a4,
		ChunkTypeEOF = 0x4524,      // "$E"
		ChunkTypeEOF2 = 0x45a4,
		ChunkTypeReset = 0x4324,    // "$C"
		ChunkTypeReset2 = 0x43a4,
		ChunkTypePlaylist = 0x4d24, // "$M"
		ChunkTypePlaylist2 = 0x4da4,
		ChunkTypePacketPair = 0x5024, // "$P"
		ChunkTypePacketPair2 = 0x50a4,
		ChunkTypeTest = 0x5424,       // "$T"
		ChunkTypeTest2 = 0x54a4,
	}

	public enum WMV9FourCC
	{
		WMV3_FOURCC,
		WVC1_FOURCC
	}

	public interface IMMSClientListener
	{
		void OnNewHeader(ChunkInfo chunk);

		void OnDataAvailable(ref byte[] buffer, int length);

        void OnDataAvailable(ChunkInfo chunk);
	}
}
