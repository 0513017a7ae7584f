using System;
using System.Net;
using System.Collections;
using System.Threading;
using System.IO;
using log4net;
using System.Reflection;
using System.Security.Cryptography;
using Pelbeza.Sys.FastSerializer;
using Pelbeza.SplitStream.Provider;
using AnnealingStream;
using System.Diagnostics;
using System.Net.Sockets;

namespace prironix
{
    /// <summary>
    /// Encapsulates a channel between one nodes local socket and a single end point. A Node Channel is created when a message 
    /// is sent using the custom transport layer and no channel already exists to the destination node id.
    /// </summary>
    internal class NodeChannel
    {
        /// <summary>
        /// An event handler signature, to be used when a channel has received an object sent via SendObject.
        /// </summary>
        public delegate void MsgEventHandler(NodeChannel c, object o);
        
        /// <summary>
        /// Logger for this class.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Constants
        //Channel states when only IPv6 or only IPv4 is supported locally
        private const int STATE_TRY_NOTHING = 0;
        public const int STATE_NEW = STATE_TRY_NOTHING;
        /// <summary>
        /// Comms failure states: after joining, and once the relay stops answering.
        /// </summary>
        public const int NOWHERE_NAT = CommsManager.CommsFailureStates.WaitingForServerRestart;
        public const int RELAY_FAILED_NAT = CommsManager.CommsFailureStates.RestartingClient;
        private const int STATE_TUNNEL_IPV6 = 1;
        private const int STATE_TRYING_IPV6 = 2;
        private const int STATE_IMPROVED_IPV6 = 3;
        private const int STATE_TRY_IPV6 = 4;
        private const int STATE_IMPROVED_IPV6_REVERSE = 5;
        private const int STATE_TUNNEL_IPV4 = 6;
        private const int STATE_TRYING_IPV4_LAN = 7;
        private const int STATE_IMPROVED_IPV4_LAN = 8;
        private const int STATE_TRY_IPV4_LAN = 9;
        private const int STATE_TRYING_IPV4_PUBLIC = 10;
        private const int STATE_IMPROVED_IPV4_PUBLIC = 11;
        private const int STATE_TRY_IPV4_PUBLIC = 12;
        private const int STATE_TRYING_IPV4_FULLCONE = 13;
        private const int STATE_IMPROVED_IPV4_FULLCONE = 14;
        private const int STATE_IMPROVED_IPV4_FULLCONE_REVERSE = 15;
        //Channel states when both IPv6 and IPv4 are supported locally
        private const int STATE_DUAL_TUNNEL_IPV4 = 16;
        private const int STATE_DUAL_TUNNEL_IPV6 = 17;
        private const int STATE_DUAL_TRYING_IPV4_LAN = 18;
        private const int STATE_DUAL_IMPROVED_IPV4_LAN = 19;
        private const int STATE_DUAL_TRY_IPV4_LAN = 20;
        private const int STATE_DUAL_TRYING_IPV4_PUBLIC = 21;
        private const int STATE_DUAL_IMPROVED_IPV4_PUBLIC = 22;
        private const int STATE_DUAL_TRY_IPV4_PUBLIC = 23;
        private const int STATE_DUAL_TRYING_IPV4_FULLCONE = 24;
        private const int STATE_DUAL_IMPROVED_IPV4_FULLCONE = 25;
        private const int STATE_DUAL_IMPROVED_IPV4_FULLCONE_REVERSE = 26;
        private const int STATE_DUAL_TRYING_IPV6 = 27;
        private const int STATE_DUAL_IMPROVED_IPV6 = 28;
        private const int STATE_DUAL_TRY_IPV6 = 29;
        private const int STATE_DUAL_IMPROVED_IPV6_REVERSE = 30;

        //Message types
        private const int MESSAGE_TYPE_CON = 0;
        private const int MESSAGE_TYPE_HEARTBEAT = 3;
        private const int MESSAGE_TYPE_HEARTBEATREPLY = 4;
        private const int MESSAGE_TYPE_ACK = 5;
        private const int MESSAGE_TYPE_DIRECT_IPV6_PASSWORD = 10;
        private const int MESSAGE_TYPE_DIRECT_IPV6_ACKPASSWORD = 11;
        private const int MESSAGE_TYPE_DIRECT_IPV6_FINALPASSWORD = 12;
        private const int MESSAGE_TYPE_DIRECT_IPV6_PASSWORD_ACK = 13;
        private const int MESSAGE_TYPE_DIRECT_IPV6_PASSWORD_ACK_REVERSE = 14;
        private const int MESSAGE_TYPE_DIRECT_IPV6_PASSWORD_ACK_REVERSE_CONFIRM = 15;
        private const int MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD = 16;
        private const int MESSAGE_TYPE_DIRECT_IPV4_LAN_ACKPASSWORD = 17;
        private const int MESSAGE_TYPE_DIRECT_IPV4_LAN_FINALPASSWORD = 18;
        private const int MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD_ACK = 19;
        private const int MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD_ACK_REVERSE = 20;
        private const int MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD_ACK_REVERSE_CONFIRM = 21;
        private const int MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD = 22;
        private const int MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_ACKPASSWORD = 23;
        private const int MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_FINALPASSWORD = 24;
        private const int MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD_ACK = 25;
        private const int MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD_ACK_REVERSE = 26;
        private const int MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD_ACK_REVERSE_CONFIRM = 27;
        private const int MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD = 28;
        private const int MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_ACKPASSWORD = 29;
        private const int MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_FINALPASSWORD = 30;
        private const int MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD_ACK = 31;
        private const int MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD_ACK_REVERSE = 32;
        private const int MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD_ACK_REVERSE_CONFIRM = 33;
        private const int MESSAGE_TYPE_RELAY_SENDTO = 50;
        private const int MESSAGE_TYPE_SPLITSTREAM_SEND = 100;

        //Packet sequence types
        private const int SEQUENCE_ALL_OUTER_PACKET = 0;
        private const int SEQUENCE_FIRST_PACKET = 1;
        private const int SEQUENCE_LAST_PACKET = 2;
        private const int SEQUENCE_MIDDLE_PACKET = 3;

        //Header and password sizes in bytes
        private const int COMMON_HEADER_SIZE = 36;
        private const int PASTRY_HEADER_SIZE = 5;
        private const int DIRECT_IPV6_PASSWORD_BYTES = 16;
        private const int DIRECT_IPV4_LAN_PASSWORD_BYTES = 16;
        private const int DIRECT_IPV4_PUBLIC_PASSWORD_BYTES = 16;

        //Attempts and timings
        private const int NAT_ATTEMPTS = 5;
        private const long NAT_SUCCESS_TIMEOUT = 2000L;
        private const long CHANNEL_MAINTENANCE = 5000L;
        private const long CHANNEL_BEATING = 20000L;
        private const long VERIFY_ACK = 2000L;
        private const long CHANNEL_BEAT_SEND_HISTORY = 200000000L;
        private const long CHANNEL_INACTIVITY_TIMEOUT = 1200000000L;

        //Received event types
        private const int EVENT_NO_SPECIAL = 0;
        private const int EVENT_SPLITSTREAM_PUBLISH = 100;
        #endregion

        /// <summary>
        /// A queue of background messages to have the channel examine it's state.
        /// </summary>
        private LocalMessageQueue msgQueue;
        /// <summary>
        /// A helper class that takes care of some special requirements for sending splitstream publish messages.
        /// </summary>
        private SpecialEventHelper specialEventHelper;
        /// <summary>
        /// A writer for writing to a log file about NAT behavior for this channel:  Only used when NAT logging is enabled.
        /// </summary>
        private TextWriter logWriter;
        /// <summary>
        /// The last time some incomming activity was registered.
        /// </summary>
        private DateTime lastActivityIn;
        /// <summary>
        /// The last time some outgoing activity was performed.
        /// </summary>
        private DateTime lastActivityOut;
        /// <summary>
        /// Monitors sequence number rates of incomming messages.
        /// </summary>
        public LossMonitor lossMon;
        /// <summary>
        /// True when we are not a broadcaster, but we know who is.
        /// </summary>
        public bool isPublisher;
        /// <summary>
        /// The number of bytes sent on this channel.
        /// </summary>
        public int bytesSent;
        /// <summary>
        /// The number of bytes received from this channel.
        /// </summary>
        public int bytesReceived;
        /// <summary>
        /// A conuter to how many heartbeats have been sent out without the receipt of a replay.
        /// </summary>
        private int awaitingHeartbeatReply;
        /// <summary>
        /// The server we have used to connect with the other node.
        /// </summary>
        private MultiSocketServer mySockServer;
        /// <summary>
        /// The node id of our node.
        /// </summary>
        private string myNodeId;
        /// <summary>
        /// The node id of the node we are connected to.
        /// </summary>
        public string epNodeId;
        /// <summary>
        /// Keeps track of outgoing message numbers which counts from 0 going up and rolls over again to 0.
        /// </summary>
        private int messageNumber;
        /// <summary>
        /// An ArrayList of MessageAssemblers containing a corresponding message.  Used when reconstructing a message from chunks.
        /// </summary>
        private ArrayList receivingMessages;
        /// <summary>
        /// All our network addresses with which to connect to/accept connections of.
        /// </summary>
        private NodeIdAddressBind myAddressBind;
        /// <summary>
        /// All the network addresses of the node we are connecting to.
        /// </summary>
        private NodeIdAddressBind EPaddressBind;
        /// <summary>
        /// The "epNodeId" node's IPv6 address.
        /// </summary>
        private IPEndPoint ipv6EP;
        /// <summary>
        /// The "epNodeId" node's IPv4 public address.
        /// </summary>
        private IPEndPoint ipv4PublicEP;
        /// <summary>
        /// The "epNodeId" node's IPv4 local (LAN) address.
        /// </summary>
        private IPEndPoint ipv4LocalEP;
        /// <summary>
        /// The IPv4 endpoint of the relaying node.
        /// </summary>
        private IPEndPoint relayIPv4EP;
        /// <summary>
        /// The IPv6 endpoint of the relaying node.
        /// </summary>
        private IPEndPoint relayIPv6EP;
        /// <summary>
        /// The endpoint we are sending things to.  DO NOT ALTER DIRECTLY: ALTER VIA SENDEP PROPERTY!!!
        /// </summary>
        private IPEndPoint DO_NOT_ALTER_sendEP_DO_NOT_ALTER;
        /// <summary>
        /// UDP datagrams bigger than the MTU cause IP fragmentation allowing the possiblity of the
        /// loss of an union datagram that would cause an entire larger packet to be lost.  To overcome
        /// this problem we send packets that will fit inside a single packet.
        /// </summary>
        private int packetSize;
        /// <summary>
        /// Keeps a list of UDP transmission sizes that succeed:  This process helps to determine the correct packet size.
        /// </summary>
        private ArrayList successPackets;
        /// <summary>
        /// Keeps a list of UDP transmission sizes that fail:  This process helps to determine the correct packet size.
        /// </summary>
        private ArrayList failedPackets;
        /// <summary>
        /// Keeps track of the current hole punching method.
        /// </summary>
        private int currentState;
        /// <summary>
        /// Counter for how many attempts at directly communicating with an already known ipv6
        /// address are performed.
        /// </summary>
        private int directAttempts;
        /// <summary>
        /// Counter for how many attempts at directly communicating with an already known ipv4
        /// private (LAN) address are performed.
        /// </summary>
        private int lanAttempts;
        /// <summary>
        /// Counter for how many attempts at directly communicating with an already known ipv4
        /// public (outside NAT address) address are performed.
        /// </summary>
        private int publicAttempts;
        /// <summary>
        /// Counter for how many attempts at directly communicating with an already known ipv4
        /// public (outside NAT address) address are performed using full cone hole punching
        /// technique.
        /// </summary>
        private int fullconeAttempts;
        /// <summary>
        /// Contains the password sent out as part of a hole punching method.
        /// </summary>
        private byte[] password;
        /// <summary>
        /// Contains the password received as part of a hole punching method.
        /// </summary>
        private byte[] passwordReceived;
        /// <summary>
        /// Contains the ACK password sent out as part of a hole punching method.
        /// </summary>
        private byte[] ACKpassword;
        /// <summary>
        /// Contains the ACK password received as part of a hole punching method.
        /// </summary>
        private byte[] ACKpasswordReceived;
        /// <summary>
        /// Whether or not to expect ACKs from received packets:  This is switched on
        /// if an ACK is received during the sending stage.
        /// </summary>
        private bool expectACKs;
        /// <summary>
        /// A list of packets awaiting ACKs.
        /// </summary>
        private Hashtable awaitingACK;
        /// <summary>
        /// Access member for private variable lastActivity.
        /// </summary>
        public DateTime GetLastActivity
        {
            get
            {
                if (lastActivityIn > lastActivityOut)
                    return lastActivityIn;
                else
                    return lastActivityOut;
            }
        }
        /// <summary>
        /// Accessor for myNodeId
        /// </summary>
        public String GetMyNodeID
        {
            get
            {
                return myNodeId;
            }
        }
        /// <summary>
        /// The destination of this connection.  Keeps the endpoint in sync with the event helper.
        /// Could be NULL if there is no where to send it at the moment.
        /// </summary>
        public IPEndPoint SENDEP
        {
            get
            {
                return DO_NOT_ALTER_sendEP_DO_NOT_ALTER;
            }
            set
            {
                DO_NOT_ALTER_sendEP_DO_NOT_ALTER = value;
                if (specialEventHelper != null)
                    specialEventHelper.UpdateEndPoint(DO_NOT_ALTER_sendEP_DO_NOT_ALTER);
            }
        }
        /// <summary>
        /// Acccessor for currentState
        /// </summary>
        public int GetState
        {
            get { return currentState; }
        }
        /// <summary>
        /// An event that is raised when a message has been received from the EP node.
        /// </summary>
        public event MsgEventHandler OnReceiveObject;
        /// <summary>
        /// An event handler that should be triggered if the connection is abandoned.
        /// </summary>
        private event ChannelClosedEventHandler OnChannelClosed;
        /// <summary>
        /// An event to trigger when a NAT mapping between last communication would not stay
        /// alive, and the relaying node is still being used.
        /// </summary>
        public event PoorConnectionEventHandler OnPoorConnection;
        /// <summary>
        /// An event to trigger when a NAT mapping between was improved and the connection
        /// is now communicating using the remote nodes real IP endpoint address.
        /// </summary>
        public event NATImprovedConnectionEventHandler OnNATConnectionImprovement;
        /// <summary>
        /// Whether or not to log NAT activity for this channel.  Setting this property
        /// to true will immediately create or overwrite a logfile in a folder called
        /// "NATLogs" in the programs default folder.  This logfile is named myNodeId-epNodeId.log.
        /// The file will be removed at each run (the first time the logging is set to enabled)
        /// followed by log entries as new information is discovered.
        /// </summary>
        public bool SetLogNat
        {
            get
            {
                return logNat;
            }
            set
            {
                bool success = true;
                if (myNodeId != null && epNodeId != null)
                {
                    if (value == true)
                    {
                        //Create or append log entry
                        try
                        {
                            string dirStr = CommsConsts.NAT_LOG_FOLDER + @"/";
                            string fileStr = myNodeId.ToString() + "-" + epNodeId.ToString() + ".log";
                            //Create a new folder if necessary
                            if (!Directory.Exists(dirStr))
                            {
                                Directory.CreateDirectory(dirStr);
                            }
                            //Create a new log file
                            logWriter = new StreamWriter(dirStr + fileStr);
                            logWriter.WriteLine(DateTime.Now.ToString() + " : Started NAT logging.");
                            logWriter.Close();
                        }
                        catch(Exception e) //Might fail if the directory or file is in use
                        {
                            success = false;
                            log.Debug("There was a problem creating the logfile for this channel.", e);
                        }
                    }
                }
                if (success)
                    logNat = value;
                else
                    logNat = false;
            }
        }
        /// <summary>
        /// Whether or not to log NAT activity for this node channel
        /// </summary>
        private bool logNat;
        /// <summary>
        /// Specifies if the Node Channel has finished tunneling.
        /// </summary>
        private bool poorConnection = false;
        /// <summary>
        /// Specifies if the Node Channel has finished NAT hole punching.
        /// </summary>
        public bool finishedImproving = false;
        /// <summary>
        /// Specifies if the Node Channel is sending directly or not.
        /// </summary>
        public bool isDirect = false;
        /// <summary>
        /// Used for thread safety
        /// </summary>
        private object padlock = new object();

