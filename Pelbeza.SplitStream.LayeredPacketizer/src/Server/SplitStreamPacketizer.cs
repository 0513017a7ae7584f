/*
 * Turns timestamped media samples into layered packets that are split over 16 stripes. Each I,
 * audio, P or B sample becomes a VideoPacket that ChopDataPacket cuts, so that the four buckets,
 * each scaled by 16/priority, stay within 16 * Parameters.packetSize. A layered packet closes
 * whenever a piece does not fit. Closing serializes all four buckets, interleaves them into 16
 * equal stripe slices, copies these into the shared stripes arrays and notifies observers. It then
 * updates priorities from the stripe counts clients report and resets the buckets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using Pelbeza.SplitStream.LayeredPacketizer.Common;

namespace Pelbeza.SplitStream.LayeredPacketizer.Server
{
    public class SplitStreamPacketizer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static int NumberStripe = 16;
        private static int MaxBucketSize = 100;

        private static SplitStreamPacketizer instance;
        /// <summary>
        /// Sixteen byte arrays of Parameters.packetSize, overwritten in place on each send, so
        /// observers receive the same arrays every time.
        /// </summary>
        public object[] stripes;
        public static SplitStreamPacketizer Instance
        {
            get
            {
                if (instance == null)
                    instance = new SplitStreamPacketizer();
                return instance;
            }
        }

        public SplitStreamPacketizer ParentLayeredPacketizer;
        /// <summary>
        /// Reserved in every layered packet's budget; GenerateLayeredChannelPacket writes 4 bytes
        /// per bucket per stripe, and 4 * 4 * 16 = 256.
        /// </summary>
        public int HeaderSize = 256;

        /// <summary>
        /// Matches Bucket.CloseBucket's record header: ushort length, 8-byte timestamp and
        /// completion byte, 11 bytes.
        /// </summary>
        private int VideoPacketHeaderSize = 2 + sizeof(long) + 1;

        #region Buckets

        private ArrayList observers = new ArrayList();

        //couche 1: paquet I
        private Bucket BucketI = new Bucket(MaxBucketSize, Parameters.IFramePriority); 
        //couche 2: le son
        private Bucket BucketA = new Bucket(MaxBucketSize, Parameters.AudioPriority); 
        //couche 3: P paquet
        private Bucket BucketP = new Bucket(MaxBucketSize, Parameters.PFramePriority); 
        //couche 4: B paquet
        private Bucket BucketB = new Bucket(MaxBucketSize, Parameters.BFramePriority); 

        #endregion

        #region FEC ++ parameters

        /// <summary>
        /// Indexed by an old priority from 0 to 16, gives the priority that replaced it at the last
        /// close, so a sample still being chopped follows its layer's new priority; unset entries
        /// are 0.
        /// </summary>
        private int[] map_priority = new int[17];
        /// <summary>
        /// Ring of the last ten Parameters.LastNumberStripeReceived readings, written at
        /// current_position_stripe_received.
        /// </summary>
        private int[] StripeReceivedClient = new int[10];
        private int current_position_stripe_received = 0;

        #endregion

        public SplitStreamPacketizer()
        {
            stripes = new object[16];
            for (int i = 0; i < 16; i++)
            {
                stripes[i] = new byte[Parameters.packetSize];
            }
        }

        /// <summary>
        /// Only logs and resends the current stripes unchanged.
        /// </summary>
        public void Write(byte[] Buffer, int length)
        {
            log.Error("The function Write should not be used with the Layered Packetizer");
            Console.WriteLine("This function should not be used with the Layered Packetizer");
            foreach (ISplitStreamPacketizerSink observer in observers)
            {
                observer.OnStripesAvailable(stripes);
            }
        }

        /// <summary>
        /// Copies the bytes out of unmanaged memory first; frame types other than the four in
        /// Parameters are ignored.
        /// </summary>
        public void OnSampleReceived(int frame_type, IntPtr Buffer, int length, long SampleTimeStamp)
        {
            byte[] chunk = new byte[length];
            Marshal.Copy(Buffer, chunk, 0, length);

            if (frame_type == Parameters.IFrameType)
            {
                FillPriorityBucket(chunk, Parameters.IFramePriority, frame_type, SampleTimeStamp);
            }

            if (frame_type == Parameters.AudioType)
            {
                FillPriorityBucket(chunk, Parameters.AudioPriority, frame_type, SampleTimeStamp);
            }

            if (frame_type == Parameters.PFrameType)
            {
                FillPriorityBucket(chunk, Parameters.PFramePriority, frame_type, SampleTimeStamp);
            }

            if (frame_type == Parameters.BFrameType)
            {
                FillPriorityBucket(chunk, Parameters.BFramePriority, frame_type, SampleTimeStamp);
            }
        }

        /// <summary>
        /// Counts how many layered packets ChopDataPacket will close while placing the data. The
        /// budget is the free space times priority / 16, and each piece costs VideoPacketHeaderSize
        /// + 17 extra bytes. Example: with 16 * packetSize = 16000, priority 8 and 256 bytes used,
        /// the budget is 7872 and pieces hold 7844 bytes. 20000 bytes leave 12156, then 4312, which
        /// fits, so the count is 2.
        /// </summary>
        private int PredictNbPacket(byte[] data, int priority, int CurrentPayloadSize)
        {
            int MaximumByte = 16 * Parameters.packetSize;
            int res = 0;
            int RemainingByte = data.Length;

            int UsedByte = MaximumByte - CurrentPayloadSize;
            int MaxSizePayload = (int)(UsedByte * ((1.0 * priority) / 16.0));
            int datataken = 0;

            // With no room for even a piece header, the packet closes without this sample;
            // budgeting restarts fresh, and that close is not counted.
            if (CurrentPayloadSize + VideoPacketHeaderSize + 17 >= MaximumByte || MaxSizePayload <= VideoPacketHeaderSize + 17)
            {
                // This will close the current bucket and create a new one anyway so MaximumByte is consistent
                CurrentPayloadSize = HeaderSize;
                UsedByte = MaximumByte - CurrentPayloadSize;
                MaxSizePayload = (int)(UsedByte * ((1.0 * priority) / 16.0));
            }


            while (RemainingByte > 0)
            {
                if (RemainingByte + VideoPacketHeaderSize + 17 > MaxSizePayload)
                {
                    res++;

                    CurrentPayloadSize = HeaderSize;
                    datataken += (MaxSizePayload - VideoPacketHeaderSize - 17);
                    RemainingByte = RemainingByte - (MaxSizePayload - VideoPacketHeaderSize - 17);
                    UsedByte = MaximumByte - CurrentPayloadSize;
                    MaxSizePayload = (int)(UsedByte * ((1.0 * priority) / 16.0));
                }
                else
                {
                    datataken = 0;
                    RemainingByte = 0;
                    UsedByte -= RemainingByte;
                }
            }

            return res;
        }

        /// <summary>
        /// Uses PredictNbPacket's budget arithmetic. Each piece that does not fit fills and closes
        /// the current packet. The final piece stays open, so later samples can share that layered
        /// packet.
        /// </summary>
        private void ChopDataPacket(byte[] data, int priority, int CurrentPayloadSize, VideoPacket Incoming, int frame_type)
        {
            int MaximumByte = 16 * Parameters.packetSize;
            int RemainingByte = data.Length;

            int UsedByte = MaximumByte - CurrentPayloadSize;
            int MaxSizePayload = (int)(UsedByte * ((1.0 * priority) / 16.0));
            int datataken = 0;

            if (CurrentPayloadSize + VideoPacketHeaderSize + 17 >= MaximumByte || MaxSizePayload <= VideoPacketHeaderSize + 17)
            {
                // Closes the current packet without adding anything, then switches to this layer's
                // replacement priority.
                FillandClosePriorityBucket(null, 0, 1, frame_type);
                CurrentPayloadSize = HeaderSize;
                UsedByte = MaximumByte - CurrentPayloadSize;
                priority = MapPriority(priority);
                MaxSizePayload = (int)(UsedByte * ((1.0 * priority) / 16.0));
            }


            while (RemainingByte > 0)
            {
                if (RemainingByte + VideoPacketHeaderSize + 17 > MaxSizePayload)
                {
                    VideoPacket Cutted = Incoming.Cut(datataken, MaxSizePayload - VideoPacketHeaderSize - 17);

                    FillandClosePriorityBucket(Cutted, priority, 1, frame_type);
                    CurrentPayloadSize = HeaderSize;
                    // Closing may have changed priorities, so the remaining bytes are budgeted
                    // with the new one.
                    priority = MapPriority(priority);
                    datataken += (MaxSizePayload - VideoPacketHeaderSize - 17);
                    RemainingByte = RemainingByte - (MaxSizePayload - VideoPacketHeaderSize - 17);
                    UsedByte = MaximumByte - CurrentPayloadSize;
                    MaxSizePayload = (int)(UsedByte * ((1.0 * priority) / 16.0));
                }
                else
                {
                    VideoPacket Cutted = Incoming.Cut(datataken, RemainingByte);

                    FillandClosePriorityBucket(Cutted, priority, 0, frame_type);

                    datataken = 0;
                    RemainingByte = 0;
                    UsedByte -= RemainingByte;
                }
            }
        }

        /// <summary>
        /// Adds CurrentPacket, if given, to the bucket for frame_type; unknown types add nothing.
        /// When Full is 1, the layered packet closes in a fixed order. Buckets are serialized and
        /// sent with the priorities they were filled under, priorities are updated next, and Clean
        /// then applies them to each bucket's codec handle.
        /// </summary>
        private void FillandClosePriorityBucket(VideoPacket CurrentPacket, int priority, int Full, int frame_type)
        {
            if (CurrentPacket != null) //Fill bucket
            {
                if (frame_type == Parameters.IFrameType)
                {
                    BucketI.AddPacket(CurrentPacket);
                }
                else if (frame_type == Parameters.AudioType)
                {
                    BucketA.AddPacket(CurrentPacket);
                }
                else if (frame_type == Parameters.PFrameType)
                {
                    BucketP.AddPacket(CurrentPacket);
                }
                else if (frame_type == Parameters.BFrameType)
                {
                    BucketB.AddPacket(CurrentPacket);
                }
            }

            if (Full == 1) //Close Bucket
            {
                // Empty buckets also close, giving PayloadSize 0, so only their headers are sent.
                BucketI.CloseBucket();
                BucketA.CloseBucket();
                BucketP.CloseBucket();
                BucketB.CloseBucket();

                #region Packetizes the 4 frames into the same packet with FEC
                byte[] LayeredPacket = GenerateLayeredChannelPacket();
                #endregion

                SendLayeredChannelPacket(LayeredPacket);

                UpdateFramePriority(Parameters.UseFECpp);

                //Clean bucket
                BucketI.Clean(Parameters.IFramePriority);
                BucketA.Clean(Parameters.AudioPriority);
                BucketP.Clean(Parameters.PFramePriority);
                BucketB.Clean(Parameters.BFramePriority);
            }

        }

        /// <summary>
        /// Stores the newest stripe count and takes the smallest non-zero value of the last ten, or
        /// 16 if there is none. With IsOn, I, P and B get min - 2, min and min + 2, capped at 16,
        /// and audio is unchanged; for example, readings 12 and 14 give 10, 12 and 14. If two old
        /// priorities are equal, the later map entry wins.
        /// </summary>
        private void UpdateFramePriority(bool IsOn)
        {
            int OriginalIPriority = Parameters.IFramePriority;
            int OriginalAudioPriority = Parameters.AudioPriority;
            int OriginalPPriority = Parameters.PFramePriority;
            int OriginalBPriority = Parameters.BFramePriority;

            for (int c = 0; c < 17; c++)
            {
                map_priority[c] = 0;
            }

            StripeReceivedClient[current_position_stripe_received] = Parameters.LastNumberStripeReceived;
            current_position_stripe_received = (current_position_stripe_received + 1) % 10;

            int min = 16;

            for (int i = 0; i < 10; i++)
            {
                if (min > StripeReceivedClient[i] && StripeReceivedClient[i] != 0) min = StripeReceivedClient[i];
            }

            if (IsOn == true)
            {
                Parameters.IFramePriority = min - 2;
                Parameters.PFramePriority = min;
                Parameters.BFramePriority = min + 2;

                if (Parameters.IFramePriority > 16) Parameters.IFramePriority = 16;
                if (Parameters.PFramePriority > 16) Parameters.PFramePriority = 16;
                if (Parameters.BFramePriority > 16) Parameters.BFramePriority = 16;
            }

            map_priority[OriginalIPriority] = Parameters.IFramePriority;
            map_priority[OriginalAudioPriority] = Parameters.AudioPriority;
            map_priority[OriginalPPriority] = Parameters.PFramePriority;
            map_priority[OriginalBPriority] = Parameters.BFramePriority;
        }

        private int MapPriority(int priority)
        {
            return map_priority[priority];
        }

        /// <summary>
        /// Sums the buckets' scaled estimates plus HeaderSize, in the same units as 16 *
        /// Parameters.packetSize.
        /// </summary>
        private void FillPriorityBucket(byte[] data, int priority, int frame_type, long SampleTimeStamp)
        {
            int CurrentPayloadSize = BucketI.PayloadSize + BucketA.PayloadSize + BucketP.PayloadSize + BucketB.PayloadSize + HeaderSize;

            VideoPacket Incoming = new VideoPacket(data.Length);
            Array.Copy(data, Incoming.Payload, data.Length);
            Incoming.PayloadSize = (ushort)data.Length;
            Incoming.FrameTimeStamp = SampleTimeStamp;
            // Stores how many layered packets this sample's pieces are predicted to close.
            Incoming.IsComplete = (byte)PredictNbPacket(data, priority, CurrentPayloadSize);
            ChopDataPacket(data, priority, CurrentPayloadSize, Incoming, frame_type);

        }

        private void SendLayeredChannelPacket(byte[] LayeredPacket)
        {

            // Keeps only the first 16 * Parameters.packetSize bytes.
            if (LayeredPacket.Length / 16 > Parameters.packetSize)
            {
                log.Error("The LayeredPacket is too large! It will be chopped and the behaviour of the Packetizer might be affected");
                Console.WriteLine("Warning, the LayeredPacket is too large! It will be chopped and the behaviour of the Packetizer might be affected");
                byte[] buffer = new byte[16 * Parameters.packetSize];
                Array.Copy(LayeredPacket, buffer, 16 * Parameters.packetSize);
                LayeredPacket = buffer;
            }

            // Stripe streams are equal in length, so slice i is exactly stripe i's stream unless
            // truncation occurred. Only the first Length / 16 bytes of each array are overwritten.
            for (int i = 0; i < 16; i++)
            {
                Array.Copy(LayeredPacket, i * (LayeredPacket.Length / 16), (byte[])stripes[i], 0, LayeredPacket.Length / 16);
            }

            NotifyObservers(stripes);
        }

        /// <summary>
        /// For each bucket in the order I, audio, P, B, every stripe gets the 4-byte header of
        /// count, priority and PayloadSize, then its sixteenth of the payload. With PayloadSize 80,
        /// stripe i gets bytes 5i to 5i + 4. The streams are then concatenated in stripe order.
        /// </summary>
        private byte[] GenerateLayeredChannelPacket()
        {

            int test_payload_nb = 4; // The number of payload used which is 4

            Bucket[] Payload = new Bucket[test_payload_nb];
            Payload[0] = BucketI;
            Payload[1] = BucketA;
            Payload[2] = BucketP;
            Payload[3] = BucketB;

            MemoryStream[] StreamStripe = new MemoryStream[NumberStripe];
            BinaryWriter[] WriterStripe = new BinaryWriter[NumberStripe];

            for (int i = 0; i < 16; i++)
            {
                StreamStripe[i] = new MemoryStream();
                WriterStripe[i] = new BinaryWriter(StreamStripe[i]);

            }

            for (int j = 0; j < test_payload_nb; j++)
            {
                for (int i = 0; i < NumberStripe; i++)
                {
                    WriterStripe[i].Write(Payload[j].NbFramePacket);
                    WriterStripe[i].Write(Payload[j].priority);
                    WriterStripe[i].Write(Payload[j].PayloadSize);
                }

                if (Payload[j].PayloadSize != 0)
                {
                    for (int i = 0; i < NumberStripe; i++)
                    {

                        // For priorities up to 16 the size is a multiple of 16; otherwise the
                        // remainder is dropped and this logs once per stripe.
                        if (Payload[j].PayloadSize % 16 != 0)
                        {
                            log.Error("The Bucket Paylod is not aligned on 16 bytes. This can create problem!");
                            Console.WriteLine("The Bucket Paylod is not aligned on 16 bytes. This can create problem!");
                        }

                        WriterStripe[i].Write(Payload[j].Payload, i * (Payload[j].PayloadSize / 16), (Payload[j].PayloadSize / 16));
                    }
                }
            }
            byte[] Stream = new byte[NumberStripe * StreamStripe[0].Length];
            long position = 0;
            for (int i = 0; i < NumberStripe; i++)
            {
                Array.Copy(StreamStripe[i].ToArray(), 0, Stream, position, StreamStripe[i].Length);
                position += StreamStripe[i].Length;
            }

            for (int i = 0; i < 16; i++)
            {
                WriterStripe[i].Close();
                StreamStripe[i].Close();
                StreamStripe[i].Dispose();
            }

            return Stream;
        }



        #region SplitStreamPacketizerSource Membres

        public void NotifyObservers(object[] stripes)
        {
            foreach (ISplitStreamPacketizerSink observer in observers)
            {
                observer.OnStripesAvailable(stripes);
            }
        }

        /// <summary>
        /// Removing the observer first keeps each one registered at most once.
        /// </summary>
        public void AddObserver(ISplitStreamPacketizerSink observer)
        {
            observers.Remove(observer);
            observers.Add(observer);
        }

        public void RemoveObserver(ISplitStreamPacketizerSink observer)
        {
            observers.Remove(observer);
        }

        #endregion
    }
}
