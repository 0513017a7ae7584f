using System.IO;
using Pelbeza.Configuration; 

namespace prironix
{
	/// <summary>
	/// Summary description for CommsConsts.
	/// </summary>
	public class CommsConsts
	{
		public static string NAT_LOG_FOLDER
			= Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "natlogs");

		public static string STATIC_ROUTES_FILE
			= "StaticRoutes.ini";

		public const bool	DYNAMIC_PACKET_SIZE	= false;
		public const int	INIT_PACKET_SIZE	= 1400;
		public const int	RECEIVE_BUFFER_SIZE	= 65535; // MAX PACKET SIZE
		public const int	SEND_BUFFER_SIZE	= 65535; // MAX PACKET SIZE
		public const bool	ENABLE_PORT_REBINDING	= false;
		public const int	MAX_MESSAGE_NUMBER	= 65535;
		/// <summary>
		/// Waits in milliseconds for a channel packet ack before the check runs again.
		/// </summary>
		public const int	CHANNEL_PACKET_ACK_MAX_WAIT	= 2000;	//ms
		public const int	MESSAGE_TIMEOUT		= 3000;	//ms	used when sending to one, or a number of nodes
		public const int    COMMS_RELAY_REQUEST_TIMEOUT = 3000; //ms  used when requesting comms to becomes a relay
		public const uint	RELAY_HEARTBEAT_INTERVAL = 5000; //ms
		public const int	REMOTE_RELAY_PING_ATTEMPTS = 5;
		/// <summary>
		/// With a 5 s heartbeat, 12 missed beats allow roughly 60 s of silence before the relay is
		/// treated as failed.
		/// </summary>
		public const int	RELAY_HEARTBEAT_ALLOW_MISS = 12; 
		public const long	CHANNEL_HEARTBEAT_INTERVAL = 20000;	//ms
		/// <summary>
		/// With a 20 s heartbeat, 3 missed beats allow roughly 60 s.
		/// </summary>
		public const int	CHANNEL_HEARTBEAT_ALLOW_MISS = 3;
		public const int	MAX_CHANNELS		= 100;
		public const int	CHANNEL_TIMEOUT		= 120000;	// 2 mins
		public const int	SPLITSTREAM_PUBLISH_CHANNEL_TIMEOUT= 5000;	// 5 secs
		public const int	COMMS_STATISTICS_INTERVAL = 10000;

		public const long	COMMS_FAILURE_WATCHDOG_INTERVAL = 10000;

		public const long COMMS_LOSS_WATCHDOG_INTERVAL = 10000;

		
		public const int	COMMS_MAINTENANCE_INTERVAL	= 5000;	//ms		
		public const int	CHANNEL_MAINTENANCE_INTERVAL = 5000;	//ms
	
		public const int	CHANNEL_IMPROVEMENT_INTERVAL = 2000;  //ms - how often we due evaluation on the channel type
		/// <summary>
		/// Failure rates up to this percent are tolerated, and only once at least
		/// CHANNEL_MIN_PACKETS_SENT_BEFORE_ANALYSIS packets have been sent.
		/// </summary>
		public const int	CHANNEL_MAX_FAILURE_PERCENT = 10;
		public const int	CHANNEL_MIN_PACKETS_SENT_BEFORE_ANALYSIS = 50;

		public const string NAT_LOG_RETURN_URL = "http://updates.example/cgi-bin/post_saver.rb";

		public const int MASTER_CLOUD_NUMBER = 0;
		public const int BOOTSTRAP_PORT = 22473;
		public const int TRAFFIC_RELAY_PORT = 22472;
		public const int COMMS_MAX_PING_REPLY_WAIT_TIME = 1000; //ms
		/// <summary>
		/// Must stay equal to the NodeID hash length in bytes.
		/// </summary>
		public const int SESSION_PASSWORD_SIZE = 16; // Needs to be the same as NodeID hash algorithm!!
		public const int MAX_PACKET_ACK_REQUESTS = 3;
		
		public const int MAX_IPV6_DIRECT_ATTEMPTS = 5;
		public const int MAX_IPV4_LAN_ATTEMPTS = 5;
		public const int MAX_IPV4_PUBLIC_ATTEMPTS = 5;
		public const int MAX_IPV4_FULLCONE_ATTEMPTS = 5;

		/// <summary>
		/// These are static fields and not const, so code elsewhere can change them at run time.
		/// </summary>
		public static int NAT_TYPE_NONE = 0;
		public static int NAT_TYPE_FULLCONE = 1;
		public static int NAT_TYPE_RESTRICTED = 2;
		public static int NAT_TYPE_SYMMETRIC = 3;

		public const int MAX_PACKET_SIZE = 65535;
		public const ushort MAX_PACKET_NUMBER = 65535;
		
		/// <summary>
		/// These tell whether a packet carries a whole message or the start, middle or end of a
		/// split one.
		/// </summary>
		public const int SINGLE_MESSAGE = 0;
		public const int START_SEQUENCE = 1;
		public const int END_SEQUENCE = 2;
		public const int MID_SEQUENCE = 3;
		
		public const bool NO_ACK = false;
		public const bool ACK = true;
		
		public static string NODE_INFO_FOLDER = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "nodetimes");
		public static string NODE_INFO_FILE = "nodetime.xml";

		/// <summary>
		/// Reference numbers travel as one byte, and 0 means "no reference", so usable numbers run
		/// from 1 to 254 because GetFreeNumber stops below this value.
		/// </summary>
		public const int MAX_REF_NUMBER = 255; //Now 255, as only 1 byte sent with channelid

		public const int VERSION_NUMBER = VersionCommsConsts.COMMS_VERSION_NUMBER;
		public const int LENGTH_COMMON_PACKET_HEADER = VersionCommsConsts.COMMON_HEADER_LENGTH / 8;
		/// <summary>
		/// Lengths of an obfuscated IPv6 and IPv4 endpoint in a relay's hello reply.
		/// </summary>
		public const int ENCRYPTED_206_LEN = 20;
		public const int ENCRYPTED_204_LEN = 8;
		public const int RS_TYPE_CLIENT_HELLO = VersionCommsConsts.TYPE_SP_RELAY_REQUEST;
		public const int CONNECTION_ATTEMPT_TIME = 3000; //ms
		public const int CONNECTION_ATTEMPT_SLEEP = 100; //ms
		public const int PORT = TRAFFIC_RELAY_PORT;
		public const int MANAGER_PORT = BOOTSTRAP_PORT;
		
	}
}
