namespace prironix
{
	/// <summary>
	/// Timings and limits of the comms watchdogs.
	/// </summary>
	public class TransportProtocol
	{
		public const long LOSS_WATCH_DOG_FREQUENCY = CommsConsts.COMMS_LOSS_WATCHDOG_INTERVAL;
		public const long COMMS_STATISTICS_FREQUENCY = CommsConsts.COMMS_STATISTICS_INTERVAL;
		/// <summary>
		/// Above this percentage of congested channels the fault is taken to be this node's own
		/// link: peers are not told, and poor upload capacity is reported.
		/// </summary>
		public const double MAX_ACCEPTABLE_PERCENTAGE_CHANNELS_CONGESTED = 50;
	}
}
