using System;
using System.Runtime.CompilerServices;
using prironix.Messages;
using log4net;
using System.Reflection;
using System.Net;

namespace prironix
{
  /// <summary>
  /// Summary description for RelayClient.
  /// </summary>

  // I don't need to store the channel in this class, because the client
  // doesn't handle connections via the channel like a relay server does.
  internal class RelayClient
  {
    /// <summary>
    /// The client only sends through this socket and never owns its lifetime.
    /// </summary>
    private MultiSocketServer myConn;// Conn which sends messages
    private LocalMessageQueue msgQueue;  // The channel has a pointer to this too
    private string myNodeID;
    public EndPoint myServer;
    private int awaitingReply;
    private bool shutdown;

    private RelayFailedEventHandler relayServerFailedHandlers;
		
    private event RelayFailedEventHandler OnRelayServerFailed {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { relayServerFailedHandlers+= value; }

      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { relayServerFailedHandlers-= value; }
    }

    protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public RelayClient(MultiSocketServer socket, LocalMessageQueue queue, string nodeId, EndPoint server, RelayFailedEventHandler callIfFailed) {
      if(server == null) {
        // A null endpoint is rejected here because every keepalive sends to it.
        throw new Exception("Relay server endpoint can not be null");
      }
      myConn = socket;
      msgQueue = queue;
      myNodeID = nodeId;
      myServer = server;
      awaitingReply = 0;
      shutdown = false;

      if(callIfFailed == null) {
        log.Warn("No delegate has been specified for when the relay server this client needs stops responding.");
      }
      // Attach the delegate called when the relay client fails..
      relayServerFailedHandlers += callIfFailed;
      
      // We need the client to send keep alive packets once every 5 seconds, so put a task
      // in the message queue to do this
      msgQueue.Add(new RelayHeartbeatMessage(myNodeID, 5000, false));
    }

    /// <summary>
    /// Sets a flag so that the next time the relay connection is checked is it terminated; it can instead
    /// run one more time to ensure that any connection attempts are aborted.
    /// </summary> 
    public void Shutdown() {
      // The flag is only read at the next SendKeepAlive, so one more queued heartbeat still runs
      // before the chain stops.
      shutdown = true;
    }

    /// <summary>
    /// Checks whether this relay client is in the process of shutting down.
    /// </summary>
    public bool IsRunning {
      get {
        return !shutdown;
      }
    }

    /// <summary>
    /// This deals with a message which has reached the head of the queue. We should send
    /// the next keep alive message to the server, and another heartbeat event to the
    /// queue.
    /// </summary>
    public void SendKeepAlive()
    {
        // A shutdown client queues no further heartbeat, which ends the chain.
        if (shutdown)
        {// My channel has emptied. The comms manager will have logged a message earlier. don't
          // schedule another relay heartbeat.
        }else if (awaitingReply >= 12 && relayServerFailedHandlers != null)
        {
          // Relay server has not responded; exit
          relayServerFailedHandlers(myNodeID);
        }else {
        // Type 8 is the keepalive, and a null recipient sets the broadcast bit in the header.
        byte[] header = PacketHelper.CreateCommonHeader(myNodeID, null, 8, false);
        myConn.Send(header, myServer);
        // The count is raised before any reply can come, and it is reset only by
        // HandleKeepAliveReply.
        awaitingReply++;
        msgQueue.Add(new RelayHeartbeatMessage(myNodeID, 5000, false));
        }
    }

    /// <summary>
    /// Takes care of a response to a keep alive from the host relay server.
    /// </summary>
    public void HandleKeepAliveReply() {
      // Any reply clears every miss counted so far, not just one.
      awaitingReply = 0;
    }
  }
}
