/*
 * Subscribes to an EPG channel over a TCP transport and applies the events it receives to
 * ProgramChannelManager. Start registers this object as the transport's handler, then sends a
 * FastFormatter-serialized "SUBSCRIBE" EPGEvent to the channel. OnReceived turns each byte payload
 * back into an EPGEvent and branches on its Tag. REMOVE_CHANNEL passes the xmlUrl values of an
 * OPML outline list to RemoveOldChannel. ADD_CHANNEL and UPDATE_CHANNEL build a ProgramChannel
 * from an RSS body.
 */
using System.Xml;
using System.Collections;
using System.Diagnostics;
using System.IO;

using Pelbeza.Sys;
using Pelbeza.Sys.Net.Resolver;
using Pelbeza.Sys.FastSerializer;

namespace Cyvidex
{
	public class EPGListenerTest : IEPGTopicListener, IDNSTransportHandler
	{
        private IDNSTransport transport = new TcpTransport(0);


		public void AddObserver(IEPGObserver observer)
		{
		}
				
		public void Start(string epgChannel)
		{
			transport.AddHandler(this);
			EPGEvent epgEvent = new EPGEvent("SUBSCRIBE", "");
			FastFormatter formatter = new FastFormatter();
			MemoryStream ms = new MemoryStream();
			formatter.Serialize(ms, epgEvent);
			transport.SendMessage(epgChannel, ms.ToArray());
		}

		public void Stop()
		{
		}

		public void GetLatestEPG(string epgChannel)
		{
		}

		public void OnReceived(string source, object message)
		{
			FastFormatter formatter = new FastFormatter();
			// The message must be a byte array holding a serialized EPGEvent; any other object
			// type fails the cast and throws.
			EPGEvent epgEvent = (EPGEvent) formatter.Deserialize(new MemoryStream((byte[]) message));
			

			XmlDocument doc = new XmlDocument();
			// A null resolver stops XmlDocument from fetching external DTDs or entities named in
			// the received XML.
			doc.XmlResolver = null;
			
			// Tags other than the three handled cases fall through the switch and are ignored.
			switch	(epgEvent.Tag)
			{
				case "REMOVE_CHANNEL":

					doc.LoadXml(epgEvent.Data);
					XmlNodeList outline = doc.SelectNodes("/opml/body/outline");
					ArrayList epgUrls = new ArrayList();
					foreach (XmlNode epg in outline)
					{
						XmlAttribute xmlUrl = epg.Attributes["xmlUrl"];
						if (xmlUrl != null)
							epgUrls.Add(xmlUrl.Value);
					}
					ProgramChannelManager.Instance.RemoveOldChannel(epgUrls);
					break;

				case "ADD_CHANNEL":
				case "UPDATE_CHANNEL":
					doc.LoadXml(epgEvent.Data);
					XmlNode xmlNode = doc.SelectSingleNode("/rss");
					
                    // quick hack ->
					string etag = doc.GetHashCode().ToString();
					// A body with no /rss root leaves xmlNode null, and reading InnerXml then
					// throws.
					ProgramChannel newProgramChannel = ProgramChannel.FromXml(xmlNode.InnerXml);
					// The ETag comes from the hash code of this XmlDocument instance, not from its
					// content, so two identical updates get different ETags.
					newProgramChannel.ETag = etag;
					newProgramChannel.EpgUrl = epgEvent.GetHeaderValue("epgUrl");
					// Update cache and main
					ProgramChannelManager.Instance.UpdateChannel(newProgramChannel);
					break;
			}
		}
	
		public void OnError(string errorMessage)
		{
			Debug.WriteLine("Error : " + errorMessage);
		}
		
		public void OnRemoteDisconnected(string remote)
		{

		}
	}
}
