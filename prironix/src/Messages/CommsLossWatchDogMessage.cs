using System;
using AnnealingStream;
using log4net;
using System.Collections;

namespace prironix.Messages
{
  /// <summary>
  /// A message which informs prironix that it is time to check the 
  /// status of the currnt node channels for loss. 
  /// </summary>
  internal class CommsLossWatchDogMessage : MsgToDeliver
  {
    /// <summary>
    /// Builds the message up. Just adds one task to the message queue;
    /// the task to call Handle() if no other messages are in the queue
    /// earlier.
    /// </summary>
    public CommsLossWatchDogMessage(long delay) : base(null, null, delay) {}

    public override void Handle(CommsManager mgr)
    {
      try{
        // CHECK FOR NODE CHANNELS WHICH ARE UNDER CONGESTION
        ArrayList congestedChannels = new ArrayList();

        NodeChannel nodeChannel;

        lock(mgr.mapNodeIdToChannel){
          foreach(object o in mgr.mapNodeIdToChannel.Values){
            nodeChannel=(NodeChannel)o;
            // This check also resets the loss counter, so every pass measures only the loss since
            // the last pass.
            if(nodeChannel.lossMon.IsLossRateExceededAndReset(LossMonitor.MAX_LOSS_ALLOWED_FOR_CONGESTION)){
              if(!congestedChannels.Contains(nodeChannel))
                congestedChannels.Add(nodeChannel);
            }
          }

          if(congestedChannels.Count > 0){
            // Example: 3 congested out of 20 channels is 15%. Above the limit, no messages are
            // sent at all, which avoids adding more traffic.
            double percCongested = (((double)congestedChannels.Count)/((double)mgr.mapNodeIdToChannel.Count))*100;

            if(percCongested > TransportProtocol.MAX_ACCEPTABLE_PERCENTAGE_CHANNELS_CONGESTED){
              // NETWORK CONGESTED, BE QUIET FOR A WHILE.. ZZZzzz..
            }else{
              foreach(object o in congestedChannels){
                nodeChannel=(NodeChannel)o;

                // SEND A CONGESTION MESSAGE TO NODES WITH CONGESTED CHANNELS
                if(nodeChannel.SENDEP != null && nodeChannel.epNodeId != null && nodeChannel.epNodeId != "" && nodeChannel.GetMyNodeID != null && nodeChannel.GetMyNodeID != ""){
                  byte[] msg = PacketHelper.CreateCommonHeader(nodeChannel.GetMyNodeID, nodeChannel.epNodeId, MessageType.PoorConnection, false);
                  mgr.myMultiSocketServer.Send(msg, nodeChannel.SENDEP);
                }
              }
            }
          }
        }

        // The lossy-report check runs only on every second pass, so it covers two watchdog
        // periods.
        if(!mgr.halfTimeDivider){
          mgr.halfTimeDivider = true;
        }else{
          lock(mgr.nodesWhichHaveReportedLossyConnections){
            if(mgr.nodesWhichHaveReportedLossyConnections.Count > 0){
              // Divides by the current channel count; with zero channels the result is infinity or
              // NaN, not an exception.
              double percCongested = (((double)mgr.nodesWhichHaveReportedLossyConnections.Count)/((double)mgr.mapNodeIdToChannel.Count))*100;

              if(percCongested > TransportProtocol.MAX_ACCEPTABLE_PERCENTAGE_CHANNELS_CONGESTED){
                if(mgr.poorUploadEvent != null){
                  mgr.poorUploadEvent();
                }
              }
            }

            // Reports are cleared after each check, whether or not the event fired.
            mgr.nodesWhichHaveReportedLossyConnections.Clear();
          }

          mgr.halfTimeDivider = false;
        }
      }
      finally{
        // Rescheduled in finally, so an exception does not stop the watchdog.
        mgr.msgQueue.Add(new CommsLossWatchDogMessage(TransportProtocol.LOSS_WATCH_DOG_FREQUENCY));
      }
    }
  }
}
