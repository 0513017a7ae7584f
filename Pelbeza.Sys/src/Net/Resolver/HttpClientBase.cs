using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Collections;
using System.Threading;
using log4net;

namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// This class has the transport for sending UCFDNSRequest messages,
	/// and parsing UCFDNSResponse messages received as a result.
	/// </summary>
	public class HttpClientBase : IDNSTransport
	{

		protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		ArrayList handlers = new ArrayList();	// wire-level message handlers

		#region IDNSTransport Members

		public HttpClientBase()
		{
		}

		/// <summary>
		/// Sends a http request a UCF dns peer over http using "POST" verb.
		/// This method calls HttpWebRequest.Create and performs a Post with the message.
		/// The reply to this message is received in HttpRequestCallback().
		/// </summary>
		/// <param name="destination">dns peer url</param>
		/// <param name="message">message to send as the http content</param>
		public void SendMessage(string destination, object message)
		{
			
			try
			{
				// get the HttpWebRequest and instantiate
				HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create( destination );	
				req.Method			= "POST";
				req.KeepAlive		= true;
				req.Accept			= "*/*";
				req.Timeout			= 10000; // 10 seconds
				req.ContentType		= "text/*";
				req.Pipelined		= true;

				// setup the form data
				byte[] btr			= (byte[])message;
				req.ContentLength	= btr.Length;

				// write the request body
				Stream stream		= req.GetRequestStream();
				stream.Write(btr, 0, btr.Length);


				// the reply is handled in HttpRequestCallback
				IAsyncResult ar = req.BeginGetResponse(new AsyncCallback(HttpRequestCallback), req);
				ThreadPool.RegisterWaitForSingleObject(ar.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), req, req.Timeout, true);
				
				// close the request stream
				stream.Close();
			}
			catch(Exception e)
			{
				log.Error( e );
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnError("Exception while trying to send the message: " + e.Message);
				}
			}
		}

		private static void TimeoutCallback(object state, bool timedOut)
		{
			if (timedOut)
			{
				((HttpWebRequest)state).Abort();
			}
		}

		/// <summary>
		/// Receives any responses asynchronously from the remote UCF dns,
		/// translates the content into a byte string, and then signals the ucf 
		/// dns protocol layer.
		/// </summary>
		/// <param name="result">an IAsyncResult containing the reply from the remote server</param>
		private void HttpRequestCallback(IAsyncResult result)
		{
			HttpWebResponse response	= null;
			Stream resStream			= null;
			try
			{
				// get the http request and response
				HttpWebRequest request		= (HttpWebRequest)result.AsyncState;
				response					= (HttpWebResponse)request.EndGetResponse(result);
				resStream					= response.GetResponseStream();

				// convert the response stream into a byte array.
				byte[] receiveBuffer		= null;
				
				// read in bytes
				using (MemoryStream received = new MemoryStream())
				{
					resStream.CopyTo(received);
					receiveBuffer			= received.ToArray();
				}

				// notify the intended party
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnReceived(request.RequestUri.ToString(), receiveBuffer);	
				}
			}
			catch(Exception e)
			{
				log.Error( e );
				foreach( IDNSTransportHandler handler in handlers )
				{
					handler.OnError("Exception while trying to send the message: " + e.Message);
				}
			}
			finally
			{
				if (resStream != null) resStream.Close();
				if (response != null) response.Close();
			}
		}

		/// <summary>
		/// Adds a new listener for received messages.
		/// </summary>
		/// <param name="handler">a handler for received messages</param>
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

		public int LocalPort
		{
			get
			{
				throw new NotImplementedException("Localport in HttpClientBase is not implemented");
			}
		}

		#endregion
	}

}
