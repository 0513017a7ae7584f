using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MediaLib;
using Pelbeza.Configuration;
using Pelbeza.Services.Notification;
using Pelbeza.Services.Statistics;
using Pelbeza.SplitStream.StreamPipe;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// Jobs of the running program, each through the parts that Application joins: demo play,
    /// the program's notifications, the connection test and the statistics uploads that
    /// shutdown waits for.
    /// </summary>
    public class RunTests
    {
        static readonly Application app = Application.GetApplication();

        /// <summary>Sets one of the application's own fields, as its Init would.</summary>
        internal static void Set(string field, object value)
        {
            typeof(Application).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, value);
        }

        /// <summary>The ASF header that the local MMSH server gives a player.</summary>
        static ASFHeader Header(int port)
        {
            using (NetworkStream stream = StreamPipeTests.Request("mms://127.0.0.1:" + port, "no-cache,rate=1.000000,stream-time=0"))
            {
                ASFHeader header = new ASFHeader();
                header.ParseHeader(ChunkInfo.ParseChunk(stream).data);
                return header;
            }
        }

        [Fact]
        public void DemoModePlaysEachChannelsDemoFileOnTheMmshServerUntilStopped()
        {
            EntryAssembly.Ensure();
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Application).Assembly.Location));
            TestNet net = new TestNet();
            PlayerController pipe = new PlayerController(net.AddNode("10000000000000000000000000000001"));
            MMSSeverSink sink = new MMSSeverSink("mms://127.0.0.1:0/");
            sink.AddObserver(pipe);
            pipe.AddOldAssemblerSink(sink);
            pipe.AddAssemblerSink(sink);
            pipe.AddOldStreamObserver(sink);
            app.DemoMode = true;
            Set("statsQueue", new UploadTests.Queue("http://127.0.0.1:" + LoopbackHttp.FreePort() + "/"));
            try
            {
                ProgramChannelManager.Instance.Load();
                StreamSourceController.DecideStreamingSource(pipe);
                pipe.TuneChannel((ProgramChannel)ProgramChannelManager.Instance.Channels["news"]);
                Assert.True(Wait.Until(() => typeof(MMSSeverSink).GetField("currentMediaProfile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sink) != null));
                Assert.Equal(64000u, Header(sink.ListenPort).MaxBitrate);

                pipe.HasChannelChangeCompleted = true;
                pipe.TuneChannel((ProgramChannel)ProgramChannelManager.Instance.Channels["music"]);
                Assert.Equal("music", pipe.ActiveChannel.ChannelId);
                Assert.Equal(2, Header(sink.ListenPort).GetStreams.Count);

                pipe.StopChannel();
                Assert.Null(pipe.ActiveChannel);
                Assert.Equal("music", app.Settings.DefaultChannelId);
            }
            finally
            {
                app.DemoMode = false;
                Set("statsQueue", null);
                sink.Dispose();
                net.Dispose();
            }
        }

        [Fact]
        public void NotificationsAreShownAsPopupAndBalloon()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            MainVideoWindow window = WindowTests.Window(new ApplicationMainMenu());
            NotificationForm popup = new NotificationForm();
            NotifyIconEx icon = new NotifyIconEx();
            Set("mainPlayerUI", window);
            Set("trayNotifier", popup);
            Set("trayIcon", icon);
            NotificationCentre centre = new NotificationCentre(dir);
            centre.TextMessageEvent += (NotificationCentre.MessageHandler)Delegate.CreateDelegate(
                typeof(NotificationCentre.MessageHandler), app, "NotificationCentre_TextMessageEvent");
            try
            {
                // As the program raises its own (tweet and support results), behind the check
                // that messages from the service pass.
                centre.GenerateTextMessage(NotificationMessage.eDisplayMethod.POPUP, "from the program", "notify", null, DateTime.MinValue, TimeSpan.Zero, 5000);
                centre.GenerateTextMessage(NotificationMessage.eDisplayMethod.BALLOON, "from the program", "balloon", null, DateTime.MinValue, TimeSpan.Zero, 5000);
                Assert.True(Wait.Until(() => popup.Visible && System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(f => f != popup && f.Text == "from the program")));
                Assert.Equal("notify", popup.Title);
            }
            finally
            {
                Set("mainPlayerUI", null);
                Set("trayNotifier", null);
                Set("trayIcon", null);
                icon.Dispose();
                window.Dispose();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ConnectionTestDownloadsTheTestFileAndShowsTheRate()
        {
            EntryAssembly.Ensure();
            using (LoopbackHttp server = new LoopbackHttp((context, body) => LoopbackHttp.Answer(context, "application/octet-stream", new string('x', 100000))))
            {
                AppConfig.GetConfig.WriteValue("TestHost/configuration/channel/connectionTest", server.Url + "connectiontest.bin");
                MenuItem help = new ApplicationMainMenu().Menu.MenuItems.Cast<MenuItem>().Single(m => m.Text == "&Help");
                help.MenuItems.Cast<MenuItem>().Single(m => m.Text == "Test connection").PerformClick();
                Form tester = (Form)typeof(Application).GetField("testerBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                try
                {
                    ((Button)tester.Controls.Find("TestButton", true)[0]).PerformClick();
                    Control label = tester.Controls.Find("label1", true)[0];
                    Assert.True(Wait.Until(() => label.Text.StartsWith("Download rate was ")), label.Text);
                }
                finally
                {
                    tester.Close();
                }
            }
        }

        [Fact]
        public void StatisticsUploadsFreeTheirConnectionForTheNextOnAHostCappedAtTwo()
        {
            int posts = 0;
            using (LoopbackHttp collector = new LoopbackHttp((context, body) => Interlocked.Increment(ref posts)))
            {
                // EPGPoller caps the connections of its host at two; in this build the collector
                // shares that host.
                ServicePointManager.FindServicePoint(new Uri(collector.Url)).ConnectionLimit = 2;
                DateTime start = DateTime.Now;
                for (int i = 0; i < 3; i++)
                    new StatsHttpLogger().Log(collector.Url, "<statistics/>");
                Assert.InRange((DateTime.Now - start).TotalSeconds, 0, 5);
                Assert.True(Wait.Until(() => posts == 3));
            }
        }
    }
}
