/*
 * Gathers per-stripe reception statistics from packets evicted by the played buffer. Each eviction
 * first lets RefreshValues turn the windowed totals into per-packet averages. It then classifies
 * every stripe state, updating windowed counters, cumulative counters and per-stripe run lengths,
 * and finally folds stripe latencies into running means and peaks. A static statistics log shared
 * by all instances gets run lengths pushed to it, and pulls cumulative deltas through
 * RecordStripesInfo. Per-stripe arrays have 16 slots, so stripesCount must not exceed 16.
 */
using System;
using log4net;
using Pelbeza.StatisticsInterfaces;
using System.Threading;

namespace Pelbeza.SplitStream.ChannelCodec
{
	public class RingBufferMonitor : IPlayedRingoObserver
	{
		/// <summary>
		/// Reused scratch array that receives one state code per stripe for the packet being
		/// counted.
		/// </summary>
		private int[] pktIndex;
		private int stripesCount;
		/// <summary>
		/// Windowed sums, cleared by RefreshValues each time its window elapses; nRingos counts the
		/// packets added in the window.
		/// </summary>
		private int totalInterDelay;
		private int totalReceived;
		private int totalRecovered;
		private int totalLost;
		private int totalDropped;

		private int averageInterDelay;
		private float averageReceived;
		private float averageRecovered;
		private float averageLost;
		private float averageDropped;

		private int nRingos;
		private DateTime lastRefreshTime;

		/// <summary>
		/// Cumulative counters that are never reset; RecordStripesInfo publishes their growth since
		/// its previous call.
		/// </summary>
		private long totalStripesReceived = 0;
		private long totalStripesRecovered = 0;
		private long totalStripesLost = 0;
		private long totalStripesDropped = 0;
		private long[] totalLatencies = new long[16];
		private long latencySamples = 0;
		private double[] averageLatencies = new double[16];
		private int[] maxLatencies = new int[16];
		private int[] currentLatencies = new int[16];
		private int[] listStripesLost = new int[16];
		private int[] listStripesDropped = new int[16];

		/// <summary>
		/// Length of the current run of lost or dropped states per stripe, published and cleared
		/// when that stripe next arrives new.
		/// </summary>
		private int[] listConsecutiveLostCounter = new int[16];
		private int[] listConsecutiveDroppedCounter = new int[16];

		private long prevTotalStripesReceived = 0;
		private long prevTotalStripesRecovered = 0;
		private long prevTotalStripesLost = 0;
		private long prevTotalStripesDropped = 0;

		public RingBufferMonitor (int stripesCount)
		{
			this.stripesCount = stripesCount;
			pktIndex = new int[stripesCount];
			// isSubscribed is static, so only the first monitor created after StripesStats is set
			// subscribes; monitors created by later flushes do not subscribe again.
			if (statsLog != null && !isSubscribed) {
				statsLog.Subscribe (new StatsGetDataDelegate (RecordStripesInfo), "stripe/-1/received", 10, 10);
				isSubscribed = true;
			}
			
		}

		public static IStatisticsLog StripesStats {
			get{ return statsLog;}
			set{ statsLog = value;}
		}

		public void RefreshValues ()
		{
			//wait until the user set "minPacketFrequency" to refresh the values
			if (DateTime.Now - lastRefreshTime < TimeSpan.FromSeconds (Parameters.minPacketFrequency))
				return;
			if (nRingos == 0) {
				averageInterDelay = 0;
				averageReceived = 0;
				averageRecovered = 0;
				averageLost = 0;
				averageDropped = 0;
				
			} else {
				// Integer division of milliseconds: a 25 ms total over 4 packets gives 6.
				averageInterDelay = totalInterDelay / nRingos;
				averageReceived = (float)totalReceived / nRingos;
				averageRecovered = (float)totalRecovered / nRingos;
				averageLost = (float)totalLost / nRingos;
				averageDropped = (float)totalDropped / nRingos;
			}
			totalInterDelay = 0;
			totalReceived = 0;
			totalRecovered = 0;
			totalLost = 0;
			totalDropped = 0;
			nRingos = 0;
			lastRefreshTime = DateTime.Now;
		}

		public int AverageInterStripesDelay {
			get{ return averageInterDelay;	}
		}

		public float AverageReceived {
			get{ return averageReceived;}
		}

		public float AverageRecovered {
			get{ return averageRecovered;}
		}

		public float AverageLost {
			get{ return averageLost;}
		}

		public float AverageDropped {
			get{ return averageDropped;}
		}

		/// <summary>
		/// RefreshValues runs before this packet is counted, so a packet arriving just after the
		/// window closes starts the next window.
		/// </summary>
		public void OnBufferFull (RingoItem front)
		{
			RefreshValues ();
			PacketBuffer packet = (PacketBuffer)front;
			if (packet == null)
				return;
			UpdateStripeCounts (packet);
			UpdateLatencies (packet);
		}

		public long TotalStripesReceived {
			get{ return totalStripesReceived;}
		}

		public long TotalStripesRecovered {
			get{ return totalStripesRecovered;}
		}

		public long TotalStripesLost {
			get{ return totalStripesLost;}
		}

		public long TotalStripesDropped {
			get{ return totalStripesDropped;}
		}

