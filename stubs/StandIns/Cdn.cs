// Stand-in for a channel's CDN (cdnUrl, /cdn/<channel>/ on the web stand-in), which is also the
// channel's head-end; the exchange is the one written at the top of AnnealingStream's CDNController and read
// by its HttpCDNClient. The head-end (HeadEnd) plays the video in a loop with StreamPipe's FileProvider,
// paced to the file's bitrate; ChannelCodec's SplitStreamPacketizer turns each block of its ASF packets into
// 16 stripes, and each stripe becomes a SplitEvent (Pelbeza.SplitStream.Provider) serialized with FastFormatter: a record of
// HttpCDNClient.defaultMessageSize bytes for 1300-byte packets. Each stripe's records are cut into
// files of EventsPerFile records, <stripe>/<seq>.bin, and b/<stripe>/<seq>.bin is the file that
// starts half a file earlier: HttpCDNClient moves to the next seq after each <seq> request and
// reads the same half-file byte range from b/<seq> and then <seq>, so it gets the records one
// after another. GET now answers "<seq> <length> 0": the
// file being written, the length of one file, and its start. A range not written yet waits
// RangeWait for the head-end and is then answered with a short text/plain body, which
// HttpCDNClient takes as "ask again": its requests share two connections, which long waits would
// hold. A file no longer kept (FilesKept per stripe) is 404.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using log4net;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.SplitStream.Provider;
using Pelbeza.SplitStream.StreamPipe;
using Pelbeza.Sys.FastSerializer;

namespace StandIns
{
	public class Cdn : IDisposable
	{
		public int EventsPerFile = 8;
		public int FilesKept = 32;

		private string video;

		/// <summary>
		/// Channel name -> HeadEnd, started at the channel's first request.
		/// </summary>
		private Hashtable heads = new Hashtable();

		public Cdn(string video)
		{
			this.video = video;
		}

		/// <summary>
		/// path: "&lt;channel&gt;/now", "&lt;channel&gt;/&lt;stripe&gt;/&lt;seq&gt;.bin" or
		/// "&lt;channel&gt;/b/&lt;stripe&gt;/&lt;seq&gt;.bin".
		/// </summary>
		public void Handle(HttpListenerContext context, string path)
		{
			string[] parts = path.Split('/');
			HeadEnd head;
			lock (heads)
			{
				head = (HeadEnd)heads[parts[0]];
				if (head == null)
				{
					head = new HeadEnd(parts[0], video, EventsPerFile, FilesKept);
					heads[parts[0]] = head;
				}
			}
			if (parts[1] == "now")
			{
				head.Now(context);
				return;
			}
			bool half = parts[1] == "b";
			int n = half ? 2 : 1;
			head.Serve(context, int.Parse(parts[n]), int.Parse(Path.GetFileNameWithoutExtension(parts[n + 1])), half);
		}

		public void Dispose()
		{
			lock (heads)
			{
				foreach (HeadEnd head in heads.Values)
				{
					head.Dispose();
				}
			}
		}
	}

