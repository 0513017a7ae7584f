using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AnnealingStream;

using prironix.Messages;

namespace prironix {
  /// <summary>
  /// Provides helper functions for finding useful fields within a packet
  /// </summary>
	public class PacketHelper
	{
    /// <summary>
    /// The private constructor stops instances being made; every member is static.
    /// </summary>
    private PacketHelper()
    {
    }

    /// <summary>
    /// Packet types by the names the receive switch uses, valued as in VersionCommsConsts.
    /// </summary>
    public const int TYPE_ROUTE = VersionCommsConsts.TYPE_PASTRY_EVENT_MESSAGE;
    public const int TYPE_PING = VersionCommsConsts.TYPE_SP_MANAGER_PING;
    public const int TYPE_PINGREPLY = VersionCommsConsts.TYPE_SP_MANAGER_PING_REPLY;
    public const int TYPE_BEAT = VersionCommsConsts.TYPE_SP_CHANNEL_HEARTBEAT;
    public const int TYPE_BEAT_REPLY = VersionCommsConsts.TYPE_SP_CHANNEL_HEARTBEAT_REPLY;
    public const int TYPE_BEAT_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_PACKET_ACK;
    public const int TYPE_RS_HELLOREPLY = VersionCommsConsts.TYPE_SP_RELAY_REPLY;
    public const int TYPE_RS_KEEPALIVE_REPLY = VersionCommsConsts.TYPE_SP_RELAY_HEARTBEAT_REPLY;
    public const int TYPE_CONNECT = VersionCommsConsts.TYPE_SP_CHANNEL_DIRECT_SEND_PW;
    public const int TYPE_CONNECT_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_DIRECT_ACK_PW;
    public const int TYPE_BEAT_IPV6 = VersionCommsConsts.TYPE_SP_CHANNEL_DIRECT_SEND_ATTEMPT;
    public const int TYPE_BEAT_IPV6_REPLY = VersionCommsConsts.TYPE_SP_CHANNEL_DIRECT_REPLY_ATTEMPT;
    public const int TYPE_BEAT_IPV6_REVERSED = VersionCommsConsts.TYPE_SP_CHANNEL_DIRECT_ATTEMPT_REVERSE;
    public const int TYPE_BEAT_IPV6_REVERSED_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_DIRECT_CONFIRM_REVERSE;
    public const int TYPE_CONNECT_IPV4_LAN = VersionCommsConsts.TYPE_SP_CHANNEL_LAN_SEND_PW;
    public const int TYPE_CONNECT_IPV4_LAN_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_LAN_ACK_PW;
    public const int TYPE_BEAT_IPV4_LAN = VersionCommsConsts.TYPE_SP_CHANNEL_LAN_SEND_ATTEMPT;
    public const int TYPE_BEAT_IPV4_LAN_REPLY = VersionCommsConsts.TYPE_SP_CHANNEL_LAN_REPLY_ATTEMPT;
    public const int TYPE_BEAT_IPV4_LAN_REVERSED = VersionCommsConsts.TYPE_SP_CHANNEL_LAN_ATTEMPT_REVERSE;
    public const int TYPE_BEAT_IPV4_LAN_REVERSED_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_LAN_CONFIRM_REVERSE;
    public const int TYPE_CONNECT_IPV4_PUBLIC = VersionCommsConsts.TYPE_SP_CHANNEL_PUBLIC_SEND_PW;
    public const int TYPE_CONNECT_IPV4_PUBLIC_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_PUBLIC_ACK_PW;
    public const int TYPE_BEAT_IPV4_PUBLIC = VersionCommsConsts.TYPE_SP_CHANNEL_PUBLIC_SEND_ATTEMPT;
    public const int TYPE_BEAT_IPV4_PUBLIC_REPLY = VersionCommsConsts.TYPE_SP_CHANNEL_PUBLIC_REPLY_ATTEMPT;
    public const int TYPE_BEAT_IPV4_PUBLIC_REVERSED = VersionCommsConsts.TYPE_SP_CHANNEL_PUBLIC_ATTEMPT_REVERSE;
    public const int TYPE_BEAT_IPV4_PUBLIC_REVERSED_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_PUBLIC_CONFIRM_REVERSE;
    public const int TYPE_CONNECT_IPV4_FULLCONE = VersionCommsConsts.TYPE_SP_CHANNEL_FULLCONE_SEND_PW;
    public const int TYPE_CONNECT_IPV4_FULLCONE_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_FULLCONE_ACK_PW;
    public const int TYPE_BEAT_IPV4_FULLCONE = VersionCommsConsts.TYPE_SP_CHANNEL_FULLCONE_SEND_ATTEMPT;
    public const int TYPE_BEAT_IPV4_FULLCONE_REPLY = VersionCommsConsts.TYPE_SP_CHANNEL_FULLCONE_REPLY_ATTEMPT;
    public const int TYPE_BEAT_IPV4_FULLCONE_REVERSED = VersionCommsConsts.TYPE_SP_CHANNEL_FULLCONE_ATTEMPT_REVERSE;
    public const int TYPE_BEAT_IPV4_FULLCONE_REVERSED_ACK = VersionCommsConsts.TYPE_SP_CHANNEL_FULLCONE_CONFIRM_REVERSE;
    public const int TYPE_PACKAGE_REPLY = VersionCommsConsts.TYPE_SP_RELAY_PING_REPLY;
    public const int TYPE_LOST_CONNECTION = VersionCommsConsts.TYPE_SP_CHANNEL_QUALITY_PROBLEM;
    public const int TYPE_SPLITSTREAM_PUBLISH_EVENT = VersionCommsConsts.TYPE_SPLITSTREAM_PUBLISH_EVENT_MESSAGE;
    public const int TYPE_SPLITSTREAM_AGREE = VersionCommsConsts.TYPE_SPLITSTREAM_PUBLISH_EVENT_AGREE;
    public const int TYPE_SPLITSTREAM_UNKNOWN = VersionCommsConsts.TYPE_SPLITSTREAM_PUBLISH_EVENT_UNKNOWN;
    public const int TYPE_DIRECT = VersionCommsConsts.TYPE_DIRECT_EVENT;
    public const int TYPE_SP_MANAGER_INFORM_BROADCAST = VersionCommsConsts.TYPE_SP_MANAGER_INFORM_BROADCAST;
    public const int TYPE_SP_MANAGER_REPLY_TO_INFORM_BROADCAST = VersionCommsConsts.TYPE_SP_MANAGER_REPLY_TO_INFORM_BROADCAST;
    public const int TYPE_SP_MANAGER_INFORM_KEEPALIVE = VersionCommsConsts.TYPE_SP_MANAGER_INFORM_KEEPALIVE;

