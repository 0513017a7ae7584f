/*
 * Interprets a text command from a control client and answers through that client. HandleContent
 * passes the message body to DoCommand, which splits it into tokens and picks a handler by
 * matching the first token as a prefix of a keyword; Show does the same with the second token.
 * Ping and trace hand their work to helper objects that keep replying over time, restart shows a
 * message box and ends the process, and anything unmatched or too short falls back to Help.
 * PastryControl and SplitStreamPipe must be assigned before ping, trace or show stripes runs.
 */
using System;
using System.Text;
using log4net;
using System.Reflection;
using System.Windows.Forms;
using Pelbeza.Applications.PastryControl;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Interfaces;
using AnnealingStream;
using Pelbeza.StatisticsInterfaces;
  
using Pelbeza.SplitStream.StreamPipe;

namespace Pelbeza.Handlers.Command
{
	public class CommandContentTypeHandler : IContentTypeHandler
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		AnnealingStream.Node node;
		SplitStreamPipe splitStreamPipe;
		PastryControl pastryControl;
		IStatisticsLogSink logSink;

		public AnnealingStream.Node Node
		{
		    get { return node; }
		    set { node = value; }
		}
		public SplitStreamPipe SplitStreamPipe
		{
		    get { return splitStreamPipe; }
		    set { splitStreamPipe = value; }
		}
		public PastryControl PastryControl
		{
		    get { return pastryControl; }
		    set { pastryControl = value; }
		}

        public void HandleContent(ControlMessage message, ISyncProtocolClient client)
		{

			DoCommand(message.Body, client);
		}

		private void DoCommand(string commandline, ISyncProtocolClient client)
		{
			string[] command = CommandLineParser.Parse(commandline);
			// A null or empty token list is ignored and nothing is sent to the client.
			if(command == null)
			{
				return;
			}
			if(command.Length == 0)
			{
				return;
			}
			// A token matches when it is a prefix of the keyword, so 'sh' selects show. The checks
			// run in this order, so a token that prefixes two keywords goes to the earlier one:
			// 'm' reaches message, while 'mo' reaches monitor.
			if("ping".StartsWith(command[0]))
			{
				Ping(command, client);
			}
			else if("show".StartsWith(command[0]))
			{
				Show(command, client);
			}
			else if("message".StartsWith(command[0]))
			{
				Message(command, client);
			}
			else if("monitor".StartsWith(command[0]))
			{
				Monitor(command, client);
			}
			else if("restart".StartsWith(command[0]))
			{
				Restart(command, client);
			}
			else if("trace".StartsWith(command[0]))
			{
				Trace(command, client);
			}
			else
			{
				Help(command, client);
			}
		}

        private void Restart(string[] command, ISyncProtocolClient client)
        {
        	String msg = "Livestation needs to restart.";
        	// Any words after the first token replace the default text, each followed by a space,
        	// so 'restart back soon' shows 'back soon '.
        	if (command.Length > 1)
        	{
        	   StringBuilder msgBuilder = new StringBuilder();
               for (int j = 1; j < command.Length; j++)
               {
				    msgBuilder.Append(command[j]);
					msgBuilder.Append(" ");
               }
               msg = msgBuilder.ToString();
			}
            // MessageBox.Show blocks until the box is closed, so the exit below waits for the user
            // and the client gets no reply.
            MessageBox.Show(msg);
            log.Warn("Livestation restarted via command."); 
			Environment.Exit(2); // app will restart  
        }//Restart


		private void Help(string[] command, ISyncProtocolClient client)
		{
			string helpThisOne = null;
			// With a single token the topic stays null and the general text is sent. With more,
			// the second token is the topic only after a literal 'help'; otherwise the first token
			// is. Topics match exactly, not by prefix: Show passing ['show','x'] gives the show
			// help, but ['sh','x'] gives the general text.
			if (command.Length > 1)
			{
				switch (command[0])
				{
					case "help":
						helpThisOne = command[1];
						break;
					default:
						helpThisOne = command[0];
						break;
				}
			}
			switch (helpThisOne)
			{
				case "show":
					client.ReplyString("HELP show:\r\n\r\n  show pastry:\tPrint pastry global statistics\r\n  show leafset:\tPrint pastry leafset\r\n  show routing:\tPrint pastry routing table\r\n  show closest:\tPrint pastry closest nodes\r\n  show channel\r\n  show history\r\n  show anycast\r\n  show parents:\tPrint parent info\r\n  show path:\tPrint path info\r\n  show children: Print children info\r\n  show stripes information\r\n");
				break;
				case "monitor":
					client.ReplyString("HELP monitor\r\n\r\nmonitor pastry [on|off]:\tMonitor changes in pastry including leafset and routing\r\n");
				break;
				default:
					client.ReplyString(
						"HELP:\r\n\r\n" + 
						"  javascript: Enter javascript. End script with a .\r\n" +
						"  show: Print information\r\n" +
						"  ping: Pastry ping\r\n" +
						"  monitor: Listening to changes\r\n" +
						"  restart: Restart the application\r\n" +
						"  quit: Exit this command line\r\n\r\n"
						);
					break;
			}
		}

