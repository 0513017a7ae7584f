/*
 * Monthly counter. Each value name gets a "/yyyy-MM" suffix from the NTP clock, so "hits" in
 * November 2004 becomes "hits/2004-11". The running total is cached in lastIntValues; each value
 * is added to it and written back to storage. Storage must be set before Process is called,
 * because every path locks on it.
 */
using System.Collections;
using System.Data;

using Pelbeza.StatisticsInterfaces;
using Pelbeza.Sys.Net;

namespace Pelbeza.Services.Statistics
{
	#region 2004/11/28 using counter lastvalue, monthly
	/// <summary>
	/// a strategy like a counter, kept per month
	/// created on 2004/11/28
	/// </summary>
	public class StatsCounterFilter : IStatsFilter
	{
		protected Hashtable lastIntValues = new Hashtable();
		protected IStatsStorage storage;

		public virtual void Process(string valueName, int value)
		{
			string sTime = NTPClockSingleton.Instance.Clock.UTC.ToString("yyyy-MM-dd HH:mm:ss");
			valueName = valueName+"/"+sTime.Substring(0, "yyyy-MM".Length);
			// On a cache miss, a month not yet in storage is inserted with this value, and the
			// method returns without an update. Otherwise the total is reloaded by a
			// case-insensitive name match over the module's rows.
			if ( lastIntValues[valueName]==null )
			{	// the item has been removed, need to retrieve previous data from the storage
				lock(storage)
				{
					if ( !storage.IsExists(valueName) )
					{
						storage.Insert(valueName, value);
						lastIntValues[valueName] = value;
						return;
					}
					DataSet moduleDataSet = storage.QueryModule();
					for ( int i = 0; i<moduleDataSet.Tables[0].Rows.Count; i++ )
					{
						if ( string.Compare((string)moduleDataSet.Tables[0].Rows[i]["valueName"], valueName, true)==0 )
						{
							long sign = (long)moduleDataSet.Tables[0].Rows[i]["intValue"];
							lastIntValues[valueName] = (int)sign;
							break;
						}
					}
				}
			}
			lock(storage)
			{
				// For example, a cached 10 plus a value of 3 stores 13 and caches 13.
				int newValue = value + (int)lastIntValues[valueName];
				storage.Update(valueName, newValue);
				lastIntValues[valueName] = newValue;
			}
		}

		/// <summary>
		/// String and object values are ignored by this counter.
		/// </summary>
		public virtual void Process(string valueName, string value)
		{
		}

		public virtual void Process(string valueName, object value)
		{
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
	}
	#endregion
}
