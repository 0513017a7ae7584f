using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Threading;
using log4net;

using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.Services.Statistics
{
	/// <summary>
	/// A module's statistics log. Published values go through the filter that StatsConfig names for
	/// the module (&lt;filter&gt;, &lt;storage&gt;, and &lt;capacity&gt;/&lt;timeRange&gt; for the timeseries
	/// filters) into its storage; a module with no filter set drops them. A module whose logger is
	/// on is uploaded by a StatsUpdater, and StartLogger makes a module post each value at once.
	/// </summary>
	public class StatisticsLog : IStatisticsLog
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public const string MainNodeModule = "/application/mainNode";

		private static Hashtable logs = new Hashtable();

		private string moduleName;
		private IStatsFilter filter = new StatsNoConfigFilter();
		private StatsUpdater updater;
		private ArrayList sinks = new ArrayList();
		private ArrayList timers = new ArrayList();

		/// <summary>
		/// Never returns null. The main node's values (NodeId, PhysicalAddr, which StatsUpdater
		/// reads) go to SQLite through a StatsSimpleUpdater unless StatsConfig says otherwise.
		/// </summary>
		public static IStatisticsLog Create(string moduleName, StatsXmlConfig config)
		{
			StatisticsLog statsLog = new StatisticsLog();
			statsLog.moduleName = moduleName;
			try
			{
				string filterName = config.ReadModuleValue(moduleName, "filter", moduleName == MainNodeModule ? "StatsSimpleUpdater" : null);
				if (filterName != null)
				{
					Type type = StatsType(filterName);
					IStatsFilter filter = (IStatsFilter)(type.GetConstructor(new Type[] { typeof(string) }) != null ?
						Activator.CreateInstance(type, new object[] { moduleName }) : Activator.CreateInstance(type));
					StatsTimeseriesFilter series = filter as StatsTimeseriesFilter;
					if (series != null)
					{
						series.Capacity = int.Parse(config.ReadModuleValue(moduleName, "capacity", series.Capacity.ToString()));
						series.TimeRange = double.Parse(config.ReadModuleValue(moduleName, "timeRange", series.TimeRange.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
					}
					// The timeseries filters make their own memory storage.
					if (filter.Storage == null)
					{
						Type storageType = StatsType(config.ReadModuleValue(moduleName, "storage", "StatsSqliteStorage"));
						filter.Storage = (IStatsStorage)storageType.GetMethod("CreateStorage").Invoke(null, new object[] { moduleName });
					}
					statsLog.filter = filter;
					statsLog.updater = StatsUpdater.Subscribe(moduleName, filter.Storage);
				}
			}
			catch (Exception ex)
			{
				log.Error("Statistics module " + moduleName + " is not set up.", ex);
			}
			lock (logs)
				logs[moduleName] = statsLog;
			return statsLog;
		}

		/// <summary>
		/// itemXml is a module name, e.g. "/application/channel": from now on its values are also
		/// posted one by one, through the module's logger.
		/// </summary>
		public static void StartLogger(string itemXml)
		{
			StatisticsLog statsLog = (StatisticsLog)logs[itemXml.Trim()];
			if (statsLog == null)
				return;
			StatsUpdater.ReadMainNode();
			lock (statsLog.sinks)
			{
				if (statsLog.sinks.Count == 0)
					statsLog.sinks.Add(new StatsUpdaterSink(statsLog.moduleName, StatsUpdater.AppMainNodeId, StatsUpdater.AppMainNodePhysicalAddr));
			}
		}

		public static void StopLogger(string itemXml)
		{
			StatisticsLog statsLog = (StatisticsLog)logs[itemXml.Trim()];
			if (statsLog != null)
			{
				lock (statsLog.sinks)
					statsLog.sinks.Clear();
			}
		}

		private static Type StatsType(string name)
		{
			Type type = Assembly.GetExecutingAssembly().GetType("Pelbeza.Services.Statistics." + name.Trim());
			if (type == null)
				throw new Exception("Unknown statistics type " + name);
			return type;
		}

		private StatisticsLog()
		{
		}

		public IStatsFilter Filter
		{
			get { return filter; }
		}

		public StatsUpdater Updater
		{
			get { return updater; }
		}

		public void Publish(string valueName, int value)
		{
			Publish(valueName, delegate(IStatsFilter f) { f.Process(valueName, value); }, delegate(IStatisticsLogSink s) { s.OnPublish(valueName, value); });
		}

		public void Publish(string valueName, string value)
		{
			Publish(valueName, delegate(IStatsFilter f) { f.Process(valueName, value); }, delegate(IStatisticsLogSink s) { s.OnPublish(valueName, value); });
		}

		public void Publish(string valueName, object value)
		{
			Publish(valueName, delegate(IStatsFilter f) { f.Process(valueName, value); }, delegate(IStatisticsLogSink s) { s.OnPublish(valueName, value); });
		}

		/// <summary>
		/// A value that the filter or a sink fails on is logged and dropped.
		/// </summary>
		private void Publish(string valueName, Action<IStatsFilter> process, Action<IStatisticsLogSink> onPublish)
		{
			try
			{
				lock (filter)
					process(filter);
				lock (sinks)
				{
					foreach (IStatisticsLogSink sink in sinks)
						onPublish(sink);
				}
			}
			catch (Exception ex)
			{
				log.Error(moduleName + " " + valueName, ex);
			}
		}

		/// <summary>
		/// What getData returns is published under valueName as an int, a string or an object;
		/// null publishes nothing.
		/// </summary>
		public void Subscribe(StatsGetDataDelegate getData, string valueName, int dueSec, int periodSec)
		{
			TimerCallback callback = delegate(object state)
			{
				object data = getData(valueName);
				if (data is int)
					Publish(valueName, (int)data);
				else if (data is string)
					Publish(valueName, (string)data);
				else if (data != null)
					Publish(valueName, data);
			};
			lock (timers)
				timers.Add(new Timer(callback, null, dueSec * 1000, periodSec * 1000));
		}
	}
}
