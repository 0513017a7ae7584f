using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using WindowsMediaLib;
using Pelbeza.Sys.Net;

namespace MediaLib
{
	/// <summary>
	/// MMSH server implementation.
	/// </summary>
	public class MMSHServer : MMSH
	{		
		// Successful MMSH response.
		public const string successResponse = "HTTP/1.0 200 OK\r\n"
			+ "Server: Rex/11.0.5721.5145\r\n"
			+ "Cache-Control: no-cache\r\n"
			+ "Pragma: no-cache\r\n"
			+ "Pragma: client-id=175610614\r\n"
			+ "Pragma: features=\"broadcast,playlist\"\r\n"
			+ "Content-Type: application/x-mms-framed\r\n"
			+ "\r\n";
		/// <summary>
		/// Used for the header-only reply: {0} becomes the Content-Length and {1} the Connection
		/// value.
		/// </summary>
		public const string successResponse2 = "HTTP/1.0 200 OK\r\n"
			+ "Server: Rex/11.0.5721.5145\r\n"
			+ "Cache-Control: no-cache\r\n"
			+ "Pragma: no-cache\r\n"
			+ "Pragma: client-id=175610614\r\n"
			+ "Pragma: features=\"broadcast,playlist\"\r\n"
			+ "Content-Type: application/vnd.ms.wms-hdr.asfv1\r\n"
			+ "Content-Length: {0}\r\n"
			+ "Connection: {1}\r\n"
			+ "\r\n";
		public const string successResponse3 = "HTTP/1.0 200 OK\r\n"
			+ "Server: Rex/11.0.5721.5145\r\n"
			+ "Cache-Control: no-cache\r\n"
			+ "Pragma: no-cache\r\n"
			+ "Pragma: client-id=175610614\r\n"
			+ "Pragma: features=\"broadcast\"\r\n"
			+ "Content-Type: application/octet-stream\r\n"
			+ "\r\n";
		/// <summary>
		/// Filled with the request's protocol token and the body length, then followed by
		/// xmlResponse as the body of an RTSP 404 reply.
		/// </summary>
		public const string rtspNotFound = "{0} 404 Not Found\r\n"
				+ "Content-Length: {1}\r\n"
				+ "Content-Type: text/html\r\n"
				+ "\r\n";
		/// <summary>
		/// Its character count is sent as Content-Length; every character is ASCII, so that count
		/// equals the UTF-8 byte count actually sent.
		/// </summary>
		public const string xmlResponse = "<?xml version=\"1.0\" encoding=\"ISO-8859\" ?>"
				+ "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\""
				+ "\"http://www.w3.org/TR/xhtml10/DTD/xhtml10strict.dtd\">\r"
				+ "<html><head><title>Error 404</title></head><body>"
				+ "<h1>404 Resource not found</h1><hr /></body></html>";		

		private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Accepts the MMSH connections and parses their headers. Its onRequest and onDisconnect
		/// events drive ProcessRequest and ProcessDisconnectedTransport, and RemoveClient is how a
		/// connection is dropped.
		/// </summary>
		private HttpServer http = new HttpServer();       
        /// <summary>
        /// Sockets that made a streaming request. Every read or change happens under lock(clients).
        /// The lock is reentrant, so a handler raised on the same thread from inside a locked loop
        /// can still take it.
        /// </summary>
        private ArrayList clients = new ArrayList();
        /// <summary>
        /// Set by SetMediaSource and read without a lock by pool threads in RequestWorker; while it
        /// is null, every request is answered with 400.
        /// </summary>
        private ChunkInfo headerChunk;
        /// <summary>
        /// Volatile because ProcessRequest and ServeClients read it on threads other than the one
        /// calling Start and Stop.
        /// </summary>
        private volatile bool isStarted = false;        
        private bool proxyStreamingMode;
        /// <summary>
        /// Loopback listener for proxy mode.
        /// </summary>
        private Socket proxySocket;
        /// <summary>
        /// Starts at 0, so the first Bind in Start already lets the system pick a free port;
        /// afterwards it holds the bound port.
        /// </summary>
        private int proxyPort;
		private Thread proxyThread;
        private string remoteServerUrl;
        private const int defaultProxyPort = 4446;

		public MMSHServer() : base(MMSHType.MMSH_SERVER)
		{
            // The proxy socket is created here so that Stop can test IsBound even when Start never
            // ran.
            proxySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }
        
