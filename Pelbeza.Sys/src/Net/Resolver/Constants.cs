/*
 * Holds DNS resolver constants: bit masks for the 16-bit header flags word, the name-compression
 * marker byte, default TTL, timeout and retry values, and enums for resource record types, record
 * classes and response error codes.
 */
namespace Pelbeza.Sys.Net.Resolver
{
	public class Constants
	{
		[System.CLSCompliant(false)]
		public const ushort responseFlag = 0x8000;
		[System.CLSCompliant(false)]
		public const ushort inverseOpcode = 0x1000;
		[System.CLSCompliant(false)]
		public const ushort serverStatusOpcode = 0x0800;
		[System.CLSCompliant(false)]
		public const ushort authorativeAnswer = 0x0400;
		[System.CLSCompliant(false)]
		public const ushort truncationMessage = 0x0200;
		[System.CLSCompliant(false)]
		public const ushort queryRecursiveFlag = 0x0100;
		[System.CLSCompliant(false)]
		public const ushort serverSupportRecursiveFlag = 0x0080;

		/// <summary>
		/// In a DNS name, a length byte with both top bits set starts a compression pointer rather
		/// than a label length.
		/// </summary>
		public const byte pointer = 0xC0;

		public const int defaultTtl = 300;
		public const int defaultTimeout = 50000;
		public const int defaultRetry = 3;

		public enum RRType : short
		{
			hostAddress = 1,
			nameServer = 2,
			mailDestination = 3,
			mailForwarder = 4,
			canonicalName = 5,
			startOfAuthority = 6,
			mailBoxDomain = 7,
			mailGroupMember = 8,
			mailRenameDomain = 9,
			nullRr = 10,
			wellKnownService = 11,
			namePointer = 12,
			hostInfo = 13,
			mailInfo = 14,
			mailExchange = 15,
			textString = 16,
			optType = 41
		}
		
		public enum RRClass : short
		{
			internet = 1,
			csClass = 2,
			chaosClass = 3,
			hesiodClass = 4
		}

		public enum ErrorFlag : short
		{
			/// <summary>
			/// Members take the implicit values 0 through 5 in declaration order, so reordering
			/// them changes their numeric codes.
			/// </summary>
			noError,
			formatError,
			serverError,
			nameError,
			notImplemented,
			refused
		}
	}
}
