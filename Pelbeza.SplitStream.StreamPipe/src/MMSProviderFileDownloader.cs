/*
 * Downloads a URL asynchronously to a local file, at most once per destination. If the destination
 * file already exists, StartDownloading marks the download complete and starts nothing. Otherwise
 * it starts one WebClient transfer. The completion handler sets the completed flag only on
 * success; on cancellation or error it clears the WebClient, so a later StartDownloading call can
 * start a new attempt. StopDownloading cancels only a transfer that is still running. IsCompleted
 * reports the flag, which is never reset once set.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.IO;
using log4net;
using System.Reflection;



namespace Pelbeza.SplitStream.StreamPipe
{
    class MMSProviderFileDownloader
    {
        private WebClient webClient;
        private bool completed = false;
        private string url;
        private string filePathDestination;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);




        public MMSProviderFileDownloader(string url, string destination)
        {
            this.url = url;
            this.filePathDestination = destination;


        }

        /// <summary>
        /// An existing destination file counts as a finished download, whatever its contents.
        /// </summary>
        public void StartDownloading()
        {
            if (File.Exists(filePathDestination))
            {
                completed = true;
                return;
            }
            else if (webClient != null)
                return;

            // A second call while a download is running returns above, so only one WebClient
            // runs at a time per instance.
            webClient = new WebClient();
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadFileCompleted);
            webClient.DownloadFileAsync(new Uri(url), filePathDestination);       


        }

        public void StopDownloading()
        {
            // Once completed is true, nothing is left to cancel, so no cancel request is sent.
            if (webClient != null && !completed)
                webClient.CancelAsync();

        }

        /// <summary>
        /// Clearing webClient on cancel or error lets StartDownloading run again. On success
        /// webClient is kept, so StartDownloading does not start a second transfer.
        /// </summary>
        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs args)
        {
            if (args.Cancelled)
            {
                log.Debug("Downloading " + args.UserState + " has been cancelled");
                webClient = null;
            }
            else if (args.Error != null)
            {
                log.Error("Downloading " + url + " failed", args.Error);
                webClient = null;
            }
            else
            {
                //File has been downloaded completely
                this.completed = true;
                log.Debug("Downloading " + url + " completed for file",args.Error);
            }
        }

        public bool IsCompleted
        {
            get { return completed; }
        }

    }
}
