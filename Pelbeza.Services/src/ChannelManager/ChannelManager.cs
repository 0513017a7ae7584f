/*
 * Routes control messages from channels to content-type handlers. Run subscribes to the
 * ControlMessageArrived event of each async and sync channel and then starts it. Each arriving
 * message is dropped if it is null, invalid, has no "type" header, or carries a forNode header
 * that does not select this node. Otherwise every handler registered under its type gets the
 * message, together with a reply client: the sending client for sync channels, or a client that
 * only logs for async ones. The channel lists, handler table and node id are set through the
 * properties before Run.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.Channels;
using log4net;

namespace Pelbeza.Services.ChannelManager
{
	public class ChannelManager
	{
                 private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
               
            /// <summary>
            /// Run casts each element to AsyncChannel, so any other element type throws
            /// InvalidCastException there.
            /// </summary>
            private ArrayList asyncChannels;
            /// <summary>
            /// Run casts each element to SyncChannel.
            /// </summary>
            private ArrayList syncChannels;
            /// <summary>
            /// Maps a "type" header value to an IContentTypeHandler[]. The lookup casts the value
            /// to that array type, and the table must be set before any message gets past the
            /// filters.
            /// </summary>
            private Hashtable contentTypeHandlers;
            /// <summary>
            /// Compared with the forNode header, either for equality or as the input to its regex.
            /// </summary>
            private string pastryNodeId;
            /// <summary>
            /// Reply path handed to handlers for messages that come from async channels.
            /// </summary>
            private ISyncProtocolClient asyncReplyClient = new LogReplyClient();

            public ChannelManager()
            {
                log.Debug("ChannelManager: created");
            }

            public ArrayList AsyncChannels
            {
                get { return asyncChannels; }
                set { asyncChannels = value; }
            }

            public ArrayList SyncChannels
            {
                get { return syncChannels; }
                set { syncChannels = value; }
            }

            public System.Collections.Hashtable ContentTypeHandlers
            {
                get { return contentTypeHandlers; }
                set { contentTypeHandlers = value; }
            }
            public string PastryNodeId
            {
                get { return pastryNodeId; }
                set { pastryNodeId = value; }
            }

            //Start Channel objects passing down our ControlMessageArrived delegate function	
            public void Run()
            {
                // A null list is skipped. Calling Run a second time adds the handler again, so
                // each message would then be handled twice per channel.
                if (AsyncChannels != null)
                {
                    foreach (AsyncChannel c in AsyncChannels)
                    {
                        // Subscribe before starting the channel so that no message raised at
                        // start-up is missed.
                        c.ControlMessageArrived += new ControlMessageArrivedEventHandler(ControlMessageArrived);
                        c.Run();
                    }
                }

                if (SyncChannels != null)
                {
                    foreach (SyncChannel c in SyncChannels)
                    {
                        c.ControlMessageArrived += new ControlMessageArrivedEventHandler(ControlMessageArrived);
                        c.Run();
                    }
                }
                log.Debug("ChannelManager: running");
                
            }

            /// <summary>
            /// The checks run from cheapest to dearest and each one returns quietly. Nothing is
            /// logged or replied for a rejected message.
            /// </summary>
            private void ControlMessageArrived(object sender, ControlMessageEventArgs e)
            {
                if (e.message == null) return;
                if (e.message.isValid() == false)
                {
                    return;
                }

                if (e.message.GetHeader("type") == null)
                {
                    return;
                }

                // Does this message pass the filters for this node?
                if (!NodeShouldHandleMessage(e.message))
                {
                    return;
                }

                // See if we have any handlers registered to handle this content type
                IContentTypeHandler[] h = (IContentTypeHandler[])contentTypeHandlers[e.message.GetHeader("type")];
                if (h == null)
                {
                    return;
                }

                // Send the message to every registered handler
                foreach (IContentTypeHandler handler in h)
                    handler.HandleContent(e.message, e.isSyncProtocolClient ? (ISyncProtocolClient)sender : asyncReplyClient);
            }

            private bool NodeShouldHandleMessage(ControlMessage message)
            {
                bool pass = ForNodeCheck(message);

                return pass;
            }
            /// <summary>
            /// With no forNode header the message passes. With one, it passes on exact equality
            /// with PastryNodeId, or else when forNode, used as a pattern, finds a match anywhere
            /// in the id.
            /// </summary>
            private bool ForNodeCheck(ControlMessage message)
            {
                bool pass = true;

                // Check forNode field
                string val = message.GetHeader("forNode");
                if (val != null)
                {
                    pass = false;
                    if (val == this.PastryNodeId)
                    {
                        log.Debug("A message arrived addressed to us");
                        pass = true;
                    }
                    else
                    {
                        try
                        {
                            // forNode comes from the message and is used as the pattern, so the
                            // one-second timeout bounds a costly pattern. A timeout counts as no
                            // match. An invalid pattern also counts as no match.
                            Match m = Regex.Match(this.PastryNodeId, val, RegexOptions.None, TimeSpan.FromSeconds(1));
                            if (m.Success)
                            {
                                log.Debug("A message arrived and we match the forNode regex");
                                pass = true;
                            }
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            log.Debug("A message arrived and matching the forNode regex timed out");
                        }
                        catch (ArgumentException)
                        {
                            log.Debug("A message arrived with a forNode value that is not a valid regex");
                        }
                    }
                }

                return pass;
            }

            /// <summary>
            /// The reply path for messages from async channels, which have none: replies go to the log.
            /// </summary>
            private class LogReplyClient : ISyncProtocolClient
            {
                public event ControlMessageArrivedEventHandler ControlMessageArrived;
                /// <summary>
                /// Only the body is logged, at Info level, and headers are dropped.
                /// </summary>
                public void Reply(ControlMessage data) { log.Info(data.Body); }
                public void ReplyString(string messageBody) { log.Info(messageBody); }
                public void StartBackgroundThread() { }
                public void StartingMultiReply() { }
                public void FinishedMultiReply() { }
            }
	}
}
