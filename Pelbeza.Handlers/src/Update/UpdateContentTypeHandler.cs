using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Interfaces;

namespace Pelbeza.Handlers.Update
{
	/// <summary>
	/// Handles "update" messages. The "url" header names the update, Name.Major.Minor.Revision
	/// followed by .zip or an installer's extension, with its md5sum file Name.Major.Minor.Revision.md5
	/// beside it. A newer version than the program's is downloaded, checked against the md5sum
	/// file, then unzipped into the working directory or, for an installer, started.
	/// </summary>
	public class UpdateContentTypeHandler : IContentTypeHandler
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public void HandleContent(ControlMessage message, ISyncProtocolClient client)
		{
			string url = message.GetHeader("url");
			if (url == null)
			{
				log.Error("Update message without url.");
				return;
			}
			string folder = url.Substring(0, url.LastIndexOf('/') + 1);
			string fileName = url.Substring(folder.Length);
			string name = FileUtils.ParseFilenameForVersion(fileName);
			string version = name.Substring(name.IndexOf('.') + 1);
			if (FileUtils.CompareVersions(version, FileUtils.GetCyvidexVersion()) <= 0)
			{
				log.Info("Update " + version + " is not newer than this version.");
				return;
			}

			string localFile = Path.Combine(Path.GetTempPath(), fileName);
			string md5File = Path.Combine(Path.GetTempPath(), name + ".md5");
			FileDownloader downloader = new FileDownloader();
			downloader.Download(url, localFile);
			downloader.Download(folder + name + ".md5", md5File);
			if (!FileUtils.checkMD5(localFile, md5File))
			{
				log.Error("Update " + fileName + " does not match its md5sum.");
				File.Delete(localFile);
				File.Delete(md5File);
				return;
			}

			if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
			{
				log.Info("Unzipping update " + fileName);
				FileUtils.UnzipIntoCwd(localFile);
			}
			else
			{
				log.Info("Starting update installer " + fileName);
				Process.Start(localFile);
			}
		}
	}
}
