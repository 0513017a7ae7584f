/*
 * Finds a WMV3 or WVC1 stream's profile and interlace flag from its codec extra data, then
 * classifies frames by the picture-type bits at the start of a frame's first byte. The constructor
 * stores the size, rate and bit rate, picks the FourCC and decodes the extra data; when there is
 * none, the advanced profile is assumed. GetFrameType classifies only advanced-profile frames;
 * simple and main profile frames give INVALID_FRAME.
 */
using System;
using System.Net;
using System.IO;

namespace MediaLib
{
    public class WMV9Parser
    {
        private int width;
        private int height;
        private int framesPerSecond;
        private int bitRate;

        private WMV9FourCC fourCC;
        private WMV9Profile profile = WMV9Profile.INVALID_PROFILE;

        private bool interlacedFlag = false;

        public WMV9Parser(int width, int height, int framesPerSecond, int bitRate, byte[] extraData, string fourCC)
        {
            this.width = width;
            this.height = height;
            this.framesPerSecond = framesPerSecond;
            this.bitRate = bitRate;

            // The comparison ignores case; any other FourCC throws.
            if (String.Compare(fourCC, "WMV3", true) == 0)
            {
                this.fourCC = WMV9FourCC.WMV3_FOURCC;
            }
            else if (String.Compare(fourCC, "WVC1", true) == 0)
            {
                this.fourCC = WMV9FourCC.WVC1_FOURCC;
            }
            else
            {
                throw new Exception("Incorrect fourcc " + fourCC);
            }
            if (extraData != null)
            {
                DecodeExtraData(extraData);
            }
            else
            {
                profile = WMV9Profile.ADVANCED_PROFILE;
            }
        }

        private void DecodeExtraData(byte[] extraData)
        {
            if (fourCC == WMV9FourCC.WMV3_FOURCC)
            {
                DecodeSequenceHeader(new MemoryStream(extraData));
            }
            else
            {
                // For WVC1, the data after the first 00 00 01 0F byte sequence is decoded; without
                // that sequence, the profile is assumed advanced.
                byte[] endSeqMarker = { 0, 0, 1, 15 };

                int foundIndex = -1;
                for (int i = 0; i < (extraData.Length - 4); ++i)
                {
                    if ((endSeqMarker[0] == extraData[i]) &&
                        (endSeqMarker[1] == extraData[i+1]) && 
                        (endSeqMarker[2] == extraData[i+2]) && 
                        (endSeqMarker[3] == extraData[i+3]))
                    {
                        foundIndex = i;
                        break;
                    }
                }
                if (foundIndex >= 0)
                {
                    MemoryStream tmp = new MemoryStream();
                    tmp.Write(extraData, foundIndex + 4, extraData.Length - foundIndex - 4);
                    tmp.Seek(0, SeekOrigin.Begin);

                    DecodeSequenceHeader(tmp);
                }
                else
                {
                    this.profile = WMV9Profile.ADVANCED_PROFILE;
                }
            }
        }
        private void DecodeSequenceHeader(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            // to determine main/simple profile from advanced, first two bits set in the profile must be 11
            byte firstByte = reader.ReadByte();
            // Steps back so that the profile byte is read again by the later decoding.
            stream.Position--;
            // On a little-endian host the byte swap puts the byte into the high half of the short,
            // and the shift lifts it to the top of 32 bits; e.g. 0xC5 becomes 0xC5000000 and masks
            // to 0xC0000000. A top-bit pattern of 10 reaches the default case and throws.
            UInt32 firstTwoBitsProf = (UInt32)(IPAddress.NetworkToHostOrder((Int16)firstByte) << 16)
                & 0xC0000000;

            switch (firstTwoBitsProf)
            {
                case 0x00000000:
                    profile = WMV9Profile.SIMPLE_PROFILE;
                    break;
                case 0x40000000:
                    profile = WMV9Profile.MAIN_PROFILE;
                    break;
                case 0xC0000000:
                    profile = WMV9Profile.ADVANCED_PROFILE;
                    break;
                default:
                    throw new Exception();
            }

            if (profile == WMV9Profile.ADVANCED_PROFILE)
            {
                DecodeSequenceHeaderAdvanced(stream);
            }
            else
            {
                // For simple and main profile, four bytes, starting with the profile byte, are
                // read and discarded.
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
                reader.ReadByte();
            }
        }

        private void DecodeSequenceHeaderAdvanced(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            // Skips five bytes. Only bit 0x40 of the sixth byte is used, as the interlace flag.
            reader.ReadByte();
            reader.ReadByte();
            reader.ReadByte();
            reader.ReadByte();

            reader.ReadByte();

            byte oneByte = reader.ReadByte();
            if ((oneByte & 0x40) == 0x40)
            {
                interlacedFlag = true;
            }
        }

        private void DecodeEntryPoint(Stream stream)
        {
        }

        public WMV9FrameType GetFrameType(byte[] buffer, int offset, int length)
        {
            switch (profile)
            {
                case WMV9Profile.ADVANCED_PROFILE:
                    return GetFrameTypeInternalAdvanced(buffer, offset, length);
                case WMV9Profile.SIMPLE_PROFILE: 
                case WMV9Profile.MAIN_PROFILE: 
                    return GetFrameTypeInternal(buffer, offset, length);
                default:
                    return WMV9FrameType.INVALID_FRAME;
            }
        }

        private WMV9FrameType GetFrameTypeInternal(byte[] buffer, int offset, int length)
        {
            // Returns INVALID_FRAME for any input.
            return WMV9FrameType.INVALID_FRAME;
        }

        /// <summary>
        /// Only buffer[offset] is read, so length is not checked. Interlaced streams first skip one
        /// field-mode bit, or two when that bit is 1. Frame type is then given by the count of 1
        /// bits before the next 0. For example, 0 gives P, 10 gives B, 110 gives I, and 1110 gives
        /// BI. A count of 4 (skipped) gives INVALID_FRAME.
        /// </summary>
        private WMV9FrameType GetFrameTypeInternalAdvanced(byte[] buffer, int offset, int length)
        {
            // Example, interlaced, byte 0xB0 (1011 0000): bit 7 is 1, so bits 7 and 6 are skipped;
            // bits 5 and 4 are 1 and bit 3 is 0, so count is 2 and the frame is I.
            int offsetBits = 7;
            if (interlacedFlag)
            {
                if ((buffer[offset] & (1 << offsetBits)) == (1 << offsetBits))
                {
                    --offsetBits;
                }
                --offsetBits;
            }

            int count = 0;
            for (; count < 4; ++count)
            {
                if ((buffer[offset] & (1 << offsetBits)) == 0)
                {
                    break;
                }
                --offsetBits;
            }

            switch (count)
            {
                case 0:
                    return WMV9FrameType.P_FRAME;
                case 1:
                    return WMV9FrameType.B_FRAME;
                case 2:
                    return WMV9FrameType.I_FRAME;
                case 3:
                    return WMV9FrameType.BI_FRAME;
            }
            return WMV9FrameType.INVALID_FRAME;
        }
    }
}
