using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using Pelbeza.Services.ChannelManager.Interfaces;

namespace Pelbeza.Services.ChannelManager.Protocols
{
	/// <summary>
	/// The developer console: a line-based TCP listener on 127.0.0.1 at the port of URI (for
	/// example telnet://127.0.0.1:2323), one session at a time. Each line becomes a "command"
	/// message; "javascript" starts a script that a line holding "." ends, sent as a "javascript"
	/// message; "quit" ends the session. Being local, it is the trusted channel: its messages are
	/// marked with SecureChannel. Replies are written back on the socket.
	/// </summary>
	public class TelnetClient : ISyncProtocolClient
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private const string Prompt = "> ";

		public event ControlMessageArrivedEventHandler ControlMessageArrived;

		private string uri;
		private TcpListener listener;
		private StreamWriter writer;
		private bool multiReply = false;
		private readonly object padlock = new object();

		public string URI
		{
			get { return uri; }
			set { uri = value; }
		}

		public void StartBackgroundThread()
		{
			listener = new TcpListener(IPAddress.Loopback, new Uri(uri).Port);
			listener.Start();
			Thread thread = new Thread(new ThreadStart(Listen));
			thread.Name = "TelnetClient";
			thread.IsBackground = true;
			thread.Start();
		}

		private void Listen()
		{
			while (true)
			{
				TcpClient tcp = listener.AcceptTcpClient();
				try
				{
					Session(tcp.GetStream());
				}
				catch (IOException ex)
				{
					log.Debug("TelnetClient: session ended: " + ex.Message);
				}
				finally
				{
					lock (padlock)
						writer = null;
					tcp.Close();
				}
			}
		}

		private void Session(NetworkStream stream)
		{
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			lock (padlock)
			{
				writer = new StreamWriter(stream, Encoding.ASCII);
				writer.AutoFlush = true;
				multiReply = false;
			}
			ReplyString(Prompt);
			StringBuilder script = null;
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.Trim();
				if (script != null)
				{
					if (line != ".")
					{
						script.Append(line).Append("\n");
						continue;
					}
					Raise("javascript", script.ToString());
					script = null;
				}
				else if (line == "quit")
				{
					return;
				}
				else if (line == "javascript")
				{
					script = new StringBuilder();
					continue;
				}
				else if (line.Length > 0)
				{
					Raise("command", line);
				}
				if (!multiReply)
					ReplyString(Prompt);
			}
		}

		private void Raise(string type, string body)
		{
			ControlMessage message = new ControlMessage();
			message.AddHeader("type", type);
			message.Body = body;
			message.SecureChannel();
			try
			{
				if (ControlMessageArrived != null)
					ControlMessageArrived(this, new ControlMessageEventArgs(message, true));
			}
			catch (Exception ex)
			{
				log.Warn("TelnetClient: " + type + " failed: " + ex.Message, ex);
				ReplyString("Error: " + ex.Message + "\r\n");
			}
		}

		public void Reply(ControlMessage data)
		{
			ReplyString(data.Body);
		}

		public void ReplyString(string messageBody)
		{
			lock (padlock)
			{
				try
				{
					if (writer != null)
						writer.Write(messageBody);
				}
				catch (IOException ex)
				{
					log.Debug("TelnetClient: reply lost: " + ex.Message);
				}
			}
		}

		public void StartingMultiReply()
		{
			multiReply = true;
		}

		public void FinishedMultiReply()
		{
			multiReply = false;
			ReplyString(Prompt);
		}
	}
}
