/*
 * Reassembles channel packets from stripe fragments arriving through StripePacketReceived. Each
 * fragment is inserted into a Ringo by timestamp. A late fragment is marked dropped on the
 * matching played packet, and a long run of late fragments forces a Flush. When a fragment
 * completes a packet, the packet at the collector may be recovered, re-encoded so its rebuilt
 * stripes can be forwarded, marked consumed and reported through OnPacketCompleted. The Ringo's
 * OnBufferFull callback takes a packet out, reports it through OnPacketReady and pushes it to the
 * played buffer, which feeds the monitor.
 */
using System;
using Pelbeza.SplitStream.Interfaces;
using log4net;
using System.Collections;
using Pelbeza.StatisticsInterfaces;
using System.Reflection;

namespace Pelbeza.SplitStream.ChannelCodec
{
	public class SplitStreamAssembler : IRingoObserver, ISplitStreamSink
	{
		public bool InUse;

		public event EventHandler StripesUpdated;

		public static IStatisticsLog ChannelStats {
			get{ return channelStats;}
			set{ channelStats = value;}
		}

		/// <summary>
		/// Set by the first completed or ready packet so the "tune" event is published once; Flush
		/// clears it, so it is published again after each flush.
		/// </summary>
		bool firstPacketCompleted = false;
		long lastPacketTimeStamp = 0;

		private ArrayList observers = new ArrayList ();
		private ArrayList streamobservers = new ArrayList ();

		private int bufferSize;
		private int packetsCompleted = 0;
		private int stripesCount;

		private int[] availableStripes = null;
		private int collectorOffset;
		/// <summary>
		/// Counts consecutive late fragments and returns to zero on any fragment the buffer
		/// accepts.
		/// </summary>
		private long consegDroppedPackets = 0;

		private DateTime lastPacketArrived = new DateTime ();

		private Ringo buffer;
		/// <summary>
		/// Timestamp expected for the next ready packet, used to log gaps in OnBufferFull.
		/// </summary>
		long pktc = 0;
		private PlayedRingo playedBuffer;
		private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);
		private static IStatisticsLog channelStats = null;
		private RingBufferMonitor monitor;

		ISplitStreamProvider splitStreamForwarder;

		public SplitStreamAssembler (int bufferSize, int stripesCount, int collectorOffset)
		{
			this.stripesCount = stripesCount;
			this.bufferSize = bufferSize;
			// Static, so the stripe count applies to every PacketBuffer in the process, including
			// those of other assemblers.
			PacketBuffer.StripesCount = stripesCount;
			this.collectorOffset = collectorOffset;
			availableStripes = new int[stripesCount];
			// Flush builds the ring buffer, monitor and played buffer, so the constructor relies
			// on it for a usable state.
			Flush ();
		}

		public ArrayList Observers {
			get{ return observers;}
		}

		public void ConnectSource (ISplitStreamProvider splitStreamProvider)
		{
			if (splitStreamProvider != null) {
				splitStreamProvider.AddSplitStreamSink (this);
				this.splitStreamForwarder = splitStreamProvider;
			}
		}

		public void Flush ()
		{
			this.buffer = new Ringo (bufferSize, typeof(PacketBuffer));
			this.buffer.CollectorOffset = collectorOffset;
			this.buffer.AddObserver (this);
			// A new monitor replaces the old one, so statistics restart and references taken
			// earlier from StripesMonitor stop updating.
			this.monitor = new RingBufferMonitor (stripesCount);
			this.playedBuffer = new PlayedRingo (bufferSize);
			this.playedBuffer.AddObserver (monitor);
			for (int i = 0; i < availableStripes.Length; i++)
				availableStripes [i] = 0;
			firstPacketCompleted = false;
		}

		public void AddPacketFragment (long timestamp, int priority, int stripeIndex, byte[] payload)
		{
			PacketBuffer buf = (PacketBuffer)buffer.InsertAt (timestamp);

			if (buf == null) {
				//late packet - drop
				RingoItem back = buffer.Peek ();
				log.Debug ("Packet ts=" + timestamp + " stripe=" + stripeIndex + " was too late. Dropped. Out of buffer delay=" + ((back != null ? back.tag - timestamp : -1).ToString ()));
				//Mark stats as dropped/lost
				buf = (PacketBuffer)playedBuffer.FindItemByTag (timestamp);
				if (buf != null) {
					buf.MarkDroppedPacket (stripeIndex);
				}

				// With the threshold at 100, the 102nd consecutive late fragment flushes, because
				// the check runs before the increment.
				if (consegDroppedPackets > Parameters.FlushWhenDroppedPacketsCount) {
					consegDroppedPackets = 0;
					this.Flush ();
					//import to notify GUI of the change
					foreach (IStreamObserver observer in streamobservers) {
						observer.OnStreamChange ();
					}

				} else {
					consegDroppedPackets++;
				}
			} else {
				consegDroppedPackets = 0;
				//We try our best to keep realtime working
				//If we've already encoded this packet, 
				//proceeding it will only cause inconsistence on the channel display
				//in the case of late packets as we've jumped back in time
				if (buf.Consumed) {
					log.Debug ("Packet already consumed. ts=" + timestamp + " sid=" + stripeIndex);
					return;
				}
				//The first fragment that arrives sets the priority of all the packet
				//Missing fragments are always with priority 0
				if (priority < 1)
					priority = Parameters.defaultPriority;
				if (buf.priority == 0)
					buf.priority = priority;
				else if (buf.priority != priority)
					throw new Exception ("Packet priority mismatch! Timeslot: " + timestamp + " current priority: " + buf.priority + " new packet priority: " + priority);
				//In ALL will probably be marked as consumed but
				//with priority 0 on stripes without payload
				if (buf.AddPacket (stripeIndex, payload, payload.Length)) {
					// Only a packet completed at or after the collector advances work; the packet
					// processed is the one at the collector, which may differ from the packet just
					// completed.
					if (buffer.collector.tag <= buf.tag) {
						buf = (PacketBuffer)buffer.collector;

						// The collector must not be at tail and its packet must not be consumed
						// yet; Recover must also succeed before anything is forwarded or reported.
						if (buffer.collector != buffer.tail && !buf.Consumed && buf.Recover ()) {

							//generate ALL packets
							if (Parameters.generateMissingPackets) {
								buf.Encode ();
								// Only stripes that IsRecovered reports, meaning those rebuilt
								// rather than received, are forwarded.
								for (int i = 0; i < stripesCount; i++) {
									if (buf.IsRecovered (i) && splitStreamForwarder != null) {
										//interested in this fragment
										splitStreamForwarder.Forward (i, buf.Timestamp, buf.Priority, buf.GetStripePacket (i));
									}

								}
							}

							//tell the player that we're ready with this packet.
							buf.Consumed = true;
							NotifyObservers (buf);
						}
					}
				}
			}
		}

