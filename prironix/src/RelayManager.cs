/*
 * Runs a UDP relay that listens on an IPv4 and an IPv6 socket server and keeps one RelayServer
 * channel per requesting node, keyed by the node's from-address. Start launches a thread that sets
 * up the sockets, queues the first maintenance message and then runs EventLoop. EventLoop takes
 * delayed messages off a local queue and dispatches them under a lock on this object. Incoming
 * packets reach HandlePacketReceived, which checks the header version, then answers heartbeats,
 * relay requests and pings, forwards payloads for registered channels, and raises PacketRecieved.
 * Channels remove themselves through ChannelHasClosed, which also raises NodeTimedOut and
 * MessageSent.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Net.Sockets;

using System.Threading;
using System.Diagnostics;

using prironix.Messages;

using AnnealingStream;

using Pelbeza.Sys.Net;

using System.Reflection;

using log4net;

namespace prironix
{
	public class RelayManager
	{
        protected static readonly ILog log 
	    = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only packets whose header carries this version are handled; any other version is logged
        /// and dropped.
        /// </summary>
        private const int VERSION_NUMBER = 4;
        /// <summary>
        /// Byte length of the common header; every packet body is read starting at this offset.
        /// </summary>
        private const int COMMON_HEADER_SIZE = 36;
        private const int PACKET_TYPE_RELAY_REQUEST = 6;
        private const int PACKET_TYPE_RELAY_REQUEST_REPLY = 7;
        private const int PACKET_TYPE_HEARTBEAT = 8;
        private const int PACKET_TYPE_FORWARD = 50;
        private const int PACKET_TYPE_PING = 51;
        private const int PACKET_TYPE_PONG = 52;

        /// <summary>
        /// Set by EventLoop when the queue returns null and the loop exits.
        /// </summary>
        private AutoResetEvent shutdownEvent = new AutoResetEvent(false);

        private LocalMessageQueue msgQueue;
        
        /// <summary>
        /// Ports that were actually passed to InitRelay; relay replies and the V4EP/V6EP properties
        /// use these values.
        /// </summary>
        private int myCurrentV6Port = 0;
        private int myCurrentV4Port = 0;
        
        /// <summary>
        /// V4Port and V6Port are read only when the relay thread calls InitRelay, so setting them
        /// after that has no effect on the running relay.
        /// </summary>
        private int v4Port = 22472;
		private int v6Port = 22472;

		public int V4Port
		{
			get { return v4Port; }
			set { v4Port = value; }
		}

		public int V6Port
		{
			get { return v6Port; }
			set { v6Port = value; }
		}

		/// <summary>
		/// Starts the relay thread once; while m_RelayThread is set, further calls do nothing. A
		/// failed thread start is logged and reported through MessageSent.
		/// </summary>
		public void Start()
		{
			if( m_RelayThread == null )
			{
				ThreadStart LocalRelay = new ThreadStart( StartRelay );

				m_RelayThread = new Thread( LocalRelay );

				try
				{
					m_RelayThread.Start();
				}
				catch( Exception ex )
				{
					log.Error( ex );
					WriteMessage( "Relay failed to start: "+ex.Message );
				}
			}
		}

		/// <summary>
		/// Aborts the relay thread and stops both socket servers; m_RelayThread keeps its value, so
		/// a later Start does not create a new thread.
		/// </summary>
		public void Stop()
		{
            if (m_RelayThread != null)
            {
                m_RelayThread.Abort();
            }
            if (myIPv4SocketServer != null) myIPv4SocketServer.Stop();
            if (myIPv6SocketServer != null) myIPv6SocketServer.Stop();
		}

		private Thread m_RelayThread = null;
		
		#region Callback Delegates

		
		public event RelayManagerEventHandler PacketRecieved;
		public event RelayManagerMessageEventHandler MessageSent;
        public event RelayManagerMessageEventHandler RelayStarted;
        public event RelayManagerMessageEventHandler NodeTimedOut;
		
		#endregion

		#region EventArgs

		public class RelayManagerMessageEventArgs: EventArgs
		{
			string m_Message;
			DateTime m_Time;

			public string Message
			{
				get{ return m_Message; }
			}

			public DateTime Time
			{
				get{ return m_Time; }
			}

			public RelayManagerMessageEventArgs( string Message )
			{
				m_Message = Message;
                m_Time = NTPClockSingleton.Instance.Clock.UTC;
			}

		}

		public class RelayManagerEventArgs: EventArgs
		{
			int m_PacketType;
			DateTime m_Time;
			long m_PacketSize;
			string m_FromNode;
			string m_FromAddress;
			string m_ToNode;

			public DateTime Time
			{
				get{ return m_Time; }
			}

			/// <summary>
			/// RelayRequestReply and Pong are not listed here and fall through to "Other".
			/// </summary>
			public string PacketType
			{
				get
				{
					switch( m_PacketType )
					{
						case PACKET_TYPE_HEARTBEAT:
							return "Heartbeat";
						case PACKET_TYPE_RELAY_REQUEST:
							return "Request";
						case PACKET_TYPE_FORWARD:
							return "Forward";
						case PACKET_TYPE_PING:
							return "Ping";
						default:
							return "Other";
					}
				}
			}

			/// <summary>
			/// One-character form of PacketType for compact display, with "*" for every unlisted
			/// type.
			/// </summary>
			public string ShortPacketType
			{
				get
				{
					switch( m_PacketType )
					{
						case PACKET_TYPE_HEARTBEAT:
							return ".";
						case PACKET_TYPE_RELAY_REQUEST:
							return "R";
						case PACKET_TYPE_FORWARD:
							return "F";
						case PACKET_TYPE_PING:
							return "P";
						default:
							return "*";
					}
				}
			}

			public long PacketSize
			{
				get{ return m_PacketSize; }
			}

			public string FromNode
			{
				get{ return m_FromNode; }
			}

			public string FromAddress
			{
				get{ return m_FromAddress; }
			}

			public string ToNode
			{
				get{ return m_ToNode; }
			}
			public RelayManagerEventArgs(int PacketType, long PacketSize, string FromNode, string FromAddress, string ToNode)
			{
				m_PacketType = PacketType;
				m_PacketSize = PacketSize;
				m_FromNode = FromNode;
				m_ToNode = ToNode;
				m_FromAddress = FromAddress;
                m_Time = NTPClockSingleton.Instance.Clock.UTC;
			}
		}
		#endregion
		#region Delegate Definitions
		public delegate void RelayManagerEventHandler( object sender, RelayManagerEventArgs e );
		public delegate void RelayManagerMessageEventHandler( object sender, RelayManagerMessageEventArgs e );

		#endregion
		
		/// <summary>
		/// Maps a node's from-address string to its RelayServer channel; relay requests add entries
		/// and ChannelHasClosed removes them.
		/// </summary>
		private Hashtable mapNodesIRelayForToChannel;
		private SocketServer myIPv6SocketServer;
        private SocketServer myIPv4SocketServer;
		
		private bool running;
		

	    private IPHelper ipv4Helper;
		private IPv6Helper ipv6Helper;
		

		/// <summary>
		/// Constructor for the class.  
		/// </summary>
		/// <remarks>User of this class must register with the relevant events in order to recieve event notifications.</remarks>
		public RelayManager()
		{
			msgQueue = new LocalMessageQueue();
		    myIPv6SocketServer = null;
            myIPv4SocketServer = null;
			running = false;
			ipv4Helper = new IPHelper();
			ipv6Helper = new IPv6Helper();
			mapNodesIRelayForToChannel = new Hashtable();
		}

		/// <summary>
		/// Body of the relay thread: it sets up the sockets, then stays in EventLoop until the
		/// queue returns null.
		/// </summary>
		private void StartRelay()
		{
			WriteMessage( "Starting Relay..." );
			InitRelay( v4Port, v6Port );
			WriteMessage( "Relay started." );
			EventLoop();
		}
		
		/// <summary>
		/// Initializes the relay sockets. 
		/// </summary>
		/// <param name="v6Port">The IPv6 port number.  Zero if we should look for an external port from the O/S.</param>
		/// <param name="v4Port">The IPv4 port number.  Zero if we should look for an external port from the O/S.</param>
		protected void InitRelay(int v4Port, int v6Port)
		{
			// The running flag makes any later call return without creating new servers.
			if (running)
                return;

            myIPv4SocketServer = new SocketServer(AddressFamily.InterNetwork, v4Port);

			// Both servers share one handler; the handler picks the server for a reply from the
			// sender's address family.
			myIPv4SocketServer.onPacketReceived += HandlePacketReceived;
			
			myIPv6SocketServer = new SocketServer( AddressFamily.InterNetworkV6, v6Port);
			
			myIPv6SocketServer.onPacketReceived += HandlePacketReceived;
			
            myIPv4SocketServer.Start();
            myIPv6SocketServer.Start();

			//prewarms helper classes
			IPAddress x = ipv6Helper.LocalPublicIP;
			x = ipv4Helper.LocalIP;

			myCurrentV6Port = v6Port;
            myCurrentV4Port = v4Port;

			//starts automaintenance.
			msgQueue.Add( new CommsMaintenanceMessage( 5000 ) );
			// RelayStarted fires with an empty message before running is set.
			if (RelayStarted != null) this.RelayStarted(this, new RelayManagerMessageEventArgs(""));
			
			running = true;
		}

		public void EventLoop()
		{
		    // The loop ends only when the queue returns null.
		    bool done = false;
			while (!done)
			{
                MsgToDeliver msgDeliver = msgQueue.Remove();
				if (msgDeliver == null)
				{
					// The queue must have been killed
					Debug.WriteLine("MessageQueue was killed. Exiting.");
					shutdownEvent.Set();
					done = true;
				}
				else
				{
					// Each message is handled while holding the lock on this object, so it cannot
					// interleave with other code that locks the same RelayManager.
					lock (this)
					{
						if (msgDeliver is CommsMaintenanceMessage)
						{
							Maintain();
						}
						else if (msgDeliver is RelayHeartbeatMessage)
						{
							RelayHeartbeatMessage heartbeat = msgDeliver as RelayHeartbeatMessage;

							// Only heartbeats marked for the server side are acted on, and only
							// while a channel still exists for myNodeId; all others are dropped.
							if (heartbeat.isForServer)
							{
								if (mapNodesIRelayForToChannel[heartbeat.myNodeId] != null)
								{
									((RelayServer)mapNodesIRelayForToChannel[heartbeat.myNodeId]).HeartbeatChecker();
								}
							}
						}
						else
						{
							// Any other message is registered as a local event on its destination
							// node with zero delay.
							msgDeliver.destNode.EventManager.RegisterLocalEvent(msgDeliver.msg, 0);
						}
					}
				}
			}
		}
       



		/// <summary>
		/// Preforms routine maintenance tasks.  
		/// </summary>
		/// <remarks>Runs on a timer started by InitRelay.</remarks>
		private void Maintain()
		{			
			// Re-queues a maintenance message 5 s ahead each time it is handled, so one keeps
			// cycling through EventLoop after InitRelay queues the first.
			msgQueue.Add( new CommsMaintenanceMessage( 5000 ) );
		}

		#region Helper Methods

		private void WriteMessage(string Message)
		{
			if (MessageSent != null)
			{
				MessageSent(this, new RelayManagerMessageEventArgs(Message));
			}
		}

		#endregion
		#region Network functions

        /// <summary>
        /// Reads the common header, dispatches on packet type and raises PacketRecieved for every
        /// type the switch handles. Any exception is caught, logged and reported through
        /// MessageSent, so it does not propagate to the socket server.
        /// </summary>
        private void HandlePacketReceived(byte[] packet, EndPoint from, int packetLength )
        {
            log.Debug("Handle packet received");
			try
			{
                int version = PacketHelper.CommonHeaderGetVersionNumber(packet);
                log.Debug("Version: " + version);
                log.Debug("Cloud number: " + PacketHelper.CommonHeaderGetCloudNumber(packet));

                if (version == VERSION_NUMBER)
                {                    
                    // my name
                    string myAddress = PacketHelper.CommonHeaderGetTo(packet);
                    // the sender's name
                    string fromAddres = PacketHelper.CommonHeaderGetFrom(packet);
                    int packetType = PacketHelper.CommonHeaderGetType(packet);
                    switch (packetType)
                    {
                        #region PACKET_TYPE_HEARTBEAT

						case PACKET_TYPE_HEARTBEAT:

                            // Keep-alive replies go only to senders that already have a relay
                            // channel; the event is raised either way.
                            if (mapNodesIRelayForToChannel != null && mapNodesIRelayForToChannel[fromAddres] != null)
                            {
                                ((RelayServer)mapNodesIRelayForToChannel[fromAddres]).ReplyToKeepAlive();
                            }

                            if (PacketRecieved != null)
                            {
                                PacketRecieved(this, new RelayManagerEventArgs(packetType, packetLength, fromAddres, from.ToString(), myAddress));
                            }							
							break;
                        #endregion
                        #region PACKET_TYPE_RELAY_REQUEST

						case PACKET_TYPE_RELAY_REQUEST:
							// A channel is created only for a new from-address; a repeated request
							// reuses the existing channel but still gets a reply.
							if( !mapNodesIRelayForToChannel.ContainsKey( fromAddres.ToString() ) )
							{
								// The request body is five bytes right after the 36-byte header: a
								// little-endian uint heartbeat interval, then one byte for the
								// allowed misses.
								MemoryStream ms = new MemoryStream( packet, 36, 5 );
								BinaryReader br = new BinaryReader( ms );
								uint HeartBeatInterval = br.ReadUInt32();
								int HeartBeatMisses = br.ReadByte();
								RelayServer temp=null;
								// The channel sends through the socket server of the sender's
								// address family; for any other family temp stays null, and null
								// is stored under the key.
								if( from.AddressFamily == AddressFamily.InterNetwork )
								{
									temp = new RelayServer( myIPv4SocketServer, msgQueue, (IPEndPoint)from, fromAddres, HeartBeatInterval, HeartBeatMisses, new RelayFailedEventHandler( ChannelHasClosed ) );
								}
								else if( from.AddressFamily == AddressFamily.InterNetworkV6 )
								{
									temp = new RelayServer( myIPv6SocketServer, msgQueue, (IPEndPoint)from, fromAddres, HeartBeatInterval, HeartBeatMisses, new RelayFailedEventHandler( ChannelHasClosed ) );
								}
								
								mapNodesIRelayForToChannel.Add( fromAddres.ToString(), temp );
								WriteMessage( "Started relay channel for: "+fromAddres.ToString()+" with interval: "+HeartBeatInterval+" and misses: "+HeartBeatMisses );
							}
                            // Reply layout after the header: this relay's IPv6 endpoint, written
                            // only when a public IPv6 address is known; this relay's IPv4 endpoint
                            // at offset 20; and, for IPv4 senders, the sender's own endpoint at
                            // offset 28. Skipped bytes are zero-filled by MemoryStream when a
                            // later write lands past its end.
                            byte[] reply = PacketHelper.CreateCommonHeader(myAddress, fromAddres, PACKET_TYPE_RELAY_REQUEST_REPLY, false);

							MemoryStream ms1 = new MemoryStream();
							BinaryWriter bw = new BinaryWriter( ms1 );
							ms1.Seek( 0, SeekOrigin.Begin );
							ms1.Write( reply, 0, reply.Length );
							if( ipv6Helper.LocalPublicIP != null )
							{
								bw.Write( IPEndPointObfuscator.ObfuscateToBytes( new IPEndPoint( ipv6Helper.LocalPublicIP, myCurrentV6Port ) ) );
							}
							ms1.Seek( reply.Length+(16+2+2), SeekOrigin.Begin );
							bw.Write( IPEndPointObfuscator.ObfuscateToBytes( new IPEndPoint( ipv4Helper.LocalIP, myCurrentV4Port ) ) );
							ms1.Seek( reply.Length+28, SeekOrigin.Begin );
							if( from.AddressFamily == AddressFamily.InterNetwork )
							{
								bw.Write( IPEndPointObfuscator.ObfuscateToBytes( (IPEndPoint)from ) );
							}

							if( from.AddressFamily == AddressFamily.InterNetwork )
							{
								myIPv4SocketServer.Send( ms1.ToArray(), from );
							}
							else if( from.AddressFamily == AddressFamily.InterNetworkV6 )
							{
								myIPv6SocketServer.Send( ms1.ToArray(), from );
							}
							if (PacketRecieved != null)
							{
                                PacketRecieved(this, new RelayManagerEventArgs(packetType, packetLength, fromAddres, from.ToString(), myAddress));
							}							

							break;
                        #endregion


						case PACKET_TYPE_FORWARD:
							// Forward body: 4 IPv4 address bytes, a little-endian int32 port, then
							// the payload; e.g. a 100-byte packet carries 100-36-8 = 56 payload
							// bytes.
							MemoryStream msf = new MemoryStream( packet, COMMON_HEADER_SIZE, packetLength-COMMON_HEADER_SIZE, false );
							BinaryReader brf = new BinaryReader( msf );
							byte[] IP = brf.ReadBytes( 4 );
							string dest_IP = "";
							// Builds the dotted address from the four bytes in order, with dots
							// after the first three.
							for( int i = 0; i < 4; i++ ) 
							{
								dest_IP+= IP[i];
								if( i < 3 )
								{
									dest_IP+= ".";
								}
							}
							IPAddress dest_addr = IPAddress.Parse( dest_IP );
							int iPort = brf.ReadInt32();
							IPEndPoint dest_ep = new IPEndPoint( dest_addr, iPort );
							byte[] outBuf = brf.ReadBytes( packetLength-COMMON_HEADER_SIZE-8 );
							RelayServer forwarder = (RelayServer)mapNodesIRelayForToChannel[fromAddres];
							// The payload is sent only if the sender has a channel and this packet
							// came from the endpoint that channel was created for; it always goes
							// out over the IPv4 server.
							if( forwarder != null && forwarder.clientEP.Equals( from ) )
							{
								myIPv4SocketServer.Send( outBuf, dest_ep );
								log.Debug("TEMP: Sending forward packet to: "+dest_ep.ToString());
							}
                            if (PacketRecieved != null)
                            {
                                PacketRecieved(this, new RelayManagerEventArgs(packetType, packetLength, fromAddres, from.ToString(), myAddress));
                            }
							
							break;
						#region PACKET_TYPE_PING
                        case PACKET_TYPE_PING:
							// The pong is a bare header with null addresses, sent back through the
							// server of the sender's address family.
							byte[] pong = PacketHelper.CreateCommonHeader( null, null, PACKET_TYPE_PONG, false );
							if( from.AddressFamily == AddressFamily.InterNetwork )
							{
								myIPv4SocketServer.Send( pong, from );
							}
							else if( from.AddressFamily == AddressFamily.InterNetworkV6 )
							{
								myIPv6SocketServer.Send( pong, from );
							}

                            if (PacketRecieved != null)
                            {
                                PacketRecieved(this, new RelayManagerEventArgs(packetType, packetLength, fromAddres, from.ToString(), myAddress));
                            }							
						
							break;
                        #endregion
						default:
							// Any other type is passed, whole and with its length, to the Forward
							// method of the channel registered under the packet's To address.
							if( mapNodesIRelayForToChannel.ContainsKey( myAddress.ToString() ) ) 
							{
								((RelayServer)mapNodesIRelayForToChannel[myAddress.ToString()]).Forward( packet, packetLength );
							}

                            if (PacketRecieved != null)
                            {
                                PacketRecieved(this, new RelayManagerEventArgs(packetType, packetLength, fromAddres, from.ToString(), myAddress));
                            }
							break;
					}
				}
				else
				{
					log.Info("TEMP: Incorrect message version: " + version);
				}
			}
			catch(Exception ex)
			{
				WriteMessage( "An unhandled exception was thrown while the udpcomms was running (HandlePacketReceived): "+ex.Message.ToString() );				
				log.Error("An unhandled exception was thrown while the udpcomms was running (HandlePacketReceived).", ex);	
			}
		}

		/// <summary>
		/// Given to every RelayServer as its failure callback; removes the channel and reports the
		/// id through NodeTimedOut and a MessageSent text.
		/// </summary>
		private void ChannelHasClosed( string channelID )
		{
			if( mapNodesIRelayForToChannel.ContainsKey( channelID ) )
			{
				mapNodesIRelayForToChannel.Remove( channelID );
			}
			if (NodeTimedOut != null)
			{
				NodeTimedOut( this, new RelayManagerMessageEventArgs( channelID ) );
			}
			if (MessageSent != null)
			{
                MessageSent(this, new RelayManagerMessageEventArgs(String.Format("Channel Closed {0}", channelID)));
			}
		}
		#endregion

		/// <summary>
		/// Public IPv6 endpoint of this relay, or null when no public IPv6 address is known; it
		/// uses the port passed to InitRelay.
		/// </summary>
		public IPEndPoint V6EP
		{	
			get 
			{
				if( ipv6Helper.LocalPublicIP != null ) return new IPEndPoint( ipv6Helper.LocalPublicIP, myCurrentV6Port );
                else return null;
			}
		}

		/// <summary>
		/// IPv4 endpoint of this relay, or null when the helper has no local address; it uses the
		/// port passed to InitRelay.
		/// </summary>
		public IPEndPoint V4EP
		{
			get 
			{
                if (ipv4Helper.LocalIP != null) return new IPEndPoint(ipv4Helper.LocalIP, myCurrentV4Port);
                else return null;
			}
		}

	}


}
