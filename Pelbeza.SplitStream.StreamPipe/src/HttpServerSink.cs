/*
 * Serves the live stream over HTTP. Each accepted GET receives a 200 response, then the ASF header
 * built from the current media profile, then every later packet passed to either assembler's
 * OnPacketReady. Requests are refused while no header exists. OnChannelChanged rebuilds the
 * header, drops every client and asks observers to connect to the local URL again, so players
 * fetch the new header. The clients table is shared by the HTTP server callbacks and the packet
 * delivery path, and every access to it is made under lock(clients).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Xml;
using MediaLib;
using Pelbeza.Sys.Net;
using System.IO;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.SplitStream.LayeredPacketizer.Client;
using Pelbeza.SplitStream.LayeredPacketizer;

namespace Pelbeza.SplitStream.StreamPipe
{
    public class HttpServerSink : LayeredPacketizer.Client.ISplitStreamAssemblerSink, ChannelCodec.ISplitStreamAssemblerSink, IMediaServer, IDisposable
    {
        HttpServer httpServer = new HttpServer();
        /// <summary>
        /// Keys are client sockets and values are NetworkStream wrappers; ServeClients writes
        /// through the socket keys directly.
        /// </summary>
        Hashtable clients = new Hashtable();
        ArrayList observers = new ArrayList();
        /// <summary>
        /// The placeholders take the request's protocol and the body length, for example "RTSP/1.0
        /// 404 Not Found".
        /// </summary>
        public const string rtspNotFound = "{0} 404 Not Found\r\nContent-Length: {1}\r\nContent-Type: text/html\r\n\r\n";
        /// <summary>
        /// The body is plain ASCII, so its character Length equals its UTF-8 byte count and can
        /// serve as Content-Length.
        /// </summary>
        public const string xmlResponse = "<?xml version=\"1.0\" encoding=\"ISO-8859\" ?><!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\"\"http://www.w3.org/TR/xhtml10/DTD/xhtml10strict.dtd\">\r<html><head><title>Error 404</title></head><body><h1>404 Resource not found</h1><hr /></body></html>";
        public const string successResponse = "HTTP/1.0 200 OK\r\nContent-Type: application/octet-stream\r\nCache-Control: no-cache\r\n\r\n";
        private byte[] header;

        /// <summary>
        /// The server starts listening at construction, so requests can arrive before any media
        /// profile is set.
        /// </summary>
        public HttpServerSink(string url)
        {
            httpServer.onRequest += new HttpServer.HttpServerOnRequest(ProcessRequest);
            httpServer.onDisconnect += new HttpServer.HttpServerOnDisconnect(ProcessDisconnectedTransport);
            httpServer.Start(url);
        }
        private void ProcessRequest(object sender, HttpHeader headers)
        {
            Socket workSocket = (Socket)sender;
            // With no header, every request gets 400, RTSP included. An HTTP GET with a header
            // falls through to the success path. A non-HTTP request with a header gets 404 if it
            // is RTSP and 400 otherwise.
            if (string.Compare("HTTP", 0, headers.Protocol, 0, 4, true) == 0 || header == null)
            {
                if (string.Compare("GET", 0, headers.Method, 0, 4, true) != 0 || header == null)
                {
                    workSocket.Send(Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad_request\r\nServer: Rex/11.0.5721.5145\r\nConnection: Close\r\n\r\n"), SocketFlags.None);
                    Thread.Sleep(100);
                    httpServer.RemoveClient(workSocket);
                    return;
                }
            }
            else
            {
                if(string.Compare("RTSP", 0, headers.Protocol, 0, 4, true) == 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat(rtspNotFound, headers.Protocol, xmlResponse.Length);
                    sb.Append(xmlResponse);
                    System.Diagnostics.Debug.WriteLine(sb.ToString());
                    workSocket.Send(Encoding.UTF8.GetBytes(sb.ToString()), SocketFlags.None);
                    Thread.Sleep(100);
                    httpServer.RemoveClient(workSocket);
                    return;
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("HTTP/1.1 400 Bad_request\r\nServer: Rex/11.0.5721.5145\r\nConnection: Close\r\n\r\n");
                    workSocket.Send(Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad_request\r\nServer: Rex/11.0.5721.5145\r\nConnection: Close\r\n\r\n"), SocketFlags.None);
                    Thread.Sleep(100);
                    httpServer.RemoveClient(workSocket);
                    return;
                }
            }

            // The header is sent before the socket is added to clients, so packets sent meanwhile
            // skip this client and it always receives the header first.
            System.Diagnostics.Debug.WriteLine(successResponse);
            workSocket.Send(Encoding.UTF8.GetBytes(successResponse), SocketFlags.None);
            workSocket.Send(header);
            lock(clients)
            {
                try
                {
                    // Add throws on a duplicate socket key; the empty catch keeps the existing
                    // entry.
                    NetworkStream netstream = new NetworkStream(workSocket);
                    clients.Add(sender, netstream);
                }
                catch { }
            }
        }

        private void ProcessDisconnectedTransport(object sender)
        {
            lock(clients)
            {
                clients.Remove(sender);
            }
        }

        /// <summary>
        /// A SocketException for one client is only logged; that client stays in the table and the
        /// rest are still served.
        /// </summary>
        private void ServeClients(ref byte[] buffer, int length)
        {
            lock(clients)
            {
                foreach (Socket socket in clients.Keys)
                {
                    try
                    {
                        socket.Send(buffer, 0, length, SocketFlags.None);
                    }
                    catch (SocketException e)
                    {
                        System.Diagnostics.Debug.WriteLine(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Calls RemoveClient count times, each time on the first key of a freshly taken
        /// enumerator.
        /// </summary>
        private void DisconnectClients()
        {
            lock (clients)
            {
                int count = clients.Count;
                for (int i = 0; i < count; i++)
                {
                    IEnumerator iter = clients.Keys.GetEnumerator();
                    iter.Reset();
                    iter.MoveNext();
                    httpServer.RemoveClient(iter.Current);
                }
            }
        }
        public int ListenPort
        {
            get { return httpServer.ListenPort; }
        }

        public string URLAddress
        {
            // A loopback URL on the listening port, handed to observers in OnChannelChanged.
            get { return @"http://127.0.0.1:" + httpServer.ListenPort.ToString(); }
        }

        /// <summary>
        /// Missing Metadata or codecInfo elements become empty strings, and a missing packetSize
        /// becomes 1300; a profile element is required. For example, FileProvider's
        /// "&lt;packetSize&gt;1300&lt;/packetSize&gt;" is parsed from its inner text. Setting
        /// XmlResolver to null stops LoadXml from resolving external resources.
        /// </summary>
        public void SetMediaProfile(string mediaProfile)
        {
            {
                MemoryStream newStreamDescriptor = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(newStreamDescriptor);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(mediaProfile);
                XmlNodeList profileNodes = doc.GetElementsByTagName("profile");
                XmlNodeList metaDataNodes = doc.GetElementsByTagName("Metadata");
                XmlNodeList packetSizeNodes = doc.GetElementsByTagName("packetSize");
                XmlNodeList codecInfoNodes = doc.GetElementsByTagName("codecInfo");

                string metadata = string.Empty;
                string codecInfo = string.Empty;
                int packetSize = 1300;
                if(metaDataNodes.Count > 0)
                    metadata = metaDataNodes[0].OuterXml;
                if (packetSizeNodes.Count > 0)
                    packetSize = int.Parse(packetSizeNodes[0].InnerXml);
                if(codecInfoNodes.Count > 0)
                    codecInfo = codecInfoNodes[0].OuterXml;

                header = WMAsf.XmlToHeader(profileNodes[0].OuterXml,
                        metadata, codecInfo, packetSize);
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
        //ISplitStreamAssemblerSink Members
        public void OnPacketCompleted(
                    ChannelCodec.SplitStreamAssembler source, ChannelCodec.PacketBuffer packetBuffer, bool checkStream)
        {
        }

        /// <summary>
        /// Checks each of the buffer's priority stripes and sends those whose first byte is 0x82,
        /// each at PacketSize bytes.
        /// </summary>
        public void OnPacketReady(ChannelCodec.SplitStreamAssembler source, ChannelCodec.PacketBuffer packetBuffer, bool checkStream)
        {
            for (int loop = 0; loop < packetBuffer.priority; loop++)
            {
                byte[] buffer = packetBuffer.GetStripePacket(loop);
                if (buffer[0] == 0x82)
                {
                    this.ServeClients(ref buffer, packetBuffer.PacketSize);
                }
            }
        }

        public void OnPacketCompleted(LayeredPacketizer.Client.SplitStreamAssembler source, LayeredPacketizer.PacketBuffer packetBuffer, bool checkStream)
        {
        }

        /// <summary>
        /// Sends the whole buffer when its first byte is 0x82; other packets are not forwarded.
        /// </summary>
        public void OnPacketReady(LayeredPacketizer.Client.SplitStreamAssembler source, byte[] buffer, bool checkStream)
        {
            if (buffer[0] == 0x82)
            {
                this.ServeClients(ref buffer, buffer.Length);
            }

        }
        /// <summary>
        /// The header is rebuilt before clients are dropped, so clients reconnecting at URLAddress
        /// receive the new header.
        /// </summary>
        public void OnChannelChanged(string newMediaProfile)
        {
            SetMediaProfile(newMediaProfile);
            DisconnectClients();
            foreach (IMediaServerObserver observer in observers)
            {
                observer.Connect(URLAddress);
            }
        }
        public void OnError(object sender, string message)
        {
        }
        #region IDisposable Members

        /// <summary>
        /// Only the server is stopped; the clients table is left as it is.
        /// </summary>
        public void Dispose()
        {
            httpServer.Stop();
        }
        #endregion
    }
}