    #region packet construction
    /// <summary>
    /// Creates a byte array which will become a common header when 
    /// prepended to a generic packet
    /// </summary>
    /// <param name="from">
    /// The sender of the packet
    /// </param>
    /// <param name="to">
    /// The receiver of the packet
    /// </param>
    /// <param name="type">
    /// The type of packet this is
    /// </param>
    /// <returns>
    /// The byte array representing a correct header packet
    /// </returns>
    public static byte[] CreateCommonHeader(string from, string to, int type, bool toAck)
    {
      // Uses the process-wide cloud number held in CommsManager.cloud.
      return CreateCommonHeader(CommsManager.cloud, from, to, type, toAck);
    }

    /// <summary>
    /// Header layout: byte 0 is the version, byte 1 the cloud, byte 2 the flags, then the from id
    /// at offset 3, the to id at 3+ByteLength, and the type at 3+2*ByteLength. A null from or to
    /// leaves its slot as zero bytes.
    /// </summary>
    public static byte[] CreateCommonHeader(int cloud, string from, string to, int type, bool toAck)
    {

      //from node, to node, packet number, sequence type
      MemoryStream mem = new MemoryStream(MessageType.CommonHeaderLength);

      //check the number of bits we will be copying
      if (!BitConverter.IsLittleEndian)
      {
        // The fields are copied as the first byte of a BitConverter result, which is the low byte
        // only on little-endian machines.
        throw new System.ApplicationException("Architecture is not little-endian.");
      }	  
      // The version and cloud must each fit in one byte, because only byte 0 is written.
      if(MessageType.CommonHeaderVersion >= Math.Pow(2, 8)){
        throw new System.ArgumentException("Version number too high.");
      }	  
      if(cloud >= Math.Pow(2, 8)){
        throw new System.ArgumentException("Cloud number too high.");
      }

      //Bitconverter will return a byte array with the Least Significant Bit first.
      //Everything is via Intel X86 byte order. Network byte order is Most Significant Bit first.
      //This code will have to change if the application is to be portable to a Mac/Linux/PocketPC.
      
      //VERSION NUMBER
      byte[] version = BitConverter.GetBytes(MessageType.CommonHeaderVersion);
      byte version1 = version[0];

      mem.Seek(0, System.IO.SeekOrigin.Begin);
      mem.WriteByte(version1);

      //CLOUD NUMBER
      byte[] cloudReal = BitConverter.GetBytes(cloud);
      byte cloud1 = cloudReal[0];

      mem.Seek(1, System.IO.SeekOrigin.Begin);
      mem.WriteByte(cloud1);

      // TYPE AND TO ACK FIELD
      byte typeAndAck = 0;

      if( toAck ){
        // Bit 6 of the flags byte marks a packet that needs an ack. CommonHeaderGetToACK reads the
        // same bit.
        typeAndAck |= 64;
      }
      if( to == null ){
        // Bit 7 set means there is no recipient. CommonHeaderGetTo returns null when it sees this
        // bit.
        typeAndAck |= 128;
      }

      mem.Seek(2, System.IO.SeekOrigin.Begin);
      mem.WriteByte(typeAndAck);

      // FROM
      if(from != null){
        byte[] fromByteArr = NodeId.Parse(from).ToByteArray();
        mem.Seek(3, SeekOrigin.Begin);
        mem.Write(fromByteArr, 0, NodeId.ByteLength); 
      }

      // TO
      if(to != null){
        byte[] toByteArr = NodeId.Parse(to).ToByteArray();
        mem.Seek(3 + NodeId.ByteLength, SeekOrigin.Begin);
        mem.Write(toByteArr, 0, NodeId.ByteLength);
      }

      // TYPE
      mem.Seek(3 + 2*NodeId.ByteLength, SeekOrigin.Begin);
      // The cast keeps only the low 8 bits of the type, so values above 255 wrap.
      mem.WriteByte((byte)type);

      return mem.ToArray();
    }

