namespace Pelbeza.Services.ChannelManager.Interfaces
{
	/// <summary>
	/// Handles the scheduler callback.
	/// </summary>
	public interface ISchedulable
	{
		/// <summary>
		/// Called by the scheduler with the state object it was given when the item was added.
		/// </summary>
		void ISchedulerCallback( object stateInfo );
	}
}
