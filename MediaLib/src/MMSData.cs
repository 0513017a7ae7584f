/*
 * Holds one data packet: a 32-bit location id, two single-byte fields, a 16-bit payload length and
 * the payload. The stream constructor and GetObjectData use the same field order, so reading back
 * what GetObjectData wrote restores the same values.
 */
using System;
using System.IO;


namespace MediaLib
{   
    /// <summary>
    /// mac to viewer data
    /// </summary>
    internal class MMSData
    {
        protected int locationId;
        protected byte playIncarnation;
        protected byte afFlags;
        protected UInt16 packetSize;
        protected byte[] payload;

        public MMSData(Stream stream)
        {
            BinaryReader br = new BinaryReader(stream);
            locationId = br.ReadInt32();
            playIncarnation = br.ReadByte();
            afFlags = br.ReadByte();
            packetSize = br.ReadUInt16();

            // Reads exactly packetSize bytes; a stream that ends early yields a shorter payload
            // without error.
            payload = br.ReadBytes(packetSize);
        }

        public MMSData(int locationId, byte playIncarnation, byte afFlags, byte[] payload)
        {
            this.locationId = locationId;
            this.playIncarnation = playIncarnation;
            this.afFlags = afFlags;
            this.payload = payload;
            // The length comes from the payload and is cast to 16 bits, so payloads over 65535
            // bytes wrap.
            this.packetSize = (ushort) payload.Length;
        }

        public virtual void GetObjectData(System.IO.Stream stream)
        {
            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(locationId);
            bw.Write(playIncarnation);
            bw.Write(afFlags);
            bw.Write(packetSize);
            bw.Write(payload);
        }

    }

}
