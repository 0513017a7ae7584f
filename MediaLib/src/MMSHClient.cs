using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections;
using System.Reflection;
using Pelbeza.Sys;

using log4net;

namespace MediaLib
{
	/// <summary>
	/// MMS-over-HTTP client. GetMediaHeader fetches and assembles the ASF header. StreamMedia then
	/// pulls data chunks and passes them to the listener until StopStreaming is called or the
	/// stream ends.
	/// </summary>
	public class MMSHClient : MMSH
	{
        private const string pragmaMediaInfo = "Pragma: no-cache,rate=1.000000,stream-time=0,stream-offset=0:0,max-duration=0,request-context={0}";
        private const string pragmaLive = "Pragma: no-cache,rate=1.000000,request-context={0}";
        private const string pragmaSeekable = "Pragma: no-cache,rate=1.000000,stream-offset={0}:{1},request-context={2},max-duration=0";
        private const string pragmaClientInfo = "Pragma: xClientGUID={";
        private const string pragmaXPlay = "Pragma: xPlayStrm=1";
        private const string pragmaStreamCount = "Pragma: stream-switch-count={0}";
        private const string pragmaStreamEntry = "Pragma: stream-switch-entry=";
        private const string pragmaPlaylistSeekId = "Pragma: playlist-seek-id={0}";

        private const string accept = "*/*";

        private const int requestTimeout = 10000;

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private IMMSClientListener clientListener;

        private string guid = Guid.NewGuid().ToString();

        /// <summary>
        /// Incremented on every request, so each request sent by this client carries a new
        /// request-context value.
        /// </summary>
        private int requestContext = 1;

        private string hostUri;

        private string streamLocation;

        private bool isBroadcast = false;

        private bool isLive = false;

        private long position = 0;

        private int streamCount = 0;

        private Hashtable streamEntry = new Hashtable();

        private ChunkInfo headerChunk = null;

        private int playlistSeekId = -1;


        private bool isStreaming = false;

        private long bytesReceived = 0;

        private long packetsReceived = 0;

        private bool httpMode = false;

        private AutoResetEvent stoppedEvent = new AutoResetEvent(false);


        public MMSHClient(IMMSClientListener clientListener)
            : base(MMSHType.MMSH_CLIENT)
        {
            this.clientListener = clientListener;
            
            ReformatGUID();
        }

        /// <summary>
        /// Clears all per-session state. The playlist seek id is kept, so it can carry into the
        /// next request; ResetPlaylistSeekId clears it separately.
        /// </summary>
        public void Reset()
        {
            streamEntry.Clear();

            headerChunk = null;

            streamCount = 0;

            requestContext = 1;

            isBroadcast = false;

            isLive = false;

            isStreaming = false;

            position = 0;

            packetsReceived = 0;

            bytesReceived = 0;

            streamLocation = null;

            hostUri = "";

            httpMode = false;
        }
        public void ResetPlaylistSeekId()
        {
            playlistSeekId = -1;
        }

        public string HostUri
        {
            get { return hostUri; }
        }

        /// <summary>
        /// Removes the hyphen at index 23 of the standard 8-4-4-4-12 GUID text, which merges the
        /// last two groups into "xxxxxxxx-xxxx-xxxx-xxxxxxxxxxxxxxxx".
        /// </summary>
        private void ReformatGUID()
        {
            guid = guid.Remove(23, 1);
        }

        public int StreamCount
        {
            set { streamCount = value; }
        }

        public long StreamPosition
        {
            get { return position; }
            set { position = value; }
        }

        public bool IsStreaming
        {
            get { return isStreaming; }
        }

        public ChunkInfo HeaderChunk
        {
            get { return headerChunk; }
        }

        public long PacketsReceived
        {
            get { return packetsReceived; }
        }

        public long BytesReceived
        {
            get { return bytesReceived; }
        }

        public bool IsHttpStreamingMode
        {
            get { return httpMode; }
        }

        /// <summary>
        /// A duplicate index is logged and ignored, and the first value is kept.
        /// </summary>
        public void AddStreamEntry(int index, int selected)
        {
            try
            {
                streamEntry.Add(index, selected);
            }
            catch (Exception exc)
            {
                log.Error(exc);
            }
        }

