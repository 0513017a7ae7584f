using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Pelbeza.Handlers.Notification;
using Pelbeza.Handlers.Statistics;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.Notification;
using Pelbeza.Services.Statistics;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The notification and statistics handlers, each given a control message as ChannelManager
    /// hands it on.
    /// </summary>
    public class ContentHandlerTests
    {
        [Fact]
        public void NotificationMessageReachesTheCentreAndIsRaised()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            NotificationContentTypeHandler handler = new NotificationContentTypeHandler();
            handler.NotificationCentre = new NotificationCentre(dir);
            string shown = null;
            handler.NotificationCentre.TextMessageEvent += delegate(object sender, NotificationMessageEventArgs e) { shown = e.Message.Body; };
            ControlMessage message = new ControlMessage();
            message.AddHeader("type", "notification");
            message.AddHeader("notification_type", "text");
            message.Body = "hello";

            handler.HandleContent(message, null);

            Assert.Equal("hello", shown);
            Directory.Delete(dir, true);
        }
    
        private static void Stats(string header, string statsMessage)
        {
            ControlMessage message = new ControlMessage();
            message.AddHeader("type", "statistics");
            message.AddHeader(header, "");
            message.Body = "<data><![CDATA[<statsMessage>" + statsMessage + "</statsMessage>]]></data>";
            new StatsContentTypeHandler().HandleContent(message, null);
        }

        [Fact]
        public void StatisticsMessagesChangeTheSettingsAndStartAndStopTheLogger()
        {
            // The StatsConfig.xml with its /test modules that StatisticsLogTests writes.
            RuntimeHelpers.RunClassConstructor(typeof(StatisticsLogTests).TypeHandle);
            StatsXmlConfig config = new StatsXmlConfig();
            Stats("add", "<item path='test'><handler><filter>StatsCounterFilter</filter></handler></item>");
            Assert.Equal("StatsCounterFilter", config.ReadModuleValue("/test/handler", "filter", null));
            Stats("update", "<item path='test/handler/filter'>StatsSimpleInserter</item>");
            Assert.Equal("StatsSimpleInserter", config.ReadModuleValue("/test/handler", "filter", null));
            Stats("remove", "<item path='test/handler'/>");
            Assert.Null(config.ReadModuleValue("/test/handler", "filter", null));

            StatisticsLog.Create(StatisticsLog.MainNodeModule, config);
            object statsLog = StatisticsLog.Create("/test/handler", config);
            ArrayList sinks = (ArrayList)typeof(StatisticsLog).GetField("sinks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(statsLog);
            Stats("start", "<item>/test/handler</item>");
            Assert.Single(sinks);
            Stats("stop", "<item>/test/handler</item>");
            Assert.Empty(sinks);
        }
    }
}
