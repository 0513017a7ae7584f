/*
 * Fixes the protocol version, the bit layout of the common and Pastry packet headers, and the
 * packet type codes. Header constants are bit offsets, each field running up to the next offset,
 * and each _LENGTH entry is a total in bits. CommsConsts divides COMMON_HEADER_LENGTH by 8 to get
 * the 36-byte header that SpecialEventHelper skips.
 */
namespace prironix
{
	/// <summary>
	/// Summary description for VersionCommsConsts.
	/// </summary>
	public class VersionCommsConsts
	{
		public const int COMMS_VERSION_NUMBER	= 4;
		
		/// <summary>
		/// Common header: version 8 bits, cloud 8, reserved 6, the ACK and TONULL flags 1 each,
		/// from and to 128 bits (16 bytes) each, type 8; 8+8+6+1+1+128+128+8 = 288.
		/// </summary>
		public const int COMMON_HEADER_VERSION		= 0;
        public const int COMMON_HEADER_CLOUD		= 8;
		public const int COMMON_HEADER_RESERVED		= 16;
		public const int COMMON_HEADER_ACK			= 22;
		public const int COMMON_HEADER_TONULL		= 23;
		public const int COMMON_HEADER_FROM			= 24;
		public const int COMMON_HEADER_TO			= 152;
		public const int COMMON_HEADER_TYPE			= 280;
		public const int COMMON_HEADER_LENGTH		= 288;

		/// <summary>
		/// Pastry header: a 16-bit message id, a 2-bit sequence type (enough for SINGLE_MESSAGE to
		/// MID_SEQUENCE, 0 to 3), 6 reserved bits and a 16-bit packet number; 40 bits, or 5 bytes.
		/// </summary>
		public const int PASTRY_HEADER_MESSAGE_ID     = 0;
		public const int PASTRY_HEADER_SEQUENCE_TYPE  = 16;
		public const int PASTRY_HEADER_RESERVED	      = 18;
		public const int PASTRY_HEADER_PACKET_NUMBER  = 24;
		public const int PASTRY_HEADER_LENGTH		  = 40;
		
		//packet types
		public const int TYPE_PASTRY_EVENT_MESSAGE		 = 0;
		
		/// <summary>
		/// Codes go into the 8-bit type field, so they must stay at or below 255; the highest here
		/// is 202.
		/// </summary>
		public const int TYPE_SP_MANAGER_PING			= 1;
		public const int TYPE_SP_MANAGER_PING_REPLY		= 2;
		public const int TYPE_SP_CHANNEL_HEARTBEAT		= 3;
		public const int TYPE_SP_CHANNEL_HEARTBEAT_REPLY = 4;
		public const int TYPE_SP_CHANNEL_PACKET_ACK		 = 5;
		public const int TYPE_SP_RELAY_REQUEST			= 6;
        public const int TYPE_SP_RELAY_REPLY			= 7;
		public const int TYPE_SP_RELAY_HEARTBEAT_OUT	= 8;
		public const int TYPE_SP_RELAY_HEARTBEAT_REPLY	= 9;
		
		/// <summary>
		/// Each channel kind (DIRECT, LAN, PUBLIC, FULLCONE) takes six consecutive codes in the
		/// same order, so matching codes in neighbouring blocks differ by 6.
		/// </summary>
		public const int TYPE_SP_CHANNEL_DIRECT_SEND_PW		  =	10;
		public const int TYPE_SP_CHANNEL_DIRECT_ACK_PW		= 11;
		public const int TYPE_SP_CHANNEL_DIRECT_SEND_ATTEMPT  = 12;
		public const int TYPE_SP_CHANNEL_DIRECT_REPLY_ATTEMPT = 13;
		public const int TYPE_SP_CHANNEL_DIRECT_ATTEMPT_REVERSE = 14;
		public const int TYPE_SP_CHANNEL_DIRECT_CONFIRM_REVERSE = 15;
		
		public const int TYPE_SP_CHANNEL_LAN_SEND_PW		= 16;
		public const int TYPE_SP_CHANNEL_LAN_ACK_PW		    = 17;
		public const int TYPE_SP_CHANNEL_LAN_SEND_ATTEMPT   = 18;
		public const int TYPE_SP_CHANNEL_LAN_REPLY_ATTEMPT  = 19;
		public const int TYPE_SP_CHANNEL_LAN_ATTEMPT_REVERSE = 20;
		public const int TYPE_SP_CHANNEL_LAN_CONFIRM_REVERSE  = 21;
		
		public const int TYPE_SP_CHANNEL_PUBLIC_SEND_PW		 = 22;
		public const int TYPE_SP_CHANNEL_PUBLIC_ACK_PW		 = 23;
		public const int TYPE_SP_CHANNEL_PUBLIC_SEND_ATTEMPT = 24;
		public const int TYPE_SP_CHANNEL_PUBLIC_REPLY_ATTEMPT = 25;
		public const int TYPE_SP_CHANNEL_PUBLIC_ATTEMPT_REVERSE = 26;
		public const int TYPE_SP_CHANNEL_PUBLIC_CONFIRM_REVERSE = 27;
		
		public const int TYPE_SP_CHANNEL_FULLCONE_SEND_PW		= 28;
		public const int TYPE_SP_CHANNEL_FULLCONE_ACK_PW		= 29;
		public const int TYPE_SP_CHANNEL_FULLCONE_SEND_ATTEMPT  = 30;
		public const int TYPE_SP_CHANNEL_FULLCONE_REPLY_ATTEMPT = 31;
		public const int TYPE_SP_CHANNEL_FULLCONE_ATTEMPT_REVERSE = 32;
		public const int TYPE_SP_CHANNEL_FULLCONE_CONFIRM_REVERSE = 33;
				
		public const int TYPE_SP_RELAY_FORWARD = 50;
		public const int TYPE_SP_RELAY_PING = 51;
		public const int TYPE_SP_RELAY_PING_REPLY = 52;
		
		public const int TYPE_SP_CHANNEL_QUALITY_PROBLEM = 60;
		
		/// <summary>
		/// 101 and 102 are the agree and unknown-number replies that SpecialEventHelper builds and
		/// parses.
		/// </summary>
		public const int TYPE_SPLITSTREAM_PUBLISH_EVENT_MESSAGE = 100;
		public const int TYPE_SPLITSTREAM_PUBLISH_EVENT_AGREE = 101;
		public const int TYPE_SPLITSTREAM_PUBLISH_EVENT_UNKNOWN = 102;
		
		public const int TYPE_DIRECT_EVENT = 150;

		//types between main nodes and supernodes
		public const int TYPE_SP_MANAGER_INFORM_BROADCAST = 200;
		public const int TYPE_SP_MANAGER_REPLY_TO_INFORM_BROADCAST = 201;
        public const int TYPE_SP_MANAGER_INFORM_KEEPALIVE = 202;

	}
}
