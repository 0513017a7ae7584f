using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Pelbeza.Sys.Net;
using Pelbeza.Sys.Net.Resolver;
using Xunit;

namespace Cyvidex.Tests
{
    public class ResolverTests
    {
        private static readonly byte[] data = { 1, 2, 3, 250 };

        private static void AssertSameRequest(DNSMessage expected, DNSMessage actual)
        {
            Assert.Equal(expected.header.id, actual.header.id);
            Assert.Equal(1, actual.header.nAdditionals);
            DNSBodyMessage question = (DNSBodyMessage)actual.questions[0];
            Assert.Equal("beta.broadcast.example", question.name);
            Assert.Equal(Constants.RRType.hostAddress, question.type);
            Assert.Equal(data, ((DNSBodyMessage2)actual.additionals[0]).userData);
        }

        [Fact]
        public void RequestRoundTripsThroughTextAndBinaryForms()
        {
            DNSMessage request = DNSMessage.CreateSimpleRequest("beta.broadcast.example", data);

            AssertSameRequest(request, new TextParser().Parse(new TextFormatter().Format(request)));
            AssertSameRequest(request, new BinaryParser().Parse(new Pelbeza.Sys.Net.Resolver.BinaryFormatter().Format(request)));
            Assert.Null(new TextFormatter().Format(new DNSMessage()));
        }

        [Fact]
        public void ClientPostsTheQueryAndRaisesTheReply()
        {
            Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndPoint).Port + "/pool/";
            probe.Close();
            HttpListener pool = new HttpListener();
            pool.Prefixes.Add(url);
            pool.Start();
            try
            {
                DNSClient client = new DNSClient();
                client.Formatter = new TextFormatter();
                client.Parser = new TextParser();
                client.Transport = new HttpClientBase();
                DNSMessage reply = null;
                ManualResetEvent replied = new ManualResetEvent(false);
                client.onReplyEvent += delegate(string source, DNSMessage response) { reply = response; replied.Set(); };
                DNSMessage request = DNSMessage.CreateSimpleRequest("beta.broadcast.example", data);

                client.DNSQuery(url, request);

                HttpListenerContext context = pool.GetContext();
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                DNSMessage received = new TextParser().Parse(body.ToArray());
                AssertSameRequest(request, received);
                byte[] answer = (byte[])new TextFormatter().Format(DNSMessage.CreateSimpleResponse(received.header.id,
                    (DNSBodyMessage)received.questions[0], Constants.ErrorFlag.noError, new byte[] { 127, 0, 0, 1 }, data));
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();

                Assert.True(replied.WaitOne(5000));
                Assert.Equal(request.header.id, reply.header.id);
                Assert.Equal(data, ((DNSBodyMessage2)reply.additionals[0]).userData);
            }
            finally
            {
                pool.Close();
            }
        }

        [Fact]
        public void DnsCacheAnswersARegisteredHost()
        {
            DnsCache.Instance.RegisterHost("pool.cache-test.invalid", "127.0.0.1");
            string url;

            DnsCache.Instance.ModifyUrl("http://pool.cache-test.invalid:8080/x", out url);
            Assert.Equal("http://127.0.0.1:8080/x", url);
        }
    }
}
