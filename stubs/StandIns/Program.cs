// The stand-in servers of the hosts the client talks to and that can't be had here, in one console
// program: the web stand-in (WebServer: web service, catalogue, EPG, pool server, CDN head-ends,
// statistics collector, Twitter, files) and the MMS origin (MmsOrigin), on 127.0.0.1 at the ports
// of StandIns.xml, answering from the data folder. It runs until the process is stopped.
using System;
using System.IO;
using System.Threading;
using log4net.Config;
using AnnealingStream;
using Pelbeza.Configuration;
using Pelbeza.Sys.FastSerializer;

namespace StandIns
{
	public class Program
	{
		private const string Settings = "StandIns/configuration/";

		public static void Main(string[] args)
		{
			BasicConfigurator.Configure();
			// Node addresses in the pool's records are prironix URIAddresses, as prironix's
			// CommsManager reads them in the client.
			FastFormatter.typeFilterHelperCallback += delegate(Type type)
			{
				return type == typeof(NodePhysicalAddress) ? typeof(prironix.URIAddress) : type;
			};
			string data = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location),
				AppConfig.GetConfig.ReadString(Settings + "data", "data"));
			string video = Path.Combine(data, AppConfig.GetConfig.ReadString(Settings + "video", "channel.wmv"));

			WebServer web = new WebServer(AppConfig.GetConfig.ReadInt32(Settings + "webPort", 8090), data, video);
			web.Service.MessagesTtl = AppConfig.GetConfig.ReadInt32(Settings + "messagesTtl", web.Service.MessagesTtl);
			web.Cdn.EventsPerFile = AppConfig.GetConfig.ReadInt32(Settings + "eventsPerFile", web.Cdn.EventsPerFile);
			web.Cdn.FilesKept = AppConfig.GetConfig.ReadInt32(Settings + "filesKept", web.Cdn.FilesKept);
			new MmsOrigin("mms://127.0.0.1:" + AppConfig.GetConfig.ReadInt32(Settings + "mmsPort", 8091) + "/", video);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
