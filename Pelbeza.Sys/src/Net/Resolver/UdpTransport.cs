using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// Summary description for UdpTransport.
	/// </summary>
	public class UdpTransport : IDNSTransport, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		const uint SIO_UDP_CONNRESET = 0x9800000C;

		Socket udpSock		= null;
		/// <summary>
		/// An untyped list. Entries are cast to IDNSTransportHandler when handlers are notified.
		/// </summary>
		ArrayList handlers	= new ArrayList();
		int localPort		= 0;

		/// <summary>
		/// Calls Winsock directly, so ws2_32.dll must be present at run time.
		/// </summary>
		[DllImport("ws2_32.dll", EntryPoint = "WSAIoctl")]
		private static extern int WSAIoctl(
			int s,
			uint ioControl,         
			[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)]
			byte[] inBuffer, int inLen,
			[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 4)]
			byte[] outBuffer, int outLen, out int returned,
			[In] System.IntPtr lpOverlapped, [In] System.IntPtr lpOverlappedCompletionRoutine);

		[DllImport("ws2_32.dll", EntryPoint = "WSAGetLastError")]
		private static extern int WSAGetLastError();

		public UdpTransport( int port )
		{		
			udpSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			// These four zero bytes are the input value that turns off the SIO_UDP_CONNRESET
			// reporting. With it off, an ICMP port-unreachable from an earlier send does not make
			// a pending receive fail.
			byte[] inValue		= new byte[] { 0, 0, 0, 0 };
			int	   returned		= 0;

			int res = WSAIoctl(udpSock.Handle.ToInt32(), SIO_UDP_CONNRESET, inValue, 4, null, 0, out returned, IntPtr.Zero, IntPtr.Zero);
			// A failure is only logged, and the constructor carries on.
			if (res == -1)
			{
				int err = WSAGetLastError();	
				log.Error("Winsock error : " + err);
			}

			try
			{
				udpSock.Bind( new IPEndPoint(IPAddress.Any, port ) );
			}
			catch(SocketException e)
			{
				log.Error( e );	
				// Falls back to an OS-chosen port. Unlike the first Bind, this call is not
				// guarded.
				udpSock.Bind( new IPEndPoint(IPAddress.Any, 0 ) );	

			}
			localPort = ((IPEndPoint)udpSock.LocalEndPoint).Port;

			byte[] buffer = new byte[2048]; // 2KB (should be enough for UDP)
			EndPoint ep = (EndPoint)new IPEndPoint(IPAddress.Any, 0);
			// The buffer is passed as state so that the callback gets back the array that was
			// filled.
			udpSock.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref ep, new AsyncCallback(ReceiveCallback), buffer);
		}

		public void ReceiveCallback( IAsyncResult result )
		{
			bool listening = false;
			try
			{
				IPEndPoint ipep = new IPEndPoint(IPAddress.Any, 0);
				EndPoint ep     = (EndPoint)ipep;
				int nRxBytes    = udpSock.EndReceiveFrom(result, ref ep);
				byte[] rxBuffer = (byte[])result.AsyncState;
				byte[] buffer   = new byte[2048]; // 2KB (should be enough for UDP)
				
				// create a new EndPoint for the next BeginReceive, because the current
				// one will belong to this received message.
				EndPoint newep	= (EndPoint)new IPEndPoint(IPAddress.Any, 0);

				// listen again!
				udpSock.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref newep, new AsyncCallback(ReceiveCallback), buffer);
				// Set only after the next receive is started, so the catch block knows whether it
				// must start one itself.
				listening = true;


				string source = "udp://" + 
					((IPEndPoint)ep).Address.ToString()	+ ":" +
					((IPEndPoint)ep).Port.ToString();

				foreach( object o in handlers )
				{
					IDNSTransportHandler handler = (IDNSTransportHandler)o;
					handler.OnReceived(source, rxBuffer);
				}
			}
			catch( Exception e )
			{
				log.Error( e );	
				// The catch starts a new receive only if none was started, and not after Dispose,
				// when the socket throws ObjectDisposedException.
				if( !listening && !(e is ObjectDisposedException) )
				{
					try
					{
						byte[] nextBuffer = new byte[2048]; // 2KB (should be enough for UDP)
						EndPoint nextep = (EndPoint)new IPEndPoint(IPAddress.Any, 0);
						udpSock.BeginReceiveFrom(nextBuffer, 0, nextBuffer.Length, SocketFlags.None, ref nextep, new AsyncCallback(ReceiveCallback), nextBuffer);
					}
					catch( Exception ex )
					{
						log.Error( ex );
					}
				}
				foreach( object o in handlers )
				{
					IDNSTransportHandler handler = (IDNSTransportHandler)o;
					handler.OnError("Exception in ReceiveCallback : " + e.Message);
				}

			}
		}

		public void SendMessage( string destination, object message )
		{
			Uri to				= new Uri( destination );
			IPAddress remoteIP	= null;
			
			if( UriHostNameType.Dns == to.HostNameType )
			{
				bool isFromCache;
				// Only the first address is used. Unlike TcpTransport, a null or empty result
				// throws here instead of reporting OnError.
				IPAddress[] remoteIPs = DnsCache.Instance.GetHostByName( to.Host, out isFromCache);	
				remoteIP = remoteIPs[0];
			}
			else
			{
				remoteIP = IPAddress.Parse( to.Host );
			}

			// A synchronous send. The message must be a byte array.
			udpSock.SendTo( (byte[])message, new IPEndPoint( remoteIP, to.Port ) );
		}

		public void AddHandler( IDNSTransportHandler handler )
		{
			handlers.Add( handler );	
		}

		public bool IsReliable
		{
			get
			{
				// Datagrams may be lost, so callers learn that this transport gives no delivery
				// guarantee.
				return false;
			}
		}

		public int LocalPort
		{
			get
			{
				return localPort;	
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			// The pending receive then completes with ObjectDisposedException, which
			// ReceiveCallback logs without starting another receive.
			udpSock.Shutdown( SocketShutdown.Both );
			udpSock.Close();
		}

		#endregion
	}
}