        /// <summary>
        /// Constructor:  This method creates a node channel for us to be able to talk to this node.
        /// </summary>
        /// <param name="server">Our server that we use to talk to this node.</param>
        /// <param name="queue">A queue for messages about channel state checking.</param>
        /// <param name="myAddrBind">Our network address.</param>
        /// <param name="EPAddrBind">Their network addresses.</param>
        /// <param name="myID">Our global node id.</param>
        /// <param name="EPNID">Their global node id.</param>
        /// <param name="onClose">The event to trigger when the connection is to be closed.  Can be null if we are not the creator of this instance.</param>
        /// <param name="startMessageNo">The start message number, which is then incremented.</param>
        public NodeChannel(MultiSocketServer server, LocalMessageQueue queue, NodeIdAddressBind myAddrBind, NodeIdAddressBind EPAddrBind, string myID, string EPNID, ChannelClosedEventHandler onClose, ref int startMessageNo)
        {
            currentState = STATE_TRY_NOTHING;
            isPublisher = false;
            lossMon = new LossMonitor();
            directAttempts = 0;
            lanAttempts = 0;
            publicAttempts = 0;
            fullconeAttempts = 0;
            password = null;
            passwordReceived = null;
            ACKpassword = null;
            ACKpasswordReceived = null;

            msgQueue = queue;
            bytesSent = 0;
            bytesReceived = 0;
            awaitingHeartbeatReply = 0; //We don't have to wait for a heartbeat reply to start sending other messages.

            messageNumber = startMessageNo;
            startMessageNo = (startMessageNo + 1) % ushort.MaxValue;
            
            mySockServer = server;
            packetSize = 1400; //Initial conservative value
            myAddressBind = myAddrBind;
            EPaddressBind = EPAddrBind;
            myNodeId = myID;
            epNodeId = EPNID;

            //Create a special events helper to take care of sending splitstream publish messages (special case, big message)
            specialEventHelper = new SpecialEventHelper(mySockServer,SENDEP,myNodeId,epNodeId);

            if (EPaddressBind != null)
            {
                //Work out where we can get to and initialise the send endpoint
                ipv6EP = ((URIAddress)EPaddressBind.GetAddress).IPv6EndPoint;
                ipv4PublicEP = ((URIAddress)EPaddressBind.GetAddress).IPv4PublicEndPoint;
                ipv4LocalEP = ((URIAddress)EPaddressBind.GetAddress).IPv4LocalEndPoint;
                relayIPv4EP = ((URIAddress)EPaddressBind.GetAddress).RelayIPv4EndPoint;
                relayIPv6EP = ((URIAddress)EPaddressBind.GetAddress).RelayIPv6EndPoint;
            }
            else
            {
                //We will perform a receive only connection
                ipv6EP = null;
                ipv4PublicEP = null;
                ipv4LocalEP = null;
                relayIPv4EP = null;
                relayIPv6EP = null;
            }
            //Set the default send point to null
            SENDEP = null;
            //If we have a valid connection to attempt (even if only an external endpoint) then set the send endpoint and state
            if (ipv6EP != null || ipv4PublicEP != null || ipv4LocalEP != null || relayIPv4EP != null || relayIPv6EP != null)
            {
                SetSendEPAndState(); //Sets the send endpoint and state based on what the best path seems to be (based on what sockets we have and how far away the node is)
            }
            //Initialise the packet resizing members
            successPackets = new ArrayList();
            failedPackets = new ArrayList();
            //Initialise the ACK packet checking members
            expectACKs = false;
            awaitingACK = new Hashtable();

            receivingMessages = new ArrayList();
            if (onClose != null)
                OnChannelClosed += onClose;
            ImproveConnection(); //Conclude what state the channel should exist in

            //Queue a maintenance messages
            msgQueue.Add(new prironix.Messages.ChannelMaintenanceMessage(String.Concat(myNodeId,epNodeId),CHANNEL_MAINTENANCE));
            //Queue a heartbeat message
            msgQueue.Add(new prironix.Messages.ChannelHeartbeatMessage(String.Concat(myNodeId, epNodeId), CHANNEL_BEATING));
           
            //NAT logging stays off until it is enabled
            logNat = false;
            logWriter = null;

            //Initialise the last activity time
            lastActivityIn = DateTime.Now;
            lastActivityOut = DateTime.Now;
        }

        /// <summary>
        /// Adds a message to a nat log file for this connection if it exists.
        /// </summary>
        /// <param name="message"></param>
        private void addNatLogMessage(string message)
        {
            if (logNat && myNodeId != null && epNodeId != null)
            {
                //Write to logfile if possible
                try
                {
                    StreamWriter file = File.AppendText(CommsConsts.NAT_LOG_FOLDER + "/" + myNodeId.ToString() + "-" + epNodeId.ToString() + ".log");
                    file.WriteLine(DateTime.Now.ToString() + " : " + message);
                    file.Close();
                }
                catch(Exception e)
                {
                    log.Debug("Error writing to NAT log file:", e);
                }
            }
        }

        /// <summary>
        /// Mutates a receive only connection (no send capabilities) into a full duplex connection.
        /// </summary>
        /// <param name="myAddrBind">The network addresses bind for this node.</param>
        /// <param name="EPAddrBind">The network addresses bind for the remote node.</param>
        public void UpgradeFromReceiveOnly(NodeIdAddressBind myAddrBind, NodeIdAddressBind EPAddrBind)
        {
            myAddressBind = myAddrBind;
            EPaddressBind = EPAddrBind;
            if (EPaddressBind != null)
            {
                //Work out where we can get to and initialise the send endpoint
                ipv6EP = ((URIAddress)EPaddressBind.GetAddress).IPv6EndPoint;
                ipv4PublicEP = ((URIAddress)EPaddressBind.GetAddress).IPv4PublicEndPoint;
                ipv4LocalEP = ((URIAddress)EPaddressBind.GetAddress).IPv4LocalEndPoint;
                relayIPv4EP = ((URIAddress)EPaddressBind.GetAddress).RelayIPv4EndPoint;
                relayIPv6EP = ((URIAddress)EPaddressBind.GetAddress).RelayIPv6EndPoint;
            }
            else
            {
                //We will perform a receive only connection
                ipv6EP = null;
                ipv4PublicEP = null;
                ipv4LocalEP = null;
                relayIPv4EP = null;
                relayIPv6EP = null;
            }
            SetSendEPAndState(); //Sets the send endpoint and state based on what the best path seems to be (based on what sockets we have and how far away the node is)
            ImproveConnection(); //Conclude what state the channel should exist in
        }

        /// <summary>
        /// Sets the send endpoint SENDEP and state if the remote node is reachable.
        /// </summary>
        private void SetSendEPAndState()
        {
            //Sets the send endpoint of this connection and it's state
            if (mySockServer.Supports(AddressFamily.InterNetworkV6) && mySockServer.Supports(AddressFamily.InterNetwork))
            {
                //Try and get the greater reach, not neccessarily speed (ipv4 over ipv6).
                if (epNodeId == null)
                {
                    if (ipv4PublicEP != null)
                    {
                        SENDEP = ipv4PublicEP;
                        currentState = STATE_DUAL_TRY_IPV4_PUBLIC;
                    }
                    else if (ipv6EP != null)
                    {
                        SENDEP = ipv6EP;
                        currentState = STATE_DUAL_TRY_IPV6;
                    }
                    else if (ipv4LocalEP != null)
                    {
                        SENDEP = ipv4LocalEP;
                        currentState = STATE_DUAL_TRY_IPV4_LAN;
                    }
                    else
                    {
                        throw new Exception("No usable endpoint");
                    }
                }
                else
                {
                    //A dial up connection:
                    if (relayIPv4EP != null)
                    {
                        SENDEP = relayIPv4EP;
                        currentState = STATE_DUAL_TUNNEL_IPV4;
                    }
                    else if (relayIPv6EP != null)
                    {
                        SENDEP = relayIPv6EP;
                        currentState = STATE_DUAL_TUNNEL_IPV6;
                    }
                    else
                    {
                        throw new Exception("No usable endpoint");
                    }
                }
            }
            else if (mySockServer.Supports(AddressFamily.InterNetworkV6))
            {
                //This means there is no way we have an ipv4 address otherwise we would use the ipv4 server. This means we don't need to worry about a public address, only ipv6.
                if (epNodeId == null)
                {
                    if (ipv6EP != null)
                    {
                        SENDEP = ipv6EP;
                        currentState = STATE_TRY_IPV6;
                    }
                    else
                    {
                        throw new Exception("No usable endpoint");
                    }
                }
                else
                {
                    //A dial up connection:
                    if (relayIPv6EP != null)
                    {
                        SENDEP = relayIPv6EP;
                        currentState = STATE_TUNNEL_IPV6;
                    }
                    else
                    {
                        throw new Exception("No usable endpoint");
                    }
                }
            }
            else if (mySockServer.Supports(AddressFamily.InterNetwork))
            {
                //We are on an ipv4 network
                if (epNodeId == null)
                {
                    //We can try connect directly using various techniques
                    if (ipv4PublicEP != null)
                    {
                        SENDEP = ipv4PublicEP;
                        currentState = STATE_TRY_IPV4_PUBLIC;
                    }
                    else if (ipv4LocalEP != null)
                    {
                        SENDEP = ipv4LocalEP;
                        currentState = STATE_TRY_IPV4_LAN;
                    }
                    else
                    {
                        throw new Exception("No usable endpoint");
                    }
                }
                else
                {
                    if (relayIPv4EP != null)
                    {
                        SENDEP = relayIPv4EP;
                        currentState = STATE_TUNNEL_IPV4;
                    }
                    else
                    {
                        throw new Exception("No usable endpoint");
                    }
                }
            }
            else
            {
                throw new Exception("No supported socket available.");
            }
            if (logNat)
            {
                addNatLogMessage("SetSendEPAndState: state set to: " + TransportStates.GetUserFriendlyString(currentState));
            }
        }

