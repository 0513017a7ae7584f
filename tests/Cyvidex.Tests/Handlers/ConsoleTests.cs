using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AnnealingStream;
using Pelbeza.Applications.PastryControl;
using Pelbeza.Handlers.Command;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Channels;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.Protocols;
using Pelbeza.SplitStream.StreamPipe;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The developer console as the program joins it: TelnetClient, SyncChannel and ChannelManager
    /// hand each line to CommandContentTypeHandler, whose node, PastryControl and stream pipe live
    /// in a TestNet.
    /// </summary>
    public class ConsoleTests : IDisposable
    {
        const string A = "50000000000000000000000000000001", B = "30000000000000000000000000000002";
        TestNet net = new TestNet();
        TcpClient tcp;
        StreamReader reader;
        StreamWriter writer;

        public ConsoleTests()
        {
            EntryAssembly.Ensure();
            Node a = net.AddNode(A), b = net.AddNode(B);
            PastryControl control = new PastryControl(a, net);
            a.RegisterApplication(control);
            b.RegisterApplication(new PastryControl(b, net));
            CommandContentTypeHandler command = new CommandContentTypeHandler();
            command.Node = a;
            command.PastryControl = control;
            command.SplitStreamPipe = new SplitStreamPipe(a);

            tcp = new TcpClient("127.0.0.1", Run("command", command));
            reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
            writer = new StreamWriter(tcp.GetStream(), Encoding.ASCII);
            writer.AutoFlush = true;
            Read(reader, "> ");
        }

        /// <summary>
        /// The console as Application.SetupChannelManager joins it, with one handler, on a free
        /// port, which it returns.
        /// </summary>
        internal static int Run(string type, IContentTypeHandler handler)
        {
            ChannelManager manager = new ChannelManager();
            manager.ContentTypeHandlers = new Hashtable { { type, new IContentTypeHandler[] { handler } } };
            return Run(manager);
        }

        /// <summary>The console as the manager's one sync channel, on a free port, which it returns.</summary>
        internal static int Run(ChannelManager manager)
        {
            TelnetClient telnet = new TelnetClient();
            telnet.URI = "telnet://127.0.0.1:" + LoopbackHttp.FreePort();
            SyncChannel channel = new SyncChannel();
            channel.Client = telnet;
            manager.SyncChannels = new ArrayList { channel };
            manager.Run();
            return new Uri(telnet.URI).Port;
        }

        public void Dispose()
        {
            tcp.Close();
            net.Dispose();
        }

        /// <summary>The console's output up to and with end.</summary>
        internal static string Read(StreamReader reader, string end)
        {
            StringBuilder text = new StringBuilder();
            while (!text.ToString().EndsWith(end))
                text.Append((char)reader.Read());
            return text.ToString();
        }

        private string Command(string line)
        {
            writer.Write(line + "\r\n");
            return Read(reader, "> ");
        }

        /// <summary>
        /// A command whose answer comes back over the TestNet: the net runs once the command's
        /// first line is back and its message is sent.
        /// </summary>
        private string AcrossTheNet(string line, string firstReply)
        {
            writer.Write(line + "\r\n");
            Read(reader, firstReply);
            Thread.Sleep(300);
            net.Run(0);
            return Read(reader, "> ");
        }

        [Fact]
        public void HelpListsTheCommandsAndABadCommandRepliesWithItsError()
        {
            string help = Command("help");
            Assert.StartsWith("HELP:", help);
            Assert.Contains("  ping: Pastry ping\r\n", help);
            Assert.StartsWith("Error: ", Command("ping " + B + " twice"));
        }

        [Fact]
        public void ShowStripesPrintsThePipesAverages()
        {
            Assert.Matches(@"^Average InterStripesDelay : \S+ ms\r\nAverage Stripes Received : \S+\r\n" +
                @"Average Stripes Recovered : \S+\r\nAverage Stripes Lost : \S+\r\nAverage Stripes Dropped : \S+\r\n> $",
                Command("show stripes"));
        }

        [Fact]
        public void PingSendsAPastryPingAndItsPongArrives()
        {
            string reply = AcrossTheNet("ping " + B + " 1", "Sending 1 pastry pings to " + B + ":\r\n");
            Assert.Matches(@"^\[[0-9.]+s\] pp reply \[0\] from .*\r\nEverything OK\.\r\n\r\n> $", reply);
        }

        [Fact]
        public void TraceReachesItsTargetAndReportsTheEnd()
        {
            Assert.StartsWith("Reached " + B, AcrossTheNet("trace " + B, "Traceroute to " + B + "\r\n"));
        }
    }
}