		private void UpdateStripeCounts (PacketBuffer Packet)
		{
			// Codes follow the VMCodec constants: 0 missing, 1 generated, 2 new, 3 dropped; values
			// above 3 are handled in the default branch.
			Packet.GetMissingStripesAsByteArray (pktIndex);
			nRingos ++;
			for (int i = 0; i < stripesCount; i ++) {
				//missed packet
				switch (pktIndex [i]) {
				case VMCodec.VM_MISSING:
					totalLost ++;
					totalStripesLost ++;
					Interlocked.Increment (ref listStripesLost [i]);
					listConsecutiveLostCounter [i] ++;
					break;
				case VMCodec.VM_DROPPED:
					totalDropped ++;
					totalStripesDropped ++;
					Interlocked.Increment (ref listStripesDropped [i]);
					listConsecutiveDroppedCounter [i] ++;
					break;
				case VMCodec.VM_NEW:
					totalReceived ++;
					totalStripesReceived ++;
					// Example: a stripe missing for three packets and then new publishes consLost
					// 3 for that stripe and restarts its run at zero.
					int consLostPublish = listConsecutiveLostCounter [i];
					listConsecutiveLostCounter [i] = 0;
					
					if (consLostPublish > 0 && statsLog != null) {
						statsLog.Publish ("stripe/" + i.ToString () + "/consLost", consLostPublish);						
					}
                    
                    int consDroppedPublish = listConsecutiveDroppedCounter [i];
                    listConsecutiveDroppedCounter [i] = 0;

                    if (consDroppedPublish > 0 && statsLog != null) {
						statsLog.Publish ("stripe/" + i.ToString () + "/consDropped", consDroppedPublish);						
					}

					break;
				case VMCodec.VM_GENERATED:
					totalRecovered ++;
					totalStripesRecovered ++;
					break;

				default:
					// A code above VM_DROPPED counts as dropped, and the excess over VM_DROPPED is
					// compared with VM_GENERATED: code 4 gives excess 1, so that stripe also
					// counts as recovered.
					if (pktIndex [i] > VMCodec.VM_DROPPED) {
						int index = pktIndex [i] - VMCodec.VM_DROPPED;
						totalDropped ++;
						totalStripesDropped ++;
						Interlocked.Increment (ref listStripesDropped [i]);
						// Uncorrectly count the recovered packets as dropped
						// A bit hacky but works: I know the packet number wrt the
						// interstripe delay, so I check here...
						if (VMCodec.VM_GENERATED == index) {
							totalRecovered ++;
							totalStripesRecovered ++;
						}
					}
					break;
				}
			}
			// Accumulated once per packet rather than per stripe, which matches the nRingos
			// divisor.
			totalInterDelay += (int)Packet.InterStripesDelay.TotalMilliseconds;
		}

		public double[] AverageStripeLatencies {
			get{ return averageLatencies;}
		}

		public int[] PeakStripeLatencies {
			get{ return maxLatencies;}
		}

		public int[] CurrentStripeLatencies {
			get{ return currentLatencies;}
		}

		private void UpdateLatencies (PacketBuffer Packet)
		{
			// CopyTo throws if the packet reports more than 16 latencies.
			Packet.GetStripeLatencies ().CopyTo (currentLatencies, 0);
			latencySamples ++;
			for (int i = 0; i < stripesCount; i++) {
				totalLatencies [i] += currentLatencies [i];
				// Running mean over every sample since this monitor was created: latencies 10, 20
				// and 30 average to 20.
				averageLatencies [i] = totalLatencies [i] / (double)latencySamples;
				if (currentLatencies [i] > maxLatencies [i]) {
					maxLatencies [i] = currentLatencies [i];
				}
			}	
		}

		/// <summary>
		/// Shared by every instance and assigned through StripesStats; it must be set before a
		/// monitor is built for the subscription to happen.
		/// </summary>
		private static IStatisticsLog statsLog = null;
		private static bool isSubscribed = false;
        
		/// <summary>
		/// Publishes the growth in dropped, recovered and lost counts since the last call, each
		/// only when positive. The received growth is the returned value, for example 120 minus a
		/// previous 100 gives 20.
		/// </summary>
		private object RecordStripesInfo (string valueName)
		{
			long totDropped = totalStripesDropped;
			int droppedCount = (int)(totDropped - prevTotalStripesDropped);
			prevTotalStripesDropped = totDropped;
			if (droppedCount > 0) {
				statsLog.Publish ("stripe/-1/dropped", droppedCount);
			}
			long totrecovered = totalStripesRecovered;
			int recoveredCount = (int)(totrecovered - prevTotalStripesRecovered);
			prevTotalStripesRecovered = totrecovered;
			
			if (recoveredCount > 0) {
				statsLog.Publish ("stripe/-1/recovered", recoveredCount);
			}
			long totlost = totalStripesLost;
			int lostCount = (int)(totlost - prevTotalStripesLost);
			prevTotalStripesLost = totlost;
			
			if (lostCount > 0) {
				statsLog.Publish ("stripe/-1/lost", lostCount);
			}
            
			long receivedtot = totalStripesReceived;
			int receivedCount = (int)(receivedtot - prevTotalStripesReceived);
			
			// The previous received total moves forward only when the count grew, so a null result
			// leaves the baseline unchanged.
			if (receivedCount <= 0) {
				//there is no change wrt previous one
				return null;
			} else {
				prevTotalStripesReceived = receivedtot;
				return receivedCount;
			}
		}
	}

}