        /// <summary>
        /// A private method that sends out bytes on the appropriate socket.
        /// </summary>
        /// <param name="message">Message bytes to send.</param>
        /// <param name="ep">Address to send them to.</param>
        private void Send(byte[] message, EndPoint ep)
        {
            if (ep != null)
            {
                //If the address is a relay service and we don't know if this addresses
                //this mapping will handle a message of this length then require a SENDTO
                if ((ep == relayIPv4EP || ep == relayIPv6EP) && !RelayCache.Instance.IsContactable(ep))
                {
                    //We need to encapuslate the message in a SENDTO header and send it to our relay service
                    //Create a relay SENDTO header addressed to the target node's relay address
                    byte[] m_relayHead = PacketHelper.CreateCommonHeader(null, null, MESSAGE_TYPE_RELAY_SENDTO, false);
                    //Create a memory stream for the whole packet
                    MemoryStream relayStrm = new MemoryStream();
                    //Add the SENDTO header
                    using (BinaryWriter w1 = new BinaryWriter(relayStrm))
                    {
                        relayStrm.Write(m_relayHead, 0, m_relayHead.Length);
                        //Write the relay send to address (the destination to which we want to send to)
                        w1.Write(relayIPv4EP.Address.GetAddressBytes());
                        w1.Write(relayIPv4EP.Port);
                        //Write the original message
                        w1.Write(message);
                    }
                    //Work out our relay address to which the target relay address we are sending to should return the message
                    if (((URIAddress)myAddressBind.GetAddress).IPv4LocalEndPoint != null)
                    {
                        //Send actual message
                        mySockServer.Send(relayStrm.ToArray(), ((URIAddress)myAddressBind.GetAddress).RelayIPv4EndPoint);
                    }
                    else
                    {
                        //Send actual message
                        mySockServer.Send(relayStrm.ToArray(), ((URIAddress)myAddressBind.GetAddress).RelayIPv6EndPoint);
                    }
                }
                else
                {
                    //Just use the socket server as normal
                    mySockServer.Send(message, ep);
                }
            }
        }

        /// <summary>
        /// A method that assesses the maintenance of the channel.
        /// </summary>
        public void Maintain()
        {
            if (myNodeId != null && epNodeId != null)
            {
                log.Debug("Running channel maintenance for channel " + myNodeId + epNodeId);
            }

            //Close the channel if it has been inactive for too long
            if (DateTime.Now.Ticks - GetLastActivity.Ticks > CHANNEL_INACTIVITY_TIMEOUT && epNodeId != null && OnChannelClosed != null)
                OnChannelClosed(myNodeId + epNodeId);
            
            //Reset the packet size samples once enough have been gathered
            lock (awaitingACK)
            {
                if (failedPackets.Count + successPackets.Count >= 50)
                {
                    //Reset samples
                    failedPackets.Clear();
                    successPackets.Clear();
                }
            }
            //Queue a maintenance messages
            msgQueue.Add(new prironix.Messages.ChannelMaintenanceMessage(String.Concat(myNodeId, epNodeId), CHANNEL_MAINTENANCE));
        }

        /// <summary>
        /// Attempts to send a HEARTBEAT message to confirm a connection is alive.
        /// </summary>
        public void Beat()
        {
            if (awaitingHeartbeatReply >= 3 && OnChannelClosed != null && myNodeId != null && epNodeId != null && SENDEP != null)
            {
                //Node is MIA
                OnChannelClosed(String.Concat(myNodeId, epNodeId));
            }
            else
            {
                //Send out a heartbeat message if the last sent activity went beyond the beat time
                if (DateTime.Now.Ticks - lastActivityOut.Ticks >= CHANNEL_BEAT_SEND_HISTORY)
                {
                    byte[] beathead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_HEARTBEAT, false);
                    Send(beathead, SENDEP);
                    if (epNodeId != null)
                        log.Debug("Sent hearbeat to " + epNodeId);

                    awaitingHeartbeatReply++;
                }
            }

            //Queue a heartbeat message
            msgQueue.Add(new prironix.Messages.ChannelHeartbeatMessage(String.Concat(myNodeId, epNodeId), CHANNEL_BEATING));
        }