        /// <summary>
        /// Returns null on any failure. In HTTP streaming mode the response is closed before
        /// returning. Otherwise the stream offsets of known streams are recorded for the
        /// stream-switch request in StreamMedia.
        /// </summary>
        public ASFHeader GetMediaHeader(string host)
        {
            // stream initalize needed
            Reset();

            // parse host uri and build actual uri
            // mms://server.com => http://server.com/
            //    see 4.1.1. ULR Formatting of MMS over HTTP
            //    at http://msdn.microsoft.com/en-us/library/cc243067.aspx

            if (host.StartsWith("mms://"))
            {
                hostUri = "http://" + host.Substring("mms://".Length);
            }
            else
            {
                hostUri = host;
            }

            HttpWebResponse response = null;
            Stream rs = null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(hostUri);

                request.Method = "GET";
                request.Accept = accept;
                request.UserAgent = "NSPlayer/11.0.5721.5145";
                request.Pipelined = false;
                request.ProtocolVersion = new Version(1, 0);

                // http://msdn.microsoft.com/en-us/library/cc243077.aspx
                request.Headers.Add("Supported: com.microsoft.wm.srvppair, com.microsoft.wm.sswitch, com.microsoft.wm.predstrm, com.microsoft.wm.startupprofile");
                request.Headers.Add("Pragma: version11-enabled=1");

                request.Headers.Add(string.Format(MMSHClient.pragmaMediaInfo, requestContext++));

                request.Headers.Add(pragmaClientInfo + guid + "}");

                request.KeepAlive = false;
                request.Timeout = requestTimeout;

                response = (HttpWebResponse)request.GetResponse();
                for (int i = 0; i < response.Headers.Count; ++i)
                {
                    if (response.Headers.GetKey(i).Equals("Pragma"))
                    {
                        foreach (String s in response.Headers.GetValues(i))
                        {
                            int featurePos = s.IndexOf("features");
                            int broadcastPos = s.IndexOf("broadcast");
                            if (featurePos >= 0 && broadcastPos >= 0)
                            {
                                isBroadcast = true;
                            }

                            int resetStreamPos = s.IndexOf("xResetStrm");
                            // Any "1" anywhere in the same value counts, not only a value of
                            // xResetStrm itself.
                            int onePos = s.IndexOf("1");
                            if (resetStreamPos >= 0 && onePos >= 0)
                            {
                                isLive = true;
                            }
                        }
                    }
                    else if (response.Headers.GetKey(i).Equals("Location"))
                    {
                        // Relative Location values are resolved against the request URI.
                        Uri uri = new Uri(new Uri(hostUri), response.Headers.GetValues(i)[0]);

                        if (uri.Host.Equals(String.Empty))
                        {
                            Uri temp = new Uri(hostUri);
                            uri = new Uri(temp, response.Headers.GetValues(i)[0]);
                        }
                        streamLocation = uri.ToString();
                    }
                }

                rs = response.GetResponseStream();

                if (rs.CanTimeout)
                    rs.ReadTimeout = requestTimeout;

                ChunkInfo containerChunk = null;
                int headerSize = 0;
                bool isMediaPacketRecv = false;

                // Reads chunks until the first data or unknown chunk. Header and playlist chunks
                // keep the loop going.
                for (; ; )
                {
                    bool recvPacket = true;

                    ChunkInfo ci = ChunkInfo.ParseChunk(rs);

                    if (ci == null)
                    {
                        // end of stream
                        break;
                    }

                    // skip probe packet
                    if (ci.data == null)
                    {
                        continue;
                    }
                    // 12 is added for the chunk framing on top of the payload.
                    bytesReceived += ci.data.Length + 12; // chunk info size
                    packetsReceived++;

                    switch ((AsfChunkType)ci.type)
                    {
                        // received header packet
                        case AsfChunkType.ChunkTypeHeader:
                        case AsfChunkType.ChunkTypeHeader2:
                            if (containerChunk == null)
                            {
                                containerChunk = ci;

                                MemoryStream headerStream = new MemoryStream(containerChunk.data);
                                BinaryReader headerReader = new BinaryReader(headerStream);

                                // The first header chunk starts with the ASF header GUID followed
                                // by the full 64-bit header size. Later chunks are appended until
                                // that size is reached. If the GUID does not match, headerSize
                                // stays 0 and the single chunk is taken as the whole header.
                                Guid asfGuid = new Guid(headerReader.ReadBytes(16));


                                if (MMSHConstants.asfHeaderGuid.CompareTo(asfGuid) == 0)
                                {
                                    headerSize = (int)headerReader.ReadUInt64();
                                }
                            }
                            else if (headerSize > containerChunk.data.Length) //need to concat 'headerReader+ci.data' then containerChunk=temp
                            {
                                byte[] tempBuffer = new byte[containerChunk.data.Length + ci.data.Length];

                                Buffer.BlockCopy(containerChunk.data, 0, tempBuffer, 0, containerChunk.data.Length);
                                Buffer.BlockCopy(ci.data, 0, tempBuffer, containerChunk.data.Length, ci.data.Length);

                                containerChunk.data = tempBuffer;
                                // These UInt16 size fields wrap when the assembled header passes
                                // 65535 bytes.
                                containerChunk.size += (UInt16)ci.data.Length;
                                containerChunk.size2 += (UInt16)ci.data.Length;
                            }
                            if (headerSize <= containerChunk.data.Length)
                            {
                                headerChunk = containerChunk;
                                containerChunk = null;
                            }
                            break;
                        case AsfChunkType.ChunkTypePlaylist:
                        case AsfChunkType.ChunkTypePlaylist2:
                            string playlist = System.Text.Encoding.UTF8.GetString(ci.data);
                            string[] playLoc = playlist.Split(new char[] { ',' });
                            // Takes the number after '=' in the first comma-separated field. For
                            // example, "playlist-seek-id=5,..." gives 5. A field without '='
                            // throws, and the exception is caught below.
                            string[] seek = playLoc[0].Split(new char[] { '=' });
                            int.TryParse(seek[1], out playlistSeekId);
                            break;
                        // received media packet
                        case AsfChunkType.ChunkTypeData:
                        case AsfChunkType.ChunkTypeData2:
                            recvPacket = false;
                            isMediaPacketRecv = true;
                            break;
                        default:
                            recvPacket = false;
                            break;
                    }

                    if (!recvPacket)
                    {
                        break;
                    }

                }

                ASFHeader asfHead = new ASFHeader();
                // Throws if no complete header arrived before the loop ended. The exception is
                // caught and logged, and null is returned.
                asfHead.ParseHeader(headerChunk.data);

                // If media data came on this same response, the source is streaming over plain
                // HTTP, and StreamMedia issues no second request.
                if (isMediaPacketRecv &&
                    response.ContentType.IndexOf("application/octet-stream", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // stream comes in HTTP mode (over http/tcp)
                    // see 4.1.1. ULR Formatting of MMS over HTTP
                    //    at http://msdn.microsoft.com/en-us/library/cc243067.aspx
                    httpMode = true;

                    rs.Close();
                    response.Close();

                    return asfHead;
                }

                foreach (ASFHeader.StreamInfo info in asfHead.GetStreams.Values)
                {
                    if (info.type != MMSHConstants.AsfStreamType.AsfStreamUnknown)
                    {
                        streamEntry.Add((int)info.streamNumber, (int)info.offset);
                    }
                }
                streamCount = streamEntry.Count;
                return asfHead;
            }
            catch (Exception exc)
            {
                log.Error("Error while getting media header.", exc);
            }

            if (rs != null) rs.Close();
            if (response != null) response.Close();

            return null;
        }

