/*
 * Takes an OPML channel list, trims ProgramChannelManager to the listed feeds, then downloads each
 * feed in turn. Outlines with an xmlUrl are gathered first and passed to RemoveOldChannel before
 * any download starts. Each feed URL is rewritten through DnsCache. The request sends the ETag
 * stored under the original URL, and the feed is stored only when the server's ETag differs from
 * it. A failing feed is logged and skipped, so the other feeds still load. ChannelCallback does
 * the same parsing for an asynchronous request, without the ETag comparison.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;
using log4net;
using System.Reflection;

namespace Cyvidex
{
	public class OPMLReader : IEPGObserver
	{		
		private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void ProcessOPML(string opml)
		{			
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			// Malformed OPML throws here, before any channel is removed. HttpEPGTopicListener's
			// callback catches that and logs it.
			doc.LoadXml(opml);
			XmlNodeList outline = doc.SelectNodes("/opml/body/outline");

			ArrayList epgUrls = new ArrayList();

			foreach (XmlNode epg in outline)
			{
				// Outlines without an xmlUrl attribute are dropped; a missing text attribute throws
				// and aborts the whole update.
				XmlAttribute xmlUrl = epg.Attributes["xmlUrl"];
				if (xmlUrl != null)
					epgUrls.Add(xmlUrl.Value);
			}

			ProgramChannelManager.Instance.RemoveOldChannel(epgUrls);

			foreach (XmlNode ulink in outline)
			{
				if (ulink.Attributes["xmlUrl"] == null)
					continue;
				ChannelRSSRequest state = new ChannelRSSRequest();

				state.channel = ulink.Attributes["text"].Value;
				state.channelUrl = ulink.Attributes["xmlUrl"].Value;

                String RealUrl;
                // The rewritten URL is used only for the request; the ETag lookup and the stored
                // EpgUrl use the original channelUrl.
                Pelbeza.Sys.Net.DnsCache.Instance.ModifyUrl(state.channelUrl, out RealUrl);

				string eTag = ProgramChannelManager.Instance.GetChannelETag(state.channelUrl);
                state.request = (HttpWebRequest)HttpWebRequest.Create(RealUrl);
				state.request.Timeout = 10000;
				state.request.UserAgent = "EPG Browser";
				state.request.Accept = "text/*";
				state.request.Headers.Add("If-None-Match: "+eTag);
				
				// Asynchronous requests are fast and provide ETag support but current .net implementation
				// does not provide the exception handling needed.
				try
				{
					HttpWebResponse response = (HttpWebResponse)state.request.GetResponse();
					// Unlike the HTTP listener, this also skips responses with no Content-Length,
					// which report -1.
					if (response.StatusCode == HttpStatusCode.OK && response.ContentLength > 0)
					{
						string etag = response.Headers["ETag"];
						if (eTag != etag)
						{
							Application.GetApplication().Log.Info("New EPG Downloaded from " + state.channelUrl);
							StreamReader reader = new StreamReader(response.GetResponseStream());
							string message = reader.ReadToEnd();
							doc.LoadXml(message);
							XmlNode xmlNode = doc.SelectSingleNode("/rss");
							// A feed without an /rss root falls back to the whole document, so its
							// full XML goes to FromXml.
							if (xmlNode == null)
								xmlNode = doc;
							ProgramChannel programChannel = ProgramChannel.FromXml(xmlNode.InnerXml);
							programChannel.ETag = etag;
							programChannel.EpgUrl= state.channelUrl;
							// Update cache and main
							ProgramChannelManager.Instance.UpdateChannel(programChannel);							
							reader.Close();
						}
					}
					response.Close();
				}
				catch (Exception)
				{
					Application.GetApplication().Log.Info("Polling EPG " + state.channelUrl + " failed");
				}
			}
		}
		/// <summary>
		/// Carries one feed's name, URL and request, and is boxed as the AsyncState of an
		/// asynchronous call.
		/// </summary>
		private struct ChannelRSSRequest
		{
			public string channel;
            public string channelUrl;
			public HttpWebRequest request;
		};


		/// <summary>
		/// Finishes an asynchronous request whose state is a ChannelRSSRequest. It stores every OK
		/// response with a body, whatever its ETag. A missing /rss root throws, and the catch logs
		/// that.
		/// </summary>
		private void ChannelCallback(IAsyncResult result)
		{
			ChannelRSSRequest state = (ChannelRSSRequest)result.AsyncState;

			try
			{
				HttpWebResponse response = (HttpWebResponse)state.request.EndGetResponse(result);
				if (response.StatusCode == HttpStatusCode.OK && response.ContentLength > 0)
				{
					string etag = response.Headers["ETag"];
					StreamReader reader = new StreamReader(response.GetResponseStream());
					
					string message = reader.ReadToEnd();
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.LoadXml(message);
					XmlNode xmlNode = doc.SelectSingleNode("/rss");
                    ProgramChannel programChannel = ProgramChannel.FromXml(xmlNode.InnerXml);
					programChannel.ETag = etag;
					programChannel.EpgUrl	= state.channelUrl;
					// Update cache and main
					ProgramChannelManager.Instance.UpdateChannel(programChannel);

					reader.Close();
				}
				response.Close();
			}
			catch (Exception ex)
			{
				log.Debug("Read EPG exception: ", ex);
			}
		}
	}
}
