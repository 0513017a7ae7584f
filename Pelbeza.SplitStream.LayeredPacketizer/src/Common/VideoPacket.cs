/*
 * Holds one video packet's payload with its timestamp, completeness flag, picture type and state.
 */
using System;

namespace Pelbeza.SplitStream.LayeredPacketizer.Common
{
    public class VideoPacket
    {
        public ushort PayloadSize;	       
        public long FrameTimeStamp;
        public byte IsComplete;
        public byte[] Payload;
        public int HeaderSize = 1 + 8 + 2;
        public int PictureType;
        public int PacketState;

        public VideoPacket( int Size )
        {
            Payload = new byte[Size];
        }

        /// <summary>
        /// Copies Size bytes from index into a new packet. PictureType and PacketState are not
        /// carried over, and Array.Copy throws if index + Size passes the payload's end.
        /// </summary>
        public VideoPacket Cut( int index, int Size )
        {
            VideoPacket retValue = new VideoPacket(Size);
            retValue.PayloadSize = (ushort) Size;
            retValue.FrameTimeStamp = this.FrameTimeStamp;
            retValue.IsComplete = this.IsComplete;
            Array.Copy(this.Payload, index, retValue.Payload, 0, Size);
            return retValue;
        }
    }
}
