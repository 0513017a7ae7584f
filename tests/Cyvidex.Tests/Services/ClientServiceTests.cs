using System;
using System.Collections.Generic;
using System.Threading;
using Pelbeza.Services.WebService;
using Xunit;

namespace Cyvidex.Tests
{
    public class ClientServiceTests
    {
        /// <summary>Answers each SOAP action with the result element given for it.</summary>
        private static LoopbackHttp SoapServer(Dictionary<string, string> results, List<string> requests)
        {
            return new LoopbackHttp((context, body) =>
            {
                lock (requests) requests.Add(body);
                LoopbackHttp.AnswerSoap(context, results[LoopbackHttp.SoapAction(context)]);
            });
        }

        [Fact]
        public void CallsTheServiceAndReadsItsAnswers()
        {
            List<string> requests = new List<string>();
            Dictionary<string, string> results = new Dictionary<string, string>
            {
                { "LoginWithErrorHandling", "<authenticated>true</authenticated><message>hi</message><response_code>4</response_code><update_url>http://u/x.zip</update_url><update_md5>abc</update_md5><update_version>2.0</update_version>" },
                { "AllowedChannels", "<channels>1,2</channels><user_streams><ClientUserStream><id>7</id><name>Mine</name><uri>mms://h/s</uri><logo_url>http://h/l.png</logo_url></ClientUserStream></user_streams>" },
                { "SendLoginEvent", "true" },
            };
            using (LoopbackHttp server = SoapServer(results, requests))
            using (ClientService service = new ClientService())
            {
                service.Url = server.Url;
                LoginWithErrorHandlingCompletedEventArgs login = null;
                ManualResetEvent done = new ManualResetEvent(false);
                service.LoginWithErrorHandlingCompleted += (sender, e) => { login = e; done.Set(); };
                service.LoginWithErrorHandlingAsync("bG9naW4=", new System.Text.StringBuilder("m"));
                Assert.True(done.WaitOne(10000));
                Assert.Null(login.Error);
                Assert.True(login.Result.authenticated);
                Assert.Equal(4, login.Result.response_code);
                Assert.Equal("http://u/x.zip", login.Result.update_url);
                Assert.Equal("2.0", login.Result.update_version);

                AllowedChannels allowed = service.AllowedChannels("node1");
                Assert.Equal("1,2", allowed.channels);
                Assert.Equal(7, allowed.user_streams[0].id);
                Assert.Equal("mms://h/s", allowed.user_streams[0].uri);

                LoginEvent evt = new LoginEvent();
                evt.node_identifier = "node1";
                Assert.True(service.SendLoginEvent(evt));
                Assert.Contains("bG9naW4=", requests[0]);
                Assert.Contains("node1", requests[2]);
            }
        }
    }
}
