using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Pelbeza.Sys.Net;
using log4net;
using System.Reflection;

namespace prironix {
    #region doc comment

    /// <summary>
    /// Socket server that accepts either IPv4 or IPv6 UDP (datagram) traffic. Automatically
    /// chooses an available port for use instead of basing the socket on a particular port.
    /// Supports single-host broadcast (unicast).
    /// </summary>
    /// <remarks>
    /// 	<para>
    /// This server implementation is primarily useful when you need to receive
    /// broadcast or unicast UDP datagrams.
    /// </para>
    /// </remarks>
    #endregion
    public class SocketServer {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Constants going here:
		private const int IPV6_PROTECTION_LEVEL = 23;
		private const int PROTECTION_LEVEL_UNRESTRICTED = 10;
		private const int PROTECTION_LEVEL_DEFAULT = 20;
		private const int PROTECTION_LEVEL_RESTRICTED = 30;

        // Member variables:
        int serverPort;

        /// <summary>
        /// These counters stop growing once another add would pass int.MaxValue, so they never wrap
        /// to negative.
        /// </summary>
        int bytesSent;
        int bytesReceived;

        Socket connection;
        EndPoint endPoint;
        AddressFamily addressType;

        public delegate void PacketReceivedEventHandler(byte[] packet, EndPoint from, int length);
        /// <summary>
        /// This is the combined handler behind onPacketReceived. It is invoked without a null
        /// check, so a handler must be attached before Start.
        /// </summary>
        PacketReceivedEventHandler k;

        byte[] recvBuffer;


        /// <summary>
        /// Obtains the port the socket is set up for.
        /// </summary>
        public int GetPort {
            get {
                return serverPort;
            }
        }


        /// <summary>
        /// The number of bytes sent with this socket so far.
        /// </summary>
        public int BytesSent {
            get {
                return bytesSent;
            }
        }


        /// <summary>
        /// Resets the number of bytes sent that 
        /// are being tracked.
        /// </summary>
        public void ResetBytesSent() {
            bytesSent = 0;
        }


        /// <summary>
        /// The number of bytes received by this socket so far.
        /// And is not reset when the socket is initialised.
        /// </summary>
        public int BytesReceived {
            get {
                return bytesReceived;
            }
        }


        /// <summary>
        /// Resets the number of bytes received that 
        /// are being tracked.
        /// </summary>
        public void ResetBytesReceived() {
            bytesReceived = 0;
        }


        public event PacketReceivedEventHandler onPacketReceived {
            // Synchronized locks on this instance, so concurrent add and remove cannot lose a
            // handler while delegates are combined.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                k += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                k -= value;
            }
        }

        /// <summary>
        /// Constructs the server, specifying which IP family.
        /// The family type determines the type of address accepted.
        /// UDP is always used.
        /// </summary>
        /// <param name="familyType">Can be either InterNetwork (IPV4),
        /// InterNetworkV6 (IPV6)</param>
        /// <param name="port">The port to use for this socket. 0 specifies that
        /// any available socket is acceptable.</param>
        public SocketServer(AddressFamily familyType, int port) {
            // The port is kept as given, 0 included, until Initialise replaces it with the port
            // actually bound.
            serverPort = port;
            bytesSent = 0;
            bytesReceived = 0;
            addressType = familyType;

            if ((addressType != AddressFamily.InterNetwork) && (addressType != AddressFamily.InterNetworkV6)) {
                throw new ArgumentException("IP Version must be either 6 or 4.");
            }
        } // public SocketServer()


        #region Public methods

        /// <summary>
        /// Starts up the listening mechanism.
        /// </summary>
        public void Start() {
            Initialise();
            BeginReceive();

        } // public void Start()

        #endregion


        #region Initialization routines

