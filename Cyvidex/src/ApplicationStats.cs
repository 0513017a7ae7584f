/*
 * Loads statistics modules from a per-user XML config, hands each log to the subsystems that
 * publish into it, and uploads the logs on thread-pool threads. InitializeStats must run first: it
 * refreshes the user's config copy from the installed one, creates the logs, assigns them to
 * static properties elsewhere and counts each non-null log that will later be uploaded.
 * GetHostInfos fills the main-node log with machine facts and queues its upload. FinalizeStats
 * queues the other five and blocks until Log2Server has counted every upload down to zero or 20
 * seconds pass. The counter and event are the state shared between the calling thread and the pool
 * threads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml;

using Pelbeza.Sys;
using Pelbeza.Configuration;
using Pelbeza.Services.Statistics;
using Pelbeza.Sys.OS.Interop;
using Pelbeza.Sys.Net;
using Pelbeza.Applications;

using AnnealingStream;
using Pelbeza.SplitStream;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.SplitStream.Provider;
using System.Windows.Forms;

namespace Cyvidex
{
    class ApplicationStats
    {
        /// <summary>
        /// Set by InitializeStats and read by the other methods; the publish and upload paths check
        /// each log for null before using it.
        /// </summary>
        private static IStatisticsLog staticInfoStats = null;
        private static IStatisticsLog stripesStats = null;
        private static IStatisticsLog hostInfoStats = null;
        private static IStatisticsLog uiStats = null;
        private static IStatisticsLog channelStats = null;
        private static IStatisticsLog commsStats = null;
        private static IStatisticsLog skinkerStreamStats = null;
        private static IStatisticsLog videoFrameStats = null;

        /// <summary>
        /// Counts the stats modules that GetHostInfos and FinalizeStats will upload; each upload
        /// decrements it and the last one signals refEvent.
        /// </summary>
        private static int refCounter = 0;
        /// <summary>
        /// Starts unsignaled; as an auto-reset event it stays set if the last upload ends before
        /// FinalizeStats reaches its wait, so that wait then returns at once.
        /// </summary>
        private static AutoResetEvent refEvent = new AutoResetEvent(false);

        public static void InitializeStats()
        {
            // The user's app-data folder must exist before the config copy below can be written
            // into it.
            if (!Directory.Exists(AppConfig.GetConfig.CurrentUserAppDataDir))
            {
                Directory.CreateDirectory(AppConfig.GetConfig.CurrentUserAppDataDir);
            }

            String statsConfigPath = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, Application.GetApplication().DeveloperMode ? "StatsConfig.developer.xml" : "StatsConfig.xml");
            if (File.Exists(statsConfigPath))
            {
                // StatsXmlConfig.Version is the version of the user's copy; the file loaded below
                // is the installed one, by a path relative to the working directory, which is the
                // program's folder.
                Version nVersion = new Version(StatsXmlConfig.Version);
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the document from fetching external DTDs or entities while
                // it loads.
                doc.XmlResolver = null;
                doc.Load(Application.GetApplication().DeveloperMode ? "StatsConfig.developer.xml" : "StatsConfig.xml");
                XmlNode nodeVersion = doc.SelectSingleNode(@"/statsModule/version");
                if (nodeVersion != null)
                {
                    // Example: installed version 1.4 against user version 1.3 compares greater, so
                    // the user copy is replaced; an equal or older installed version leaves the
                    // user copy untouched. Text that Version cannot parse throws out of
                    // InitializeStats.
                    Version oVersion = new Version(nodeVersion.InnerXml);
                    // Overwrites the user copy when the installed file's version is newer.
                    if (oVersion.CompareTo(nVersion) > 0)
                    {
                        // Override StatsConfig by new one
                        File.Copy(Application.GetApplication().DeveloperMode ? "StatsConfig.developer.xml" : "StatsConfig.xml", statsConfigPath, true);
                    }
                }
            }
            else
            {
                // Create default stats file that exists in the node
                File.Copy(Application.GetApplication().DeveloperMode ? "StatsConfig.developer.xml" : "StatsConfig.xml", statsConfigPath, true);
            }

            // Each log is addressed by its module path in the config and gets its own
            // StatsXmlConfig; the same instance goes to every consumer, so they all publish into
            // one log.
            staticInfoStats = StatisticsLog.Create("/application/mainNode", new StatsXmlConfig());
            StreamChannelManager.MainNodeStats = staticInfoStats;
            prironix.CommsManager.SystemStats = staticInfoStats;

            // stripesStats and hostInfoStats are not counted in refCounter because neither is
            // queued for upload.
            stripesStats = StatisticsLog.Create("/channelCodec/stripesInfo", new StatsXmlConfig());
            Pelbeza.SplitStream.ChannelCodec.RingBufferMonitor.StripesStats = stripesStats;
            Pelbeza.SplitStream.LayeredPacketizer.Client.RingBufferMonitor.StripesStats = stripesStats;

            // Increments must match the modules queued in GetHostInfos and FinalizeStats.
            // Otherwise the counter never reaches zero and the wait runs to its timeout.
            if (staticInfoStats != null) Interlocked.Increment(ref refCounter);

            hostInfoStats = StatisticsLog.Create("/system", new StatsXmlConfig());
            MainVideoWindow.HostInfoStats = hostInfoStats;

            uiStats = StatisticsLog.Create("/application/ui", new StatsXmlConfig());
            UIEventObserver.UIStats = uiStats;

            if (uiStats != null) Interlocked.Increment(ref refCounter);

            channelStats = StatisticsLog.Create("/application/channel", new StatsXmlConfig());
            PlayerController.ChannelStats = channelStats;

            Pelbeza.SplitStream.StreamPipe.ASFSyncReader.ChannelStats = channelStats;
            SplitStreamProvider.ChannelStats = channelStats;
            Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler.ChannelStats = channelStats;
            SplitStreamProvider.ChannelStatsLog = channelStats;

            if (channelStats != null) Interlocked.Increment(ref refCounter);

            skinkerStreamStats = StatisticsLog.Create("/skinkerStream", new StatsXmlConfig());
            SplitStreamProvider.WelroliaStreamStats = skinkerStreamStats;
            if (skinkerStreamStats != null) Interlocked.Increment(ref refCounter);
            
            commsStats = StatisticsLog.Create("/comms", new StatsXmlConfig());
            prironix.CommsManager.CommsStats = commsStats;
            if (commsStats != null) Interlocked.Increment(ref refCounter);

            videoFrameStats = StatisticsLog.Create("/channelCodec/videoMonitor", new StatsXmlConfig());
            Pelbeza.SplitStream.LayeredPacketizer.Common.WMReaderCallback.videoStatsLog = videoFrameStats;
            Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler.videoStatsLog = videoFrameStats;
            if (videoFrameStats != null) Interlocked.Increment(ref refCounter);
        }

        public static void FinalizeStats()
        {
            if (uiStats != null)
                ThreadPool.QueueUserWorkItem(new WaitCallback(ApplicationStats.Log2Server), uiStats);

            if (channelStats != null)
                ThreadPool.QueueUserWorkItem(new WaitCallback(ApplicationStats.Log2Server), channelStats);

            if (skinkerStreamStats != null)
                ThreadPool.QueueUserWorkItem(new WaitCallback(ApplicationStats.Log2Server), skinkerStreamStats);

            if (commsStats != null)
                ThreadPool.QueueUserWorkItem(new WaitCallback(ApplicationStats.Log2Server), commsStats);

            if (videoFrameStats != null)
                ThreadPool.QueueUserWorkItem(new WaitCallback(ApplicationStats.Log2Server), videoFrameStats);

            // Interlocked.Add with zero is an atomic read; if every upload has already counted
            // down, the wait is skipped.
            if (Interlocked.Add(ref refCounter, 0) > 0)
                refEvent.WaitOne(20000, false);
            
            Thread.Sleep(200);
        }

        public static IStatisticsLog StaticSystemInfoStats
        {
            get { return staticInfoStats; }
        }


        /// <summary>
        /// Publishes CPU count, screen sizes, machine type, adapter kind and Teredo address into
        /// the main-node log, then queues that log for upload; nothing is published when
        /// InitializeStats has not created that log.
        /// </summary>
        public static void GetHostInfos()
        {
            try
            {
                // CPU
                Kernel32.SYSTEM_INFO sysInfo = new Kernel32.SYSTEM_INFO();
                Kernel32.GetSystemInfo(ref sysInfo);

                // Laptop / Desktop
                Kernel32.SYSTEM_POWER_STATUS powerStatus = new Kernel32.SYSTEM_POWER_STATUS();
                Kernel32.GetSystemPowerStatus(ref powerStatus);

                if (staticInfoStats != null)
                {
                    staticInfoStats.Publish("cores", sysInfo.dwNumberOfProcessors);
                    staticInfoStats.Publish("screens", Screen.AllScreens.Length);
                    // The primary screen is always key 0, while i advances for every screen; with
                    // screens [A, primary, B], A gets screen/1, the primary screen/0 and B
                    // screen/3.
                    int i = 1;
                    foreach (Screen scr in Screen.AllScreens) 
                    {
                        Rectangle rect = scr.Bounds;
                        if (scr.Primary)
                        {
                            staticInfoStats.Publish("screen/0/W", rect.Width);
                            staticInfoStats.Publish("screen/0/H", rect.Height);
                        }
                        else
                        {
                            staticInfoStats.Publish("screen/" + i.ToString() + "/W", rect.Width);
                            staticInfoStats.Publish("screen/" + i.ToString() + "/H", rect.Height);
                        }
                        i++;
                    }
                    // In the Win32 power status, 128 means no system battery and 255 means status
                    // unknown; both count as a desktop here.
                    if (powerStatus.BatteryFlag >= 128)
                        staticInfoStats.Publish("machine", "pc");
                    else
                        staticInfoStats.Publish("machine", "laptop/mobile");

                    if (IPHelper.IsWiredAdapter)
                        staticInfoStats.Publish("network/adapter", "wired");
                    else
                        staticInfoStats.Publish("network/adapter", "wireless");

                    // The key is published in every branch, with "none" both when IPv6 is
                    // unsupported and when no Teredo address is found.
                    if (System.Net.Sockets.Socket.OSSupportsIPv6)
                    {
                        Pelbeza.Sys.Net.IPv6Helper ipv6Handler = new Pelbeza.Sys.Net.IPv6Helper();
                        System.Net.IPAddress teredoAddress = ipv6Handler.GetTeredoAddress();
                        if (teredoAddress == null)
                        {
                            staticInfoStats.Publish("network/teredo", "none");
                        }
                        else
                        {
                            staticInfoStats.Publish("network/teredo", teredoAddress.ToString());
                        }
                    }
                    else
                    {
                        staticInfoStats.Publish("network/teredo", "none");
                    }
                    // Queued only inside this branch, matching the conditional increment for
                    // staticInfoStats; if anything above throws first, the log is not queued and
                    // FinalizeStats waits out its timeout.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ApplicationStats.Log2Server), staticInfoStats);

                }

            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown, so callers carry on without
                // the host info.
                Application.GetApplication().Log.Warn(e.Message, e);
            }
        }

        /// <summary>
        /// Records the address of a node whose connection was reported as relayed; does nothing
        /// when the comms log was not created.
        /// </summary>
        public static void OnTeredoPoorConnection(AnnealingStream.NodeIdAddressBind nodeAddress)
        {
            if (commsStats != null)
            {
                commsStats.Publish("connection/relayed", nodeAddress.ToString());
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; uploads only when the module's filter has storage and the
        /// module has an updater.
        /// </summary>
        private static void Log2Server(Object statsModule)
        {
            if (((StatisticsLog)statsModule).Filter.Storage != null && ((StatisticsLog)statsModule).Updater != null)
            {
                // The URL comes from the level4-updater logger entry in the config, with the
                // built-in fallback when that entry is absent.
                String destinationUrl = AppConfig.GetConfig.ReadString(@"StatsConfig/statsModule/logger[@name='level4-updater']/url", "http://updates.quasazo.example/cgi-bin/post_saver.rb");
                StatsUpdater statsUpdater = new StatsUpdater()
                {
                    UrlDestination = destinationUrl,
                    Storage = ((StatisticsLog)statsModule).Filter.Storage,
                    Logger = new StatsHttpLogger()
                };
                // Called directly on this pool thread, so the post finishes before the countdown
                // below.
                statsUpdater.ISchedulerCallback(((StatisticsLog)statsModule));
            }

            // Decrements whether or not an upload ran, so modules without storage or updater still
            // let the wait finish; the thread that reaches zero wakes FinalizeStats.
            if (Interlocked.Decrement(ref refCounter) == 0)
            {
                refEvent.Set();
            }
        }
    }
}