        /// <summary>
        /// Called when a HEARTBEAT message is received.  Replies with a HEARTBEATREPLY messages.
        /// </summary>
        /// <param name="from">The endpoint the message was received from.</param>
        public void BeatReceived(IPEndPoint from)
        {
            //Send out a heartbeat reply message
            byte[] beatreplyhead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_HEARTBEATREPLY, false);
            if (SENDEP != null)
            {
                Send(beatreplyhead, SENDEP);
            }
            else
            {
                Send(beatreplyhead, from);
            }
            if (epNodeId != null)
                log.Debug("Sent hearbeat reply to " + epNodeId);
        }

        /// <summary>
        /// Called when a HEARTBEATREPLY message is received.
        /// </summary>
        public void BeatReplyReceived()
        {
            awaitingHeartbeatReply = 0;
            if (epNodeId != null)
                log.Debug("Received heartbeat reply from " + epNodeId);
        }

        /// <summary>
        /// Notifies the system that the connection has improved.
        /// </summary>
        private void NotifyNATImproved()
        {
            finishedImproving = true;
            isDirect = true;
            if (OnNATConnectionImprovement != null && EPaddressBind != null)
                OnNATConnectionImprovement(EPaddressBind);
        }

        /// <summary>
        /// Notifies the system that NAT hole punching failed.
        /// </summary>
        private void NotifyNatFailed()
        {
            finishedImproving = true;
            isDirect = false;
            if (!poorConnection && OnPoorConnection != null)
            {
                poorConnection = true;
                OnPoorConnection(EPaddressBind);
            }
        }

        /// <summary>
        /// A method to initiate the hole punching communication.
        /// </summary>
        public void ImproveConnection()
        {
            addNatLogMessage("Running ImproveConnection.  Current state = " + TransportStates.GetUserFriendlyString(currentState));
            switch (currentState)
            {
                case STATE_TRY_NOTHING:
                    break;
                //************************************** IPv6 only section
                case STATE_TUNNEL_IPV6:
                    currentState = STATE_TRYING_IPV6;
                    AttemptDirectIPv6Connection();
                    directAttempts++;
                    msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    break;
                case STATE_TRYING_IPV6:
                    if (directAttempts < NAT_ATTEMPTS)
                    {
                        //Try again
                        AttemptDirectIPv6Connection();
                        directAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        currentState = STATE_TUNNEL_IPV6;
                        //Try to backpedal
                        NotifyNatFailed();
                    }
                    break;
                case STATE_IMPROVED_IPV6:
                case STATE_TRY_IPV6:
                case STATE_IMPROVED_IPV6_REVERSE:
                    break;
                //************************************** IPv4 only section
                case STATE_TUNNEL_IPV4:
                    if (ipv4LocalEP != null && !ipv4LocalEP.Equals(ipv4PublicEP) && lanAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_TRYING_IPV4_LAN;
                        AttemptIPv4LanConnection();
                        lanAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && ipv4PublicEP.Equals(ipv4LocalEP) && publicAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_TRYING_IPV4_PUBLIC;
                        AttemptIPv4PublicConnection();
                        publicAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_TRYING_IPV4_FULLCONE;
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (SENDEP.Equals(relayIPv4EP))
                        {
                            currentState = STATE_TUNNEL_IPV4;
                            //Try to backpedal
                            NotifyNatFailed();
                        }
                    }
                    break;
                case STATE_TRYING_IPV4_LAN:
                    if (lanAttempts < NAT_ATTEMPTS)
                    {
                        AttemptIPv4LanConnection();
                        lanAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && ipv4PublicEP.Equals(ipv4LocalEP) && publicAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_TRYING_IPV4_PUBLIC;
                        AttemptIPv4PublicConnection();
                        publicAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_TRYING_IPV4_FULLCONE;
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (SENDEP.Equals(relayIPv4EP))
                        {
                            currentState = STATE_TUNNEL_IPV4;
                            //Try to backpedal
                            NotifyNatFailed();
                        }
                    }
                    break;
                case STATE_IMPROVED_IPV4_LAN:
                case STATE_TRY_IPV4_LAN:
                    break;
                case STATE_TRYING_IPV4_PUBLIC:
                    if (publicAttempts < NAT_ATTEMPTS)
                    {
                        AttemptIPv4PublicConnection();
                        publicAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_TRYING_IPV4_FULLCONE;
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (SENDEP.Equals(relayIPv4EP))
                        {
                            currentState = STATE_TUNNEL_IPV4;
                            //Try to backpedal
                            NotifyNatFailed();
                        }
                    }
                    break;
                case STATE_IMPROVED_IPV4_PUBLIC:
                case STATE_TRY_IPV4_PUBLIC:
                    break;
                case STATE_TRYING_IPV4_FULLCONE:
                    if (fullconeAttempts < NAT_ATTEMPTS)
                    {
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (SENDEP.Equals(relayIPv4EP))
                        {
                            currentState = STATE_TUNNEL_IPV4;
                            //Try to backpedal
                            NotifyNatFailed();
                        }
                    }
                    break;
                case STATE_IMPROVED_IPV4_FULLCONE:
                case STATE_IMPROVED_IPV4_FULLCONE_REVERSE:
                    break;
                //************************************** IPv6 and IPv4 section
                case STATE_DUAL_TUNNEL_IPV4:
                case STATE_DUAL_TUNNEL_IPV6:
                    if (ipv6EP != null)
                    {
                        currentState = STATE_DUAL_TRYING_IPV6;
                        AttemptDirectIPv6Connection();
                        directAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (ipv4LocalEP != null && !ipv4LocalEP.Equals(ipv4PublicEP) && lanAttempts < NAT_ATTEMPTS)
                        {
                            currentState = STATE_DUAL_TRYING_IPV4_LAN;
                            AttemptIPv4LanConnection();
                            lanAttempts++;
                            msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                        }
                        else if (ipv4PublicEP != null && ipv4PublicEP.Equals(ipv4LocalEP) && publicAttempts < NAT_ATTEMPTS)
                        {
                            currentState = STATE_DUAL_TRYING_IPV4_PUBLIC;
                            AttemptIPv4PublicConnection();
                            publicAttempts++;
                            msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                        }
                        else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                        {
                            currentState = STATE_DUAL_TRYING_IPV4_FULLCONE;
                            AttemptIPv4FullConeConnection();
                            fullconeAttempts++;
                            msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                        }
                        else
                        {
                            if (SENDEP.Equals(relayIPv4EP)) //The fallbacks have failed
                            {
                                currentState = STATE_DUAL_TUNNEL_IPV4;
                            }
                            else if (SENDEP.Equals(relayIPv6EP))
                            {
                                currentState = STATE_DUAL_TUNNEL_IPV6;
                            }
                            //Try to backpedal
                            NotifyNatFailed();
                        }
                    }
                    break;
                case STATE_DUAL_TRYING_IPV4_LAN:
                    if (lanAttempts < NAT_ATTEMPTS)
                    {
                        AttemptIPv4LanConnection();
                        lanAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && ipv4PublicEP.Equals(ipv4LocalEP) && publicAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_DUAL_TRYING_IPV4_PUBLIC;
                        AttemptIPv4PublicConnection();
                        publicAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_DUAL_TRYING_IPV4_FULLCONE;
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (SENDEP.Equals(relayIPv4EP)) //The fallbacks have failed
                        {
                            currentState = STATE_DUAL_TUNNEL_IPV4;
                        }
                        else if (SENDEP.Equals(relayIPv6EP))
                        {
                            currentState = STATE_DUAL_TUNNEL_IPV6;
                        }
                        else //The direct ipv6 path still works, only the ipv4 one failed
                        {
                            currentState = SENDEP.Equals(ipv6EP) ? STATE_DUAL_IMPROVED_IPV6 : STATE_DUAL_IMPROVED_IPV6_REVERSE;
                            break;
                        }
                        //Try to backpedal
                        NotifyNatFailed();
                    }
                    break;
                case STATE_DUAL_IMPROVED_IPV4_LAN:
                case STATE_DUAL_TRY_IPV4_LAN:
                    break;
                case STATE_DUAL_TRYING_IPV4_PUBLIC:
                    if (publicAttempts < NAT_ATTEMPTS)
                    {
                        AttemptIPv4PublicConnection();
                        publicAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_DUAL_TRYING_IPV4_FULLCONE;
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (SENDEP.Equals(relayIPv4EP)) //The fallbacks have failed
                        {
                            currentState = STATE_DUAL_TUNNEL_IPV4;
                        }
                        else if (SENDEP.Equals(relayIPv6EP))
                        {
                            currentState = STATE_DUAL_TUNNEL_IPV6;
                        }
                        else //The direct ipv6 path still works, only the ipv4 one failed
                        {
                            currentState = SENDEP.Equals(ipv6EP) ? STATE_DUAL_IMPROVED_IPV6 : STATE_DUAL_IMPROVED_IPV6_REVERSE;
                            break;
                        }
                        //Try to backpedal
                        NotifyNatFailed();
                    }
                    break;
                case STATE_DUAL_IMPROVED_IPV4_PUBLIC:
                case STATE_DUAL_TRY_IPV4_PUBLIC:
                    break;
                case STATE_DUAL_TRYING_IPV4_FULLCONE:
                    if (fullconeAttempts < NAT_ATTEMPTS)
                    {
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (SENDEP.Equals(relayIPv4EP)) //The fallbacks have failed
                        {
                            currentState = STATE_DUAL_TUNNEL_IPV4;
                        }
                        else if (SENDEP.Equals(relayIPv6EP))
                        {
                            currentState = STATE_DUAL_TUNNEL_IPV6;
                        }
                        else //The direct ipv6 path still works, only the ipv4 one failed
                        {
                            currentState = SENDEP.Equals(ipv6EP) ? STATE_DUAL_IMPROVED_IPV6 : STATE_DUAL_IMPROVED_IPV6_REVERSE;
                            break;
                        }
                        //Try to backpedal
                        NotifyNatFailed();
                    }
                    break;
                case STATE_DUAL_IMPROVED_IPV4_FULLCONE:
                case STATE_DUAL_IMPROVED_IPV4_FULLCONE_REVERSE:
                    break;
                case STATE_DUAL_TRYING_IPV6:
                    if (directAttempts < NAT_ATTEMPTS)
                    {
                        AttemptDirectIPv6Connection();
                        directAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else
                    {
                        if (ipv4LocalEP != null && !ipv4LocalEP.Equals(ipv4PublicEP) && lanAttempts < NAT_ATTEMPTS)
                        {
                            currentState = STATE_DUAL_TRYING_IPV4_LAN;
                            AttemptIPv4LanConnection();
                            lanAttempts++;
                            msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                        }
                        else if (ipv4PublicEP != null && ipv4PublicEP.Equals(ipv4LocalEP) && publicAttempts < NAT_ATTEMPTS)
                        {
                            currentState = STATE_DUAL_TRYING_IPV4_PUBLIC;
                            AttemptIPv4PublicConnection();
                            publicAttempts++;
                            msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                        }
                        else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                        {
                            currentState = STATE_DUAL_TRYING_IPV4_FULLCONE;
                            AttemptIPv4FullConeConnection();
                            fullconeAttempts++;
                            msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                        }
                        else
                        {
                            if (SENDEP.Equals(relayIPv4EP)) //The fallbacks have failed
                            {
                                currentState = STATE_DUAL_TUNNEL_IPV4;
                            }
                            else if (SENDEP.Equals(relayIPv6EP))
                            {
                                currentState = STATE_DUAL_TUNNEL_IPV6;
                            }
                            //Try to backpedal
                            NotifyNatFailed();
                        }
                    }
                    break;
                case STATE_DUAL_IMPROVED_IPV6:
                case STATE_DUAL_IMPROVED_IPV6_REVERSE:
                    //IPv6 works directly, but try to improve the ipv4 path as well
                    if (ipv4LocalEP != null && !ipv4LocalEP.Equals(ipv4PublicEP) && lanAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_DUAL_TRYING_IPV4_LAN;
                        AttemptIPv4LanConnection();
                        lanAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && ipv4PublicEP.Equals(ipv4LocalEP) && publicAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_DUAL_TRYING_IPV4_PUBLIC;
                        AttemptIPv4PublicConnection();
                        publicAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    else if (ipv4PublicEP != null && !ipv4PublicEP.Equals(ipv4LocalEP) && fullconeAttempts < NAT_ATTEMPTS)
                    {
                        currentState = STATE_DUAL_TRYING_IPV4_FULLCONE;
                        AttemptIPv4FullConeConnection();
                        fullconeAttempts++;
                        msgQueue.Add(new prironix.Messages.ChannelImprovementMessage(String.Concat(myNodeId, epNodeId), NAT_SUCCESS_TIMEOUT));
                    }
                    break;
                case STATE_DUAL_TRY_IPV6:
                    break;
                default:
                    throw new Exception("Channel is in an unknown state: " + currentState);
            }
        }

        /// <summary>
        /// A method to send an object to the remote node.
        /// </summary>
        /// <param name="obj">The object to send.</param>
        /// <param name="toAck">Whether or not to request ACKs for this packet.</param>
        public void BeginSendObject(object obj, bool toAck)
        {
            this.BeginSendObject(obj, toAck, SENDEP);
        }

        /// <summary>
        /// A method to send an object to the remote node.
        /// </summary>
        /// <param name="obj">The object to send.</param>
        /// <param name="toAck">Whether or not to request ACKs for this packet.</param>
        /// <param name="overrideSendToEP">Ignores this channels default send to endpoint and sents the packet to this address instead.</param>
        public void BeginSendObject(object obj, bool toAck, EndPoint overrideSendToEP)
        {
            string logstr = ""; //Used to debugging splitstream publish messages
            lock(obj) //Prevents sending if the other thread is modifying it (e.g. commonapi nodehandle)
            {
                lastActivityOut = DateTime.Now;
                //Sends an object to a specified node id
                byte[] msgpayload = null;
                MemoryStream serialize = new MemoryStream();
                serialize.Seek(0, SeekOrigin.Begin);

                //Check if this is a publish messae
                if (obj.GetType() == typeof(PublishEvent))
                {
                    SplitEvent e = (SplitEvent)((PublishEvent)obj).Payload;
                    logstr = e.stripenum + ":" + e.time + ":" + overrideSendToEP;
                }
                if (!isPublisher && (obj.GetType() == typeof(PublishEvent)))
                {
                    //This is a publish message so we need to intercept it and let it take it's own path to sending and strip the nodeid parts
                    msgpayload = specialEventHelper.CreatePacket((PublishEvent)obj);
                }
                else
                {
                    //We need to serialise the entire object at this point, especially if it should be split because ipv6 doesn't know where a packet starts or ends
                    FastFormatter ff = new FastFormatter();
                    ff.Serialize(serialize, obj);
                    //we will need to take the binary buffer and extract the length (for reassembling the message)
                    msgpayload = serialize.ToArray();
                }

                //Work out how many packets to construct
                int n_of_packets = (msgpayload.Length / (packetSize - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE))) + 1;
                //Log
                if (obj.GetType() == typeof(PublishEvent))
                {
                    logstr += ":packets=" + n_of_packets;
                }

                //Build and send the packets to the intended recipient
                for (int i = 0; i < n_of_packets; i++)
                {
                    //memorystream maximum packet size
                    MemoryStream packet = new MemoryStream(packetSize);
                    //This is a content message
                    byte[] commonhead;
                    if (!isPublisher && (obj.GetType() == typeof(PublishEvent)))
                    {
                        //We are splitting a splitstream broadcast message
                        commonhead = PacketHelper.CreateCommonHeader(myNodeId,epNodeId,MESSAGE_TYPE_SPLITSTREAM_SEND, toAck);
                    }
                    else
                    {
                        commonhead = PacketHelper.CreateCommonHeader(myNodeId,epNodeId,MESSAGE_TYPE_CON, toAck);
                    }
                    //Build a content message
                    int type = SEQUENCE_ALL_OUTER_PACKET;
                    //if first packet then state is first
                    if (i == 0 && n_of_packets != 1)
                        type = SEQUENCE_FIRST_PACKET;
                    //if last packet then state is last
                    else if (n_of_packets != 1 && i == n_of_packets - 1)
                        type = SEQUENCE_LAST_PACKET;
                    //if not any of the above but it is a valid sequence number (i is in some proper numerical order) then its inner
                    else if (i > 0 && i < n_of_packets - 1)
                        type = SEQUENCE_MIDDLE_PACKET;
                    byte[] pastryhead = PacketHelper.CreatePastryHeader(messageNumber,type,i);

                    packet.Seek(0, SeekOrigin.Begin);
                    packet.Write(commonhead, 0, COMMON_HEADER_SIZE);
                    packet.Write(pastryhead, 0, PASTRY_HEADER_SIZE);
                    //Write the payload out.  Either without splitting (single packet == 0) or with splitting (first packet == 1, last == 2, middle == 3).
                    if (type == SEQUENCE_ALL_OUTER_PACKET)
                    {
                        packet.Write(msgpayload, 0, msgpayload.Length);
                    }
                    else if (type == SEQUENCE_FIRST_PACKET)
                    {
                        packet.Write(msgpayload, i * (packetSize - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE)), packetSize - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE));
                    }
                    else if (type == SEQUENCE_LAST_PACKET)
                    {
                        packet.Write(msgpayload, i * (packetSize - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE)), msgpayload.Length - i * (packetSize - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE))); //Write out the remainder of the payload
                    }
                    else if (type == SEQUENCE_MIDDLE_PACKET)
                    {
                        packet.Write(msgpayload,i * (packetSize - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE)),packetSize - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE)); //Write out the length taking into account the headers for each packet.
                    }
                    //Send the packet over the appropriate network protocol
                    Send(packet.ToArray(), overrideSendToEP);
                    //Log
                    if (obj.GetType() == typeof(PublishEvent))
                    {
                        logstr += ":SENT";
                    }
                    //Log bytes sent
                    if (bytesSent < int.MaxValue - packet.ToArray().Length)
                        bytesSent += packet.ToArray().Length;

                    //If we request ACKs on this packet - even if its definetly locked onto more than one packet - as we can't know if the next packet is the last packet yet
                    if (toAck && expectACKs)
                    {
                        //Calculate the packet key (using the message number and the packet number) for storage of this packet incase it needs to be resent
                        int packetKey = messageNumber * 100000 + i;
                        //Lock the hashtable as the ACK handling does
                        lock (awaitingACK)
                        {
                            //Remove a message with an existing ID if it exists
                            if (awaitingACK.Contains(packetKey))
                                awaitingACK.Remove(packetKey);
                            //Add message for resending
                            awaitingACK.Add(packetKey, packet.ToArray());
                        }
                        //Begin checking to see if we need to resend this packet (if an ACK has not been received)
                        msgQueue.Add(new prironix.Messages.ChannelCheckPacketACK(String.Concat(myNodeId, epNodeId), packetKey, VERIFY_ACK));
                    }
                }
                //Increment and reset the messagenumber
                messageNumber = (messageNumber + 1) % ushort.MaxValue;
            }
            if (log.IsDebugEnabled && obj != null && SENDEP != null && (obj.GetType().ToString() != "Pelbeza.SplitStream.Provider.PublishEvent"))
            {
                if (EPaddressBind != null)
                    log.Debug("Sent: " + obj.GetType().ToString() + " to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + ":" + SENDEP.Port);
                else
                    log.Debug("Sent: " + obj.GetType().ToString() + " to: " + SENDEP.Address.ToString() + ":" + SENDEP.Port);
            }
        }
        
        /// <summary>
        /// A method to reconstruct a special event sent as a part of a splitstream broadcast.
        /// </summary>
        /// <param name="packet">The packet stream.</param>
        /// <param name="packetLength">The packet length.</param>
        public void BeginReceiveSplitstreamPublishEvent(byte[] packet, int packetLength)
        {
            //The special event helper reconstructs the publish event from the payload.
            BeginReceiveObject(packet, packetLength, EVENT_SPLITSTREAM_PUBLISH);
        }

        /// <summary>
        /// A method to reconstruct an object sent.
        /// </summary>
        /// <param name="packet">The packet stream.</param>
        /// <param name="packetLength">The packet length.</param>
        public void BeginReceiveObject(byte[] packet, int packetLength)
        {
            BeginReceiveObject(packet, packetLength, EVENT_NO_SPECIAL);
        }

        /// <summary>
        /// A method to reconstruct an object sent.
        /// </summary>
        /// <param name="packet">The packet stream.</param>
        /// <param name="packetLength">The packet length.</param>
        /// <param name="eventType">Whether the message to construct is normal or something special.</param>
        public void BeginReceiveObject(byte[] packet, int packetLength, int eventType)
        {
            lock (packet) //prevents overlapping reads of this buffer (this caused a crash for ipv6)
            {
                lastActivityIn = DateTime.Now;
                //Log bytes received
                if (bytesReceived < int.MaxValue - packetLength)
                    bytesReceived += packetLength;
                int messageNumber = 0;
                int sequenceType = 0;
                int packetNumber = 0;
                object o = null; //o for the object to return
                //Check the sequence flags for this packet so we can work out how to construct or track a complete object from one or more raw packets.
                lock (packet)
                {
                    try
                    {
                        sequenceType = PacketHelper.PastryHeaderGetSequenceType(packet);
                        MemoryStream strm = new MemoryStream(packet, 0, packetLength, false);
                        BinaryReader r = new BinaryReader(strm);
                        int payloadLength = packetLength - (COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE);
                        strm.Seek(COMMON_HEADER_SIZE + PASTRY_HEADER_SIZE, SeekOrigin.Begin);
                        byte[] payload = r.ReadBytes(payloadLength);
                        //The sequence flags will tell us whether the packet should be processed as a whole object by itself, or should be reassembled from other packets.

                        //Packet was not split and therefore does not require assembly.
                        if (sequenceType == SEQUENCE_ALL_OUTER_PACKET)
                        {
                            messageNumber = PacketHelper.PastryHeaderGetMessageNumber(packet);
                            packetNumber = PacketHelper.PastryHeaderGetPacketNumber(packet);
                            //A single packet was sent since it fit under the MTU.  Therefore no assembly is required.
                            if (eventType == EVENT_SPLITSTREAM_PUBLISH)
                                o = specialEventHelper.Reconstruct(payload,EPaddressBind);
                            else
                                o = this.GetObjectFromPayload(payload);
                        }
                        //Packet was split and therefore requies assembly.
                        else
                        {
                            messageNumber = PacketHelper.PastryHeaderGetMessageNumber(packet);
                            packetNumber = PacketHelper.PastryHeaderGetPacketNumber(packet);
                            //Message numbers roll over at ushort.MaxValue, so anything outside that range cannot belong to a message
                            if (messageNumber < 0 || messageNumber >= ushort.MaxValue)
                                throw new Exception("Received message number out of range: " + messageNumber);
                            //A message may never have been sent before, so we had better insert enough space to construct it.
                            if (messageNumber >= receivingMessages.Count)
                            {
                                while (messageNumber >= receivingMessages.Count)
                                {
                                    receivingMessages.Add(null);//Reserve a place by adding a null until it is safe to insert the message
                                }
                            }
                            //Check if a message has started at that position (obtained as the PastryHeaderGetMessageNumber) if not construct it now
                            if (receivingMessages[messageNumber] == null)
                            {
                                receivingMessages[messageNumber] = new MessageAssembler();
                            }
                            MessageAssembler assem = (MessageAssembler)receivingMessages[messageNumber];
                            //Try to reconstruct a complete object from packets.
                            byte[] payloadComplete = assem.Reconstruct(packetNumber, sequenceType, payload);
                            //Only once the message is fully reconstructed is it passed upwards.
                            if (payloadComplete != null)
                            {
                                //We have fully reconstructed a complete message, pass it upwards.
                                if (eventType == EVENT_SPLITSTREAM_PUBLISH)
                                {
                                    o = specialEventHelper.Reconstruct(payloadComplete,EPaddressBind);
                                }
                                else
                                {
                                    o = this.GetObjectFromPayload(payloadComplete);
                                }

                            }
                        }
                        //Sample the sequence numbers of this channel
                        lossMon.SequenceNumberReceived(messageNumber);
                    }
                    catch (Exception e)
                    {
                        log.Debug("An unhandled exception was thrown while the udpcomms was running:", e);
                    }
                }

                //After we have potentially reconstructed a message, ACK the packet received if it is required
                if (PacketHelper.CommonHeaderGetToACK(packet) && SENDEP != null)
                {
                    MemoryStream strm = new MemoryStream(41); //A 36 byte common header plus 5 byte pastry node header
                    //This is an ACK message
                    byte[] commonhead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_ACK, false);
                    byte[] node = PacketHelper.CreatePastryHeader(messageNumber, sequenceType, packetNumber);
                    strm.Seek(0, SeekOrigin.Begin);
                    strm.Write(commonhead, 0, COMMON_HEADER_SIZE);
                    strm.Write(node, 0, PASTRY_HEADER_SIZE);
                    Send(strm.ToArray(), SENDEP);
                    log.Debug("Sent packet ACK to " + SENDEP.Address.ToString() + " : " + epNodeId.ToString());
                }

                //Pass the reconstructed object upwards
                if (o != null && OnReceiveObject != null)
                {
                    OnReceiveObject(this, o); //Passes it upto commonapi, etc, etc
                }
            }
        }

        /// <summary>
        /// Attempts to deserialise a payload back into an object.
        /// </summary>
        /// <param name="payload">Byte array to deserialise.</param>
        /// <returns>A deserialised object.</returns>
        private object GetObjectFromPayload(byte[] payload)
        {
            lock (payload) //prevents othe threads working on this while  this one is working on it
            {
                object o = null;

                MemoryStream ms = new MemoryStream(payload, 0, payload.Length, false);
                FastFormatter fft = new FastFormatter();
                ms.Seek(0, SeekOrigin.Begin);
                try
                {
                    o = fft.Deserialize(ms);
                    if (log.IsDebugEnabled && o != null && (o.GetType().ToString() != "Pelbeza.SplitStream.Provider.PublishEvent"))
                    {
                        log.Debug("Received: " + o.GetType().ToString() + " from: " + ((AnnealingStream.Event)o).Source.GetAddress.ToString());
                    }
                }
                catch (Exception e)
                {
                    log.Debug(e);
                }
                return o;
            }
        }

        /// <summary>
        /// Handles
        /// a ipv6 ping reply
        /// </summary>
        /// <param name="from">The ipv6 endpoint that was sent to us.</param>
        public void HandlePingReply(IPEndPoint from)
        {
            //We didn't actually confirm the other nodes ipv6 address previously, since the UDP pipe just came in.  So set it now.
            if (ipv6EP != null && ipv6EP.Equals(from))
            {
                SENDEP = ipv6EP;
            }
        }

        /// <summary>
        /// Handles an ack to a packed recently sent that requires validation as to it's delivery.
        /// </summary>
        /// <param name="packet">The packet that was sent to us.</param>
        public void HandlePacketACK(byte[] packet)
        {
            //This event switch will set off the requirement for message sent by this channel to be checked for delivery
            if (!expectACKs)
            {
                expectACKs = true;
                if (log.IsDebugEnabled && SENDEP != null)
                {
                    log.Debug("Switching to expect ACK mode as received unexpected ACK from: " + SENDEP.Address.ToString() + " : " + epNodeId.ToString());
                }
            }

            //Get the packet number and sequence number to mark as delivered.
            int messageNumber = PacketHelper.PastryHeaderGetMessageNumber(packet);
            int packetNumber = PacketHelper.PastryHeaderGetPacketNumber(packet);
            //Check the hashtable for this message and remove it if delivered
            int packetKey = messageNumber * 100000 + packetNumber;

            try
            {
                //Lock the hashtable so other threads can't interfere
                lock (awaitingACK)
                {
                    if (awaitingACK.Contains(packetKey))
                    {
                        //Record the size of the successfully delivered packet
                        if (awaitingACK[packetKey] != null)
                            successPackets.Add(((byte[])awaitingACK[packetKey]).Length);

                        awaitingACK.Remove(packetKey);
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug(e);
            }
            if (log.IsDebugEnabled)
            {
                log.Debug("Received packet ACK from: " + SENDEP.Address.ToString() + " : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// Checks a packed recently sent that requires validation as to it's delivery if an ACK has not yet been seen and resends it if this is the case.
        /// </summary>
        /// <param name="key">The hashkey to the packet stored to resend.</param>
        public void CheckPacketACK(int key)
        {
            //Lock the hashtable incase another thread is modifying it right now
            lock (awaitingACK)
            {
                //Check the hashtable for this message
                if (awaitingACK.Contains(key))
                {
                    //Resend the packet and remove it as soon as it is resent
                    byte[] packet = (byte[])awaitingACK[key];
                    Send(packet, SENDEP);
                    //Log bytes sent
                    if (bytesSent < int.MaxValue - packet.Length)
                        bytesSent += packet.Length;
                    awaitingACK.Remove(key);
                    //Record the size of the packet that failed to be delivered
                    failedPackets.Add(packet.Length);
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("A packet was not ACKd and has been resent to: " + SENDEP.ToString() + "for node: " + epNodeId.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Handle special event helper agreement to send more data
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="packetLength"></param>
        public void HandleSplitstreamAgree(byte[] packet, int packetLength)
        {
            if (packetLength > 0)
                specialEventHelper.ACKReceived(packet, packetLength);
        }

        /// <summary>
        /// Handle special event helper unwanted by other node
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="packetLength"></param>
        public void HandleSplitstreamUnknown(byte[] packet, int packetLength)
        {
            if (packetLength > 0)
                specialEventHelper.ReceivedUnknownError(packet, packetLength);
        }

        #region IPV6
        /// <summary>
        /// Attempt to punch through firewalls and NATs and other weirdness to achieve a direct IPv6 connection.
        /// </summary>
        private void AttemptDirectIPv6Connection()
        {
            addNatLogMessage("Attempting Direct IPv6 Connection"); 
            //Random password
            SendDirectIpv6Password();
        }

        /// <summary>
        /// Sends a direct IPv6 password.
        /// </summary>
        private void SendDirectIpv6Password()
        {
            if (currentState == STATE_TRYING_IPV6 || currentState == STATE_DUAL_TRYING_IPV6)
            {
                //Construct a packet with this info
                byte[] passwordHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV6_PASSWORD, false);
                MemoryStream strm = new MemoryStream();
                using (BinaryWriter w1 = new BinaryWriter(strm))
                {
                    strm.Write(passwordHeader, 0, passwordHeader.Length);
                    //Generate the password if it doesn't already exist
                    if (password == null)
                    {
                        RandomNumberGenerator r = RandomNumberGenerator.Create();
                        password = new byte[DIRECT_IPV6_PASSWORD_BYTES];
                        r.GetBytes(password);
                    }
                    w1.Write(password);
                    //Send it to the ipv6 public address
                    Send(strm.ToArray(), SENDEP);
                    if (log.IsDebugEnabled && SENDEP != null)
                        log.Debug("Sent attempt ipv6 connect password to: " + SENDEP.Address.ToString() + " : " + epNodeId.ToString());
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Sent password for ipv6 connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// A method to handle a ipv6 password receipt.  This sets off validation of the password and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleDirectIPv6Password(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password for ipv6 connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (SENDEP != null) //No need to send an ACK if nothing may reply.
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                passwordReceived = new byte[DIRECT_IPV6_PASSWORD_BYTES];
                passwordReceived = r.ReadBytes(DIRECT_IPV6_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV6_ACKPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Generate the password if it doesn't already exist and store it
                if (ACKpassword == null)
                {
                    RandomNumberGenerator r1 = RandomNumberGenerator.Create();
                    ACKpassword = new byte[DIRECT_IPV6_PASSWORD_BYTES];
                    r1.GetBytes(ACKpassword);
                }
                //Write the password
                strm2.Write(ACKpassword,0,ACKpassword.Length);
                //Send it to the ipv6 public address
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for attempt ipv6 connect password to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent password ACK for ipv6 connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// A method to handle a ipv6 password ACK receipt.  This sets off validation of the password ACK and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleDirectIPv6PasswordACK(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password ACK for ipv6 connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (currentState == STATE_TRYING_IPV6 || currentState == STATE_DUAL_TRYING_IPV6) //If not attempting IPv6 hole punch anymore return
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                ACKpasswordReceived = new byte[DIRECT_IPV6_PASSWORD_BYTES];
                ACKpasswordReceived = r.ReadBytes(DIRECT_IPV6_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV6_FINALPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Write the password
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                //Send it to the ipv6 public address
                Send(strm2.ToArray(), ipv6EP);
                if (log.IsDebugEnabled && ipv6EP != null)
                    log.Debug("Sent direct ipv6 connection attempt to: " + ipv6EP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent direct ipv6 connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// Decides when or not received an ipv6 packet during hole punching if a direct ipv6 connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        /// <param name="from">The endpoint sending to us.</param>
        public void HandleDirectIPv6(byte[] packet, int packetLength, IPEndPoint from)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv6 connection from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv6 packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] receivedPassword = new byte[DIRECT_IPV6_PASSWORD_BYTES];
            receivedPassword = r.ReadBytes(DIRECT_IPV6_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV6_PASSWORD_BYTES; i++)
            {
                if (receivedPassword[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv6 password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv6 password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation
                byte[] passwordHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV6_PASSWORD_ACK, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordHead, 0, passwordHead.Length);
                strm2.Write(passwordReceived, 0, passwordReceived.Length);
                //Send the ACK
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for direct ipv6 connection attempt to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent ACK for direct ipv6 connection to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : "+ epNodeId.ToString());

                //If this is a relayed connection send the other node a reverse connection message as well (it is a small chance that their ipv6 address hole punch will work and not ours,
                //but this has happened whilst testing with a local network)
                if (SENDEP.Equals(relayIPv6EP) || SENDEP.Equals(relayIPv4EP))
                {
                    //Send a reverse connection attempt
                    byte[] passwordReverseHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV6_PASSWORD_ACK_REVERSE, false);
                    MemoryStream strm3 = new MemoryStream();
                    strm3.Write(passwordReverseHead, 0, passwordReverseHead.Length);
                    strm3.Write(passwordReceived, 0, passwordReceived.Length);
                    strm3.Write(IPEndPointObfuscator.ObfuscateToBytes(from), 0, IPEndPointObfuscator.ObfuscateToBytes(from).Length);
                    //Send the reverse message so if the other node suceeds receiving, he will be able to use the reverse endpoint directly
                    Send(strm3.ToArray(), from);
                    log.Debug("Sent attempt to use the reverse path of the incomming direct ipv6 connection");
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Attempting to reverse the path : Sent ipv6 reverse password to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + from.Address.ToString() + " (" + from.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv6 password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv6/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv6 ACK packet during hole punching if a direct ipv6 connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv6DirectReply(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv6 connection ACK from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            
            //We have received an ipv6 packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV6_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV6_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV6_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv6 ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv6 ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

                //We don't need to switch this if were already set
                if (!SENDEP.Equals(ipv4LocalEP) && !SENDEP.Equals(ipv4PublicEP) && !SENDEP.Equals(ipv6EP))
                {
                    SENDEP = ipv6EP;
                    if (mySockServer.Supports(AddressFamily.InterNetwork))
                    {
                        currentState = STATE_DUAL_IMPROVED_IPV6;
                    }
                    else
                    {
                        currentState = STATE_IMPROVED_IPV6;
                    }
                    NotifyNATImproved();
                    if (log.IsDebugEnabled && ipv6EP != null && epNodeId != null)
                        log.Debug("Improved connection to communicate directly over ipv6 with: " + ipv6EP.Address.ToString() + " : " + epNodeId.ToString());
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Improved connection to communicate directly over ipv6 with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv6 ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv6/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv6 reverse packet during hole punching if a direct ipv6 connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleDirectIPv6Reverse(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received REVERSE ipv6 connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv6 reverse attempt packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV6_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV6_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV6_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv6 password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv6 password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation so this node updates it's SENDEP (to it's ipv6 address)
                byte[] passwordReverseConfirmHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV6_PASSWORD_ACK_REVERSE_CONFIRM, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordReverseConfirmHead, 0, passwordReverseConfirmHead.Length);
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                strm2.Write(packet, COMMON_HEADER_SIZE + DIRECT_IPV6_PASSWORD_BYTES, packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV6_PASSWORD_BYTES));
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent confirmation that the reverse path for direct ipv6 connection attempt works to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent confirmation that the reverse path for direct ipv6 connection attempt works to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv6 password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv6/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv6 reverse-confirmation packet during hole punching if a direct ipv6 connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleDirectIPv6ReverseConfirmed(byte[] packet, int packetLength)
        {
            //If this process has worked change the connection to use the remnants of the reverse path (we could be using relay or any other means to receive, but we can be sure
            //ipv6 works on a endpoint that has received a direct reverse confirmation message
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received reverse ipv6 connection confirmation from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv6 packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV6_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV6_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV6_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv6 confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv6 confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

                //Check if not a public address (i.e. we don't want to do anything even if this packet got here)
                if (!SENDEP.Equals(ipv4LocalEP) && !SENDEP.Equals(ipv4PublicEP) && !SENDEP.Equals(ipv6EP))
                {
                    IPEndPoint remote;
                    try
                    {
                        remote = IPEndPointObfuscator.DeObfuscate(r.ReadBytes(packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV6_PASSWORD_BYTES)));
                    }
                    catch (Exception e)
                    {
                        log.Debug(e);
                        remote = null;
                    }
                    if (remote != null && remote.AddressFamily == AddressFamily.InterNetworkV6) //Belt and braces
                    {
                        SENDEP = remote;
                        if (mySockServer.Supports(AddressFamily.InterNetwork))
                        {
                            if (SENDEP.Equals(ipv6EP))
                            {
                                currentState = STATE_DUAL_IMPROVED_IPV6;
                            }
                            else
                            {
                                currentState = STATE_DUAL_IMPROVED_IPV6_REVERSE;
                            }
                        }
                        else
                        {
                            if (SENDEP.Equals(ipv6EP))
                            {
                                currentState = STATE_IMPROVED_IPV6;
                            }
                            else
                            {
                                currentState = STATE_IMPROVED_IPV6_REVERSE;
                            }
                        }
                        NotifyNATImproved();
                        if (log.IsDebugEnabled && ipv6EP != null && epNodeId != null)
                            log.Debug("Improved connection to communicate directly over ipv6 with: " + ipv6EP.Address.ToString() + " : " + epNodeId.ToString());
                        if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                            addNatLogMessage("Improved connection (via reverse path) to communicate directly over ipv6 with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                    }
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv6 confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv6/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }
        #endregion

        #region IPV4 LAN
        /// <summary>
        /// Attempt to punch through firewalls and NATs and other weirdness to achieve a direct IPv4 connection on the LAN.
        /// </summary>
        private void AttemptIPv4LanConnection()
        {
            addNatLogMessage("Attempting Direct IPv4 LAN Connection");
            //Random password
            SendIPv4LanPassword();
        }

        /// <summary>
        /// Sends a direct IPv4 LAN password.
        /// </summary>
        private void SendIPv4LanPassword()
        {
            if (currentState == STATE_TRYING_IPV4_LAN || currentState == STATE_DUAL_TRYING_IPV4_LAN)
            {
                //Construct a packet with this info
                byte[] passwordHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD, false);
                MemoryStream strm = new MemoryStream();
                using (BinaryWriter w1 = new BinaryWriter(strm))
                {
                    strm.Write(passwordHeader, 0, passwordHeader.Length);
                    //Generate the password if it doesn't already exist
                    if (password == null)
                    {
                        RandomNumberGenerator r = RandomNumberGenerator.Create();
                        password = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
                        r.GetBytes(password);
                    }
                    w1.Write(password);
                    //Send it to the ipv4 local address
                    Send(strm.ToArray(), SENDEP);
                    if (log.IsDebugEnabled && SENDEP != null)
                        log.Debug("Sent attempt ipv4 lan connect password to: " + SENDEP.Address.ToString() + " : " + epNodeId.ToString());
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Sent password for ipv4 LAN connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// A method to handle a ipv4 local LAN password receipt.  This sets off validation of the LAN password and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4LanPassword(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password for ipv4 LAN connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (SENDEP != null) //No need to send an ACK if nothing may reply.
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                passwordReceived = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
                passwordReceived = r.ReadBytes(DIRECT_IPV4_LAN_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_LAN_ACKPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Generate the password if it doesn't already exist and store it
                if (ACKpassword == null)
                {
                    RandomNumberGenerator r1 = RandomNumberGenerator.Create();
                    ACKpassword = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
                    r1.GetBytes(ACKpassword);
                }
                //Write the password
                strm2.Write(ACKpassword, 0, ACKpassword.Length);
                //Send it to the current send endpoint
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for attempt ipv4 lan connect password to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent password ACK for ipv4 LAN connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// A method to handle a ipv4 local LAN password ACK receipt.  This sets off validation of the LAN password ACK and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4LanPasswordACK(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password ACK for ipv4 LAN connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (currentState == STATE_TRYING_IPV4_LAN || currentState == STATE_DUAL_TRYING_IPV4_LAN) //If not attempting IPv4 hole punch anymore return
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                ACKpasswordReceived = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
                ACKpasswordReceived = r.ReadBytes(DIRECT_IPV4_LAN_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_LAN_FINALPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Write the password
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                //Send it to the ipv4 local address
                Send(strm2.ToArray(), ipv4LocalEP);
                if (log.IsDebugEnabled && ipv4LocalEP != null)
                    log.Debug("Sent ipv4 lan connection attempt to: " + ipv4LocalEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent direct ipv4 LAN connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 LAN packet during hole punching if a direct ipv4 LAN connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        /// <param name="from">The endpoint sending to us.</param>
        public void HandleIPv4Lan(byte[] packet, int packetLength, IPEndPoint from)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv4 LAN connection from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 LAN packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] receivedPassword = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
            receivedPassword = r.ReadBytes(DIRECT_IPV4_LAN_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_LAN_PASSWORD_BYTES; i++)
            {
                if (receivedPassword[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv4 LAN password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv4 LAN password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation
                byte[] passwordHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD_ACK, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordHead, 0, passwordHead.Length);
                strm2.Write(passwordReceived, 0, passwordReceived.Length);
                //Send the ACK
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for ipv4 lan connection attempt to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent ACK for direct ipv4 LAN connection to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());

                //Send a reverse connection attempt (in case either peer is behind a firewall that blocks the forward path)
                byte[] passwordReverseHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD_ACK_REVERSE, false);
                MemoryStream strm3 = new MemoryStream();
                strm3.Write(passwordReverseHead, 0, passwordReverseHead.Length);
                strm3.Write(passwordReceived, 0, passwordReceived.Length);
                strm3.Write(IPEndPointObfuscator.ObfuscateToBytes(from), 0, IPEndPointObfuscator.ObfuscateToBytes(from).Length);
                //Send the reverse message so if the other node suceeds receiving, he will be able to use the reverse endpoint directly
                Send(strm3.ToArray(), from);
                log.Debug("Sent attempt to use the reverse path of the incomming ipv4 lan connection");
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Attempting to reverse the path : Sent ipv4 LAN reverse password to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + from.Address.ToString() + " (" + from.Port.ToString() + ") : " + epNodeId.ToString());
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv4 LAN password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv4LAN/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 LAN ACK packet during hole punching if a direct ipv4 connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4LanReply(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv4 LAN connection ACK from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

            //We have received an ipv4 LAN packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_LAN_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_LAN_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv4 LAN ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv4 LAN ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

                //The node is on our LAN so if the connection succeeded then we can forget about public connections and the relay
                SENDEP = ipv4LocalEP;
                if (mySockServer.Supports(AddressFamily.InterNetworkV6))
                {
                    currentState = STATE_DUAL_IMPROVED_IPV4_LAN;
                }
                else
                {
                    currentState = STATE_IMPROVED_IPV4_LAN;
                }
                NotifyNATImproved();
                if (log.IsDebugEnabled && ipv4LocalEP != null && epNodeId != null)
                    log.Debug("Improved connection to communicate directly over ipv4 lan with: " + ipv4LocalEP.Address.ToString() + " : " + epNodeId.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Improved connection to communicate directly over ipv4 LAN with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv4 LAN ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv4LAN/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 LAN reverse packet during hole punching if a direct ipv4 LAN connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4LanReverse(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received REVERSE ipv4 LAN connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 reverse attempt packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_LAN_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_LAN_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv4 LAN password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv4 LAN password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation so this node updates it's SENDEP
                byte[] passwordReverseConfirmHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_LAN_PASSWORD_ACK_REVERSE_CONFIRM, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordReverseConfirmHead, 0, passwordReverseConfirmHead.Length);
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                strm2.Write(packet, COMMON_HEADER_SIZE + DIRECT_IPV4_LAN_PASSWORD_BYTES, packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV4_LAN_PASSWORD_BYTES));
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent confirmation that the reverse path for ipv4 lan connection attempt works to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent confirmation that the reverse path for direct ipv4 LAN connection attempt works to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv4 LAN password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv4LAN/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 LAN reverse-confirmation packet during hole punching if a direct ipv4 LAN connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4LanReverseConfirmed(byte[] packet, int packetLength)
        {
            //If this process has worked change the connection to use the remnants of the reverse path (we could be using relay or any other means to receive, but we can be sure
            //ipv4 works on a endpoint that has received a direct reverse confirmation message
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received reverse ipv4 LAN connection confirmation from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 LAN packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_LAN_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_LAN_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_LAN_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv4 LAN confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv4 LAN confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

                //Check if not a lan address (i.e. we don't want to do anything even if this packet got here)
                if (!SENDEP.Equals(ipv4LocalEP))
                {
                    IPEndPoint remote;
                    try
                    {
                        remote = IPEndPointObfuscator.DeObfuscate(r.ReadBytes(packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV4_LAN_PASSWORD_BYTES)));
                    }
                    catch (Exception e)
                    {
                        log.Debug(e);
                        remote = null;
                    }
                    if (remote != null) //Belt and braces
                    {
                        SENDEP = remote;
                        if (mySockServer.Supports(AddressFamily.InterNetworkV6))
                        {
                            if (SENDEP.Equals(ipv4LocalEP))
                            {
                                currentState = STATE_DUAL_IMPROVED_IPV4_LAN;
                            }
                            else if (SENDEP.Equals(ipv4PublicEP))
                            {
                                currentState = STATE_DUAL_IMPROVED_IPV4_PUBLIC;
                            }
                            else
                            {
                                //Some form of fullcone
                                currentState = STATE_DUAL_IMPROVED_IPV4_FULLCONE_REVERSE;
                            }
                        }
                        else
                        {
                            if (SENDEP.Equals(ipv4LocalEP))
                            {
                                currentState = STATE_IMPROVED_IPV4_LAN;
                            }
                            else if (SENDEP.Equals(ipv4PublicEP))
                            {
                                currentState = STATE_IMPROVED_IPV4_PUBLIC;
                            }
                            else
                            {
                                //Some form of fullcone
                                currentState = STATE_IMPROVED_IPV4_FULLCONE_REVERSE;
                            }
                        }
                        NotifyNATImproved();
                        if (log.IsDebugEnabled && ipv4LocalEP != null && epNodeId != null)
                            log.Debug("Improved connection to communicate over ipv4 lan with: " + ipv4LocalEP.Address.ToString() + " : " + epNodeId.ToString());
                        if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                            addNatLogMessage("Improved connection (via reverse path) to communicate directly over ipv4 LAN with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                    }
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv4 LAN confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv4LAN/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }
        #endregion

        #region IPV4 Public
        /// <summary>
        /// Attempt to punch through firewalls and NATs and other weirdness to achieve a direct IPv4 connection on the Internet.
        /// </summary>
        private void AttemptIPv4PublicConnection()
        {
            addNatLogMessage("Attempting Direct IPv4 PUBLIC Connection");
            //Random password
            SendIPv4PublicPassword();
        }

        /// <summary>
        /// Sends a direct IPv4 Public password.
        /// </summary>
        private void SendIPv4PublicPassword()
        {
            if (currentState == STATE_TRYING_IPV4_PUBLIC || currentState == STATE_DUAL_TRYING_IPV4_PUBLIC)
            {
                //Construct a packet with this info
                byte[] passwordHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD, false);
                MemoryStream strm = new MemoryStream();
                using (BinaryWriter w1 = new BinaryWriter(strm))
                {
                    strm.Write(passwordHeader, 0, passwordHeader.Length);
                    //Generate the password if it doesn't already exist
                    if (password == null)
                    {
                        RandomNumberGenerator r = RandomNumberGenerator.Create();
                        password = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                        r.GetBytes(password);
                    }
                    w1.Write(password);
                    //Send it to the ipv4 public address
                    Send(strm.ToArray(), SENDEP);
                    if (log.IsDebugEnabled && SENDEP != null)
                        log.Debug("Sent attempt ipv4 public connect password to: " + SENDEP.Address.ToString() + " : " + epNodeId.ToString());
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Sent password for ipv4 PUBLIC connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// A method to handle a ipv4 public password receipt.  This sets off validation of the password and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4PublicPassword(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password for ipv4 PUBLIC connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (SENDEP != null) //No need to send an ACK if nothing may reply.
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_ACKPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Generate the password if it doesn't already exist and store it
                if (ACKpassword == null)
                {
                    RandomNumberGenerator r1 = RandomNumberGenerator.Create();
                    ACKpassword = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                    r1.GetBytes(ACKpassword);
                }
                //Write the password
                strm2.Write(ACKpassword, 0, ACKpassword.Length);
                //Send it to the ipv4 public address
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for attempt ipv4 public connect password to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent password ACK for ipv4 PUBLIC connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// A method to handle a ipv4 public password ACK receipt.  This sets off validation of the password ACK and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4PublicPasswordACK(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password ACK for ipv4 PUBLIC connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (currentState == STATE_TRYING_IPV4_PUBLIC || currentState == STATE_DUAL_TRYING_IPV4_PUBLIC) //If not attempting IPv4 hole punch anymore return
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                ACKpasswordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                ACKpasswordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_FINALPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Write the password
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                //Send it to the ipv4 public address
                Send(strm2.ToArray(), ipv4PublicEP);
                if (log.IsDebugEnabled && ipv4PublicEP != null)
                    log.Debug("Sent ipv4 public connection attempt to: " + ipv4PublicEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent direct ipv4 PUBLIC connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 public packet during hole punching if a direct ipv4 public connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        /// <param name="from">The endpoint sending to us.</param>
        public void HandleIPv4Public(byte[] packet, int packetLength, IPEndPoint from)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv4 PUBLIC connection from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 public packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] receivedPassword = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            receivedPassword = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (receivedPassword[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv4 PUBLIC password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv4 PUBLIC password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation
                byte[] passwordHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD_ACK, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordHead, 0, passwordHead.Length);
                strm2.Write(passwordReceived, 0, passwordReceived.Length);
                //Send the ACK
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for ipv4 public connection attempt to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent ACK for direct ipv4 PUBLIC connection to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());

                //Send a reverse connection attempt
                if (!SENDEP.Equals(ipv4LocalEP)) //Only do this when on public connection otherwise don't bother as reverse lan connection is quicker and more suited
                {
                    byte[] passwordReverseHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD_ACK_REVERSE, false);
                    MemoryStream strm3 = new MemoryStream();
                    strm3.Write(passwordReverseHead, 0, passwordReverseHead.Length);
                    strm3.Write(passwordReceived, 0, passwordReceived.Length);
                    strm3.Write(IPEndPointObfuscator.ObfuscateToBytes(from), 0, IPEndPointObfuscator.ObfuscateToBytes(from).Length);
                    //Send the reverse message so if the other node suceeds receiving, he will be able to use the reverse endpoint directly
                    Send(strm3.ToArray(), from);
                    log.Debug("Sent attempt to use the reverse path of the incomming ipv4 public connection");
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Attempting to reverse the path : Sent ipv4 PUBLIC reverse password to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + from.Address.ToString() + " (" + from.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv4 PUBLIC password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv4PUB/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 public ACK packet during hole punching if a direct ipv4 connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4PublicReply(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv4 PUBLIC connection ACK from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

            //We have received an ipv4 public packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv4 PUBLIC ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv4 PUBLIC ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI +  " : " + epNodeId.ToString());

                //We don't do anything if the public address is the lan address (expected test case if one pc has two NICs or something similar)
                if (!SENDEP.Equals(ipv4LocalEP))
                {
                    SENDEP = ipv4PublicEP;
                    if (mySockServer.Supports(AddressFamily.InterNetworkV6))
                    {
                        currentState = STATE_DUAL_IMPROVED_IPV4_PUBLIC;
                    }
                    else
                    {
                        currentState = STATE_IMPROVED_IPV4_PUBLIC;
                    }
                    NotifyNATImproved();
                    if (log.IsDebugEnabled && ipv4PublicEP != null && epNodeId != null)
                        log.Debug("Improved connection to communicate directly over ipv4 public with: " + ipv4PublicEP.Address.ToString() + " : " + epNodeId.ToString());
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Improved connection to communicate directly over ipv4 PUBLIC with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv4 PUBLIC ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv4PUB/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 public reverse packet during hole punching if a direct ipv4 public connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4PublicReverse(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received REVERSE ipv4 PUBLIC connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 public reverse attempt packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv4 PUBLIC password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv4 PUBLIC password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation so this node updates it's SENDEP
                byte[] passwordReverseConfirmHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_PUBLIC_PASSWORD_ACK_REVERSE_CONFIRM, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordReverseConfirmHead, 0, passwordReverseConfirmHead.Length);
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                strm2.Write(packet, COMMON_HEADER_SIZE + DIRECT_IPV4_PUBLIC_PASSWORD_BYTES, packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV4_PUBLIC_PASSWORD_BYTES));
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent confirmation that the reverse path for ipv4 public connection attempt works to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent confirmation that the reverse path for direct ipv4 PUBLIC connection attempt works to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv4 PUBLIC password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv4PUB/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 public reverse-confirmation packet during hole punching if a direct ipv4 public connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4PublicReverseConfirmed(byte[] packet, int packetLength)
        {
            //If this process has worked change the connection to use the remnants of the reverse path (we could be using relay or any other means to receive, but we can be sure
            //ipv4 works on a endpoint that has received a direct reverse confirmation message
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received reverse ipv4 PUBLIC connection confirmation from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 public packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv4 PUBLIC confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv4 PUBLIC confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

                //Check if not a public address (i.e. we don't want to do anything even if this packet got here)
                if (!SENDEP.Equals(ipv4LocalEP) && !SENDEP.Equals(ipv4PublicEP))
                {
                    IPEndPoint remote;
                    try
                    {
                        remote = IPEndPointObfuscator.DeObfuscate(r.ReadBytes(packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV4_PUBLIC_PASSWORD_BYTES)));
                    }
                    catch (Exception e)
                    {
                        log.Debug(e);
                        remote = null;
                    }
                    if (remote != null) //Belt and braces
                    {
                        SENDEP = remote;
                        if (mySockServer.Supports(AddressFamily.InterNetworkV6))
                        {
                            if (SENDEP.Equals(ipv4LocalEP))
                            {
                                currentState = STATE_DUAL_IMPROVED_IPV4_LAN;
                            }
                            else if (SENDEP.Equals(ipv4PublicEP))
                            {
                                currentState = STATE_DUAL_IMPROVED_IPV4_PUBLIC;
                            }
                            else
                            {
                                //Some form of fullcone
                                currentState = STATE_DUAL_IMPROVED_IPV4_FULLCONE_REVERSE;
                            }
                        }
                        else
                        {
                            if (SENDEP.Equals(ipv4LocalEP))
                            {
                                currentState = STATE_IMPROVED_IPV4_LAN;
                            }
                            else if (SENDEP.Equals(ipv4PublicEP))
                            {
                                currentState = STATE_IMPROVED_IPV4_PUBLIC;
                            }
                            else
                            {
                                //Some form of fullcone
                                currentState = STATE_IMPROVED_IPV4_FULLCONE_REVERSE;
                            }
                        }
                        NotifyNATImproved();
                        if (log.IsDebugEnabled && ipv4PublicEP != null && epNodeId != null)
                            log.Debug("Improved connection to communicate over ipv4 public with: " + ipv4PublicEP.Address.ToString() + " : " + epNodeId.ToString());
                        if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                            addNatLogMessage("Improved connection (via reverse path) to communicate directly over ipv4 PUBLIC with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                    }
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv4 PUBLIC confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv4PUB/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }
        #endregion

        #region IPV4 FULLCONE
        /// <summary>
        /// Attempt to punch through firewalls and NATs and other weirdness to achieve a direct IPv4 connection to a fullcone NAT.
        /// </summary>
        private void AttemptIPv4FullConeConnection()
        {
            addNatLogMessage("Attempting Direct IPv4 FULLCONE Connection");
            //Random password
            SendIPv4FullConePassword();
        }

        /// <summary>
        /// Sends a direct IPv4 Fullcone password.
        /// </summary>
        private void SendIPv4FullConePassword()
        {
            if (currentState == STATE_TRYING_IPV4_FULLCONE || currentState == STATE_DUAL_TRYING_IPV4_FULLCONE)
            {
                //Construct a packet with this info
                byte[] passwordHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD, false);
                MemoryStream strm = new MemoryStream();
                using (BinaryWriter w1 = new BinaryWriter(strm))
                {
                    strm.Write(passwordHeader, 0, passwordHeader.Length);
                    //Generate the password if it doesn't already exist
                    if (password == null)
                    {
                        RandomNumberGenerator r = RandomNumberGenerator.Create();
                        password = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                        r.GetBytes(password);
                    }
                    w1.Write(password);
                    //Send it to the ipv4 public address
                    Send(strm.ToArray(),SENDEP);
                    if (log.IsDebugEnabled && SENDEP != null)
                        log.Debug("Sent attempt ipv4 fullcone connect password to: " + SENDEP.Address.ToString() + " : " + epNodeId.ToString());
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Sent password for ipv4 FULLCONE connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// A method to handle a ipv4 fullcone password receipt.  This sets off validation of the password and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4FullConePassword(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password for ipv4 FULLCONE connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (SENDEP != null) //No need to send an ACK if nothing may reply.
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_ACKPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Generate the password if it doesn't already exist and store it
                if (ACKpassword == null)
                {
                    RandomNumberGenerator r1 = RandomNumberGenerator.Create();
                    ACKpassword = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                    r1.GetBytes(ACKpassword);
                }
                //Write the password
                strm2.Write(ACKpassword, 0, ACKpassword.Length);
                //Send it to the ipv4 public address
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for attempt ipv4 fullcone connect password to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent password ACK for ipv4 FULLCONE connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// A method to handle a ipv4 fullcone password ACK receipt.  This sets off validation of the password ACK and improves communication when using the current socket.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4FullConePasswordACK(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received password ACK for ipv4 FULLCONE connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            if (currentState == STATE_TRYING_IPV4_FULLCONE || currentState == STATE_DUAL_TRYING_IPV4_FULLCONE) //If not attempting IPv4 hole punch anymore return
            {
                //Store the password received
                MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
                BinaryReader r = new BinaryReader(strm);
                ACKpasswordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
                ACKpasswordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
                //Construct and send an ACK for this password if valid
                byte[] passwordAckHeader = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_FINALPASSWORD, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordAckHeader, 0, passwordAckHeader.Length);
                //Write the password
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                //Send it to the ipv4 public address
                Send(strm2.ToArray(), ipv4PublicEP);
                if (log.IsDebugEnabled && ipv4PublicEP != null)
                    log.Debug("Sent ipv4 fullcone connection attempt to: " + ipv4PublicEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent direct ipv4 FULLCONE connection attempt to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 fullcone packet during hole punching if a direct ipv4 fullcone connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        /// <param name="from">The endpoint sending to us.</param>
        public void HandleIPv4FullCone(byte[] packet, int packetLength, IPEndPoint from)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv4 FULLCONE connection from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 fullcone packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] receivedPassword = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            receivedPassword = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (receivedPassword[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv4 FULLCONE password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv4 FULLCONE password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation
                byte[] passwordHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD_ACK, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordHead, 0, passwordHead.Length);
                strm2.Write(passwordReceived, 0, passwordReceived.Length);
                //Send the ACK
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent ACK for ipv4 fullcone connection attempt to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent ACK for direct ipv4 FULLCONE connection to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                
                //Send a reverse connection attempt - Only if we weren't already using a public or lan address which are better suited to the reverse path / quicker
                if (!SENDEP.Equals(ipv4LocalEP) && !SENDEP.Equals(ipv4PublicEP))
                {
                    byte[] passwordReverseHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD_ACK_REVERSE, false);
                    MemoryStream strm3 = new MemoryStream();
                    strm3.Write(passwordReverseHead, 0, passwordReverseHead.Length);
                    strm3.Write(passwordReceived, 0, passwordReceived.Length);
                    strm3.Write(IPEndPointObfuscator.ObfuscateToBytes(from), 0, IPEndPointObfuscator.ObfuscateToBytes(from).Length);
                    //Send the reverse message so if the other node suceeds receiving, he will be able to use the reverse endpoint directly
                    Send(strm3.ToArray(), from);
                    log.Debug("Sent attempt to use the reverse path of the incomming ipv4 fullcone connection");
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Attempting to reverse the path : Sent ipv4 FULLCONE reverse password to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + from.Address.ToString() + " (" + from.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv4 FULLCONE password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv4CONE/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 fullcone ACK packet during hole punching if a direct ipv4 connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4FullConeReply(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received direct ipv4 FULLCONE connection ACK from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

            //We have received an ipv4 fullcone packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking direct ipv4 FULLCONE ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Direct ipv4 FULLCONE ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

                //We don't do anything if the public address is the lan address (expected test case if one pc has two NICs or something similar)
                if (!SENDEP.Equals(ipv4LocalEP))
                {
                    SENDEP = ipv4PublicEP;
                    if (mySockServer.Supports(AddressFamily.InterNetworkV6))
                    {
                        currentState = STATE_DUAL_IMPROVED_IPV4_FULLCONE;
                    }
                    else
                    {
                        currentState = STATE_IMPROVED_IPV4_FULLCONE;
                    }
                    NotifyNATImproved();
                    if (log.IsDebugEnabled && ipv4PublicEP != null && epNodeId != null)
                        log.Debug("Improved connection to communicate directly over ipv4 fullcone with: " + ipv4PublicEP.Address.ToString() + " : " + epNodeId.ToString());
                    if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                        addNatLogMessage("Improved connection to communicate directly over ipv4 FULLCONE with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Direct ipv4 FULLCONE ACK password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("direct/ipv4CONE/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 fullcone reverse packet during hole punching if a direct ipv4 fullcone connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4FullConeReverse(byte[] packet, int packetLength)
        {
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received REVERSE ipv4 FULLCONE connection attempt from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 fullcone reverse attempt packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != password[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv4 FULLCONE password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv4 FULLCONE password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                //Send a confirmation so this node updates it's SENDEP
                byte[] passwordReverseConfirmHead = PacketHelper.CreateCommonHeader(myNodeId, epNodeId, MESSAGE_TYPE_DIRECT_IPV4_FULLCONE_PASSWORD_ACK_REVERSE_CONFIRM, false);
                MemoryStream strm2 = new MemoryStream();
                strm2.Write(passwordReverseConfirmHead, 0, passwordReverseConfirmHead.Length);
                strm2.Write(ACKpasswordReceived, 0, ACKpasswordReceived.Length);
                strm2.Write(packet, COMMON_HEADER_SIZE + DIRECT_IPV4_PUBLIC_PASSWORD_BYTES, packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV4_PUBLIC_PASSWORD_BYTES));
                Send(strm2.ToArray(), SENDEP);
                if (log.IsDebugEnabled && SENDEP != null)
                    log.Debug("Sent confirmation that the reverse path for ipv4 fullcone connection attempt works to: " + SENDEP.Address.ToString());
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("Sent confirmation that the reverse path for direct ipv4 FULLCONE connection attempt works to: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv4 FULLCONE password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv4CONE/passwordReqFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }

        /// <summary>
        /// Decides when or not received an ipv4 fullcone reverse-confirmation packet during hole punching if a direct ipv4 fullcone connection works.
        /// </summary>
        /// <param name="packet">The packet content.</param>
        /// <param name="packetLength">The packet length.</param>
        public void HandleIPv4FullConeReverseConfirmed(byte[] packet, int packetLength)
        {
            //If this process has worked change the connection to use the remnants of the reverse path (we could be using relay or any other means to receive, but we can be sure
            //ipv4 works on a endpoint that has received a direct reverse confirmation message
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Received reverse ipv4 FULLCONE connection confirmation from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //We have received an ipv4 fullcone packet from the remote node, check if the password is correct
            MemoryStream strm = new MemoryStream(packet, COMMON_HEADER_SIZE, packetLength - COMMON_HEADER_SIZE, false);
            BinaryReader r = new BinaryReader(strm);
            //Read the password in
            byte[] passwordReceived = new byte[DIRECT_IPV4_PUBLIC_PASSWORD_BYTES];
            passwordReceived = r.ReadBytes(DIRECT_IPV4_PUBLIC_PASSWORD_BYTES);
            //Check password
            bool works = true; //Assume default
            //Compare each byte of the password
            for (int i = 0; i < DIRECT_IPV4_PUBLIC_PASSWORD_BYTES; i++)
            {
                if (passwordReceived[i] != ACKpassword[i])
                {
                    works = false;
                    break;
                }
            }
            if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                addNatLogMessage("Checking reverse ipv4 FULLCONE confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
            //Output a result
            if (works)
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                    addNatLogMessage("PASSWORD OK : Reverse ipv4 FULLCONE confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());

                //Check if not a lan address (i.e. we don't want to do anything even if this packet got here)
                if (!SENDEP.Equals(ipv4LocalEP))
                {
                    IPEndPoint remote;
                    try
                    {
                        remote = IPEndPointObfuscator.DeObfuscate(r.ReadBytes(packetLength - (COMMON_HEADER_SIZE + DIRECT_IPV4_PUBLIC_PASSWORD_BYTES)));
                    }
                    catch (Exception e)
                    {
                        log.Debug(e);
                        remote = null;
                    }
                    if (remote != null) //Belt and braces
                    {
                        SENDEP = remote;
                        if (mySockServer.Supports(AddressFamily.InterNetworkV6))
                        {
                            currentState = STATE_DUAL_IMPROVED_IPV4_FULLCONE;
                        }
                        else
                        {
                            currentState = STATE_IMPROVED_IPV4_FULLCONE;
                        }
                        NotifyNATImproved();
                        if (log.IsDebugEnabled && ipv4PublicEP != null && epNodeId != null)
                            log.Debug("Improved connection to communicate over ipv4 fullcone with: " + ipv4PublicEP.Address.ToString() + " : " + epNodeId.ToString());
                        if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                            addNatLogMessage("Improved connection (via reverse path) to communicate directly over ipv4 FULLCONE with: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + SENDEP.Address.ToString() + " (" + SENDEP.Port.ToString() + ") : " + epNodeId.ToString());
                    }
                }
            }
            else
            {
                if (SENDEP != null && EPaddressBind != null && EPaddressBind.GetAddress != null)
                {
                    addNatLogMessage("PASSWORD FAILED : Reverse ipv4 FULLCONE confirmation password from: " + ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                    if (CommsManager.CommsStats != null)
                        CommsManager.CommsStats.Publish("reverse/ipv4CONE/passwordAckFailed", ((URIAddress)EPaddressBind.GetAddress).AddressURI + " : " + epNodeId.ToString());
                }
            }
        }
        #endregion
    }
}
