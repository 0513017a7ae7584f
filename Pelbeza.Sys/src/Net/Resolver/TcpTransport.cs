using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// Summary description for TcpTransport.
	/// </summary>
	public class TcpTransport : IDNSTransport, IDisposable
	{
		protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Per-connection state. url is the remoteMap key, and buffer holds received bytes up to
		/// offset that have not yet been delivered. For an outgoing connection, buffer first holds
		/// the message to send until ConnectCallback replaces it.
		/// </summary>
		protected class SocketData
		{
			public string	url;
			public Socket	sock;
			public byte[]	buffer;
			public int		offset;
			/// <summary>
			/// Selects length-prefixed framing for both sending and receiving. Accepted sockets
			/// never set it, so their input is delivered unframed.
			/// </summary>
			public bool		encodeMessage;
		}

		protected Socket tcpSock								= null;
		protected IList<IDNSTransportHandler> handlers			= new List<IDNSTransportHandler>();
		/// <summary>
		/// Keys are built from the resolved IP and port, so a host name and its address give the
		/// same key. Every access locks the dictionary.
		/// </summary>
		protected IDictionary<string, SocketData> remoteMap		= new Dictionary<string, SocketData>();

		protected int	 localPort								= 0;
		protected bool   isDisposing							= false;
		
		public TcpTransport( int port )
		{
			// With -1 no listening socket is made: tcpSock stays null and localPort stays 0, so
			// the transport can only make outgoing connections.
			if( port == -1 )
			{
				return;
			}
			tcpSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				tcpSock.Bind( new IPEndPoint(IPAddress.Any, port ) );
			}
			catch(SocketException e)
			{
				// When the requested port can't be bound, the socket binds to port 0 and the OS
				// picks a free port.
				log.Debug( e );	
				log.Debug("Re-Listening on port 0 ");
				tcpSock.Bind( new IPEndPoint(IPAddress.Any, 0 ) );	
			}
			catch(Exception e)
			{
				log.Error( e );
			}
			// Read from the bound endpoint so that it reports the OS-chosen port after the
			// fallback.
			localPort = ((IPEndPoint)tcpSock.LocalEndPoint).Port;
			tcpSock.Listen(255);
			log.Debug("TCP Transport created on port " + localPort);

			tcpSock.BeginAccept( new AsyncCallback(AcceptCallback), null);
		}

		public virtual void SendMessage( string destination, object message )
		{
			SendMessage( destination, message, true );	
		}

		public void SendMessage( string destination, object message, bool encodeMessage )
		{
			Uri to				= new Uri( destination );
			IPAddress remoteIP	= null;
			
			if( UriHostNameType.Dns == to.HostNameType )
			{
				bool isFromCache = true;
				// Only the first cached address is used. A null or empty result reports OnError to
				// each handler, and the message is dropped.
				IPAddress[] remoteIPs = DnsCache.Instance.GetHostByName( to.DnsSafeHost, out isFromCache); 
				if(null != remoteIPs && 0 < remoteIPs.Length)
				{
					remoteIP = remoteIPs[0];
				}
				else
				{
					foreach( IDNSTransportHandler handler in handlers )
					{
						handler.OnError("Could not resolve remote server " + to.DnsSafeHost);
					}
					return;					
				}
			}
			else
			{
				remoteIP = IPAddress.Parse( to.Host );
			}

			// Normalized to the same form that AcceptCallback and ConnectCallback use as map keys.
			destination = "tcp://" + remoteIP.ToString() + ":" + to.Port.ToString();

			SocketData data = null;

			try
			{
				// The indexer throws when the key is absent, and the empty catch leaves data null,
				// which sends control to the connect path.
				lock(remoteMap)
					data = remoteMap[destination];
			}
			catch
			{
			}

			if( data != null )
			{
				byte[] sendBytes = (byte[])message;
				if( encodeMessage )
				{
					// this should NOT be here. How do we know if we are sending to a tcp server (that
					// expects a length), or a tcp client (like httprequester that does not expect the
					// length as part of the message) ???
				
					ushort usEndian = (ushort)IPAddress.HostToNetworkOrder((short)sendBytes.Length);
					// Locking the socket keeps the prefix and the start of the body together when
					// two threads send on the same connection. The prefix is the length in network
					// order: 300 bytes gives the two bytes 0x01 0x2C. Only the low 16 bits of the
					// length are sent.
					lock(data.sock)
					{
						data.sock.Send( BitConverter.GetBytes( usEndian ) );
						// BeginSend is given no callback, so a failure while sending the body is
						// not observed here.
						data.sock.BeginSend( sendBytes, 0, sendBytes.Length, SocketFlags.None, null, null);
					}
				}
				else
				{
					data.sock.BeginSend( sendBytes, 0, sendBytes.Length, SocketFlags.None, null, null);
				}
			}
			else
			{
				// No mapped connection exists. The message is parked in buffer and sent once
				// ConnectCallback runs.
				data			= new SocketData();
				data.url		= destination;
				data.sock		= new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
				data.buffer		= (byte[])message;
				data.encodeMessage = encodeMessage;
				
				data.sock.BeginConnect( new IPEndPoint( remoteIP, to.Port ), new AsyncCallback(ConnectCallback), data );
			}
		}

		public void AddHandler( IDNSTransportHandler handler )
		{
			handlers.Add( handler );	
		}

		public bool IsReliable
		{
			get
			{
				return true;
			}
		}

		public int LocalPort
		{
			get
			{
				return localPort;	
			}
		}

		/// <summary>
		/// The next BeginAccept is started before this client is set up, and the finally block
		/// starts it instead if setup failed first, unless the transport is disposing.
		/// </summary>
		protected virtual void AcceptCallback( IAsyncResult result )
		{
			SocketData data		= new SocketData();
			bool asyncListening	= false;
			bool addedRemote	= false;
			try
			{
				try
				{
					data.sock				= tcpSock.EndAccept( result );
					tcpSock.BeginAccept( new AsyncCallback(AcceptCallback), null);
					asyncListening			= true;

					EndPoint ep				= (EndPoint)data.sock.RemoteEndPoint;
					data.url				= "tcp://" + 
						((IPEndPoint)ep).Address.ToString() + ":" +
						((IPEndPoint)ep).Port.ToString();
					// A 64 KB receive buffer that HandleReceive delivers whole, because accepted
					// sockets keep encodeMessage false.
					data.buffer				= new byte[65536];
					data.offset				= 0;
					lock(remoteMap)
						remoteMap.Add( data.url, data );
					addedRemote				= true;
					data.sock.BeginReceive( data.buffer, 0, 65536, SocketFlags.None, new AsyncCallback(ReceiveCallback), data);
				}
				catch( SocketException e )
				{
					log.Debug( e );	
					if( addedRemote )
					{
						lock(remoteMap)
							remoteMap.Remove( data.url );
					
						foreach( IDNSTransportHandler handler in handlers )
						{
							handler.OnRemoteDisconnected( data.url );
						}

						if(!isDisposing)
						{
							data.sock.Close();
						}
					}
				}
				catch( Exception e )
				{
					if (isDisposing == false) log.Error( e );	
				}
			}
			finally
			{
				if (!asyncListening && !isDisposing)
					tcpSock.BeginAccept( new AsyncCallback(AcceptCallback), null);
			}
		}

		protected virtual void ConnectCallback( IAsyncResult result )
		{
			bool	addedRemote		= false;
			SocketData data			= null;
			
			try
			{
				data				= (SocketData)result.AsyncState;
				// Throws SocketException when the connection fails, which leads to the
				// close-and-OnError path below.
				data.sock.EndConnect( result );

				lock(remoteMap)
				{
					try
					{
						// If the key already exists, the older entry stays in the map. This socket
						// still sends and receives but isn't reachable through remoteMap.
						remoteMap.Add( data.url, data );
					}
					catch(System.ArgumentException sae)
					{
						log.Debug(sae);
					}
				}
				addedRemote		= true;

				if( data.encodeMessage )
				{
					// this should NOT be here. How do we know if we are sending to a tcp server (that
					// expects a length), or a tcp client (like httprequester that does not expect the
					// length as part of the message) ???
				
					ushort usEndian = (ushort)IPAddress.HostToNetworkOrder((short)data.buffer.Length);
					lock(data.sock)
					{
						data.sock.Send( BitConverter.GetBytes( usEndian ) );
						data.sock.BeginSend( data.buffer, 0, data.buffer.Length, SocketFlags.None, null, null);
					}
				}
				else
				{
					data.sock.BeginSend( data.buffer, 0, data.buffer.Length, SocketFlags.None, null, null);
				}

				
				// room for the largest framed message: 2 length bytes plus up to 65535 bytes
				byte[] buffer = new byte[65536 + 2];
				// The send buffer is replaced after BeginSend has already taken the old array.
				data.buffer   = buffer;
				data.sock.BeginReceive( buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), data);
				return;
			}
			catch( SocketException e )
			{
				log.Debug( e );	
				if( addedRemote )
				{
					lock(remoteMap)
						remoteMap.Remove( data.url );
					
					foreach( IDNSTransportHandler handler in handlers )
					{
						handler.OnRemoteDisconnected( data.url );
					}
				}
				
				if(!isDisposing)
				{
					// The socket is closed even when it was never added to the map.
					data.sock.Close();
				}
				// this should be done at some other level.  The service level
				// knows the destination server list and receiving some exception
				// calls some failure report method(s).
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnError("Could not connect to remote server");
				}
			}
			catch( Exception e )
			{
				if (isDisposing) return;
				log.Error( e );	
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnError(e.ToString());
				}
			}
			return;
		}

		/// <summary>
		/// Delivers complete frames from socketData.buffer. Example: with offset 7 and bytes 00 03
		/// a b c 00 05, the length 3 fits in the 5 bytes after the header, so "abc" is delivered.
		/// The last 2 bytes move to the front and offset becomes 2, which stops the loop until more
		/// data arrives.
		/// </summary>
		protected void HandleReceive(SocketData socketData)
		{
			ushort usReceiveLength = 0;
			byte[] arReceiveBytes = null;
			if (socketData.encodeMessage)
			{
				// A header is read only when at least one byte follows it.
				if (socketData.offset > 2)
				{
					// BitConverter reads in host order, and swapping with HostToNetworkOrder turns
					// the big-endian wire value into the host value.
					usReceiveLength	= (ushort)IPAddress.HostToNetworkOrder(BitConverter.ToInt16( socketData.buffer, 0 ));
				
					while( usReceiveLength <= (socketData.offset - 2) )
					{
						arReceiveBytes	= new byte[(int)usReceiveLength];
						System.Buffer.BlockCopy(socketData.buffer, (2), arReceiveBytes, 0, usReceiveLength); 

						foreach( IDNSTransportHandler handler in handlers )
						{
							handler.OnReceived(socketData.url, arReceiveBytes);
						}
						int iTmpOffset = socketData.offset - usReceiveLength - 2;
						// Array.Copy handles this overlapping move within the same array.
						Array.Copy(socketData.buffer, (usReceiveLength + 2), socketData.buffer, 0, iTmpOffset);
						socketData.offset = iTmpOffset;
						if (iTmpOffset > 2)
						{
							usReceiveLength	= (ushort)IPAddress.HostToNetworkOrder(BitConverter.ToInt16( socketData.buffer, 0 ));
						}
						else
						{
							break;
						}
					}
				}
			}
			else
			{
				// just a plain message
				arReceiveBytes	= new byte[socketData.offset];
				// Everything received so far goes out as one message, so message boundaries follow
				// the sizes of the reads.
				System.Buffer.BlockCopy( socketData.buffer, 0, arReceiveBytes, 0, socketData.offset );
				socketData.offset = 0;
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnReceived(socketData.url, arReceiveBytes);
				}
			}

		}
		
		protected virtual void ReceiveCallback( IAsyncResult result )
		{
			SocketData data = (SocketData)result.AsyncState;
			try
			{

				int bytesReceived = data.sock.EndReceive( result );
				if( bytesReceived > 0 )
				{
					// New bytes are counted after the ones kept from a partial frame. The next
					// receive fills only the space left in the buffer.
					data.offset += bytesReceived;
					
					HandleReceive(data);

					data.sock.BeginReceive(data.buffer, 
										   data.offset,
										   data.buffer.Length - data.offset,
										   SocketFlags.None, 
										   new AsyncCallback(ReceiveCallback), 
										   data);
				}
				else
				{
					// Zero bytes means the remote side closed the connection in order.
					lock(remoteMap)
						remoteMap.Remove( data.url );

					foreach( IDNSTransportHandler handler in handlers )
					{
						handler.OnRemoteDisconnected( data.url );
					}

					if(!isDisposing)
					{
						data.sock.Close();
					}
				}
			}
			catch( SocketException )
			{
				lock(remoteMap)
					remoteMap.Remove( data.url );

				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnRemoteDisconnected( data.url );
				}

				if(!isDisposing)
				{
					data.sock.Close();
				}
			}
			catch( Exception e )
			{
				if (isDisposing) return;
				log.Debug( e );	
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnError("Exception in ReceiveCallback : " + e.Message);
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Values are copied under the lock and closed outside it, because closing makes
		/// ReceiveCallback remove entries from remoteMap on other threads.
		/// </summary>
		public void Dispose()
		{
			isDisposing		= true;
			List<SocketData> openSockets;
			lock(remoteMap)
				openSockets = new List<SocketData>(remoteMap.Values);
			foreach(SocketData s in openSockets)
			{
				s.sock.Close();
			}
			if (tcpSock != null)
			{
				if (tcpSock.Connected)
					tcpSock.Shutdown( SocketShutdown.Both );
				tcpSock.Close();
			}
			tcpSock = null;
			lock(remoteMap)
				remoteMap.Clear();
			// Clearing the handlers means callbacks that finish later notify no one.
			handlers.Clear();
		}

		#endregion
	}
}
