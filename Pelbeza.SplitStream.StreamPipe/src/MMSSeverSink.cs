/*
 * Bridges assembled split-stream packets to an MMSHServer that serves MMS clients on a local port.
 * A media profile XML is turned into an ASF header chunk, which becomes the server's media source.
 * The same header starts an ASFSyncReader, and that reader can be fed packet payloads to check the
 * stream. Both OnPacketReady variants frame or pass through incoming buffers, then serve them to
 * clients. They share lastSequence: an already-framed chunk whose sequence is lower than the last
 * one seen makes the server drop its clients. On channel changes, stream changes and errors, the
 * registered observers are told to disconnect or reconnect to URLAddress. SetMediaProfile, usually
 * called through OnChannelChanged, should run before packets arrive, so that a header and a reader
 * exist.
 */
using System;
using System.Collections;
using MediaLib;
using System.IO;
using Pelbeza.SplitStream.ChannelCodec;
using System.Xml;
using Pelbeza.SplitStream.LayeredPacketizer;
using log4net;
using System.Reflection;
using System.Diagnostics;

namespace Pelbeza.SplitStream.StreamPipe
{
    public class MMSSeverSink : IMediaServer, Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamAssemblerSink, Pelbeza.SplitStream.ChannelCodec.ISplitStreamAssemblerSink, IDisposable, IASFReaderObserver, Pelbeza.SplitStream.ChannelCodec.IStreamObserver
    {


        private ASFSyncReader asfReader = null;

        private ChunkInfo headerChunk;

        private MMSHServer mmsServer = new MMSHServer();
        private ArrayList observers = new ArrayList();
        private string currentMediaProfile;
        /// <summary>
        /// Highest chunk sequence seen so far. It is shared by both OnPacketReady paths and reset
        /// to 1 on channel and stream changes.
        /// </summary>
        uint lastSequence = 1;

        private static log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);



        /// <summary>
        /// The server is started at construction time, before any media profile or header is set.
        /// </summary>
        public MMSSeverSink(string url)
        {
            mmsServer.Start(url);

        }

        public bool ProxyStreamingMode
        {
            get
            {
                return mmsServer.ProxyStreamingMode;
            }
            set
            {
                mmsServer.ProxyStreamingMode = value;
            }
        }

        public string RemoteServerUrl
        {
            get
            {
                return mmsServer.RemoteServerUrl;
            }
            set
            {
                mmsServer.RemoteServerUrl = value;
            }
        }
        public int ListenPort
        {
            get
            {
                return mmsServer.ListenPort;
            }
        }
        public string URLAddress
        {
            get
            {
                return "mms://127.0.0.1:" + mmsServer.ListenPort;
            }
        }


