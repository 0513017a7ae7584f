using System;
using Pelbeza.Configuration;

namespace prironix
{
	/// <summary>
	/// Starts the traffic relay (RelayManager) on the configured port; it runs until the process
	/// is stopped.
	/// </summary>
	public class RelayProgram
	{
		public static void Main(string[] args)
		{
			int port = AppConfig.GetConfig.ReadInt32("PrironixRelay/configuration/port", CommsConsts.PORT);
			RelayManager relay = new RelayManager();
			relay.V4Port = port;
			relay.V6Port = port;
			relay.MessageSent += delegate(object sender, RelayManager.RelayManagerMessageEventArgs e) { Console.WriteLine(e.Time + " " + e.Message); };
			relay.Start();
		}
	}
}
