/*
 * Represents one typed chunk and converts it to and from bytes. ParseChunk reads a chunk from a
 * byte array or stream, CreateChunk builds one from a type, sequence and payload, and ToArray,
 * ToStream and both DumpChunk overloads write one out. ToArray and ToStream pick one of three
 * layouts by type. Data, header and playlist chunks carry a 12-byte front (type, size, sequence,
 * unknown, size2) and then the payload. Reset, EOF and packet-pair chunks carry the type, the
 * length 4 and a zero 32-bit word, and any other type gets the type and a zero length. All values
 * go through BinaryReader and BinaryWriter, so they are little-endian.
 */
using System;
using System.Linq;
using System.IO;
using log4net;
using System.Reflection;

namespace MediaLib
{
    public class ChunkInfo
    {
        /// <summary>
        /// Raw chunk type word; it is compared against AsfChunkType values to choose the layout
        /// when reading and writing.
        /// </summary>
        public UInt16 type;
        /// <summary>
        /// For data, header and playlist chunks built here this equals size2: the bytes after the
        /// type and size words, which is the payload plus 8. On parse it is only compared with 8,
        /// for the reset, EOF and packet-pair forms.
        /// </summary>
        public UInt16 size;
        public UInt32 sequence;
        public UInt16 unknown;
        /// <summary>
        /// Second copy of the length; ParseChunk uses this one, not size, to work out the payload
        /// length as size2 minus 8.
        /// </summary>
        public UInt16 size2;
        /// <summary>
        /// Payload; it must be non-null for data, header and playlist chunks, because the writers
        /// and the size computation both touch it.
        /// </summary>
        public byte[] data;

