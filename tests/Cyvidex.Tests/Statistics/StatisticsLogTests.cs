using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Pelbeza.Configuration;
using Pelbeza.Services.Statistics;
using Pelbeza.StatisticsInterfaces;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The modules under /test are set up by the StatsConfig.xml written here; its logger posts
    /// to a collector listening on loopback.
    /// </summary>
    public class StatisticsLogTests
    {
        private static readonly TcpListener collector = new TcpListener(System.Net.IPAddress.Loopback, 0);

        static StatisticsLogTests()
        {
            collector.Start();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(AppConfig).Assembly.Location), "StatsConfig.xml"),
                "<statsModule><version>1.0</version><test>" +
                "<counter><filter>StatsCounterFilter</filter><storage>StatsSqliteStorage</storage></counter>" +
                "<series><filter>StatsTimeseriesFilter</filter><capacity>2</capacity></series>" +
                "<average><filter>StatsAverageUpdater</filter><timeRange>0.3</timeRange></average>" +
                "<upload><filter>StatsSimpleInserter</filter><storage>StatsSqliteStorage</storage><logger name='test' status='on'/></upload>" +
                "</test><logger name='test'><type>StatsHttpLogger</type><url>http://127.0.0.1:" +
                ((System.Net.IPEndPoint)collector.LocalEndpoint).Port + "/</url><schedule>1000</schedule></logger></statsModule>");
            // The epochs are fixed when the types load: load them in a zone away from UTC.
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            RuntimeHelpers.RunClassConstructor(typeof(StatsUpdater).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(StatsUpdaterSink).TypeHandle);
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }

        private static DataRowCollection Rows(IStatisticsLog statsLog)
        {
            return ((StatisticsLog)statsLog).Filter.Storage.QueryModule().Tables[0].Rows;
        }

        [Fact]
        public void CounterSumsIntoSqliteAcrossFilters()
        {
            string name = "hits" + Guid.NewGuid().ToString("N");
            IStatisticsLog counter = StatisticsLog.Create("/test/counter", new StatsXmlConfig());
            counter.Publish(name, 2);
            counter.Publish(name, 3);
            StatisticsLog.Create("/test/counter", new StatsXmlConfig()).Publish(name, 4);

            DataRow[] rows = Array.FindAll(Rows(counter).Cast<DataRow>().ToArray(), r => ((string)r["valueName"]).StartsWith(name + "/"));
            Assert.Single(rows);
            Assert.Equal(9L, (long)rows[0]["intValue"]);
        }

        [Fact]
        public void MemoryFiltersEvictByCapacityAndTimeAndRateIsPositive()
        {
            IStatisticsLog series = StatisticsLog.Create("/test/series", new StatsXmlConfig());
            for (int i = 1; i <= 3; i++)
                series.Publish("v", i);
            Assert.Equal(new long[] { 2, 3 }, Rows(series).Cast<DataRow>().Select(r => (long)r["intValue"]).ToArray());

            series.Subscribe(delegate { return "polled"; }, "s", 0, 3600);
            Assert.True(SpinWait.SpinUntil(() => Rows(series).Count == 3, 5000));

            StatisticsLog average = (StatisticsLog)StatisticsLog.Create("/test/average", new StatsXmlConfig());
            average.Publish("rate", 10);
            Thread.Sleep(100);
            average.Publish("rate", 10);
            Thread.Sleep(400);
            average.Publish("rate", 10);
            Assert.Equal(1, Rows(average).Count);
            Hashtable rates = (Hashtable)typeof(StatsAverageUpdater).GetField("averageValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(average.Filter);
            Assert.InRange((int)rates["rate"], 1, 100);
        }

        [Fact]
        public void UpdaterAndStartedLoggerPostStatisticsWithEpochSeconds()
        {
            string a = "a" + Guid.NewGuid().ToString("N"), b = "b" + Guid.NewGuid().ToString("N");
            StatisticsLog.Create(StatisticsLog.MainNodeModule, new StatsXmlConfig()).Publish("NodeId", "node-7");
            StatisticsLog upload = (StatisticsLog)StatisticsLog.Create("/test/upload", new StatsXmlConfig());
            upload.Publish(a, 5);
            upload.Publish(b, 6);
            upload.Publish(a, 7);
            try
            {
                // One item per name: the rows come grouped by name.
                AssertNow(ReceivePost("^<statistics><nodeId>node-7</nodeId>.*<module name=\"/test/upload\">.*<item name=\"" + a +
                    "\"><value time=\"(\\d+)\" dataType=\"int\">5</value><value time=\"\\d+\" dataType=\"int\">7</value></item>"));
            }
            finally
            {
                StatsUpdater.Unsubscribe(upload.Updater);
            }

            StatisticsLog.StartLogger("/test/upload");
            upload.Publish(b, 8);
            StatisticsLog.StopLogger("/test/upload");
            AssertNow(ReceivePost("<item name=\"" + b + "\"><value time=\"(\\d+)\" dataType=\"int\">8</value></item>"));
        }

        /// <summary>GET /x/module/value on the statistics server that Application starts.</summary>
        [Fact]
        public void StatisticsServerAnswersARecordOrNotFound()
        {
            StatisticsRecordManager.Instance.GetStatisticsRecord("cyvidex", "test")["players"] = 3;
            int port = LoopbackHttp.FreePort();
            Thread server = new Thread(new HttpServer(port).listen);
            server.IsBackground = true;
            server.Start();
            using (WebClient client = new WebClient())
            {
                Assert.True(Wait.Until(() =>
                {
                    try { return client.DownloadString("http://127.0.0.1:" + port + "/x/cyvidex/test").Contains("players"); }
                    catch (WebException) { return false; }
                }));
                WebException missing = Assert.Throws<WebException>(() => client.DownloadString("http://127.0.0.1:" + port + "/x/cyvidex/none"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
            // A request line without a URL is not found either, and the server goes on.
            using (TcpClient bare = new TcpClient("127.0.0.1", port))
            {
                bare.ReceiveTimeout = 10000;
                byte[] request = Encoding.ASCII.GetBytes("GET\r\n\r\n");
                bare.GetStream().Write(request, 0, request.Length);
                Assert.StartsWith("HTTP/1.0 404", new StreamReader(bare.GetStream()).ReadLine());
            }
        }

        /// <summary>
        /// The first of the next few POSTs whose body matches the pattern.
        /// </summary>
        private static Match ReceivePost(string pattern)
        {
            string body = "";
            for (int i = 0; i < 5; i++)
            {
                Task<TcpClient> accept = collector.AcceptTcpClientAsync();
                Assert.True(accept.Wait(10000), "nothing was posted");
                using (TcpClient client = accept.Result)
                {
                    client.ReceiveTimeout = 5000;
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    int length = 0;
                    for (string line = reader.ReadLine(); line != ""; line = reader.ReadLine())
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(line.Substring(15).Trim());
                    }
                    char[] chars = new char[length];
                    for (int read = 0; read < length; )
                        read += reader.Read(chars, read, length - read);
                    byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n");
                    client.GetStream().Write(ok, 0, ok.Length);
                    body = new string(chars);
                }
                Match match = Regex.Match(body, pattern);
                if (match.Success)
                    return match;
            }
            throw new Xunit.Sdk.XunitException("No POST matched; the last was " + body);
        }

        private static void AssertNow(Match posted)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(long.Parse(posted.Groups[1].Value), now - 5, now + 1);
        }
    }
}
