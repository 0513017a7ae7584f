using System;

namespace Pelbeza.Sys.Net
{
	/// <summary>
	/// The program's shared clock. Stand-in: no time server can be had here, so the clock answers
	/// this machine's own time.
	/// </summary>
	public sealed class NTPClockSingleton
	{
		private static readonly NTPClockSingleton instance = new NTPClockSingleton();

		private NTPClock clock = new NTPClock();

		private NTPClockSingleton()
		{
		}

		public static NTPClockSingleton Instance
		{
			get
			{
				return instance;
			}
		}

		public NTPClock Clock
		{
			get
			{
				return clock;
			}
		}
	}

	/// <summary>
	/// Current time as UTC and as local time.
	/// </summary>
	public class NTPClock
	{
		public DateTime UTC
		{
			get
			{
				return DateTime.UtcNow;
			}
		}

		public DateTime Now
		{
			get
			{
				return DateTime.Now;
			}
		}
	}
}
