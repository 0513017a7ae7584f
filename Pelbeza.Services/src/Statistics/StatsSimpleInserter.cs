/*
 * Filter that adds every value it gets to its storage as a new entry, whatever its type. Storage
 * must be assigned before any Process call, or the call has no target.
 */
using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// insert all items to the storage. inheritted from IStatsFilter.
	/// </summary>
	public class StatsSimpleInserter : IStatsFilter
	{
		protected IStatsStorage storage;

		public virtual void Process( string valueName, int value )
		{
			storage.Insert( valueName, value );
		}

		public virtual void Process( string valueName, string value )
		{
			storage.Insert( valueName, value );
		}

		public virtual void Process( string valueName, object value )
		{
			storage.Insert( valueName, value );
		}

		public virtual IStatsStorage Storage
		{
			get { return storage; }
			set { storage = value; }
		}
	}
}
