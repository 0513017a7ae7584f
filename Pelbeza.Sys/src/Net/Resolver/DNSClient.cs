using System.Reflection;
using log4net;

namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// The client side of DNSServer: sends queries and raises onReplyEvent with each reply.
	/// </summary>
	public sealed class DNSClient : IDNSTransportHandler
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private IDNSRequestFormatter		formatter;
		private IDNSRequestParser			parser;
		private IDNSTransport				transport;

		public event DNSRelpyEvent onReplyEvent;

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
				parser		= value;
			}
		}

		public IDNSTransport Transport
		{
			set
			{
				transport	= value;
				transport.AddHandler( this );
			}
		}

		public void DNSQuery( string url, DNSMessage request )
		{
			transport.SendMessage( url, formatter.Format( request ) );
		}

		#region IDNSTransportHandler Members

		public void OnReceived(string source, object message)
		{
			DNSMessage response		= parser.Parse( message );
			if( onReplyEvent != null )
				onReplyEvent( source, response );
		}

		public void OnError(string errorMessage)
		{
			log.Debug( errorMessage );
		}

		public void OnRemoteDisconnected(string remote)
		{
			// ignored
		}

		#endregion
	}
}
