/*
 * Tracks byte traffic for one channel split into stripes. It keeps window and lifetime counts of
 * bytes received and forwarded, and per-stripe counts held in SplitStreamStripeMonitor instances.
 * It also recomputes inbound and outbound bitrates from the bytes gathered since the last
 * calculation. A stripe is counted on its own only after AddStripe has registered it; Reset starts
 * a new window and leaves the lifetime totals alone.
 */
using System;
using System.Collections;
using System.Reflection;
using log4net;
using Pelbeza.SplitStream.ChannelCodec;
using AnnealingStream;

namespace Pelbeza.SplitStream.Provider
{
    public sealed class SplitStreamChannelMonitor
    {
        public int numStripes;
        public string channelName;
        public int bitrateOut;
        public Hashtable stripes = new Hashtable();
        public int bytesReceived = 0;
        public int bytesForwarded = 0;
        public int totalBytesReceived = 0;
        public int totalBytesForwarded = 0;
        public int bitrateIn = 0;

        /// <summary>
        /// Bytes gathered since the last bitrate calculation in each direction; each is cleared
        /// whenever that direction's rate is recomputed.
        /// </summary>
        private int cacheBytesIn = 0;
        private int cacheBytesOut = 0;
        private DateTime lastCalculatedIn = System.DateTime.Now;
        private DateTime lastCalculatedOut = System.DateTime.Now;

        public SplitStreamChannelMonitor(string channelName, int numStripes)
        {
            this.channelName = channelName;
            this.numStripes = numStripes;
        }

        public void AddStripe(TopicId stripe, Topic topic)
        {
            // A stripe that is already present keeps its existing monitor and its counts.
            if (!stripes.Contains(stripe))
            {
                stripes.Add(stripe, new SplitStreamStripeMonitor(stripe));                
            }
        }

        public void Received(TopicId topic, int bytes)
        {
            // A counter only grows when its headroom is strictly larger than bytes, so a sum that
            // would reach or pass int.MaxValue is skipped and the counter stays as it was. For
            // example, at int.MaxValue - 10, adding 10 is dropped.
            if ((int.MaxValue - bytesReceived) > bytes)
                bytesReceived += bytes;

            if ((int.MaxValue - totalBytesReceived) > bytes)
                totalBytesReceived += bytes;
                
            if ((int.MaxValue - cacheBytesIn) > bytes)
                cacheBytesIn += bytes;
            
            
            if (stripes.ContainsKey(topic))
                ((SplitStreamStripeMonitor)stripes[topic]).Received(bytes);

            TimeSpan interval = DateTime.Now - lastCalculatedIn;

            // The rate is recomputed only on a call made more than one second after the last
            // calculation; between such calls it keeps its previous value.
            if (interval.Ticks > TimeSpan.TicksPerSecond)
            {
                try
                {                    
                    // Gives kilobits per second over whole elapsed seconds. For example, 250000
                    // bytes over 2.5 s is 2000000 bits, or 2000 kbit; the 2.5 s truncates to 2, so
                    // the rate is 1000.
                    bitrateIn = (int) ((cacheBytesIn * 8) / 1000 / (interval.Ticks / TimeSpan.TicksPerSecond));
                    
                }
                catch (Exception e)
                {
                    log.Error(e);
                    bitrateIn = 0;
                }

                cacheBytesIn = 0;
                lastCalculatedIn = System.DateTime.Now;
            }
        }

        public void Forwarded(TopicId topic, int bytes)
        {
            if ((int.MaxValue - bytesForwarded) > bytes)
                bytesForwarded += bytes;

            if ((int.MaxValue - totalBytesForwarded) > bytes)
                totalBytesForwarded += bytes;

            if ((int.MaxValue - cacheBytesOut) > bytes)
                cacheBytesOut += bytes;
            
            // Traffic on a stripe never passed to AddStripe still counts toward the channel totals
            // but gets no per-stripe count.
            if (stripes.ContainsKey(topic))
                ((SplitStreamStripeMonitor)stripes[topic]).Forwarded(bytes);

            TimeSpan interval = DateTime.Now - lastCalculatedOut;

            if (interval.Ticks > TimeSpan.TicksPerSecond)
            {
                try
                {
                    bitrateOut = (int)((cacheBytesOut * 8) / 1000 / (interval.Ticks / TimeSpan.TicksPerSecond));

                }
                catch (Exception e)
                {
                    log.Error(e);
                    bitrateOut = 0;
                }

                cacheBytesOut = 0;
                lastCalculatedOut = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Clears only the window counts here and in every stripe; lifetime totals, bitrates and
        /// the bitrate caches carry on.
        /// </summary>
        public void Reset()
        {
            foreach (SplitStreamStripeMonitor monitor in stripes.Values)
                monitor.Reset();

            bytesReceived = 0;
            bytesForwarded = 0;
        }
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);          
    }//end sealed class SplitStreamChannelMonitor
}//end namespace Pelbeza.SplitStream.Provider
