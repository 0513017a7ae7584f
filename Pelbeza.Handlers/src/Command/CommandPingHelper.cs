/*
 * Sends a series of pastry pings one second apart on a background thread and streams each reply
 * and a closing loss summary to the client. The constructor starts everything: Go opens a
 * multi-reply, registers Callback for 'pingreply' control messages and starts the sender thread.
 * The sequence number carried by each ping indexes sendTimes, so Callback can work out the round
 * trip for that ping.
 */
using System;
using System.Threading;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Applications.PastryControl;
using log4net;
using System.Reflection;

namespace Pelbeza.Handlers.Command
{
	/// <summary>
	/// Description of CommandPingHelper.
	/// </summary>
	public class CommandPingHelper
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private int count = 0;
		private int replies = 0;
		private ISyncProtocolClient client;
		private PastryControl pastryControl;
		private int iterations;
		private string target;
		private DateTime[] sendTimes;
		public CommandPingHelper(ISyncProtocolClient client, PastryControl pastryControl, string target, int iterations)
		{
			this.client = client;
			this.pastryControl = pastryControl;
			this.iterations = iterations;
			this.target = target;
			sendTimes = new DateTime[iterations];
			Go();
		}
		
		private void Go()
		{
			client.StartingMultiReply();
			client.ReplyString("\r\nSending " + iterations + " pastry pings to " + ((target == null) ? "myself" : target) + ":\r\n");
			pastryControl.ControlWatcherMap.Add("pingreply", new PastryControlWatcher(Callback));
			StartBackgroundThread();
		}
		public void StartBackgroundThread()
		{
			Thread sendThread = new Thread(new ThreadStart(SendPings));
			sendThread.IsBackground = true;
			sendThread.Start();
		}
		private void SendPings()
		{
			do
			{	
				DateTime now = DateTime.Now;
				sendTimes[count] = now;
				
				try
				{
				    pastryControl.sendControlMessage(makePing(count));
				}
				catch (FormatException)
				{
					// A target that is not a valid node id stops sending; the summary below still
					// runs.
					client.ReplyString("Bad nodeId: " + target + "\r\n");
					break;
				}
				// The pause also gives the last ping one second to be answered before the watcher
				// is removed; later replies are not counted.
				Thread.Sleep(1000);
			} while(++count < iterations);
			pastryControl.ControlWatcherMap.Remove("pingreply");
			if (replies < iterations)
			{
                // Integer arithmetic: 5 pings with 3 replies give 100 - 300/5 = 40% (2).
                client.ReplyString("" + (100 - 100 * replies / iterations) + "% (" + (iterations - replies) + ") of the messages were lost.\r\n\r\n");
			}
			else
			{
				client.ReplyString("Everything OK.\r\n\r\n");
			}
			client.FinishedMultiReply();
		}
		
		private void Callback(string data, string sequenceNo)
		{
			DateTime now = DateTime.Now;
			TimeSpan timeTaken = now - sendTimes[int.Parse(sequenceNo)];
			client.ReplyString("[" + timeTaken.TotalSeconds + "s] " + data + "\r\n");
			replies++;
		}
		private PastryControlMessage makePing(int sequenceNumber)
		{
			PastryControlMessage pastryControlMessage = new PastryControlMessage("ping");
			pastryControlMessage.parameters[PastryControlMessage.SEQUENCE_NUMBER] = sequenceNumber.ToString();
			if (target != null)
			{
				pastryControlMessage.parameters.Add("sendto", target);
			}
			return pastryControlMessage;
		}
	}
}
