/*
 * Initialise sets a base URI; Next returns the URI to try after the last one that was OK.
 */
namespace Pelbeza.Services.ChannelManager.Interfaces
{
	public interface IMessageFindingStrategy
	{
		void Initialise(string baseUri) ;

		string Next(string LastUriThatWasOk);
	}
}
