/*
 * Collects the pieces of one priority layer for a single layered packet and serializes them.
 * AddPacket appends pieces and keeps a size estimate scaled by 16/priority. CloseBucket writes the
 * pieces as records, pads them and, below priority 16, passes them through VMCodec. ParsePayload
 * reads the records back and joins the pieces of a chopped packet. Clean resets the bucket between
 * packets.
 */
using System;
using System.IO;
using Pelbeza.SplitStream.LayeredPacketizer.Common;

namespace Pelbeza.SplitStream.LayeredPacketizer.Common
{
    public class Bucket:IDisposable
    {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the pieces added since the last Clean; ParsePayload keeps unfinished entries here
        /// so that a later payload can extend them.
        /// </summary>
        public VideoPacket[] FrameBuffer;
        public int vmcHandle;
        public byte[] Payload;
        /// <summary>
        /// Bytes that rounded the previous piece up to a multiple of priority in the estimate;
        /// CloseBucket writes records back to back and pads only at the end, so the next piece
        /// fills these bytes first.
        /// </summary>
        private int AlignBytes;
        public byte NbFramePacket;
        public byte priority;
        /// <summary>
        /// Holds the scaled estimate while pieces are added, and the real length of Payload after
        /// CloseBucket.
        /// </summary>
        public ushort PayloadSize;

        public Bucket(int MaxPacketNumber, int priority)
        {
            FrameBuffer = new VideoPacket[MaxPacketNumber];
            PayloadSize = 0;
            AlignBytes = 0;
            NbFramePacket = 0;
            this.priority = (byte)priority;
            vmcHandle = VMCodec.vm_new(priority, 16);
        }
		
        /// <summary>
        /// Prepares the bucket for the next layered packet; the codec handle is recreated only when
        /// the priority differs.
        /// </summary>
        public void Clean(int priority)
        {
            PayloadSize = 0;
            AlignBytes = 0;
            NbFramePacket = 0;
            if (this.priority != (byte)priority)
            {
                this.priority = (byte)priority;
                VMCodec.vm_free(vmcHandle);
                vmcHandle = VMCodec.vm_new(priority, 16);
            }
            if (Payload != null)
            {
                Array.Clear(Payload, 0, Payload.Length);
            }
            if (FrameBuffer != null)
            {
                Array.Clear(FrameBuffer, 0, FrameBuffer.Length);
            }
        }

        /// <summary>
        /// At most FrameBuffer.Length pieces may be added between Clean calls, and at most 255,
        /// since the count is a byte. Example: priority 8, AlignBytes 0 and a 111-byte piece
        /// including its header give 111 % 8 = 7, so AlignBytes becomes 1 and PayloadSize grows by
        /// (111 + 1) * 16 / 8 = 224.
        /// </summary>
        public void AddPacket(VideoPacket CurrentPacket)
        {
            FrameBuffer[NbFramePacket] = CurrentPacket;
            NbFramePacket++;
            int AddBytes = CurrentPacket.PayloadSize + CurrentPacket.HeaderSize - AlignBytes;
            if (AddBytes % priority == 0)
            {
                AlignBytes = 0; //The whole packet will be copied!
            }
            else
            {
                AlignBytes = priority - AddBytes % priority;
            }
            PayloadSize += (ushort)((AddBytes + AlignBytes) * (16.0 / (double)priority));
        }

        /// <summary>
        /// Each record is a ushort length, the timestamp (read back as Int64), the IsComplete byte
        /// and the payload, which is the 11-byte header SplitStreamPacketizer budgets per piece.
        /// </summary>
        public void CloseBucket()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            for (int i = 0; i < NbFramePacket; i++)
            {
                writer.Write((ushort)FrameBuffer[i].PayloadSize);
                writer.Write(FrameBuffer[i].FrameTimeStamp);
                writer.Write((byte)FrameBuffer[i].IsComplete);
                writer.Write(FrameBuffer[i].Payload);
            }

