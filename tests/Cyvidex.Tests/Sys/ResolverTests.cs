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
            Assert.Empty(new TextParser().Parse(new TextFormatter().Format(new DNSMessage())).additionals);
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
