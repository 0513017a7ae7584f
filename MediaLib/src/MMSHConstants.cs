using System;

namespace MediaLib
{
	/// <summary>
	/// Summary description for MMSHConstants.
	/// </summary>
	public class MMSHConstants
	{
	    /// <summary>
	    /// Values written as stream error-concealment kinds; each pairs with one of the conceal
	    /// GUIDs below.
	    /// </summary>
	    public enum StreamConcealType
		{
			ConcealNone = 0,
			ConcealSpread = 1
		}
		/// <summary>
		/// Attribute data type codes as they appear in a binary header.
		/// </summary>
		public enum MetadataType
		{
			DWORD = 0,	
			STRING = 1,
			BINARY = 2,
			BOOL = 3,
			QWORD = 4,
			WORD = 5,
			GUID = 6
		}
		public enum AsfStreamType 
		{
			AsfStreamUnknown = 0, 
			AsfStreamVideo = 1, 
			AsfStreamAudio = 2 
		}
		public MMSHConstants()
		{
		}

		/// <summary>
		/// Byte lengths of the chunk header and the extended header that the chunk framing uses.
		/// </summary>
		public const int chunkHeaderLength = 4;
		public const int extHeaderLength = 8;
		public const int defaultMMSPacketLength = 1300;

		public const int uknownField = 3072; 

		/// <summary>
		/// Chunk type codes that identify each framed chunk in the stream.
		/// </summary>
		public const int chunkResetType = 0x4324;
		public const int chunkDataType = 0x4424;
		public const int chunkData2Type = 0x44A4;
		public const int chunkEndType = 0x4524;
		public const int chunkAsfHeaderType = 0x4824;
		public const int chunkPlaylistType = 0x4D24;
		
		public static Guid asfHeaderGuid = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
		/// <summary>
		/// Trailing comments give the same GUID in on-disk byte order: the first three fields are
		/// little-endian and the last eight bytes keep their order.
		/// </summary>
		public static Guid asfDataGuid = new Guid("75B22636-668E-11CF-A6D9-00AA0062CE6C");//("36 26 B2 75 8E 66 CF 11 A6 D9 00 AA 00 62 CE 6C");
		public static Guid asfIndexChunkGuid = new Guid("33000890-E5B1-11CF-89F4-00A0C90049CB");//("90 08 00 33 B1 E5 CF 11 89 F4 00 A0 C9 00 49 CB" );
		public static Guid asfFileHeaderGuid = new Guid("8cabdca1-a947-11cf-8ee4-00c00c205365");//("A1 DC AB 8C 47 A9 CF 11 8E E4 00 C0 0C 20 53 65" );
		public static Guid asfStreamGuid	 = new Guid("b7dc0791-a9b7-11cf-8ee6-00c00c205365");//("91 07 DC B7 B7 A9 CF 11 8E E6 00 C0 0C 20 53 65" );
		public static Guid asfAudioStreamGuid= new Guid("f8699e40-5b4d-11cf-a8fd-00805f5c442b");//("40 9E 69 F8 4D 5B CF 11 A8 FD 00 80 5F 5C 44 2B");
		public static Guid asfVideoStreamGuid= new Guid("bc19efc0-5b4d-11cf-a8fd-00805f5c442b");//("C0 EF 19 BC 4D 5B CF 11 A8 FD 00 80 5F 5C 44 2B");
		public static Guid asfHeader2_0Guid  = new Guid("d6e229d1-a9b7-11cf-8ee6-00c00c205365");
		/// <summary>
		/// Audio and video "conceal none" share a single GUID value.
		/// </summary>
		public static Guid asfAudioConcealNone  = new Guid("20fb5700-5b55-11cf-a8fd-00805f5c442b");//("00 57 FB 20 55 5B CF 11 A8 FD 00 80 5F 5C 44 2B");
		public static Guid asfAudioConcealSpread = new Guid("bfc3cd50-618f-11cf-8bb2-00aa00b4e220");//("50 CD C3 BF 8F 61 CF 11 8B B2 00 AA 00 B4 E2 20");
		public static Guid asfVideoConcealNone = new Guid("20fb5700-5b55-11cf-a8fd-00805f5c442b");//("00 57 FB 20 55 5B CF 11 A8 FD 00 80 5F 5C 44 2B");
		public static Guid asfBitratePropGuid = new Guid("7bf875ce-468d-11d1-8d82-006097c9a2b2");//("CE 75 F8 7B 8D 46 D1 11 8D 82 00 60 97 C9 A2 B2");
		public static Guid asfBitrateMutexGuid = new Guid("d6e229dc-35da-11d1-9034-00a0c90349be");//("DC 29 E2 D6 DA 35 D1 11 90 34 00 A0 C9 03 49 BE");
		public static Guid asfExtendedStreamPropGuid = new Guid("14e6a5cb-c672-4332-8399-a96952065b5a");//("CB A5 E6 14 72 C6 32 43 83 99 A9 69 52 06 5B 5A" );
		public static Guid asfHeaderExtensionGuid = new Guid("5FBF03B5-A92E-11CF-8EE3-00C00C205365");//("B5 03 BF 5F 2E A9 CF 11 8E E3 00 C0 0C 20 53 65");
		public static Guid asfMetadataGuid = new Guid("C5F8CBEA-5BAF-4877-8467-AA8C44FA4CCA");
		public static Guid asfContentDescriptionGuid = new Guid("75B22633-668E-11CF-A6D9-00AA0062CE6C");
		public static Guid asfCodecListGuid = new Guid("86D15240-311D-11D0-A3A4-00A0C90348F6");
		public static Guid asfCodecListReservedGuid = new Guid("86D15241-311D-11D0-A3A4-00A0C90348F6");
		public static Guid asfReservedGuid = new Guid("ABD3D211-A9BA-11CF-8EE6-00C00C205365");
		/// <summary>
		/// Same value as asfExtendedStreamPropGuid.
		/// </summary>
		public static Guid asfExtendedStreamProperties = new Guid("14e6a5cb-c672-4332-8399-a96952065b5a");
		public static Guid asfWMGuid1 = new Guid("7c4346a9-efe0-4bfc-b229-393ede415c85");
		public static Guid asfWMGuid3 = new Guid("26f18b5d-4584-47ec-9f5f-0e651f0452c9");
		public static Guid asfWMGuid4 = new Guid("1806d474-cadf-4509-a4ba-9aabcb96aae8");
		public static Guid asfWMGuid5 = new Guid("d2d0a440-e307-11d2-97f0-00a0c95ea850");
	}
}
