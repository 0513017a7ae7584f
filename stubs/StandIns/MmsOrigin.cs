// Stand-in for the MMS origin of the channels' serverUrl (mms://127.0.0.1:8091/<channel>), which
// the client streams from in StreamMode or when a channel has no tree builder nor CDN: MediaLib's
// MMSHServer serves the video's ASF header and then its packets as $D chunks, played in a loop by
// StreamPipe's FileProvider, paced to the file's bitrate; every path gets the same stream.
using System.IO;
using System.Reflection;
using log4net;
using MediaLib;
using Pelbeza.SplitStream.LayeredPacketizer.Client;
using Pelbeza.SplitStream.StreamPipe;

namespace StandIns
{
	public class MmsOrigin : ISplitStreamAssemblerSink
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private MMSHServer server = new MMSHServer();
		private FileProvider provider = new FileProvider();
		private uint sequence = 0;

		public MmsOrigin(string url, string video)
		{
			ASFHeader header = new ASFHeader();
			using (FileStream stream = File.OpenRead(video))
			{
				header.ParseHeader(stream);
			}
			server.SetMediaSource(header);
			server.Start(url);
			provider.AddObserver(this);
			provider.JoinChannel("origin", video, null);
			log.Info("MMS origin on port " + server.ListenPort + " plays " + video);
		}

		public void OnPacketReady(SplitStreamAssembler source, byte[] packetBuffer, bool checkStream)
		{
			server.ServeClients(ChunkInfo.CreateChunk((ushort)AsfChunkType.ChunkTypeData, ++sequence, packetBuffer));
		}

		public void OnPacketCompleted(SplitStreamAssembler source, Pelbeza.SplitStream.LayeredPacketizer.PacketBuffer packetBuffer, bool checkStream)
		{
		}

		public void OnChannelChanged(string newMediaProfile)
		{
		}

		public void OnError(object sender, string message)
		{
			log.Error("MMS origin: " + message);
		}
	}
}
