/*
 * Timeseries filter that keeps a running total of each value name since a start time and derives a
 * per-second rate. It is wired to the memory storage's removal event, so evicted items are taken
 * back out of the total.
 */
using System;
using System.Collections;

using Pelbeza.StatisticsInterfaces;
using Pelbeza.Sys.Net;

namespace Pelbeza.Services.Statistics
{
	public class StatsAverageUpdater : StatsTimeseriesFilter
	{
		private Hashtable firstValueTimes = new Hashtable();
		private Hashtable totalValues = new Hashtable();

        private Hashtable averageValue = new Hashtable();

		public StatsAverageUpdater(string moduleName) : base(moduleName)
		{
			((StatsMemoryStorage)storage).onRemoveItem += new StatsMemoryStorage.OnRemoveItem(this.OnRemoveItem);
		}

		public override void Process(string valueName, int value)
		{
			// The first value seen for a name only starts the clock: totals are zeroed, and 0 is
			// stored in place of the value.
			if(firstValueTimes[valueName]==null)
			{
				firstValueTimes[valueName] = NTPClockSingleton.Instance.Clock.UTC;
				totalValues[valueName] =0;
                averageValue[valueName] =0;
                value = 0;
			}
			else
			{
                int TotalValue = (int)totalValues[valueName] + value;
                totalValues[valueName] = TotalValue;
                TimeSpan ts = NTPClockSingleton.Instance.Clock.UTC - ((DateTime)firstValueTimes[valueName]);

                // The result is the total per second, truncated to an int. For example, a total of
                // 50 over 10000 ms gives 1000*50/10000 = 5. It is kept in averageValue and not
                // passed on to the storage.
                averageValue[valueName] = (int)(1000 * TotalValue / (ts.TotalMilliseconds));
			}
			base.Process(valueName, value);
		}

		//This monitors the memory capacity seerching for items that are removed from the
		//storage
		private void OnRemoveItem(string valueName, StatsMemoryLogItem Item)
		{
			// Subtracts the evicted item's value and moves the start time to that item's
			// timestamp, so the total and the time span are counted from the same point.
			int totalValue = (int)totalValues[valueName] - Item.IntValue;
			totalValues[valueName] = totalValue;
			firstValueTimes[valueName] = Item.Timestamp;
		}
	}
}
