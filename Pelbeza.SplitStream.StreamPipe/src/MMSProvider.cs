/*
 * Relays a remote media source to the registered sinks. JoinChannel turns the URL into an http
 * form and starts a worker thread running ProviderThread. The worker probes the URL with
 * CheckContent to sort it into a live stream, a downloadable ASF file or an ASX playlist, then
 * walks the shared playlistItems list. Each item is played over MMS-over-TCP (mmsTcp), over HTTP
 * streaming (mmsClient, which gets this object as its listener), or by downloading it and handing
 * it to a FileProvider. Headers from either client go through SetNewHeader, which builds a media
 * profile and announces it to the sinks, and every data packet is forwarded to every sink. The
 * worker blocks on mmsTcpEvent during each TCP session; LeaveChannel clears isStreaming, stops
 * both clients and sets that event so the loop can end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

using log4net;

using MediaLib;

using Pelbeza.SplitStream.LayeredPacketizer.Client;


namespace Pelbeza.SplitStream.StreamPipe
{
    public class MMSProvider : IMMSClientListener, IDisposable
    {
		/// <summary>
		/// NoContent marks an item that has not been probed yet, or a probe that failed;
		/// ProviderThread branches on these values.
		/// </summary>
		private enum ContentType : int { NoContent = -1, StreamingContent, AudioVideoFileContent, PlaylistContent };
		
		/// <summary>
		/// One entry of playlistItems; List.Contains and IndexOf rely on Equals below, so two
		/// entries with the same URL count as one whatever their other fields hold.
		/// </summary>
		private class PlaylistItem
		{
			public string url;
			/// <summary>
			/// After each play, repeatCount is raised and compared with this; it counts up from 1,
			/// so -1 (CheckContent items, ASX repeat without count) or 0 (unparsable count) is not
			/// reached and the item keeps being replayed instead of advancing.
			/// </summary>
			public int numberOfRepeat;
			public int repeatCount;
			/// <summary>
			/// Chooses mmsTcp over mmsClient in the streaming branch; set whenever a TCP session
			/// for the item delivers a header.
			/// </summary>
			public bool isMmsOverTcp;
			public ContentType content = ContentType.NoContent;
			/// <summary>
			/// Play time in milliseconds used as the wait limit for file playback; -1 means unknown
			/// and becomes an unlimited wait.
			/// </summary>
			public long duration = -1;
						
			public override bool Equals(object obj)
			{
				if(obj == null)
					return false;
				if(Object.ReferenceEquals(obj, this))
					return true;					
				PlaylistItem item = (PlaylistItem)obj;
				if (String.Compare(item.url, this.url, true) == 0)
					return true;
				
				return false;
			}			
		}
        #region Fields
        /// <summary>
        /// Reported by CurrentBitrate and MaxBitrate until SetNewHeader reads the values from a
        /// header.
        /// </summary>
        private const int defaultStreamBitrate = 392000;
        /// <summary>
        /// retryCounter must exceed this, so the sixth consecutive failure ends the worker loop.
        /// </summary>
        private const int numberOfRetries = 5;

        // MMSH chunk types: "$H" header, "$C" stream reset, "$E" end of stream
        private const ushort headerChunkType = 0x4824;
        private const ushort resetChunkType = 0x4324;
        private const ushort endOfStreamChunkType = 0x4524;

        private MMSHClient mmsClient;
        private MMSTcp mmsTcp;
        /// <summary>
        /// Cleared before each StartStreaming and set by OnMmsTcpHeader; after the wait it tells
        /// the worker whether the session delivered a header.
        /// </summary>
        private bool mmsTcpEverConnected = false;
        /// <summary>
        /// Set by the TCP disconnect and error handlers and by LeaveChannel; the worker waits on it
        /// after every StartStreaming, and being auto-reset, one Set releases one wait.
        /// </summary>
        private AutoResetEvent mmsTcpEvent = new AutoResetEvent(false);
        private Thread worker;
        /// <summary>
        /// Written by JoinChannel and LeaveChannel on the caller's thread and read by the worker
        /// loop after each blocking step.
        /// </summary>
        private bool isStreaming = false;
        private bool threadAborted = false;
        /// <summary>
        /// Filled by CheckContent and ParsePlaylist on the worker thread; OnMmsTcpError also reads
        /// its count.
        /// </summary>
        private IList<PlaylistItem> playlistItems = new List<PlaylistItem>();
        private int currentPlaylistIndex = 0;

        /// <summary>
        /// Always the http form produced by JoinChannel; used for probing, the first TCP attempt
        /// and error messages.
        /// </summary>
        private string currentMMSServerUrl;
        private string currentMediaProfile;
        private string currentChannel;

        /// <summary>
        /// FourCC codes accepted by CheckMediaFormat, compared after upper-casing the stream's
        /// value.
        /// </summary>
        private static string[] supportedVideoFourCC = new string[] { "WMV2", "WVC1", "WMV1", "WMV9", "WMV3" };
        private static int[] supportedAudioFormatTags = new int[] { 0x160 /* WM Audio */, 0x161 /* WM Audio 9 */}; 
        private static int mp3AudioTag = 0x55;
        private int currentBitrate = defaultStreamBitrate;
        private int maxBitrate = defaultStreamBitrate;
        private int minBitrate = 0;
        /// <summary>
        /// Default until a header supplies MaxPacketSize; CurrentPacketSize reports this field.
        /// </summary>
        private int maxPacketSize = 1300;
        private int minPacketSize = 0;
        private long totalBytesSent;
        private long lastBytesSent;
        private long totalPacketsSent;
        private long totalBytesReceived;
        private long totalPacketsReceived;
        private int retryCounter = 0;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first CurrentBitrate reading that sees bytes divides
        /// by a very long span and gives a value close to zero.
        /// </summary>
        private DateTime lastBitrateCheck;

        /// <summary>
        /// Sinks added here get headers, packets and errors; FileProvider receives a copy of the
        /// list when each file starts playing.
        /// </summary>
        private ArrayList sinks = new ArrayList();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
        
        /// <summary>
        /// Handlers are wired once here; the same MMSTcp instance is reused for every session, with
        /// ResetSession before each start.
        /// </summary>
        public MMSProvider()
        {
            mmsClient = new MMSHClient(this);

            mmsTcp = new MMSTcp();
            mmsTcp.onConnected += new MMSTcp.OnConnected(OnMmsTcpConnected);
            mmsTcp.onHeader += new MMSTcp.OnHeader(OnMmsTcpHeader);
            mmsTcp.onData += new MMSTcp.OnData(OnMmsTcpData);
            mmsTcp.onError += new MMSTcp.OnMmsError(OnMmsTcpError);
            mmsTcp.onDisconnected += new MMSTcp.OnDisconnected(OnMmsTcpDisconnected);
			mmsTcp.onEndOfStream += new MMSTcp.OnEndOfStream(OnMmsEndOfStream);
        }

        #region IStreamProvider Members

        /// <summary>
        /// Ignored while already streaming. The passed mediaProfile is stored but replaced by
        /// SetNewHeader once a header arrives.
        /// </summary>
        public void JoinChannel(string channelName, string mmsServerUrl, string mediaProfile)
        {
			string[] urlParts;
			
			if(isStreaming)
				return;							
				
			log.Debug("MMS joining channel: " + channelName + ", url: " + mmsServerUrl);									

            // RTSP is broken in that way it uses dual channel for a single stream
            // and the data on those we don't support.
			urlParts = mmsServerUrl.Split(':');
			switch(urlParts[0].ToLower())
			{
				case "rtsp":
					throw new ArgumentOutOfRangeException("Invalid URL " + mmsServerUrl);
				case "mms":
					if(urlParts.Length > 2)
						currentMMSServerUrl = "http:" + urlParts[1] + ":" + urlParts[2];
					else
						currentMMSServerUrl = "http:" + urlParts[1];
					break;
				case "http":
					currentMMSServerUrl = mmsServerUrl;
					break;
				default:
					throw new ArgumentOutOfRangeException("Invalid URL " + mmsServerUrl);
			}
			
			currentMediaProfile = mediaProfile;
            currentChannel = channelName;

            // isStreaming is false here, so any live worker is left over from an earlier channel
            // and is aborted before the new one starts.
            if (worker != null && worker.IsAlive)
            {
                log.Debug("Aborting mms thread");
                worker.Abort();
            }
            worker = new Thread(new ThreadStart(ProviderThread));
			
			// Both are done before Start: the worker reads isStreaming in its loop, and Reset
			// drops a Set from an earlier LeaveChannel that no wait consumed, which would
			// otherwise end the first TCP wait at once.
			isStreaming = true;			
			mmsTcpEvent.Reset();			
            worker.Start();            
        }

        /// <summary>
        /// No-op unless streaming.
        /// </summary>
        public void LeaveChannel()
        {
			if(!isStreaming)
				return;
			
			log.Debug("MMS leaving channel: " + currentChannel + ", url: " + currentMMSServerUrl);			
			
            // Cleared before the clients are stopped so the worker, once released from its waits,
            // sees false and leaves the loop.
            isStreaming = false;

            mmsClient.StopStreaming();            
            mmsTcp.StopStreaming();
            mmsTcpEvent.Set();

			// Undoes the proxy settings that SetNewHeader gives MMSSeverSink sinks.
			foreach (ISplitStreamAssemblerSink denyServers in sinks)
			{
				MMSSeverSink mmsServer = denyServers as MMSSeverSink;
				if(mmsServer != null)
				{
					mmsServer.ProxyStreamingMode = false;
					mmsServer.RemoteServerUrl = "";					
				}
			}

            // The worker is always set when isStreaming was true; if the steps above did not end
            // it, it is aborted.
            if (worker.IsAlive == true )
            {				
				log.Debug("Aborting thread");
                worker.Abort();
            }
        }

        public long TotalBytesSent
        {
            get { return totalBytesSent; }
        }

        public long TotalPacketsSent
        {
            get { return totalPacketsSent; }
        }

        public long TotalBytesReceived
        {
            get { return totalBytesReceived; }
        }

        public long TotalPacketsReceived
        {
            get { return totalPacketsReceived; }
        }

        /// <summary>
        /// Bits per second over the bytes sent since the last reading that saw new bytes, e.g.
        /// 50,000 bytes in 2 s gives 8 * 50000 / 2 = 200,000. With no new bytes the previous value
        /// is returned. Each reading moves the measuring window, so two callers polling it see
        /// different spans.
        /// </summary>
        public int CurrentBitrate
        {
            get{
                long bytes = totalBytesSent;
                long bytesNow = bytes - lastBytesSent;
                if (bytesNow > 0)
                {
                    DateTime now = DateTime.Now;
                    TimeSpan timeSpan = now - lastBitrateCheck;
                    lastBitrateCheck = now;
                    currentBitrate = (int)((8.0 * bytesNow) / timeSpan.TotalSeconds);
                    lastBytesSent = bytes;
                }
                return currentBitrate;
            }
        }

        public int MaxBitrate
        {
            get{ return maxBitrate;}
        }

        public int MinBitrate
        {
            get{ return minBitrate;}
        }

        public int CurrentPacketSize
        {
            get { return maxPacketSize; }
        }

        #endregion 

        #region Privates

        /// <summary>
        /// Runs on the worker thread until isStreaming is cleared, a failure limit is reached or a
        /// header can't be turned into a profile.
        /// </summary>
        private void ProviderThread()
        {
            log.Debug("MMS Thread starting");
            
			currentPlaylistIndex = 0;
			playlistItems.Clear();

            totalBytesSent = 0; totalPacketsSent = 0;
            totalPacketsReceived = 0; totalBytesReceived = 0;
            
            // Counters and client state are cleared per channel so statistics start from zero.
            mmsClient.Reset();
            mmsClient.ResetPlaylistSeekId();

			// CheckContent can itself add items: a playlist's entries, or one entry for a stream
			// or file URL.
			ContentType contentType = CheckContent(currentMMSServerUrl);
			// Nothing recognizable came back, so a direct TCP session is tried. WaitOne returns
			// only when the session ends by disconnect or error or LeaveChannel sets the event, so
			// the whole live session plays inside this wait.
			if(contentType == ContentType.NoContent)
			{
				// Try to connect as a stream
				mmsTcp.ResetSession();
                mmsTcp.ServerUrl = currentMMSServerUrl;
                mmsTcpEverConnected = false;
                mmsTcp.StartStreaming();
                mmsTcpEvent.WaitOne();
				
				if(!mmsTcpEverConnected)
				{
					foreach (ISplitStreamAssemblerSink sink in sinks)			
						sink.OnError(this, "Streaming content not found in " + currentMMSServerUrl);
					log.Error("Streaming content not found in " + currentMMSServerUrl);
					return;
				}
				
				// Recorded as a TCP stream so the loop below reconnects to it after the first
				// session ends.
				PlaylistItem playlistItem = new PlaylistItem();
				playlistItem.url = currentMMSServerUrl;
				playlistItem.content = ContentType.StreamingContent;
				playlistItem.numberOfRepeat = 1;
				playlistItem.isMmsOverTcp = true;
				playlistItems.Add(playlistItem);
			}
			
			while(isStreaming)
            {								
                ASFHeader header = null;
				
				PlaylistItem playlistItem = playlistItems[currentPlaylistIndex];
				// Unknown content means is this the first item that we play and didn't have a chance to parse it before
				if(playlistItem.content == ContentType.NoContent)
					playlistItem.content = CheckContent(playlistItem.url);						
				
				// An entry that is itself a playlist already had its references appended by
				// CheckContent, so it is skipped, wrapping to 0 past the end.
				if(playlistItem.content == ContentType.PlaylistContent)
				{
					currentPlaylistIndex++;
					if(currentPlaylistIndex >= playlistItems.Count)
						currentPlaylistIndex = 0;
					continue;
				}
				else if(playlistItem.content == ContentType.StreamingContent)
				{
					// A session that delivered a header replays the same item with retries reset
					// and repeatCount untouched; a failed one falls through with header null into
					// the retry count below.
					if(playlistItem.isMmsOverTcp)
					{
						mmsTcp.ResetSession();
						mmsTcp.ServerUrl = playlistItem.url;
						mmsTcpEverConnected = false;
						mmsTcp.StartStreaming();
						mmsTcpEvent.WaitOne();
                        if(mmsTcpEverConnected && isStreaming)
                        {
                            retryCounter = 0;
                            continue; // If tcp stream hasn't been disconnected or something like that then we are done
                        }
						if(!isStreaming)
							break;
					}
					else
					{
		                // The HTTP client is reset before every fetch; GetMediaHeader yields null
		                // when no header can be obtained.
		                mmsClient.Reset();						
						header = mmsClient.GetMediaHeader(playlistItem.url);
					}
					
					// Sinks get the new header through SetNewHeader before StreamMedia is called;
					// a profile that can't be built ends the thread.
					if(header != null)
					{
						retryCounter = 0;
						if(!SetNewHeader(header, mmsClient.HeaderChunk.data))
			                break;
										
						mmsClient.StreamMedia();
					}					
					else // Total failure, give the stream 5 chances to start
                    {
                        // Five failures in a row are retried 500 ms apart; the sixth ends the
                        // thread. A failed attempt still counts toward repeatCount below.
                        retryCounter++;
                        if (retryCounter > numberOfRetries)
                        {
                            mmsClient.Reset();
                            if (isStreaming)
                            {
                                foreach (ISplitStreamAssemblerSink sink in sinks)
                                    sink.OnError(this, "Stream is not available from url: " + currentMMSServerUrl);
                                log.Error("Stream is not available from url: " + currentMMSServerUrl);
                            }
                            break; // we are done here
                        }
						Thread.Sleep(500);	
                    }
				}
				else if(playlistItem.content == ContentType.AudioVideoFileContent)
				{
					Uri uri  = new Uri(playlistItem.url);
                    string tempFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), Path.GetFileName(uri.LocalPath));

                    MMSProviderFileDownloader downloader = new MMSProviderFileDownloader(playlistItem.url, tempFile);
                    downloader.StartDownloading();
					
					FileProvider fileProvider = null;
					try
					{						
						Thread.Sleep(1000);
						fileProvider = new FileProvider();
	                    foreach (ISplitStreamAssemblerSink sink in sinks)
		                    fileProvider.AddObserver(sink);
	
						// The wait ends at end of file (OnPlayingFileEnded) or after the ASF
						// duration, e.g. 180000 ms for a 3-minute file; -1 or a value above
						// Int32.MaxValue waits without limit.
						AutoResetEvent autoEvent = new AutoResetEvent(false);
						fileProvider.onEndOfFile += new FileProvider.OnEndOfFile(OnPlayingFileEnded);
						fileProvider.endOfFileState = autoEvent;
	                    fileProvider.JoinChannel(this.currentChannel, tempFile, "");
						if(playlistItem.duration <= Int32.MaxValue)
							autoEvent.WaitOne((int)playlistItem.duration, false);
						else					
							autoEvent.WaitOne(-1, false);
						fileProvider.LeaveChannel();
					}
					finally
					{
						if(fileProvider != null)
							fileProvider.Dispose();
						downloader.StopDownloading();
						// Do not delete complete files since they might be used again
						if (!downloader.IsCompleted)
							File.Delete(tempFile);
					}
				}
				else
				{
					// Probing gave NoContent for this entry, so a TCP session is the last attempt.
					mmsTcp.ResetSession();
					mmsTcp.ServerUrl = playlistItem.url;
					mmsTcpEverConnected = false;
					mmsTcp.StartStreaming();
					mmsTcpEvent.WaitOne();
					if(mmsTcpEverConnected && isStreaming)
					{
						// We were unable to detect correct content but streaming succeeded, so overwrite an item in the playing list
						playlistItem.content = ContentType.StreamingContent;
						playlistItem.isMmsOverTcp = true;
						continue; // If tcp stream hasn't been disconnected or something like that then we are done
					}
				}				
				
				if(!isStreaming)
					break;
				
				// Make sure to keep repeating this url for the specified number of times
				playlistItem.repeatCount++;
				if(playlistItem.repeatCount == playlistItem.numberOfRepeat)
				{
					playlistItem.repeatCount = 0;
					currentPlaylistIndex++;
					if(currentPlaylistIndex >= playlistItems.Count)
					{
						currentPlaylistIndex = 0;
							
						// Each full pass that wraps without a reset counts as a retry; after six,
						// the last played item gets one final TCP try, and if no header arrives
						// sinks are told and the thread ends.
						retryCounter++;
						if(retryCounter > numberOfRetries)
						{
							mmsClient.Reset();							
							mmsTcp.ResetSession();
							mmsTcp.ServerUrl = playlistItem.url;
							mmsTcpEverConnected = false;
							mmsTcp.StartStreaming();
							mmsTcpEvent.WaitOne();
							if(isStreaming && mmsTcpEverConnected)
							{
								retryCounter = 0;
								// We were unable to detect correct content but streaming succeeded, so overwrite an item in the playing list
								playlistItem.content = ContentType.StreamingContent;
								playlistItem.isMmsOverTcp = true;								
								continue; // If tcp stream hasn't been disconnected or something like that then we are done
							}
	
		                    if (isStreaming && !mmsTcpEverConnected)
		                    {
		                        foreach (ISplitStreamAssemblerSink sink in sinks)			
		                            sink.OnError(this, "Stream is not available from url: " + currentMMSServerUrl);
                                log.Error("Stream is not available from url: " + currentMMSServerUrl);
		                    }
							break;  // we are done here
						}
					}
				}
              
                // A session that had delivered a header and ended while still streaming is
                // reported to sinks as a disconnect before the next pass.
                if (isStreaming && (mmsTcpEverConnected || header != null))
                {
                    foreach (ISplitStreamAssemblerSink sink in sinks)
                        sink.OnError(this, "Disconnected from remote server");
                    log.Error("MMS Client disconnected from remote server");
                }                
            }						
			log.Debug("MMS Thread exiting");
        }

        public bool IsInStreaming
        {
            get { return isStreaming; }
        }

        /// <summary>
        /// A sink added during streaming sees only headers announced afterwards through
        /// SetNewHeader.
        /// </summary>
        public void AddObserver(ISplitStreamAssemblerSink sink)
        {
            sinks.Add(sink);
        }
        
        public void RemoveObserver(ISplitStreamAssemblerSink sink)
        {
            sinks.Remove(sink);
        }

        /// <summary>
        /// Accepts audio plus a supported video track, audio alone, or video alone. Tags are parsed
        /// as decimal, so "353" matches 0x161 and "85" is the MP3 tag 0x55; MP3 is refused when any
        /// video stream exists.
        /// </summary>
        private bool CheckMediaFormat(string mediaProfile)
        {
            XmlDocument mediaHeader = new XmlDocument();
            mediaHeader.XmlResolver = null;
            mediaHeader.LoadXml(mediaProfile);

            bool audioTrack = false;
            bool videoTrack = false;
            bool scriptTrack = false;

            foreach (XmlNode node in mediaHeader.SelectNodes("/mediaProfile/profile/streamconfig/wmmediatype/waveformatex"))
            {
                XmlAttribute formatTag = node.Attributes["wFormatTag"];
                if (formatTag != null)
                {
                    int tag = 0;
                    int.TryParse(formatTag.Value, out tag);
                    if (tag == mp3AudioTag)
                    {
                        if (mediaHeader.SelectNodes("/mediaProfile/profile/streamconfig/wmmediatype/videoinfoheader/bitmapinfoheader").Count > 0)
                            return false; // We are not supporting mp3 in audio video
                        audioTrack = true;
                    }
                    else
                    {
                        foreach (int index in supportedAudioFormatTags)
                        {
                            if (index == tag)
                            {
                                audioTrack = true;
                                break;
                            }
                        }
                    }
                }
            }

            // videoTrack is updated node by node, so with several video streams the result depends
            // on their order.
            foreach (XmlNode node in mediaHeader.SelectNodes("/mediaProfile/profile/streamconfig/wmmediatype/videoinfoheader/bitmapinfoheader"))
            {
                XmlAttribute compression = node.Attributes["bicompression"];
                if (compression != null)
                {
                    string value = compression.Value.ToUpper();
                    foreach (String index in supportedVideoFourCC)
                    {
                        if (value.Equals(index))
                        {
                            videoTrack = true;
                            break;
                        }
                    }
                }
                int width = 0, height = 0;
                XmlAttribute tempAttribute = node.Attributes["biwidth"];
                if (tempAttribute != null)
                {
                    int.TryParse(tempAttribute.Value, out width);
                }
                tempAttribute = node.Attributes["biheight"];
                if (tempAttribute != null)
                {
                    int.TryParse(tempAttribute.Value, out height);
                }
                // Width and height must be nonzero and not odd; 640x360 keeps the flag, 641x360
                // clears it.
                if (!(width != 0 && width % 2 != 1 &&
                    height != 0 && height % 2 != 1))
                {
                    videoTrack = false;
                }
            }

            // Audio passes only with supported video or with no video streams at all.
            if (audioTrack && (videoTrack || mediaHeader.SelectNodes("/mediaProfile/profile/streamconfig/wmmediatype/videoinfoheader/bitmapinfoheader").Count == 0))
            {
                return true;
            }
            if (mediaHeader.SelectNodes("/mediaProfile/profile/streamconfig/wmmediatype/waveformatex").Count == 0 && videoTrack)
            { // Video only
                return true;
            }

            return false;
        }
				
		private ContentType CheckContent(string url)
		{												
			ContentType contentType = ContentType.NoContent;
			long fileDuration = -1;
			string probeUrl = url;
			if(url.StartsWith("mms://"))
			{
				probeUrl = "http://" + url.Substring(6);
			}				
			try
			{
				HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(probeUrl);

				webReq.Method = "GET";
				webReq.Accept = "*/*";
				webReq.UserAgent = "NSPlayer/4.1.0.3856";
				webReq.Pipelined = false;
				webReq.ProtocolVersion = new Version(1, 0);
				webReq.KeepAlive = false;
				webReq.Timeout = 10000;
				webReq.Headers.Add("Supported: com.microsoft.wm.srvppair, com.microsoft.wm.sswitch, com.microsoft.wm.predstrm, com.microsoft.wm.startupprofile");
				webReq.Headers.Add("Pragma: no-cache,rate=1.000000,stream-time=0,stream-offset=0:0,max-duration=0,request-context=0");
				String GUIDString = "Pragma: xClientGUID={" + System.Guid.NewGuid().ToString() + "}";
				webReq.Headers.Add(GUIDString);

				HttpWebResponse response = (HttpWebResponse)webReq.GetResponse();
                if (response.GetResponseStream().CanTimeout)
                {
                    response.GetResponseStream().ReadTimeout = 10000;
                }
				BinaryReader reader = new BinaryReader(response.GetResponseStream());

                MemoryStream tempChunkStrm = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(tempChunkStrm);

				// read guid
                byte[] guidbin = reader.ReadBytes(16);				
                Guid guid = new Guid(guidbin);
				// A body starting with the ASF header GUID is treated as a file to download.
				if(guid.CompareTo(MMSHConstants.asfHeaderGuid)== 0)
				{
                    ulong headerSize = reader.ReadUInt64();
                    // Sizes above Int32.MaxValue - 26 are rejected so the byte count below stays
                    // in int range; the exception lands in the catch and gives NoContent.
                    if (headerSize > (ulong)(Int32.MaxValue - 16 - 8 - 2))
                        throw new InvalidDataException("Invalid ASF header size " + headerSize);
					
                    writer.Write(guidbin);
                    writer.Write(headerSize);

					// File headers coming from server have 2 extra bytes, so need to read those as well
                    long remaining = (long)headerSize + 16 + 8 + 2;
                    byte[] headerBuffer = new byte[4096];
                    while (remaining > 0)
                    {
                        // Copies in 4096-byte pieces and stops early if the response ends before
                        // the count is reached.
                        int bytesRead = reader.Read(headerBuffer, 0, (int)Math.Min((long)headerBuffer.Length, remaining));
                        if (bytesRead <= 0)
                            break;
                        writer.Write(headerBuffer, 0, bytesRead);
                        remaining -= bytesRead;
                    }
					
					// Now parse the header and find the duration of the file in 100 nsecs
					byte[] headerBytes = tempChunkStrm.ToArray();
					ASFHeader asfHeader = new ASFHeader();
					asfHeader.ParseHeader(headerBytes);
					// PlayDuration is in 100 ns units, so 1,800,000,000 becomes 180,000 ms.
					fileDuration = asfHeader.PlayDuration / 10000; // convert to milliseconds
					contentType = ContentType.AudioVideoFileContent;
				}
				else
				{					                    					
                    // A binary response is taken as a live stream and the body is not read
                    // further.
                    if (response.ContentType.IndexOf("application/octet-stream", StringComparison.OrdinalIgnoreCase) >= 0)
						contentType = ContentType.StreamingContent;					                    
                    else
                    {
                        // The 16 bytes already read are written back first so a text playlist is
                        // kept whole for ParsePlaylist.
                        writer.Write(guidbin);
                        byte[] buffer = new byte[4096];
                        while (true)
                        {
                            int bytesRead = reader.Read(buffer, 0, buffer.Length);
                            if (bytesRead <= 0)
                                break;
                            writer.Write(buffer, 0, bytesRead);
                        }
                    }
				}
				if ((response.ContentType.IndexOf("video/x-ms-asf", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    response.ContentType.IndexOf("video/x-ms-wax", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    response.ContentType.IndexOf("video/x-ms-wmx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    response.ContentType.IndexOf("text/*", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    response.ContentType.IndexOf("text/plain", StringComparison.OrdinalIgnoreCase) >= 0) && contentType != ContentType.AudioVideoFileContent)
                {
                    // BinaryWriter.Seek moves the shared MemoryStream, rewinding it so
                    // ParsePlaylist reads from the start.
                    writer.Seek(0, SeekOrigin.Begin);

                    ParsePlaylist(tempChunkStrm); // Get the playlist out
					if(playlistItems.Count > 0)
						contentType = ContentType.PlaylistContent;
                }
				else if((response.ContentType.IndexOf("application/vnd.ms-wpl", StringComparison.OrdinalIgnoreCase) < 0) && contentType != ContentType.AudioVideoFileContent) 
				{
					contentType = ContentType.StreamingContent;
				}
				
				// A URL already in the list, such as an ASX entry probed at its first play, is
				// updated in place and keeps its repeat count; a new URL is added with -1.
				if(contentType == ContentType.StreamingContent || contentType == ContentType.AudioVideoFileContent)
				{
					PlaylistItem playlistItem = new PlaylistItem();
					playlistItem.url = url;		
					playlistItem.content = contentType;
					playlistItem.numberOfRepeat = -1;			
					playlistItem.duration = fileDuration;
					int index = playlistItems.IndexOf(playlistItem);
					if(index >= 0)
					{
						playlistItem = playlistItems[index];
						playlistItem.content = contentType;
						playlistItem.duration = fileDuration;
						playlistItems[index] = playlistItem;
					}
					else
						playlistItems.Add(playlistItem);						
				}

                tempChunkStrm.Close();
                writer.Close();

                response.GetResponseStream().Close();
                reader.Close();
                response.Close();
			}
			catch(Exception e)
			{
				log.Debug("Error while trying to get the playlist", e);
			}
			return contentType;
		}
		
        /// <summary>
        /// Entries under /asx/entry get one play each; entries under /asx/repeat take the repeat
        /// count. A relative href makes new Uri throw, which ends parsing and reaches the catch in
        /// CheckContent; entries added before it stay.
        /// </summary>
        private void ParsePlaylist(Stream stream)
        {
            using (StreamReader sr = new StreamReader(stream))
            {
                XmlDocument playlistDoc = new XmlDocument();
                playlistDoc.XmlResolver = null;

                string xmlData = sr.ReadToEnd();

                // Each match runs from '<' to the first '=' or '>', e.g. "<Ref href" becomes "<ref
                // href", so the lower-case XPath paths match mixed-case tags.
                MatchCollection allMatches = Regex.Matches(xmlData, "<([^>=]*)");
                foreach (Match match in allMatches)
                {
                    string capture = match.Captures[0].ToString();
                    xmlData = xmlData.Replace(capture, capture.ToLower());
                }

                // A bare '&' in a URL is escaped so LoadXml accepts it, e.g. "a?x=1&y=2" becomes
                // "a?x=1&amp;y=2".
                string xmlString = Regex.Replace(xmlData, "&(?!amp;)", "&amp;");

                playlistDoc.LoadXml(xmlString);

                XmlNodeList refNodes = playlistDoc.SelectNodes("/asx/entry/ref");
                foreach (XmlNode refNode in refNodes)
                {
                    XmlAttribute hrefAttribute = refNode.Attributes["href"];
                    if (hrefAttribute != null)
                    {
                        string url = HttpUtility.HtmlDecode(hrefAttribute.Value);

						PlaylistItem playlistItem = new PlaylistItem();
						playlistItem.url = url;		
						playlistItem.numberOfRepeat = 1;						
                        Uri uri = new Uri(url);
                        string extension = Path.GetExtension(uri.AbsolutePath);
                        // Image, cursor and icon references are skipped; a duplicate URL is not
                        // added again but is still logged.
                        if (0 != string.Compare(extension, ".gif", true) && 0 != string.Compare(extension, ".ani", true) &&
                            0 != string.Compare(extension, ".cur", true) && 0 != string.Compare(extension, ".ico", true))
                        {
                            if (playlistItems.Contains(playlistItem) == false)
                            {
                                playlistItems.Add(playlistItem);
                            }
                            log.Debug("URL " + url + " has been added to the playlist");
                        }
                    }
                }

                XmlNodeList repeatNodes = playlistDoc.SelectNodes("/asx/repeat");
                foreach (XmlNode repeatNode in repeatNodes)
                {
                    XmlAttribute attribute = repeatNode.Attributes["count"];
                    // -1 when the count attribute is missing; TryParse leaves 0 when it is not a
                    // number.
                    int numberOfRepeat = -1;
                    if (attribute != null)
                    {
                        int.TryParse(attribute.Value, out numberOfRepeat);
                    }
                    string xpath = "/asx/repeat/entry/ref";

                    refNodes = repeatNode.SelectNodes(xpath);
                    foreach (XmlNode refNode in refNodes)
                    {
                        XmlAttribute hrefAttribute = refNode.Attributes["href"];
                        if (hrefAttribute != null)
                        {
                            string url = HttpUtility.HtmlDecode(hrefAttribute.Value);
                            string extension = Path.GetExtension(url);
                            // Only want mms or asf/wmv files
                            if (!(!extension.Equals(string.Empty) && !url.Contains("mms") &&
									string.Compare(extension, ".asf", true) != 0 &&
									string.Compare(extension, ".wm", true) != 0 &&
									string.Compare(extension, ".wmv", true) != 0 &&
									string.Compare(extension, ".wma", true) != 0))
                            {
								PlaylistItem playlistItem = new PlaylistItem();
								playlistItem.url = url;		
								playlistItem.numberOfRepeat = numberOfRepeat;
                                if (playlistItems.Contains(playlistItem) == false)
                                {
                                    playlistItems.Add(playlistItem);
                                }
                                log.Debug("URL " + url + " has been added to the playlist");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the header can't be turned into XML; an unsupported format is
        /// reported to sinks but the header is still applied. The copy uses 16 KiB blocks, length /
        /// 0x4000 + 1 of them, e.g. 2 for a 20,000-byte header.
        /// </summary>
        private bool SetNewHeader(ASFHeader header, byte[] headerBytes)
        {
			PushUCOMIStream stream = new PushUCOMIStream(new ByteBufferPool(2, 0x4000), headerBytes.Length / 0x4000 + 1, headerBytes.Length);
			try
			{
				int size = 0;
				stream.Clear();
				stream.Write(headerBytes, headerBytes.Length, ref size);

                string xmlMediaTypes = string.Empty;
                try
                {
                    xmlMediaTypes = WMAsf.HeaderToXml(stream);
                }
                catch (Exception e)
                {
					foreach (ISplitStreamAssemblerSink sink in sinks)			
		                sink.OnError(this, "Can't create media profile");
					
					log.Error("Can't create media profile", e);
					
					return false;
                }
				
                // The profile wraps the converted XML with the packet size, e.g.
                // "<mediaProfile>...<packetSize>1300</packetSize></mediaProfile>";
                // CheckMediaFormat reads it back.
                currentMediaProfile = "<mediaProfile>" + xmlMediaTypes + "<packetSize>" + header.MaxPacketSize + "</packetSize></mediaProfile>";
                if (CheckMediaFormat(currentMediaProfile) == false)
                {
					foreach (ISplitStreamAssemblerSink sink in sinks)			
		                sink.OnError(this, "Can't play the stream. Media is not supported");
					
					log.Error("Can't play the stream. Media is not supported. Stream URL : " + currentMMSServerUrl);
                }				
			}
			finally
			{
			    if(stream != null)
				    ((IDisposable)stream).Dispose();
			}
            
            // Header values are cast to int and also reset the measured bitrate to the header
            // maximum.
            maxBitrate = (int)header.MaxBitrate;
            maxPacketSize = (int)header.MaxPacketSize;
            minPacketSize = (int)header.MinPacketSize;
            currentBitrate = (int)header.MaxBitrate;

            foreach (ISplitStreamAssemblerSink sink in sinks)
			{
				MMSSeverSink mmsServer = sink as MMSSeverSink;
                if(mmsServer != null)
				{
					// Important to prepare for new connection by the client
					ChunkInfo header2Send = ChunkInfo.CreateChunk(headerChunkType, 0, headerBytes);
                    mmsServer.SetNewHeader(header2Send);
					if(mmsClient.IsHttpStreamingMode)
					{
						mmsServer.ProxyStreamingMode = true;
						mmsServer.RemoteServerUrl = mmsClient.HostUri;
					}
					else
					{
						mmsServer.ProxyStreamingMode = false;
						mmsServer.RemoteServerUrl = "";
					}
				}
				sink.OnChannelChanged(currentMediaProfile);
			}
			return true;
        }
		
		/// <summary>
		/// Called by the HTTP client as its listener and by OnMmsTcpHeader; the SetNewHeader result
		/// is ignored here, so the session continues even if no profile could be built.
		/// </summary>
		public void OnNewHeader(ChunkInfo chunk)
		{
			log.Debug("New ASF header received");
			
			// Protocol parsing the chunks doesn't assume that the header chunk has many id's, so force the header chunks type back to what was sent by the server
			chunk.type = headerChunkType;
			ASFHeader header = new ASFHeader();
			header.ParseHeader(chunk.data);
			
			SetNewHeader(header, chunk.data);
		}
		
		/// <summary>
		/// Received counts are copied from mmsClient even for TCP data; length only feeds the sent
		/// counters, and each sink gets the buffer with a null sender.
		/// </summary>
		public void OnDataAvailable(ref byte[] buffer, int length)
		{
        	totalBytesSent += length;
        	totalPacketsSent++;
			// We need to set these - when server comes from HTTP streaming client and then tries to
			// distribute via another protocol, it will be quite different
        	totalBytesReceived = mmsClient.BytesReceived;
        	totalPacketsReceived = mmsClient.PacketsReceived;
						
            foreach (ISplitStreamAssemblerSink sink in sinks)
                sink.OnPacketReady(null, buffer, false);
		}
		
		public void OnDataAvailable(ChunkInfo chunk)
		{
			// Serializes the whole chunk so markers travel through the same packet path as data.
			byte[] bytes = chunk.ToArray();
			OnDataAvailable(ref bytes, bytes.Length);
		}

        public void OnStreamReset()
        {
            // Reset and end of stream go to sinks as empty chunks of their chunk types within the
            // packet stream.
            ChunkInfo chunk = ChunkInfo.CreateChunk(resetChunkType, 0, null);
            OnDataAvailable(chunk);
        }

        public void OnStreamEOF()
        {
            ChunkInfo chunk = ChunkInfo.CreateChunk(endOfStreamChunkType, 0, null);
            OnDataAvailable(chunk);
        }

        /// <summary>
        /// Connecting alone does not count as success; mmsTcpEverConnected is set only once a
        /// header arrives.
        /// </summary>
        private void OnMmsTcpConnected(object sender)
        {

        }

        private void OnMmsTcpHeader(object sender)
        {
            MMSTcp owner = sender as MMSTcp;
            ChunkInfo chunk = ChunkInfo.CreateChunk(headerChunkType, 0, owner.HeaderChunkBuffer);
            OnNewHeader(chunk);
            // Set after the header reaches the sinks, so the worker reads true only for a session
            // that announced its media.
            mmsTcpEverConnected = true;
        }

        private void OnMmsTcpData(object sender, byte[] buffer, int offset, int length)
        {
			OnDataAvailable(ref buffer, length);
        }

        /// <summary>
        /// Sinks are told first; Set then releases the worker waiting on the session.
        /// </summary>
        private void OnMmsTcpDisconnected(object sender)
        {
			foreach (ISplitStreamAssemblerSink sink in sinks)			
                sink.OnError(this, "Disconnected from remote server");
			
			mmsTcpEvent.Set();
        }

        private void OnMmsTcpError(object sender, String errorMessage)
        {
			// Only the first direct TCP attempt, made while the list is empty, passes the message
			// on; during playlist play the worker reports failures itself.
			if(playlistItems.Count == 0)
			{
		        foreach (ISplitStreamAssemblerSink sink in sinks)			
	                sink.OnError(this, errorMessage);
			}
			
			mmsTcpEvent.Set();
        }
		
		private void OnMmsEndOfStream(object sender)
		{
			OnStreamEOF();
		}

        #endregion

        #region IDisposable Members

        /// <summary>
        /// LeaveChannel runs first so the worker is stopped before sinks are cleared and the TCP
        /// client is disposed and set to null.
        /// </summary>
        public void Dispose()
        {
            LeaveChannel();
            sinks.Clear();
            mmsTcp.Dispose();
            mmsTcp = null;
        }

        #endregion
		
		/// <summary>
		/// The state is the event given to FileProvider as endOfFileState, so end of file ends the
		/// playback wait early.
		/// </summary>
		private void OnPlayingFileEnded(object state)
		{
	           AutoResetEvent autoEvent = (AutoResetEvent)state;
        	   autoEvent.Set();
		}
    }
}
