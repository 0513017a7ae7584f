using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Cyvidex.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 at a free port; the handler gets each request's body and
    /// writes the answer.
    /// </summary>
    internal sealed class LoopbackHttp : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

        public LoopbackHttp(Action<HttpListenerContext, string> handler)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    handler(context, body);
                    context.Response.Close();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Answer(HttpListenerContext context, string contentType, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>The operation named by a web service call's SOAPAction header.</summary>
        public static string SoapAction(HttpListenerContext context)
        {
            string action = context.Request.Headers["SOAPAction"].Trim('"');
            return action.Substring(action.LastIndexOf('/') + 1);
        }

        /// <summary>Answers a web service call with result as the content of its Result element.</summary>
        public static void AnswerSoap(HttpListenerContext context, string result)
        {
            string action = SoapAction(context);
            Answer(context, "text/xml; charset=utf-8",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                "<" + action + "Response xmlns=\"http://webservice.quasazo.example/\"><" + action + "Result>" + result + "</" + action + "Result></" + action + "Response>" +
                "</soap:Body></soap:Envelope>");
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
