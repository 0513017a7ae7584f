/*
 * Inserting filter whose storage is an in-memory store created per module name. Capacity and
 * TimeRange pass straight through to that store. The Storage setter discards its value, so the
 * store cannot be replaced.
 */
using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// Summary description for StatsTimeseriesFilter.
	/// </summary>
	public class StatsTimeseriesFilter : StatsSimpleInserter
	{
		public StatsTimeseriesFilter( string moduleName )
		{
			storage = StatsMemoryStorage.CreateStorage( moduleName );
		}

		public int Capacity
		{
			get { return ((StatsMemoryStorage) storage).Capacity; }
			set { ((StatsMemoryStorage) storage).Capacity = value; }
		}

		public double TimeRange
		{
			get { return ((StatsMemoryStorage) storage).TimeRange; }
			set { ((StatsMemoryStorage) storage).TimeRange = value; }
		}

		public override IStatsStorage Storage
		{
			get
			{
				return storage;
			}
			set
			{
			}
		}
	}
}
