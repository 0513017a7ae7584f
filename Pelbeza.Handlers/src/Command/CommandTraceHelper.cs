/*
 * Runs a pastry traceroute for one command and streams its hops to the client. Go opens a
 * multi-reply, registers EnrouteCallback for each hop report and EndCallback for the final one,
 * then sends the trace; EndCallback removes both watchers and closes the reply.
 */
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Applications.PastryControl;
using log4net;
using System.Reflection;

namespace Pelbeza.Handlers.Command
{
	/// <summary>
	/// Description of CommandTraceHelper.
	/// </summary>
	public class CommandTraceHelper
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private ISyncProtocolClient client;
		private PastryControl pastryControl;
		private string target;
		
		public CommandTraceHelper(ISyncProtocolClient client, PastryControl pastryControl, string target)
		{
			this.client = client;
			this.pastryControl = pastryControl;
			this.target = target;
			Go();
		}
		
		private void Go()
		{
			client.StartingMultiReply();
			client.ReplyString("\r\nTraceroute to " + target + "\r\n");
			pastryControl.ControlWatcherMap["traceend"] = new PastryControlWatcher(EndCallback);
			pastryControl.ControlWatcherMap["traceenroute"] = new PastryControlWatcher(EnrouteCallback);
			try
			{
				pastryControl.sendControlMessage(makeTrace());
			}
			catch
			{
				// If sending fails, the watchers are removed and the reply is closed before the
				// exception is passed on, so no callbacks stay registered.
				pastryControl.ControlWatcherMap.Remove("traceend");
				pastryControl.ControlWatcherMap.Remove("traceenroute");
				client.FinishedMultiReply();
				throw;
			}
		}
		
		private void EndCallback(string data, string foo)
		{
			pastryControl.ControlWatcherMap.Remove("traceend");
			pastryControl.ControlWatcherMap.Remove("traceenroute");
			client.ReplyString(data + "\r\n");
			client.FinishedMultiReply();
		}
		
		private void EnrouteCallback(string data, string foo)
		{
			client.ReplyString(data + "\r\n");
		}
		
		private PastryControlMessage makeTrace()
		{
			PastryControlMessage pastryControlMessage = new PastryControlMessage("trace");
			// Without a target no sendto is added, and the header line shows an empty name.
			if (target != null)
			{
				pastryControlMessage.parameters.Add("sendto", target);
			}
			return pastryControlMessage;
		}
	}
}
