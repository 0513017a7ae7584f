///////////////////////////////////////////////////////////////////////
// AsfHeaderPatcher.cs
// 
// This class parses the ASF header provided and replaces the video stream 
// info section of the ASF header with variable specified in xml. Is quite poor in
// error checks and can crash your system if it is badly used or if the source header
// is badly formed.
///////////////////////////////////////////////////////////////////////
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace MediaLib
{
    /// <summary>
    /// Walks the objects after the 30-byte ASF header preamble, finds the first stream object whose
    /// type is video, and rebuilds the header with codec bytes from an XML profile appended to that
    /// stream's bitmap info, growing each enclosing size field by the same count.
    /// </summary>
    public class AsfHeaderPatcher
    {
        #region VideoExtraData class
        /// <summary>
        /// Holds the video type-specific data in read and write order: eleven bytes of display
        /// size, flags and bitmap info size, then forty bytes of bitmap info fields, 51 bytes in
        /// all; extraData holds the decoded codec bytes written after them.
        /// </summary>
        public class VideoExtraData
        {
            public uint displayWidth;
            public uint displayHeight;
            public byte flags;
            public ushort bitmapInfoSize;
            public uint biSize;
            public uint vidWidth;
            public uint vidHeight;
            public ushort planes;
            public ushort bitCount;
            public uint compresion;
            public uint imgSize;
            public uint xPels;
            public uint yPels;
            public uint nColorsUsed;
            public uint nColorsImportant;
            public byte[] extraData;
        }
        #endregion

        /// <summary>
        /// Patch the ASF header video stream info, with the values given for xmlProfile.
        /// NOTE: This is poorly tested and may, or may not work with certain encoder output.
        /// You are warned! If you use it. If you are not up to play around with it don't 
        /// bother.
        /// </summary>
        /// <param name="xmlProfile">The xml profile to use for the video stream info.</param>
        /// <param name="headerSource">The source ASF header.</param>
        /// <param name="headerDest">The destination ASF header.</param>
        public static void PatchVideoStreamInfo(string xmlProfile, byte[] headerSource, out byte[] headerDest)
        {
            // A null source gives a null result; other outcomes are null for a malformed header,
            // the unchanged source array, or a new patched array.
            if (headerSource == null)
            {
                headerDest = null;
                return;
            }

            // The copy lets the reader seek forward over objects and later back to offset 30 when
            // the output is built.
            MemoryStream srcStream = new MemoryStream();
            srcStream.Write(headerSource, 0, headerSource.Length);
            srcStream.Seek(0, SeekOrigin.Begin);
            BinaryReader sourceReader = new BinaryReader(srcStream);

            // The first 30 bytes are the header object: 16-byte GUID, 8-byte size, 4-byte object
            // count and two single bytes, all read little-endian by BinaryReader and written back
            // later in the same order.
            Guid memoryAsfHeader = new Guid(sourceReader.ReadBytes(16));
            if (memoryAsfHeader.CompareTo(MMSHConstants.asfHeaderGuid) != 0)
            {
                // invalid source
                headerDest = null;
                return;
            }

            // get all the sizes and variables for the asf header
            ulong headerSize = sourceReader.ReadUInt64();
            uint nHeaderSections = sourceReader.ReadUInt32();
            byte byte1 = sourceReader.ReadByte();
            byte byte2 = sourceReader.ReadByte();

            // to speed things up we do not read all the segments
            // as we know this is where the video stream info is
            while ((srcStream.Position + 24) < srcStream.Length)
            {
                // An object header needs 24 bytes (GUID plus size), so a new object is only read
                // while more than 24 bytes remain; running out without a video stream or the data
                // object gives null.
                Guid iGuid = new Guid(sourceReader.ReadBytes(16));
                // segmentPosition marks the size field, 16 bytes past the object's start, so the
                // object ends at segmentPosition - 16 + segmentSize.
                long segmentPosition = srcStream.Position;
                ulong segmentSize = sourceReader.ReadUInt64();

                // stream segment
                if (iGuid.CompareTo(MMSHConstants.asfStreamGuid) == 0)
                {
                    // Rejects a size below the 24-byte object header or reaching past the buffer
                    // end before anything is read from the body.
                    if (!IsSegmentSizeValid(segmentSize, segmentPosition, srcStream.Length))
                    {
                        headerDest = null;
                        return;
                    }

                    // The fixed stream-object fields take 54 bytes after the size: two GUIDs (32),
                    // time offset (8), two lengths (8), flags (2) and reserved (4).
                    Guid streamType = new Guid(sourceReader.ReadBytes(16));
                    Guid errorCorrectionType = new Guid(sourceReader.ReadBytes(16));
                    ulong timeOffset = sourceReader.ReadUInt64();
                    uint typeSpecificDataLength = sourceReader.ReadUInt32();
                    uint errorCorrectionDataLength = sourceReader.ReadUInt32();
                    ushort flags = sourceReader.ReadUInt16();
                    uint reserved = sourceReader.ReadUInt32();

                    // Refuses type-specific data longer than what is left in the buffer before the
                    // int cast and ReadBytes below.
                    if (typeSpecificDataLength > (ulong)(srcStream.Length - srcStream.Position))
                    {
                        headerDest = null;
                        return;
                    }

                    byte[] typeSpecificData = sourceReader.ReadBytes((int)typeSpecificDataLength);
                    byte[] errorCorrectionData = null;
                    if (errorCorrectionDataLength == 8)
                    {
                        errorCorrectionData = sourceReader.ReadBytes((int)errorCorrectionDataLength);
                    }

                    // parse the video stream info
                    if (streamType.CompareTo(MMSHConstants.asfVideoStreamGuid) == 0)
                    {
                        // 51 bytes is exactly the fixed fields read into VideoExtraData; shorter
                        // data leaves the header unpatched.
                        if (typeSpecificData.Length < 51)
                        {
                            headerDest = headerSource;
                            return;
                        }

                        VideoExtraData vxtra = new VideoExtraData();
                        MemoryStream videoStream = new MemoryStream(typeSpecificData);
                        BinaryReader videoReader = new BinaryReader(videoStream);

                        // video stream data
                        vxtra.displayWidth = videoReader.ReadUInt32();
                        vxtra.displayHeight = videoReader.ReadUInt32();
                        vxtra.flags = videoReader.ReadByte();
                        vxtra.bitmapInfoSize = videoReader.ReadUInt16();
                        vxtra.biSize = videoReader.ReadUInt32();
                        vxtra.vidWidth = videoReader.ReadUInt32();
                        vxtra.vidHeight = videoReader.ReadUInt32();
                        vxtra.planes = videoReader.ReadUInt16();
                        vxtra.bitCount = videoReader.ReadUInt16();
                        vxtra.compresion = videoReader.ReadUInt32();
                        vxtra.imgSize = videoReader.ReadUInt32();
                        vxtra.xPels = videoReader.ReadUInt32();
                        vxtra.yPels = videoReader.ReadUInt32();
                        vxtra.nColorsUsed = videoReader.ReadUInt32();
                        vxtra.nColorsImportant = videoReader.ReadUInt32();

                        // Patching happens only when the type-specific data is exactly 51 bytes,
                        // so a stream that already carries codec bytes after the fixed fields is
                        // returned unchanged.
                        if (videoStream.Position == typeSpecificDataLength)
                        {
                            XmlDocument xdoc = new XmlDocument();
                            // With no resolver, external resources referenced by the profile are
                            // not fetched while loading.
                            xdoc.XmlResolver = null;
                            xdoc.LoadXml(xmlProfile);
                            // Only the first bitmapinfoheader element is used; with none, or with
                            // no codecdata attribute, the source is returned unchanged.
                            XmlNodeList bitmapNodes = xdoc.GetElementsByTagName("bitmapinfoheader");
                            if (bitmapNodes.Count > 0)
                            {
                                XmlAttribute codecData = bitmapNodes[0].Attributes["codecdata"];
                                if (codecData == null)
                                {
                                    headerDest = headerSource;
                                    return;
                                }
                                string dataStr = codecData.Value;
                                // codecdata is parsed as hex text, two characters per byte.
                                vxtra.extraData = HexEncoder.StringToByteArray(dataStr);

                                // update what we can update
                                headerSize += (ulong)(vxtra.extraData.Length);
                                // Every size that encloses the new bytes grows by their count:
                                // with 10 codec bytes, a 40-byte bitmap info becomes 50,
                                // type-specific length 51 becomes 61, and the stream object and
                                // header object sizes each rise by 10; the object count stays the
                                // same since no object is added.
                                uint newTypeSpecificDataLen = typeSpecificDataLength + (uint)(vxtra.extraData.Length);
                                segmentSize += (ulong)(vxtra.extraData.Length);
                                vxtra.bitmapInfoSize = (ushort)(vxtra.bitmapInfoSize + (ushort)(vxtra.extraData.Length));
                                vxtra.biSize = (vxtra.biSize + (uint)(vxtra.extraData.Length));

                                MemoryStream outStream = new MemoryStream();
                                BinaryWriter wrt = new BinaryWriter(outStream);

                                // write up the asf headezr
                                wrt.Write(memoryAsfHeader.ToByteArray());
                                wrt.Write(headerSize);
                                wrt.Write(nHeaderSections);
                                wrt.Write(byte1);
                                wrt.Write(byte2);

                                // write up until the video stream info
                                srcStream.Seek(30, SeekOrigin.Begin);
                                // Reading from offset 30 up to segmentPosition carries every
                                // earlier object unchanged plus the video stream object's own
                                // GUID, so writing resumes with its size field.
                                byte[] dta = sourceReader.ReadBytes((int)(segmentPosition - 30));
                                wrt.Write(dta);

                                // write up the video stream info
                                wrt.Write(segmentSize);
                                wrt.Write(streamType.ToByteArray());
                                wrt.Write(errorCorrectionType.ToByteArray());
                                wrt.Write(timeOffset);
                                wrt.Write(newTypeSpecificDataLen);
                                wrt.Write(errorCorrectionDataLength);
                                wrt.Write(flags);
                                wrt.Write(reserved);
                                wrt.Write(vxtra.displayWidth);
                                wrt.Write(vxtra.displayHeight);
                                wrt.Write(vxtra.flags);
                                wrt.Write(vxtra.bitmapInfoSize);
                                wrt.Write(vxtra.biSize);
                                wrt.Write(vxtra.vidWidth);
                                wrt.Write(vxtra.vidHeight);
                                wrt.Write(vxtra.planes);
                                wrt.Write(vxtra.bitCount);
                                wrt.Write(vxtra.compresion);
                                wrt.Write(vxtra.imgSize);
                                wrt.Write(vxtra.xPels);
                                wrt.Write(vxtra.yPels);
                                wrt.Write(vxtra.nColorsUsed);
                                wrt.Write(vxtra.nColorsImportant);
                                wrt.Write(vxtra.extraData);

                                // write out the rest of the file
                                srcStream.Seek((long)(typeSpecificDataLength + 14 + 48), SeekOrigin.Current);
                                byte[] dta2 = sourceReader.ReadBytes((int)(srcStream.Length - srcStream.Position));
                                wrt.Write(dta2);

                                outStream.Seek(0, SeekOrigin.Begin);
                                // ToArray returns the whole written buffer whatever the position.
                                headerDest = outStream.ToArray();
                                return;
                            }
                            else
                            {
                                headerDest = headerSource;
                            }
                        }
                        else
                        {
                            headerDest = headerSource;
                        }
                        return;
                    }
                    else
                    {
                        // not interested in any other subtypes so we fast forward
                        // 24 is the length of the segment header
                        long currPos = segmentPosition + (long)segmentSize - srcStream.Position - 16;
                        // currPos is the offset from the current position to the object's end;
                        // e.g. an object at 100 (segmentPosition 116) of size 120 ends at 220, so
                        // a reader at 190 moves 116 + 120 - 190 - 16 = 30 bytes.
                        srcStream.Seek(currPos, SeekOrigin.Current);
                    }
                }
                else if (iGuid.CompareTo(MMSHConstants.asfDataGuid) == 0)
                {
                    // Reaching the data object means the header objects ended with no video stream
                    // found, so the source is returned unchanged.
                    Guid clientGuid = new Guid(sourceReader.ReadBytes(16));
                    ulong uu = sourceReader.ReadUInt64();
                    ushort uh = sourceReader.ReadUInt16();

                    headerDest = headerSource;
                    return;
                }
                // "normal" segments
                else
                {
                    // Other header objects are checked, then skipped by their size minus the 24
                    // bytes of GUID and size already read.
                    if (!IsSegmentSizeValid(segmentSize, segmentPosition, srcStream.Length))
                    {
                        headerDest = null;
                        return;
                    }
                    srcStream.Seek((long)segmentSize - 24, SeekOrigin.Current);
                }
            }

            headerDest = null;
            return;
        }

        /// <summary>
        /// True when the size covers at least the 24-byte object header and the object, which
        /// starts 16 bytes before segmentPosition, fits in the stream; e.g. length 500 and
        /// segmentPosition 116 allow sizes 24 through 400.
        /// </summary>
        private static bool IsSegmentSizeValid(ulong segmentSize, long segmentPosition, long streamLength)
        {
            return segmentSize >= 24 && segmentSize <= (ulong)(streamLength - segmentPosition + 16);
        }
    }
}
