using System;
using System.Collections;
using System.Data;
using System.IO;

using Pelbeza.StatisticsInterfaces;
using Pelbeza.Sys.FastSerializer;
using Pelbeza.Sys.Net;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// Keeps a module's values in memory, a list of timestamped items per value name. A list holds
	/// at most Capacity items and none older than TimeRange seconds (0 means no limit); each item
	/// dropped is reported through onRemoveItem.
	/// </summary>
	public class StatsMemoryStorage : IStatsStorage
	{
		public delegate void OnRemoveItem(string valueName, StatsMemoryLogItem item);
		public event OnRemoveItem onRemoveItem;

		private string moduleName;
		private int capacity = 100;
		private double timeRange = 0;
		private Hashtable values = new Hashtable();

		public static IStatsStorage CreateStorage(string moduleName)
		{
			StatsMemoryStorage storage = new StatsMemoryStorage();
			storage.moduleName = moduleName;
			return storage;
		}

		private StatsMemoryStorage()
		{
		}

		public int Capacity
		{
			get { return capacity; }
			set { capacity = value; }
		}

		public double TimeRange
		{
			get { return timeRange; }
			set { timeRange = value; }
		}

		public void Insert(string valueName, int value)
		{
			Insert(valueName, new StatsMemoryLogItem() { IntValue = value });
		}

		public void Insert(string valueName, string value)
		{
			Insert(valueName, new StatsMemoryLogItem() { StrValue = value });
		}

		public void Insert(string valueName, object value)
		{
			Insert(valueName, new StatsMemoryLogItem() { BinValue = Serialize(value) });
		}

		public void Update(string valueName, int value)
		{
			Update(valueName, new StatsMemoryLogItem() { IntValue = value });
		}

		public void Update(string valueName, string value)
		{
			Update(valueName, new StatsMemoryLogItem() { StrValue = value });
		}

		public void Update(string valueName, object value)
		{
			Update(valueName, new StatsMemoryLogItem() { BinValue = Serialize(value) });
		}

		public bool IsExists(string valueName)
		{
			lock (values)
				return values.ContainsKey(valueName);
		}

		/// <summary>
		/// The rows in the columns of the Statistics table, grouped by value name and oldest first.
		/// </summary>
		public DataSet QueryModule()
		{
			DataTable table = new DataTable("Statistics");
			table.Columns.Add("module", typeof(string));
			table.Columns.Add("valueName", typeof(string));
			table.Columns.Add("timestamp", typeof(DateTime));
			table.Columns.Add("intValue", typeof(long));
			table.Columns.Add("strValue", typeof(string));
			table.Columns.Add("binValue", typeof(byte[]));
			lock (values)
			{
				ArrayList names = new ArrayList(values.Keys);
				names.Sort();
				foreach (string valueName in names)
				{
					foreach (StatsMemoryLogItem item in (ArrayList)values[valueName])
					{
						table.Rows.Add(moduleName, valueName, item.Timestamp, (long)item.IntValue,
							(object)item.StrValue ?? DBNull.Value, (object)item.BinValue ?? DBNull.Value);
					}
				}
			}
			DataSet ds = new DataSet();
			ds.Tables.Add(table);
			return ds;
		}

		private void Insert(string valueName, StatsMemoryLogItem item)
		{
			item.Timestamp = NTPClockSingleton.Instance.Clock.UTC;
			ArrayList removed = new ArrayList();
			lock (values)
			{
				ArrayList items = (ArrayList)values[valueName];
				if (items == null)
				{
					items = new ArrayList();
					values[valueName] = items;
				}
				items.Add(item);
				while (items.Count > 0 && ((capacity > 0 && items.Count > capacity) ||
					(timeRange > 0 && (item.Timestamp - ((StatsMemoryLogItem)items[0]).Timestamp).TotalSeconds > timeRange)))
				{
					removed.Add(items[0]);
					items.RemoveAt(0);
				}
			}
			if (onRemoveItem != null)
			{
				foreach (StatsMemoryLogItem old in removed)
					onRemoveItem(valueName, old);
			}
		}

		/// <summary>
		/// Replaces the latest item of the name; a name with no item is left as it is.
		/// </summary>
		private void Update(string valueName, StatsMemoryLogItem item)
		{
			item.Timestamp = NTPClockSingleton.Instance.Clock.UTC;
			lock (values)
			{
				ArrayList items = (ArrayList)values[valueName];
				if (items != null && items.Count > 0)
					items[items.Count - 1] = item;
			}
		}

		private static byte[] Serialize(object value)
		{
			MemoryStream ms = new MemoryStream();
			new FastFormatter().Serialize(ms, value);
			return ms.ToArray();
		}
	}
}