		public int[] GetAvailableStripes ()
		{
			// After more than minPacketFrequency seconds without a ready packet the stripe map is
			// zeroed. The returned array is the live field, so callers see later updates.
			if (DateTime.Now - lastPacketArrived > TimeSpan.FromSeconds (Parameters.minPacketFrequency)) {
				for (int i = 0; i < availableStripes.Length; i++)
					availableStripes [i] = 0;
			}
			return availableStripes;
		}

		public RingBufferMonitor StripesMonitor {
			get{ return monitor;}
		}

		public void NotifyObservers (PacketBuffer packet)
		{
			packetsCompleted++;
			if (!firstPacketCompleted && channelStats != null) {
				channelStats.Publish ("tune", "firstStripePacketDecoded");
				log.Info ("tune - firstStripePacketDecoded");
				firstPacketCompleted = true;
			}
			foreach (ISplitStreamAssemblerSink o in observers)
				o.OnPacketCompleted (this, packet, true);
		}

		public PacketBuffer GetPacket (long timeNow)
		{
			return (PacketBuffer)buffer.Get ();
		}

		public void AddObserver (ISplitStreamAssemblerSink observer)
		{
			// Removing first keeps each observer listed once and moves a re-added observer to the
			// end of the notification order.
			observers.Remove (observer);
			observers.Add (observer);
		}

		public void AddStreamObserver (IStreamObserver observer)
		{
			streamobservers.Add (observer);
		}

		public void RemoveObserver (ISplitStreamAssemblerSink observer)
		{
			observers.Remove (observer);
		}

		public void RemoveStreamObserver (IStreamObserver observer)
		{
			streamobservers.Remove (observer);
		}

		public void OnChannelChanged (string newMediaProfile)
		{
			this.Flush ();
			foreach (ISplitStreamAssemblerSink observer in observers) {
				observer.OnChannelChanged (newMediaProfile);
			}
		}

		public void StripePacketReceived (int stripeId, int priority, long timestamp, byte[] payload)
		{
			AddPacketFragment (timestamp, priority, stripeId, payload);
		}

		public void OnBufferFull (Ringo buffer)
		{
			// The packet taken here is the one reported as ready and then kept in the played
			// buffer, where late fragments can still find it by tag.
			PacketBuffer buf = (PacketBuffer)buffer.Get ();
			buf.GetMissingStripesAsByteArray (availableStripes);
			lastPacketArrived = DateTime.Now;
			lastPacketTimeStamp = buf.Timestamp;

			if (buf.IsPayloadReady ()) {
				if (buf.IsCompleted ()) {
					string stripesRecovered = buf.GetRecoveredStripesAsString ();
					if (stripesRecovered != "") {
						log.Debug ("Completed, ts: " + buf.tag + ", packets recovered: " + stripesRecovered);
					}
				} else {
					log.Debug ("Completed, ts: " + buf.tag + ", FEC Stripes missing: " + buf.GetMissingStripesAsString ());
				}
			} else {
				log.Debug ("NOT completed, ts: " + buf.tag + ", Stripes missing(" + (PacketBuffer.StripesCount - buf.StripesDone)+ ") " + buf.GetMissingStripesAsString ());
			}
		
			// Consecutive ready packets are expected to differ by 1: with 41 expected and 43
			// arriving, a gap is logged at 41 and the next expected value becomes 44.
			if (pktc != buf.Timestamp) {
				log.Debug ("Channel Packet missing! " + pktc);
				pktc = buf.Timestamp;
			}
			pktc++;

			if (!firstPacketCompleted && channelStats != null) {
				channelStats.Publish ("tune", "firstStripePacketDecoded");
				log.Info ("tune - firstStripePacketDecoded");
				firstPacketCompleted = true;
			}
			foreach (ISplitStreamAssemblerSink observer in observers)
				observer.OnPacketReady (this, buf, true);

			// Pushing may evict the oldest played packet, which the monitor then counts.
			playedBuffer.PushBack (buf);

			if (StripesUpdated != null) {
				StripesUpdated (this, null);
			}

		}


		public void OnCollect (Ringo ringo)
		{
		}

	}

}
