/*
 * Holds static settings shared by the whole process; assigning one changes it for every codec
 * instance at once.
 */
namespace Pelbeza.SplitStream.ChannelCodec
{
	public class Parameters
	{
		public Parameters ()
		{
		}

		public static int packetSize = 1300;
		public static bool vmCodecEnabled = true;
		public static int defaultPriority = 11;
		public static int IFramePriority = 1;
		public static int PFramePriority = 2;
		public static int BFramePriority = 3;
		/// <summary>
		/// Read as seconds by the statistics refresh window and by the idle reset of available
		/// stripes.
		/// </summary>
		public static int minPacketFrequency = 5;
		public static bool generateMissingPackets = true;
		public static int ringBufferSize = 10;
		public static int collectorOffset = 2;
		public static int FlushWhenDroppedPacketsCount = 100;
	}
}
