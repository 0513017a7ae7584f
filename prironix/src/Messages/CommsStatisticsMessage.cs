using System;
using System.Net;
using AnnealingStream;
using log4net;
using System.Reflection;
using System.Collections;
using System.Text;

namespace prironix.Messages
{
  /// <summary>
  /// A ,essage which informs CommsManager that it is time to perfomr a couple of checks
  /// and update the global variables in this class. This class's task is not to
  /// display anything about the statistics - just update variables in this class.
  /// </summary>
  internal class CommsStatisticsMessage : MsgToDeliver
  {
    /// <summary>
    /// The fields below are static, so their state is shared by every instance and lasts across
    /// runs of the handler.
    /// </summary>
    private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Keeps track of the last time the Handle() method was called.
    /// </summary>
    private static DateTime lastStatsExecuted = DateTime.Now;

    /// <summary>
    /// Map of LAN ips to communications manager public ips
    /// </summary>
    private static Hashtable nodeToLocal = new Hashtable();

    /// <summary>
    /// Map of node channels to there state
    /// </summary>
    private static Hashtable nodeToChannel = new Hashtable();

    /// <summary>
    /// List of nodes on the LAN
    /// </summary>
    private static ArrayList lanNodes = new ArrayList();

    /// <summary>
    /// Adds itself onto the message queue defering processing until after
    /// delay milleseconds. 
    /// </summary>
    public CommsStatisticsMessage(long delay) 
        : base(null, null, delay) {}

