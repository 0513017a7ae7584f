/*
 * Periodically uploads a module's stored statistics as one XML document through a configured
 * logger. Subscribe reads the module's logger settings, builds an updater around the given storage
 * and registers it with one scheduler shared by all updaters. Unsubscribe removes it from that
 * scheduler. ISchedulerCallback, the ISchedulable entry point, reads the rows from storage, groups
 * them by value name and hands the document to the logger with the configured URL. The main node
 * id and physical address are cached in static fields and re-read only while either one is empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using System.Reflection;
using System.Data;
using System.Timers;

using Pelbeza.Configuration;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.Schedulers;

namespace Pelbeza.Services.Statistics
{
    public class StatsUpdater : ISchedulable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Make sure unixEpochBase is in UTC
        public static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) - 
            (System.DateTime.Now - Pelbeza.Sys.Net.NTPClockSingleton.Instance.Clock.Now);

        private static Pelbeza.Services.ChannelManager.Interfaces.IScheduler scheduler =
            new Pelbeza.Services.ChannelManager.Schedulers.SimpleScheduler();

        public static string AppMainNodeId = String.Empty;
        public static string AppMainNodePhysicalAddr = String.Empty;

        public static StatsUpdater Subscribe(string moduleName, IStatsStorage storage)
        {
            // Leading slashes are trimmed from the module name, so "/application/x" reads
            // StatsConfig/statsModule/application/x/logger.
            string name = AppConfig.GetConfig.ReadStringAttribute("StatsConfig/statsModule/" + moduleName.TrimStart('/') + "/logger", "name");
            string status  = AppConfig.GetConfig.ReadStringAttribute("StatsConfig/statsModule/" + moduleName.TrimStart('/') + "/logger", "status");
            // Only a named logger whose status is exactly "on" is created, and the comparison is
            // case-sensitive. A missing name or status falls through to return null.
            if (name != null && 
                String.Compare(status, "on", false) == 0)
            {
                try
                {
                    // The type name is resolved only in this assembly under
                    // Pelbeza.Services.Statistics; an unknown name leaves type null and activation
                    // throws into the catch.
                    string assemblyName = "Pelbeza.Services.Statistics." + AppConfig.GetConfig.ReadString("StatsConfig/statsModule/logger[@name='" + name + "']/type");
                    Assembly asm = Assembly.GetExecutingAssembly();
                    Type type = asm.GetType(assemblyName);

                    string url = AppConfig.GetConfig.ReadString("StatsConfig/statsModule/logger[@name='" + name + "']/url");
                    // The schedule setting is taken as milliseconds and divided by 1000 with
                    // integer division before scheduling. So 60000 gives 60 for both scheduler
                    // arguments, and anything under 1000 gives 0.
                    int scheduleTime = AppConfig.GetConfig.ReadInt32("StatsConfig/statsModule/logger[@name='" + name + "']/schedule");

                    StatsUpdater updater = new StatsUpdater();
                    // A type that is found but does not implement IStatsLogger fails this cast and
                    // also lands in the catch.
                    updater.logger = (IStatsLogger)Activator.CreateInstance(type);
                    updater.storage = storage;
                    updater.urlDestination = url;


                    // Schedule the updater after initilising
                    scheduler.Add(updater, scheduleTime / 1000, scheduleTime / 1000);
                    return updater;
                }
                catch (Exception ex)
                {
                    // Any failure is only logged, and Subscribe then returns null, just as it does
                    // when the logger is switched off.
                    log.Error(ex);
                }
            }
            return null;
        }

        public static void Unsubscribe(StatsUpdater updater)
        {
            scheduler.Remove(updater);
        }

        public string UrlDestination
        {
            get { return urlDestination; }
            set { urlDestination = value; }
        }

        public IStatsStorage Storage
        {
            get { return storage; }
            set { storage = value; }
        }

        public IStatsLogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        public static void ReadMainNode()
        {
            // Each query fills its value only when a row exists. A value without a matching row
            // stays empty and is queried again on the next call, and once both are set the table
            // is not read again.
            if (AppMainNodeId.Equals(string.Empty) || AppMainNodePhysicalAddr.Equals(String.Empty))
            {
                DataSet tempValues = StatsSqliteStorage.QueryValue("SELECT strValue FROM Statistics WHERE [module]='/application/mainNode' and [valueName]='NodeId';");
                if (tempValues.Tables[0].Rows.Count > 0)
                {
                    // If several rows match, the first one is used.
                    AppMainNodeId = (string)tempValues.Tables[0].Rows[0]["strValue"];
                }
                tempValues = StatsSqliteStorage.QueryValue("SELECT strValue FROM Statistics WHERE [module]='/application/mainNode' and [valueName]='PhysicalAddr';");
                if (tempValues.Tables[0].Rows.Count > 0)
                {
                    AppMainNodePhysicalAddr = (string)tempValues.Tables[0].Rows[0]["strValue"];
                }
            }
        }

        public void ISchedulerCallback(Object stateInfo)
        {
            
            // Rows are grouped by consecutive valueName below, so they are ordered by it here.
            DataView rows = storage.QueryModule().Tables[0].DefaultView;
            rows.Sort = "valueName";
            DataSet ds = new DataSet();
            // ToTable copies the view in its sorted order, so the loop below indexes rows already
            // grouped by value name.
            ds.Tables.Add(rows.ToTable());
            ReadMainNode();

            StringBuilder sb = new StringBuilder();
            sb.Append("<statistics>");
            sb.Append("<nodeId>" + AppMainNodeId + "</nodeId>");
            sb.Append("<physicalAddr>" + AppMainNodePhysicalAddr + "</physicalAddr>");
            // With no stored rows the callback returns here, after ReadMainNode has run, and the
            // logger is not called at all.
            if (ds.Tables[0].Rows.Count > 0)
                sb.Append("<module name=\"" + (string)ds.Tables[0].Rows[0]["module"] + "\">");
            else
                return;
            // The module name comes from the first row only.
            string valueName = string.Empty;
            bool itemOpen = false;
            // Worked example: value names b, a, a sort to a, a, b. This writes item "a" with two
            // values, a closing tag, then item "b" with one value, which itemOpen closes after the
            // loop.
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (!valueName.Equals((string)ds.Tables[0].Rows[i]["valueName"]))
                {
                    if (!valueName.Equals(string.Empty))
                        sb.Append("</item>");
                    sb.Append("<item name=\"" + (string)ds.Tables[0].Rows[i]["valueName"] + "\">");
                    valueName = (string)ds.Tables[0].Rows[i]["valueName"];
                    itemOpen = true;
                }
                // unixEpoch was shifted once at type initialisation by (local Now minus NTP clock
                // Now). Each time is therefore (timestamp − 1970-01-01) plus that offset, so a
                // local clock 5 s ahead adds 5 to every time, and the result is truncated to whole
                // seconds.
                TimeSpan ts = (DateTime)ds.Tables[0].Rows[i]["timestamp"] - unixEpoch;
                uint time = (uint)ts.TotalSeconds;
                object strVal = ds.Tables[0].Rows[i]["strValue"];
                // A non-null strValue marks a string sample; otherwise intValue is written as an
                // int. If intValue is also null, the element's text is empty.
                if (strVal != DBNull.Value)
                {
                    sb.Append("<value time=\"" + time + "\" dataType=\"string\">" + (string)ds.Tables[0].Rows[i]["strValue"] + "</value>");
                }
                else
                {
                    sb.Append("<value time=\"" + time + "\" dataType=\"int\">" + ds.Tables[0].Rows[i]["intValue"] + "</value>");
                }
            }
            if (itemOpen) sb.Append("</item>");
            if (ds.Tables[0].Rows.Count > 0) sb.Append("</module>");
            sb.Append("</statistics>");

            // The whole document goes to the logger in one Log call with the configured URL.
            logger.Log(urlDestination, sb.ToString());
        }
        public StatsUpdater() { }
        private IStatsLogger logger;
        private IStatsStorage storage;
        private string urlDestination;
    }
}