        /// <summary>
        /// Returns the port that is used to listen to clients.
        /// </summary>
        public int ListenPort
        {
            get
            {
                // In proxy mode this is the loopback port, which stays 0 until Start has bound the
                // proxy socket.
                if (proxyStreamingMode)
                    return proxyPort;          
                else
                    return http.ListenPort;
            }
        }
        
        /// <summary>
        /// Sets the media source that will be served to the clients.
        /// </summary>
        /// <param name="chunk">The ASF header chunk.</param>
        public void SetMediaSource(ChunkInfo chunk)
        {
            // Only later requests see the new header; sockets already in clients are not sent it
            // again.
            headerChunk = chunk;
        }

        public void SetMediaSource(ASFHeader asfHeader)
        {
            // Read the ASF header data into a memory stream.
            MemoryStream headerDataStream = new MemoryStream();
            // The header is serialized by CreateHeaderChunk and parsed back with
            // ChunkInfo.ParseChunk, so both overloads store a ChunkInfo.
            asfHeader.CreateHeaderChunk(headerDataStream);
            headerChunk = ChunkInfo.ParseChunk(headerDataStream);
        }

        /// <summary>
        /// Turns ON/OFF the proxy streaming mode.
        /// </summary>
        public bool ProxyStreamingMode
        {
            get
            {
                return proxyStreamingMode;
            }
            set
            {
                proxyStreamingMode = value;
            }
        }

        /// <summary>
        /// URL of the streaming server when using proxy streaming mode.
        /// </summary>
        public string RemoteServerUrl
        {
            get
            {
                return remoteServerUrl;
            }
            set
            {
                remoteServerUrl = value;
            }
        }
        
        /// <summary>
        /// Starts the MMSH server.
        /// </summary>
        /// <param name="url">The url where the server should serv from.</param>
        /// <returns>True on success.</returns>
        public bool Start(string url)
        {                                           
            // Add events
            http.onRequest += new HttpServer.HttpServerOnRequest(ProcessRequest);
            // The handlers are attached before http.Start, so they are in place for the first
            // event it raises.
            http.onDisconnect += new HttpServer.HttpServerOnDisconnect(ProcessDisconnectedTransport);

			// Attempt to start the server
            isStarted = http.Start(url);
            // isStarted reflects only the HTTP listener; the proxy socket is set up either way. A
            // SocketException from the first Bind, such as the port being taken, falls back to any
            // free loopback port. Any other exception is logged and leaves the socket unbound, so
            // no proxy thread starts.
            try
            {
                // This should fail if another local process is already
                // listening on the required port.
                proxySocket.Bind(new IPEndPoint(IPAddress.Loopback, proxyPort));
            }
            catch (SocketException e)
            {
                log.Debug(e);
                // Try to bind the proxy socket to any available local port.
                proxySocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            }
            catch(Exception ex)
            {
                log.Error(ex);                
            }
            // Proceed only if the proxy socket successfully bound to some port             
            if (proxySocket.IsBound)
            {                
                // Save the port we are listening on.
                IPEndPoint endPoint = proxySocket.LocalEndPoint as IPEndPoint;
                // Recorded so that ListenPort can report it in proxy mode; the listener that
                // follows keeps up to 5 pending connections.
                proxyPort = endPoint.Port;

                // Listen for connections to the proxy server.
                proxySocket.Listen(5);
                // The accept thread runs even while proxy mode is off; ProxyThread then closes
                // whatever it accepts.
                proxyThread = new Thread(new ThreadStart(this.ProxyThread));
                proxyThread.Start();              
            }
            // The result says nothing about the proxy socket, which may be listening even when
            // this is false.
            return isStarted;
        }
       
        /// <summary>
        /// Stops the MMSH server.
        /// </summary>
        public void Stop()
        {
			// If the HTTP listener never started, only the proxy socket is released.
			if(!isStarted)
			{
				if (proxySocket.IsBound)
					proxySocket.Close();
				return;
			}

            // Clearing the flag first makes new ProcessRequest and ServeClients calls return at
            // once during the one-second pause before http.Stop.
            isStarted = false;            
            Thread.Sleep(1000);

			http.Stop();
            // Closing the socket makes the Accept blocked in ProxyThread throw, which ends that
            // thread's loop.
            proxySocket.Close();
        }

        // Processes the http headers sent by the client.
        private void ProcessRequest(object sender, HttpHeader headers)
        {
			// After Stop, requests are dropped without any reply.
			if(!isStarted)
				return;

            MMSRequestContext context;
            context.sender = sender;
            context.headers = headers;
            // Queuing returns at once, so the HttpServer event is not held up. The context struct
            // is boxed, so each work item carries its own sender and headers.
            ThreadPool.QueueUserWorkItem(new WaitCallback(RequestWorker), context);
        }

