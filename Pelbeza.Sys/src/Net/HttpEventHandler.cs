using System;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using log4net;

namespace Pelbeza.Sys.Net
{
	/// <summary>
	/// Reads the requests of one HTTP connection, each up to its blank line, and hands their text
	/// to the HttpServer; the socket stays open for the server to answer on.
	/// </summary>
	public class HttpEventHandler : SocketEventHandler
	{
		public delegate void NotifyOnClose(object sender);

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private HttpServer server;
		private NotifyOnClose onClose;
		private byte[] buffer = new byte[4096];
		private Decoder decoder = Encoding.UTF8.GetDecoder();
		private StringBuilder received = new StringBuilder();

		public HttpEventHandler(HttpServer server, NotifyOnClose onClose)
		{
			this.server = server;
			this.onClose = onClose;
		}

		/// <summary>
		/// False (the connection is closed) when the peer has closed it or a request fails.
		/// </summary>
		public override bool HandleInput(object obj)
		{
			Socket socket = (Socket)obj;
			try
			{
				int count = socket.Receive(buffer);
				if (count <= 0)
					return false;
				char[] chars = new char[decoder.GetCharCount(buffer, 0, count)];
				decoder.GetChars(buffer, 0, count, chars, 0);
				received.Append(chars);

				int end;
				while ((end = received.ToString().IndexOf("\r\n\r\n")) >= 0)
				{
					string request = received.ToString(0, end);
					received.Remove(0, end + 4);
					server.ProcessRequest(socket, request);
				}
				return true;
			}
			catch (Exception e)
			{
				log.Debug(e);
				return false;
			}
		}

		public override bool HandleClose(object obj)
		{
			if (onClose != null)
				onClose(obj);
			return true;
		}
	}
}
