using AnnealingStream;

namespace prironix.Messages {
    #region RelayHeartbeatMessage class

    #region doc comment
    /// <summary>
    /// A message to indicate that the relays should send heartbeat messages.
    /// Special message used by the ForwardingSpace of the CommsManager only.
    /// </summary>
    #endregion
    internal class RelayHeartbeatMessage : MsgToDeliver {

        public string myNodeId;
        public bool isForServer;


        #region doc comment
        /// <summary>
        /// Constructor for class.
        /// </summary>
        /// <param name="nodeId">The unique node id to use</param>
        /// <param name="delay">The delivery delay to stipulate</param>
        /// <param name="forServer">Indicates whether this message should be send to the CommsManager's server part</param>
        #endregion
        public RelayHeartbeatMessage(string nodeId, long delay, bool forServer)
            : base(null, null, delay) {

            // The base gets null for both endpoints, so only the delay is set.
            this.isForServer = forServer;
            this.myNodeId = nodeId;
        }


        public override void Handle(CommsManager mgr) {
            // Only the client-side copy does any work; a message marked for the server is accepted
            // and ignored. Without a relay client, no keep-alive is sent.
            if (!isForServer) {
                // Handle from comms client, meaning we handle heartbeats.
                // Check heartbeats
                if (mgr.commsRelayClient != null) {
                    mgr.commsRelayClient.SendKeepAlive();
                }
            }
        }

    }  // class RelayHeartbeatMessage

    #endregion

} // namespace prironix.Messages