	/// <summary>
	/// One channel's head-end: the video packetized into stripe records, kept as they are made.
	/// </summary>
	public class HeadEnd : Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamAssemblerSink, ISplitStreamPacketizerSink, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Milliseconds that "now" waits for the first record (HttpCDNClient and CDNController give
		/// up after 10 s and 5 s), and that a range waits for its records.
		/// </summary>
		public const int NowWait = 4000, RangeWait = 50;

		private string channel;
		private int eventsPerFile;
		private int filesKept;
		private FileProvider provider = new FileProvider();
		private SplitStreamPacketizer packetizer;

		/// <summary>
		/// Per stripe, the records kept; dropped records were made before them.
		/// </summary>
		private ArrayList[] records;
		private long dropped = 0;
		private long made = 0;
		private int recordLength = 0;

		public HeadEnd(string channel, string video, int eventsPerFile, int filesKept)
		{
			this.channel = channel;
			this.eventsPerFile = eventsPerFile;
			this.filesKept = filesKept;
			int stripes = Pelbeza.SplitStream.Provider.Parameters.defaultNumberOfStripes;
			records = new ArrayList[stripes];
			for (int i = 0; i < stripes; i++)
			{
				records[i] = new ArrayList();
			}
			packetizer = new SplitStreamPacketizer(stripes, Pelbeza.SplitStream.ChannelCodec.Parameters.packetSize);
			packetizer.AddObserver(this);
			provider.AddObserver(this);
			provider.JoinChannel(channel, video, null);
			log.Info("Head-end " + channel + " plays " + video);
		}

		public void Now(HttpListenerContext context)
		{
			string now = null;
			lock (this)
			{
				if (Wait(null, 0, NowWait))
				{
					now = made / eventsPerFile + " " + eventsPerFile * recordLength + " 0";
				}
			}
			log.Info("CDN " + channel + " now: " + now);
			if (now == null)
			{
				context.Response.StatusCode = 503;
				return;
			}
			WebServer.SendText(context, "text/plain", now);
		}

		/// <summary>
		/// A file of a stripe's records, from record seq * EventsPerFile, or for a b/ file half a
		/// file earlier (none before the first record: "ask again").
		/// </summary>
		public void Serve(HttpListenerContext context, int stripe, int seq, bool half)
		{
			long first = (long)seq * eventsPerFile - (half ? eventsPerFile / 2 : 0);
			byte[] file = null;
			bool gone;
			lock (this)
			{
				gone = first >= 0 && first < dropped;
				if (first >= 0 && !gone && Wait(context, first, RangeWait))
				{
					file = new byte[eventsPerFile * recordLength];
					for (int i = 0; i < eventsPerFile && first + i < made; i++)
					{
						Array.Copy((byte[])records[stripe][(int)(first + i - dropped)], 0, file, i * recordLength, recordLength);
					}
				}
			}
			if (gone)
			{
				context.Response.StatusCode = 404;
			}
			else if (file == null)
			{
				WebServer.SendText(context, "text/plain", "Not written yet.");
			}
			else
			{
				WebServer.Send(context, "application/octet-stream", file);
			}
		}

		/// <summary>
		/// Waits, holding the lock, for at most wait milliseconds until the records a request
		/// needs are made: the first one for none (Now), else those of the file from record first
		/// up to the end of the request's range.
		/// </summary>
		private bool Wait(HttpListenerContext context, long first, int wait)
		{
			DateTime end = DateTime.Now.AddMilliseconds(wait);
			while (true)
			{
				if (recordLength > 0)
				{
					int[] range = context == null ? null : WebServer.Range(context, eventsPerFile * recordLength);
					long last = first + (range == null ? eventsPerFile - 1 : range[1] / recordLength);
					if (context == null || made > last)
					{
						return true;
					}
				}
				TimeSpan left = end - DateTime.Now;
				if (left <= TimeSpan.Zero)
				{
					return false;
				}
				System.Threading.Monitor.Wait(this, left);
			}
		}

		public void OnStripesAvailable(object[] stripes, int priority)
		{
			lock (this)
			{
				made++;
				for (int i = 0; i < stripes.Length; i++)
				{
					SplitEvent e = new SplitEvent(made, (byte)i);
					e.priority = (byte)priority;
					e.payload = (byte[])((byte[])stripes[i]).Clone();
					MemoryStream ms = new MemoryStream();
					new FastFormatter().Serialize(ms, e);
					records[i].Add(ms.ToArray());
					recordLength = (int)ms.Length;
					if (records[i].Count > filesKept * eventsPerFile)
					{
						records[i].RemoveRange(0, eventsPerFile);
					}
				}
				dropped = made - records[0].Count;
				System.Threading.Monitor.PulseAll(this);
			}
		}

		public void OnPacketReady(Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler source, byte[] packetBuffer, bool checkStream)
		{
			packetizer.Write(packetBuffer, packetBuffer.Length);
		}

		public void OnPacketCompleted(Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler source, Pelbeza.SplitStream.LayeredPacketizer.PacketBuffer packetBuffer, bool checkStream)
		{
		}

		public void OnChannelChanged(string newMediaProfile)
		{
			log.Debug("Head-end " + channel + " profile: " + newMediaProfile);
		}

		public void OnError(object sender, string message)
		{
			log.Error("Head-end " + channel + ": " + message);
		}

		public void Dispose()
		{
			provider.LeaveChannel();
			provider.Dispose();
		}
	}
}
