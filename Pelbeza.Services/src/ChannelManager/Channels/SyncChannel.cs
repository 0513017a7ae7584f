/*
 * Wraps an ISyncProtocolClient and re-raises its ControlMessageArrived events as its own while
 * keeping the client as sender, so that ChannelManager can reply through it. Client must be set
 * before Run.
 */
using Pelbeza.Services.ChannelManager.Interfaces;
using log4net;

namespace Pelbeza.Services.ChannelManager.Channels
{
	public class SyncChannel
	{
                private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                public event ControlMessageArrivedEventHandler ControlMessageArrived;
                private ISyncProtocolClient client;

                public ISyncProtocolClient Client
                {
                    get { return client; }
                    set { client = value; }
                }
                public void Run()
                {
                    // Subscribe first, then start the background thread, so the first message is
                    // not lost.
                    client.ControlMessageArrived += new ControlMessageArrivedEventHandler(ThrowMessage);
                    client.StartBackgroundThread();
                }

                private void ThrowMessage(object sender, ControlMessageEventArgs e)
		{
                    log.Debug("SyncChannel: message received");
                    // With no subscriber the message is dropped after being logged.
                    if (ControlMessageArrived != null)
                        ControlMessageArrived(sender, e);
		}


        }
}
