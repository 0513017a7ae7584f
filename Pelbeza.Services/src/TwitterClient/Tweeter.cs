/*
 * Posts status updates with the configured credentials and reports outcomes through the Tweeted
 * event. Tweet validates on the caller's thread and raises Tweeted straight away when a check
 * fails. Otherwise it starts a new thread running DoTweet, which posts the form and raises Tweeted
 * from that thread. The event reports success, whether a failure is temporary, and a description.
 * Username and Password must be set before Tweet; a null WebProxy sends the request without a
 * proxy.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Pelbeza.Configuration;

namespace Pelbeza.Services.TwitterClient
{
    /// <summary>
    /// Bundles DoTweet's arguments, because a ParameterizedThreadStart receives a single object.
    /// </summary>
    internal class RequestState
    {
        public string tweet;
        public bool autoTweet;

        public RequestState(string tweet, bool autoTweet)
        {
            this.tweet = tweet;
            this.autoTweet = autoTweet;
        }
    }

    public class Tweeter
    {
        public delegate void TweetedHandler(string tweet, bool autoTweet, bool success, bool temporaryError, string errorDescription);
        public event TweetedHandler Tweeted;

        private static string UpdateUrl = "https://twitter.com/statuses/update", Format = ".xml", ClientName = "Quasazo";
        private string _username, _password;
        private IWebProxy _webProxy;

        public string Username { get { return _username; } set { _username = value; } }

        public string Password { get { return _password; } set { _password = value; } }

        public IWebProxy WebProxy { get { return _webProxy; } set { _webProxy = value; } }

        public void Tweet(string tweet, bool autoTweet)
        {
            // The double negation reduces to this: fail when either the username or the password
            // is null or empty.
            if (!(!(string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))))
            {
                Tweeted(tweet, autoTweet, false, false, "Username/password not set.");
                return;
            }
            if (string.IsNullOrEmpty(tweet))
            {
                Tweeted(tweet, autoTweet, false, false, "Empty tweet not tweeted.");
                return;
            }
            // Texts over 160 characters are refused without contacting the server, reported as a
            // non-temporary failure.
            if (tweet.Length > 160)
            {
                Tweeted(tweet, autoTweet, false, false, "Tweet is too long!");
                return;
            }
            Console.WriteLine("Tweeting (" + _username + "): " + tweet);
            RequestState state = new RequestState(tweet, autoTweet);
            // When the post goes ahead, Tweeted is raised on this new thread rather than the
            // caller's, so handlers that touch a UI must marshal back themselves.
            Thread thread = new Thread(new ParameterizedThreadStart(DoTweet));
            thread.Start(state);
        }

        private void DoTweet(object obj)
        {
            RequestState state = obj as RequestState;
            string tweet = state.tweet;
            bool autoTweet = state.autoTweet;
            // UrlEncode turns spaces into "+" and non-ASCII characters into %-escaped UTF-8 bytes,
            // so "hi there" becomes "hi+there".
            string data = HttpUtility.UrlEncode(tweet);
            // Twitter.xml <Twitter><updateUrl> points the updates at another host.
            string url = AppConfig.GetConfig.ReadString("Twitter/updateUrl", UpdateUrl) + Format;
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Credentials = new NetworkCredential(_username, _password);
            request.Proxy = _webProxy;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            string status = "status=" + data;
            string source = "&source=" + ClientName;
            string dataString = status + source;
            // The body is "status=", the encoded text, "&source=" and ClientName. It is pure
            // ASCII, so its character count equals the bytes the ASCII writer sends.
            request.ContentLength = dataString.Length;
            try
            {
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), Encoding.ASCII);
                writer.Write(dataString);
                writer.Close();
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Tweeted(tweet, autoTweet, true, true, string.Empty);
                    }
                    else
                    {
                        // GetResponse throws for error statuses, so this branch only sees non-OK
                        // statuses that it returns normally; these are reported as temporary.
                        Tweeted(tweet, autoTweet, false, true, response.StatusDescription);
                    }
                }
            }
            catch (WebException wex)
            {
                string description = wex.Message;
                bool temporaryError = true;
                // Timeouts and other transport failures stay temporary. A protocol error uses the
                // server's status description, and only HTTP 401 is marked permanent, with a
                // credentials message.
                if (wex.Status == WebExceptionStatus.Timeout)
                {
                    description = "The connection timed out";
                }
                else if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = wex.Response as HttpWebResponse;
                    description = response.StatusDescription;
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        description = "Could not connect with the configured credentials";
                        temporaryError = false;
                    }
                }
                Tweeted(tweet, autoTweet, false, temporaryError, "Unable to connect to Twitter. " + description + ".");
            }
        }
    }
}