    /// <summary>
    /// Raises the timestamp events required by this CommsStatisticsMessage.
    /// </summary>
    /// <param name="mgr"></param>
    public override void Handle(CommsManager mgr)
    {
      DateTime timeStampBeforeHandlerExecuted = DateTime.Now;

      try{
        try{
            // The elapsed time since the last run is the denominator for every bandwidth rate.
            TimeSpan totalDuration = timeStampBeforeHandlerExecuted - lastStatsExecuted;

            // AVOID DIVIDE BY ZERO - SHOULD BE INFINITE BUT THIS IS A LITTLE UNREALISTIC
            if(totalDuration.TotalMilliseconds == 0){
              log.Warn("time different 0 miliseconds");
              // 10000 ticks is 1 ms, so a zero interval is treated as 1 ms.
              totalDuration = totalDuration.Add(new TimeSpan(10000));
            }

            // PERFORM STATISTICAL CALCULATIONS
            int totalBandwidthInbound = (int)((mgr.myMultiSocketServer.GetBytesReceived()*8)/(totalDuration.TotalMilliseconds/1000)); // X bytes * (8 bits / 1 byte) / (Y ms * (1 s / 1000 ms)) = (X 8 / (Y / 1000)) bits / s, where X/Y equals amount of bytes recieved in the time it took.
            mgr.myMultiSocketServer.ResetBytesReceived();

            int totalBandwidthOutbound = (int)((mgr.myMultiSocketServer.GetBytesSent()*8)/(totalDuration.TotalMilliseconds/1000)); // X bytes * (8 bits / 1 byte) / (Y ms * (1 s / 1000 ms)) = (X 8 / (Y / 1000)) bits / s, where X/Y equals amount of bytes sent in the time it took.
            mgr.myMultiSocketServer.ResetBytesSent();

            int totalBandwidthInboundC = 0;
            int totalBandwidthOutboundC = 0;

            lock(mgr.mapNodeIdToChannel){
              foreach(object o in mgr.mapNodeIdToChannel.Values){
                NodeChannel nodeChannelTmp = (NodeChannel)o;

                // Each channel's rate is truncated before it is added, so the channel total can
                // fall a little below the socket total.
                totalBandwidthInboundC += (int)((nodeChannelTmp.bytesReceived*8)/(totalDuration.TotalMilliseconds/1000));
                nodeChannelTmp.bytesReceived = 0;

                totalBandwidthOutboundC += (int)((nodeChannelTmp.bytesSent*8)/(totalDuration.TotalMilliseconds/1000));
                nodeChannelTmp.bytesSent = 0;
              }
            }

            // FIRE EVENTS
            // CHANGE EVENTS RAISED BASED ON THE PREVIOUS STATUS OF THE SAME EVENT, THIS IS DONE BECAUSE THE EVENT SYSTEM SENDS EVERY
            // INSTANCE OF THE EVENT RAISED - WITHOUT THESE CHECKS WE WOULD SEND A LOT MORE
            // STATUS INFORMATION THAN WE SHOULD DO.

			if(CommsManager.CommsStats != null) {
				
				// Zero rates are not published.
				if(totalBandwidthInbound > 0){
					CommsManager.CommsStats.Publish("socket/bandwidth/in", totalBandwidthInbound );
				}
				if(totalBandwidthOutbound > 0){
					CommsManager.CommsStats.Publish("socket/bandwidth/out", totalBandwidthOutbound );
				}
			}

            log.Debug("Socket in: " + totalBandwidthInbound + ", out: " + totalBandwidthOutbound + " " + timeStampBeforeHandlerExecuted.Second);
            log.Debug("Channel in: " + totalBandwidthInboundC + ", out: " + totalBandwidthOutboundC + " " + timeStampBeforeHandlerExecuted.Second);


            // FIRE NODE ENDPOINTS CHANGED - THE ADDITION AND REMOVAL OF NODE ENTRIES IN THE LOCAL NODE TABLE
            StringBuilder sb = new StringBuilder("PRIRONIX STATISTICS FOR ");
            sb.Append(mgr.commsLocalNode.NodeId.ToString());
            sb.Append(Environment.NewLine);

            URIAddress newUri = (URIAddress)mgr.commsLocalNode.NodeIdAddressBind.GetAddress;

            StringBuilder uriSb = new StringBuilder();
            uriSb.Append("IPv4 Local EndPoint: ");
            uriSb.Append(newUri.IPv4LocalEndPoint != null ? newUri.IPv4LocalEndPoint.ToString() : "null");
            uriSb.Append(Environment.NewLine);
            uriSb.Append("IPv4 Public EndPoint: ");
            uriSb.Append(newUri.IPv4PublicEndPoint != null ? newUri.IPv4PublicEndPoint.ToString() : "null");
            uriSb.Append(Environment.NewLine);
            uriSb.Append("IPv6 EndPoint: ");
            uriSb.Append(newUri.IPv6EndPoint != null ? newUri.IPv6EndPoint.ToString() : "null");
            uriSb.Append(Environment.NewLine);
            uriSb.Append("IPv4 Relay EndPoint: ");
            uriSb.Append(newUri.RelayIPv4EndPoint != null ? newUri.RelayIPv4EndPoint.ToString() : "null");
            uriSb.Append(Environment.NewLine);
            uriSb.Append("IPv6 Relay EndPoint: ");
            uriSb.Append(newUri.RelayIPv6EndPoint != null ? newUri.RelayIPv6EndPoint.ToString() : "null");
            uriSb.Append(Environment.NewLine);

            sb.Append(uriSb.ToString());

            // The published text starts with the node id, but the summary text does not.
            uriSb.Insert(0, mgr.commsLocalNode.NodeId.ToString() + ":" + Environment.NewLine);

            if(!nodeToLocal.ContainsKey(mgr.commsLocalNode.NodeId.ToString())){
						if(CommsManager.CommsStats != null) {
							CommsManager.CommsStats.Publish("nodeEndPoint/added",uriSb.ToString() );
						}
              nodeToLocal.Add(mgr.commsLocalNode.NodeId.ToString(), newUri);
            }else{
              object obj = nodeToLocal[mgr.commsLocalNode.NodeId.ToString()];
              URIAddress uri = (URIAddress)obj;

              // This compares references, so a new URIAddress object counts as updated even when
              // its contents are the same.
              if(uri != newUri){
						   if(CommsManager.CommsStats != null) {
							 CommsManager.CommsStats.Publish("nodeEndPoint/updated",uriSb.ToString() );
						   }
                nodeToLocal[mgr.commsLocalNode.NodeId.ToString()] = newUri;
              }
            }

            // REMOVE THINGS WHICH ARENT TWERE ANYMORE!!
            ArrayList toRemove1 = new ArrayList();
            // Any stored entry that is not the current node id is published as removed, for
            // example after the local id changes.
            foreach(object o in nodeToLocal.Keys){
              string s = (string)o;
              if(!mgr.commsLocalNode.NodeId.ToString().Equals(s)){
                toRemove1.Add(s);
              }
            }
            foreach(object o in toRemove1){
              string str = (string)o;
						if(CommsManager.CommsStats != null) {
							CommsManager.CommsStats.Publish("nodeEndPoint/removed",str);
						}
              nodeToLocal.Remove(str);
            }


            // BANDWIDTH
            sb.Append("Bandwidth in: " + totalBandwidthInbound + "bps" + Environment.NewLine);
            sb.Append("Bandwidth out: " + totalBandwidthOutbound + "bps" + Environment.NewLine);

            // FIRE CHANNEL CHANGED
            lock(mgr.mapNodeIdToChannel){
              sb.Append("Current number of channels: " + mgr.mapNodeIdToChannel.Count + Environment.NewLine);

              foreach(object o in mgr.mapNodeIdToChannel.Keys){
                string s = (string)o;
                sb.Append("Channel: " + s + Environment.NewLine);

                sb.Append("Connection state: ");
                // Channel states are stored as ints so that only changes are published.
                int state = (((NodeChannel)mgr.mapNodeIdToChannel[s]).GetState);
                sb.Append(TransportStates.GetUserFriendlyString(state));
                sb.Append(Environment.NewLine);

                if(!nodeToChannel.ContainsKey(s)){
						  if(CommsManager.CommsStats != null) {
							 CommsManager.CommsStats.Publish("channel/added", s+"/"+TransportStates.GetUserFriendlyString(state));
						  }
                    nodeToChannel.Add(s, state);
                  log.Info("channel added => " + s + ":" + TransportStates.GetUserFriendlyString(state));
                }else{
                  int oldState = (int)nodeToChannel[s];

                  if(oldState != state){
						if(CommsManager.CommsStats != null) {
							CommsManager.CommsStats.Publish("channel/updated", s+"/"+TransportStates.GetUserFriendlyString(state));
						}
                    nodeToChannel[s] = state;

                    log.Info("channel update => " + s + ":" + TransportStates.GetUserFriendlyString(state));
                  }
                }
              }

              // Removals are collected first, because a Hashtable cannot be changed while it is
              // being enumerated.
              ArrayList toRemove2 = new ArrayList();
              foreach(object o in nodeToChannel.Keys){
                string s = (string)o;
                if(!mgr.mapNodeIdToChannel.ContainsKey(s)){
                  toRemove2.Add(s);
                }
              }
              foreach(object o in toRemove2){
                string s = (string)o;
						if(CommsManager.CommsStats != null) {
							CommsManager.CommsStats.Publish("channel/removed", s);
						}
                nodeToChannel.Remove(s);
                log.Info("channel removed => " + s);
              }
            }

            // FIRE LAN-NODES CHANGED
            lock(mgr.foundLocalNodesTime){
              sb.Append("Number of local nodes on the LAN: " + mgr.foundLocalNodesTime.Count + Environment.NewLine);
              sb.Append("Local Nodes:" + Environment.NewLine);
              foreach(object o in mgr.foundLocalNodesTime.Keys){
                NodeIdAddressBind bind = (NodeIdAddressBind)o;
                sb.Append(bind.ToString() + Environment.NewLine);
                if(!lanNodes.Contains(bind)){
						if(CommsManager.CommsStats != null) {
							CommsManager.CommsStats.Publish("lanNode/added",bind.ToString() );
						}
                    lanNodes.Add(bind);
                }
              }
              // Goes backwards so that RemoveAt does not shift entries that have not been visited
              // yet.
              for(int i=lanNodes.Count-1;i>=0;i--){
                if(!mgr.foundLocalNodesTime.ContainsKey(lanNodes[i])){
						if(CommsManager.CommsStats != null) {
							CommsManager.CommsStats.Publish("lanNode/removed", ((NodeIdAddressBind)lanNodes[i]).ToString());
						}
                  lanNodes.RemoveAt(i);
                }
              }
            }
        }catch(Exception e){
          // Errors are logged and do not stop the run; the finally block still reschedules.
          log.Warn("Exception while getting comms statistics data " + e.ToString());
        }
      }finally{
        // The timestamp is updated even after a failure, so the next interval does not cover the
        // failed run's bytes, which were already reset.
        lastStatsExecuted = timeStampBeforeHandlerExecuted;  // Update the last time this particular event was raised

        mgr.msgQueue.Add(new CommsStatisticsMessage(TransportProtocol.COMMS_STATISTICS_FREQUENCY));
      }
    }
  }
}