        /// <summary>
        /// Returns the number of active media clients.
        /// </summary>
        public int NumberOfClients
        {
            get
            {
                // Counted under the lock because pool threads and callbacks change the list.
                lock (clients)
                    return clients.Count;
            }
        }

        // Process clients requests.
        private void RequestWorker(object obj)
        {                   
            try
            {
                // The sender raised by HttpServer is cast to Socket below; any other type throws
                // InvalidCastException, which the last catch logs at Error.
                MMSRequestContext context = (MMSRequestContext) obj;                	

                // Obtain the current sender
                Socket sender = (Socket) context.sender;
                RequestType retYpe = RequestType.firstReq;

                if(headerChunk == null)
                {
                    sender.Send(Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad_request\r\n" +
                        "Server: Rex/11.0.5721.5145\r\n" +
						"Connection: Close\r\n\r\n"),
                        SocketFlags.None);

                    http.RemoveClient(sender);
                    return;
                }

                // Process MMSH request.
                if (string.Compare("HTTP", 0, context.headers.Protocol, 0, 4, true) == 0)
                {
                    // Reached only when the protocol's first four characters match HTTP ignoring
                    // case, so "HTTP/1.0" and "http/1.1" both qualify.
                    string pragma = context.headers.GetHeaderValue("Pragma");
                    if (pragma == null || 0 != string.Compare("GET", 0, context.headers.Method, 0, 4, true))
                    {
                        sender.Send(Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad_request\r\n" +
                            "Server: Rex/11.0.5721.5145\r\n" +
                            "Connection: Close\r\n\r\n"),
                            SocketFlags.None);
                        http.RemoveClient(sender);
                        return;
                    }
                    string[] parts = pragma.Split(new char[] { ',' });
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Each comma-separated part is compared on its first 11 characters,
                        // ignoring case, so a part "xPlayStrm=1" or "XPLAYSTRM=1" marks a
                        // streaming request.
                        if (0 == string.Compare(parts[i], 0, "xPlayStrm=1", 0, "xPlayStrm=1".Length, true))
                        {
                            retYpe = RequestType.secondReq;
                            break;
                        }
                    }
                }
                // Process RTSP request.
                else
                    if (string.Compare("RTSP", 0, context.headers.Protocol, 0, 4, true) == 0)
                    {
                        StringBuilder response = new StringBuilder();
                        // The reply echoes the request's protocol token in the status line, such
                        // as "RTSP/1.0 404 Not Found", and the connection is then dropped.
                        response.AppendFormat(rtspNotFound,
                            context.headers.Protocol,
                            xmlResponse.Length);
                        response.Append(xmlResponse);                        
                        sender.Send(System.Text.Encoding.UTF8.GetBytes(response.ToString()),
                            SocketFlags.None);
                        http.RemoveClient(sender);
                        return;
                    }
                    else
                    {
                        sender.Send(Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad_request\r\n" +
                            "Server: Rex/11.0.5721.5145\r\n" +
                            "Connection: Close\r\n\r\n"),
                            SocketFlags.None);