        /// <summary>
        /// Builds the ASF header from the profile XML, installs it on the server, then replaces the
        /// reader with one initialised from the same header. LoadXml throws on malformed XML before
        /// any state changes. OnChannelChanged catches such failures.
        /// </summary>
        public void SetMediaProfile(string mediaProfile)
        {
            MemoryStream stream = new MemoryStream(); //containtainer for content:
            BinaryWriter writer = new BinaryWriter(stream);

            XmlDocument document = new XmlDocument();
            document.LoadXml(mediaProfile);

            XmlNodeList abaseList = document.GetElementsByTagName("profile");
            // When the document has no profile element, a built-in profile with two stream
            // configurations is loaded instead, so a header can still be built.
            if (abaseList.Count == 0)
            {

                document.LoadXml("<mediaProfile>" +
       "        <profile version=\"589824\" storageformat=\"1\" name=\"\" description=\"\">" +
       "<streamconfig majortype=\"{73647561-0000-0010-8000-00AA00389B71}\"" +
       "          streamnumber=\"1\" streamname=\"audio 1\" inputname=\"0\" bitrate=\"32048\"" +
       "          bufferwindow=\"1579\" reliabletransport=\"0\"" +
       "          decodercomplexity=\"\" rfc1766langid=\"en-us\" >" +
       "          <wmmediatype subtype=\"{00000161-0000-0010-8000-00AA00389B71}\" " +
       "           bfixedsizesamples=\"1\" btemporalcompression=\"0\" lsamplesize=\"744\">" +
       "          <waveformatex wFormatTag=\"353\" nChannels=\"1\" nSamplesPerSec=\"44100\" nAvgBytesPerSec=\"4006\" nBlockAlign=\"744\" wBitsPerSample=\"16\" codecdata=\"008800000F0000000000\"/>" +
       "</wmmediatype></streamconfig>" +

       "<streamconfig majortype=\"{73646976-0000-0010-8000-00AA00389B71}\"" +
       "          streamnumber=\"2\" streamname=\"video 2\" inputname=\"1\" bitrate=\"340000\"" +
       "          bufferwindow=\"3000\" reliabletransport=\"0\"" +
       "          decodercomplexity=\"\" rfc1766langid=\"en-us\" >" +
       "          <videomediaprops maxkeyframespacing=\"0\" quality=\"0\"/>" +

       "          <wmmediatype subtype=\"{31435657-0000-0010-8000-00AA00389B71}\"" +
       "           bfixedsizesamples=\"0\" btemporalcompression=\"1\" lsamplesize=\"0\">" +
       "          <videoinfoheader dwbitrate=\"340000\" dwbiterrorrate=\"0\" avgtimeperframe=\"400000\">" +
       "<rcsource left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/>" +
       "<rctarget left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/>" +
       "<bitmapinfoheader biwidth=\"512\" biheight=\"288\" biplanes=\"1\" bibitcount=\"24\" bicompression=\"WVC1\" bisizeimage=\"0\" bixpelspermeter=\"0\" biypelspermeter=\"0\" biclrused=\"0\" biclrimportant=\"0\" " +
       "            codecdata=\"250000010FCB8A0FF08F88800000010E1AE43FC23C40\"" +
       "/>                               </videoinfoheader>" +
       "          </wmmediatype><dataunitextension extensionsystemid=\"{1B1EE554-F9EA-4BC8-821A-376B74E4C4B8}\" " +
       "           extensiondatasize=\"2\" extensionsysteminfo=\"\"/>" +
       "          <dataunitextension extensionsystemid=\"{C6BD9450-867F-4907-83A3-C77921B733AD}\" " +
       "           extensiondatasize=\"2\" extensionsysteminfo=\"\"/>" +
       "</streamconfig></profile>" +
       "         </mediaProfile>");
                abaseList = document.GetElementsByTagName("profile");

            }



            XmlNodeList metadata = document.GetElementsByTagName("Metadata");
            XmlNodeList ps = document.GetElementsByTagName("packetSize");
            XmlNodeList ci = document.GetElementsByTagName("codecInfo");
            string metadataString = String.Empty;
            string codecInfoString = String.Empty;
            // Without a packetSize element the packet size defaults to 1300. Int32.Parse throws if
            // the element text is not an integer.
            int packetSize = 1300;
            if (metadata.Count > 0)
                metadataString = metadata[0].OuterXml;
            if (ps.Count > 0)
                packetSize = Int32.Parse(ps[0].InnerXml);
            if (ci.Count > 0)
                codecInfoString = ci[0].OuterXml;

            // Only the first profile element is used; metadata and codec info are passed as empty
            // strings when absent.
            byte[] headerBytes = WMAsf.XmlToHeader(abaseList[0].OuterXml, metadataString, codecInfoString, packetSize);

            byte[] patchedHeaderBytes = null;

            AsfHeaderPatcher.PatchVideoStreamInfo(abaseList[0].OuterXml, headerBytes, out patchedHeaderBytes);
            // The patched header goes out as chunk type 0x4824 with sequence 0, and it becomes the
            // header the server gives to clients.
            headerChunk = ChunkInfo.CreateChunk(0x4824, 0x00000000, patchedHeaderBytes);
      
    
            mmsServer.SetMediaSource(headerChunk);


            writer.Close();

            // The previous reader is stopped first, so only one reader at a time receives payloads
            // from OnPacketReady.
            if (asfReader != null)
            {
                asfReader.Stop();
                asfReader = null;
            }
            asfReader = new ASFSyncReader();
            asfReader.AddObserver(this);
            XmlNodeList bmih = document.GetElementsByTagName("bitmapinfoheader");
            byte[] decoderInfo = null;
            // Decoder info comes from the codecdata hex attribute of the first bitmapinfoheader.
            // It stays null when that element or attribute is absent.
            if (bmih.Count > 0)
            {
                XmlAttribute codecDataAttribute = bmih[0].Attributes["codecdata"];
                if (codecDataAttribute != null)
                {
                    string hexString = bmih[0].Attributes["codecdata"].Value;
                    decoderInfo = HexEncoder.StringToByteArray(hexString);
                }
            }
            asfReader.InitReader(patchedHeaderBytes, decoderInfo);
            asfReader.Run();


        }

