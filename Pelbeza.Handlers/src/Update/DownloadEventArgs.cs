/*
 * Carries a download event's data: a percent done, a state text or both, plus the FileDownloader
 * it concerns. Each value is set only by a constructor and read through read-only properties.
 */
using System;

namespace Pelbeza.Handlers.Update
{
	/// <summary>
	/// Represents an EventsArgs-object for download events.
	/// </summary>
	public class DownloadEventArgs : System.EventArgs
	{	
		/// <summary>
		/// Stays 0 when the state-only constructor is used.
		/// </summary>
		private int percentDone;
		/// <summary>
		/// Stays null when the percent-only constructor is used.
		/// </summary>
		private string state;
		
		private FileDownloader downloader;

		public DownloadEventArgs(FileDownloader downloader, int percentDone)
		{
			this.downloader = downloader;

			this.percentDone = percentDone;
		}

		public DownloadEventArgs(FileDownloader downloader, string state)
		{
			this.downloader = downloader;

			this.state = state;
		}

		public DownloadEventArgs(FileDownloader downloader, int percentDone, string state)
		{
			this.downloader = downloader;
			this.percentDone = percentDone;
			this.state = state;
		}

		public int PercentDone
		{
			get
			{
				return percentDone;
			}
		}

		public string DownloadState
		{
			get
			{
				return state;
			}
		}

		public FileDownloader Downloader
		{
			get
			{
				return downloader;
			}
		}
	}
}
