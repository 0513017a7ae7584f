using System;
using System.Collections;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Pelbeza.Sys.Net;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.Sys;
using Pelbeza.Sys.FastSerializer;
using log4net;
using AnnealingStream;
using System.Windows.Forms;
using System.Xml;

namespace prironix
{
    /// <summary>
	/// This class wraps the UDP transport and makes it useful
	/// bits available to Splitstream (implementing SendMessage and Topology)
    /// This class is the heart of the TereDo comms layer.
	/// </summary>
	public class CommsManager : SendMessage, Topology, AnnealingStream.Timer, IDisposable
	{
        /// <summary>
        /// Data for logging
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static int cloud = 0;
        public bool isPublisher = false;
        private static IStatisticsLog commsStats = null;
        private static IStatisticsLog systemStats = null;

        /// <summary>
        /// The queue of messages which need to be dispatched.
        /// </summary>
        internal LocalMessageQueue msgQueue;

        /// <summary>
        /// Set when the manager should shutdown.
        /// </summary>
        private AutoResetEvent shutdownEvent;

        /// <summary>
        /// The last seeder object provided by the client application.
        /// </summary>
        internal ISeeder commsSeeder;

        /// <summary>
        /// The relay server this node is using (if any).
        /// </summary>
        internal IPEndPoint commsRelayAddress;

        /// <summary>
        /// Client class for handling interaction with the relay server.
        /// </summary>
        internal RelayClient commsRelayClient;

        /// <summary>
        /// Data about the local node.
        /// </summary>
        internal Node commsLocalNode;

        /// <summary>
        /// A map from node IDs to Channel objects.
        /// </summary>
        internal Hashtable mapNodeIdToChannel;

        /// <summary>
        /// The current state of NAT connectivity for the comms manager.
        /// </summary>
        internal int commsFailureState;

        /// <summary>
        /// A map from node IDs to the time those IDs were last seen.  This is the
        /// basis of local node discovery.
        /// </summary>
        internal Hashtable foundLocalNodesTime;

        /// <summary>
        /// A map from node IDs to an approximate number of external nodes each local
        /// node has seen.  This is the basis of local nat checking.
        /// </summary>
        private Hashtable foundLocalNodesExternalChildren;

        /// <summary>
        /// Socket manager object.
        /// </summary>
        internal MultiSocketServer myMultiSocketServer;

        /// <summary>
        /// Keeps track of nodes that told us in the past that we have a lossy connection
        /// to them, so we don't save it again later incorrectly.
        /// </summary>
        internal ArrayList nodesWhichHaveReportedLossyConnections;
        /// <summary>
        /// So that the relay code can create new channels with the right port numbers.
        /// </summary>
        private int numChannelsStarted;
        
        /// <summary>
        /// Used to receive message from the relay saying that everything has been set up.
        /// </summary>
        private bool relayAgreed;
        /// <summary>
        /// Stores the address of the relay from the relay's messages.
        /// </summary>
        private IPEndPoint relayIPv4EP, relayIPv6EP;
        /// <summary>
        /// The relay currently being contacted during registration.
        /// </summary>
        private IPEndPoint relayContacted;
        /// <summary>
        /// For NATed nodes to calibrate themselves.
        /// </summary>
        private IPEndPoint publicIPv4EP;
        /// <summary>
        /// Data structures for handling poor QoS
        /// </summary>
        private PoorConnectionEventHandler poorConnEvent = null;
        private NATImprovedConnectionEventHandler NATImprovementEvent = null;
        internal PoorUploadCapabilityHandler poorUploadEvent;
        internal event NetworkRejoinEventHandler rejoinEvent;
        internal void fireRejoinEvent(bool connected)
        {
            if (rejoinEvent != null)
                rejoinEvent(connected);
        }
        // So that the comms manager can still function and do things if the processor has been
        // pushed so hard that we can't manage a 200ms event-handling loop

        /// <summary>
        /// Watch dog timer to tell if comms is getting blocked.
        /// </summary>
        internal long expectedNextFailureWatchDogRun;

        /// <summary>
        /// If the comms manager should log the NAT of every channel it uses.
        /// </summary>
        private bool logNATAll;
        /// <summary>
        /// A list of channels which we should log NAT for.
        /// </summary>
        private ArrayList logNATChannelsToLog;

        /// <summary>
        /// If the comms totally disables the relay system registration
        /// when in developer mode this is set to true.
        /// </summary>
        internal bool developerMode = false;

        public bool SetLogNATAll
        {
            get { return logNATAll; }
            set { logNATAll = value; }
        }
        public static IStatisticsLog CommsStats
        {
            get { return commsStats; }
            set { commsStats = value; }
        }
        public static IStatisticsLog SystemStats
        {
            get { return systemStats; }
            set { systemStats = value; }
        }
        internal bool halfTimeDivider = false;

        /// <summary>
        /// A more recently added list of nodes that we need to send traffic
        /// to, but which we need to do by action.
        /// </summary>
        private Hashtable staticRoutes = null;
        /// <summary>
        /// So that other threads can detect which thread has locked the  comms manager
        /// </summary>
        private int threadId = -1;
        /// <summary>
        /// Check this is ok before confirming our IP as public so that other nodes don't
        /// accidentally make it through our relay to us.
        /// </summary>
        internal bool newRelaySuccess = false;

        /// <summary>
        /// The states of CommsFailureWatchDogMessage's relay recovery.
        /// </summary>
        public class CommsFailureStates
        {
            public const int NoCommFailure = 0;
            public const int NewFailureDetected = 1;
            public const int WaitingForServerRestart = 2;
            public const int RestartingClient = 3;
            public const int Restarting = 4;
            public const int WaitingForNewRelay = 5;
            public const int NewRelayFound = 6;
        }

        /// <summary>
        /// Initialises a new instance of CommsManager with the given cloud number.
        /// This is the constructor that should always be used as it guarantees that
        /// the communications layer will not interfere with applications outside
        /// the immediate cloud.
        /// </summary>
        /// <param name="cloudNumber">The cloud number to be used</param>
        /// <param name="developerMode">Set if developerMode</param>
        public CommsManager(int cloudNumber, bool developerMode)
        {
            this.developerMode = developerMode;

            Pelbeza.Sys.FastSerializer.FastFormatter.typeFilterHelperCallback += new Pelbeza.Sys.FastSerializer.FastFormatter.TypeFilterHelper(SerializationTypeFilterHelper);
            cloud = cloudNumber;

            isPublisher = false;
            msgQueue = new LocalMessageQueue();
            shutdownEvent = new AutoResetEvent(false);
            commsSeeder = null;
            commsRelayAddress = null;
            commsLocalNode = null;
            mapNodeIdToChannel = new Hashtable();
            commsFailureState = 0;
            foundLocalNodesTime = new Hashtable();
            foundLocalNodesExternalChildren = new Hashtable();
            myMultiSocketServer = null;
            numChannelsStarted = 0;
            relayAgreed = false;
            relayIPv4EP = null;
            relayIPv6EP = null;
            publicIPv4EP = null;
            poorConnEvent = null;
            NATImprovementEvent = null;
            nodesWhichHaveReportedLossyConnections = new ArrayList();
            expectedNextFailureWatchDogRun = 0;
            logNATAll = false;
            logNATChannelsToLog = new ArrayList();

            Directory.CreateDirectory(CommsConsts.NODE_INFO_FOLDER);

            RemoveOldLogs();

            // Insert the initial periodic events.  After these have been inserted they
            // are self-scheduling.
            msgQueue.Add(
                new prironix.Messages.CommsMaintenanceMessage(5000));
            msgQueue.Add(new prironix.Messages.CommsFailureWatchDogMessage(10000));
            msgQueue.Add(new prironix.Messages.CommsLossWatchDogMessage(10000));
        }

