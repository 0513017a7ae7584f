using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using MediaLib;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// ASF headers (tests/Cyvidex.Tests/Data/test.wmv: wmv2 + wmav2, packets of 1300 bytes, made
    /// with ffmpeg) and the profile XML round trip through the WindowsMediaLib stub.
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

        [Fact]
        public void MmshClientAsksForEachStreamOfTheHeaderByItsNumber()
        {
            // The test file's profile with its audio stream numbered 3 instead of 2.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<mediaProfile>" + WMAsf.HeaderToXml(TestFile) + "</mediaProfile>");
            byte[] header = WMAsf.XmlToHeader(doc.GetElementsByTagName("profile")[0].OuterXml.Replace("streamnumber=\"2\"", "streamnumber=\"3\""),
                "<Metadata><AspectRatioX>4</AspectRatioX><AspectRatioY>3</AspectRatioY></Metadata>", doc.GetElementsByTagName("codecInfo")[0].OuterXml, 1300);
            byte[] chunk = ChunkInfo.CreateChunk(0x4824, 0, header).ToArray();
            string play = null;
            using (LoopbackHttp server = new LoopbackHttp((context, body) =>
            {
                string pragma = string.Join(",", context.Request.Headers.GetValues("Pragma"));
                if (pragma.Contains("xPlayStrm=1"))
                    play = pragma;
                else
                    context.Response.OutputStream.Write(chunk, 0, chunk.Length);
            }))
            {
                MMSHClient client = new MMSHClient(null);
                Assert.NotNull(client.GetMediaHeader(server.Url));
                client.StreamMedia();
            }
            Assert.Contains("stream-switch-entry=ffff:1:0 ffff:3:0", play);
        }

        private static void Exchange(int port, string pragma, byte[] expected, Action whileOpen)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 5000;
                byte[] request = Encoding.ASCII.GetBytes("GET /live HTTP/1.0\r\nUser-Agent: NSPlayer/11.0\r\nPragma: " + pragma + "\r\n\r\n");
                stream.Write(request, 0, request.Length);
                if (whileOpen != null)
                    whileOpen();
                byte[] got = new byte[expected.Length];
                for (int n = 0; n < got.Length; )
                {
                    int read = stream.Read(got, n, got.Length - n);
                    Assert.True(read > 0, Encoding.ASCII.GetString(got, 0, n));
                    n += read;
                }
                Assert.Equal(expected, got);
            }
        }

        [Fact]
        public void Wmv9ParserReadsTheAdvancedProfilePictureTypeAfterTheInterlaceFlag()
        {
            // PTYPE 110 is I, 1110 is BI and 1111 (skipped) has no frame type.
            WMV9Parser parser = new WMV9Parser(0, 0, 0, 0, null, "WVC1");
            Assert.Equal(WMV9FrameType.I_FRAME, parser.GetFrameType(new byte[] { 0xC0 }, 0, 1));
            Assert.Equal(WMV9FrameType.BI_FRAME, parser.GetFrameType(new byte[] { 0xE0 }, 0, 1));
            Assert.Equal(WMV9FrameType.INVALID_FRAME, parser.GetFrameType(new byte[] { 0xF0 }, 0, 1));

            // Byte 5 after 00 00 01 0F: 0x40 is INTERLACE, so FCM 0 comes before PTYPE 110; 0x04
            // is PSF alone, so the stream is progressive.
            WMV9Parser interlaced = new WMV9Parser(0, 0, 0, 0,
                new byte[] { 0x00, 0x00, 0x01, 0x0F, 0xC8, 0x00, 0x00, 0x00, 0x00, 0x40, 0x00, 0x00 }, "WVC1");
            Assert.Equal(WMV9FrameType.I_FRAME, interlaced.GetFrameType(new byte[] { 0x60 }, 0, 1));
            WMV9Parser progressive = new WMV9Parser(0, 0, 0, 0,
                new byte[] { 0x00, 0x00, 0x01, 0x0F, 0xC8, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00 }, "WVC1");
            Assert.Equal(WMV9FrameType.I_FRAME, progressive.GetFrameType(new byte[] { 0xC0 }, 0, 1));
        }

        [Fact]
        public void MmshServerAnswersHeaderRequestsAndStreamsToPlayers()
        {
            byte[] file = File.ReadAllBytes(TestFile);
            byte[] header = file.Take(659 + 50).ToArray();
            byte[] headerChunk = ChunkInfo.CreateChunk(0x4824, 0, header).ToArray();
            ChunkInfo data = ChunkInfo.CreateChunk(0x4424, 2, file.Skip(header.Length).Take(1300).ToArray());
            MMSHServer server = new MMSHServer();
            Assert.True(server.Start("mms://127.0.0.1:0/"));
            try
            {
                Exchange(server.ListenPort, "no-cache", Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad_request\r\nServer: Rex/11.0.5721.5145\r\nConnection: Close\r\n\r\n"), null);
                server.SetMediaSource(ChunkInfo.CreateChunk(0x4824, 0, header));

                Exchange(server.ListenPort, "no-cache,rate=1.000000,stream-time=0", Encoding.ASCII.GetBytes(string.Format(MMSHServer.successResponse2, headerChunk.Length, "Close")).Concat(headerChunk).ToArray(), null);
                Exchange(server.ListenPort, "no-cache,xPlayStrm=1", Encoding.ASCII.GetBytes(MMSHServer.successResponse).Concat(headerChunk).Concat(data.ToArray()).ToArray(), delegate
                {
                    Wait.Until(() => server.NumberOfClients > 0, 5);
                    server.ServeClients(data);
                });
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
