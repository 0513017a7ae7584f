/*
 * Connects a DNS transport to an observer. Bytes that arrive from the transport are parsed into a
 * DNSMessage and passed to the observer along with their source. Replies are formatted and sent
 * back through the same transport to that source.
 */
using log4net;

namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// Summary description for DNSServer.
	/// </summary>
	public sealed class DNSServer : IDNSServer, IDNSTransportHandler
	{

		private IDNSRequestFormatter		formatter;
		private IDNSRequestParser			parser;
		private IDNSTransport				transport;
		private IDNSServerObserver			observer;

		#region IDNSServer Members

		public IDNSRequestFormatter Formatter
		{
			set
			{
				formatter	= value;
			}
		}

		public IDNSRequestParser Parser
		{
			set
			{
				parser			= value;
			}
		}

		public IDNSTransport Transport
		{ 
			set
			{
				transport   = value;
				// Registering here lets the transport call OnReceived, so the parser and observer
				// should be set before the transport.
				transport.AddHandler( this );
			}
		}

		public IDNSServerObserver Observer 
		{
			set
			{
				observer		= value;
			}
		}

		public void DNSReply( string clientUrl, DNSMessage response )
		{
			// reply
			object formatted			= formatter.Format( response );
			// clientUrl must be the source string that the transport passed to OnReceived.
			transport.SendMessage( clientUrl, formatted );
			
		}

		#endregion

		#region IDNSTransportHandler Members

		// from the transport
		public void OnReceived(string source, object message)
		{
			// The transport passes the raw bytes here, so the parser must accept them.
			DNSMessage urlm			= parser.Parse( message );
			observer.OnDNSRequest(source,urlm);
		}

		public void OnError(string errorMessage)
		{
			// ignored
		}

		public void OnRemoteDisconnected(string remote)
		{
			// ignored
		}

		#endregion
	}
}
