/*
 * Holds mutable static settings for the split-stream provider, which other classes read directly.
 */
using System.Runtime.CompilerServices;

using AnnealingStream;

namespace Pelbeza.SplitStream.Provider
{
	public class Parameters
	{
		public static int numberofanycast = 3;

		/// <summary>
		/// The stripe count is a power of two, 2 raised to Consts.b.
		/// </summary>
		public static int defaultNumberOfStripes = 1<<Consts.b;
		public static int outbound = 16;

		public static int forwardedPacketsCacheSize = 200;

		/* Intervals for coll/pub statistics */
		public static int SPLITSTREAM_STATISTICS_INTERVAL = 10000;
		public static int APP_CHANGE_CONTROLLER_INTERVAL = 30000;

		public Parameters()
		{
		}
	}
}