		private void Show(string[] command, ISyncProtocolClient client)
		{
			// Without a subcommand the show help is produced through a made-up 'help show' token
			// list.
			if(command.Length < 2)
			{
				Help(new string[]{"help", "show"}, client);
			}
			else if ("children".StartsWith(command[1]))
			{
				client.ReplyString(ShowChildren());
			}
			else if ("parents".StartsWith(command[1]))
			{
				client.ReplyString(ShowParents());
			}
			else if ("path".StartsWith(command[1]))
			{
				client.ReplyString(ShowPath());
			}
            else if("stripes".StartsWith(command[1]))
            {
                client.ReplyString( ShowStripesInfo() );
            }
			else
			{
				Help(command, client);
			}
		}

		private void Monitor(string[] command, ISyncProtocolClient client)
		{
			// Needs three tokens, such as 'monitor pastry on'; fewer give the monitor help.
			if(command.Length < 3)
			{
				Help(new string[]{"help", "monitor"}, client);
			}
			else if("pastry".StartsWith(command[1]))
			{
			}
			else
			{
				Help(command, client);
			}
		}

        private String ShowParents()
        {
            return "FIXME: not implemented for revised EvritorStream.";
        }

        private String ShowPath()
        {
            return "FIXME: not implemented for revised EvritorStream.";
        }

        private String ShowChildren()
        {
            return "FIXME: not implemented for revised EvritorStream.";
        }

        private void Ping(string[] command, ISyncProtocolClient client)
        {
			// A null target is reported by the helper as pinging 'myself'.
			string target = null;
			// Five pings unless a count follows the target; a count that is not a number makes
			// Int32.Parse throw here, before any reply is started.
			int iterations = 5;
			if(command.Length > 1)
			{
				target = command[1];
			}
			if(command.Length > 2)
			{
				iterations = Int32.Parse(command[2]);
			}
			// The helper is not stored: its constructor opens the reply and starts the work, and
			// its registered callback and thread keep it in use.
			new CommandPingHelper(client, pastryControl, target, iterations);
		}

		private void Trace(string[] command, ISyncProtocolClient client)
		{
			string target = null;
			if(command.Length > 1)
			{
				target = command[1];
			}
			new CommandTraceHelper(client, pastryControl, target);
		}

        private void Message(string[] command, ISyncProtocolClient client)
        {
        }

        private string ShowStripesInfo()
        {
            // Reads splitStreamPipe, so SplitStreamPipe must be assigned before a 'show stripes'
            // command arrives.
            int interStripesDelay = splitStreamPipe.AverageInterStripesDelay;
            float averageReceivedStripes = splitStreamPipe.AverageReceivedStripes;
            float averageRecoveredStripes = splitStreamPipe.AverageRecoveredStripes;
            float averageLostStripes = splitStreamPipe.AverageLostStripes;
            float averageDroppedStripes = splitStreamPipe.AverageDroppedStripes;

            StringBuilder builder = new StringBuilder();

            builder.Append( "Average InterStripesDelay : " + interStripesDelay  + " ms\r\n");
            builder.Append( "Average Stripes Received : " + averageReceivedStripes + "\r\n");
            builder.Append("Average Stripes Recovered : " + averageRecoveredStripes + "\r\n");
            builder.Append("Average Stripes Lost : " + averageLostStripes + "\r\n");
            builder.Append("Average Stripes Dropped : " + averageDroppedStripes + "\r\n");

            return builder.ToString();
        }
	}
}
