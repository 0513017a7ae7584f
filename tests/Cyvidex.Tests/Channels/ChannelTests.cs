using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Pelbeza.Configuration;
using Pelbeza.Services.WebService;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The channel list of the program (ProgramChannelManager over the seed programs.db), its
    /// catalogue and EPG fetches from loopback servers, now/next, and the choice of stream source.
    /// </summary>
    public class ChannelTests : IProgramChannelManagerObserver
    {
        private const string Profile = "<profile version=\"589824\"><streamconfig streamnumber=\"1\"/></profile>";
        private ArrayList changed = ArrayList.Synchronized(new ArrayList());

        void IProgramChannelManagerObserver.OnNewChannel(ProgramChannel programChannel) { }
        void IProgramChannelManagerObserver.OnRemoveChannel(string channelName) { }
        void IProgramChannelManagerObserver.OnChannelCurrentProgramChanged(string channelName) { changed.Add(channelName); }

        /// <summary>The manager loaded from a fresh working copy of the seed database.</summary>
        internal static ProgramChannelManager Manager()
        {
            EntryAssembly.Ensure();
            File.Delete(Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "programs.db"));
            ProgramChannelManager.Instance.Load();
            return ProgramChannelManager.Instance;
        }

        private static string[] Ids(ProgramChannelManager manager)
        {
            return manager.CopyChannels().Select(c => c.ChannelId).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void CatalogueUpdatesAndAddsChannelsAndTheEntitlementPicksThem()
        {
            ProgramChannelManager manager = Manager();
            Assert.Equal(new[] { "music", "news", "radio" }, Ids(manager));
            Assert.Equal("Music", manager.GetChannel(0).ShortName);
            string catalogue = "<channels ttl=\"600\">" +
                "<channel><cid>news</cid><title>News 24</title><serverUrl>mms://127.0.0.1/news</serverUrl><profile version=\"1\"/></channel>" +
                "<channel><cid>sport</cid><title>Sport</title><epgUrl>http://127.0.0.1/epg/sport</epgUrl><mediaProfile>" + Profile + "</mediaProfile></channel>" +
                "<channel><cid>bare</cid><title>No profile</title><epgUrl>http://127.0.0.1/epg/bare</epgUrl></channel></channels>";
            using (LoopbackHttp server = new LoopbackHttp((context, body) =>
            {
                context.Response.AddHeader("ETag", "list1");
                LoopbackHttp.Answer(context, "text/xml", catalogue);
            }))
            {
                manager.GetAllChannels(server.Url);
            }
            Assert.Equal(600000, manager.AllChannelPollTime);
            Assert.Equal("News 24", ((ProgramChannel)manager.Channels["news"]).ShortName);

            manager.SetAllowedChannels("sport, news");
            Assert.Equal(new[] { "news", "sport" }, Ids(manager));
            manager.Reload();
            Assert.Equal(new[] { "news", "sport" }, Ids(manager));
            Assert.Equal("News 24", manager.GetChannel(0).ShortName);
            Assert.Equal("Sport", manager.GetChannel(1).ShortName);

            ClientUserStream mine = new ClientUserStream();
            mine.id = 7;
            mine.name = "Mine";
            mine.uri = "mms://127.0.0.1/mine";
            manager.SetAllowedFeeds(new[] { mine });
            manager.SetAllowedChannels("news");
            Assert.Equal(new[] { "7", "news" }, Ids(manager));
            ProgramChannel feed = (ProgramChannel)manager.Channels["7"];
            Assert.True(feed.IsFeed);
            Assert.False(feed.HasEpg);
            Assert.Equal("mms://127.0.0.1/mine", feed.GetMMSServerURL);

            manager.SetAllowedChannels("*");
            Assert.Equal(new[] { "music", "news", "radio", "sport" }, Ids(manager));
        }

        [Fact]
        public void EpgPollStoresTheProgrammesWithTheirETagAndKeepsThemOnNotModified()
        {
            ProgramChannelManager manager = Manager();
            ArrayList tags = ArrayList.Synchronized(new ArrayList());
            using (LoopbackHttp server = new LoopbackHttp((context, body) =>
            {
                if (context.Request.Url.AbsolutePath == "/music")
                {
                    // Sent chunked, so the response has no Content-Length.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes("<channel><items><item><title>Match</title><start>20090601150000</start><duration>5400</duration></item></items></channel>");
                    context.Response.SendChunked = true;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                if (context.Request.Url.AbsolutePath != "/news")
                    return;
                tags.Add(context.Request.Headers["If-None-Match"]);
                if (tags.Count > 1)
                {
                    context.Response.StatusCode = tags[1].Equals("e1") ? 304 : 500;
                    return;
                }
                context.Response.AddHeader("ETag", "e1");
                LoopbackHttp.Answer(context, "text/xml", "<channel ttl=\"0\" status=\"maintenance\"><items>" +
                    "<item><title>Morning</title><start>20090601060000</start><duration>3600</duration></item>" +
                    "<item><name>Noon</name><description>Lunch</description><start>2009-06-01 12:00:00</start><duration>1800</duration></item>" +
                    "</items></channel>");
            }))
            {
                foreach (ProgramChannel c in manager.CopyChannels())
                    c.EpgUrl = server.Url + c.ChannelId;
                ProgramChannel news = (ProgramChannel)manager.Channels["news"];
                EPGPoller poller = new EPGPoller();
                poller.ISchedulerCallback(null);
                Assert.True(Wait.Until(() => manager.GetChannelETag(news.EpgUrl) == "e1"));
                Assert.Equal(new[] { "Morning", "Noon" }, news.Programs.Select(p => p.ProgramName).ToArray());
                Assert.Equal("Lunch", news.Programs[1].Description);
                Assert.Equal("maintenance", news.Status);
                Assert.Equal(60, news.EPGPollInterval);
                Assert.True(Wait.Until(() => ((ProgramChannel)manager.Channels["music"]).Programs.Select(p => p.ProgramName).Contains("Match")));

                poller.ISchedulerCallback(null);
                poller.ISchedulerCallback(null);
                Assert.True(Wait.Until(() => tags.Count == 2));
                Thread.Sleep(300);
                Assert.Equal("e1", tags[1]);
                Assert.Equal("e1", manager.GetChannelETag(news.EpgUrl));
                Assert.Equal(2, news.Programs.Count);
            }
        }

        private static ProgramItem Item(string id, string name, DateTime start, long duration)
        {
            ProgramItem item = new ProgramItem();
            item.ChannelId = "news";
            item.ProgramId = id;
            item.ProgramName = name;
            item.StartTime = start;
            item.Duration = duration;
            return item;
        }

        [Fact]
        public void NowAndNextMoveWithTheClock()
        {
            ProgramChannelManager manager = Manager();
            ProgramChannel news = (ProgramChannel)manager.Channels["news"];
            DateTime t0 = DateTime.UtcNow;
            t0 = t0.AddTicks(-(t0.Ticks % TimeSpan.TicksPerSecond));
            ProgramItem later = Item("3", "Later", t0.AddSeconds(400), 300);
            later.Description = null;
            manager.UpdateProgram(news, new List<ProgramItem> { Item("1", "Now", t0.AddSeconds(-60), 62), Item("2", "Next", t0.AddSeconds(2), 300), later });
            manager.AddObserver(this);
            try
            {
                manager.UpdateChannelCurrentProgram(null);
                Assert.Equal("Now", news.CurrentProgramName);
                Assert.Equal("Next", news.NextProgramName);
                Assert.True(Wait.Until(() => DateTime.UtcNow >= t0.AddSeconds(2)));
                manager.UpdateChannelCurrentProgram(null);
                Assert.Equal("Next", news.CurrentProgramName);
                Assert.Equal("Later", news.NextProgramName);
                Assert.Equal(new object[] { "news", "news" }, changed.ToArray());
            }
            finally
            {
                manager.Observers.Remove(this);
            }
        }

        [Fact]
        public void AnEpgOfMoreThanThirtyProgrammesIsKeptWhole()
        {
            ProgramChannelManager manager = Manager();
            ProgramChannel news = (ProgramChannel)manager.Channels["news"];
            DateTime t0 = DateTime.UtcNow;
            t0 = t0.AddTicks(-(t0.Ticks % TimeSpan.TicksPerSecond));
            List<ProgramItem> day = new List<ProgramItem>();
            for (int i = 0; i < 48; i++)
                day.Add(Item(i.ToString(), "Half hour " + i, t0.AddMinutes(30 * i), 1800));
            manager.UpdateProgram(news, day);
            Assert.Equal(48, news.Programs.Count);
        }

        [Fact]
        public void SourceIsP2PWithATreeOrCdnElseMmsAndAFileInDemoMode()
        {
            Application app = Application.GetApplication();
            TestNet net = new TestNet();
            PlayerController pipe = new PlayerController(net.AddNode("10000000000000000000000000000001"));
            FieldInfo main = typeof(Application).GetField("mainChannel", BindingFlags.NonPublic | BindingFlags.Instance);
            main.SetValue(app, pipe);
            ProgramChannel tree = new ProgramChannel();
            tree.TreeBuilderUrl = "http://127.0.0.1/tree";
            ProgramChannel cdn = new ProgramChannel();
            cdn.CDNUrl = "http://127.0.0.1/cdn";
            ProgramChannel direct = new ProgramChannel();
            try
            {
                StreamSourceController.DecideStreamingSource(pipe, tree);
                Assert.True(pipe.IsP2P);
                StreamSourceController.DecideStreamingSource(pipe, direct);
                Assert.True(pipe.IsMMSStreaming);
                StreamSourceController.DecideStreamingSource(pipe, cdn);
                Assert.True(pipe.IsP2P);
                app.StreamMode = true;
                StreamSourceController.DecideStreamingSource(pipe, tree);
                Assert.True(pipe.IsMMSStreaming);
                app.StreamMode = false;
                app.DemoMode = true;
                StreamSourceController.DecideStreamingSource(pipe, direct);
                Assert.True(pipe.IsFileStreaming);
            }
            finally
            {
                app.StreamMode = false;
                app.DemoMode = false;
                main.SetValue(app, null);
                net.Dispose();
            }
        }
    }
}
