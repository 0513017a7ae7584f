namespace Pelbeza.Applications.PastryControl {
	using System;
	using System.Collections;
	using System.Reflection;
	using log4net;
	using AnnealingStream;

    /// <summary>
    /// Control protocol for Pastry.
    /// 
    /// This allows a user to send packets to a node and have that node perform some action.
    /// </summary>
    public class PastryControl : Application {
		private Node node;
        private Timer time;
        private Hashtable controlHandlerMap = new Hashtable();
        private Hashtable controlWatcherMap = new Hashtable();
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Map of the control watchers
        /// </summary>
        public Hashtable ControlWatcherMap
        {
            get {
                return controlWatcherMap;
            }

            set {
                controlWatcherMap = value;
            }
        }

        /// <summary>
        /// New PastryControl stuff, generic control
        /// </summary>
        /// <param name="myNode">The node the application is on.</param>
        /// <param name="myTime">The current time at this node.</param>
        public PastryControl(Node myNode, Timer myTime) {
			node = myNode;
            time = myTime;
				
            // Keys are lowercase because dispatchCommand looks up the message name as it is.
            // Watchers are also looked up under these same names.
            AddHandler("ping", new PastryControlHandler(Ping));
            AddHandler("pingreply", new PastryControlHandler(PingReply));
            AddHandler("trace", new PastryControlHandler(Trace));
            AddHandler("traceenroute", new PastryControlHandler(TraceEnroute));
            AddHandler("traceend", new PastryControlHandler(TraceEnd));
		}
		
		public void NewNodeInNamespace(NodeIdAddressBind address) {
		}
		
		public void AddedNodeToRoutingTable(Node node, NodeIdAddressBind address) {
		}
		
		public void RemovedNodeFromRoutingTable(Node node, NodeIdAddressBind address) {
		}
		
		public void Initialized() {
		}
		
		public void SetNode(Node node) {
		}
		
		public String GetName() {
				return "ControlProtocol";
		}

        /// <summary>
        /// Adds a handler for a particular command
        /// </summary>
        /// <param name="name">The name of the command which will trigger this handler.</param>
        /// <param name="handler">The handler handling the command.</param>
        public void AddHandler(String name, PastryControlHandler handler) {
            // Only the registration key is lowercased. A message whose name has capitals finds no
            // handler.
            string key = name.ToLower();
            PastryControlHandler oldHandler = (PastryControlHandler) controlHandlerMap[key];
            controlHandlerMap.Remove(key);
            // Adding to a null delegate yields the new handler alone. A second registration under
            // the same name chains both handlers, which run in the order they were added.
            oldHandler += handler;
            // The old entry is removed first because Hashtable.Add throws on an existing key.
            controlHandlerMap.Add(key, oldHandler);
        }
		
		/**
		 * Dispatches a special command to the correct handler
		 */
		public void dispatchCommand(PastryControlMessageEvent evt, Node state) {
            // Null for a command with no registered handler, which is then ignored.
            PastryControlHandler handler = (PastryControlHandler) controlHandlerMap[ evt.Message.name ];

            string sendto = (String)evt.Message.parameters[PastryControlMessage.SENDTO_KEY];
            NodeId sendToId = (sendto != null) ? NodeId.Parse(sendto) : null;
            
            string deliverto = (String)evt.Message.parameters[PastryControlMessage.DELIVERTO_KEY];
			
            // If we are the node and there is a deliverto parameter, we are not the last 
            // node. We need to forward the message on to the node. This is what the client sets 
            // in PastryControl.sendControlMessage
			if ( state.NodeId.Equals(sendToId) && deliverto != null ) {
                // remove sendto the id, PastryControl is going to route this message
                // to the deliverto side again.
                evt.Message.parameters.Remove(PastryControlMessage.SENDTO_KEY);
                // sendControlMessage adds this node's FROMID and FROMADDRESS only where they are
                // not already present.
                sendControlMessage(evt.Message);
			}
			
			// Otherwise, dispatch the command
			else {
				if ( handler != null ) {
					// A chained delegate runs every handler registered under this name.
					handler( this, state, evt );
				}
			}
		}
		
		/**
		 * This is called when a command is routed to enroute a node.  This will call
		 * the appropriate command handlers
		 */
		public NodeIdAddressBind enrouteCommand(PastryControlMessageEvent evt, Node state, NodeIdAddressBind next) {
			string route = (String)evt.Message.parameters[PastryControlMessage.ROUTE_KEY];
			
			// "deliver" runs handlers only on delivery. Any other route value, including none,
			// runs them at every node the event passes.
			if ( !"deliver".Equals(route) ) {
				// dispatch if we should just deliver and not run this on each
				// node along the way
				dispatchCommand(evt, state);
			}
				
			// The next hop is returned unchanged; handlers never redirect the event.
			return next;
		}

		/// <summary>
        /// Constructs and sends a ControlMessage. Automatically adds
        /// the sender's id and address.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public void sendControlMessage(PastryControlMessage message) {
            PastryControlMessageEvent evt = new PastryControlMessageEvent();
            evt.Message = message;
            // Without SENDTO or DELIVERTO the event goes to this node's own bind.
            NodeIdAddressBind trg = node.NodeIdAddressBind;
            string rtoString = null;

            // A FROMID already present is kept, so a forwarded message still names its first
            // sender.
            if (!message.parameters.ContainsKey(PastryControlMessage.FROMID_KEY)) {
                message.parameters.Add(PastryControlMessage.FROMID_KEY, node.NodeIdAddressBind.NodeId.ToString());
            } else {
                log.Info("somehow " + PastryControlMessage.FROMID_KEY + " has already been added");
            }

            if (!message.parameters.ContainsKey(PastryControlMessage.FROMADDRESS_KEY)) {
                message.parameters.Add(PastryControlMessage.FROMADDRESS_KEY, node.NodeIdAddressBind.GetAddress.ToString());
            } else {
                log.Info("somehow " + PastryControlMessage.FROMADDRESS_KEY + " has already been added");
            }

            rtoString = (string) message.parameters[PastryControlMessage.SENDTO_KEY];
            
            if (rtoString == null) 
                rtoString = (string) message.parameters[PastryControlMessage.DELIVERTO_KEY];

            // A message naming another node goes straight to it; the comms layer finds the node
            // by its id.
            if (rtoString != null && !node.NodeId.Equals(NodeId.Parse(rtoString))) {
                trg = new NodeIdAddressBind(null, NodeId.Parse(rtoString));
            }
            node.SendEventNode(trg, evt, this);
            if (log.IsDebugEnabled) log.Debug("delivering to: " + trg.NodeId);
        }

        /// <summary>
        /// Handles a trace command.
        /// </summary>
        /// <param name="protocol">The protocol making the call.</param>
        /// <param name="node">The node making the call.</param>
        /// <param name="evt">The event making the call.</param>
        public void Trace(PastryControl protocol, Node node, PastryControlMessageEvent evt) {
            log.Debug("=== Received command " + evt.Message.name + " from " + evt.Source.ToString() + "  ===");

            String agentid = (string) evt.Message.parameters[PastryControlMessage.SENDTO_KEY];
            NodeId ridToReply = (agentid != null) ? NodeId.Parse(agentid) : null;
			
			PastryControlMessage ctrlMessage;
			// This node being the SENDTO target ends the trace; any other node reports a hop.
			if ( node.NodeId.Equals(ridToReply) ) {
				ctrlMessage = new PastryControlMessage("traceend");
			}
			else {
				ctrlMessage = new PastryControlMessage("traceenroute");
			}
			
			// Addressed back to the originator through the FROMID that sendControlMessage stamped
			// on the trace.
			ctrlMessage.parameters.Add(PastryControlMessage.SENDTO_KEY,
					evt.Message.parameters[PastryControlMessage.FROMID_KEY]);
            
			protocol.sendControlMessage(ctrlMessage);
        }
		
        /// <summary>
        /// Handles a traceEnd command.
        /// </summary>
        /// <param name="protocol">The protocol making the call.</param>
        /// <param name="node">The node making the call.</param>
        /// <param name="evt">The event making the call.</param>
		public void TraceEnd(PastryControl protocol, Node node, PastryControlMessageEvent evt) {

            // May be null; it is passed to the watcher as it is.
            String sequence = (String)evt.Message.parameters[PastryControlMessage.SEQUENCE_NUMBER];

            String res;
            res = "Reached " + evt.Source.ToString() + "\r\n";
            log.Debug(res);

            // With no watcher registered, the report only goes to the log.
            if (ControlWatcherMap["traceend"] != null)
            {
                ((PastryControlWatcher)ControlWatcherMap["traceend"])(res, sequence);
            }
		}

        /// <summary>
        /// Handles a traceEnroute command.
        /// </summary>
        /// <param name="protocol">The protocol making the call.</param>
        /// <param name="node">The node making the call.</param>
        /// <param name="evt">The event making the call.</param>
		public void TraceEnroute(PastryControl protocol, Node node, PastryControlMessageEvent evt) {
            String sequence = (string)evt.Message.parameters[PastryControlMessage.SEQUENCE_NUMBER];
            String result = "Hop " + evt.Source.ToString();
            log.Debug(result);

            if (ControlWatcherMap["traceenroute"] != null)
            {
                ((PastryControlWatcher)ControlWatcherMap["traceenroute"])(result, sequence);
            }
		}
		
        /// <summary>
        /// Handles a ping command.
        /// </summary>
        /// <param name="protocol">The protocol making the call.</param>
        /// <param name="node">The node making the call.</param>
        /// <param name="evt">The event making the call.</param>
		public void Ping(PastryControl protocol, Node node, PastryControlMessageEvent evt) {

            String sequence = (String)evt.Message.parameters[PastryControlMessage.SEQUENCE_NUMBER];

            String msg = "=== Received command " + evt.Message.name + " from " + evt.Source.ToString() + "  ===";
            log.Debug(msg);

            PastryControlMessage ctrlMessage = new PastryControlMessage("pingreply");
            // This should make sure we go back to the original sender
            ctrlMessage.parameters.Add(PastryControlMessage.SENDTO_KEY, 
                evt.Message.parameters[PastryControlMessage.FROMID_KEY] );
            
            // Echoing the sequence lets the pinging node match this reply to its ping. The indexer
            // also stores a missing sequence as null.
            ctrlMessage.parameters[PastryControlMessage.SEQUENCE_NUMBER] = evt.Message.parameters[PastryControlMessage.SEQUENCE_NUMBER];
            protocol.sendControlMessage(ctrlMessage);

            // The watcher is told after the reply has been sent.
            if (ControlWatcherMap["ping"] != null)
            {
                ((PastryControlWatcher)ControlWatcherMap["ping"])(msg, sequence);
            }
		}

        /// <summary>
        /// Handles a pingreply command.
        /// </summary>
        /// <param name="protocol">The protocol making the call.</param>
        /// <param name="node">The node making the call.</param>
        /// <param name="evt">The event making the call.</param>
		public void PingReply(PastryControl protocol, Node node, PastryControlMessageEvent evt) {
            // the sequence number, which may be null
            String sequence = (String)evt.Message.parameters[PastryControlMessage.SEQUENCE_NUMBER];

            // A null sequence prints as empty brackets. Sequence "7" from source S gives "pp reply
            // [7] from S".
            String sMsg = "pp reply [" + evt.Message.parameters[PastryControlMessage.SEQUENCE_NUMBER] + "] from " +
                evt.Source.ToString();
            log.Debug(sMsg);

            if (ControlWatcherMap["pingreply"] != null)
            {
                ((PastryControlWatcher)ControlWatcherMap["pingreply"])(sMsg, sequence);
            }
		}

        /// <summary>
        /// Handles a message command.
        /// </summary>
        /// <param name="protocol">The protocol making the call.</param>
        /// <param name="node">The node making the call.</param>
        /// <param name="evt">The event making the call.</param>
        public void Message(PastryControl protocol, Node node, PastryControlMessageEvent evt) {            
            // The constructor registers no "message" handler, so this only runs if added through
            // AddHandler. The watcher gets no sequence.
            String sMsg = "Got Message:" + evt.Source.ToString();
            if (ControlWatcherMap["message"] != null)
            {
                ((PastryControlWatcher)ControlWatcherMap["message"])(sMsg, null);
            }
		}
	}
}