    /// <summary>
    /// Creates a byte array which will become a Pastry header when 
    /// prepended to a generic packet
    /// </summary>
    /// <returns>
    /// The byte array representing a correct header packet
    /// </returns>
    public static byte[] CreatePastryHeader(int messageNumber, int sequenceType, int packetNumber){
        // Layout: bytes 0-1 hold the message number as a little-endian short, byte 2 the sequence
        // bits, and bytes 3-4 the packet number.
        MemoryStream mem = new MemoryStream(MessageType.MessageLength*4);
        BinaryWriter writer = new BinaryWriter(mem);
      
        /* Message number*/
		mem.Seek(0, SeekOrigin.Begin);
        writer.Write((short)messageNumber);
      
        /* ACL, alt, seq byte */
        mem.Seek(2, SeekOrigin.Begin);

        // Bit 0 is client-to-server and bit 1 is server-to-client. PastryHeaderGetSequenceType
        // reads them back as 1, 2 or 3.
        System.Collections.BitArray bits = new System.Collections.BitArray(8, false);
        // now whether it's ACLd
        if(sequenceType == MessageType.NoSequence){
        }else if(sequenceType == MessageType.ClientToServerSequence){
          bits[0] = true;
        }else if(sequenceType == MessageType.ServerToClientSequence){
          bits[1] = true;
        }else if(sequenceType == MessageType.ClientServerSequence){
          bits[0] = true;
          bits[1] = true;
        }
        
        byte[] seqTypePlusPadding = new byte[1];
        bits.CopyTo(seqTypePlusPadding, 0);
		// Writing to the stream directly leaves the writer's position correct, because
		// BinaryWriter does not buffer the MemoryStream.
		mem.WriteByte(seqTypePlusPadding[0]);
 
        /* Packet number */
        mem.Seek(3, SeekOrigin.Begin);
        // Modulo 65535 wraps 65535 to 0, so packet numbers run from 0 to 65534.
        writer.Write((ushort)(packetNumber%65535));

        return mem.ToArray();
    }
    #endregion

    #region packet dissection
    /// <summary>
    /// Returns the version number associated with a packet
    /// </summary>
    /// <param name="packet">
    /// The packet
    /// </param>
    /// <returns>
    /// The version number
    /// </returns>
    public static int CommonHeaderGetVersionNumber(byte[] packet) {

      //check the number of bits we will be copying
      if (!BitConverter.IsLittleEndian)
      {
        throw new System.ApplicationException("Architecture is not little-endian.");
      }
      MemoryStream mem = new MemoryStream(packet, 0, 1, false);
      BinaryReader reader = new BinaryReader(mem);

      // The single byte goes into the low byte of a zeroed int buffer, so the result is 0-255.
      byte[] buf = new byte[Marshal.SizeOf(typeof(int))];
      buf[0] = reader.ReadByte();
      return BitConverter.ToInt32(buf, 0);
    }

