namespace AnnealingStream
{
	/// <summary>
	/// Raised when the communications event loop hits an exception that may mean total comms
	/// failure.
	/// </summary>
	public delegate void EventLoopFailedEvent();

    public delegate void PoorConnectionEventHandler(NodeIdAddressBind node);
    public delegate void NATImprovedConnectionEventHandler(NodeIdAddressBind n);

    /// <summary>
    /// connected is false when the network is lost and true when it comes back.
    /// </summary>
    public delegate void NetworkRejoinEventHandler(bool connected);

    public delegate void PoorUploadCapabilityHandler();

	/// <summary>
	/// Supplies the relay servers known to the local node.
	/// </summary>
	public interface ISeeder
	{
		/// <summary>
		/// Return the list of relay servers known by the seeder at this instant in time.
		/// </summary>
		/// <returns></returns>
		System.Collections.ArrayList GetRelayServers();
	}
}
