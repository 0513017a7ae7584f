namespace Pelbeza.Sys.Net.Resolver
{
	/// <summary>
	/// Called with each reply a DNSClient receives.
	/// </summary>
	public delegate void DNSRelpyEvent(string source, DNSMessage response);

	/// <summary>
	/// Turns a message into what a transport sends.
	/// </summary>
	public interface IDNSRequestFormatter
	{
		object Format(DNSMessage input);
	}

	/// <summary>
	/// Turns what a transport received into a message.
	/// </summary>
	public interface IDNSRequestParser
	{
		DNSMessage Parse(object input);
	}

	/// <summary>
	/// Sends formatted messages and tells its handlers what arrives.
	/// </summary>
	public interface IDNSTransport
	{
		void SendMessage(string destination, object message);
		void AddHandler(IDNSTransportHandler handler);
		bool IsReliable { get; }
	}

	/// <summary>
	/// Receives what a transport reports.
	/// </summary>
	public interface IDNSTransportHandler
	{
		void OnReceived(string source, object message);
		void OnError(string errorMessage);
		void OnRemoteDisconnected(string remote);
	}

	/// <summary>
	/// A DNS server: parses requests for its observer and sends the observer's replies.
	/// </summary>
	public interface IDNSServer
	{
		IDNSRequestFormatter Formatter { set; }
		IDNSRequestParser Parser { set; }
		IDNSTransport Transport { set; }
		IDNSServerObserver Observer { set; }
		void DNSReply(string clientUrl, DNSMessage response);
	}

	/// <summary>
	/// Answers the requests a DNS server receives.
	/// </summary>
	public interface IDNSServerObserver
	{
		void OnDNSRequest(string clientUrl, DNSMessage request);
	}
}
