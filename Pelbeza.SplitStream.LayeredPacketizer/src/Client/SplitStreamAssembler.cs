/*
 * Reassembles layered media packets that arrive as 16 stripes each, recovers each layer's payload,
 * and writes the resulting frames through a Windows Media ASF writer whose output bytes go to
 * registered observers. Stripes come in through StripePacketReceived and AddPacketFragment into
 * the collector ring buffer (buffer), keyed by timestamp. When that buffer reports full or
 * collects, OnBufferFull or PushLastPacket removes the oldest packet, updates stripe-loss
 * statistics and calls StripePacketReceived_NoJitter. That method splits the packet into four
 * layer buckets, decodes those with enough stripes and queues their frames in WriterBuffer, which
 * OnPacketReady drains into the writer. The writer calls back OnHeader and OnDataUnit, and the
 * writer must have been built by PrepareWriter, which StripePacketReceived does lazily whenever
 * NeedToPrepareWriter is 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using log4net;
using System.Reflection;
using System.Runtime.InteropServices;
using WindowsMediaLib;
using DirectShowLib;

using Pelbeza.SplitStream.LayeredPacketizer.Common;
using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.SplitStream.LayeredPacketizer.Client
{
    /// <summary>
    /// This class implements the interfaces ISplitStreamSink and ISplitStreamAssembler
    /// </summary>
    public class SplitStreamAssembler : ISplitStreamSink, ISplitStreamAssembler, IRingoObserver, IWMWriterSink, IWMStatusCallback
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the provider passed to ConnectSource; it is only assigned in this class.
        /// </summary>
        private ISplitStreamProvider splitStreamForwarder;

        public SampleBufferPool MyPoolBuffer;

        /// <summary>
        /// XML media profile text, set by OnChannelChanged and loaded by PrepareWriter, which
        /// substitutes a built-in profile when this is null or has no profile element.
        /// </summary>
        public string CurrentMediaProfile;
        /// <summary>
        /// Collector ring buffer of PacketBuffer items keyed by timestamp; Flush replaces it, and
        /// because this object is registered as its observer, OnBufferFull and OnCollect are driven
        /// by it.
        /// </summary>
        private Ringo buffer;
        /// <summary>
        /// Capacity from Parameters.ringBufferSize, used for both the collector buffer and the
        /// played buffer.
        /// </summary>
        private int bufferSize;
        /// <summary>
        /// Collector offset handed to the ring buffer; UpdateColletcorOffset raises or lowers it by
        /// one step at a time from the measured jitter.
        /// </summary>
        private int collectorOffset;
        private int stripesCount;
        /// <summary>
        /// Sum of the profile's streamconfig bitrate attributes plus 9000, in bits per second;
        /// UpdateColletcorOffset turns it into a packet rate.
        /// </summary>
        private int TotalStreamBitrate;
        /// <summary>
        /// Number of layers per layered packet; bucket index 0 to 3 also selects the I, A, P and B
        /// loss counters.
        /// </summary>
        private static int NbLayer = 4;
        private int currentPriority;
        /// <summary>
        /// Observes playedBuffer; its AverageInterStripesDelay is the jitter value used to size the
        /// collector.
        /// </summary>
        private RingBufferMonitor monitor;
        /// <summary>
        /// Packets already taken out of the collector; late fragments are looked up here by
        /// timestamp so they can be marked as dropped.
        /// </summary>
        private PlayedRingo playedBuffer;
        /// <summary>
        /// Wall-clock time of the last packet taken from the collector; GetAvailableStripes
        /// compares it with Parameters.minPacketFrequency.
        /// </summary>
        private DateTime lastPacketArrived;

        bool IsVideoClean = false;
        bool IsNotFreezing = true;
        /// <summary>
        /// Loss counters per layer, increased by the frame count of each discarded bucket and reset
        /// to zero whenever the matching Report method reads them.
        /// </summary>
        int NbIframeLost = 0;
        int NbAframeLost = 0;
        int NbPframeLost = 0;
        int NbBframeLost = 0;

        public int CurrentFrameNumber = 0;

        /// <summary>
        /// Buckets parsed from the most recent layered packet, merged into buckets at the start of
        /// StripePacketReceived_NoJitter.
        /// </summary>
        Bucket[] NewBuckets;


        public long FrameDone = 0;

        public int[] PacketStateBuffer = new int[200];
        public int[] PacketTypeBuffer = new int[200];

        /// <summary>
        /// Frames waiting to be written, sorted by frame timestamp; OnPacketReady always takes the
        /// smallest key first, and colliding timestamps are moved to the next free key below.
        /// </summary>
        SortedList WriterBuffer = new SortedList();



        public VideoPacket[] VideoStreamBuffer = new VideoPacket[200];

        

        /// <summary>
        /// Timestamp of the last frame that passed the write gate; a later frame with a smaller
        /// timestamp flushes the writer instead of being written.
        /// </summary>
        long prevFrameTimeStamp;

        public bool InUse;


        /// <summary>
        /// List of the ISplitStreamAssemblerSink objects that are registered to this object.
        /// </summary>
        public ArrayList Observers = new ArrayList();

        /// <summary>
        /// Per-layer buckets kept across packets; a kept bucket holds at FrameBuffer[0] the frame
        /// that was left unqueued at the end of the previous call.
        /// </summary>
        private Bucket[] buckets = new Bucket[NbLayer];

        /// <summary>
        /// Currently dropped packets count
        /// </summary>
        long consegDroppedPackets = 0;

        /// <summary>
        /// Array used by the buffer to know which buckets that are arrived. If an index 
        /// is true, the bucket that represents this stripe exists else the bucket is lost.
        /// </summary>
        int[] availableStripes = null;

        // Statistics on stripes loss
        double AverageStripeLoss = 0;
        /// <summary>
        /// Starts at 16, the largest possible loss, so the first packet's loss always replaces it;
        /// MaxStripeLoss starts at 0 for the same reason.
        /// </summary>
        int MinStripeLoss = 16;
        int MaxStripeLoss = 0;

        /// <summary>
        /// Countdown of collector callbacks before the collector offset may change again; it starts
        /// at 50 and is reset to 20 after growing or 100 after shrinking.
        /// </summary>
        int last_modification_ttl = 50;

        /// <summary>
        /// Tells when was the time in ms of the last packet arrived. 
        /// So we can predict when the next packet must arrive
        /// </summary>
        private long lastPacketTimeStamp = 0;

        /// <summary>
        /// VideoMonitoring object that provides statistics about codec
        /// </summary>
        private VideoMonitoring VideoMonitor = null;

        /// <summary>
        /// Writer to ASF file
        /// </summary>
        IWMWriter asfWriter = null;
        /// <summary>
        /// These COM interfaces are created in PrepareWriter and released in CloseWriter; advWriter
        /// is obtained by casting asfWriter.
        /// </summary>
        IWMWriterAdvanced advWriter = null;
        IWMProfileManager profileManager = null;
        IWMProfile profile = null;


        /// <summary>
        /// When 1, the next StripePacketReceived rebuilds the ASF writer; set by OnChannelChanged
        /// and when a frame timestamp goes backwards, cleared only at the end of a successful
        /// PrepareWriter.
        /// </summary>
        int NeedToPrepareWriter = 1;
        /// <summary>
        /// When 1, OnHeader forwards the next header it receives and then clears this;
        /// PrepareWriter sets it back to 1 for each new writer.
        /// </summary>
        int WriteHeader = 1;
        /// <summary>
        /// Copy of the last forwarded ASF header, replaced and the old one disposed on each
        /// forwarded header.
        /// </summary>
        WMBuffer headerBuffer;

        bool firstPacketCompleted = false;
        /// <summary>
        /// These statistics fields are static, so they are shared by all instances;
        /// isStatsSubscribed makes the loss subscriptions happen once across all of them.
        /// </summary>
        private static IStatisticsLog statsLog = null;        
        private static bool isStatsSubscribed = false;
        private static IStatisticsLog channelStats = null;

        public SplitStreamAssembler()
        {
            // Both the instance stripe count and the static PacketBuffer.stripesCount are fixed at
            // 16; the loss arithmetic and array sizes elsewhere in this class also assume 16.
            stripesCount = 16;
            bufferSize = Parameters.ringBufferSize; ;
            PacketBuffer.stripesCount = 16;
            collectorOffset = Parameters.collectorOffset;

            // availableStripes must exist before Flush runs, because Flush clears every entry of
            // it.
            availableStripes = new int[16];
            MyPoolBuffer = new SampleBufferPool();

            Flush();
        }

        #region ISplitStreamSink Members

        /// <summary>
        /// Connects the provided source to current SplitStreamAssembler object.
        /// </summary>
        public void ConnectSource(ISplitStreamProvider splitStreamProvider)
        {
            // A null provider is ignored; otherwise this object registers itself so the provider
            // can push stripes to it.
            if (splitStreamProvider != null)
            {
                splitStreamProvider.AddSplitStreamSink(this);

                splitStreamForwarder = splitStreamProvider;
            }
        }

        #endregion

        #region IRingoObserver Members

        /// <summary>
        /// Called when the collector buffer is full. In this method, we'll extract the oldest packet from the client's buffer which is currently being completed. 
        /// </summary>
        /// <param name="buffer">Ringbuffer the packet is removed from</param>
        public void OnBufferFull(Ringo buffer)
        {
            // Get removes the oldest packet from the collector; GetMissingStripesAsByteArray fills
            // availableStripes with one entry per stripe, where 0 means the stripe is missing, as
            // ReadLayeredChannelPacket reads it.
            PacketBuffer completePacket = (PacketBuffer)buffer.Get();
            completePacket.GetMissingStripesAsByteArray(availableStripes);

            lastPacketArrived = DateTime.Now;

            lastPacketTimeStamp = completePacket.Timestamp;

            // This part is used to compute the stripe loss statistics.
            AverageStripeLoss += Convert.ToDouble(16 - completePacket.stripesDone);
            if (MinStripeLoss > (16 - completePacket.stripesDone))
                MinStripeLoss = (16 - completePacket.stripesDone);
            if (MaxStripeLoss < (16 - completePacket.stripesDone))
                MaxStripeLoss = (16 - completePacket.stripesDone);

            // The running sum is divided by the packet's Timestamp, e.g. a sum of 30 at timestamp
            // 60 prints 0.5.
            double d_stat_loss = AverageStripeLoss / Convert.ToDouble(completePacket.Timestamp);
            System.Console.WriteLine("Packet " + completePacket.Timestamp + " received with " + (16 - completePacket.stripesDone) + " stripe(s) missing. Average/min/max : " + d_stat_loss.ToString("##.##") + "/" + MinStripeLoss + "/" + MaxStripeLoss);

            Parameters.LastNumberStripeReceived = completePacket.stripesDone;

            // Check if it is the first stripe packet decoded
            if ((firstPacketCompleted == false) && (channelStats != null))
            {
                // Published only for the first completed packet after each Flush, since Flush
                // resets firstPacketCompleted, and only when ChannelStats has been set.
                channelStats.Publish("tune", "firstStripePacketDecoded");
                log.Info("tune - firstStripePacketDecoded");
                firstPacketCompleted = true;
            }
            // Stripes are decoded before the packet moves to playedBuffer, where the monitor sees
            // it and where late fragments for its timestamp are later found.
            StripePacketReceived_NoJitter(completePacket.stripes, availableStripes, completePacket.stripesDone);

            playedBuffer.PushBack(completePacket);
        }

        /// <summary>
        /// Called when the collector releases a packet. The oldest packet is pushed out and the collector offset is adapted.
        /// </summary>
        public void OnCollect(Ringo ringo)
        {
            // The oldest packet is released first, then the collector size is adapted for the
            // following packets.
            PushLastPacket();
            UpdateColletcorOffset();
        }

        private void UpdateColletcorOffset()
        {
            bool ok = false;

            // A zero priority is replaced by the default so the rate division below never divides
            // by zero.
            if (currentPriority == 0)
            {
                currentPriority = Parameters.defaultPriority;
            }
            // on calcul le debit du flux en bytes par seconde.
            int nbPacketsPerSeconds = (TotalStreamBitrate * stripesCount / currentPriority) / 8;

            // attention on doit prendre en compte la taille des en-têtes...
            int packetPayloadSize = Parameters.packetSize;

            int currentJitter = monitor.AverageInterStripesDelay;

            // Continuing the example with a packet size of 1000, 65.125 packets per second gives
            // about 15.36 ms between packets, and an offset of 2 gives a collector span of about
            // 491 ms over 16 stripes.
            double packetPerSecond = ((double)nbPacketsPerSeconds / (double)packetPayloadSize);
            double msBetPackets = 1000d / packetPerSecond;
            double collectorSize = collectorOffset * stripesCount * msBetPackets;

            // The offset changes only after the countdown has run out and the monitor has measured
            // some jitter.
            if (last_modification_ttl <= 0 && currentJitter > 0)
            {
                // Grows when jitter exceeds three quarters of the collector span, e.g. above about
                // 368 ms in the example.
                if (currentJitter > collectorSize * 0.75)
                {
                    Debug.WriteLine("The jitter is " + currentJitter + " and Collector size in ms is " + collectorSize);

                    collectorOffset++;
                    buffer.CollectorOffset = collectorOffset;
                    last_modification_ttl = 20;
                    Debug.WriteLine("New collector is " + collectorOffset);

                }

                // Check if we reduce of a packet, the previous packet is not empty yet
                if (currentJitter < collectorSize * ((double)(collectorOffset - 1) / collectorOffset) * 0.75)
                {
                    Debug.WriteLine("The jitter is " + currentJitter + " and and Collector size in ms is " + collectorSize);
                    collectorOffset--;
                    buffer.CollectorOffset = collectorOffset;
                    // push the oldest packet out of the buffer
                    PushLastPacket();

                    last_modification_ttl = 100;
                    Debug.WriteLine("New Current collector is " + collectorOffset);
                }
            }


            // Decremented on every call, so after a change 20 or 100 further collect callbacks
            // pass before the next change.
            last_modification_ttl--;

        }

        public void PushLastPacket()
        {
                // Same processing as OnBufferFull: take the oldest packet, record the missing
                // stripes and loss statistics, decode it, then move it to playedBuffer.
                PacketBuffer completePacket = (PacketBuffer)buffer.Get();
                completePacket.GetMissingStripesAsByteArray(availableStripes);

                lastPacketArrived = DateTime.Now;

                lastPacketTimeStamp = completePacket.Timestamp;

                // This part is used to compute the stripe loss statistics.
                AverageStripeLoss += Convert.ToDouble(16 - completePacket.stripesDone);
                if (MinStripeLoss > (16 - completePacket.stripesDone))
                    MinStripeLoss = (16 - completePacket.stripesDone);
                if (MaxStripeLoss < (16 - completePacket.stripesDone))
                    MaxStripeLoss = (16 - completePacket.stripesDone);

                double d_stat_loss = AverageStripeLoss / Convert.ToDouble(completePacket.Timestamp);
                System.Console.WriteLine("Packet " + completePacket.Timestamp + " received with " + (16 - completePacket.stripesDone) + " stripe(s) missing. Average/min/max : " + d_stat_loss.ToString("##.##") + "/" + MinStripeLoss + "/" + MaxStripeLoss);

                Parameters.LastNumberStripeReceived = completePacket.stripesDone;

                // Check if it is the first stripe packet decoded
                if ((firstPacketCompleted == false) && (channelStats != null))
                {
                    channelStats.Publish("tune", "firstStripePacketDecoded");
                    log.Info("tune - firstStripePacketDecoded");
                    firstPacketCompleted = true;
                }
                StripePacketReceived_NoJitter(completePacket.stripes, availableStripes, completePacket.stripesDone);

                playedBuffer.PushBack(completePacket);
        }


        public void Flush()
        {
            // Creates a new collector, which drops every partial packet in the old one, and
            // registers this object so its callbacks keep arriving here.
            buffer = new Ringo(bufferSize, typeof(PacketBuffer));
            buffer.CollectorOffset = collectorOffset;
            buffer.AddObserver(this);

            // A new monitor is attached to the new played buffer so jitter is measured from this
            // point on; buckets, WriterBuffer and the writer are left as they are.
            monitor = new RingBufferMonitor(stripesCount);
            playedBuffer = new PlayedRingo(bufferSize);
            playedBuffer.AddObserver(monitor);

            for (int i = 0; i < availableStripes.Length; i++)
            {
                availableStripes[i] = 0;
            }

            // Clearing this makes the next completed packet publish the first-decoded event again.
            firstPacketCompleted = false;
        }

        #endregion

        #region ISplitStreamAssembler Members

        /// <summary>
        /// Adds a packet fragment from the Splitstream to the Ringbuffer.
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="stripeIndex"></param>
        /// <param name="payload"></param>
        public void AddPacketFragment(long timestamp, int stripeIndex, byte[] payload)
        {
            // A null result means the collector gave no slot for this timestamp, so the fragment
            // is matched against packets already played instead.
            PacketBuffer packetBuffer = (PacketBuffer) buffer.InsertAt(timestamp);
            if (packetBuffer == null)
            {
                RingoItem newestPacketBuffer = buffer.Peek();
                
                // Mark as dropped
                packetBuffer = (PacketBuffer) playedBuffer.FindItemByTag(timestamp);
                // A late fragment for a packet that was already played is recorded as dropped on
                // that packet.
                if (packetBuffer != null)
                {
                    packetBuffer.MarkDroppedPacket(stripeIndex);
                }

                // Each miss counts one consecutive drop, and any accepted fragment resets the
                // count; with a threshold of 10, the twelfth consecutive miss flushes and resets
                // the buffers.
                if (consegDroppedPackets > Parameters.FlushWhenDroppedPacketsCount)
                {
                    consegDroppedPackets = 0;
                    Flush();
                }
                else
                    consegDroppedPackets++;
            }
            else
            {
                consegDroppedPackets = 0;

                // A slot that was already consumed ignores the fragment, though it still resets
                // the drop count.
                if (packetBuffer.Consumed)
                {
                    Console.WriteLine("Packet already consumed. ts=" + timestamp + " sid=" + stripeIndex);
                }
                else
                {
                    if (!packetBuffer.AddPacket(stripeIndex, payload, payload.Length))
                    {
                    }
                }
            }
        }



        public void StripePacketReceived(byte[] Stripe, int TimeStamp, int StripeIndex)
        {

                // The writer is built lazily on the first stripe after construction or after a
                // channel change, with 0 as the maximum ASF packet size.
                if (NeedToPrepareWriter == 1)
                {

                    PrepareWriter(0);
                }


                AddPacketFragment(TimeStamp, StripeIndex, Stripe);


        }

        ///<summary>
        /// Returns the stripes monitor associated with this sink.
        /// </summary>
        public RingBufferMonitor StripesMonitor
        {
            get { return monitor; }
        }

        /// <summary>
        /// Gets an array of the available stripes   
        /// </summary>
        public int[] GetAvailableStripes()
        {

            // When no packet has left the collector for longer than Parameters.minPacketFrequency
            // seconds, every stripe is reported missing; the same array instance is returned, so
            // later packets overwrite what callers hold.
            if (System.DateTime.Now - lastPacketArrived > System.TimeSpan.FromSeconds(Parameters.minPacketFrequency))
            {
                for (int i = 0; i < availableStripes.Length; i++)
                {
                    availableStripes[i] = 0;
                }
            }
            return availableStripes;
        }



        // This version does not add jitter management
        public void StripePacketReceived_NoJitter(byte[] ReceivedLayeredPacket, int[] pktIndex, int Nb_stripe_received)
        {


            // pktIndex is the availableStripes array, with 0 marking each missing stripe.
            NewBuckets = ReadLayeredChannelPacket(ReceivedLayeredPacket, NbLayer, pktIndex);


            for (int i = 0; i < NbLayer; i++)
            {
                bool RecBits;

                if (NewBuckets[i] != null)
                {
                    // When both an old and a new bucket exist, the frame the old bucket kept at
                    // FrameBuffer[0] is moved into the new bucket before the old one is disposed,
                    // so it is carried forward instead of being lost.
                    if ((buckets[i] != null) && (NewBuckets[i].FrameBuffer.Length != 0))
                    {
                        NewBuckets[i].FrameBuffer[0] = buckets[i].FrameBuffer[0];
                        buckets[i].Dispose();
                        buckets[i] = NewBuckets[i];
                    }
                    else
                    {
                        if (buckets[i] != null)
                        {
                            buckets[i].Dispose();
                        }
                    
                        buckets[i] = NewBuckets[i];
                    }
                }
                else
                {
                    if (buckets[i] != null)
                    {
                        buckets[i].Dispose();
                    }
                    buckets[i] = null;
                }
            }



            for (int i = 0; i < NbLayer; i++)
            {
                if (buckets[i] != null)
                {

                    // A layer is decoded only when at least priority stripes arrived; e.g.
                    // priority 12 with 13 stripes received decodes, while 11 stripes discards the
                    // bucket.
                    if (buckets[i].priority <= Nb_stripe_received)
                    {
                        byte[] ToRecover = buckets[i].Payload;
                        // The codec gets a separate copy so nothing it does to the index array
                        // changes availableStripes.
                        int[] pktIndex_ToRecover = new int[16];
                        System.Array.Copy(pktIndex, pktIndex_ToRecover, 16);
                        // The block size per stripe is the payload length over 16; a return of 0
                        // means recovery failed, and the payload is then parsed without being
                        // trimmed.
                        if (VMCodec.vm_decode_single_block(buckets[i].vmcHandle, ToRecover, pktIndex_ToRecover, ToRecover.Length / 16) == 0)
                        {
                            System.Console.WriteLine("Packet recovery failed! ");

                        }
                        else
                        {
                            // Keeps the first priority/16 of the payload, e.g. 3200 bytes at
                            // priority 12 leaves 2400 bytes, and PayloadSize is updated to match.
                            byte[] PayloadDecoded = new byte[(int)(buckets[i].PayloadSize * (buckets[i].priority / 16d))];
                            System.Array.Copy(buckets[i].Payload, PayloadDecoded, PayloadDecoded.Length);

                            buckets[i].Payload = PayloadDecoded;

                           buckets[i].PayloadSize = (ushort)PayloadDecoded.Length;
                        }

                        buckets[i].ParsePayload();
                    }
                    else
                    /* this element hasn't been completely received. this buckets are discarded */
                    {

                        // A discarded bucket adds its frame count to the loss counter of its
                        // layer: 0 I, 1 A, 2 P, 3 B.
                        if (i == 0)
                        {
                            NbIframeLost += buckets[i].NbFramePacket;
                        }
                        if (i == 1)
                        {
                            NbAframeLost += buckets[i].NbFramePacket;
                        }
                        if (i == 2)
                        {
                            NbPframeLost += buckets[i].NbFramePacket;
                        }
                        if (i == 3)
                        {
                            NbBframeLost += buckets[i].NbFramePacket;
                        }


                        if (((i == 0) || (i == 2)) && (buckets[i].NbFramePacket > 0))
                        {
                            IsVideoClean = false;
                        }
                        buckets[i].Dispose();
                        buckets[i] = null;
                    }
                }
            }



            // Local value that shadows the FrameDone field; the field itself is not changed by
            // this method.
            long FrameDone = 0;


            for (int i = 0; i < NbLayer; i++)
            {
                if (buckets[i] != null)
                {

                    for (int id = 0; id < buckets[i].NbFramePacket; id++)
                    {
                        // Frames whose IsComplete is 0 are queued for writing; every other frame
                        // stays in the bucket marked LOST.
                        if (buckets[i].FrameBuffer[id].IsComplete == 0)
                        {
                            // PictureType is the layer index, which OnPacketReady compares against
                            // PictureClass values to choose stream and flags.
                            buckets[i].FrameBuffer[id].PictureType = i;
                            buckets[i].FrameBuffer[id].PacketState = (int)VideoRetirementPriorityOrder.WAITING;
                            // on a timestamp collision, the frame takes the next free timestamp below
                            if (WriterBuffer.ContainsKey(buckets[i].FrameBuffer[id].FrameTimeStamp))
                            {
                                int ek = 1;

                                while (WriterBuffer.ContainsKey(buckets[i].FrameBuffer[id].FrameTimeStamp - ek))
                                {
                                    ek++;
                                }
                                WriterBuffer.Add(buckets[i].FrameBuffer[id].FrameTimeStamp - ek, buckets[i].FrameBuffer[id]);
                            }
                            else
                                WriterBuffer.Add(buckets[i].FrameBuffer[id].FrameTimeStamp, buckets[i].FrameBuffer[id]);
                            if (FrameDone < buckets[i].FrameBuffer[id].FrameTimeStamp)
                                FrameDone = buckets[i].FrameBuffer[id].FrameTimeStamp;

                            // Clearing queued slots leaves only the unqueued frames for the next
                            // pass.
                            buckets[i].FrameBuffer[id] = null;
                        }
                        else
                        {
                            buckets[i].FrameBuffer[id].PacketState = (int)VideoRetirementPriorityOrder.LOST;
                        }
                    }




                }
            }








            for (int i = 0; i < NbLayer; i++)
            {
                if (buckets[i] != null)
                {
                    // Starts at 1 and goes down once per leftover frame: still 1 means nothing is
                    // left, 0 means exactly one, and below 0 means several.
                    int NbAvailableFrame = 1;
                    VideoPacket LastCorrectPacket = null;


                    for (int id = 0; id < buckets[i].NbFramePacket; id++)
                    {

                        if (buckets[i].FrameBuffer[id] != null)
                        {
                            NbAvailableFrame -= 1;
                            LastCorrectPacket = buckets[i].FrameBuffer[id];
                            buckets[i].FrameBuffer[id] = null;
                        }
                    }

                    // A bucket with no leftover frame is disposed and its layer slot cleared.
                    if (NbAvailableFrame == 1)
                    {
                        buckets[i].Dispose();
                        buckets[i] = null;
                    }
                    else
                    {
                        if (NbAvailableFrame < 0)
                        {
                            log.Warn("LayeredPacketizer : More than one packet is not complete in Bucket" + i + ", the oldest packet is discarded");
                            Console.WriteLine("Warning, More than one packet is not complete in Bucket" + i + ", the oldest packet is discarded");
                        }

                        // Only the last leftover frame is kept at slot 0 for the next packet;
                        // earlier leftovers are dropped, which the warning above reports.
                        buckets[i].FrameBuffer[0] = LastCorrectPacket;
                    }
                }
            }

            // Queued frames are written at once, in timestamp order.
            OnPacketReady();
        }

        /// <summary>
        /// Reads 16 stripes of Parameters.packetSize bytes each. Each received stripe holds, per
        /// layer, a 4-byte header (frame count byte, priority byte, UInt16 payload size) followed
        /// by payload size / 16 bytes, which are copied to offset stripe index times that share in
        /// the layer's payload. A bucket is created from the first received header for its layer;
        /// shares of missing stripes stay zero, and with no received stripes every bucket is null.
        /// </summary>
        private Bucket[] ReadLayeredChannelPacket(byte[] IncomingLayerPacket, int NbLayer, int[] ReceivedStripes)
        {

            // The whole packet is written to a memory stream and read back through a reader on the
            // same stream, so the position must be reset to 0 after writing.
            MemoryStream ms = new MemoryStream();
            BinaryWriter writer = new System.IO.BinaryWriter(ms);
            BinaryReader reader = new BinaryReader(writer.BaseStream);

            Bucket[] RetBuckets = new Bucket[NbLayer];


            byte CurrentStripeNumberFrame;
            byte CurrentStripePriority;
            ushort CurrentStripePayloadSize=0;

            writer.Write(IncomingLayerPacket);
            ms.Position = 0;


            // We read firstly all the stripe.
            for (int stripe_count = 0; stripe_count < stripesCount; stripe_count++)
            {
                int ByteRead=0;
                int id = 0;


                // A missing stripe is skipped whole, keeping the reader on the next stripe
                // boundary.
                if (ReceivedStripes[stripe_count] == 0)
                {
                    // If not received we skip the whole stripe
                    reader.ReadBytes(Parameters.packetSize);
                }
                else
                {
                    try
                    {

                        while (id < NbLayer)
                        {


                            // First we read the first 4 bytes
                            CurrentStripeNumberFrame = reader.ReadByte();
                            ByteRead++;
                            CurrentStripePriority = reader.ReadByte();
                            ByteRead++;
                            CurrentStripePayloadSize = reader.ReadUInt16();
                            ByteRead += 2;

                            // Priority must be 1 to 16 and payload size at most 16 stripes' worth;
                            // anything else is thrown and handled by the catch below.
                            if ((CurrentStripePriority <= 0) || (CurrentStripePriority > 16))
                            {
                                throw new Exception("The priority read in Layered Packet header is not valid");
                            }

                            if ((CurrentStripePayloadSize < 0) || (CurrentStripePayloadSize > 16 * Parameters.packetSize))
                            {
                                throw new Exception("The pauloadsize read in Layered Packet header is not valid");
                            }

                            // Check if we have to allocate the buffer
                            if (RetBuckets[id] == null)
                            {
                                RetBuckets[id] = new Bucket(CurrentStripeNumberFrame, CurrentStripePriority);
                                RetBuckets[id].Payload = new byte[CurrentStripePayloadSize];
                                RetBuckets[id].NbFramePacket =  CurrentStripeNumberFrame;
                                RetBuckets[id].priority = CurrentStripePriority;
                                RetBuckets[id].PayloadSize = CurrentStripePayloadSize;
                            }

                            // A layer with size zero reads no bytes and only its 4-byte header is
                            // consumed.
                            if (CurrentStripePayloadSize != 0)
                            {

                                // And we put it in the corresponding bucket, and for the other we will see if we can do the VMC thing
                                byte[] CurrentStripePayload = new byte[Parameters.packetSize];

                                // The header bytes read so far plus this layer's share must fit
                                // inside one stripe.
                                if (ByteRead + RetBuckets[id].PayloadSize / 16 > Parameters.packetSize)
                                {
                                    throw new Exception("The payload size read in Layered Packet header exceeds the stripe size");
                                }

                                byte[] NewRead = reader.ReadBytes(RetBuckets[id].PayloadSize / 16);
                                ByteRead += RetBuckets[id].PayloadSize / 16;

                                // Example: a payload of 1600 bytes gives a 100-byte share, and
                                // stripe 3 fills bytes 300 to 399.
                                System.Array.Copy(NewRead, 0, RetBuckets[id].Payload, stripe_count * (RetBuckets[id].PayloadSize / 16), RetBuckets[id].PayloadSize / 16);
                            }

                            id++;
                        }
                    }
                    catch (System.Exception e)
                    {
                        // This is an expected corner case that says that we ran through the end of the stripe
                        log.Error("Exception while reading Layered Stripe content.", e);
                        System.Console.WriteLine("Exception while reading Layered Stripe content " + e.ToString());

                    
                    // After any read or validation failure, the rest of this stripe is skipped so
                    // the next stripe is read from its start.
                    byte[] CurrentStripePayload = reader.ReadBytes(Math.Max(0, Parameters.packetSize - ByteRead));

                    }
                }

        
                // After all layers are read, any padding up to the stripe boundary is skipped,
                // e.g. 4 layers of 4 + 100 bytes in a 1000-byte stripe skip 584 bytes.
                if (ms.Position % Parameters.packetSize != 0)
                {
                    byte[] PAsRead = reader.ReadBytes((int)(Parameters.packetSize - ms.Position % Parameters.packetSize));
                }

            }


            writer.Close();
            reader.Close();
            ms.Close();
            ms.Dispose();
            return RetBuckets;

        }

        #endregion
        #region IStatisticsProvider member
        public void AddObserver(ISplitStreamAssemblerSink observer)
        {
            // Removing first keeps an observer from being registered twice and moves it to the end
            // of the list.
            Observers.Remove(observer);
            Observers.Add(observer);
        }
        public void RemoveObserver(ISplitStreamAssemblerSink observer)
        {
            Observers.Remove(observer);
        }
        #endregion

        #region statistics handling
        /// <summary>
        /// Static and shared by all instances; it must be set before OnChannelChanged for the loss
        /// counters to be subscribed.
        /// </summary>
        public static IStatisticsLog videoStatsLog
        {
            get
            {
                return statsLog;
            }
            set
            {
                statsLog = value;
            }
        }



        /// <summary>
        /// Each Report method returns its counter and resets it, giving null instead of 0 when
        /// nothing was counted since the last read.
        /// </summary>
        private object ReportIframeLost(string valueName)
        {
            int val = NbIframeLost;
            NbIframeLost = 0;

            if (val == 0)
                return null;
            else
                return val;
        }

        private object ReportPframeLost(string valueName)
        {
            int val = NbPframeLost;
            NbPframeLost = 0;

            if (val == 0)
                return null;
            else
                return val;
        }

        private object ReportBframeLost(string valueName)
        {
            int val = NbBframeLost;
            NbBframeLost = 0;

            if (val == 0)
                return null;
            else
                return val;
        }

        private object ReportAframeLost(string valueName)
        {
            int val = NbAframeLost;
            NbAframeLost = 0;

            if (val == 0)
                return null;
            else
                return val;
        }
        #endregion

        #region ISplitStreamEventListener Members

        public void OnChannelChanged(string newMediaProfile)
        {
            
            CurrentMediaProfile = newMediaProfile;
            NeedToPrepareWriter = 1;
            IsVideoClean = false;
            IsNotFreezing = true;

            prevFrameTimeStamp = 0;

            currentPriority = Parameters.defaultPriority;
            TotalStreamBitrate = 0;

            //setup current bitrate of flow
            XmlDocument xmlTest = new XmlDocument();
            // A malformed profile throws here, before any buffer is flushed.
            xmlTest.LoadXml(newMediaProfile);
            XmlNodeList xmlNodes = xmlTest.GetElementsByTagName("videoinfoheader");
            if (xmlNodes.Count != 0)
            {
                IsNotFreezing = false;
            }

            xmlNodes = xmlTest.GetElementsByTagName("streamconfig");

            if (xmlNodes.Count != 0)
            {

                // Every bitrate attribute on every streamconfig is added, e.g. 32000 and 340000
                // give 372000 before the overhead.
                for (int i = 0; i < xmlNodes.Count; i++)
                {
                    
                    foreach (XmlAttribute att in xmlNodes.Item(i).Attributes)
                    {
                        if (att.Name == "bitrate")
                        {
                            TotalStreamBitrate += Convert.ToInt32(att.Value);
                        }
                    }
                }
            }
            
            if (TotalStreamBitrate == 0)
            {
                // Without any bitrate attribute 512000 is assumed, so the rate computation in
                // UpdateColletcorOffset never starts from zero.
                TotalStreamBitrate = 512000; //should be enough.
            }

            TotalStreamBitrate += 9000; //For the layer packetizer overhead

            // Flushing drops packets of the previous channel still held in the collector and
            // played buffers.
            Flush();

            // The subscriptions run once across all instances because both the flag and the log
            // are static.
            if (statsLog != null && !isStatsSubscribed)
            {
                //stats to multiplex and apply a statsLog
                statsLog.Subscribe(new StatsGetDataDelegate(ReportIframeLost) ,"IframeLost",60,60);
                statsLog.Subscribe(new StatsGetDataDelegate(ReportPframeLost), "PframeLost", 60, 60);
                statsLog.Subscribe(new StatsGetDataDelegate(ReportBframeLost), "BframeLost", 60, 60);
                statsLog.Subscribe(new StatsGetDataDelegate(ReportAframeLost), "AudioframeLost", 60, 60);
                isStatsSubscribed = true;
            }

        }

        #endregion

        private void CloseWriter()
        {
            // Each COM reference is released only when it really is a COM object, and the field is
            // nulled so PrepareWriter can recreate it.
            if (profileManager != null)
            {
                if (Marshal.IsComObject(profileManager))
                    Marshal.ReleaseComObject(profileManager);
                profileManager = null;
            }

            if (profile != null)
            {
                if (Marshal.IsComObject(profile))
                    Marshal.ReleaseComObject(profile);
                profile = null;
            }

            if (advWriter != null)
            {
                if (Marshal.IsComObject(advWriter))
                    Marshal.ReleaseComObject(advWriter);
                advWriter = null;
            }

            if (asfWriter != null)
            {
                if (Marshal.IsComObject(asfWriter))
                    Marshal.ReleaseComObject(asfWriter);
                asfWriter = null;
            }
        }


        /// <summary>
        /// Builds a new ASF writer: closes the old one, loads the first profile element of the
        /// current profile, sets the maximum packet size, clears input properties, adds this object
        /// as sink and starts writing. Any failing HRESULT throws, and NeedToPrepareWriter is
        /// cleared only on success, so a failed build is retried on the next stripe.
        /// </summary>
        public void PrepareWriter(int maxPacketSize)
        {
            
            
            String s;
            if (CurrentMediaProfile == null)
            {
                
                CurrentMediaProfile = "<mediaProfile>        <profile version=\"589824\" storageformat=\"1\" name=\"\" description=\"\">	        <streamconfig majortype=\"{73647561-0000-0010-8000-00AA00389B71}\" streamnumber=\"1\" streamname=\"audio 1\" inputname=\"0\" bitrate=\"32048\" bufferwindow=\"1579\" reliabletransport=\"0\" decodercomplexity=\"\" rfc1766langid=\"en-us\" >			        <wmmediatype subtype=\"{00000161-0000-0010-8000-00AA00389B71}\"  bfixedsizesamples=\"1\" btemporalcompression=\"0\" lsamplesize=\"744\">				        <waveformatex wFormatTag=\"353\" nChannels=\"1\" nSamplesPerSec=\"44100\" nAvgBytesPerSec=\"4006\" nBlockAlign=\"744\" wBitsPerSample=\"16\" codecdata=\"008800000F0000000000\"/>			        </wmmediatype>		        </streamconfig>		        <streamconfig majortype=\"{73646976-0000-0010-8000-00AA00389B71}\" streamnumber=\"2\" streamname=\"video 2\" inputname=\"1\" bitrate=\"340000\" bufferwindow=\"3000\" reliabletransport=\"0\" decodercomplexity=\"\" rfc1766langid=\"en-us\" >			        <videomediaprops maxkeyframespacing=\"0\" quality=\"0\"/>			        <wmmediatype subtype=\"{31435657-0000-0010-8000-00AA00389B71}\"  bfixedsizesamples=\"0\" btemporalcompression=\"1\" lsamplesize=\"0\">				        <videoinfoheader dwbitrate=\"340000\" dwbiterrorrate=\"0\" avgtimeperframe=\"400000\">					        <rcsource left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/>					        <rctarget left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/>					        <bitmapinfoheader biwidth=\"512\" biheight=\"288\" biplanes=\"1\" bibitcount=\"24\" bicompression=\"WVC1\" bisizeimage=\"0\" bixpelspermeter=\"0\" biypelspermeter=\"0\" biclrused=\"0\" biclrimportant=\"0\" codecdata=\"250000010FCB8A0FF08F88800000010E1AE43FC23C40\" />				        </videoinfoheader>			        </wmmediatype>			        <dataunitextension extensionsystemid=\"{1B1EE554-F9EA-4BC8-821A-376B74E4C4B8}\"  extensiondatasize=\"2\" extensionsysteminfo=\"\"/>			        <dataunitextension extensionsystemid=\"{C6BD9450-867F-4907-83A3-C77921B733AD}\"  extensiondatasize=\"2\" extensionsysteminfo=\"\"/>		        </streamconfig>	        </profile> </mediaProfile>"; ;

            }

            XmlDocument xmlTest = new XmlDocument();
            xmlTest.LoadXml(CurrentMediaProfile);
            XmlNodeList xmlNodes = xmlTest.GetElementsByTagName("profile");
            // A profile text without a profile element is replaced by the built-in profile so
            // LoadProfileByData always receives one.
            if (xmlNodes.Count == 0)
            {
                xmlTest.LoadXml("<mediaProfile>        <profile version=\"589824\" storageformat=\"1\" name=\"\" description=\"\">	        <streamconfig majortype=\"{73647561-0000-0010-8000-00AA00389B71}\" streamnumber=\"1\" streamname=\"audio 1\" inputname=\"0\" bitrate=\"32048\" bufferwindow=\"1579\" reliabletransport=\"0\" decodercomplexity=\"\" rfc1766langid=\"en-us\" >			        <wmmediatype subtype=\"{00000161-0000-0010-8000-00AA00389B71}\"  bfixedsizesamples=\"1\" btemporalcompression=\"0\" lsamplesize=\"744\">				        <waveformatex wFormatTag=\"353\" nChannels=\"1\" nSamplesPerSec=\"44100\" nAvgBytesPerSec=\"4006\" nBlockAlign=\"744\" wBitsPerSample=\"16\" codecdata=\"008800000F0000000000\"/>			        </wmmediatype>		        </streamconfig>		        <streamconfig majortype=\"{73646976-0000-0010-8000-00AA00389B71}\" streamnumber=\"2\" streamname=\"video 2\" inputname=\"1\" bitrate=\"340000\" bufferwindow=\"3000\" reliabletransport=\"0\" decodercomplexity=\"\" rfc1766langid=\"en-us\" >			        <videomediaprops maxkeyframespacing=\"0\" quality=\"0\"/>			        <wmmediatype subtype=\"{31435657-0000-0010-8000-00AA00389B71}\"  bfixedsizesamples=\"0\" btemporalcompression=\"1\" lsamplesize=\"0\">				        <videoinfoheader dwbitrate=\"340000\" dwbiterrorrate=\"0\" avgtimeperframe=\"400000\">					        <rcsource left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/>					        <rctarget left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/>					        <bitmapinfoheader biwidth=\"512\" biheight=\"288\" biplanes=\"1\" bibitcount=\"24\" bicompression=\"WVC1\" bisizeimage=\"0\" bixpelspermeter=\"0\" biypelspermeter=\"0\" biclrused=\"0\" biclrimportant=\"0\" codecdata=\"250000010FCB8A0FF08F88800000010E1AE43FC23C40\" />				        </videoinfoheader>			        </wmmediatype>			        <dataunitextension extensionsystemid=\"{1B1EE554-F9EA-4BC8-821A-376B74E4C4B8}\"  extensiondatasize=\"2\" extensionsysteminfo=\"\"/>			        <dataunitextension extensionsystemid=\"{C6BD9450-867F-4907-83A3-C77921B733AD}\"  extensiondatasize=\"2\" extensionsysteminfo=\"\"/>		        </streamconfig>	        </profile> </mediaProfile>");
                xmlNodes = xmlTest.GetElementsByTagName("profile");
            }
            CloseWriter();
            // Set before the writer starts so the header of this new writer is forwarded by
            // OnHeader.
            WriteHeader = 1;
            int hr;
            hr = WMUtils.WMCreateWriter(IntPtr.Zero, out asfWriter);
            s = WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            // The IWMWriterAdvanced interface is used to add our sink
            advWriter = asfWriter as IWMWriterAdvanced;


            // Create a profile manager
            hr = WMUtils.WMCreateProfileManager(out profileManager);
            s = WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            // By listing all the configuration parameters in a string, we can load
            // the profile from a string.

            hr = profileManager.LoadProfileByData(xmlNodes[0].OuterXml, out profile);
            s = WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            // Set the maximum ASF packet size on the profile
            IWMPacketSize packetSizeConfig = profile as IWMPacketSize;
            packetSizeConfig.SetMaxPacketSize(maxPacketSize);
            int currentMaxPacketSize;
            packetSizeConfig.GetMaxPacketSize(out currentMaxPacketSize);
            // A maximum packet size the profile does not accept is only logged; writing continues
            // with the profile's value.
            if (currentMaxPacketSize != maxPacketSize)
            {
                log.Debug("Couldn't set max ASF packet size. Set: " + maxPacketSize + " current: " + currentMaxPacketSize);
            }

            // Then, set the ASF writer's profile
            hr = asfWriter.SetProfile(profile);
            s = WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);


            // The sample calls in the WindowsMediaLib.dll library where optimize to major audio or video.
            // no provisions were made for simply configuring audio and video. To work around this,
            // simply pass null to all unconfigured streams.
            int count = 0;
            hr = asfWriter.GetInputCount(out count);
            s = WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            // Every input gets null properties so each stream takes its configuration from the
            // profile.
            for (int i = 0; i < count; i++)
            {
                hr = asfWriter.SetInputProps(i, null);
                s = WMError.GetErrorText(hr);
                DsError.ThrowExceptionForHR(hr);
            }


            IWMWriterSink pCallback;
            pCallback = (IWMWriterSink)this;
            // Registering this object as sink routes the writer's header and data back through
            // OnHeader, AllocateDataUnit and OnDataUnit.
            hr = advWriter.AddSink(pCallback);
            s = WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);



            // finally call begin writing... yield when done :)
            hr = asfWriter.BeginWriting();
            s = WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            NeedToPrepareWriter = 0;
        }


        public void OnPacketReady()
        {

            // Frames are taken in ascending timestamp key order and removed once handled, whether
            // written or not.
            while (WriterBuffer.Count > 0)
            {
                int hr;
                VideoPacket cur = (VideoPacket)WriterBuffer.GetByIndex(0);



                if (cur.PacketState == (int)VideoRetirementPriorityOrder.WAITING)
                {
                    INSSBuffer buf;

                    // A writer sample of the frame's payload size is allocated and filled with the
                    // payload bytes.
                    hr = asfWriter.AllocateSample((int)cur.PayloadSize, out buf);
                    string s = WMError.GetErrorText(hr);
                    DsError.ThrowExceptionForHR(hr);
                    if (buf == null)
                    {
                        log.Error("Error while allocating an asfWriter sample");
                        throw new Exception("Error while allocating an asfWriter sample");
                    }

                    IntPtr pRawData;
                    buf.GetBuffer(out pRawData);
                    Marshal.Copy(cur.Payload, 0, pRawData, (int)cur.PayloadSize);

                    buf.SetLength((int)cur.PayloadSize);

                    int asfTimeStamp = 0;
                    short streamNumber = 0;
                    WriteFlags writeFlag = 0;

                    if (cur.PictureType == (int)PictureClass.P)
                    {
                        streamNumber = (short)(1);
                        asfTimeStamp = 1850000;
                        writeFlag = WriteFlags.Discontinuity;
                    }
                    else
                        if (cur.PictureType == (int)PictureClass.I)
                        {
                            streamNumber = (short)(2);
                            asfTimeStamp = 10000;
                            writeFlag = WriteFlags.CleanPoint;
                        }
                        else
                        {
                            streamNumber = (short)(2);
                            asfTimeStamp = 10000;
                            writeFlag = WriteFlags.None;
                        }


                    if (cur.PictureType == (int)PictureClass.I)
                    {
                        IsVideoClean = true;
                        IsNotFreezing = true;
                    }
                    if (IsNotFreezing == true)
                    {
                        // A frame is written only when output is not frozen and either the video
                        // is clean, the frame is a P frame, or pixelation prevention is off.
                        if ((IsVideoClean == true)
                            || (cur.PictureType == (int)PictureClass.P)
                            || (Parameters.PreventPixelation == false))
                        {
                            //Check for congruent TimeStamps.
                            if (prevFrameTimeStamp > cur.FrameTimeStamp)
                            {
                                asfWriter.Flush();
                                NeedToPrepareWriter = 1;
                            }
                            else
                            {
                                // Passes the frame timestamp as sample time, 0 as send time and
                                // the fixed value chosen above as duration.
                                hr = advWriter.WriteStreamSample(streamNumber, cur.FrameTimeStamp, 0, (int)asfTimeStamp, writeFlag, buf);
                                s = WMError.GetErrorText(hr);
                                DsError.ThrowExceptionForHR(hr);
                            }

                            // Updated for every frame that passed the gate, including one that
                            // triggered a flush.
                            prevFrameTimeStamp = cur.FrameTimeStamp;
                        }
                    }
                    // Frames held back by the gates are removed here as well, so they are dropped
                    // rather than retried.
                    WriterBuffer.RemoveAt(0);
                }
            }

        }





        #region IWMWriterSink Members


        /// <summary>
        /// Wraps raw bytes in a data unit from AllocateDataUnit and hands it to OnDataUnit, which
        /// forwards it to observers and disposes it.
        /// </summary>
        void OnWriteData(byte[] buffer, int offset, int length)
        {
            INSSBuffer ppDataUnit = null;


            int hr = AllocateDataUnit(length, out ppDataUnit);
            DsError.ThrowExceptionForHR(hr);

            IntPtr ppdwData = IntPtr.Zero;
            hr = ppDataUnit.GetBuffer(out ppdwData);
            DsError.ThrowExceptionForHR(hr);

            hr = ppDataUnit.SetLength(length);
            DsError.ThrowExceptionForHR(hr);

            Marshal.Copy(buffer, 0, ppdwData, length);


            hr = OnDataUnit(ppDataUnit);
            DsError.ThrowExceptionForHR(hr);
        }

        // here we get the stream ASF header:
        public WMBuffer HeaderBuffer
        {
            // Last forwarded header copy; null until the first writer has produced its header.
            get { return headerBuffer; }
        }

        public int OnHeader(INSSBuffer pHeader)
        {
            // Only the first header after each PrepareWriter is forwarded; later calls return
            // success without doing anything.
            if (WriteHeader == 1)
            {
                WriteHeader = 0;

                IntPtr buffer;
                int size = 0;
                pHeader.GetBufferAndLength(out buffer, out size);

                // The header is copied twice: to a managed array for the observers and to a new
                // WMBuffer kept as HeaderBuffer, disposing the previous copy.
                byte[] data = new byte[size];
                Marshal.Copy(buffer, data, 0, size);

                WMBuffer headerCopy = new WMBuffer(size);
                IntPtr copyPtr;
                headerCopy.GetBuffer(out copyPtr);
                Marshal.Copy(data, 0, copyPtr, size);
                headerCopy.SetLength(size);
                if (headerBuffer != null)
                    headerBuffer.Dispose();
                headerBuffer = headerCopy;

                foreach (ISplitStreamAssemblerSink observer in Observers)
                {
                    observer.OnPacketReady(this, data, true);
                }

                // The writer's buffer is disposed here after its bytes have been copied.
                WMBuffer disposeBuffer = (WMBuffer)pHeader;
                disposeBuffer.Dispose();
            }
            return 0;
        }

        public int IsRealTime(out bool pfRealTime)
        {
            // Reports a sink that is not real time.
            pfRealTime = false;
            return 0;
        }



        public int AllocateDataUnit(int cbDataUnit, out INSSBuffer ppDataUnit)
        {
            // Each data unit gets 1024 bytes more than requested, e.g. 1500 gives a 2524-byte
            // buffer; 0 reports success.
            ppDataUnit = new WMBuffer(cbDataUnit + 1024);
            return 0;
        }

        /// <summary>
        /// Copies the data unit's valid bytes into one managed array that every observer receives,
        /// then disposes the unit, so observers must not rely on the native buffer.
        /// </summary>
        public int OnDataUnit(INSSBuffer pDataUnit)
        {
            IntPtr buffer;
            int size = 0;
            pDataUnit.GetBufferAndLength(out buffer, out size);
            byte[] data = new byte[size];
            Marshal.Copy(buffer, data, 0, size);

            foreach (ISplitStreamAssemblerSink observer in Observers)
            {
                observer.OnPacketReady(this, data, true);
            }

            WMBuffer disposeBuffer = (WMBuffer)pDataUnit;
            disposeBuffer.Dispose();

            return 0;
        }

        public int OnEndWriting()
        {
            return 0;
        }

        #endregion

        #region IWMStatusCallback Members

        //Status : a status code associated with the function return value.
        //hr : The HRESULT that is associated with the status code. Value is usually S_OK, but some codes, such as StatusError, use it.
        //dwType : An AttrDataType value, used in some calls to IWMReaderAdvanced2::GetInputSetting.
        //pValue : A buffer that is provided by the Windows Media Format SDK that contains additional information about the status notification. For information about how this buffer is used, see the descriptions of the WM_Xxx structures.
        //pvContext : The context value that is provided by the application in the previous call to IWMReader::GetStreamSample.

        public int OnStatus(Status Status, int hr, AttrDataType dwType, byte[] pValue, IntPtr pvContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
        
        #region statistics multiplexer stuff
        /// <summary>
        /// Static and shared by all instances; when set, the first decoded packet after each Flush
        /// publishes the tune event.
        /// </summary>
        public static IStatisticsLog ChannelStats
        {
            get
            {
                return channelStats;
            }
            set
            {
                channelStats = value;
            }
        }
        #endregion
    }
}
