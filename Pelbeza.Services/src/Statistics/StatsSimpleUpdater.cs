/*
 * Filter that keeps one current entry per value name. When this instance meets a name, it inserts
 * a placeholder (0, an empty string or a new object) if storage lacks the name. It then overwrites
 * that entry on every call. The existence check and the insert share a lock on the storage, so two
 * callers cannot both insert.
 */
using System.Collections;

using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// Summary description for StatsSimpleUpdater.
	/// </summary>
	public class StatsSimpleUpdater : IStatsFilter
	{
		#region IStatsFilter Members
		protected Hashtable lastIntValues = new Hashtable();
		protected Hashtable lastStrValues = new Hashtable();
		protected Hashtable lastObjValues = new Hashtable();
		protected IStatsStorage storage;

		public virtual void Process(string valueName, int value)
		{
			if(lastIntValues[valueName]==null)
			{
				lock(storage)
				{
					if(!storage.IsExists(valueName))
						storage.Insert(valueName, 0);
				}
			}
			storage.Update(valueName, value);
			lastIntValues[valueName] = value;
		}

		public virtual void Process(string valueName, string value)
		{
			if(lastIntValues[valueName]==null)
			{
				lock(storage)
				{
					if(!storage.IsExists(valueName))
						storage.Insert(valueName, string.Empty);
				}
			}
			storage.Update(valueName, value);
			lastStrValues[valueName] = value;
		}

		public virtual void Process(string valueName, object value)
		{
			if(lastIntValues[valueName]==null)
			{
				lock(storage)
				{
					if(!storage.IsExists(valueName))
						storage.Insert(valueName, new object());
				}
			}
			storage.Update(valueName, value);
			lastObjValues[valueName] = value;
		}

		public virtual IStatsStorage Storage
		{
			get
			{
				return storage;
			}
			set
			{
				storage = value;
			}
		}

		#endregion

	}
}
