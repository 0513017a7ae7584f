/*
 * Contract for registering ISchedulable objects with a poll interval, an optional due time and
 * state, and for removing or rescheduling them.
 */
namespace Pelbeza.Services.ChannelManager.Interfaces
{
	/// <summary>
	/// Summary description IScheduler.
	/// </summary>
	public interface IScheduler
	{
		void Add( ISchedulable obj, int pollInterval);
		void Add( ISchedulable obj, int dueTime, int pollInterval );
		void Add( ISchedulable obj, object stateInfo, int dueTime, int pollInterval );
		void Remove( ISchedulable obj );
	    void ChangeScheduleTime( ISchedulable obj, int dueTime, int pollInterval );
	}
}
