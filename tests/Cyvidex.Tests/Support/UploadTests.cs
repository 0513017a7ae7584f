using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Cyvidex.Statistics;
using Cyvidex.Support;
using Pelbeza.Configuration;
using Pelbeza.Services.Notification;
using Pelbeza.Services.WebService;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>What the program sends out: statistics events over SOAP and the support bundle.</summary>
    public class UploadTests
    {
        /// <summary>The program's queue with its sender on a background thread and the given service.</summary>
        internal class Queue : StatisticsQueue
        {
            public Queue(string url)
            {
                sendThread.IsBackground = true;
                service.Url = url;
            }
        }

        [Fact]
        public void StatisticsQueueSendsEachEventInOrderAndRetriesARefusedOne()
        {
            EntryAssembly.Ensure();
            List<string> actions = new List<string>();
            using (LoopbackHttp server = new LoopbackHttp((context, body) =>
            {
                bool refuse;
                lock (actions)
                {
                    actions.Add(LoopbackHttp.SoapAction(context));
                    refuse = actions.Count == 2;
                }
                LoopbackHttp.AnswerSoap(context, refuse ? "false" : "true");
            }))
            {
                Queue queue = new Queue(server.Url);
                queue.Add(new LoginEvent());
                queue.Add(new StartSessionEvent());
                queue.Add(new StartChannelEvent());
                queue.Add(new EndChannelEvent());
                queue.Add(new EndSessionEvent());
                queue.Add(new LogoutEvent());
                queue.SendAll();
                Assert.Equal(new[] { "SendLoginEvent", "SendStartSessionEvent", "SendStartSessionEvent", "SendStartChannelEvent",
                    "SendEndChannelEvent", "SendEndSessionEvent", "SendLogoutEvent" }, actions.ToArray());
            }
        }

        /// <summary>As Help > Send logs sends them: the result comes back as a balloon.</summary>
        [Fact]
        public void SendLogsPostsTheCommentAndTheBundleAndShowsTheResultInABalloon()
        {
            EntryAssembly.Ensure();
            string file = Path.GetTempFileName(), posted = null;
            File.WriteAllText(file, "bundle");
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            NotificationCentre centre = new NotificationCentre(dir);
            NotificationMessage shown = null;
            ManualResetEvent done = new ManualResetEvent(false);
            centre.TextMessageEvent += (s, e) => { shown = e.Message; done.Set(); };
            RunTests.Set("notificationCentre", centre);
            using (LoopbackHttp server = new LoopbackHttp((context, body) =>
            {
                posted = body;
                LoopbackHttp.AnswerSoap(context, "");
            }))
            {
                AppConfig.GetConfig.WriteValue(Application.Name + "/configuration/channel/soapservice", server.Url);
                SupportInfoSender sender = new SupportInfoSender();
                sender.Comment = "it stalls";
                sender.SendAsync(file);
                Assert.True(done.WaitOne(10000));
                RunTests.Set("notificationCentre", null);
                Assert.Equal(NotificationMessage.eDisplayMethod.BALLOON, shown.DisplayMethod);
                Assert.Equal("Support information was successfully sent.", shown.Body);
                Assert.Contains("<message>it stalls</message>", posted);
                Assert.Contains(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(File.ReadAllBytes(file)))), posted);
            }
            File.Delete(file);
            Assert.True(Wait.Until(() => Directory.GetFiles(dir).Length == 0));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SupportBundleHoldsTheLogsSettingsAndDatabase()
        {
            EntryAssembly.Ensure();
            string home = AppConfig.GetConfig.CurrentUserAppDataDir;
            Directory.CreateDirectory(Path.Combine(home, "Logs"));
            Directory.CreateDirectory(Path.Combine(home, "SettingsStore"));
            File.WriteAllText(Path.Combine(home, "Logs", "Bundle.log"), "a log line");
            File.WriteAllText(Path.Combine(home, "SettingsStore", "Bundle.settings"), "<settings/>");
            if (!File.Exists(Path.Combine(home, "programs.db")))
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(AppConfig).Assembly.Location), "programs.db"), Path.Combine(home, "programs.db"));
            using (ZipArchive archive = new ZipArchive(File.OpenRead(new SupportInfoSender().CollectInfo())))
            {
                Func<string, string> text = name => new StreamReader(archive.GetEntry(name).Open()).ReadToEnd();
                Assert.Equal("a log line", text("Logs/Bundle.log"));
                Assert.Equal("<settings/>", text("SettingsStore/Bundle.settings"));
                Assert.Equal(new FileInfo(Path.Combine(home, "programs.db")).Length, archive.GetEntry("programs.db").Length);
            }
        }
    }
}