    /// <summary>
    /// Gets the cloud number of this packet
    /// </summary>
    /// <param name="packet">
    /// The packet
    /// </param>
    /// <returns>
    /// The cloud number
    /// </returns>
    public static int CommonHeaderGetCloudNumber(byte[] packet) {

      //check the number of bits we will be copying
      if (!BitConverter.IsLittleEndian)
      {
        throw new System.ApplicationException("Architecture is not little-endian.");
      }

      MemoryStream mem = new MemoryStream(packet, 1, 1, false);
      BinaryReader reader = new BinaryReader(mem);

      byte[] buf = new byte[Marshal.SizeOf(typeof(int))];
      buf[0] = reader.ReadByte();
      return BitConverter.ToInt32(buf, 0);
    }
    /// <summary>
    /// Returns true if the header has an ack bit. Just a utility function.
    /// </summary>
    /// <param name="packet">
    /// The packet
    /// </param>
    /// <returns>
    /// Packet has an ack field 
    /// </returns>
    public static bool CommonHeaderGetToACK(byte[] packet)
    {
      // Every reader rejects headers of other versions before it reads any field.
      if(!(CommonHeaderGetVersionNumber(packet) == MessageType.CommonHeaderVersion)){
        throw new System.ArgumentException("Unable to process this version");
      }
      MemoryStream mem = new MemoryStream(packet, 2, 1, false);
      BinaryReader reader = new BinaryReader(mem);

      byte[] buf = new byte[1];
      buf[0] = reader.ReadByte();

      //figure out which bits are set
      System.Collections.BitArray bits = new System.Collections.BitArray(buf);

      // BitArray index 6 is the 64 bit that CreateCommonHeader sets for toAck.
      return bits[6];
    }

    public static string CommonHeaderGetFrom(byte[] packet){
      if(!(CommonHeaderGetVersionNumber(packet) == MessageType.CommonHeaderVersion)){
        throw new System.ArgumentException("Unable to process this version");
      }

      MemoryStream mem = new MemoryStream(packet, 3, NodeId.ByteLength, false);

      NodeId from = new NodeId();
      from.ReadFromByteArr(mem.ToArray());

      return from.ToString();
    }

    public static string CommonHeaderGetTo(byte[] packet){

      if(!(CommonHeaderGetVersionNumber(packet) == MessageType.CommonHeaderVersion)){
        throw new System.ArgumentException("Unable to process this version");
      }
      
      MemoryStream mem = new MemoryStream(packet, 2, 1, false);
      BinaryReader reader = new BinaryReader(mem);

      byte[] buf = new byte[1];
      buf[0] = reader.ReadByte();

      //figure out which bits are set
      System.Collections.BitArray bits = new System.Collections.BitArray(buf);
      // Bit 7 is set when the header was built with a null recipient.
      bool toExists = bits[7];

      if(toExists){
        return null;
      }
      
      mem = new MemoryStream(packet, 3+NodeId.ByteLength, NodeId.ByteLength, false);

      NodeId to = new NodeId();
      to.ReadFromByteArr(mem.ToArray());

      return to.ToString();
    }

    public static int CommonHeaderGetType(byte[] packet){

      if(!(CommonHeaderGetVersionNumber(packet) == MessageType.CommonHeaderVersion)){
        throw new System.ArgumentException("Unable to process this version");
      }
      MemoryStream mem = new MemoryStream(packet, 3+(2*NodeId.ByteLength), 1, false);

      // ReadByte returns -1 if the packet ends before the type byte.
      return mem.ReadByte();
    }

    // messageNumber is a unique identifier for this message
    public static int PastryHeaderGetMessageNumber(byte[] packet){

      if(!(CommonHeaderGetVersionNumber(packet) == MessageType.CommonHeaderVersion)){
        throw new System.ArgumentException("Unable to process this version");
      }
      // The Pastry header starts right after the one-byte type field.
      MemoryStream mem = new MemoryStream(packet, (3+(2*NodeId.ByteLength)+1), 2, false);
      BinaryReader reader = new BinaryReader(mem);

      // The message number was written as a short, so values above 32767 read back as different,
      // unsigned numbers.
      return reader.ReadUInt16();
    }

    public static int PastryHeaderGetSequenceType(byte[] packet){

      if(!(CommonHeaderGetVersionNumber(packet) == MessageType.CommonHeaderVersion)){
        throw new System.ArgumentException("Unable to process this version");
      }
      MemoryStream mem = new MemoryStream(packet, (3+(2*NodeId.ByteLength)+3), 1, false);
      BinaryReader reader = new BinaryReader(mem);

      byte[] buf = new byte[1];
      buf[0] = reader.ReadByte();

      //figure out which bits are set
      System.Collections.BitArray bits = new System.Collections.BitArray(buf);
      bool bit1 = bits[0];
      bool bit2 = bits[1];

      //return them as a more simple package....
      int result = 0;
      if(bit1) {result++;}
      if(bit2) {result+=2;}

      return result;
    }

    public static ushort PastryHeaderGetPacketNumber(byte[] packet){

      if(!(CommonHeaderGetVersionNumber(packet) == MessageType.CommonHeaderVersion)){
        throw new System.ArgumentException("Unable to process this version");
      }
      MemoryStream mem = new MemoryStream(packet, (3+(2*NodeId.ByteLength)+4), 2, false);
      BinaryReader reader = new BinaryReader(mem);

      return reader.ReadUInt16();
    }
    #endregion
	}
}
