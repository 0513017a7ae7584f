/*
 * Decodes a raw DNS message into a DNSMessage: the six header counts, then the questions, answers,
 * authority and additional records, each section in the order it appears. Names are rebuilt from
 * length-prefixed labels and follow compression pointers through a second reader over the same
 * buffer, so the main reader's position stays on the record being parsed. TextParser offers the
 * same interface for XML-serialized DNSMessage bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace Pelbeza.Sys.Net.Resolver
{
    //http://www.tcpipguide.com/free/t_DNSMessageHeaderandQuestionSectionFormat.htm
    public class BinaryParser : IDNSRequestParser
    {
        public BinaryParser()
        {

        }
        /// <summary>
        /// Input must be a byte array. BinaryReader throws EndOfStreamException when a fixed-size
        /// field runs past the end, while ReadBytes simply returns fewer bytes.
        /// </summary>
        public DNSMessage Parse(object input)
        {
            DNSMessage reqParsed = new DNSMessage();
            Byte[] requestInput = (byte[])input;
            // Two streams over one buffer: the first walks the message in sequence, and the second
            // is seeked to compression-pointer targets, so jumping never moves the first.
            MemoryStream binMemoryStream = new MemoryStream(requestInput);
            MemoryStream textMemoryStream = new MemoryStream(requestInput);
            BinaryReader binBinaryReader = new BinaryReader(binMemoryStream);
            BinaryReader textBinaryReader = new BinaryReader(textMemoryStream); 
            // DNS fields are big-endian; on a little-endian host, HostToNetworkOrder swaps the
            // bytes read by ReadInt16, which is the same swap as converting to host order.
            reqParsed.header.id = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
            reqParsed.header.flags = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
            reqParsed.header.nQuestions = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
            reqParsed.header.nAnswers = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
            reqParsed.header.nAuthorities = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
            reqParsed.header.nAdditionals = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());

            // Parse questions
            for(int i=0;i<reqParsed.header.nQuestions;i++)
            {
                // Question entries carry only a name, type and class, with no TTL or data.
                DNSBodyMessage currQuestion = new DNSBodyMessage();
                StringBuilder name = new StringBuilder();
                BinaryReader currReader = binBinaryReader;
                // The first length byte always comes from the main reader; later ones come from
                // whichever reader the loop last used.
                Byte countChars = binBinaryReader.ReadByte();
                byte[] dataHost;
                int offset;
                int countChars2;
                // Counts pointer jumps for this name; more jumps than there are bytes in the
                // message means the pointers must revisit some spot, so parsing stops instead of
                // looping forever.
                int jumps = 0;
                do
                {
                    // A length byte with both top bits set (192 = 0b11000000) marks a compression
                    // pointer rather than a label length.
                    if ((countChars & 192) == 192)
                    {
                        if (++jumps > requestInput.Length)
                            throw new InvalidDataException("DNS name compression pointers form a loop");
                        // The low six bits and the next byte form a 14-bit offset from the start
                        // of the message: bytes 0xC0 0x0C give offset 12, the first byte after the
                        // header.
                        offset = ((countChars & 0x3F) << 8) | currReader.ReadByte();
                        textMemoryStream.Seek(offset, SeekOrigin.Begin);
                        countChars2 = textBinaryReader.ReadByte();
                        // From here the rest of this name is read at the target, so the main
                        // reader stays just past the two pointer bytes, where type and class
                        // follow.
                        currReader = textBinaryReader;
                    }
                    else
                    {
                        countChars2 = countChars;
                    }
                    dataHost = currReader.ReadBytes(countChars2);
                    name.Append(System.Text.Encoding.ASCII.GetString(dataHost) + ".");
                    countChars = currReader.ReadByte();
                } while (countChars != 0);
                // Remove trailing period
                name.Remove(name.Length - 1, 1);
                currQuestion.name = name.ToString();
                // Type and class come from the main reader even after a pointer was followed,
                // because they sit right after the name, or after its two pointer bytes, in the
                // record.
                Int16 type = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currQuestion.type = (Constants.RRType)type;
                Int16 cls = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currQuestion.cls = (Constants.RRClass)cls;
                reqParsed.questions.    Add(currQuestion);// add new question
            }

            // Parse answers
            for (int i = 0; i < reqParsed.header.nAnswers; i++)
            {
                // Answer, authority and additional records share one layout and one parsing
                // routine: the name as above, then type, class, a 32-bit TTL, a 16-bit data length
                // and that many raw bytes.
                DNSBodyMessage2 currAnswer = new DNSBodyMessage2();
                StringBuilder name = new StringBuilder();
                BinaryReader currReader = binBinaryReader;
                Byte countChars = binBinaryReader.ReadByte();
                byte[] dataHost;
                int offset;
                int countChars2;
                int jumps = 0;
                do
                {
                    if ((countChars & 192) == 192)
                    {
                        if (++jumps > requestInput.Length)
                            throw new InvalidDataException("DNS name compression pointers form a loop");
                        offset = ((countChars & 0x3F) << 8) | currReader.ReadByte();
                        textMemoryStream.Seek(offset, SeekOrigin.Begin);
                        countChars2 = textBinaryReader.ReadByte();
                        currReader = textBinaryReader;
                    }
                    else
                    {
                        countChars2 = countChars;
                    }
                    dataHost = currReader.ReadBytes(countChars2);
                    name.Append(System.Text.Encoding.ASCII.GetString(dataHost) + ".");
                    countChars = currReader.ReadByte();
                } while (countChars != 0);
                // Remove trailing period
                name.Remove(name.Length - 1, 1);

                currAnswer.name = name.ToString();
                Int16 type = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAnswer.type = (Constants.RRType)type;
                Int16 cls = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAnswer.cls = (Constants.RRClass)cls;
                // TTL is the only 32-bit field, so it uses ReadInt32 with the same byte swap.
                Int32 ttl = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt32());
                currAnswer.ttl = ttl;
                Int16 dataLength = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAnswer.dataLength = dataLength;
                // Record data is kept as raw bytes and not interpreted by type; the next record
                // starts right after it.
                currAnswer.userData = binBinaryReader.ReadBytes(dataLength);                
                reqParsed.answers.Add(currAnswer);// add new Answer
            }

            // Parse authorities
            for (int i = 0; i < reqParsed.header.nAuthorities; i++)
            {
                // Same steps as the answer loop, with results stored in authorities.
                DNSBodyMessage2 currAuthority = new DNSBodyMessage2();
                StringBuilder name = new StringBuilder();
                BinaryReader currReader = binBinaryReader;
                Byte countChars = binBinaryReader.ReadByte();
                byte[] dataHost;
                int offset;
                int countChars2;
                int jumps = 0;
                do
                {
                    if ((countChars & 192) == 192)
                    {
                        if (++jumps > requestInput.Length)
                            throw new InvalidDataException("DNS name compression pointers form a loop");
                        offset = ((countChars & 0x3F) << 8) | currReader.ReadByte();
                        textMemoryStream.Seek(offset, SeekOrigin.Begin);
                        countChars2 = textBinaryReader.ReadByte();
                        currReader = textBinaryReader;
                    }
                    else
                    {
                        countChars2 = countChars;
                    }
                    dataHost = currReader.ReadBytes(countChars2);
                    name.Append(System.Text.Encoding.ASCII.GetString(dataHost) + ".");
                    countChars = currReader.ReadByte();
                } while (countChars != 0);
                // Remove trailing period
                name.Remove(name.Length - 1, 1);

                currAuthority.name = name.ToString();
                Int16 type = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAuthority.type = (Constants.RRType)type;
                Int16 cls = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAuthority.cls = (Constants.RRClass)cls;
                Int32 ttl = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt32());
                currAuthority.ttl = ttl;
                Int16 dataLength = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAuthority.dataLength = dataLength;
                currAuthority.userData = binBinaryReader.ReadBytes(dataLength);
                reqParsed.authorities.Add(currAuthority);// add new authority
            }

            // Parse additionals
            for (int i = 0; i < reqParsed.header.nAdditionals; i++)
            {
                // Same steps as the answer loop, with results stored in additionals.
                DNSBodyMessage2 currAdditional = new DNSBodyMessage2();
                StringBuilder name = new StringBuilder();
                BinaryReader currReader = binBinaryReader;
                Byte countChars = binBinaryReader.ReadByte();
                byte[] dataHost;
                int offset;
                int countChars2;
                int jumps = 0;
                do
                {
                    if ((countChars & 192) == 192)
                    {
                        if (++jumps > requestInput.Length)
                            throw new InvalidDataException("DNS name compression pointers form a loop");
                        offset = ((countChars & 0x3F) << 8) | currReader.ReadByte();
                        textMemoryStream.Seek(offset, SeekOrigin.Begin);
                        countChars2 = textBinaryReader.ReadByte();
                        currReader = textBinaryReader;
                    }
                    else
                    {
                        countChars2 = countChars;
                    }
                    dataHost = currReader.ReadBytes(countChars2);
                    name.Append(System.Text.Encoding.ASCII.GetString(dataHost) + ".");
                    countChars = currReader.ReadByte();
                } while (countChars != 0);
                // Remove trailing period
                name.Remove(name.Length - 1, 1);

                currAdditional.name = name.ToString();
                Int16 type = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAdditional.type = (Constants.RRType)type;
                Int16 cls = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAdditional.cls = (Constants.RRClass)cls;
                Int32 ttl = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt32());
                currAdditional.ttl = ttl;
                Int16 dataLength = IPAddress.HostToNetworkOrder(binBinaryReader.ReadInt16());
                currAdditional.dataLength = dataLength;
                currAdditional.userData = binBinaryReader.ReadBytes(dataLength);
                reqParsed.additionals.Add(currAdditional);// add new additional
            }

            return reqParsed;
        }
    }

    //http://www.tcpipguide.com/free/t_DNSMessageHeaderandQuestionSectionFormat.htm
    public class TextParser : IDNSRequestParser
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Reads the bytes as an XML document produced for the DNSMessage type; the input must be a
        /// byte array, and malformed XML makes Deserialize throw InvalidOperationException.
        /// </summary>
        public DNSMessage Parse(object input)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DNSMessage));
            MemoryStream memoryStream = new MemoryStream((byte[])input);
            DNSMessage parsedInput=(DNSMessage)serializer.Deserialize(memoryStream);
 
            return parsedInput;
        }
    }
}
