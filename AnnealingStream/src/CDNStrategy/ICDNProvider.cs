namespace AnnealingStream.CDNStrategy
{
    /// <summary>
    /// An interface for somehow connecting to the underlying
    /// CDN.  How this is achieved is left to the provider, through
    /// whatever URLS such is the case, and however it connects.
    /// </summary>
    public interface ICDNProvider
    {
        /// <summary>
        /// Connect us to the given CDN node so we may receive CDN content.  The URLs
        /// specific for a socket to be opened will be stored internally in the
        /// provider.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="topic"></param>
        /// <param name="cdn"></param>
        void ConnectToCDN(Node node, TopicId topic, NodeIdAddressBind cdn);

        /// <summary>
        /// Disconnect us from the given CDN node so we may no longer receive CDN content.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="topic"></param>
        void DisconnectCDN(Node node, TopicId topic);
    }
}
