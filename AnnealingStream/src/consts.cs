namespace AnnealingStream 
{
    /// <summary>
    /// Tuning values shared across the node. Times are in milliseconds, matching the TimeNow
    /// arithmetic elsewhere.
    /// </summary>
    public class Consts {
        public static System.Random rand = new System.Random();

        /// <summary>
        /// GallaTia version. All nodes within a gallatia should be running the same gallatia protocol version. 
        /// </summary>
        public static int SS_VERSION = 9;

        /// <summary>
        /// initial capacity of a node.
        /// </summary>
        public static int DEFAULT_CAPACITY = 6;

        /// <summary>
        /// The interval at which watchdog messages are sent to Nodes in CDNNow.
        /// </summary>
        public static int CDN_NOW_WATCHDOG_INTERVAL = 5000;

        /// <summary>
        /// The interval at which watchdog messages are sent to Nodes in Streams.
        /// </summary>
        public static int CDN_STREAM_WATCHDOG_INTERVAL = 5000;
        



        /// <summary>
        /// The delay after start before registering to trackers
        /// </summary>
        public static int INITIAL_CAPACITY_REGISTRATION_DELAY = 5000;

        /// <summary>
        /// The delay between registrations with trackers
        /// </summary>
        public static int CAPACITY_REGISTRATION_INTERVAL = 30000;

        public static int ANNEALING_INTERVAL = 10000;

        public static int CDN_NOW_ATTEMPTS = 3;


        public static int MAX_TOPIC_BLOCKLIST_SIZE = 10;

        public static int b = 4;


        public static long LinkHeartBeatTimeout = 10000;
        /// <summary>
        /// Kept longer than LinkHeartBeatTimeout (13000 against 10000), so a check allows for one
        /// late heartbeat.
        /// </summary>
        public static long LinkCheckBeatTimeout = 13000;


        public const long METRICS_CLEANUP_INTERVAL = 60000;
        /// <summary>
        /// Also used by CleanUp as a grace period: a metric must be expired by at least one
        /// NAT-check interval before it is removed.
        /// </summary>
        public const long METRICS_NAT_CHECK_INTERVAL = 1000;

        public const long SANITY_WATCHDOG_INTERVAL = 10000;

        /// <summary>
        /// Number of bits in the namespace
        /// </summary>
        public const int NamespaceBits = 128;
    };
}
