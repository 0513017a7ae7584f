/*
 * Sends each published statistics value at once as its own XML document, instead of batching it
 * from storage. The constructor resolves the module's logger type and URL from configuration the
 * way StatsUpdater.Subscribe does, but it ignores the status setting. When anything fails, it
 * falls back to a StatsHttpLogger with a fixed URL. Each OnPublish builds the document on the
 * caller's thread and queues the upload on the thread pool, so the publisher does not wait for the
 * send.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using Pelbeza.Configuration;
using Pelbeza.Services.Statistics;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.Services.ChannelManager.Schedulers;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Sys.Net;

namespace Pelbeza.Services.Statistics 
{
    public class StatsUpdaterSink : IStatisticsLogSink 
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Times here come from the NTP clock's UTC minus this plain epoch, so they carry no extra
        /// offset, unlike StatsUpdater's times.
        /// </summary>
        public static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);


        public StatsUpdaterSink(string moduleName, string nodeId, string nodePhysicalAddr)
        {
            this.moduleName = moduleName;
            this.nodeId = nodeId;
            this.nodePhysicalAddr = nodePhysicalAddr;
            try
            {
                string name = AppConfig.GetConfig.ReadStringAttribute("StatsConfig/statsModule/" + moduleName.TrimStart('/') + "/logger", "name");
                string assemblyName = "Pelbeza.Services.Statistics." + AppConfig.GetConfig.ReadString("StatsConfig/statsModule/logger[@name='" + name + "']/type");
                Assembly asm = Assembly.GetExecutingAssembly();
                Type type = asm.GetType(assemblyName);
                // An unknown type name leaves type null, so CreateInstance throws; a type that is
                // not an IStatsLogger fails the cast. Both reach the catch.
                logger = (IStatsLogger)Activator.CreateInstance(type);
                if (logger == null) throw new Exception("Could not create stats logger object");
                urlDestination = AppConfig.GetConfig.ReadString("StatsConfig/statsModule/logger[@name='" + name + "']/url");
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // The fallback replaces both logger and URL, even when only the URL lookup failed
                // after the logger was created.
                logger = new StatsHttpLogger();
                urlDestination = "http://updates.quasazo.example/cgi-bin/post_saver.rb";
            }
        }
        
        private void UpdateNewValue(Object state)
        {
            // Runs on a thread-pool thread, with state being the XML string built by OnPublish.
            // Queued uploads may reach the logger in a different order than they were published.
            logger.Log(urlDestination, state);
        }

        /// <summary>
        /// For example, ("peers", 3) gives
        /// &lt;statistics&gt;&lt;nodeId&gt;…&lt;/nodeId&gt;&lt;physicalAddr&gt;…&lt;/physicalAddr&gt;&lt;module
        /// name="…"&gt;&lt;item name="peers"&gt;&lt;value time="T"
        /// dataType="int"&gt;3&lt;/value&gt;&lt;/item&gt;&lt;/module&gt;&lt;/statistics&gt;.
        /// </summary>
        public void OnPublish(string valueName, int value)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<statistics>");
            sb.Append("<nodeId>" + nodeId + "</nodeId>");
            sb.Append("<physicalAddr>" + nodePhysicalAddr + "</physicalAddr>");
            sb.Append("<module name=\"" + moduleName + "\">");
            sb.Append("<item name=\"" + valueName + "\">");
            // Whole seconds since the epoch by the NTP clock; 100.7 s after the epoch gives time
            // 100.
            TimeSpan ts = NTPClockSingleton.Instance.Clock.UTC - unixEpoch;
            uint time = (uint)ts.TotalSeconds;
            sb.Append("<value time=\"" + time + "\" dataType=\"int\">" + value + "</value>");
            sb.Append("</item></module></statistics>");

            ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateNewValue), sb.ToString());
        }

        /// <summary>
        /// Builds the same document as the int overload, with dataType "string" and the value
        /// inserted as given.
        /// </summary>
        public void OnPublish(string valueName, string value)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<statistics>");
            sb.Append("<nodeId>" + nodeId + "</nodeId>");
            sb.Append("<physicalAddr>" + nodePhysicalAddr + "</physicalAddr>");
            sb.Append("<module name=\"" + moduleName + "\">");
            sb.Append("<item name=\"" + valueName + "\">");
            TimeSpan ts = NTPClockSingleton.Instance.Clock.UTC - unixEpoch;
            uint time = (uint)ts.TotalSeconds;
            sb.Append("<value time=\"" + time + "\" dataType=\"string\">" + value + "</value>");
            sb.Append("</item></module></statistics>");
            ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateNewValue), sb.ToString());
        }

        public void OnPublish(string valueName, object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        private string urlDestination;
        private string moduleName;
        private IStatsLogger logger;
        private string nodeId;
        private string nodePhysicalAddr;

    }
}
