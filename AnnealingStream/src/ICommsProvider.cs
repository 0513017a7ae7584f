using System.Collections;
using System.Threading;
using System.Net.Sockets;
using AnnealingStream;
using AnnealingStream.Metrics;
using AnnealingStream.ParentComparer;
using log4net;

namespace AnnealingStream
{
	/// <summary>
	/// As described in WP5.1
	/// </summary>
	public interface ICommsProvider
	{
		/// <summary>
		/// Creates a seeder from the given relay string.
		/// </summary>
		ISeeder CreateSeeder(string relay);
		Topology GetTopology();
		SendMessage GetSendMessage();
		Timer GetTimer();
        /// <summary>
        /// Get/Set the physical address being used for communications.
        /// </summary>
        NodePhysicalAddress LocalPhysicalAddress { get; set; }

        /// <summary>
        /// Get/Set a human readable URI address of the node (ie this could be the hostname:port)
        /// </summary>
        string LocalURI { get; set; }

        /// <summary>
        /// Notify this node has been created, after its physical address has been assigned and its
        /// seeder has been created, before the event loop has been started.
        /// 
        /// This notification is used for early initialization of the node within the communication
        /// object.  It lets us do our static route creation.
        /// </summary>
        /// <param name="localNode"></param>
        void NotifyNodeCreated(Node localNode, ISeeder seeder);

        /// <summary>
        /// Notify this node has been created, after its physical address has been assigned and its
        /// seeder has been created, before the event loop has been started.  Additionally notify
        /// the port we should be running on, to allow external control of ports.
        /// 
        /// This notification is used for early initialization of the node within the communication
        /// object.  It lets us do our static route creation.
        /// </summary>
        /// <param name="localNode">The node itself.</param>
        /// <param name="seeder">The seeder object.</param>
        /// <param name="port">The port that we should bind to for TCP/UDP routing</param>
        void NotifyNodeCreated(Node localNode, ISeeder seeder, int port);

        /// <summary>
        /// Set the event handler called when the physical connection requests lots 
        /// of retransmissions for packets it is sending.  We should use this event
        /// to find parents (hopefully) closer to us in the network topology.
        /// </summary>
        /// <param name="poorConn">The event handler</param>
        void SetOnPoorConnectionHandler(PoorConnectionEventHandler poorConn);

        /// <summary>
        /// Set the event handler called when the physical connection has found a more closer
        /// (possibly direct) connection to a neighbour when punching a non NAT port.  This
        /// should probably be used to reset timers on this neighbour.
        /// </summary>
        /// <param name="NATImprovement"></param>
        void SetOnNATImprovementHandler(NATImprovedConnectionEventHandler NATImprovement);

        /// <summary>
        /// Set the event handler called when loss of network connectivity. Called with
        /// true / false when we lose / reconnect to network.
        /// </summary>
        /// <param name="rejoinHanler">The handler to set.</param>
        void SetOnNetworkRejoinHandler(NetworkRejoinEventHandler rejoinHanler);
        
        /// <summary>
        /// Check for multiple failures of outgoing comms.
        /// </summary>
        void SetOnPoorUploadCapacityHandler(PoorUploadCapabilityHandler poorUpload);

        /// <summary>
        /// Notify the Communications subsystem statistics should be gathered / printed about all
        /// underlying comms and known neighbours.
        /// </summary>
        void StartCommsStatistics();

        /// <summary>
        /// Tell the strategy that we want the results of our static routes, returns
        /// a hash of NodeId versus static route (as NodeIdAddresBinds)
        /// </summary>
        Hashtable GetStaticRoutes();
        
        /// <summary>
        /// Tell the strategy we're ready to construct static routes (only nodes know about
        /// addresses.
        /// </summary>
        void PopulateStaticRoutes();

        /// <summary>
        /// Returns whether the node has a relay server.
        /// </summary>
        bool HasRelayServer(NodeId node);
        /// <summary>
        /// Run the communications event loop forever.
        /// </summary>
        void Run();

        /// <summary>
        /// Runs the event loop on a new thread and returns that thread.
        /// </summary>
        Thread ForkRun();

        /// <summary>
        /// Get the ThreadId, so we know where our thread is running.
        /// </summary>
        /// <returns></returns>
        int ThreadId();
        
        /// <summary>
        /// Set a callback when exceptions occur that could be total comms failures.
        /// </summary>
        /// <param name="he"></param>
        void SetCommsFailedEvent(EventLoopFailedEvent he);

        /// <summary>
        /// Returns true if we know an address to talk to node on, can be true even if NAT failed.
        /// </summary>
        /// <param name="node">Node to talk to.</param>
        /// <returns>If we've met them before.</returns>
        bool KnowsNodeId(NodeId node);

        /// <summary>
        /// Returns whether NAT is completed to a particular node.  If such a lookup is *not* possible,
        /// or NAT had failed you should assume we're not able to talk to this node on an ip address.
        /// May throw an exception if we don't KnowsNodeId.
        /// </summary>
        /// <param name="node">The node in question.</param>
        /// <returns></returns>
        bool FinishedNat(NodeId node);

        /// <summary>
        /// Does communication with node bypass NAT (ie in the sameprivate network, or direct internet network).
        /// </summary>
        /// <param name="node">the node in question.</param>
        /// <returns></returns>
        bool IsDirectConnection(NodeId node);
    }
}
