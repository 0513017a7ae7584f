using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pelbeza.Sys.Net;
using Xunit;

namespace Cyvidex.Tests
{
    /// <summary>
    /// The HttpServer on an ephemeral loopback port, answering through onRequest; it also serves
    /// the files that HTTPFileDownloader fetches.
    /// </summary>
    public class HttpServerTests : IDisposable
    {
        private readonly HttpServer server = new HttpServer();
        private readonly CountdownEvent disconnects = new CountdownEvent(3);

        public HttpServerTests()
        {
            server.onRequest += OnRequest;
            server.onDisconnect += delegate { disconnects.Signal(); };
            server.Start(0);
        }

        public void Dispose()
        {
            server.Stop();
        }

        private string Url(string path)
        {
            return "http://127.0.0.1:" + server.ListenPort + path;
        }

        private void OnRequest(object sender, HttpHeader headers)
        {
            Socket socket = (Socket)sender;
            if (headers.UrlRequest == "/missing")
            {
                socket.Send(Encoding.ASCII.GetBytes("HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n\r\n"));
                server.RemoveClient(sender);
                return;
            }
            byte[] body = new byte[65536];
            body[0] = 42;
            bool stall = headers.UrlRequest == "/stall";
            socket.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n"));
            socket.Send(body, stall ? 10 : body.Length, SocketFlags.None);
            if (!stall)
                server.RemoveClient(sender);
        }

        [Fact]
        public void AnswersEachConnectionAndReportsTheClientsThatClose()
        {
            using (WebClient web = new WebClient())
            {
                Assert.Equal(65536, web.DownloadData(Url("/first")).Length);
                Assert.Equal(65536, web.DownloadData(Url("/second")).Length);
            }
            new TcpClient("127.0.0.1", server.ListenPort).Close();

            Assert.True(disconnects.Wait(5000));
        }

        private HTTPFileDownloader Download(string path, bool cancel)
        {
            string file = Path.Combine(Path.GetTempPath(), "download-test.bin");
            HTTPFileDownloader client = new HTTPFileDownloader(Url(path), null, file, "test");
            ManualResetEvent progress = new ManualResetEvent(false), done = new ManualResetEvent(false);
            client.DownloadProgressChanged += delegate { progress.Set(); };
            client.DownloadFileComplete += delegate { done.Set(); };
            client.StartDownload();
            if (cancel)
            {
                Assert.True(progress.WaitOne(5000));
                client.CancelDownload();
            }
            Assert.True(done.WaitOne(5000));
            return client;
        }

        [Fact]
        public void DownloaderFetchesAFileWithProgress()
        {
            HTTPFileDownloader client = Download("/file", false);

            Assert.True(client.DownloadSucceeded);
            Assert.Equal(65536, client.TotalBytes);
            Assert.Equal(65536, client.Bytes);
            Assert.Equal(100, client.DownloadPercent);
            Assert.Equal(42, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "download-test.bin"))[0]);
        }

        [Fact]
        public void DownloaderReportsA404AndACancel()
        {
            HTTPFileDownloader missing = Download("/missing", false);
            Assert.False(missing.DownloadSucceeded);
            Assert.Contains("404", missing.DownloadError);

            HTTPFileDownloader cancelled = Download("/stall", true);
            Assert.False(cancelled.DownloadSucceeded);
            Assert.Contains("cancel", cancelled.DownloadError);
        }
    }
}