        /// <summary>
        /// Swaps in a ready-made header. The reader is stopped and not recreated, so payload writes
        /// for stream checking are skipped until SetMediaProfile runs again.
        /// </summary>
        public void SetNewHeader(ChunkInfo newHeader)
        {

            headerChunk = newHeader;
            mmsServer.SetMediaSource(headerChunk);
            if (asfReader != null)
            {
                asfReader.Stop();
                asfReader = null;
            }
        }

        /// <summary>
        /// Drops every connected client, then asks each observer to connect again to the local URL.
        /// </summary>
        public void ReconnectClients() {

            mmsServer.DisconnectClients();
            foreach (IMediaServerObserver observer in observers)
            {
                observer.Connect(URLAddress);

            }
        }


        public void AddObserver(IMediaServerObserver observer)
        {
            observers.Add(observer);
        }

        public void RemoveObserver(IMediaServerObserver observer)
        {
            observers.Remove(observer);
        }



        /// <summary>
        /// Stops the server first, then any running reader.
        /// </summary>
        public void Dispose()
        {
            mmsServer.Stop();
            if (asfReader != null)
            {
                asfReader.Stop();
                asfReader = null;
            }
        }


        /// <summary>
        /// Completed-packet notices are ignored; clients are served from OnPacketReady.
        /// </summary>
        public void OnPacketCompleted(ChannelCodec.SplitStreamAssembler source, ChannelCodec.PacketBuffer packetBuffer, bool checkStream)
        {

        }



        /// <summary>
        /// Walks the stripe packets of one packet buffer and serves each one according to its first
        /// bytes. Null or empty stripes and unknown headers are counted and logged once at the end,
        /// and the rest of the stripes are still processed.
        /// </summary>
        public void OnPacketReady(ChannelCodec.SplitStreamAssembler source, ChannelCodec.PacketBuffer packetBuffer, bool checkStream)
        {
            int errorCount = 0;
            if (!packetBuffer.IsPayloadReady())
            {
                Trace.WriteLine(packetBuffer);
            }
            // Stripes 0 through priority minus 1 are read; a priority of 0 serves nothing.
            for (int num = 0; num < (int)packetBuffer.priority; num++)
            {
                byte[] buffer = packetBuffer.GetStripePacket(num);
                if (buffer == null || buffer.Length == 0)
                {
                    errorCount++;
                    continue;
                }
                // The length checks keep the 12-byte prefix strippable and ensure that PacketSize
                // bytes exist to serve. Bytes past PacketSize are not served.
                if (buffer.Length >= 12 && packetBuffer.PacketSize >= 12 && packetBuffer.PacketSize <= buffer.Length
                    && buffer[0] == 0x24 && buffer[1] == 0x44)
                {
                    UInt32 s = BitConverter.ToUInt32(buffer, 4);
                    // Equal sequences are accepted. For example, with lastSequence 10, a chunk
                    // with sequence 10 or 11 is served.
                    if (s >= lastSequence)
                    {
                        lastSequence = s;


                        mmsServer.ServeClients(buffer, 0, packetBuffer.PacketSize);

                        if (checkStream && asfReader != null)
                        {
                            // The reader gets the chunk without its 12-byte prefix.
                            byte[] asfPacket = new byte[packetBuffer.PacketSize - 12];
                            Array.Copy(buffer, 12, asfPacket, 0, packetBuffer.PacketSize - 12);
                            asfReader.Write(asfPacket);
                        }
                    }
                    else
                    {
                        // A lower sequence, for example 7 after 10, drops all clients and adopts 7
                        // as the new baseline. The remaining stripes of this packet buffer are
                        // skipped.
                        mmsServer.DisconnectClients();
                        lastSequence = s;                        
                        return;
                    }

                }
                else if (buffer[0] == 0x82)
                {


                    // Buffers starting with 0x82 arrive without chunk framing. Each one gets the
                    // next sequence, for example 42 after 41, and is wrapped as chunk type 0x4424.
                    // The reader gets the buffer unchanged.
                    lastSequence++;
                    ChunkInfo chunk = ChunkInfo.CreateChunk(0x4424, lastSequence, buffer);


                    mmsServer.ServeClients(chunk);

                    if (checkStream && asfReader != null)
                    {

                        asfReader.Write(buffer);
                    }

                }
                else
                {

                    // Any other leading byte counts as a broken packet and is logged with that
                    // byte value.
                    errorCount++;
                    log.Debug("broken packet header " + buffer[0]);
                }

            }
            if(errorCount > 0)
                log.Debug("broken packet " + errorCount);
        }


