namespace Pelbeza.Services.ChannelManager.Interfaces
{
	/// <summary>
	/// Summary description IContentTypeHandler.
	/// </summary>
	public interface IContentTypeHandler
	{
		/// <summary>
		/// The message is handled with the client given, so replies can go back through it.
		/// </summary>
		void HandleContent(ControlMessage message, ISyncProtocolClient client);
	}
}
