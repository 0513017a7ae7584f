namespace AnnealingStream
{
	/// <summary>
	/// Gives the current time and lets a node be woken at a later time.
	/// </summary>
	public interface Timer
	{
		/// <summary>
		/// Wakes the node at the given time.
		/// </summary>
		void RegisterTimer(long time, Node node);

		long TimeNow();
	}
}
