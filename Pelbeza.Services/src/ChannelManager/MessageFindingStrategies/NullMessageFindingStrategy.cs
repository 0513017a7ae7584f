/*
 * A message-finding strategy that never moves on: Next ignores its argument and returns the base
 * URI stored by Initialise, or null if Initialise has not run.
 */
using Pelbeza.Services.ChannelManager.Interfaces;

namespace Pelbeza.Services.ChannelManager.MessageFindingStrategies
{
    public class NullMessageFindingStrategy : IMessageFindingStrategy
    {
        public void Initialise(string baseUri)
        {
            this.baseUri = baseUri;
        }

        public string Next(string lastUriThatWasOk)
        {
            return baseUri;
        }

        private string baseUri;
    }
}
