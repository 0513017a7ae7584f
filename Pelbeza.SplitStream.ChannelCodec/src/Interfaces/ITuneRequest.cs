namespace Pelbeza.SplitStream.Interfaces
{
	/// <summary>
	/// What a tune needs to know about a channel: its name, servers and media profile.
	/// </summary>
	public interface ITuneRequest
	{
		string GetChannelName { get; }
		string GetTreeServer { get; }
		string GetCDNUrl { get; }
		string GetPoolServer { get; }
		string GetMediaProfile { get; }
		string GetMMSServerURL { get; }
		double GetExponent { get; }
	}
}
