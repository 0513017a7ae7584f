using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Reflection;
using log4net;

namespace prironix {
    #region MultiSocketServer class

    #region doc comment
    /// <summary>
    /// A socketServer supports one Address-Port-Protocol tuple.
    /// Therefore, multiple socketServers have to be used in case one
    /// wants to support multiple Address-Port-Protocol tuples at the same time.
    /// This class provides an easy way to use multiple sockets for one
    /// application.
    /// Note: This implementation only works for sockets using the UDP protocol.
    /// </summary>
    #endregion
    public class MultiSocketServer {
        /// <summary>
        /// The map for address types to underlying socket servers
        /// </summary>
        private Hashtable mapAddressTypeToSocketServer;

        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        #region MultiSocketServer constructor

        #region doc comment
        /// <summary>
        ///  Constructor of the MultiSocketServer class.
        ///  The address type, the port and the packetHandlingMethod are supplied
        ///  per AddSocket call.
        /// </summary>
        #endregion
        public MultiSocketServer() {
            mapAddressTypeToSocketServer = new Hashtable();

        }
        #endregion


        /// <summary>
        /// Adds a socket of specified type, port and packetHandler. The packetHandler is called
        /// when a packet has been received at the socket.
        /// </summary>
        public void AddSocket(AddressFamily type, int port, SocketServer.PacketReceivedEventHandler packetHandler) {

            // Each family can have only one socket. A second AddSocket for the same family throws,
            // leaving the first socket's port and handler in place.
            if (mapAddressTypeToSocketServer.Contains(type)) {
                throw new Exception("Socket of this type already set");
            }

            // Only IPv4 and IPv6 are accepted. Any other family throws before anything is added to
            // the map, so no handler is attached.
            switch (type) {
                case AddressFamily.InterNetwork:
                    mapAddressTypeToSocketServer.Add(type, new SocketServer(AddressFamily.InterNetwork, port));
                    break;
                case AddressFamily.InterNetworkV6:
                    mapAddressTypeToSocketServer.Add(type, new SocketServer(AddressFamily.InterNetworkV6, port));
                    break;
                default:
                    throw new Exception("Unsupported address family");
            }
            ((SocketServer)mapAddressTypeToSocketServer[type]).onPacketReceived += new SocketServer.PacketReceivedEventHandler(packetHandler);

        }


        /// <summary>
        /// Returns the number of socket types supported.
        /// </summary>
        public int NumberSupported() {
            return mapAddressTypeToSocketServer.Count;
        }


        /// <summary>
        /// Start all underlying socket servers.
        /// </summary>
        public void StartAll() {

            // Each server binds its socket in Start, so sockets added after this call stay
            // unstarted until StartAll runs again.
            foreach (SocketServer server in mapAddressTypeToSocketServer.Values) {
                server.Start();
            }
        }


        /// <summary>
        /// Checks whether the specified address type is supported or not.
        /// </summary>
        /// <param name="type">The address type to check.</param>
        /// <returns>True if supported, false otherwise.</returns>
        public bool Supports(AddressFamily type) {
            return mapAddressTypeToSocketServer.Contains(type);
        }



        /// <summary>
        /// Returns the port number used for a specific type of socket. This method
        /// is particularly useful if the default port number of 0 was supplied
        /// as any available socket port will then be used. The port used for the 
        /// specified type can be obtained by calling this method.
        /// </summary>
        public int GetPort(AddressFamily type) {

            // Before StartAll this returns the port given to AddSocket, which may be 0. The port
            // the system picked is only known once the socket has been started.
            if (mapAddressTypeToSocketServer.Contains(type)) {
                return ((SocketServer)mapAddressTypeToSocketServer[type]).GetPort;
            } else {
                throw new Exception("No socket of this type exists");
            }
        }


        /// <summary>
        /// Sends a message to a specified endpoint.
        /// Messages to an endpoint of an unsupported address family are dropped.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="ep">The destination address of the message.</param>
        public void Send(byte[] message, EndPoint ep) {
            // A null endpoint, or one whose family has no socket, is dropped without notice. The
            // endpoint must be an IPEndPoint, since it is cast without a check.
            if (ep != null) {
                if (mapAddressTypeToSocketServer.Contains(((System.Net.IPEndPoint)ep).AddressFamily)) {
                    ((SocketServer)mapAddressTypeToSocketServer[((System.Net.IPEndPoint)ep).AddressFamily]).Send(message, ep);

                }
            }
        }


        /// <summary>
        /// Sends a broadcast to all IPv4 addresses in the network
        /// </summary>
        public void SendIPv4Broadcast(byte[] message, int port) {
            // Without an IPv4 socket the broadcast is skipped. The IPv6 server is never asked, as
            // its SendBroadcast throws.
            if (mapAddressTypeToSocketServer.Contains(AddressFamily.InterNetwork)) {
                ((SocketServer)mapAddressTypeToSocketServer[AddressFamily.InterNetwork]).SendBroadcast(message, port);
                
            }
        }


        /// <summary>
        /// Returns the total number of bytes received so far over
        /// all supported families.
        /// </summary>
        /// <returns>The number of received bytes, including the size
        /// of the overhead</returns>
        public int GetBytesReceived() {
            // Counters are kept per socket, and the total is rebuilt on each call rather than
            // stored.
            int totalReceived = 0;

            foreach (SocketServer server in mapAddressTypeToSocketServer.Values) {
                totalReceived += server.BytesReceived;
            }

            return totalReceived;
        }


        /// <summary>
        /// Resets the bytes received counter of all
        /// sockets.
        /// </summary>
        public void ResetBytesReceived() {

            foreach (SocketServer server in mapAddressTypeToSocketServer.Values) {
                server.ResetBytesReceived();
            }
        }


        /// <summary>
        /// Returns the total number of bytes sent so far over
        /// all supported families.
        /// </summary>
        /// <returns>The number of sent bytes</returns>
        public int GetBytesSent() {
            int totalSent = 0;

            foreach (SocketServer server in mapAddressTypeToSocketServer.Values) {
                totalSent += server.BytesSent;
            }

            return totalSent;
        }


        /// <summary>
        /// Resets the bytes sent counter of all
        /// sockets.
        /// </summary>
        public void ResetBytesSent() {

            foreach (SocketServer server in mapAddressTypeToSocketServer.Values) {
                server.ResetBytesSent();
            }
        }


        /// <summary>
        /// Suspends sockets, so that receive buffers can not grow.
        /// Essentially mean that no messages can be received.
        /// </summary>
        public void SusspendSockets() {
            // Receiving pauses by shrinking each socket's receive buffer to zero. The sockets stay
            // bound and their posted receives are not cancelled.
            foreach (SocketServer server in mapAddressTypeToSocketServer.Values) {
                server.Suspend();
            }
        }


        /// <summary>
        /// Resumes sockets.
        /// </summary>
        public void ResumeSockets() {
            foreach (SocketServer server in mapAddressTypeToSocketServer.Values) {
                server.Resume();
            }
        }

    }	// class MultiSocketServer

    #endregion

} // namespace prironix