        #region doc comment
        /// <summary>
        /// Initialise server for the user: configure the socket based on the IP
        /// family, set up the endpoint for transmissions, assign a port, and
        /// allocate a receive buffer.
        /// </summary>
        #endregion
        private void Initialise() {

            if (addressType == AddressFamily.InterNetworkV6) {
                connection = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
                // Only the IPv6 socket gets a protection level, and it is set while the socket is
                // still unbound.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    connection.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPProtectionLevel, PROTECTION_LEVEL_UNRESTRICTED);
                endPoint = new IPEndPoint(IPAddress.IPv6Any, serverPort);
            } else if (addressType == AddressFamily.InterNetwork) {
                connection = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                endPoint = new IPEndPoint(IPAddress.Any, serverPort);
            }

            // Binding to the wildcard address receives on every local interface. With port 0 the
            // system picks the port here.
            connection.Bind(endPoint); // Listen!

            // Configure SIO_UDP_CONNRESET for the current socket,
            // turning off the socket exception being thrown when the last
            // send generated an "ICMP port unreachable" response from the
            // remote host.
            byte[] byTrue = new byte[4];
            byte[] byFalse = new byte[4];
            byFalse[0] = 0;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                connection.IOControl(unchecked((int)0x9800000C), byTrue, byFalse);

            // This must follow Bind, because LocalEndPoint carries the chosen port only once the
            // socket is bound. For port 0, this is where GetPort starts returning the real port.
            IPEndPoint localEndPoint = (IPEndPoint)connection.LocalEndPoint;
            serverPort = localEndPoint.Port;

            // Allocate receive buffer:
            recvBuffer = new byte[65535];
            connection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 65535);
            connection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 65535);



        }// private void Initialise()

        #endregion


        #region doc comment
        /// <summary>
        /// Setup async receive routines
        /// </summary>
        #endregion
        private void BeginReceive() {
            lock (recvBuffer) {
                // A fresh buffer per receive means the array handed to handlers is never
                // overwritten by the next datagram, so handlers may keep it. 65535 bytes holds any
                // UDP datagram.
                recvBuffer = new byte[65535];

                try {
                if (addressType == AddressFamily.InterNetworkV6) {
                    // BeginReceiveFrom overwrites endPoint with the sender, so it is reset to the
                    // wildcard of the same family before each receive.
                    endPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
                } else if (addressType == AddressFamily.InterNetwork) {
                    endPoint = new IPEndPoint(IPAddress.Any, 0);
                }
                connection.BeginReceiveFrom(recvBuffer, 0, 65535, SocketFlags.None, ref endPoint, new AsyncCallback(NewPacketCallBack), 0);
            }
            catch (Exception e)
            {
                // If posting the receive fails, the error is only logged and no further receive is
                // scheduled, so this socket stops delivering packets.
                log.Debug("An unhandled exception was thrown while the prironix was running (BeginReceive).", e);
            }
            }
        }


        #region doc comment
        /// <summary>
        /// Retrieve packet, fire event
        /// </summary>
        #endregion
        private void NewPacketCallBack(IAsyncResult ar) {
            int len = 0;

            lock (recvBuffer) {
                try {
                    // This fills endPoint with the sender's address, which is then passed to the
                    // handlers.
                    len = connection.EndReceiveFrom(ar, ref endPoint);
                    if (bytesReceived < int.MaxValue - len) {
                        bytesReceived += len;
                    }

                } catch (Exception e) {
                    log.Debug("An unhandled exception was thrown while the prironix was running (NewPacketCallBack).", e);
                }
            }

            // On a failed receive len stays 0, so handlers are skipped, but the receive is still
            // re-armed below.
            if (len > 0) {
                k(recvBuffer, endPoint, len);
            }

            // The next receive is posted only after the handlers return, so a slow handler delays
            // every later packet on this socket.
            BeginReceive();

        } // private void NewPacketCallBack(IAsyncResult result)



        #region doc comment
        /// <summary>
        /// Unicast a message packet to recipient
        /// </summary>
        #endregion
        public void Send(byte[] message, EndPoint ep) {
            int sent;
            lock (message) {
                try {

                    // A null endpoint sends nothing and counts nothing.
                    if (ep != null) {
                        sent = connection.SendTo(message, ep);
                        // The full message length is counted, not the value SendTo returned.
                        if (bytesSent < int.MaxValue - message.Length) {
                            bytesSent += message.Length;
                        }
                    }

                } catch (ObjectDisposedException ode) {
                    // Happens every time we close down a server while a send is executing!
                    log.Debug(ode);
                } catch (SocketException sox) {
                    // Only disposal and socket errors are caught here; other exceptions reach the
                    // caller.
                    log.Debug(sox);
                    log.Debug("SocketException contained error code " + sox.ErrorCode);
                }
            }
        } // public void Send(byte[] message, EndPoint ep)


        /// <summary>
        /// Sends a broadcast to all addresses in the local network. Currenly only supports
        /// IPv4 addresses, will NOT broadcast to any IPv6 addresses.
        /// </summary>
        public void SendBroadcast(byte[] message, int port) {
            if (addressType == AddressFamily.InterNetwork) {
                try {

                    IPHelper iPHelper = new IPHelper();
                    // A new IPHelper is created per broadcast, and without a broadcast address
                    // nothing is sent. Broadcast bytes are never added to bytesSent.
                    if (iPHelper.BroadcastAddress != null) {
                        IPEndPoint ep = new IPEndPoint(iPHelper.BroadcastAddress, port);
                        connection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                        connection.SendTo(message, ep);
                    }
                } catch (Exception exc) {
                    log.Debug(exc);
                }
            } else {
				// IPv6 servers always throw here. MultiSocketServer only calls this on its IPv4
				// server.
				throw new Exception( "Not implemented yet" );
            }

        } // public void SendBroadcast(byte[] message, int port)



        #region doc comment
        /// <summary>
        /// Stops listening for UDP datagrams, and releases the port.
        /// </summary>
        #endregion
        public void Stop() {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                connection.Shutdown(SocketShutdown.Both);
            connection.Close();
        } // public void Stop()



        #region doc comment
        /// <summary>
        /// Sets the socket's receive buffer to zero, so that no messages
        /// can be received.
        /// </summary>
        #endregion
        public void Suspend() {
            connection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 0);
        }

        public void Resume() {
            connection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 65536);
        }
    } // public class SocketServer
}