            // Pads with zeros to a multiple of priority; for example, 37 record bytes at priority
            // 8 become 40.
            if (stream.Position % (long)priority != 0)
            {
                while (stream.Position % (long)priority != 0)
                {
                    writer.Write((byte)0);
                }
            }
            byte[] temp = stream.ToArray();
            // Since the length is k * priority, the size is 16 * k, a multiple of 16 as
            // GenerateLayeredChannelPacket expects; for example, 40 bytes at priority 8 give 80.
            byte[] payload = new byte[(int)(temp.Length * (16.0 / (double)priority))];

            if (priority < 16)
            {
                byte[] SingleBlock = new byte[(int)(temp.Length * (16.0 / (double)priority))];
                int[] dummy = new int[16];
                Array.Copy(temp, SingleBlock, temp.Length);
                Array.Clear(dummy, 0, dummy.Length);

                // The record bytes lead a zero-filled buffer of the enlarged size; the last
                // argument is the count of priority-sized blocks, 40 / 8 = 5 in the example.
                VMCodec.vm_encode_single_block(vmcHandle, SingleBlock, dummy, temp.Length / priority);
                payload = SingleBlock;
            }
            else
            {
                payload = temp;
            }

            this.Payload = payload;
            this.PayloadSize = (ushort)payload.Length;
            writer.Close();
            stream.Close();
            stream.Dispose();
        }

        /// <summary>
        /// Reads NbFramePacket records from the start of Payload in CloseBucket's layout, so the
        /// caller sets Payload and NbFramePacket first. An entry still expecting pieces is extended
        /// by the next record if the timestamps match; otherwise that record replaces it and the
        /// partial data is dropped.
        /// </summary>
        public void ParsePayload()
        {
            MemoryStream stream = new MemoryStream();
            BinaryReader reader = new BinaryReader(stream);
            BinaryWriter writer = new BinaryWriter(stream);

            writer.Write(Payload);
            stream.Position = 0;

            for (int i = 0; i < NbFramePacket; i++)
            {
                if (this.FrameBuffer[i] != null && this.FrameBuffer[i].IsComplete > 0)
                {
                    ushort TempLength = reader.ReadUInt16();
                    Int64 TempTime = reader.ReadInt64();
                    int IsComplete = reader.ReadByte();
                    byte[] Data = reader.ReadBytes(TempLength);

                    if (TempTime != FrameBuffer[i].FrameTimeStamp)
                    {
						log.Warn("LayeredPacketizer: The TimeStamp of the following part of a chopped video packet is not consistent, the unfinished packet will be dropped");
                        Console.WriteLine("Warning, The TimeStamp of the following part of a chopped video packet is not consistent, the unfinished packet will be dropped");
                        
                        FrameBuffer[i] = new VideoPacket(TempLength);
                        FrameBuffer[i].PayloadSize = TempLength;
                        FrameBuffer[i].FrameTimeStamp = TempTime;
                        FrameBuffer[i].IsComplete = (byte)IsComplete;
                        FrameBuffer[i].Payload = Data;
                    }
                    else
                    {
                        // IsComplete counts the pieces still expected; at zero the entry is whole,
                        // and the next call starts a fresh packet in this slot.
                        FrameBuffer[i].IsComplete -= 1;
                        byte[] temp = new byte[FrameBuffer[i].PayloadSize + Data.Length];
                        Array.Copy(FrameBuffer[i].Payload, 0, temp, 0, FrameBuffer[i].PayloadSize);
                        Array.Copy(Data, 0, temp, FrameBuffer[i].PayloadSize, Data.Length);
                        FrameBuffer[i].Payload = temp;
                        FrameBuffer[i].PayloadSize += TempLength;
                    }
                }
                else 
                {
                    ushort TempLength = reader.ReadUInt16();
                    FrameBuffer[i] = new VideoPacket(TempLength);
                    FrameBuffer[i].PayloadSize = TempLength;
                    FrameBuffer[i].FrameTimeStamp = reader.ReadInt64();
                    FrameBuffer[i].IsComplete = reader.ReadByte();
                    FrameBuffer[i].Payload = reader.ReadBytes(FrameBuffer[i].PayloadSize);
                }
            }

            reader.Close();
            writer.Close();
            stream.Close();
            stream.Dispose();
        }

        public void Dispose()
        {
            VMCodec.vm_free(vmcHandle);
        }
    }

}
