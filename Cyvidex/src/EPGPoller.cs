/*
 * Polls each channel's EPG over HTTP on a fixed tick of factorPollTime. Start registers with a
 * SimpleScheduler. On each tick, ISchedulerCallback walks the array from CopyChannels and queues
 * EPGPollerWorker on the thread pool for every channel with an EPG whose poll interval divides the
 * running timestamp. The worker sends a conditional GET carrying the channel's stored ETag and
 * retries transport failures. When a body with a new ETag arrives, it goes to ProcessEPG, which
 * reads the TTL, status and items and pushes the result to ProgramChannelManager. Only the
 * callback reads or changes timestamp.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using Pelbeza.Sys;
using System.Xml;
using log4net;
using System.Reflection;
using System.Collections.Generic;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.Schedulers;

namespace Cyvidex
{
	public class EPGPoller : IEPGTopicListener, ISchedulable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
 
		// Schedule for epg polls
		private IScheduler simpleScheduler = new SimpleScheduler();

		/// <summary>
		/// The step added to timestamp on each tick, and the unit that every accepted TTL must be a
		/// multiple of.
		/// </summary>
		private const int factorPollTime = 30;
		/// <summary>
		/// The highest connection limit allowed on the ServicePoint of an EPG host; a lower
		/// existing limit is left alone.
		/// </summary>
		private const int maxEPGConnections = 2;
		/// <summary>
		/// Grows by factorPollTime on every tick and is never reset.
		/// </summary>
		private long timestamp = 0;

		public EPGPoller()
		{
		}

		public void AddObserver(IEPGObserver observer)
		{
		}

		public void GetLatestEPG(string epgChannel)
		{
		}

		public void Start(string epgChannel)
		{
			simpleScheduler.Add(this, 0, factorPollTime);
		}

		public void Stop()
		{
			simpleScheduler.Remove(this);
		}

		
		/// <summary>
		/// Expects XML whose root is &lt;channel&gt;. Without one, xmlChannel is null and the next
		/// line throws; the worker's outer catch logs that.
		/// </summary>
		private void ProcessEPG(ProgramChannel channel, string epgXml, string newEtag)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(epgXml);
			XmlNode xmlChannel = doc.SelectSingleNode("/channel");

			// TTL
			XmlAttribute attglobal = xmlChannel.Attributes["ttl"];
			if (attglobal != null)
			{	// Check if TTL has changed from old state ->update that new state
				try
				{
					// A non-numeric or out-of-range value throws here, and the empty catch below
					// swallows it.
					int pollInterval = int.Parse(attglobal.Value);
					// A ttl is only accepted as a positive multiple of 30, so timestamp % interval in
					// the callback can ever be zero. For example, 120 is taken (polls every fourth
					// tick) and 0 or 100 is ignored; an unparsable value is also ignored.
					if (pollInterval > 0 && pollInterval % factorPollTime == 0)
					{
						channel.EPGPollInterval = pollInterval;
						Debug.WriteLine(channel.ChannelId+" Got new EPG TTL "+pollInterval);
					}
				}
				catch
				{
				}
			}

			// Status
			XmlAttribute attStatus = xmlChannel.Attributes["status"];
			if (attStatus != null)
				channel.Status = attStatus.Value;
			
			// Status Message
			XmlAttribute attStatusMsg = xmlChannel.Attributes["statusmsg"];
			if (attStatusMsg != null)
				channel.StatusMsg = attStatusMsg.Value;
			
			// Parse EPG (load item to currentshow list..)
			XmlNodeList itemList = doc.SelectNodes("/channel/items/item");
			// cursor++ runs before FromXml is called, so a failing item still uses up its
			// position. With three items where the second fails, newItems holds positions 1 and 3.
			int cursor = 1;
			IList<ProgramItem> newItems = new List<ProgramItem>();
			foreach (XmlNode item in itemList)
			{
				try
				{
					newItems.Add(ProgramItem.FromXml(channel.ChannelId, cursor++, item));
				}
				catch (Exception ex)
				{
					log.Error(ex);
				}
			}

			// Update new programs and it's ETag
			if (newEtag != null)
			{
				// A response without an ETag header leaves the channel's old ETag in place.
				channel.ETag = newEtag;
			}
			ProgramChannelManager.Instance.UpdateProgram(channel, newItems);
			
			// Force an update for new Etag 
			ProgramChannelManager.Instance.UpdateChannel(channel, channel);
		}
		
		/// <summary>
		/// Runs on a thread-pool thread; obj is the ProgramChannel queued by ISchedulerCallback.
		/// </summary>
		private void EPGPollerWorker(object obj)
		{
			ProgramChannel channel = (ProgramChannel) obj;
			// Only connect, receive, send and timeout failures use up a try. After three of them
			// the loop ends without logging an error. Success breaks out, a 304 or protocol error
			// returns, and other WebException statuses are rethrown to the outer catch.
			int tries = 3;
			try
			{
				while (tries > 0)
				{
					try
					{
						// Check for connection limitation
						ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(channel.EpgUrl));
						if (sp != null)
						{
							if (sp.ConnectionLimit > maxEPGConnections)
							{
								sp.ConnectionLimit = maxEPGConnections;
							}
						}

						HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(channel.EpgUrl);
						req.Timeout = 10000;
						req.UserAgent = "EPG Browser";
						req.Accept = "text/*";
						req.Headers.Add("If-None-Match: "+channel.ETag);
						HttpWebResponse response = (HttpWebResponse)req.GetResponse();
						// ContentLength is -1 when the header is missing, so such a response is
						// still read.
						if (response.StatusCode == HttpStatusCode.OK && response.ContentLength != 0)
						{
							string etag = response.Headers["ETag"];
							// The ETag is also compared here, so a server that ignores
							// If-None-Match but returns the same ETag does not trigger a reparse.
							if (channel.ETag != etag)	// update current programchannel's Epg
							{
								using (StreamReader reader = new StreamReader(response.GetResponseStream()))
								{
									ProcessEPG(channel, reader.ReadToEnd(), etag);
								}
							}
						}
						response.Close();
						break;
					}
					catch (WebException ex)
					{
						switch (ex.Status)
						{
							case WebExceptionStatus.ConnectFailure:
							case WebExceptionStatus.ReceiveFailure:
							case WebExceptionStatus.SendFailure:
							case WebExceptionStatus.Timeout:
								tries--;
								log.Debug(channel.ChannelId+" is retrying to get EPG update.");
								break;

							// HttpWebRequest reports a 304 as a WebException rather than a
							// response, so it is told apart by searching the message text for
							// "304".
							case WebExceptionStatus.Success: // Not modified
								if (ex.Message.IndexOf("304") >= 0) // NotModified
								{
									log.Debug(channel.EpgUrl+" was not modified.");
								}
								else
								{
									log.Debug("EPG Http request exception on channel "+channel.ChannelId, ex);
								}
								return;
							case WebExceptionStatus.ProtocolError: // Protocol error
								if (ex.Message.IndexOf("304") >= 0) // NotModified
								{
									log.Debug(channel.EpgUrl+" was not modified.");
								}
								else
								{
									log.Error(channel.EpgUrl, ex);
								}
								return;
							default:
								// Rethrown to the outer catch, which logs it and ends the worker.
								throw ex;
						}
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("EPG Http request exception on channel "+channel.ChannelId, ex);
			}
		}
		
		public void ISchedulerCallback(object stateInfo)
		{
			log.Debug("Start checking EPG");
			Debug.WriteLine("Start checking EPG");

			// A channel shows up here only if it is in the array returned at this tick.
			ProgramChannel[] chn = ProgramChannelManager.Instance.CopyChannels();			
			for (int i=0; i<chn.Length; i++)
			{
				// timestamp counts seconds in steps of 30. For example, with an interval of 90, a
				// channel polls at 0, 90 and 180.
				if ((timestamp % chn[i].EPGPollInterval == 0) && chn[i].HasEpg)
				{
					// Each fetch runs on its own pool thread, so a slow server does not delay the
					// tick or other channels.
					System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.EPGPollerWorker), chn[i]);
				}
			}

			// The advance happens after the loop, so the first pass sees 0.
			timestamp += factorPollTime;
			log.Debug("End checking EPG");
			Debug.WriteLine("End checking EPG");
		}
	}
}