        /// <summary>
        /// convert this chunk into an array
        /// </summary>
        /// <returns>array of data representing a chunk</returns>
        public byte[] ToArray()
        {
            // Produces the same bytes ToStream writes, but into a fresh memory stream, so the
            // caller gets an array without supplying a target stream.
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            bw.Write(this.type);

            if (this.type == (ushort)AsfChunkType.ChunkTypeData ||
                this.type == (ushort)AsfChunkType.ChunkTypeData2 ||
                this.type == (ushort)AsfChunkType.ChunkTypeHeader ||
                this.type == (ushort)AsfChunkType.ChunkTypeHeader2 ||
                this.type == (ushort)AsfChunkType.ChunkTypePlaylist ||
                this.type == (ushort)AsfChunkType.ChunkTypePlaylist2)
            {
                bw.Write(this.size);
                bw.Write(this.sequence);
                bw.Write(this.unknown);
                bw.Write(this.size2);
                bw.Write(this.data);
            }
            else if (this.type == (ushort)AsfChunkType.ChunkTypeReset || 
                this.type == (ushort)AsfChunkType.ChunkTypeReset2 ||
                this.type == (ushort)AsfChunkType.ChunkTypeEOF ||
                this.type == (ushort)AsfChunkType.ChunkTypeEOF2 ||
                this.type == (ushort)AsfChunkType.ChunkTypePacketPair ||
                this.type == (ushort)AsfChunkType.ChunkTypePacketPair2 )
            {
                // Fixed body for these types: length 4 and then a zero 32-bit word, whatever size,
                // sequence or data hold.
                bw.Write((ushort) 4);
                bw.Write(0U);
            }
            else
            {
                // Unknown types are written as the type plus a zero length, with no body.
                bw.Write( (ushort) 0);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// write this chunk to a stream
        /// </summary>
        /// <returns>number of bytes written</returns>
        public int ToStream(Stream stream )
        {
            // The writer is not disposed, so the caller's stream stays open for further chunks.
            BinaryWriter bw = new BinaryWriter(stream);

            bw.Write(this.type);

            if (this.type == (ushort)AsfChunkType.ChunkTypeData ||
                this.type == (ushort)AsfChunkType.ChunkTypeData2 ||
                this.type == (ushort)AsfChunkType.ChunkTypeHeader ||
                this.type == (ushort)AsfChunkType.ChunkTypeHeader2 ||
                this.type == (ushort)AsfChunkType.ChunkTypePlaylist ||
                this.type == (ushort)AsfChunkType.ChunkTypePlaylist2 )
            {
                bw.Write(this.size);
                bw.Write(this.sequence);
                bw.Write(this.unknown);
                bw.Write(this.size2);
                bw.Write(this.data);

                // return size + chunk start
                return size + sizeof(UInt16) + sizeof(UInt16);
            }
            else if (this.type == (ushort)AsfChunkType.ChunkTypeReset ||
                this.type == (ushort)AsfChunkType.ChunkTypeReset2 ||
                this.type == (ushort)AsfChunkType.ChunkTypeEOF ||
                this.type == (ushort)AsfChunkType.ChunkTypeEOF2 ||
                this.type == (ushort)AsfChunkType.ChunkTypePacketPair ||
                this.type == (ushort)AsfChunkType.ChunkTypePacketPair2 )
            {
                bw.Write((ushort) 4);
                bw.Write(0U);

                // return the chunk start + the zero field
                return sizeof(UInt16) + sizeof(UInt16) + sizeof(UInt32) ;
            }
            else
            {
                bw.Write((ushort) 0);
                // Only the 2-byte type and the 2-byte zero length are counted.
                return sizeof(UInt16) + sizeof(UInt16);
            }
        }


        /// <summary>
        /// static constructor to create chunks
        /// </summary>
        /// <param name="data">data to copy in</param>
        /// <returns>chunk object on success, null on error</returns>
        public static ChunkInfo ParseChunk(byte[] data)
        {
            // Wraps the array and defers to the stream overload, so a short or malformed array
            // yields null. A null array throws here instead, before the stream overload's catch
            // can turn it into null.
            MemoryStream ms = new MemoryStream(data);
            return ParseChunk(ms);
        }
        /// <summary>
        /// Reads one chunk from the current position. Any exception while reading, such as running
        /// off the end of the stream, makes it return null. An unrecognised type still returns a
        /// chunk that holds only type and size.
        /// </summary>
        public static ChunkInfo ParseChunk(Stream ms)
        {
            ChunkInfo chunk = new ChunkInfo();
            UInt16 sz;

            BinaryReader br = new BinaryReader(ms);

            // Holds the status word read from reset, EOF and packet-pair chunks; it is not stored
            // on the chunk.
            Int32 hResult = 0;
            try
            {
                // Skips 16-bit words until one whose low seven bits equal 0x24, or until the
                // stream ends; the do-while reads at least one word. If nothing matches, type
                // keeps the last word read and the size read below fails at end of stream, so the
                // call returns null. An empty stream fails on the first read.
                do
                {
                    chunk.type = br.ReadUInt16();
                } while (((chunk.type & 0x7f) != 0x24)
                    && ms.Position < ms.Length);

                // Read for every type, although the data branch below sizes the payload from size2
                // instead.
                chunk.size = br.ReadUInt16();

                switch ((AsfChunkType)chunk.type)
                {
                    case AsfChunkType.ChunkTypeHeader:
                    case AsfChunkType.ChunkTypeHeader2:
                    case AsfChunkType.ChunkTypeData:
                    case AsfChunkType.ChunkTypeData2:
                    case AsfChunkType.ChunkTypePlaylist:
                    case AsfChunkType.ChunkTypePlaylist2:

                        // The 8 bytes of sequence, unknown and size2 that size2 counts on top of
                        // the payload.
                        sz = 2 * sizeof(UInt16) + sizeof(UInt32);
                        chunk.sequence = br.ReadUInt32();
                        chunk.unknown = br.ReadUInt16();
                        chunk.size2 = br.ReadUInt16();
                        // Payload length is size2 - 8, so size2 108 reads 100 bytes. A size2 below
                        // 8 gives a negative count, which ReadBytes rejects with an exception, so
                        // the method returns null. A stream that ends early just yields a shorter
                        // array.
                        chunk.data = br.ReadBytes(chunk.size2 - sz);
                        break;

                    case AsfChunkType.ChunkTypeReset:
                    case AsfChunkType.ChunkTypeReset2:
                        // The status word is consumed, and when size is 8 a further 32-bit word is
                        // too. This leaves the stream at the next chunk for both the 4-byte and
                        // the 8-byte forms.
                        hResult = br.ReadInt32();
                        sz = sizeof(UInt16) + sizeof(UInt16);
                        if (chunk.size == 8)
                        {
                            br.ReadUInt32();
                            sz += sizeof(UInt32);
                        }
                        log.Debug("mms reset chunk");
                        break;
                    case AsfChunkType.ChunkTypeEOF:
                    case AsfChunkType.ChunkTypeEOF2:
                        // Consumed the same way as the reset case.
                        hResult = br.ReadInt32();
                        sz = sizeof(UInt16) + sizeof(UInt16);
                        if (chunk.size == 8)
                        {
                            br.ReadUInt32();
                            sz += sizeof(UInt32);
                        }
                        log.Debug("mms EOF chunk");
                        break;
                    case AsfChunkType.ChunkTypePacketPair:
                    case AsfChunkType.ChunkTypePacketPair2:
                        // Consumed the same way as the reset case.
                        hResult = br.ReadInt32();
                        sz = sizeof(UInt16) + sizeof(UInt16);
                        if (chunk.size == 8)
                        {
                            br.ReadUInt32();
                            sz += sizeof(UInt32);
                        }
                        log.Debug("mms packet pair chunk");
                        break;
                    // Test chunks read nothing beyond type and size, so any body they carry stays
                    // in the stream for the next call.
                    case AsfChunkType.ChunkTypeTest:
                    case AsfChunkType.ChunkTypeTest2:
                        log.Debug("mms test chunk");
                        break;
                    // Unmatched types are logged and returned with only type and size set, not as
                    // null.
                    default:
                        sz = 0;
                        log.Debug("invalid chunk type " + chunk.type + " size " + chunk.size);
                        break;
                }
                
            }
            catch (Exception)
            {
                return null;
            }

            return chunk;
        }

        public static int DumpChunk(ChunkInfo chunk, Stream ms )
        {
            // A null chunk writes nothing and counts as 0 bytes; otherwise the result is whatever
            // ToStream reports.
            if (chunk == null) return 0;

            BinaryWriter bw = new BinaryWriter(ms);
            int numBytes = chunk.ToStream(ms);
            return numBytes;
        }

        public static int DumpChunk(UInt16 type, UInt32 sequence, byte[] data, Stream ms)
        {
            // Builds the chunk the same way CreateChunk does and writes it at once, returning the
            // byte count from ToStream.
            ChunkInfo chunk = new ChunkInfo();

            chunk.type = type;

            if (type == (ushort)AsfChunkType.ChunkTypeHeader ||
                type == (ushort)AsfChunkType.ChunkTypeHeader2 )
            {
                // Header chunks built here get sequence 0, whatever the caller passes.
                chunk.sequence = 0;
            }
            else
            {
                chunk.sequence = sequence;
            }
            chunk.data = data;
            // Fixed value stored in the unknown field of chunks built here.
            chunk.unknown = 0xc00;

            if (type == (ushort)AsfChunkType.ChunkTypeData ||
                type == (ushort)AsfChunkType.ChunkTypeData2 ||
                type == (ushort)AsfChunkType.ChunkTypeHeader ||
                type == (ushort)AsfChunkType.ChunkTypeHeader2 ||
                type == (ushort)AsfChunkType.ChunkTypePlaylist ||
                type == (ushort)AsfChunkType.ChunkTypePlaylist2 )
            {
                // The 8 covers sequence, unknown and size2, so 100 payload bytes give 108. The
                // ushort cast wraps for payloads over 65527 bytes, and a null data throws here for
                // these types.
                chunk.size = chunk.size2 = (ushort)(data.Length + 8);
            }
            else if (type == (ushort)AsfChunkType.ChunkTypeReset ||
                type == (ushort)AsfChunkType.ChunkTypeReset2 ||
                type == (ushort)AsfChunkType.ChunkTypeEOF ||
                type == (ushort)AsfChunkType.ChunkTypeEOF2 ||
                type == (ushort)AsfChunkType.ChunkTypePacketPair ||
                type == (ushort)AsfChunkType.ChunkTypePacketPair2 )
            {
                // ToStream ignores this value for these types and writes the literal length 4.
                chunk.size = chunk.size2 = 4;
            }
            else
            {
                chunk.size = chunk.size2 = 0;
            }

            int numBytes = chunk.ToStream(ms);

            return numBytes;
        }


        /// <summary>
        /// static constructor to create chunks
        /// </summary>
        /// <param name="data">data to copy in</param>
        /// <returns>chunk object on success, null on error</returns>
        public static ChunkInfo CreateChunk(UInt16 type, UInt32 sequence, byte[] data)
        {
            // Same construction as the second DumpChunk overload, but the chunk is returned
            // unwritten. The method returns a new chunk rather than null; a null payload for data,
            // header or playlist types throws instead.
            ChunkInfo chunk = new ChunkInfo();

            chunk.type = type;

            if (type == (ushort)AsfChunkType.ChunkTypeHeader ||
                type == (ushort)AsfChunkType.ChunkTypeHeader2 )
            {
                chunk.sequence = 0;
            }
            else
            {
                chunk.sequence = sequence;
            }
            chunk.data = data;
            chunk.unknown = 0xc00;

            if (type == (ushort)AsfChunkType.ChunkTypeData ||
                type == (ushort)AsfChunkType.ChunkTypeData2 ||
                type == (ushort)AsfChunkType.ChunkTypeHeader ||
                type == (ushort)AsfChunkType.ChunkTypeHeader2 ||
                type == (ushort)AsfChunkType.ChunkTypePlaylist ||
                type == (ushort)AsfChunkType.ChunkTypePlaylist2 )
            {
                chunk.size = chunk.size2 = (ushort)(data.Length + 8);
            }
            else if (type == (ushort)AsfChunkType.ChunkTypeReset || 
                type == (ushort)AsfChunkType.ChunkTypeReset2 ||
                type == (ushort)AsfChunkType.ChunkTypeEOF ||
                type == (ushort)AsfChunkType.ChunkTypeEOF2 ||
                type == (ushort)AsfChunkType.ChunkTypePacketPair ||
                type == (ushort)AsfChunkType.ChunkTypePacketPair2 )
            {
                chunk.size = chunk.size2 = 4;
            }
            else
            {
                chunk.size = chunk.size2 = 0;
            }

            return chunk;
        }

        /// <summary>
        /// One logger shared by all ChunkInfo instances and named after the declaring type;
        /// ParseChunk writes its debug messages to it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    }    
}
