using System;
using System.Collections;
using System.Net;
using System.Reflection;
using log4net;

namespace prironix {
    /// <summary>
	/// A simple cache over relays that keeps track of relays known to become
	/// available and blacklists relays known to not respond. It is a singleton class,
	/// i.e. it can be got via the instance property.
	/// </summary>
	public sealed class RelayCache {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object padlock = new object();
        /// <summary>
        /// Singleton instance
        /// </summary>
        private static RelayCache instance = null;



        private MultiSocketServer socketServer;
        private Hashtable attemptingConnection;
        private ArrayList connectionOK;
        private ArrayList connectionFailed;

        /// <summary>
        /// The instance is created lazily under the lock, so concurrent first calls share one
        /// instance.
        /// </summary>
        public static RelayCache Instance {
            get {
                lock (padlock) {
                    if (instance == null) {
                        instance = new RelayCache();
                    }

                    return instance;
                }
            }
        }


        /// <summary>
        /// Hidden to ensure that this class can't be instantiated
        /// from outside.
        /// </summary>
        private RelayCache() {
            attemptingConnection = new Hashtable();
            connectionOK = new ArrayList();
            connectionFailed = new ArrayList();
        }


        /// <summary>
        /// Sets the socket server to be used for sending ping requests to the
        /// relay servers.
        /// </summary>
        public void SetSocketServer(MultiSocketServer server) {
            // This must be set before any relay is checked. Otherwise the ping fails with a logged
            // error, though the relay is still tracked as being contacted.
            socketServer = server;

        }

        /// <summary>
        /// Checks whether this relay server is known to be contactable or whether it
        /// is known to not be contactable at this moment. In case the server is currently
        /// not known, a ping request will be sent to the server and reported as not OK.
        /// </summary>
        /// <param name="ep">The relay server to check contactability for</param>
        public bool IsContactable(EndPoint ep) {
            // The OK list is checked before the blacklist, so a relay that answered after being
            // blacklisted is reported contactable. Endpoints are matched by value through Equals.
            try {

                // If yes, we know we're directly connected and accepting messages
                if (connectionOK.Contains(ep)) {
                    return true;
                }

                // If we know this one is blacklisted, we just say no!
                if (connectionFailed.Contains(ep)) {
                    return false;
                }

                // If we're already pinging this one, don't ping again.
                if (attemptingConnection.Contains(ep)) {
                    return false;
                }

                // If we know nothing from this one, we try pinging it.
                // We'll have to say no for this time, though.
                NewRelay(ep);
                // The first query for an unknown relay always answers false, even if the relay is
                // live. Callers must ask again after a reply has arrived.
                return false;
            } catch (Exception e) {
                log.Error("Error in IsContactable of RelayCache.", e);
            }

            return false;
        }


        /// <summary>
        /// Registers a new relay server and pings the new relay server
        /// </summary>
        /// <param name="ep">The new relay server that has just been discovered</param>
        private void NewRelay(EndPoint ep) {
            try {
                // Remove old connection attempts
                if (attemptingConnection.Contains(ep)) {
                    attemptingConnection.Remove(ep);
                }

                // The count starts at 1 for the ping sent just below. Adding before sending keeps
                // the relay tracked even if the send fails, so RunCycle retries it.
                attemptingConnection.Add(ep, 1); // Start counting connection attempts
                byte[] testMessage = PacketHelper.CreateCommonHeader(null, null, MessageType.PING, false);
                socketServer.Send(testMessage, ep);

            } catch (Exception e) {
                log.Error("Problem adding new relay in RelayCache.", e);
            }
        }


        /// <summary>
        /// Runs a cycle in this cache. This method should be called periodically to ensure smooth functionality
        /// of the cache. This method will update its data structures to reflect relay servers that are found to
        /// respond to the cache, as well as ping relay servers that have been given but not yet contacted and 
        /// discards relay servers that aren't responding to ping requests.
        /// </summary>
        public void RunCycle() {
            ArrayList pingAcceptOrReject = new ArrayList();
            ArrayList pingAccept = new ArrayList();

            try {
                lock (attemptingConnection) {
                    // Scan for any relay servers that have been contacted, but have not responded
                    foreach (EndPoint ep in attemptingConnection.Keys) {
                        // Example: NewRelay sets the count to 1, four cycles ping and raise it to
                        // 5, and the fifth cycle blacklists the relay. That makes five pings in
                        // all before it is dropped.
                        if ((int)attemptingConnection[ep] >= 5) {
                            pingAcceptOrReject.Add(ep);
                            continue;
                        }

                        // Otherwise, ping again!
                        byte[] testMessage = PacketHelper.CreateCommonHeader(null, null, MessageType.PING, false);
                        socketServer.Send(testMessage, ep);
                        // The table cannot change while its keys are enumerated, so counter
                        // updates and removals are collected here and applied after the loop.
                        pingAccept.Add(ep);
                    }

                    // Increment connection attempt counter of relays that need it
                    foreach (EndPoint ep in pingAccept) {
                        attemptingConnection[ep] = (int)attemptingConnection[ep] + 1;
                    }

                    // Reject those that needs rejecting
                    foreach (EndPoint ep in pingAcceptOrReject) {
                        attemptingConnection.Remove(ep);
                        lock (connectionFailed) {
                            if (!connectionFailed.Contains(ep)) {
                                // Blacklisting is permanent, since nothing in this class removes
                                // an entry from connectionFailed.
                                connectionFailed.Add(ep);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                log.Error("Problem running cycle in RelayCache.", e);
            }
        }


        /// <summary>
        /// Inform the relay cache that a ping reply has been received, thus confirming
        /// the existence of a live relay server on the specified endpoint.
        /// </summary>
        /// <param name="ep">The endpoint of the relay server</param>
        public void PingReplyReceived(EndPoint ep) {
            try {
                // Replies are accepted from any endpoint, even ones never pinged or already
                // blacklisted. The blacklist entry stays but is ignored once the relay is in the
                // OK list.
                if (attemptingConnection.Contains(ep)) {
                    attemptingConnection.Remove(ep);
                }
                if (!connectionOK.Contains(ep)) {
                    connectionOK.Add(ep);
                }
            } catch (Exception e) {
                log.Error("{Problem with received ping in RelayCache.", e);
            }
        }

    } // class RelayCache
} // namespace prironix