        private string infoFileForNode(Node node)
        {
            string fileNameIDs = node.NodeId.ToString() + (developerMode ? ".developer." : "") + CommsConsts.NODE_INFO_FILE;
            return Path.Combine(CommsConsts.NODE_INFO_FOLDER, fileNameIDs);
        }

        /// <summary>
        /// Called to set the handler for a poor connection to a certain remote node.
        /// </summary>
        /// <param name="poorConn">The poor connection handler</param>
        public void SetOnPoorConnectionHandler(PoorConnectionEventHandler poorConn)
        {
            this.poorConnEvent += poorConn;
        }
        /// <summary>
        /// Called to set the handler for NAT improvement to a certain remote node.
        /// </summary>
        /// <param name="NATImprovement">The NAT improvement handler</param>
        public void SetOnNATImprovementHandler(NATImprovedConnectionEventHandler NATImprovement)
        {
            this.NATImprovementEvent += NATImprovement;
        }
        public void SetOnNetworkRejoinHandler(AnnealingStream.NetworkRejoinEventHandler rejoinHandler)
        {
            this.rejoinEvent += new NetworkRejoinEventHandler(rejoinHandler);
        }
        public void SetPoorUploadCapacityHandler(PoorUploadCapabilityHandler poorCap)
        {
            this.poorUploadEvent += poorCap;
        }
        public void SetLogNATChannel(string localNodeId, string remoteNodeId)
        {
            if (!logNATChannelsToLog.Contains(localNodeId + remoteNodeId))
                logNATChannelsToLog.Add(localNodeId + remoteNodeId);
        }
        public void UnsetLogNATChannel(string localNodeId, string remoteNodeId)
        {
            if (logNATChannelsToLog.Contains(localNodeId + remoteNodeId))
                logNATChannelsToLog.Remove(localNodeId + remoteNodeId);
        }

        private void RemoveOldLogs()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(CommsConsts.NAT_LOG_FOLDER);
                if (di.Exists)
                {
                    FileInfo[] fi = di.GetFiles();
                    foreach (FileInfo file in fi)
                    {
                        if (file.Extension == ".log")
                            file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Error removing old NAT logs.", e);
            }
        }


