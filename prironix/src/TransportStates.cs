/*
 * Numbers the transport states and turns a state number back into its constant's name for display
 * and logging. The constants form three families by prefix: ONLY6 takes 1 to 5, ONLY4 takes 6 to
 * 15 and BOTH takes 16 to 30, with 0 for UNSET. Inside each family the entries follow the pattern
 * RELAY, then for each kind an _ATTEMPT, a plain, a _BOOTSTRAP and an _OTHER value.
 */
using System;

namespace prironix
{
	/// <summary>
	/// Summary description for TransportStates.
	/// </summary>
	public class TransportStates
	{
		/// <summary>
		/// Each case returns its constant's own name, so output matches the source names. A number
		/// outside 0 to 30, or a state added without a case here, gives UNDEFINED. Case labels must
		/// be distinct constants, so two states sharing a value would not compile.
		/// </summary>
		public static String GetUserFriendlyString(int state)
		{
			switch(state)
			{
				case UNSET				:return "UNSET";	            
                case ONLY6_RELAY        :return "ONLY6_RELAY";         
				case ONLY6_DIRECT_ATTEMPT:return "ONLY6_DIRECT_ATTEMPT";   
				case ONLY6_DIRECT		:return "ONLY6_DIRECT";          
				case ONLY6_DIRECT_BOOTSTRAP	:return "ONLY6_DIRECT_BOOTSTRAP";          
				case ONLY6_OTHER		: return "ONLY6_OTHER";          
                case ONLY4_RELAY        :return "ONLY4_RELAY";	
				case ONLY4_LAN_ATTEMPT	: return "ONLY4_LAN_ATTEMPT";		
				case ONLY4_LAN		    : return "ONLY4_LAN";		
				case ONLY4_LAN_BOOTSTRAP		: return "ONLY4_LAN_BOOTSTRAP";		
				case ONLY4_PUBLIC_ATTEMPT : return "ONLY4_PUBLIC_ATTEMPT";		
				case ONLY4_PUBLIC         : return "ONLY4_PUBLIC";		
				case ONLY4_PUBLIC_BOOTSTRAP         : return "ONLY4_PUBLIC_BOOTSTRAP";		
				case ONLY4_FULLCONE_ATTEMPT : return "ONLY4_FULLCONE_ATTEMPT";
				case ONLY4_FULLCONE      :	return "ONLY4_FULLCONE";		
				case ONLY4_OTHER         : return "ONLY4_OTHER";       
				case BOTH_IPV4_RELAY     : return "BOTH_IPV4_RELAY";
				case BOTH_IPV6_RELAY     : return "BOTH_IPV6_RELAY";
                case BOTH_IPV4_LAN_ATTEMPT   : return "BOTH_IPV4_LAN_ATTEMPT";
				case BOTH_IPV4_LAN           : return "BOTH_IPV4_LAN";
				case BOTH_IPV4_LAN_BOOTSTRAP           : return "BOTH_IPV4_LAN_BOOTSTRAP";
				case BOTH_IPV4_PUBLIC_ATTEMPT: return "BOTH_IPV4_PUBLIC_ATTEMPT"; 
				case BOTH_IPV4_PUBLIC        : return "BOTH_IPV4_PUBLIC";
				case BOTH_IPV4_PUBLIC_BOOTSTRAP        : return "BOTH_IPV4_PUBLIC_BOOTSTRAP";
				case BOTH_IPV4_FULLCONE_ATTEMPT :return "BOTH_IPV4_FULLCONE_ATTEMPT";	
				case BOTH_IPV4_FULLCONE      : return "BOTH_IPV4_FULLCONE";		
				case BOTH_IPV4_OTHER         : return "BOTH_IPV4_OTHER"; 
				case BOTH_IPV6_DIRECT_ATTEMPT	: return "BOTH_IPV6_DIRECT_ATTEMPT";   
				case BOTH_IPV6_DIRECT	     : return "BOTH_IPV6_DIRECT";   
                case BOTH_IPV6_DIRECT_BOOTSTRAP     : return "BOTH_IPV6_DIRECT_BOOTSTRAP";   
				case BOTH_IPV6_OTHER     : return "BOTH_IPV6_OTHER";    
				default					: return "UNDEFINED";
			}
		}
		

		/// <summary>
		/// BOTH_ states are interleaved: 16 and 17 are the two RELAY states, 18 to 26 are the IPv4
		/// kinds and 27 to 30 the IPv6 kinds.
		/// </summary>
		public const int	UNSET		= 0;
		public const int	ONLY6_RELAY		= 1;
        public const int	ONLY6_DIRECT_ATTEMPT	= 2;
        public const int	ONLY6_DIRECT	= 3;
		public const int	ONLY6_DIRECT_BOOTSTRAP	= 4;
        public const int	ONLY6_OTHER	= 5;
		public const int	ONLY4_RELAY = 6;
		public const int	ONLY4_LAN_ATTEMPT = 7;
		public const int	ONLY4_LAN = 8;
		public const int	ONLY4_LAN_BOOTSTRAP = 9;
		public const int	ONLY4_PUBLIC_ATTEMPT = 10;
		public const int	ONLY4_PUBLIC = 11;
		public const int	ONLY4_PUBLIC_BOOTSTRAP = 12;
		public const int	ONLY4_FULLCONE_ATTEMPT = 13;
		public const int	ONLY4_FULLCONE = 14;
		public const int	ONLY4_OTHER = 15;
		public const int	BOTH_IPV4_RELAY = 16;
		public const int	BOTH_IPV6_RELAY = 17;
		public const int	BOTH_IPV4_LAN_ATTEMPT = 18;
		public const int	BOTH_IPV4_LAN = 19;
		public const int	BOTH_IPV4_LAN_BOOTSTRAP = 20;
		public const int	BOTH_IPV4_PUBLIC_ATTEMPT = 21;
		public const int	BOTH_IPV4_PUBLIC = 22;
		public const int	BOTH_IPV4_PUBLIC_BOOTSTRAP = 23;
		public const int	BOTH_IPV4_FULLCONE_ATTEMPT = 24;
		public const int	BOTH_IPV4_FULLCONE = 25;
		public const int	BOTH_IPV4_OTHER = 26;
		public const int	BOTH_IPV6_DIRECT_ATTEMPT = 27;
		public const int	BOTH_IPV6_DIRECT = 28;
		public const int	BOTH_IPV6_DIRECT_BOOTSTRAP = 29;
		public const int	BOTH_IPV6_OTHER = 30;
	}
}
