using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;

namespace Pelbeza.Sys.Net
{
	/// <summary>
	/// Event types a SocketReactor watches; the values are SocketEventHandler's HANDLE_* bits.
	/// </summary>
	public enum SocketEventType
	{
		SOCKET_NO_EVENT = SocketEventHandler.HANDLE_NONE,
		SOCKET_INPUT_EVENT = SocketEventHandler.HANDLE_READ,
		SOCKET_OUTPUT_EVENT = SocketEventHandler.HANDLE_WRITE,
		SOCKET_ERROR_EVENT = SocketEventHandler.HANDLE_ERROR
	}

	/// <summary>
	/// Handler of a listening socket: accepts each incoming connection and hands it on.
	/// </summary>
	public class TcpListener : SocketEventHandler
	{
		public delegate void TcpListenerEventHandler(Socket socket);

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private TcpListenerEventHandler onAccept;

		public TcpListener(TcpListenerEventHandler onAccept)
		{
			this.onAccept = onAccept;
		}

		public override bool HandleInput(object obj)
		{
			try
			{
				onAccept(((Socket)obj).Accept());
			}
			catch (SocketException e)
			{
				log.Debug(e);
			}
			return true;
		}
	}

	/// <summary>
	/// A listening TCP port and its connections, all driven by one SocketReactor on a thread of
	/// their own.
	/// </summary>
	public class TcpChannel
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private SocketReactor reactor = new SocketReactor();
		private TcpListener.TcpListenerEventHandler onAccept;
		private Socket listenSocket;
		private Thread thread;
		private volatile bool running;
		private ArrayList removed = new ArrayList();

		public TcpChannel(TcpListener.TcpListenerEventHandler onAccept)
		{
			this.onAccept = onAccept;
		}

		/// <summary>
		/// Listens on the port (0: one the system picks); false when it can't be opened.
		/// </summary>
		public bool Start(int port)
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				// Linux refuses a port that closed connections still hold in TIME_WAIT; Windows does not.
				if (Environment.OSVersion.Platform == PlatformID.Unix)
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				socket.Bind(new IPEndPoint(IPAddress.Any, port));
				socket.Listen(100);
			}
			catch (Exception e)
			{
				log.Warn("Could not listen on port " + port, e);
				socket.Close();
				return false;
			}
			listenSocket = socket;
			reactor.RegisterHandler(socket, new TcpListener(onAccept), SocketEventHandler.HANDLE_ACCEPT);
			running = true;
			thread = new Thread(new ThreadStart(Run));
			thread.IsBackground = true;
			thread.Name = "TcpChannel " + ListenPort;
			thread.Start();
			return true;
		}

		public int ListenPort
		{
			get
			{
				return listenSocket == null ? 0 : ((IPEndPoint)listenSocket.LocalEndPoint).Port;
			}
		}

		public void Stop()
		{
			running = false;
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
			reactor.RemoveHandler(listenSocket, -1);
		}

		public void RegisterClient(Socket socket, HttpEventHandler handler)
		{
			reactor.RegisterHandler(socket, handler, SocketEventHandler.HANDLE_READ);
		}

		/// <summary>
		/// Closes the client on the channel's thread, which then reports it closed.
		/// </summary>
		public void RemoveClient(Socket socket)
		{
			lock (removed)
			{
				removed.Add(socket);
			}
		}

		private void Run()
		{
			while (running)
			{
				try
				{
					ArrayList sockets;
					lock (removed)
					{
						sockets = new ArrayList(removed);
						removed.Clear();
					}
					foreach (Socket socket in sockets)
					{
						reactor.RemoveHandler(socket, -1);
					}
					reactor.HandleEvents(50);
				}
				catch (Exception e)
				{
					log.Error("Error in TcpChannel loop.", e);
				}
			}
		}
	}
}