                        http.RemoveClient(sender);
                        return;
                    }

                // Process the request.
                if(retYpe == RequestType.firstReq)
                {   
                    // Content-Length is the header chunk's data length plus 12, so 5000 bytes of
                    // data gives 5012, and Connection is Close.
                    string response2 = string.Format(successResponse2,
                        headerChunk.data.Length + 12, "Close");

                    // Send the header to the user.
                    sender.Send(Encoding.UTF8.GetBytes(response2), SocketFlags.None);
                    // The first request gets only the header and is then dropped; data is streamed
                    // only to a later request carrying xPlayStrm=1.
                    sender.Send(headerChunk.ToArray(), SocketFlags.None);

                    // Close connection
                    http.RemoveClient(sender);
                }
                else if(retYpe == RequestType.secondReq)
                {
                    // Send the header to the user.
                    sender.Send(Encoding.UTF8.GetBytes(successResponse), SocketFlags.None);     
                    // The header is sent before the socket joins clients, so it precedes any
                    // ServeClients data on this socket. The Contains check keeps a single entry
                    // per socket.
                    sender.Send(headerChunk.ToArray(), SocketFlags.None);

                    // Transfer the client to the list of active clients
                    lock (clients)
                    {
                        if(!clients.Contains(sender))
                        {
                            clients.Add(sender);                            
                        }
                    }
                }

                return;
            }
            catch (SocketException e)
            {
                // Socket errors and disposed sockets are logged at Debug and all others at Error;
                // nothing is rethrown from the pool thread.
                log.Debug("RequestWorker SocketException: ",  e);
            }
            catch (ObjectDisposedException e)
            {
                log.Debug("RequestWorker ObjectDisposedException: ", e);
            }
            catch (Exception e)
            {
                log.Error("RequestWorker Exception: ",  e); 
            }
        }

        /// <summary>
        /// Sends length bytes of buffer, starting at offset, to every client without waiting. Every
        /// pending BeginSend reads the same array, so its bytes must stay unchanged until those
        /// sends finish.
        /// </summary>
        public void ServeClients(byte[] buffer, int offset, int length)
        {
			if(!isStarted)
				return;
            lock (clients)
            {
                // The loop runs from the end, so removing the failed entry at i shifts only
                // entries already visited.
                for (int i = clients.Count-1; i >= 0; i--)
                {
                    bool errorOccured = false;

                    try
                    {
                        ((Socket)clients[i]).BeginSend(buffer, offset, length, SocketFlags.None, new AsyncCallback(SendCallback), clients[i]);
                    }     
                    catch(Exception e)
                    {
                        // Only socket errors and disposed sockets drop the client; any other
                        // exception is logged at Error, and the client stays in the list.
                        if (e is SocketException || e is ObjectDisposedException)
                        {
                            errorOccured = true;
                            log.Debug("MMS Server exception while serving the clients.", e);                            
                        }
                        else
                        {
                            log.Error("MMS Server exception while serving the clients.", e);
                        }
                    }

                    if(errorOccured)
                    {                      
                        // Disconnect client.
                        object failedClient = clients[i];
                        // Called while holding the lock; a disconnect event raised from here
                        // re-enters the lock on the same thread.
                        http.RemoveClient(failedClient);
                        // RemoveClient may already have raised the disconnect event and shrunk the
                        // list, so the client is looked up again before removing.
                        if (clients.Contains(failedClient))
                        {
                            clients.Remove(failedClient);                            
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Serves data to the media clients.
        /// </summary>
        /// <param name="chunk">The chunk used as data source.</param>
        public void ServeClients(ChunkInfo chunk)
        {
			if(!isStarted)
				return;
            // The chunk is serialized once per call into a new array, which is shared by every
            // send this call starts.
            MemoryStream memStream = new MemoryStream();
            chunk.ToStream(memStream);

            byte[] chunkData = memStream.ToArray();            
                
            lock(clients)
            {
                // Uses the same backward loop and failure handling as the byte-array overload.
                for(int i=clients.Count-1; i>=0; i--)
                {
                    bool errorOccured = false;
                                      
                    try
                    {
                        ((Socket)clients[i]).BeginSend(chunkData, 0, chunkData.Length, SocketFlags.None, new AsyncCallback(SendCallback), clients[i]);
                    }
                    catch(Exception e)
                    {   
                        if (e is SocketException || e is ObjectDisposedException)
                        {
                            errorOccured = true;
                            log.Debug("MMS Server exception while serving the clients.", e);
                        }
                        else
                        {
                            log.Error("MMS Server exception while serving the clients.", e);
                        }
                    }

                    if(errorOccured)
                    {                  
                        // Disconnect client.
                        object failedClient = clients[i];
                        http.RemoveClient(failedClient);                        
                        if (clients.Contains(failedClient))
                        {
                            clients.Remove(failedClient);                            
                        }
                    }
                }
            }           
        }

        /// <summary>
        /// Asks HttpServer to drop each client. The list itself is not cleared here; it shrinks
        /// only as ProcessDisconnectedTransport removes entries, which the backward loop tolerates.
        /// </summary>
        public void DisconnectClients()
        {
            lock (clients)
            {
                for (int i = clients.Count - 1; i >= 0; i--)
                {
                    http.RemoveClient(clients[i]);
                }
            }
        }

        /// <summary>
        /// Called from HttpServer's disconnect event and from SendCallback. A socket not in the
        /// list is ignored, so repeated calls for one socket do nothing more.
        /// </summary>
        private void ProcessDisconnectedTransport(object sender)
        {
            lock (clients)
            {
                if (clients.Contains(sender))
                    clients.Remove(sender);
            }
        }
        
        // Sent async data callback
        private void SendCallback(IAsyncResult result)
        {
            try
            {
                Socket socket = (Socket)result.AsyncState;
                // EndSend rethrows a failed send; the catch then only removes the socket from
                // clients.
                socket.EndSend(result);
            }
            catch
            {
                if(result.AsyncState != null)
                {
                    this.ProcessDisconnectedTransport(result.AsyncState);
                }
            }               
        }

        // Accepts client connections for the proxy streaming
        private void ProxyThread()
        {            
            // Number of failed interations
            int failCount = 0;

            // Any exception from Accept ends the loop and the thread, including the one raised
            // once Stop closes proxySocket.
            while(true)
            {
                try
                {
                    Socket socket = proxySocket.Accept();

                    // With proxy mode off, connections are accepted and closed immediately.
                    if(!proxyStreamingMode)
                    {
                        socket.Close();
                    }
                    else
                    {
                        // Each proxied connection gets its own thread running ProxyClientThread.
                        Thread thread = new Thread(new ParameterizedThreadStart(ProxyClientThread));
                        thread.Start(socket);
                    }

                    if(failCount > 0)
                    {
                        Thread.Sleep(100);
                        failCount = 0;
                    }
                }
                catch(SocketException)
                {
                    failCount++;
                    break;
                }
                catch(Exception e)
                {
                    failCount++;
                    log.Debug(e);
                    break;
                }
            }
        }

        // The proxy content streaming thread.
        private void ProxyClientThread(object state)
        {
            // Our client socket
            Socket clientSocket = (Socket) state;
            // The proxy socket
            Socket serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Relays bytes both ways between one accepted client and a new connection to
            // remoteServerUrl. The relay runs until either side closes, an exception occurs or
            // proxy mode is turned off.
            try
            {
                // Connect to the remote streaming server.
                Uri remoteSortUri = new Uri(remoteServerUrl);
                // Host and port come from remoteServerUrl; with no explicit port, Uri supplies the
                // scheme's default, such as 80 for http. A null or malformed URL throws here, and
                // the client is closed.
                serverSocket.Connect(remoteSortUri.DnsSafeHost, remoteSortUri.Port);
                
                // Array of sockets for the select statement.
                ArrayList selectSockets = new ArrayList();
                // A 16 KB buffer reused for every receive in both directions.
                byte[] selectBuffer = new byte[1024*16];

                // Keep processing the traffic between
                // the sockets until one of them gets closed.
                while(proxyStreamingMode)
                {
                    // proxyStreamingMode is checked before each pass, so turning it off ends the
                    // relay on a later pass.
                    bool errorOccured = false;

                    if (!serverSocket.Connected)
                    {
                        errorOccured = true;
                        break;
                    }

                    // The list is refilled on each pass because Socket.Select removes the sockets
                    // that are not readable.
                    selectSockets.Add(clientSocket);
                    selectSockets.Add(serverSocket);

                    // Check if we can read from either one of the sockets.
                    Socket.Select(selectSockets, null, null, 100000);
                    // Select waited up to 100000 microseconds, that is 0.1 s, and left only
                    // readable sockets. Each one is read here, and its bytes are sent to the other
                    // side.
                    foreach(Socket socket in selectSockets)
                    {
                        Socket recepient = null;
                        if(Object.ReferenceEquals(socket, clientSocket))
                            recepient = serverSocket;
                        else if(Object.ReferenceEquals(socket, serverSocket))
                            recepient = clientSocket;

                        // A readable socket has data or has been closed, so this Receive does not
                        // wait; a result of 0 bytes means the peer closed, which ends the relay.
                        int recvCount = socket.Receive(selectBuffer, 0, selectBuffer.Length, SocketFlags.None);
                        if(recvCount > 0)
                        {
                            recvCount = recepient.Send(selectBuffer, 0, recvCount, SocketFlags.None);
                            if(recvCount < 0)
                            {    
                                errorOccured = true;                        
                                break;
                            }
                        }
                        else
                        {
                            errorOccured = true;
                            break;
                        }
                    }

                    if(errorOccured)
                        break;

                    // Clear the select array.
                    selectSockets.Clear();
                }
            }
            catch(Exception e)
            {
                log.Debug(e);
            }
           
            // Cleanup
            clientSocket.Close();
            // Both sockets are closed however the relay ended.
            serverSocket.Close();
        }

        /// <summary>
        /// Carries one request's socket and parsed headers to RequestWorker.
        /// </summary>
        private struct MMSRequestContext
        {
            public object sender;
            public HttpHeader headers;
        }

        /// <summary>
        /// firstReq gets the header and is then dropped; secondReq gets the header and then stream
        /// data.
        /// </summary>
        public enum RequestType
        {
            firstReq = 1,
            secondReq = 2
        }
	}
}
