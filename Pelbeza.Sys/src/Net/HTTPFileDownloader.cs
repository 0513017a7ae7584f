using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using log4net;

namespace Pelbeza.Sys.Net
{
	/// <summary>
	/// Downloads one URL into a local file in the background. Its events come on the
	/// SynchronizationContext of the thread that starts it (the UI thread for a form).
	/// </summary>
	public class HTTPFileDownloader
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public event EventHandler DownloadProgressChanged;
		public event EventHandler DownloadFileComplete;

		private string url;
		private string localPath;
		private WebClient webClient = new WebClient();
		private long bytes;
		private long totalBytes;
		private int downloadPercent;
		private bool downloadSucceeded;
		private string downloadError;

		/// <param name="proxy">proxy URL, or null for the system's</param>
		public HTTPFileDownloader(string url, string proxy, string localPath, string userAgent)
		{
			this.url = url;
			this.localPath = localPath;
			if (proxy != null)
				webClient.Proxy = new WebProxy(proxy);
			if (userAgent != null)
				webClient.Headers.Add(HttpRequestHeader.UserAgent, userAgent);
			webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnProgressChanged);
			webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnFileCompleted);
		}

		public void StartDownload()
		{
			webClient.DownloadFileAsync(new Uri(url), localPath);
		}

		public void CancelDownload()
		{
			webClient.CancelAsync();
		}

		public long Bytes
		{
			get
			{
				return bytes;
			}
		}

		public long TotalBytes
		{
			get
			{
				return totalBytes;
			}
		}

		public int DownloadPercent
		{
			get
			{
				return downloadPercent;
			}
		}

		public bool DownloadSucceeded
		{
			get
			{
				return downloadSucceeded;
			}
		}

		public string DownloadError
		{
			get
			{
				return downloadError;
			}
		}

		private void OnProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			bytes = e.BytesReceived;
			totalBytes = e.TotalBytesToReceive;
			downloadPercent = e.ProgressPercentage;
			if (DownloadProgressChanged != null)
				DownloadProgressChanged(this, EventArgs.Empty);
		}

		private void OnFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			downloadSucceeded = !e.Cancelled && e.Error == null;
			if (e.Cancelled)
				downloadError = "The download was cancelled.";
			else if (e.Error != null)
				downloadError = e.Error.Message;
			log.Debug("Download of " + url + " ended: " + (downloadSucceeded ? "done" : downloadError));
			if (DownloadFileComplete != null)
				DownloadFileComplete(this, EventArgs.Empty);
		}
	}
}
