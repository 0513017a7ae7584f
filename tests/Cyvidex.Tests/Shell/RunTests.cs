using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MediaLib;
using Pelbeza.Configuration;
using Pelbeza.Handlers.Notification;
using Pelbeza.Services.Notification;
using Pelbeza.Services.Statistics;
using Pelbeza.SplitStream.StreamPipe;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// Jobs of the running program, each through the parts that Application joins: demo play,
    /// a notification from the developer console, the connection test and the statistics
    /// uploads that shutdown waits for.
    /// </summary>
    public class RunTests
    {
        static readonly Application app = Application.GetApplication();

        static void Set(string field, object value)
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
        public void ConsoleNotificationIsShownAsPopupAndBalloon()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            MainVideoWindow window = WindowTests.Window(new ApplicationMainMenu());
            NotificationForm popup = new NotificationForm();
            NotifyIconEx icon = new NotifyIconEx();
            Set("mainPlayerUI", window);
            Set("trayNotifier", popup);
            Set("trayIcon", icon);
            NotificationContentTypeHandler handler = new NotificationContentTypeHandler();
            handler.NotificationCentre = new NotificationCentre(dir);
            handler.NotificationCentre.TextMessageEvent += (NotificationCentre.MessageHandler)Delegate.CreateDelegate(
                typeof(NotificationCentre.MessageHandler), app, "NotificationCentre_TextMessageEvent");
            try
            {
                using (TcpClient tcp = new TcpClient("127.0.0.1", ConsoleTests.Run("notification", handler)))
                {
                    StreamWriter writer = new StreamWriter(tcp.GetStream(), Encoding.ASCII);
                    writer.AutoFlush = true;
                    foreach (string method in new[] { "notify", "balloon" })
                        writer.Write("<message><header name=\"type\">notification</header><header name=\"notification_type\">text</header>" +
                            "<header name=\"notification_displaymethod\">" + method + "</header><header name=\"notification_title\">" + method +
                            "</header><header name=\"notification_displayduration\">5000</header><body>from the console</body></message>\r\n");
                    Assert.True(Wait.Until(() => popup.Visible && System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(f => f != popup && f.Text == "from the console")));
                    Assert.Equal("notify", popup.Title);
                }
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
