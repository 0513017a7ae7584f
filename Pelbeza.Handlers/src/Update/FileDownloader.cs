using System;
using System.IO;
using System.Reflection;
using log4net;

namespace Pelbeza.Handlers.Update
{
	/// <summary>
	/// Downloads a file over HTTP with DownloadData, resuming a partial download, and reports
	/// the state of the response and the progress through ProgressChanged.
	/// </summary>
	public class FileDownloader
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public event DownloadProgressHandler ProgressChanged;

		/// <summary>
		/// Downloads url into file; returns when the file is complete.
		/// </summary>
		public void Download(string url, string file)
		{
			log.Debug("Downloading " + url + " to " + file);
			DownloadData data = DownloadData.Create(url, file);
			try
			{
				OnProgressChanged(new DownloadEventArgs(this, data.DownloadState));
				long done = data.StartPoint;
				byte[] buffer = new byte[4096];
				int count;
				FileStream fileStream = new FileStream(file, FileMode.Append, FileAccess.Write);
				try
				{
					while ((count = data.DownloadStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						fileStream.Write(buffer, 0, count);
						done += count;
						if (data.IsProgressKnown)
						{
							OnProgressChanged(new DownloadEventArgs(this, (int)(done * 100 / data.FileSize)));
						}
					}
				}
				finally
				{
					fileStream.Close();
				}
			}
			finally
			{
				data.Close();
			}
		}

		private void OnProgressChanged(DownloadEventArgs e)
		{
			if (ProgressChanged != null)
			{
				ProgressChanged(this, e);
			}
		}
	}
}
