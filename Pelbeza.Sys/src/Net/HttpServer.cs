/*
 * Accepts TCP clients through a TcpChannel and turns each received request text into an
 * HttpHeader, which is raised to onRequest subscribers. Each connected socket is registered with
 * an HttpEventHandler, and its close notice is forwarded as onDisconnect. A request with a
 * malformed first line, or one that arrives when nobody handles onRequest, is answered with a
 * fixed 400 reply sent asynchronously.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using log4net;
using System.Reflection;

namespace Pelbeza.Sys.Net
{
	public class HttpServer
	{
		public delegate void HttpServerOnRequest(object sender, HttpHeader headers);
		public delegate void HttpServerOnDisconnect(object sender);

		protected static readonly log4net.ILog log = log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		public const string badRequest = "HTTP/1.1 400 Bad_request\r\nServer: Rex/11.0.5721.5145\r\nConnection: Close\r\n\r\n";

		public event HttpServerOnRequest onRequest;
		public event HttpServerOnDisconnect onDisconnect;

		private TcpChannel tcp;
		
		public HttpServer()
		{
			tcp = new TcpChannel( new TcpListener.TcpListenerEventHandler(this.OnClientConnected) );
		}

		public bool Start(int listenPort)
		{
			// If the requested port cannot be taken, starts again on port 0; true is returned
			// whatever either call reports.
			if( !tcp.Start(listenPort)  )
			{
				tcp.Start(0);
			}

			return true;
		}

		public bool Start(string url)
		{
			Uri uri = new Uri(url);
			// Only the port of the URL is used; the host and path are ignored.
			return Start(uri.Port);
		}

		public int ListenPort
		{
			get
			{
				return tcp.ListenPort;
			}
		}

		public void Stop()
		{
			tcp.Stop();
		}

		public void OnClientConnected(Socket socket)
		{
			tcp.RegisterClient( socket,
				new HttpEventHandler( this, new HttpEventHandler.NotifyOnClose(OnClientDisconnect) ));
		}

		public void ProcessRequest(object sender, string request)
		{
			// The sender must be the client Socket, since replies go out on it.
			Socket socket = (Socket)sender;
			StringReader stm = new StringReader(request);

			//parse from first line
			string firstLine = stm.ReadLine();
			// An empty request, or one whose first line has fewer than three parts, gets a 400
			// reply and is not handed to listeners.
			if( null == firstLine || firstLine.Split(' ').Length < 3 )
			{
				//should return a bad request when parsing the first line
				socket.BeginSend(Encoding.UTF8.GetBytes(badRequest), 0, Encoding.UTF8.GetBytes(badRequest).Length, SocketFlags.None,
					new AsyncCallback(this.SendCallback), socket);
			}
			else
			{
				// The first line has at least three parts here.
				HttpHeader header = new HttpHeader(firstLine);
				// Every later line, including any after the blank separator, goes to Parse, which
				// drops lines without a colon.
				string tmp = stm.ReadLine();
				while(tmp!=null)
				{
					header.Parse(tmp);
					tmp = stm.ReadLine();
				}

				if(onRequest != null)
				{
					onRequest(sender, header);
				}
				else
				{
					socket.BeginSend(Encoding.UTF8.GetBytes(badRequest), 0, Encoding.UTF8.GetBytes(badRequest).Length, SocketFlags.None,
						new AsyncCallback(this.SendCallback), socket);
				}
			}
		}

		public void RemoveClient(object client)
		{
			tcp.RemoveClient( (Socket)client );
		}

		public void OnClientDisconnect(object sender)
		{
			if( onDisconnect != null)
				onDisconnect(sender);
		}

		/// <summary>
		/// Completes the asynchronous send that was started with the socket as its state; failures
		/// are logged rather than thrown.
		/// </summary>
		private void SendCallback(IAsyncResult result)
		{
			try
			{
				Socket socket = (Socket)result.AsyncState;
				socket.EndSend(result);
			}
			catch(Exception ex)
			{
				log.Error("Error in SendCallback.", ex);
			}
		}
	}
}
