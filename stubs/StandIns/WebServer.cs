// Stand-in for the product's web server (http://127.0.0.1:8090/ in the client's settings): one
// HttpListener on 127.0.0.1 that hands each request to the stand-in for its path: the web service
// (/ClientService.asmx), the CDN head-ends (/cdn/<channel>/), the statistics collector (/stats),
// Twitter (/statuses/update.xml); any other GET is a file of the data folder's www/ (channel
// catalogue, OPML, EPG, welcome page, radio background, update downloads), with ETag/304 and byte
// ranges. The pool server (/pool) shares the port (PoolServer).
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;

namespace StandIns
{
	public class WebServer : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private HttpListener listener = new HttpListener();
		private string www;

		public WebService Service;
		public Cdn Cdn;
		public PoolServer Pool;
		public Twitter Twitter;
		public StatsCollector Stats = new StatsCollector();

		/// <summary>
		/// Serves on 127.0.0.1:port from the data folder (accounts.xml, messages/, www/) and plays
		/// video for the CDN head-ends.
		/// </summary>
		public WebServer(int port, string data, string video)
		{
			www = Path.Combine(data, "www");
			Accounts accounts = new Accounts(Path.Combine(data, "accounts.xml"));
			Service = new WebService(accounts, Path.Combine(data, "messages"));
			Twitter = new Twitter(accounts);
			Cdn = new Cdn(video);
			string prefix = "http://127.0.0.1:" + port + "/";
			listener.Prefixes.Add(prefix);
			listener.Start();
			Pool = new PoolServer(prefix + "pool/");
			listener.BeginGetContext(new AsyncCallback(Accept), null);
			log.Info("Web stand-in on " + prefix);
		}

		private void Accept(IAsyncResult result)
		{
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(result);
				listener.BeginGetContext(new AsyncCallback(Accept), null);
			}
			catch (Exception)
			{
				return;
			}
			// CDN requests wait for the head-end, so each request has its own thread.
			Thread thread = new Thread(new ParameterizedThreadStart(Handle));
			thread.IsBackground = true;
			thread.Start(context);
		}

		private void Handle(object state)
		{
			HttpListenerContext context = (HttpListenerContext)state;
			string path = context.Request.Url.AbsolutePath;
			try
			{
				if (path == "/ClientService.asmx")
				{
					Service.Handle(context);
				}
				else if (path.StartsWith("/cdn/"))
				{
					Cdn.Handle(context, path.Substring(5));
				}
				else if (path == "/stats")
				{
					Stats.Handle(context);
				}
				else if (path == "/statuses/update.xml")
				{
					Twitter.Handle(context);
				}
				else
				{
					ServeFile(context, path);
				}
			}
			catch (Exception e)
			{
				log.Error(context.Request.HttpMethod + " " + path, e);
				try
				{
					context.Response.StatusCode = 500;
				}
				catch (Exception)
				{
				}
			}
			finally
			{
				try
				{
					context.Response.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// A file of www/ by its path; a path without the file but with a .htm one gets that.
		/// </summary>
		private void ServeFile(HttpListenerContext context, string path)
		{
			string file = Path.GetFullPath(Path.Combine(www, path.TrimStart('/')));
			if (!File.Exists(file) && File.Exists(file + ".htm"))
			{
				file += ".htm";
			}
			if (!file.StartsWith(Path.GetFullPath(www)) || !File.Exists(file))
			{
				log.Info("Not found: " + path);
				context.Response.StatusCode = 404;
				return;
			}
			FileInfo info = new FileInfo(file);
			string etag = "\"" + info.LastWriteTimeUtc.Ticks.ToString("x") + "-" + info.Length.ToString("x") + "\"";
			if (context.Request.Headers["If-None-Match"] == etag)
			{
				log.Info("Not modified: " + path);
				context.Response.StatusCode = 304;
				return;
			}
			log.Info("File: " + path);
			context.Response.AddHeader("ETag", etag);
			Send(context, ContentType(file), File.ReadAllBytes(file));
		}

		private static string ContentType(string file)
		{
			switch (Path.GetExtension(file).ToLower())
			{
				case ".xml":
				case ".opml":
					return "text/xml";
				case ".htm":
				case ".html":
					return "text/html";
				case ".xaml":
					return "application/xaml+xml";
				default:
					return "application/octet-stream";
			}
		}

		/// <summary>
		/// The first and last byte that the request's Range header ("bytes=from-" or
		/// "bytes=from-to") asks for out of length bytes, or null without one.
		/// </summary>
		public static int[] Range(HttpListenerContext context, int length)
		{
			string range = context.Request.Headers["Range"];
			if (range == null || !range.StartsWith("bytes="))
			{
				return null;
			}
			string[] ends = range.Substring(6).Split('-');
			return new int[] { int.Parse(ends[0]), ends[1] == String.Empty ? length - 1 : Math.Min(length - 1, int.Parse(ends[1])) };
		}

		/// <summary>
		/// Answers data, or with 206 the part of it that the Range header asks for.
		/// </summary>
		public static void Send(HttpListenerContext context, string contentType, byte[] data)
		{
			int[] range = Range(context, data.Length);
			int from = 0, to = data.Length - 1;
			if (range != null)
			{
				from = range[0];
				to = range[1];
				if (from > to)
				{
					context.Response.StatusCode = 416;
					return;
				}
				context.Response.StatusCode = 206;
				context.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
			}
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = to - from + 1;
			context.Response.OutputStream.Write(data, from, to - from + 1);
		}

		public static void SendText(HttpListenerContext context, string contentType, string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = data.Length;
			context.Response.OutputStream.Write(data, 0, data.Length);
		}

		public static string ReadBody(HttpListenerContext context)
		{
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}

		public void Dispose()
		{
			listener.Close();
			Pool.Dispose();
			Cdn.Dispose();
		}
	}
}
