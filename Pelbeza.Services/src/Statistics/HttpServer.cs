/*
 * Runs a blocking TCP accept loop on every local IPv4 address (IPAddress(0)), port 58871 by
 * default. Each accepted socket is handed to an HttpProcessor on its own new thread. listen never
 * returns normally, so it ties up the calling thread; a bind or accept failure is logged as a
 * warning and ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using log4net;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// Summary description for HttpServer.
	/// </summary>
	public class HttpServer
	{
		private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		protected int port;

		public HttpServer() : this(58871)
		{
		}

		public HttpServer(int port)
		{
			this.port = port;
		}

		public void listen()
		{
			try
			{
				Socket s = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
				IPAddress hostIP = new IPAddress( 0 );
				IPEndPoint ep = new IPEndPoint( hostIP, port ); 

				s.Bind( ep );
				s.Blocking = true;
				s.Listen( -1 );

				log.Debug("Starting statistics HTTP server.");

				while (true) 
				{
					Socket s2 = s.Accept();
					HttpProcessor  hp = new HttpProcessor( s2 );
					Thread thread = new Thread( new ThreadStart( hp.process) );
					thread.Start();
				} 
			}
			catch(Exception e) 
			{
				log.Warn("Unable to start statistics HTTP server.", e);
			}
		}
	}
}
