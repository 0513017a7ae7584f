using System;
using System.IO;
using System.Text;
using System.Threading;
using Pelbeza.Configuration;
using Pelbeza.Services.TwitterClient;
using Xunit;

namespace Cyvidex.Tests
{
    public class TweeterTests
    {
        [Fact]
        public void PostsTheStatusWithBasicCredentialsAfterTheChallenge()
        {
            string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("ann:secret"));
            int challenges = 0;
            string posted = null;
            using (LoopbackHttp server = new LoopbackHttp((context, body) =>
            {
                if (context.Request.Headers["Authorization"] != expected)
                {
                    challenges++;
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Twitter API\"");
                    return;
                }
                posted = context.Request.Url.AbsolutePath + "?" + body;
                LoopbackHttp.Answer(context, "text/xml", "<status/>");
            }))
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(AppConfig).Assembly.Location), "Twitter.xml"),
                    "<Twitter><updateUrl>" + server.Url + "statuses/update</updateUrl></Twitter>");
                bool success = false;
                ManualResetEvent done = new ManualResetEvent(false);
                Tweeter tweeter = new Tweeter();
                tweeter.Username = "ann";
                tweeter.Password = "secret";
                tweeter.Tweeted += (tweet, auto, ok, temporary, error) => { success = ok; done.Set(); };
                tweeter.Tweet("Watching news & more", false);

                Assert.True(done.WaitOne(10000));
                Assert.True(success);
                Assert.Equal(1, challenges);
                Assert.Equal("/statuses/update.xml?status=Watching+news+%26+more&source=Quasazo", posted);
            }
        }
    }
}