        /// <summary>
        /// Gets all the NAT log information.
        /// </summary>
        public void GetAllNatLogs()
        {
            string result = "";
            try
            {
                DirectoryInfo di = new DirectoryInfo(CommsConsts.NAT_LOG_FOLDER);
                if (di.Exists)
                {
                    FileInfo[] fi = di.GetFiles();
                    foreach (FileInfo file in fi)
                    {
                        if (file.Extension == ".log")
                        {
                            result += file.Name + System.Environment.NewLine + file.OpenText().ReadToEnd()
                                + System.Environment.NewLine + System.Environment.NewLine;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Error reading NAT logs.", e);
            }
        }

        /// <summary>
        /// Gets the communication statistics of this node and sends it back to the server.
        /// </summary>
        public void StartCommsStatistics()
        {
            msgQueue.Add(new prironix.Messages.CommsStatisticsMessage(10000));
        }

        public int ThreadId()
        {
            return threadId;
        }

        /// <summary>
        /// The main event loop of the communication manager (incoming messages version)
        /// </summary>
        public void EventLoop()
        {
            threadId = Thread.CurrentThread.ManagedThreadId;
            try
            {
                /*Will run until something calls kill on this message queue: the only call
                 *to kill is in the event of a very serious problem.*/
                while (true)
                {
                    /*Blocks if no objects to return: other objects can be added from a
                     * different thread so this blocks *this* thread until there is
                     * something to return: use Kill to unblock this if thread is not exiting
                     * properly.*/
                    prironix.Messages.MsgToDeliver m = msgQueue.Remove();

                    /*This tests for the thread exiting (Kill in the diag class of
                     * LocalMessageQueue.
                     * We return, not break, because the finally block then unlocks
                     * and signals that it*can* unlock by setting the ShutdownEvent */
                    if (m == null)
                    {
                        log.Fatal("MessageQueue was killed. Exiting.");
                        shutdownEvent.Set();
                        return;
                    }
                    else
                    {
                        /*The message is a new request.  Handle it.*/
                        lock (this)
                        {
                            m.Handle(this);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Fatal("Exception in EventLoop", e);
                throw e;
            }
        }


        public void SendDirect(NodeIdAddressBind source, NodeIdAddressBind dest, AnnealingStream.Event msg)
        {
            MemoryStream bw = new MemoryStream();
            EndPoint destPoint = ((URIAddress)dest.GetAddress).IPv4PublicEndPoint;
            byte[] tHeader = PacketHelper.CreateCommonHeader(null, null, 150, false);
            bw.Write(tHeader, 0, tHeader.Length);
            FastFormatter f = new FastFormatter();
            f.Serialize(bw, msg);
            /*Sends the encapsulated message and places it in the msgQueue for
             * sending (UDP so no guarantees).*/
            myMultiSocketServer.Send(bw.ToArray(), destPoint);
        }

        private void ReceiveDirect(byte[] packet, int packetLength)
        {
            try
            {
                MemoryStream br = new MemoryStream(packet, 0, packetLength, false);
                br.Seek(36, SeekOrigin.Begin);
                object o = new FastFormatter().Deserialize(br);
                if (commsLocalNode != null)
                    msgQueue.Add(new prironix.Messages.MsgToDeliver(commsLocalNode, (Event)o, 0));

            }
            catch (Exception e)
            {
                Console.WriteLine("Problem with direct channel: " + e.ToString());
                log.Debug(e);
            }
        }

        /// <summary>
        /// Called by Splitstream to send messages on the network.
        /// </summary>
        /// <param name="source">The node making the request.</param>
        /// <param name="dest">The node to receive the request.</param>
        /// <param name="msg">The actual packet contents.</param>
        public bool Send(NodeIdAddressBind source, NodeIdAddressBind dest, Event msg)
        {
            lock (this)
            {
                URIAddress udpDest = (URIAddress)dest.GetAddress;
                URIAddress udpSrc = (URIAddress)source.GetAddress;
                try
                {
                    if (isPublisher)
                    {
                        SendDirect(source, dest, msg);
                        return true;
                    }
                    /*Check if we're sending to ourselves, in which case don't do it properly*/
                    if (commsLocalNode.NodeId.Equals(dest.GetNodeId))
                    {
                        msgQueue.Add(new prironix.Messages.MsgToDeliver(commsLocalNode, msg, 0));
                    }
                    /*Check to see if there's already a channel set up...*/
                    else
                    {
                        NodeChannel c = null;
                        if (dest.GetNodeId != null)
                        {
                            c = (NodeChannel)mapNodeIdToChannel[source.GetNodeId.ToString() + dest.GetNodeId.ToString()];
                        }
                        if (c == null)
                        {
                            /*If a node (typically a relayer is sending to us, and we don't know them, then we won't
                             * have a channel set up to it.  So we set up a new channel object if need be.
                             * We also have a pointer to the channel in another data structure (which is for setting
                             * up new channels).*/
                            if (dest.GetNodeId != null)
                            {
                                c = new NodeChannel(myMultiSocketServer, msgQueue, source, dest, source.GetNodeId.ToString(), dest.GetNodeId.ToString(),
                                    new ChannelClosedEventHandler(ChannelHasClosed), ref numChannelsStarted);
                                c.SetLogNat = true;
                                c.isPublisher = this.isPublisher;
                                if (mapNodeIdToChannel.Contains(source.GetNodeId.ToString() + dest.GetNodeId.ToString()))
                                    mapNodeIdToChannel.Remove(source.GetNodeId.ToString() + dest.GetNodeId.ToString());
                                mapNodeIdToChannel.Add(source.GetNodeId.ToString() + dest.GetNodeId.ToString(), c);
                                PruneOldChannels();
                            }
                            else
                            {
                                c = new NodeChannel(myMultiSocketServer, msgQueue, source, dest, source.GetNodeId.ToString(), null,
                                    new ChannelClosedEventHandler(ChannelHasClosed), ref numChannelsStarted);
                                c.SetLogNat = true;
                                c.isPublisher = this.isPublisher;
                            }
                            /*Register this channel's packet receive handler.*/
                            c.OnReceiveObject += new NodeChannel.MsgEventHandler(OnRouteMsgReceived);
                            /*Register this channel's event handler.  Because we might be receiving this
                             * channels state, we must assign the event after initial construction to make
                             * sure it gets called.*/
                            if (poorConnEvent != null)
                                c.OnPoorConnection += poorConnEvent;
                            if (NATImprovementEvent != null)
                                c.OnNATConnectionImprovement += NATImprovementEvent;
                        }
                        else if (c.GetState == NodeChannel.STATE_NEW)
                        {
                            if (myMultiSocketServer.Supports(AddressFamily.InterNetwork))
                            {
                                c.UpgradeFromReceiveOnly(source, dest);
                                c.SetLogNat = true;
                            }
                            else if (myMultiSocketServer.Supports(AddressFamily.InterNetworkV6))
                            {
                                c.UpgradeFromReceiveOnly(source, dest);
                                c.SetLogNat = true;
                            }
                            else
                                throw new Exception("No suitable endpoint");
                        }
                        /*Send the outbound packet through this node's channel.*/
                        if (msg.Qos > 0)
                            c.BeginSendObject(msg, true);
                        else
                            c.BeginSendObject(msg, false);
                    }
                }
                catch (Exception e)
                {
                    log.Debug("An unhandled exception was thrown while the prironix manager was running (Send).", e);

                }
                return true;
            }
        }

        /// <summary>
        /// Called on startup.  Initialises the communications layer, provides it with a
        /// way of talking to the outside world and tells it about a local node.  After
        /// this is done communications can start.
        /// </summary>
        /// <param name="localNode">data structure representing the local node</param>
        /// <param name="seeder">pointer to the object supplied by the client application which
        /// will provide us with the addresses of traffic relay servers when needed</param>
        public void NotifyNodeCreated(Node localNode, ISeeder seeder)
        {
            NotifyNodeCreated(localNode, seeder, 0, 0);
        }
        /// <summary>
        /// Called on startup.  Initialises the communications layer, provides it with a
        /// way of talking to the outside world and tells it about a local node.  After
        /// this is done communications can start.
        /// </summary>
        /// <param name="localNode">data structure representing the local node</param>
        /// <param name="seeder">pointer to the object supplied by the client application which
        /// will provide us with the addresses of traffic relay servers when needed</param>
        /// <param name="port">port to start the comms layer on</param>
        public void NotifyNodeCreated(Node localNode, ISeeder seeder, int port)
        {
            NotifyNodeCreated(localNode, seeder, port, port);
        }
        /// <summary>
        /// Called on startup.  Initialises the communications layer, provides it with a
        /// way of talking to the outside world and tells it about a local node.  After
        /// this is done communications can start.
        /// </summary>
        /// <param name="localNode">data structure representing the local node</param>
        /// <param name="seeder">pointer to the object supplied by the client application which
        /// will provide us with the addresses of traffic relay servers when needed</param>
        /// <param name="v4port">port to use for IPv4, or 0 to find a random port</param>
        /// <param name="v6port">port to use for IPv6, or 0 to find a random port</param>
        private void NotifyNodeCreated(Node localNode, ISeeder seeder, int v4port, int v6port)
        {
            if (seeder == null)
            {
                throw new ArgumentNullException("Seeder must not be null.  A traffic relay is required.");
            }
            log.Debug("Begin NotifyNodeCreated");
            /*Set local data structures.*/
            this.commsLocalNode = localNode;
            /*Setup netcode*/
            myMultiSocketServer = new MultiSocketServer();
            RelayCache.Instance.SetSocketServer(myMultiSocketServer);
            IPHelper ipHelper = new IPHelper();
            IPv6Helper ip6Helper = new IPv6Helper();
            log.Debug("Begin AddSocket IPV4");
            if (Socket.SupportsIPv4 && ipHelper.LocalIP != null)
            {
                log.Debug("Begin AddSocket for IPV4");
                myMultiSocketServer.AddSocket(AddressFamily.InterNetwork, v4port, HandlePacketReceived);
                log.Debug("End AddSocket for IPV4");
            }
            log.Debug("End AddSocket IPV4");
            log.Debug("Begin AddSocket IPV6");
            if (Socket.OSSupportsIPv6 && ip6Helper.LocalPublicIP != null)
            {
                log.Debug("Begin AddSocket for IPV6");
                myMultiSocketServer.AddSocket(AddressFamily.InterNetworkV6, v6port, HandlePacketReceived);
                log.Debug("End AddSocket for IPV6");
            }
            log.Debug("End AddSocket IPV6");
            log.Debug("Begin Start All Sockets");
            myMultiSocketServer.StartAll();
            log.Debug("End Start All Sockets");

            log.Debug("Begin SetNonRelayEndPoints");
            /*Populate the address field, then register with the traffic relay
             * (which may overwrite the address field with the relay's address)*/
            this.SetNonRelayEndPoints(localNode);
            log.Debug("End SetNonRelayEndPoints");
            log.Debug("Begin RegisterWithTrafficRelay");
            IPEndPoint relayServerUsed = RegisterWithTrafficRelay(seeder, localNode);
            log.Debug("End RegisterWithTrafficRelay");

            this.commsSeeder = seeder;
            if (!developerMode && ((URIAddress)localNode.Address).IPv4LocalEndPoint != null && !((URIAddress)localNode.Address).IPv4LocalEndPoint.Equals(((URIAddress)localNode.Address).IPv4PublicEndPoint))
            {
                byte[] broadCastHeader = PacketHelper.CreateCommonHeader(localNode.NodeId.ToString(), null, 200, false);
                MemoryStream broadCastStream = new MemoryStream();
                BinaryWriter broadCastWriter = new BinaryWriter(broadCastStream);
                broadCastWriter.Write(broadCastHeader, 0, broadCastHeader.Length);
                FastFormatter ff = new FastFormatter();
                ff.Serialize(broadCastStream, localNode.NodeIdAddressBind);
                myMultiSocketServer.SendIPv4Broadcast(broadCastStream.ToArray(), CommsConsts.MANAGER_PORT);
            }
            commsFailureState = NodeChannel.NOWHERE_NAT;
        }

        public bool HasRelayServer(NodeId node)
        {
            if (commsRelayClient != null && commsRelayClient.IsRunning)
                return true;
            return false;
        }

        /// <summary>
        /// Registers loopback and LAN IP end points.
        /// </summary>
        /// <param name="localNode"></param>
        private void SetNonRelayEndPoints(Node localNode)
        {
            IPHelper ipHelper = new IPHelper();
            IPv6Helper ip6Helper = new IPv6Helper();
            //If IPv6 is supported register the IPv6 address right now
            if (myMultiSocketServer.Supports(AddressFamily.InterNetworkV6) && ip6Helper.LocalPublicIP != null)
            {
                ((URIAddress)localNode.Address).IPv6EndPoint =
                    new IPEndPoint(ip6Helper.LocalPublicIP, myMultiSocketServer.GetPort(AddressFamily.InterNetworkV6));
            }
            /*If IPv4 is supported, register the IPv4 LAN address right now and try to get an alternative
             * public address later on.*/
            if (myMultiSocketServer.Supports(AddressFamily.InterNetwork) && ipHelper.LocalIP != null)
            {
                ((URIAddress)localNode.Address).IPv4LocalEndPoint =
                    new IPEndPoint(ipHelper.LocalIP, myMultiSocketServer.GetPort(AddressFamily.InterNetwork));

            }
        }


        /// <summary>
        /// Reads the saved relay IP address (if there was one) and tries using the relay here instead
        /// of the relay from the seeder.
        /// </summary>
        /// <param name="localNode"></param>
        /// <returns></returns>
        private IPEndPoint ReadSavedRelay(Node localNode)
        {
            string fileName = infoFileForNode(localNode);
            //Do not attempt to read the information file if it does not exist
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return null;
            XmlTextReader xmlIn = null;
            //Attempt to open the information file
            try
            {
                xmlIn = new XmlTextReader(fileName);
            }
            catch (FileNotFoundException fnfe)
            {
                return null;
            }
            /*Loop through the XML file until all elements are exhausted, search for
              IP address elements and add them to the list*/
            IPEndPoint retval = null;
            try
            {
                while (xmlIn.Read())
                {
                    try
                    {
                        if (retval == null && xmlIn.LocalName == "relayipv6ip" && myMultiSocketServer.Supports(AddressFamily.InterNetworkV6))
                            retval = new IPEndPoint(IPAddress.Parse(xmlIn.ReadInnerXml()), CommsConsts.PORT);
                        else if (xmlIn.LocalName == "relayipv4ip" && myMultiSocketServer.Supports(AddressFamily.InterNetwork))
                            retval = new IPEndPoint(IPAddress.Parse(xmlIn.ReadInnerXml()), CommsConsts.PORT);
                    }
                    catch (ArgumentNullException ane)
                    {
                        log.Debug(ane);
                    }
                    catch (FormatException fe)
                    {
                        log.Debug(fe);
                    }
                }
            }
            catch (XmlException xe)
            {
                log.Debug("Malformed XML in " + fileName, xe);
            }
            finally
            {
                xmlIn.Close();
            }
            return retval;
        }

        /// <summary>
        /// Registers with the relay supplied by the passed seeder object.  This
        /// method will back off and re-try a maximum of 3 times (waiting a certain
        /// amount of time in between each try) to register with the traffic relay.
        /// </summary>
        /// <param name="seeder">the seeder object supplied to us by NotifyNodeCreated</param>
        /// <returns>server IP address if we registered successfully, null if we tried
        /// all the servers and they all failed.</returns>
        private IPEndPoint RegisterWithTrafficRelay(ISeeder seeder, Node localNode)
        {
            ArrayList relayServers = seeder.GetRelayServers();
            /* Try all the relays from the seeder in turn.*/
            IPEndPoint retval = null;

            /*The outer loop tries through all of the servers given to us by the seeder.*/
            bool found = false;
            for (int n = 0; n < relayServers.Count && !found; n++)
            {
                retval = (IPEndPoint)relayServers[n];
                relayContacted = retval;
                relayAgreed = false;

                byte[] helloHeader = PacketHelper.CreateCommonHeader(localNode.NodeId.ToString(), null, CommsConsts.RS_TYPE_CLIENT_HELLO, false);

                MemoryStream helloPacket = new MemoryStream();
                BinaryWriter helloWriter = new BinaryWriter(helloPacket);
                helloPacket.Write(helloHeader, 0, helloHeader.Length);
                //heartbeat interval and allowed misses, as the relay reads them
                helloWriter.Write((UInt32)CommsConsts.RELAY_HEARTBEAT_INTERVAL);
                helloWriter.Write((byte)CommsConsts.RELAY_HEARTBEAT_ALLOW_MISS);

                /*This loop tries to register with a server three times.*/
                for (int i = 0; i < 3 && !relayAgreed; i++)
                {
                    if (!relayAgreed)
                    {
                        log.Debug("Relay connection attempt number " + i);
                        myMultiSocketServer.Send(helloPacket.ToArray(), retval);
                        int timeWaited = 0;
                        /*On receipt of the RESPONSE, the thread will wake and the incoming
                         * message handler will set relayAgreed.  When this loop gets a chance to run
                         * it will terminate.  If nothing is received at the end of 3 seconds,
                         * another message is sent.*/
                        while (!relayAgreed && timeWaited < CommsConsts.CONNECTION_ATTEMPT_TIME)
                        {
                            Thread.Sleep(CommsConsts.CONNECTION_ATTEMPT_SLEEP);
                            timeWaited += CommsConsts.CONNECTION_ATTEMPT_SLEEP;
                            // Crude: but effective for making sure that comms messages get onto the network
                            // when driving new tech.
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                }
                if (relayAgreed)
                {
                    found = true;
                    relayAgreed = false;
                    this.commsRelayAddress = retval;
                    ((URIAddress)localNode.Address).RelayIPv6EndPoint = relayIPv6EP;
                    ((URIAddress)localNode.Address).RelayIPv4EndPoint = relayIPv4EP;
                    ((URIAddress)localNode.Address).IPv4PublicEndPoint = publicIPv4EP;
                    /*Tell the cache that this server is contactable.*/
                    RelayCache.Instance.IsContactable(relayIPv4EP);

                    /*If we got a response, we are now registered with a traffic relay.  We need to set the 
                     * network address port etc to returned values.*/
                    if (myMultiSocketServer.Supports(AddressFamily.InterNetwork))
                        commsRelayClient = new RelayClient(myMultiSocketServer, msgQueue,
                                                            localNode.NodeId.ToString(), relayIPv4EP, HandleRelayServerFailure);
                    else if (myMultiSocketServer.Supports(AddressFamily.InterNetworkV6))
                        commsRelayClient = new RelayClient(myMultiSocketServer, msgQueue,
                                                            localNode.NodeId.ToString(), relayIPv6EP, HandleRelayServerFailure);
                    else
                        throw new Exception("Interface error");

                    return retval;
                }
            }
            return null;
        }

        private void HandleRelayServerFailure(string nodeWithFailedRelayId)
        {
            commsFailureState = NodeChannel.RELAY_FAILED_NAT;
        }

        internal void HandleRelayServerFailureTimerThread()
        {
            IPEndPoint newRelay = null;
            newRelay = RegisterWithTrafficRelay(commsSeeder, commsLocalNode);
            if (newRelay == null)
            {
                newRelaySuccess = false;
                /*The FailureWatchDogMessage will notice this and generate a RelayQueryMessage,
                 *which will then cause a new set of relays to be requested*/
            }
            else
            {
                SetNonRelayEndPoints(commsLocalNode);

                newRelaySuccess = true;
            }
        }

        /// <summary>
        /// Obtains and copies a list of all the nodes so far detected.
        /// </summary>
        /// <returns>a copy of the list of nodes now found</returns>
        public ArrayList GetLocalNodes()
        {
            ArrayList retval = new ArrayList();
            try
            {
                lock (foundLocalNodesTime)
                {
                    foreach (NodeIdAddressBind n in foundLocalNodesTime.Keys)
                    {
                        retval.Add(n);
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Problem in GetLocalNodes.  Probably collection modified.", e);
            }
            return retval;
        }

        /// <summary>
        /// Returns (by an approximation) the number of peers seen by all local nodes.
        /// </summary>
        /// <returns>the number of different external IP addresses seen</returns>
        public int GetNumLocalExternalChildren()
        {
            int retval = 0;
            try
            {
                lock (foundLocalNodesExternalChildren)
                {
                    foreach (int i in foundLocalNodesExternalChildren.Values)
                    {
                        //Not actually accurate
                        if ((int.MaxValue - retval) > i)
                            retval += i;
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Problem in GetNumLocalExternalChildren.", e);
            }
            return retval;
        }


        /// <summary>
        /// This method is called when a datagram is received.  It examines the packet and 
        /// takes the relevant actions to make sure that the data ends up in the correct 
        /// message queue / is otherwise processed.  We receive events from remote parties
        /// via the socketserver class here.
        /// </summary>
        /// <param name="packet">The bytes of the incoming packet</param>
        /// <param name="from">The address of the sender</param>
        /// <param name="packetLength">The length of the incoming packet</param>
        private void HandlePacketReceived(byte[] packet, EndPoint from, int packetLength)
        {
            lock (packet)
            {
                try
                {
                    /*Clearly we can't process an empty packet or a packet without an apparent sender => return*/
                    if (packet == null || from == null || packetLength <= 0)
                    {
                        log.Info("Ignoring empty packet, or packet without apparent sender.");
                        return;
                    }

                    /*Get numerical values out of the packet header*/

                    int version = PacketHelper.CommonHeaderGetVersionNumber(packet);
                    /*Having a version number means that we can update the algorithma
                     * in the future, and be sure that messages between different versions
                     * compensate appropriately*/
                    if (version != CommsConsts.VERSION_NUMBER)
                    {
                        log.Info("Incompatible message version (" + version + ") from " + from.ToString() + ". My version is " + CommsConsts.VERSION_NUMBER + ".");
                        return;
                    }

                    int packetCloud = PacketHelper.CommonHeaderGetCloudNumber(packet);
                    if (cloud != packetCloud && cloud != 0 && packetCloud != 0)
                    {
                        log.Info("Ignoring packet from another cloud (" + packetCloud + ") from " + from.ToString() + ". My cloud is " + cloud + ".");
                        return;
                    }

                    string toId = PacketHelper.CommonHeaderGetTo(packet);
                    if (toId == null)
                    {
                        //Tells us that the packet came through a relay
                        toId = commsLocalNode.NodeId.ToString();
                    }
                    if (!commsLocalNode.NodeId.ToString().Equals(toId))
                    {
                        log.Info("Packet not for one of my nodes (" + toId + ")");
                        return;
                    }
                    string from_id = PacketHelper.CommonHeaderGetFrom(packet);

                    switch (PacketHelper.CommonHeaderGetType(packet))
                    {
                        /*If the message is an incoming msg, hand it over.*/
                        case PacketHelper.TYPE_ROUTE:
                            {

                                NodeChannel eventChan = null;
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                    eventChan = ((NodeChannel)mapNodeIdToChannel[toId + from_id]);
                                if (eventChan == null)
                                {
                                    /*In the case of a message from a node we don't know yet, make
                                     * a new channel to that node to handle the incoming packets*/
                                    eventChan = new NodeChannel(myMultiSocketServer, msgQueue, null, null, toId, from_id,
                                        new ChannelClosedEventHandler(ChannelHasClosed), ref numChannelsStarted);
                                    eventChan.OnReceiveObject += new NodeChannel.MsgEventHandler(OnRouteMsgReceived);
                                    eventChan.isPublisher = this.isPublisher;
                                    /*Register this channel's event handler.*/
                                    if (poorConnEvent != null)
                                        eventChan.OnPoorConnection += poorConnEvent;
                                    if (NATImprovementEvent != null)
                                        eventChan.OnNATConnectionImprovement += NATImprovementEvent;
                                    mapNodeIdToChannel.Add(toId + from_id, eventChan);
                                    PruneOldChannels();
                                }
                                if (eventChan != null)
                                {
                                    /*Send to the channel and let it handle the actual content*/
                                    eventChan.BeginReceiveObject(packet, packetLength);
                                }
                                break;
                            }
                        /*If a node is pinging us, reply to it.*/
                        case PacketHelper.TYPE_PING:
                            {
                                /*Forget about finding the node's ID in the mapNodeIdToChannel table,
                                 *as our relay will have pretty random node IDs and might clash with
                                 *our actual node IDs.  */

                                byte[] headerPack = PacketHelper.CreateCommonHeader(toId, from_id, PacketHelper.TYPE_PINGREPLY, false);

                                /*Make a new memory stream to contain the network packet and
                                 * pack the new data into it.*/
                                MemoryStream strm = new MemoryStream();
                                strm.Write(headerPack, 0, headerPack.Length);
                                /*The good old copy and skip to glue the other packets contents to
                                 * the remainder of the outbound packet.*/
                                strm.Write(packet, CommsConsts.LENGTH_COMMON_PACKET_HEADER, packetLength - CommsConsts.LENGTH_COMMON_PACKET_HEADER);
                                myMultiSocketServer.Send(strm.ToArray(), from);
                                break;
                            }
                        /*If we get back a ping reply, hand it to the related channel*/
                        case PacketHelper.TYPE_PINGREPLY:
                            {
                                if (toId != null && from_id != null)
                                {
                                    if (mapNodeIdToChannel.Contains(toId + from_id))
                                    {
                                        ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandlePingReply((IPEndPoint)from);
                                    }
                                }
                                else
                                {

                                    if (from_id != null)
                                        log.Debug("Spurious ping reply received");
                                    /*Otherwise this is definitely a spurious packet and we should just drop it.*/
                                }
                                break;
                            }
                        /*Record the broadcasting local node and reply to it with our own details.*/
                        case PacketHelper.TYPE_SP_MANAGER_INFORM_BROADCAST:
                            {
                                if (developerMode)
                                    break;
                                try
                                {
                                    MemoryStream informBroadcastMemoryStream =
                                               new MemoryStream(packet);

                                    informBroadcastMemoryStream.Seek(CommsConsts.LENGTH_COMMON_PACKET_HEADER,
                                                            SeekOrigin.Begin);
                                    FastFormatter informBroadcastFormatter = new FastFormatter();
                                    NodeIdAddressBind receivedNode =
                                        (NodeIdAddressBind)informBroadcastFormatter.Deserialize(
                                        informBroadcastMemoryStream);

                                    /*Update the record of the node which is broadcasting*/
                                    lock (foundLocalNodesTime)
                                    {
                                        if (foundLocalNodesTime.Contains(receivedNode))
                                            foundLocalNodesTime.Remove(receivedNode);
                                        foundLocalNodesTime.Add(receivedNode, DateTime.Now);

                                    }

                                    if (((URIAddress)commsLocalNode.Address).IPv4LocalEndPoint != null
                                         && !((URIAddress)commsLocalNode.Address).IPv4LocalEndPoint.Equals(((URIAddress)commsLocalNode.Address).IPv4PublicEndPoint))
                                    {
                                        byte[] informReplyHeader = PacketHelper.CreateCommonHeader(commsLocalNode.NodeId.ToString(), null, PacketHelper.TYPE_SP_MANAGER_REPLY_TO_INFORM_BROADCAST, false);

                                        MemoryStream informReplyMemoryStream = new MemoryStream();
                                        BinaryWriter informReplyWriter = new BinaryWriter(informReplyMemoryStream);
                                        informReplyWriter.Write(informReplyHeader, 0, informReplyHeader.Length);
                                        FastFormatter informReplyFormatter = new FastFormatter();
                                        informReplyFormatter.Serialize(informReplyMemoryStream, commsLocalNode.NodeIdAddressBind);
                                        myMultiSocketServer.Send(informReplyMemoryStream.ToArray(),
                                            ((URIAddress)receivedNode.GetAddress).IPv4LocalEndPoint);
                                    }

                                }
                                catch (Exception e)
                                {
                                    log.Debug("Problem in HandlePacketReceived, TYPE_SP_MANAGER_INFORM_BROADCAST.", e);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_SP_MANAGER_REPLY_TO_INFORM_BROADCAST:
                            {
                                if (developerMode)
                                    break;
                                try
                                {
                                    MemoryStream informReplyMemoryStream =
                                               new MemoryStream(packet);

                                    informReplyMemoryStream.Seek(CommsConsts.LENGTH_COMMON_PACKET_HEADER,
                                                            SeekOrigin.Begin);
                                    FastFormatter informReplyFormatter = new FastFormatter();
                                    NodeIdAddressBind receivedNode =
                                        (NodeIdAddressBind)informReplyFormatter.Deserialize(
                                        informReplyMemoryStream);

                                    /*Update the record of the node which is broadcasting*/
                                    lock (foundLocalNodesTime)
                                    {
                                        if (foundLocalNodesTime.Contains(receivedNode))
                                            foundLocalNodesTime.Remove(receivedNode);
                                        foundLocalNodesTime.Add(receivedNode, DateTime.Now);

                                    }
                                }
                                catch (Exception e)
                                {
                                    log.Debug("Problem in HandlePacketReceived, TYPE_SP_MANAGER_REPLY_TO_INFORM_BROADCAST.", e);
                                }
                                break;
                            }
                        /*Record the local node's keepalive and its count of external children.*/
                        case PacketHelper.TYPE_SP_MANAGER_INFORM_KEEPALIVE:
                            {
                                if (developerMode)
                                    break;
                                int informKeepaliveNumExternalChildren = 0;
                                try
                                {
                                    MemoryStream informKeepaliveMemoryStream =
                                               new MemoryStream(packet);

                                    informKeepaliveMemoryStream.Seek(CommsConsts.LENGTH_COMMON_PACKET_HEADER,
                                                            SeekOrigin.Begin);
                                    BinaryReader informKeepaliveReader = new BinaryReader(informKeepaliveMemoryStream);
                                    informKeepaliveNumExternalChildren = informKeepaliveReader.ReadInt32();
                                    FastFormatter informKeepaliveFormatter = new FastFormatter();

                                    NodeIdAddressBind receivedNode = (NodeIdAddressBind)informKeepaliveFormatter.Deserialize(
                                        informKeepaliveMemoryStream);
                                    /*Update the record of the node which is broadcasting*/
                                    lock (foundLocalNodesTime)
                                    {
                                        if (foundLocalNodesTime.Contains(receivedNode))
                                            foundLocalNodesTime.Remove(receivedNode);
                                        foundLocalNodesTime.Add(receivedNode, DateTime.Now);

                                    }
                                    lock (foundLocalNodesExternalChildren)
                                    {
                                        if (foundLocalNodesExternalChildren.Contains(receivedNode))
                                            foundLocalNodesExternalChildren.Remove(receivedNode);
                                        foundLocalNodesExternalChildren.Add(receivedNode, informKeepaliveNumExternalChildren);
                                    }
                                }
                                catch (Exception e)
                                {
                                    informKeepaliveNumExternalChildren = 0;
                                    log.Debug("Problem in HandlePacketReceived, TYPE_SP_MANAGER_INFORM_KEEPALIVE.", e);
                                }
                                break;
                            }
                        /*Hand a received beat to the related NodeChannel*/
                        case PacketHelper.TYPE_BEAT:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).BeatReceived((IPEndPoint)from);
                                }
                                break;
                            }
                        /*Hand to a particular NodeChannel*/
                        case PacketHelper.TYPE_BEAT_REPLY:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).BeatReplyReceived();
                                }
                                break;
                            }
                        /*Triggered by the receipt of a keep alive reply.  Handles the related registrations.*/
                        case PacketHelper.TYPE_RS_KEEPALIVE_REPLY:
                            {
                                if (commsRelayClient != null)
                                {
                                    commsRelayClient.HandleKeepAliveReply();
                                }
                                break;
                            }
                        /*Uncodes the salient details of a successful registration with a traffic relay*/
                        case PacketHelper.TYPE_RS_HELLOREPLY:
                            {
                                if (relayContacted == null || !relayContacted.Equals(from))
                                    break;
                                MemoryStream msgStream = new MemoryStream(packet);
                                BinaryReader msgReader = new BinaryReader(msgStream);
                                msgStream.Seek(CommsConsts.LENGTH_COMMON_PACKET_HEADER, SeekOrigin.Begin);
                                relayIPv6EP = IPEndPointObfuscator.DeObfuscate(msgReader.ReadBytes(CommsConsts.ENCRYPTED_206_LEN));
                                relayIPv4EP = IPEndPointObfuscator.DeObfuscate(msgReader.ReadBytes(CommsConsts.ENCRYPTED_204_LEN));
                                publicIPv4EP = IPEndPointObfuscator.DeObfuscate(msgReader.ReadBytes(CommsConsts.ENCRYPTED_204_LEN));
                                relayAgreed = true;
                                break;
                            }
                        /*Handle the reply that our traffic relay gives us to a package request*/
                        case PacketHelper.TYPE_PACKAGE_REPLY:
                            {
                                RelayCache.Instance.PingReplyReceived(from);
                                break;
                            }
                        /*Pass to the right NodeChannel*/
                        case PacketHelper.TYPE_BEAT_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandlePacketACK(packet);
                                }
                                break;
                            }
                        /*Pass to the right NodeChannel*/
                        case PacketHelper.TYPE_CONNECT:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleDirectIPv6Password(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_CONNECT_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleDirectIPv6PasswordACK(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV6:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleDirectIPv6(packet, packetLength, (IPEndPoint)from);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV6_REPLY:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv6DirectReply(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV6_REVERSED:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleDirectIPv6Reverse(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV6_REVERSED_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleDirectIPv6ReverseConfirmed(packet, packetLength);
                                }
                                break;
                            }
                        /*For NAT, connection via a local machine with no external access*/
                        case PacketHelper.TYPE_CONNECT_IPV4_LAN:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4LanPassword(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_CONNECT_IPV4_LAN_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4LanPasswordACK(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_LAN:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4Lan(packet, packetLength, (IPEndPoint)from);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_LAN_REPLY:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4LanReply(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_LAN_REVERSED:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4LanReverse(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_LAN_REVERSED_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4LanReverseConfirmed(packet, packetLength);
                                }
                                break;
                            }
                        /*For NAT, connection directly via a publicly accessible machine*/
                        case PacketHelper.TYPE_CONNECT_IPV4_PUBLIC:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4PublicPassword(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_CONNECT_IPV4_PUBLIC_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4PublicPasswordACK(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_PUBLIC:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4Public(packet, packetLength, (IPEndPoint)from);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_PUBLIC_REPLY:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4PublicReply(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_PUBLIC_REVERSED:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4PublicReverse(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_PUBLIC_REVERSED_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4PublicReverseConfirmed(packet, packetLength);
                                }
                                break;
                            }
                        /*For NAT, connection via a NAT router capable of full cone NAT*/
                        case PacketHelper.TYPE_CONNECT_IPV4_FULLCONE:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4FullConePassword(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_CONNECT_IPV4_FULLCONE_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4FullConePasswordACK(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_FULLCONE:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4FullCone(packet, packetLength, (IPEndPoint)from);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_FULLCONE_REPLY:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4FullConeReply(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_FULLCONE_REVERSED:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4FullConeReverse(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_BEAT_IPV4_FULLCONE_REVERSED_ACK:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleIPv4FullConeReverseConfirmed(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_SPLITSTREAM_PUBLISH_EVENT:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).BeginReceiveSplitstreamPublishEvent(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_SPLITSTREAM_AGREE:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleSplitstreamAgree(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_SPLITSTREAM_UNKNOWN:
                            {
                                if (mapNodeIdToChannel.Contains(toId + from_id))
                                {
                                    ((NodeChannel)mapNodeIdToChannel[toId + from_id]).HandleSplitstreamUnknown(packet, packetLength);
                                }
                                break;
                            }
                        case PacketHelper.TYPE_DIRECT:
                            {
                                ReceiveDirect(packet, packetLength);
                                break;
                            }
                        case PacketHelper.TYPE_LOST_CONNECTION:
                            {
                                if (!nodesWhichHaveReportedLossyConnections.Contains(from_id))
                                    nodesWhichHaveReportedLossyConnections.Add(from_id);
                                break;
                            }

                        default:
                            {
                                log.Info("Packet of unknown type received.");
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    log.Debug("An unhandled exception was thrown while prironix was running (HandlePacketReceived).", e);
                }

            }
        }

        /// <summary>
        /// A message is supposed to be delivered from the communications layer to Splitstream
        /// this handler creates a message and delivers it.
        /// </summary>
        /// <param name="c">channel which received the message</param>
        /// <param name="m">message content</param>
        private void OnRouteMsgReceived(NodeChannel c, object m)
        {
            msgQueue.Add(new prironix.Messages.MsgToDeliver(commsLocalNode, (Event)m, 0));
        }

        /// <summary>
        /// A very simple and dumb cache manager.  This looks for when there are more
        /// than 100 channels open, since making a MapIdToChannels.Values call generates a 
        /// new ArrayList, and hened creates garbage.  If there are too many channels,
        /// a slow recursive algorithm removes the oldest channel (based on last activity
        /// time) from the hashtable.  This channel is left to expire off Splitstream's own
        /// references.  Almost certainly there is a better way of doing this; but this way
        /// works and is fast for the expected most common case of less than 100 channels
        /// at the same time.
        /// Pruning old channels is required in the case where a lot of nodes are started
        /// simultaneously, or where going offline for a while causes Pastry to probe
        /// existing connections.
        /// </summary>
        private void PruneOldChannels()
        {
            try
            {
                if (mapNodeIdToChannel.Count > 100)
                {
                    string oldestSoFar = null;
                    foreach (string key in mapNodeIdToChannel.Keys)
                    {
                        if (oldestSoFar == null)
                        {
                            oldestSoFar = key;
                        }
                        else
                        {
                            if (((NodeChannel)mapNodeIdToChannel[key]).GetLastActivity < ((NodeChannel)mapNodeIdToChannel[oldestSoFar]).GetLastActivity)
                            {
                                oldestSoFar = key;
                            }
                        }
                    }
                    if (oldestSoFar != null)
                    {
                        mapNodeIdToChannel.Remove(oldestSoFar);
                        PruneOldChannels();
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("An unhandled exception was thrown while the udpcomms was running (PruneOldChannels).", e);

            }
        }

        /// <summary>
        /// Called when a channel closes.
        /// </summary>
        /// <param name="channelID"></param>
        private void ChannelHasClosed(string channelID)
        {
            if (mapNodeIdToChannel.Contains(channelID))
                mapNodeIdToChannel.Remove(channelID);
            channelID = channelID.Insert(channelID.Length / 2, "-");
            channelID = channelID + ".log";
            try
            {
                if (File.Exists(CommsConsts.NAT_LOG_FOLDER + "/" + channelID))
                {
                    File.Delete(CommsConsts.NAT_LOG_FOLDER + "/" + channelID);
                }
            }
            catch (Exception e)
            {
                log.Debug("Problem removing defunct NAT log file: " + channelID + ".", e);
            }

        }

        /// <summary>
        /// Calculates "distance" between the two passed addresses using the
        /// IP address only and ignoring the port.
        /// </summary>
        /// <param name="a">the first IP address</param>
        /// <param name="b">the second IP address</param>
        /// <returns>the distance between the two addresses</returns>
        public int Distance(NodePhysicalAddress a, NodePhysicalAddress b)
        {
            URIAddress nodeOneAddress = (URIAddress)a;
            URIAddress nodeTwoAddress = (URIAddress)b;

            throw new Exception("Distance should not be called on the runtime");
        }

        /// <summary> Return the physical address picked from the closest relay
        /// </summary>
        /// <param name="addr">the physical address to compare against</param>
        /// <returns>the topologically closest address from the cache of
        /// potentially hundreds of them</returns>
        public NodePhysicalAddress GetClosest(NodePhysicalAddress addr)
        {

            throw new Exception("GetClosest should not be called on the runtime");
        }

        /// <summary>
        /// If possible, return 'num' nodes which are the closest to 'node' 
        /// according to the topology. This is used by the splitstream topology
        /// protocols.
        /// </summary>
        /// <param name="node">the node to return others relative to</param>
        /// <param name="num">the number of nodes in the cache to pick in this way</param>
        /// <returns></returns>
        public NodePhysicalAddress[] GetSetNthClosest(NodePhysicalAddress node,
            int num)
        {
            throw new Exception("GetSetNthClosest should not be called on the runtime");
        }

        /// <summary>
        /// Register a callback at a given time
        /// </summary>
        /// <param name="time">the time in milliseconds to do a callback at</param>
        /// <param name="node">the Node to deliver the callback to</param>
        public void RegisterTimer(long time, Node node)
        {
            msgQueue.Add(new prironix.Messages.TimerMsg(node, time));
        }

        /// <summary>
        /// Return the current time 
        /// </summary>
        /// <returns>the current time in milliseconds</returns>
        public long TimeNow()
        {
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Just kill things
        /// </summary>
        public void Dispose()
        {
        }
        /// <summary>
        /// If we are De-Serializing a nodePhysicalAddress object, we need to replace 
        /// it with a URIAddress object.  
        /// </summary>
        /// <param name="type">The type of potential object</param>
        /// <returns>the actual type</returns>
        static private Type SerializationTypeFilterHelper(Type type)
        {
            if (type.Equals(typeof(NodePhysicalAddress)))
            {
                return typeof(URIAddress);
            }
            return type;
        }

        /// <summary>
        /// Get a copy of the static routes hashtable.  This table allows us to find an
        /// IPv4 address associated with a particular node, making it possible to explicitly
        /// route an event to a particular node.  Currently this is used to dynamically route
        /// packages around for downloading etc without the inconvenience of actually going 
        /// through something else like Splitstream or JXTA (where cost tables must be determined
        /// by Splitstream)
        /// </summary>
        public Hashtable StaticRoutes
        {
            get { return staticRoutes; }
        }

        /// <summary>
        /// Populates the static routes hashtable,  allowing us to find an
        /// IPv4 address associated with a particular node, making it possible to explicitly
        /// route an event to a particular node.
        /// </summary>
        public void PopulateStaticRoutes()
        {
            try
            {
                log.Info("Populating static routes.");
                staticRoutes = StaticRouteReaderWinConfig.Read(CommsConsts.STATIC_ROUTES_FILE);
            }
            catch (Exception e)
            {
                log.Debug("Could not populate static routes.", e);
                staticRoutes = new Hashtable();
                throw e;
            }
        }

        /// <summary>
        /// Checks to see if a node is known (to be connected) to this current node.
        /// </summary>
        /// <param name="node">the node id which might be known</param>
        /// <returns>true if known, false otherwise</returns>
        public bool KnowsNodeId(NodeId node)
        {
            return mapNodeIdToChannel.ContainsKey(commsLocalNode.NodeId.ToString() + node.ToString());
        }

        /// <summary>
        /// Checks to see if nat process is finished
        /// </summary>
        /// <param name="node">the node id which might be known</param>
        /// <returns>true if known and finished the nat process, false otherwise</returns>
        public bool FinishedNat(NodeId node)
        {
            if (this.KnowsNodeId(node))
            {
                return ((NodeChannel)mapNodeIdToChannel[commsLocalNode.NodeId.ToString() + node.ToString()]).finishedImproving;
            }
            else
            {
                log.Error("Unknown node (FinishedNat)");
                return false;
            }
        }
        public bool IsDirectConnection(NodeId node)
        {
            if (this.KnowsNodeId(node))
            {
                return ((NodeChannel)mapNodeIdToChannel[commsLocalNode.NodeId.ToString() + node.ToString()]).isDirect;
            }
            else
            {
                log.Error("Unknown node (IsDirectConnection)");
                return false;
            }
        }
    }
}
