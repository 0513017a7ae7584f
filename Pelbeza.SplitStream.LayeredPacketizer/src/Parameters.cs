/*
 * Process-wide settings held in public static fields, so a change made anywhere affects every
 * later reader.
 */
namespace Pelbeza.SplitStream.LayeredPacketizer
{
    public class Parameters
    {
        public Parameters() { }
        static public int packetSize = 1300;
        static public bool vmCodecEnabled = true;
        static public int defaultPriority = 13;
        static public int IFramePriority = 13;
        static public int AudioPriority = 13;
        static public int PFramePriority = 13;
        static public int BFramePriority = 13;
        /// <summary>
        /// Length of the RingBufferMonitor averaging window in seconds.
        /// </summary>
        static public int minPacketFrequency = 5; // Seconds
        /// <summary>
        /// Picture type codes: 1, 2 and 3 match the I, P and B values in WMReaderCallback's GOP
        /// logic, and 10 is the value it assigns to audio samples.
        /// </summary>
        static public int IFrameType = 1;
        static public int AudioType = 10;
        static public int PFrameType = 2;
        static public int BFrameType = 3;
        static public int LastNumberStripeReceived = 12;
        static public bool UseFECpp = false;
        static public bool PreventPixelation = false;
        static public bool generateMissingPackets = true;
        static public int ringBufferSize = 10;
        static public int collectorOffset = 3;
        static public int FlushWhenDroppedPacketsCount = 100;
    }
}
