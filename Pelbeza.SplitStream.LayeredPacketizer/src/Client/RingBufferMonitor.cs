/*
 * Tracks how the stripes of each ring buffer item arrived and publishes the counts as statistics.
 * OnBufferFull drives everything. It first calls RefreshValues, which at most once per
 * Parameters.minPacketFrequency seconds turns the window totals into per-item averages and clears
 * them. It then sorts each stripe of the packet into the window and cumulative counters and folds
 * its stripe latencies into running means and peaks. When the static statistics log is set before
 * the first monitor is built, RecordStripesInfo is subscribed once and publishes how much the
 * cumulative counters grew since its previous call. The 16-slot arrays assume at most 16 stripes.
 */
using System;
using System.Collections.Generic;
using log4net;
using Pelbeza.SplitStream.LayeredPacketizer.Common;
using WindowsMediaLib;
using DirectShowLib;
using System.Threading;
using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.SplitStream.LayeredPacketizer.Client
{
    public class RingBufferMonitor : IPlayedRingoObserver
    {
        // for static stats
        static IStatisticsLog statsLog = null;
        /// <summary>
        /// Shared by all instances: only the first monitor built while statsLog is set subscribes,
        /// and the delegate stays bound to that instance's counters.
        /// </summary>
        static bool isSubscribed = false;

        /// <summary>
        /// Refilled for every packet with one state code per stripe: a VMCodec constant or a value
        /// above VM_DROPPED.
        /// </summary>
        int[] pktIndex; // packets positions array
        
        int stripesCount; // # stripes being used
        
        /// <summary>
        /// Window totals since the last effective RefreshValues; cleared there after being
        /// averaged.
        /// </summary>
        int totalInterDelay;
        int totalReceived;
        int totalRecovered;
        int totalLost;
        int totalDropped;

        int averageInterDelay;
        float averageReceived;
        float averageRecovered;
        float averageLost;
        float averageDropped;
        
        /// <summary>
        /// Items counted in the current window and the divisor for the averages. lastRefreshTime
        /// starts at DateTime.MinValue, so the first refresh always passes the time check.
        /// </summary>
        int nRingos;
        DateTime lastRefreshTime;

        // Total stripes stats
        long totalStripesReceived = 0;
        long totalStripesRecovered = 0;
        long totalStripesLost = 0;
        long totalStripesDropped = 0;

        // Statistics 
        long[] totalLatencies = new long[16];
        /// <summary>
        /// Number of UpdateLatencies calls, the divisor for every stripe's running mean.
        /// </summary>
        long latencySamples = 0;
        double[] averageLatencies = new double[16];
        int[] maxLatencies = new int[16];
        int[] currentLatencies = new int[16];
        int[] listStripesLost = new int[16];
        int[] listStripesDropped = new int[16];
        /// <summary>
        /// Length of the current run of lost or dropped states per stripe; a VM_NEW on that stripe
        /// publishes and clears it. Only VM_DROPPED itself extends the dropped run, not the codes
        /// above it.
        /// </summary>
        int[] listConsecutiveLostCounter = new int[16];
        int[] listConsecutiveDroppedCounter = new int[16];
        /// <summary>
        /// Cumulative totals as of the previous RecordStripesInfo call, so each call reports only
        /// the growth since then.
        /// </summary>
        long prevTotalStripesReceived = 0;
        long prevTotalStripesRecovered = 0;
        long prevTotalStripesLost = 0;
        long prevTotalStripesDropped = 0;

        public RingBufferMonitor(int stripesCount)
        {
            this.stripesCount = stripesCount;
            pktIndex = new int[stripesCount];

            // Logging

            if ( null != statsLog && !isSubscribed )
            {
                // RecordStripesInfo publishes the dropped, recovered and lost deltas itself and
                // returns the received delta, matching the name given here.
                statsLog.Subscribe(new StatsGetDataDelegate(RecordStripesInfo),
                    "stripe/-1/received", 10, 10);

                isSubscribed = true;                
            }
        }

        /// <summary>
        /// Must be assigned before a monitor is constructed; setting it later leaves
        /// RecordStripesInfo unsubscribed, though the consecutive-run values are still published.
        /// </summary>
        public static IStatisticsLog StripesStats {
            get { return statsLog; }
            set { statsLog = value; }
        }

        public void RefreshValues()
        {
            // Calls closer together than the window length change nothing, so the averages stay
            // those of the last completed window.
            if (DateTime.Now - lastRefreshTime < TimeSpan.FromSeconds(Parameters.minPacketFrequency))
                return;

            // No item arrived in the window: zero every average instead of dividing by zero.
            if (nRingos == 0)
            {
                averageInterDelay = 0;
                averageReceived = 0;
                averageRecovered = 0;
                averageLost = 0;
                averageDropped = 0;
            }
            else
            {
                // Example: 1234 ms over 10 items gives 123 by integer division; 25 lost stripes
                // over 50 items give AverageLost 0.5.
                averageInterDelay = totalInterDelay / nRingos;
                averageReceived = (float) totalReceived / (float) nRingos;
                averageRecovered = (float) totalRecovered / (float) nRingos;
                averageLost = (float) totalLost / (float) nRingos;
                averageDropped = (float) totalDropped / (float) nRingos;
            }

            totalInterDelay = 0;
            totalReceived = 0;
            totalRecovered = 0;
            totalLost = 0;
            totalDropped = 0;
            nRingos = 0;
            lastRefreshTime = DateTime.Now;
        }

        public int AverageInterStripesDelay
        {
            get { return averageInterDelay; }
        }

        public float AverageReceived
        {
            get { return averageReceived; }
        }

        public float AverageRecovered
        {
            get { return averageRecovered; }
        }

        public float AverageLost
        {
            get { return averageLost; }
        }

        public float AverageDropped
        {
            get { return averageDropped; }
        }

        public void OnBufferFull(RingoItem front)
        {
            // Refreshing first closes the previous window before this packet is counted, so the
            // packet is the first one of the new window.
            RefreshValues();
            
            // A null item returns early; an item of another RingoItem type makes the cast throw
            // InvalidCastException.
            PacketBuffer Packet = (PacketBuffer)front;
            if (Packet == null)
                return;

            UpdateStripeCounts(Packet);
            UpdateLatencies(Packet);
        }
        public long TotalStripesReceived { get { return totalStripesReceived; } }
        public long TotalStripesRecovered { get { return totalStripesRecovered; } }
        public long TotalStripesLost { get { return totalStripesLost; } }
        public long TotalStripesDropped { get { return totalStripesDropped; } }

        void UpdateStripeCounts(PacketBuffer Packet)
        {
            Packet.GetMissingStripesAsByteArray(pktIndex);
            nRingos++;

            for (int i = 0; i < stripesCount; i++)
            {
                switch (pktIndex[i])
                {
                    case VMCodec.VM_MISSING:
                        totalLost++;
                        totalStripesLost++;
                        Interlocked.Increment(ref listStripesLost[i]); // stats
                        listConsecutiveLostCounter[i]++;
                        break;

                    case VMCodec.VM_DROPPED:
                        totalDropped++;
                        totalStripesDropped++;
                        Interlocked.Increment(ref listStripesDropped[i]); // stats
                        listConsecutiveDroppedCounter[i]++;
                        break;

                    // A newly received stripe ends that stripe's lost and dropped runs, and each
                    // non-empty run is published with its length. For example, three VM_MISSING in
                    // a row followed by VM_NEW publishes consLost 3.
                    case VMCodec.VM_NEW:
                        totalReceived++;
                        totalStripesReceived++;

                        int consLost = listConsecutiveLostCounter[i];
                        listConsecutiveLostCounter[i] = 0;
                        if (consLost > 0 && statsLog != null)
                        {
                            statsLog.Publish("stripe/" + i + "/consLost", consLost); // stats
                        }

                        int consDropped = listConsecutiveDroppedCounter[i];
                        listConsecutiveDroppedCounter[i] = 0;
                        if (consDropped > 0 && statsLog != null)
                        {
                            statsLog.Publish("stripe/" + i + "/consDropped", consDropped); // stats
                        }
                        break;

                    case VMCodec.VM_GENERATED:
                        totalRecovered++;
                        totalStripesRecovered++;
                        break;

                    // Codes above VM_DROPPED count as dropped, and exactly VM_DROPPED + 1 also
                    // counts as recovered. So 4 adds one dropped and one recovered, 5 adds only
                    // one dropped, and negative codes are ignored.
                    default:
                        if (pktIndex[i] > VMCodec.VM_DROPPED)
                        {
                            int diff = pktIndex[i] - VMCodec.VM_DROPPED;
                            totalDropped++;
                            totalStripesDropped++;
                            Interlocked.Increment(ref listStripesDropped[i]); // stats

                            if (1 == diff)
                            {
                                totalRecovered++;
                                totalStripesRecovered++;
                            }
                        }
                        break;
                }
            }

            // Added once per packet, truncated to whole milliseconds, and averaged per item in
            // RefreshValues.
            totalInterDelay += (int)Packet.InterStripesDelay.TotalMilliseconds;
        }

        // Latencies stuff

        public double[] AverageStripeLatencies
        {
            // The latency properties return the live arrays, not copies, so later updates show
            // through to callers.
            get { return averageLatencies; }
        }

        public int[] PeakStripeLatencies
        {
            get { return maxLatencies; }
        }

        public int[] CurrentStripeLatencies
        {
            get { return currentLatencies; }
        }

        /// <summary>
        /// Keeps a running per-stripe mean and peak since construction. Example: latencies 20 then
        /// 40 on a stripe give a total of 60 over two samples, a mean of 30 and a peak of 40.
        /// CopyTo throws if the packet returns more than 16 latencies.
        /// </summary>
        void UpdateLatencies(PacketBuffer Packet)
        {
            Packet.GetStripeLatencies().CopyTo(currentLatencies, 0);
            latencySamples++;

            for (int i = 0; i < stripesCount; i++)
            {
                totalLatencies[i] += currentLatencies[i];
                averageLatencies[i] = (double) totalLatencies[i] / (double) latencySamples;
                if (currentLatencies[i] > maxLatencies[i])
                {
                    maxLatencies[i] = currentLatencies[i];
                }
            }
        }

        // Logging functions
        private object RecordStripesInfo(string valueName)
        {
            // dropped
            long curTotal = totalStripesDropped;
            // Each counter's growth since the previous call is published only when positive; the
            // cast to int assumes the growth between calls fits in an int.
            int droppedDelta = (int)(curTotal - prevTotalStripesDropped);
            prevTotalStripesDropped = curTotal;

            if ( 0 < droppedDelta)
            {
                statsLog.Publish("stripe/-1/dropped", droppedDelta);
            }

            // recovered
            curTotal = totalStripesRecovered;
            int recoveredDelta = (int)(curTotal - prevTotalStripesRecovered);
            prevTotalStripesRecovered = curTotal;

            if (0 < recoveredDelta)
            {
                statsLog.Publish("stripe/-1/recovered", recoveredDelta );
            }

            // lost
            curTotal = totalStripesLost;
            int lostDelta = (int)( curTotal - prevTotalStripesLost);
            prevTotalStripesLost = curTotal;

            if (0 < lostDelta)
            {
                statsLog.Publish("stripe/-1/lost", lostDelta );
            }

            // received
            curTotal = totalStripesReceived;
            // The received delta is returned rather than published; with no growth the method
            // returns null and leaves the received snapshot as it is.
            int receivedDelta = (int)(curTotal - prevTotalStripesReceived);

            if (0 >= receivedDelta)
            {
                return null;
            }

            prevTotalStripesReceived = curTotal;

            return receivedDelta;
        }
    }
}
