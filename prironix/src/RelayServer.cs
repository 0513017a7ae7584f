using System;
using System.Net;
using System.Runtime.CompilerServices;
using prironix;
using prironix.Messages;
using log4net;
using System.Reflection;
using System.IO;

namespace prironix
{
  /// <summary>
  /// Summary description for RelayServer.
  /// The code is generic copies of methods/fields which are needed to support
  /// Relay nodes
  /// </summary>
  internal class RelayServer
  {

    /// <summary>
    /// Sends through the shared socket server; this class never opens or closes the socket.
    /// </summary>
    private SocketServer myConn;          // Used to send messages
    public EndPoint clientEP;  // The client I'm acting as a server for
    private string nodeIdOfMyClient;      // NodeId of my client

    private LocalMessageQueue msgQueue;  // The channel has a pointer to this too

    private uint heartbeatInterval;       // How long before the next heartbeat is due
    private int allowedMisses;            // How many misses can I have before quitting
    private DateTime heartbeatTimesoutAt; // How long until this client shuts down

    private RelayFailedEventHandler relayClientFailedHandlers;

    /// <summary>
    /// The event is private and only the constructor attaches to it, so the handler passed in there
    /// is the only one that ever fires.
    /// </summary>
    private event RelayFailedEventHandler OnRelayClientFailed {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { relayClientFailedHandlers +=value; }

      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { relayClientFailedHandlers -=value; }
    }

    protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// This constructor is used only when I instantiate a RelayServer, as opposed to
    /// when message arrive from the client, at which point I use the connection made to
    /// the server.
    /// </summary>
    public RelayServer(SocketServer socket, LocalMessageQueue queue, EndPoint client, string clientNodeId, uint interval, int numMisses, RelayFailedEventHandler callIfFailed) {
      myConn = socket;
      msgQueue = queue;
      clientEP = client;

      nodeIdOfMyClient = clientNodeId;
      heartbeatInterval = interval;
      allowedMisses = numMisses;
      // The deadline is interval times allowed misses; for example 5000 ms and 3 misses gives 15
      // seconds from now.
      heartbeatTimesoutAt = DateTime.Now.AddMilliseconds(heartbeatInterval*allowedMisses);

      if(callIfFailed == null) {
        log.Warn("No delegate has been specified for when the relay server this client needs stops responding.");
      }
      // Attach the delegate called when the relay server this client is using fails..
      relayClientFailedHandlers += callIfFailed;

      // Add the first task to message queue; a task to timeout if this relay server doesn't respond
      msgQueue.Add(new RelayHeartbeatMessage(nodeIdOfMyClient, heartbeatInterval*allowedMisses, true));
    }

    /// <summary>
    /// Forwards a packet on to the client I'm acting as a server for.
    /// </summary>
    /// <param name="packet">
    /// The packet to be forwarded
    /// </param>
    /// <param name="packetLength">
    /// The length of the packet to be forwarded
    /// </param>
    public void Forward(byte[] packet, int packetLength) {
      // Only the first packetLength bytes are sent, because the receive buffer can be longer than
      // the packet in it.
      MemoryStream mem = new MemoryStream(packet, 0, packetLength, false);
      myConn.Send(mem.ToArray(), clientEP);
      log.Debug("Forwarded packet to: " + clientEP.ToString());
    }

    /// <summary>
    /// Replies to a client keep alive with my own keep alive message
    /// </summary>
    public void ReplyToKeepAlive() {
      // Any keepalive from the client pushes the whole deadline forward, so the number of misses
      // counts from the latest reply.
      heartbeatTimesoutAt = DateTime.Now.AddMilliseconds(heartbeatInterval*allowedMisses);
      // Type 9 is the reply to the client's type 8 keepalive, and a null sender sets no from field
      // in the header.
      byte[] reply = PacketHelper.CreateCommonHeader(null, nodeIdOfMyClient, 9, false);
      log.Debug("Sending relay keepalive reply to: " + nodeIdOfMyClient);
      myConn.Send(reply, clientEP);
    }

    /// <summary>
    /// This deals with a message which has reached the top of the queue. We should time this
    /// client out and remove it if it has expired - otherwise we should add another heartbeat
    /// check to the queue.
    /// </summary>
    public void HeartbeatChecker() {
      // Once the deadline has passed, no further check is queued, so the failure handler fires at
      // most once per expiry.
      if(DateTime.Now > heartbeatTimesoutAt) {
        if(relayClientFailedHandlers != null) 
          relayClientFailedHandlers(nodeIdOfMyClient);
      }
      else {
        // While the client is alive, each check queues the next one, which keeps the chain of
        // checks going.
        msgQueue.Add(new RelayHeartbeatMessage(nodeIdOfMyClient, heartbeatInterval*allowedMisses, true));
      }
    }
  }
}
