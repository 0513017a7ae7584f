using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// Summary description for HttpServerBase.
	/// </summary>
	public class HttpServerBase : IDNSTransport, IDisposable
	{
		#region Canned messages
		// I see the response messages as something defined in the 
		// HTTP protocol. I don't like the idea of hardcoding low level
		// protocol string messages in the implementation. 
		// The Not found and Bad Request can be kepts here as they are HTTP
		// protocol level. But an Unauthorized message has nothing to do with 
		// http protocol and should be implemented by a derived HTTP server
		// encapsulating dns/custom message authorization logic.
		protected const string badRequest =
			@"<HTML><BODY><p>Error 400: Bad Request</p></BODY></HTML>";

		protected const string requestNotFound =
			@"<HTML><BODY><p>Error 404: Not Found</p></BODY></HTML>";
		#endregion

		protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		protected IList<IDNSTransportHandler> handlers			= new List<IDNSTransportHandler>();
		protected HttpListener httpListener						= new HttpListener();
		protected IDictionary<string, HttpListenerContext> requestMap	= new Dictionary<string, HttpListenerContext>();
	
		/// <summary>
		/// Initializes a new HTTP server at the given port number
		/// </summary>
		public HttpServerBase(int port)
		{
			if (!HttpListener.IsSupported)
			{
				log.Fatal("HttpListener is not supported in this machine");
				throw new NotSupportedException("Only Windows XP SP2 and Server 2003 can run this application");
			}
			if (port == 0)
				port = 8000;

			try
			{
				httpListener.Prefixes.Add("http://*:" + port.ToString() + "/");
				httpListener.Start();
			}
			catch (HttpListenerException ex) 
			{
				// this exception usally means that the Windows server 2003 is not patched to receive
				// later versions of HTTP requests. See : http://support.microsoft.com/default.aspx?kbid=824722
				log.Error(ex); 
				// just continue in this case. The presence of at least one HTTP/TCP destination
				// alle we to test the system on 1 box, without the need the patch HTTP13 patch.
			}
			if (httpListener.IsListening)
				httpListener.BeginGetContext(new AsyncCallback(HttpServerCallback), null);
		}

		/// <summary>
		/// Initializes a new HTTP server using the given prefix (like http://localhost:8000/ or http://*:9999/sms )
		/// </summary>
		/// <param name="prefix">the prefix string of the server</param>
		public HttpServerBase(string prefix)
		{
			if (!HttpListener.IsSupported)
			{
				log.Fatal("HttpListener is not supported in this machine");
				throw new NotSupportedException("Only Windows XP SP2 and Server 2003 can run this application");
			}

			if (null == prefix)
			{
				throw new NullReferenceException();
			}

			try
			{
				httpListener.Prefixes.Add(prefix);
				httpListener.Start();
			}
			catch (HttpListenerException ex)
			{
				// this exception usally means that the Windows server 2003 is not patched to receive
				// later versions of HTTP requests. See : http://support.microsoft.com/default.aspx?kbid=824722
				log.Error(ex);
				// just continue in this case. The presence of at least one HTTP/TCP destination
				// alle we to test the system on 1 box, without the need the patch HTTP13 patch.
			}
			if (httpListener.IsListening)
				httpListener.BeginGetContext(new AsyncCallback(HttpServerCallback), null);
		}
		#region IDNSTransport Members

		/// <summary>
		/// Sends a message back to the client
		/// </summary>
		/// <param name="destination">This string is used as the RemoteEndPoint key to the requestMap</param>
		/// <param name="message">Binary encoded text in bytes</param>
		public void SendMessage(string destination, object message)
		{
			if (null == destination || null == message)
			{
				throw new NullReferenceException(string.Format("{0} is null", (null == destination) ? "destination" : "message"));
			}
			
			HttpListenerContext context = null;

			lock (requestMap)
			{
				if (false == requestMap.ContainsKey(destination))
				{
					log.Error("Don't have context for destination. Cannot send message.");
					return;
				}

				context = (HttpListenerContext)requestMap[destination];
			}

			// in any case, whether or not we have processed a message successfully,
			// (a failure is because we receive a binary content, or an error occurred
			// while trying to process our http content) we remove the client from the
			// requestMap (client request is processed)
			
			byte[] m = (byte[])message;
			context.Response.ContentLength64 = m.Length;
			context.Response.KeepAlive = false;

			try
			{
				context.Response.OutputStream.Write(m, 0, m.Length);
				context.Response.Close(); // since the http.1.1 is not keep-alive, it closes ok
			}
			catch (Exception ex)
			{
				log.Error(ex);
				foreach (IDNSTransportHandler handler in handlers)
				{
					handler.OnError("Exception while trying to write the sent message:" + ex.Message);
				}
			}
			finally
			{
				RemoveClientContext(destination);
			}
		}

		/// <summary>
		/// Listeners attach to receipt of received messages with this method registration
		/// </summary>
		/// <param name="handler">listening object</param>
		public void AddHandler(IDNSTransportHandler handler)
		{
			handlers.Add( handler );			
		}

		public bool IsReliable
		{
			get
			{
				return true;
			}
		}

		#endregion
		/// <summary>
		/// Called after a new http request is completely received.
		/// </summary>
		/// <param name="result">an IAsyncResult parameter passed in by the framework</param>
		private void HttpServerCallback(IAsyncResult result)
		{
			
			// eat all exceptions so that this server will not stop if exceptions occur frequently
			// only an exception with the HttpEndServer is normally a problem (i.e. the server fails).
			bool asyncListening	= false;
			try
			{
				HttpListenerContext context = httpListener.EndGetContext(result);
				// continue listening http requests
				httpListener.BeginGetContext(new AsyncCallback(HttpServerCallback), null);
				asyncListening				= true;
				// handle it completely. we should not return back to this listener until we have
				// finished processing the whole request.
				ThreadPool.QueueUserWorkItem(new WaitCallback(HandleHttpRequest), context);
			}
			catch(Exception e)
			{
				log.Error("Exception on HttpServerCallback.", e);
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnError("Exception on HttpServerCallback: " + e.ToString());
				}
			}
			finally
			{
				if (!asyncListening && httpListener.IsListening)
					httpListener.BeginGetContext(new AsyncCallback(HttpServerCallback), null);
			}
		}

		protected virtual void HandleHttpRequest(object httpContext)
		{
			HttpListenerContext context = (HttpListenerContext)httpContext;
			try 
			{
				if (0 == string.Compare(context.Request.HttpMethod, "GET", true))
				{
					OnGetMethod(context);
				}
				else if (0 == string.Compare(context.Request.HttpMethod, "POST", true))
				{
					OnPostMethod(context);
				}
				else
				{
					OnOtherMethod(context);
				}
				return;
			}
			catch (Exception e)
			{
				RemoveClientContext(context); // holds a reference, need to release it in case of an exception.
				log.Error("Exception on HandleHttpRequest.", e);
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnError("Exception on HandleHttpRequest: " + e.ToString());
				}
			}

			try
			{
				// if we got here, processing the request failed,
				// so we reply a bad request
				ReplyBadRequest(context);
			}
			catch (Exception e)
			{
				log.Error(e);
			}
		}
		
		/// <summary>
		/// Releases a associated context with a remote endpoint.
		/// </summary>
		/// <param name="context"></param>
		protected void RemoveClientContext(HttpListenerContext context)
		{
			string contextRequestId = RequestId(context);
			RemoveClientContext(contextRequestId);
		}

		/// <summary>
		/// Mono leaves RequestTraceIdentifier empty for every request; there the client's end
		/// point tells the requests apart.
		/// </summary>
		private static string RequestId(HttpListenerContext context)
		{
			Guid id = context.Request.RequestTraceIdentifier;
			return id == Guid.Empty ? context.Request.RemoteEndPoint.ToString() : id.ToString();
		}

		protected void RemoveClientContext(string contextRequestId)
		{
			lock (requestMap)
			{
				if (requestMap.ContainsKey(contextRequestId))
				{
					log.Debug("Deleting context for " + contextRequestId);
					requestMap.Remove(contextRequestId);
					foreach( IDNSTransportHandler handler in handlers )
					{
						handler.OnRemoteDisconnected( contextRequestId );
					}
				}
			}
		}

		protected byte[] GetRequestBody(HttpListenerRequest request)
		{
			byte[] arReceived = null;
			if (Encoding.ASCII == request.ContentEncoding)
			{
				using (Stream input = request.InputStream)
				using (MemoryStream received = new MemoryStream())
				{
					input.CopyTo(received);
					arReceived = received.ToArray();
				}											
			}
			else
			{
				using (StreamReader sr = new StreamReader(request.InputStream,
					request.ContentEncoding))
				{
					string readString		= sr.ReadToEnd();
					arReceived				= request.ContentEncoding.GetBytes(readString);
				}
			}
			return arReceived;
		}

		protected string AddNewClient(IPEndPoint remoteEp, HttpListenerContext context)
		{
			string contextRequestId = RequestId(context);
			log.Debug("Storing context for " + contextRequestId);
			lock (requestMap)
			{
				if (requestMap.ContainsKey(contextRequestId))
				{
					throw new ApplicationException("Context for " + contextRequestId + " already exists.");
				}

				requestMap[contextRequestId] = context;
			}
			return contextRequestId;
		}

		protected void LogRequest(HttpListenerRequest request)
		{
			if( log.IsDebugEnabled )
			{
				log.Debug("Incoming request: " + request.Url.OriginalString);
				log.Debug("From: " + request.RemoteEndPoint.Address.ToString()
					+ ":" + request.RemoteEndPoint.Port.ToString());
				if( null != request.ContentType)
				{
					log.Debug("Content-Type: " + request.ContentType);
				}
				log.Debug("Content-Length: " + request.ContentLength64.ToString());
				log.Debug("Keep-Alive: " + request.KeepAlive.ToString());
			}
		}

		protected void LogResponse(HttpListenerResponse response)
		{
			if (log.IsDebugEnabled)
			{
				log.Debug("response code: " + response.StatusCode);
				if (null != response.ContentType)
				{
					log.Debug("Content-Type: " + response.ContentType);
				}
				log.Debug("Content-Length: " + response.ContentLength64.ToString());
				log.Debug("Keep-Alive: " + response.KeepAlive.ToString());
			}
		}

		#region HTTP protocol stuff
		// http protocol concepts placed here. people could redeclare these
		// methods onto other derived classes and implement an HTTP protocol
		// observer as they want
		protected virtual void OnPostMethod(HttpListenerContext context)
		{
			if (!context.Request.HasEntityBody || null == context.Request.ContentType)
			{
				ReplyBadRequest(context);
				return;
			}
			string contextRequestId = AddNewClient(context.Request.RemoteEndPoint, context);
			byte[] arReceived		= GetRequestBody(context.Request);			
			foreach( IDNSTransportHandler handler in handlers )
			{
				handler.OnReceived(contextRequestId, (byte[])arReceived);
			}
		}

		protected virtual void OnGetMethod(HttpListenerContext context)
		{
			// same process for a "get" as for a "post"
			if (!context.Request.HasEntityBody || null == context.Request.ContentType)
			{
				ReplyBadRequest(context);
				return;
			}
			string contextRequestId = AddNewClient(context.Request.RemoteEndPoint, context);
			byte[] arReceived		= GetRequestBody(context.Request);
			foreach( IDNSTransportHandler handler in handlers )
			{
				handler.OnReceived(contextRequestId, arReceived);
			}
		}

		protected virtual void OnOtherMethod(HttpListenerContext context)
		{
			ReplyBadRequest(context);
		}

		/// <summary>
		/// This method replies a canned 400 - bad request message and closes the associated http context.
		/// </summary>
		/// <param name="context"></param>
		public void ReplyBadRequest(HttpListenerContext context)
		{
			context.Response.StatusCode	= 400;
			Stream output				= context.Response.OutputStream;
			byte[] reply				= context.Request.ContentEncoding.GetBytes(badRequest);
			output.Write(reply, 0, reply.Length);
			log.Debug("Bad Request from : "
				+ context.Request.RemoteEndPoint.Address.ToString()
				+ ":" + context.Request.RemoteEndPoint.Port.ToString()
				+ " Req-URL: " + context.Request.Url.OriginalString);
			context.Response.Close();
		}

		/// <summary>
		/// This method replies a canned 404 - Not found message and closes the associated http context.
		/// </summary>
		/// <param name="context"></param>
		public void ReplyNotFound(HttpListenerContext context)
		{
			context.Response.StatusCode	= 404;
			Stream output				= context.Response.OutputStream;
			byte[] reply				= context.Request.ContentEncoding.GetBytes(requestNotFound);
			output.Write(reply, 0, reply.Length);
			log.Debug("Request Not Found from : "
				+ context.Request.RemoteEndPoint.Address.ToString()
				+ ":" + context.Request.RemoteEndPoint.Port.ToString()
				+ " Req-URL: " + context.Request.Url.OriginalString);
			context.Response.Close();
		}
		#endregion HTTP protocol stuff

		public virtual void Dispose()
		{
			if (null == httpListener)
			{
				return;
			}
			httpListener.Stop();
			httpListener.Close();
		}
	}
}