        public void OnPacketCompleted(LayeredPacketizer.Client.SplitStreamAssembler source, LayeredPacketizer.PacketBuffer packetBuffer, bool checkStream)
        {

        }

        /// <summary>
        /// Handles one whole buffer with the same sequence rules as the stripe variant. Framed
        /// chunks are served at full length, because no PacketSize is given. This variant also
        /// passes through buffers starting with 0x24 0x45.
        /// </summary>
        public void OnPacketReady(LayeredPacketizer.Client.SplitStreamAssembler source, byte[] buffer, bool checkStream)
        {
            int errorCount = 0;

            if (buffer == null || buffer.Length == 0)
            {
                // A null or empty buffer is logged as one broken packet and nothing is served.
                log.Debug("broken packet " + (errorCount + 1));
                return;
            }

            if (buffer.Length >= 12 && buffer[0] == 0x24 && buffer[1] == 0x44)
            {
                UInt32 s = BitConverter.ToUInt32(buffer, 4);
                if (s >= lastSequence)
                {
                    lastSequence = s;


                    mmsServer.ServeClients(buffer, 0, buffer.Length);

                    if (checkStream && asfReader != null)
                    {
                        byte[] asfPacket = new byte[buffer.Length - 12];
                        Array.Copy(buffer, 12, asfPacket, 0, buffer.Length - 12);
                        asfReader.Write(asfPacket);
                    }
                }
                else
                {
                    mmsServer.DisconnectClients();
                    lastSequence = s;
                    return;
                }

            }
            else if (buffer[0] == 0x82)
            {


                lastSequence++;
                ChunkInfo chunk = ChunkInfo.CreateChunk(0x4424, lastSequence, buffer);


                mmsServer.ServeClients(chunk);

                if (checkStream && asfReader != null)
                {

                    asfReader.Write(buffer);
                }

            }
            else if (buffer.Length > 1 && buffer[0] == 0x24 && buffer[1] == 0x45)
            {

                // These buffers are served as they are, with no sequence check, no change to
                // lastSequence and no write to the reader.
                mmsServer.ServeClients(buffer, 0, buffer.Length);
            }
            else
            {

                errorCount++;
                log.Debug("broken packet header " + buffer[0]);
            }

            if (errorCount > 0)
                log.Debug("broken packet " + errorCount);
            
        }

        /// <summary>
        /// Rebuilds the header and reader for the new profile, then makes every client reconnect.
        /// </summary>
        public void OnChannelChanged(String newMediaProfile)
        {
            lastSequence = 1;
            // The lock serializes profile switches made through this method.
            lock (this)
            {
                try
                {
                    SetMediaProfile(newMediaProfile);
                    currentMediaProfile = newMediaProfile;
                }
                catch (Exception e)
                {
                    log.Error("MMS Server Sink exception while channel changed ",e);
                    log.Error(newMediaProfile);
                }
                // Clients are dropped and observers reconnect even when the new profile failed. In
                // that case currentMediaProfile keeps its earlier value.
                mmsServer.DisconnectClients();

                foreach (IMediaServerObserver observer in observers)
                {
                    observer.Connect(URLAddress);
                }
            }

        }


        /// <summary>
        /// Observers get this sink as the sender, and then all clients are disconnected.
        /// </summary>
        public void OnError(object sender, string message)
        {
            foreach (IMediaServerObserver observer in observers)
            {
                observer.OnError(this, message);

            }
            mmsServer.DisconnectClients();
        }

        /// <summary>
        /// Samples decoded by the reader are ignored; the return value is always 0.
        /// </summary>
        public int OnStreamSample(short wStreamNum, long cnsSampleTime, long cnsSampleDuration, int dwFlags, byte[] pSample)
        {

            return 0;
        }

        /// <summary>
        /// Resets the sequence baseline, then tells observers to disconnect, drops the server's
        /// clients, and tells observers to connect again. The disconnect must come before the
        /// reconnect, so observers start fresh sessions.
        /// </summary>
        public int OnStreamChange(long lastPrevious, long cnsSampleTime)
        {
            lastSequence = 1;
            foreach (IMediaServerObserver observer in observers)
            {
                observer.Disconnect();


            }
            if (mmsServer != null)
                mmsServer.DisconnectClients();

            foreach (IMediaServerObserver observer in observers)
            {
                observer.Connect(this.URLAddress);
            }


            return 0;
        }

        /// <summary>
        /// Only drops the clients; lastSequence and the observers are left unchanged.
        /// </summary>
        public int OnStreamChange()
        {
            if (mmsServer != null)
                mmsServer.DisconnectClients();
            return 0;
        }
    }
}
