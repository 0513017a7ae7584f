using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Channels;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.MessageFindingStrategies;
using Xunit;

namespace Cyvidex.Tests
{
    public class ChannelManagerTests
    {
        /// <summary>Shaped like CommandContentTypeHandler: answers each message on the client it is given.</summary>
        private class EchoHandler : IContentTypeHandler
        {
            public ArrayList Bodies = ArrayList.Synchronized(new ArrayList());

            public void HandleContent(ControlMessage message, ISyncProtocolClient client)
            {
                Bodies.Add(message.Body);
                client.ReplyString("got " + message.Body.Replace("\n", "|") + "\r\n");
            }
        }

        /// <summary>Runs each added item at once, on the caller's thread.</summary>
        private class AtOnceScheduler : IScheduler
        {
            public void Add(ISchedulable obj, int pollInterval) { obj.ISchedulerCallback(null); }
            public void Add(ISchedulable obj, int dueTime, int pollInterval) { }
            public void Add(ISchedulable obj, object stateInfo, int dueTime, int pollInterval) { }
            public void Remove(ISchedulable obj) { }
            public void ChangeScheduleTime(ISchedulable obj, int dueTime, int pollInterval) { }
        }

        private class ListClient : IAsyncProtocolClient
        {
            public ControlMessage[] Messages;
            public string PolledUri;
            public AsyncChannel Parent { get; set; }
            public ControlMessage[] Receive(string uri) { PolledUri = uri; return Messages; }
        }

        private static ChannelManager Manager(EchoHandler command, EchoHandler javascript)
        {
            ChannelManager manager = new ChannelManager();
            Hashtable handlers = new Hashtable();
            handlers.Add("command", new IContentTypeHandler[] { command });
            handlers.Add("javascript", new IContentTypeHandler[] { javascript });
            manager.ContentTypeHandlers = handlers;
            manager.PastryNodeId = "0123";
            return manager;
        }

        /// <summary>The console's script input; its command lines are ConsoleTests'.</summary>
        [Fact]
        public void ConsoleScriptReachesTheJavascriptHandlerAndItsReplyComesBack()
        {
            EchoHandler command = new EchoHandler(), javascript = new EchoHandler();
            using (TcpClient tcp = new TcpClient("127.0.0.1", ConsoleTests.Run(Manager(command, javascript))))
            {
                StreamReader reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
                StreamWriter writer = new StreamWriter(tcp.GetStream(), Encoding.ASCII);
                writer.AutoFlush = true;
                ConsoleTests.Read(reader, "> ");
                writer.Write("javascript\r\nplay();\r\nstop();\r\n.\r\n");
                Assert.Equal("got play();|stop();|\r\n> ", ConsoleTests.Read(reader, "> "));
                writer.Write("quit\r\n");
                Assert.Equal(-1, reader.Read());
            }
            Assert.Empty(command.Bodies);
        }

        [Fact]
        public void UnsignedMessagesFromTheServiceAreDropped()
        {
            ControlMessage unsigned = new ControlMessage();
            unsigned.AddHeader("type", "command");
            unsigned.Body = "restart";
            ControlMessage badSignature = new ControlMessage();
            badSignature.AddHeader("type", "command");
            badSignature.AddHeader("signature", "not base64!");
            badSignature.Body = "restart";
            ListClient client = new ListClient();
            client.Messages = new ControlMessage[] { badSignature, unsigned };
            AsyncChannel channel = new AsyncChannel();
            channel.Scheduler = new AtOnceScheduler();
            channel.ChannelUri = "soap";
            channel.Client = client;
            channel.MessageFindingStrategy = new NullMessageFindingStrategy();
            EchoHandler command = new EchoHandler();
            ChannelManager manager = Manager(command, command);
            manager.AsyncChannels = new ArrayList { channel };

            manager.Run();

            Assert.Equal("soap", client.PolledUri);
            Assert.Empty(command.Bodies);
        }
    }
}
