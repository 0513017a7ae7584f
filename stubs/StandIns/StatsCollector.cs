// Stand-in for the statistics collector (StatsConfig.xml's logger url, /stats): logs each
// statistics document that Pelbeza.Services' StatsHttpLogger posts, inflating a deflate or gzip body.
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using log4net;

namespace StandIns
{
	public class StatsCollector
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void Handle(HttpListenerContext context)
		{
			Stream body = context.Request.InputStream;
			string encoding = context.Request.Headers["Content-Encoding"];
			if (encoding == "deflate")
			{
				body = new DeflateStream(body, CompressionMode.Decompress);
			}
			else if (encoding == "gzip")
			{
				body = new GZipStream(body, CompressionMode.Decompress);
			}
			using (StreamReader reader = new StreamReader(body))
			{
				log.Info("Statistics from " + context.Request.RemoteEndPoint + ": " + reader.ReadToEnd());
			}
		}
	}
}
