using System;
using Pelbeza.Services.ChannelManager.Interfaces;
using log4net;

namespace Pelbeza.Services.ChannelManager.Channels
{
	/// <summary>
	/// Polls an async protocol client on the scheduler, every Timer seconds, and passes each message
	/// it receives up to the channel manager. A failing poll or message is logged and the next one
	/// goes on.
	/// </summary>
	public class AsyncChannel : ISchedulable
	{
                private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                public event ControlMessageArrivedEventHandler ControlMessageArrived;
                private IScheduler scheduler;
                private string channelUri;
                private int timer;
                private IAsyncProtocolClient client;
                private IMessageFindingStrategy messageFindingStrategy;
                private string lastUri;

                public IScheduler Scheduler
                {
                    get { return scheduler; }
                    set { scheduler = value; }
                }

                public string ChannelUri
                {
                    get { return channelUri; }
                    set { channelUri = value; }
                }

                public int Timer
                {
                    get { return timer; }
                    set { timer = value; }
                }

                public IAsyncProtocolClient Client
                {
                    get { return client; }
                    set { client = value; }
                }

                public IMessageFindingStrategy MessageFindingStrategy
                {
                    get { return messageFindingStrategy; }
                    set { messageFindingStrategy = value; }
                }

                public void Run()
                {
                    messageFindingStrategy.Initialise(channelUri);
                    lastUri = channelUri;
                    scheduler.Add(this, timer);
                }

                public void ISchedulerCallback(object stateInfo)
                {
                    ControlMessage[] messages;
                    try
                    {
                        string uri = messageFindingStrategy.Next(lastUri);
                        messages = client.Receive(uri);
                        lastUri = uri;
                    }
                    catch (Exception ex)
                    {
                        log.Debug("AsyncChannel: poll failed: " + ex.Message, ex);
                        return;
                    }
                    if (messages == null)
                        return;

                    foreach (ControlMessage message in messages)
                    {
                        try
                        {
                            if (ControlMessageArrived != null)
                                ControlMessageArrived(this, new ControlMessageEventArgs(message, false));
                        }
                        catch (Exception ex)
                        {
                            log.Warn("AsyncChannel: message failed: " + ex.Message, ex);
                        }
                    }
                }
	}
}
