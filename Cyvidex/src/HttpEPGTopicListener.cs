/*
 * Downloads an OPML document over HTTP on each scheduler tick and hands its text to registered
 * observers. Start and GetLatestEPG first pass the channel URL through DnsCache.ModifyUrl into
 * epgURI. Start then registers with the scheduler, and GetLatestEPG runs one fetch at once on the
 * caller's thread. Every request carries the active email hash as a header. Any exception is
 * logged at debug level and not rethrown.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using Pelbeza.Sys;
using log4net;
using System.Reflection;
using Pelbeza.Sys.Net;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.Schedulers;
using Pelbeza.StatisticsInterfaces;


namespace Cyvidex
{
	public class HttpEPGTopicListener : IEPGTopicListener, ISchedulable
	{
		private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		public static bool isDnsOK = true;

		// Schedule for epg polls
		private IScheduler scheduler = new SimpleScheduler();

		/// <summary>
		/// Static, so the guard is shared by every instance. A notification that arrives while
		/// another is being delivered is dropped, not queued.
		/// </summary>
		private static bool IsRunning = false;

		private ArrayList observers = new ArrayList();

		private string epgURI;

		public void AddObserver(IEPGObserver observer)
		{
			// The same observer is kept once, however often it is added.
			if (!observers.Contains(observer))
				observers.Add(observer);
		}

		private void NotifyObservers(string message)
		{

			if (IsRunning)
				return;
			
			IsRunning = true;
			try
			{
				foreach (IEPGObserver observer in observers)
				{
					observer.ProcessOPML(message);
				}
			}
			finally
			{
				IsRunning = false;
			}
		}

		public void GetLatestEPG(string epgChannel)
		{
			// epgURI must be set before ISchedulerCallback runs. Otherwise Create gets a null URI,
			// throws, and the catch logs it.
			DnsCache.Instance.ModifyUrl(epgChannel, out epgURI);
			ISchedulerCallback(null);
		}

		public void Start(string epgChannel)
		{
            DnsCache.Instance.ModifyUrl(epgChannel, out epgURI);
			scheduler.Add(this, 0, 60);
		}

		public void Stop()
		{
			scheduler.Remove(this);
		}

		public void ISchedulerCallback(object stateInfo)
		{
			log.Debug("Start checking EPG");

			try
			{
				HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(epgURI);
				req.Timeout = 10000;
				req.UserAgent = "EPG Browser";
				req.Accept = "text/*";
				req.Headers.Add("user_email", Application.GetApplication().ActiveEmailHash);
				HttpWebResponse response = (HttpWebResponse)req.GetResponse();
				// An empty body is skipped. A response without a Content-Length header reports -1
				// and is read.
				if (response.StatusCode == HttpStatusCode.OK && response.ContentLength != 0)
				{
					string etag = response.Headers["ETag"];
					StreamReader reader = new StreamReader(response.GetResponseStream());
					string message = reader.ReadToEnd();
					Debug.WriteLine("updating the EPG");
					NotifyObservers(message);
					reader.Close();
				}
				response.Close();

				log.Debug("End checking EPG");
			}
			catch (Exception ex)
			{
				log.Debug("EPG Http request exception", ex);
			}
		}
	}
}