        /// <summary>
        /// Blocks until streaming stops, and signals stoppedEvent on every exit path so that
        /// StopStreaming can return.
        /// </summary>
        public void StreamMedia()
        {
            // In HTTP mode this only keeps isStreaming true until StopStreaming clears it. No data
            // is read here.
            if (httpMode)
            {
                // tcp streaming mode
                isStreaming = true;

                do
                {
                    Thread.Sleep(100);
                } while (isStreaming);

                stoppedEvent.Set();
                return;
            }

            HttpWebRequest request;

            if (streamLocation != null)
            {
                request = (HttpWebRequest)HttpWebRequest.Create(streamLocation);
            }
            else
            {
                request = (HttpWebRequest)HttpWebRequest.Create(hostUri);
            }
            request.Method = "GET";
            request.Accept = accept;

            // http://msdn.microsoft.com/en-us/library/cc250751.aspx
            if (isBroadcast)
            {
                if (isLive)
                {
                    // A value of "0" indicates "live" data.
                    request.Headers.Add(string.Format(pragmaLive, requestContext++));
                }
                else
                {
                    request.Headers.Add(string.Format(pragmaMediaInfo, requestContext++));
                }
            }
            else
            {
                // The 64-bit position is split into high and low 32-bit halves. For example,
                // 0x100000010 gives "stream-offset=1:16".
                request.Headers.Add(String.Format(pragmaSeekable, (uint)(position >> 32 & 0x00000000FFFFFFFF),
                    (uint)(position & 0x00000000FFFFFFFF), requestContext++));
            }

            request.Headers.Add(pragmaXPlay);
            request.Headers.Add(pragmaClientInfo + guid + "}");
            request.Headers.Add(string.Format(pragmaStreamCount, streamCount));

            request.UserAgent = "NSPlayer/11.0.5721.5145";

            // http://msdn.microsoft.com/en-us/library/cc243077.aspx
            request.Headers.Add("Supported: com.microsoft.wm.srvppair, com.microsoft.wm.sswitch, com.microsoft.wm.predstrm, com.microsoft.wm.startupprofile");
            request.Headers.Add("Pragma: version11-enabled=1");

            if (playlistSeekId != -1)
            {
                request.Headers.Add(string.Format(pragmaPlaylistSeekId, playlistSeekId));
            }
            
            request.Pipelined = false;

            request.ProtocolVersion = new Version(1, 0);

            StringBuilder entry = new StringBuilder();
            entry.Append(MMSHClient.pragmaStreamEntry);

            if (streamEntry.Count > 0)
            {
                // Each stream number with an entry is listed in order. For streams 1 and 3 this
                // gives "ffff:1:o1 ffff:3:o3 ".
                ArrayList numbers = new ArrayList(streamEntry.Keys);
                numbers.Sort();
                foreach (int i in numbers)
                {
                    int offset = (int)streamEntry[i];

                    entry.Append("ffff:" + i + ":" + offset + " ");
                }
            }
            else
            {
                // When no stream entries are known, the single default entry "ffff:0:0" is sent.
                entry.Append("ffff:0:0");
            }

            request.Headers.Add(entry.ToString());

            request.KeepAlive = false;
            request.Timeout = requestTimeout;

            HttpWebResponse response = null;
            Stream rs = null;

            try
            {
                response = (HttpWebResponse)request.GetResponse();

                rs = response.GetResponseStream();

                if (rs.CanTimeout)
                    rs.ReadTimeout = requestTimeout;

                // Empty until a header chunk arrives on this response, so padding uses whatever
                // MaxPacketSize a fresh ASFHeader reports until then.
                ASFHeader asfHeader = new ASFHeader();

                if (!isStreaming) isStreaming = true;

                ChunkInfo headerCont = null;
                int headerSize = 0;


                // StopStreaming clears isStreaming, but the loop sees this only after the current
                // blocking read returns or times out.
                while (isStreaming)
                {
                    ChunkInfo ci = ChunkInfo.ParseChunk(rs);
                    if (ci == null)
                    {
                        // end of stream
                        break;
                    }

                    packetsReceived++;

                    switch ((AsfChunkType)ci.type)
                    {
                        case AsfChunkType.ChunkTypeData:
                        case AsfChunkType.ChunkTypeData2:
                            bytesReceived += ci.data.Length + 12;

                            if (clientListener != null && ci.data != null)
                            {
                                //				media				header
                                // chunk1	0x0200 or 0x0202	0x0605 or 0x0607
                                // chunk2	0x0210 or 0x0212	0x000d or 0x000f

                                ci.type = 0x4424; // media packet
                                // Data shorter than the header's packet size is zero-padded up to
                                // that size.
                                if (!httpMode &&
                                    ci.data.Length < asfHeader.MaxPacketSize)
                                {
                                    // pad ci.data to header packet size
                                    byte[] buf = new byte[asfHeader.MaxPacketSize];
                                    Buffer.BlockCopy(ci.data, 0, buf, 0, ci.data.Length);
                                    ci.data = buf;
                                    ci.size2 = ci.size = (UInt16)(asfHeader.MaxPacketSize + 8);
                                }

                                clientListener.OnDataAvailable(ci);
                            }
                            break;
                        case AsfChunkType.ChunkTypeHeader:
                        case AsfChunkType.ChunkTypeHeader2:
                            bytesReceived += ci.data.Length + 12;

                            ci.type = 0x4824; // header packet
                            // Same header reassembly as in GetMediaHeader. The listener is
                            // notified only once the full header has arrived, and asfHeader is
                            // refreshed at that point.
                            if (headerCont == null)
                            {
                                headerCont = ci;

                                MemoryStream headerStream = new MemoryStream(headerCont.data);
                                BinaryReader headerReader = new BinaryReader(headerStream);

                                Guid g = new Guid(headerReader.ReadBytes(16));

                                if (MMSHConstants.asfHeaderGuid.CompareTo(g) == 0)
                                {
                                    headerSize = (int)headerReader.ReadUInt64();
                                }
                            }
                            else if (headerSize > headerCont.data.Length)
                            {
                                byte[] tempBuffer = new byte[headerCont.data.Length + ci.data.Length];

                                Buffer.BlockCopy(headerCont.data, 0, tempBuffer, 0, headerCont.data.Length);
                                Buffer.BlockCopy(ci.data, 0, tempBuffer, headerCont.data.Length, ci.data.Length);

                                headerCont.data = tempBuffer;
                                headerCont.size += (UInt16)ci.data.Length;
                                headerCont.size2 += (UInt16)ci.data.Length;
                            }
                            if (headerSize <= headerCont.data.Length)
                            {
                                headerChunk = headerCont;
                                headerCont = null;
                                asfHeader.ParseHeader(headerChunk.data);

                                if (clientListener != null)
                                    clientListener.OnNewHeader(headerChunk);
                            }
                            break;
                        case AsfChunkType.ChunkTypePlaylist:
                        case AsfChunkType.ChunkTypePlaylist2:
                            bytesReceived += ci.data.Length + 12;

                            string playlist = System.Text.Encoding.UTF8.GetString(ci.data);
                            string[] playLoc = playlist.Split(new char[] { ',' });
                            string[] seek = playLoc[0].Split(new char[] { '=' });
                            int.TryParse(seek[1], out playlistSeekId);
                            break;
                        case AsfChunkType.ChunkTypeReset:
                        case AsfChunkType.ChunkTypeReset2:
                            // For these chunk types, 4 framing bytes are added to the size field.
                            bytesReceived += ci.size + 4;
                            break;
                        case AsfChunkType.ChunkTypeEOF:
                        case AsfChunkType.ChunkTypeEOF2:
                            bytesReceived += ci.size + 4;
                            break;
                        case AsfChunkType.ChunkTypePacketPair:
                        case AsfChunkType.ChunkTypePacketPair2:
                            bytesReceived += ci.size + 4;
                            break;
                        default:
                            bytesReceived += 4;
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                log.Error("Exception in MMS StreamMedia.", exc);
            }
            if (rs != null) rs.Close();

            if (response != null) response.Close();

            // Cleared on every exit, including when the server ends the stream or an exception
            // occurs, so IsStreaming reports false afterwards.
            isStreaming = false;

            stoppedEvent.Set();
        }

        /// <summary>
        /// Waits at most 2 seconds for StreamMedia to finish. A timeout is only logged. Does
        /// nothing if no streaming is in progress.
        /// </summary>
        public void StopStreaming()
        {
            if (isStreaming)
            {
                isStreaming = false;

                if (!stoppedEvent.WaitOne(2000, false))
                {
                    log.Error("Stop streaming timeout");
                }
            }
        }
	}
}
