using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using MediaLib;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// ASF headers (tests/Cyvidex.Tests/Data/test.wmv: wmv2 + wmav2, packets of 1300 bytes, made
    /// with ffmpeg), the profile XML round trip through the WindowsMediaLib stub, and the MMS/TCP
    /// messages that the viewer sends.
    /// </summary>
    public class MediaLibTests
    {
        internal static readonly string TestFile = Path.Combine(Path.GetDirectoryName(typeof(MediaLibTests).Assembly.Location), "Data", "test.wmv");

        [Fact]
        public void AsfHeaderReadsTheFileAndStopsAtTheFirstPacket()
        {
            using (FileStream stream = File.OpenRead(TestFile))
            {
                ASFHeader header = new ASFHeader();
                Assert.Equal(0u, header.MaxPacketSize);
                header.ParseHeader(stream);

                Assert.Equal(1300u, header.MinPacketSize);
                Assert.Equal(1300u, header.MaxPacketSize);
                Assert.Equal(64000u, header.MaxBitrate);
                Assert.Equal(51640000L, header.PlayDuration);
                Assert.Equal(new[] { "1:AsfStreamVideo", "2:AsfStreamAudio" },
                    header.GetStreams.Values.Cast<ASFHeader.StreamInfo>().Select(s => s.streamNumber + ":" + s.type).OrderBy(s => s));
                Assert.Equal(659 + 50, stream.Position);
                Assert.Equal(0x82, stream.ReadByte());
            }
        }

        [Fact]
        public void ProfileXmlRebuildsAHeaderWithTheSameStreams()
        {
            string xml = WMAsf.HeaderToXml(TestFile);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<mediaProfile>" + xml + "</mediaProfile>");
            Assert.Equal(2, doc.GetElementsByTagName("codec").Count);
            Assert.Equal("WMV2", ((XmlElement)doc.GetElementsByTagName("bitmapinfoheader")[0]).GetAttribute("bicompression"));

            byte[] rebuilt = WMAsf.XmlToHeader(doc.GetElementsByTagName("profile")[0].OuterXml,
                "<Metadata><AspectRatioX>4</AspectRatioX><AspectRatioY>3</AspectRatioY></Metadata>",
                doc.GetElementsByTagName("codecInfo")[0].OuterXml, 1300);
            ASFHeader header = new ASFHeader();
            MemoryStream stream = new MemoryStream(rebuilt);
            header.ParseHeader(stream);
            Assert.Equal(rebuilt.Length, stream.Position);
            Assert.Equal(1300u, header.MaxPacketSize);
            Assert.Equal(new[] { "1:AsfStreamVideo", "2:AsfStreamAudio" },
                header.GetStreams.Values.Cast<ASFHeader.StreamInfo>().Select(s => s.streamNumber + ":" + s.type).OrderBy(s => s));

            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, rebuilt);
            Assert.Equal(xml, WMAsf.HeaderToXml(path));
            File.Delete(path);
        }

        private static object Message(string name, params object[] args)
        {
            return Activator.CreateInstance(typeof(ASFHeader).Assembly.GetType("MediaLib." + name),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        private static byte[] Bytes(object message)
        {
            MemoryStream stream = new MemoryStream();
            message.GetType().GetMethod("GetObjectData").Invoke(message, new object[] { stream });
            return stream.ToArray();
        }

        [Fact]
        public void ViewerMessagesReadBackThroughTheirReadingConstructors()
        {
            object[] messages =
            {
                Message("MMSLinkViewerToMacConnect", 0xf0f0f0efu, "NSPlayer/4.1.0.3928; {x}; Host: a"),
                Message("MMSLinkViewerToMacConnectFunnel", 0u, @"\\host\TCP\4545"),
                Message("MMSLinkViewerToMacOpenFile", 1u, null, "/live"),
                Message("MMSLinkViewerToMacCloseFile", 5u, 2u),
                Message("MMSLinkViewerToMacReadBlock", 5u, 2u),
                Message("MMSLinkViewerToMacStartPlaying", 5u, 1.5, 0xffffffffu, 0xfffffffeu, 2u),
                Message("MmsLinkViewerToMacPong"),
            };
            foreach (object message in messages)
            {
                byte[] bytes = Bytes(message);
                Assert.Equal(BitConverter.ToInt32(bytes, 8) + 16, bytes.Length);
                MemoryStream stream = new MemoryStream(bytes);
                object back = Message(message.GetType().Name, stream);
                Assert.Equal(bytes.Length, stream.Position);
                for (Type t = back.GetType(); t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(back) != null)
                            Assert.Equal(f.GetValue(message), f.GetValue(back));
            }
        }
    }
}
