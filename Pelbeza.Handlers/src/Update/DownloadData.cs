using System;
using System.IO;
using System.Net;
using log4net;

#pragma warning disable 1591

namespace Pelbeza.Handlers.Update
{
    /// <summary>
    /// Helps with the resumption of downloads via HTTP.
    /// </summary>
    public class DownloadData
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private HttpWebResponse response;
        private Stream stream;
        private long size;
        private long start;
        private bool progressKnown;

        private DownloadData(HttpWebResponse response, long size, long start, bool progressKnown)
        {
            this.response = response;
            this.size = size;
            this.start = start;
            this.stream = null;
            this.progressKnown = progressKnown;
        }

        /// <summary>
        /// Creates a new DownloadData instance that represents how to download
        /// from the specified URL to the specified file.
        /// </summary>
        /// <param name="httpUrl">The URL to download from.
        /// Only supports HTTP, not FTP.</param>
        /// <param name="file">The file to download to.</param>
        /// <returns>A DownloadData instance.</returns>
        public static DownloadData Create(String httpUrl, String file)
        {
            bool progressKnown;
            bool isResumeDownload = false;
            long offset = 0;
            long size = GetFileSize(httpUrl, out progressKnown);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(httpUrl);

            request.Proxy = GlobalProxySelection.Select;

            // Both of the following timeouts are default 100000 ms.
            // The read/write timeout is decremented by the time spent reading.
            request.Timeout = 10000; // 10 seconds
			request.ReadWriteTimeout = 10000; // 10 seconds
 
            if (progressKnown && File.Exists(file))
            {
                // Executes only if the file already exists and the file size is known
                // Thus, if this is a partial download
                log.Warn("File already exists: " + file);
                offset = new FileInfo(file).Length;

                if (offset > size)
                {
                    // The local file cannot be a part of the remote one, so start over
                    File.Delete(file);
                    offset = 0;
                }
                else if (offset != size) 
                {
                    log.Info("Restarting from " + offset);
                	isResumeDownload = true;
                	request.AddRange((int)offset);
               	}
            }
            else
            {
                // Executes when the file does not already exist or the file size is not known
                // Deletes the file whenever it already exists
                if (File.Exists(file))
                {
                 	File.Delete(file);
                }
            }

            HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
            
            if (isResumeDownload && webResponse.StatusCode != HttpStatusCode.PartialContent) 
            {
                // If it is not a partial download
            	File.Delete(file);
            	offset = 0;
        	}
            
            return new DownloadData(webResponse, 
                                    size,
                                    offset,
                                    progressKnown);
        }

        private static long GetFileSize(String url, out bool progressKnown)
        {
            HttpWebResponse webResponse = null;
            long size = -1;
            progressKnown = false;
            try
            {
                log.Debug("Sending GET request for " + url);
                webResponse = (HttpWebResponse)WebRequest.Create(url).GetResponse();
                size = webResponse.ContentLength;
                log.Debug("Remote size is " + size);
                if (size != -1)
                    progressKnown = true;
            }
            finally
            {
                if (webResponse != null)
                    webResponse.Close();
            }
            return size;
        }

        /// <summary>
        /// Get a stream from which the file can be downloaded.
        /// It is important that this is not called more than once.
        /// </summary>
        public Stream DownloadStream
        {
            get 
            {
                if (start == size) return Stream.Null;
                if (stream == null)
                    stream = response.GetResponseStream();
                return stream;
            }
        }

        /// <summary>
        /// The size of the file being downloaded.
        /// </summary>
        public long FileSize
        {
            get
            {
                return size;
            }
        }

        /// <summary>
        /// The point downloading starts at (bytes into the file)
        /// </summary>
        public long StartPoint
        {
            get
            {
                return start;
            }
        }

        /// <summary>
        /// A string describing the state of the download -
        /// OK/PartialContent/something else.
        /// </summary>
        public string DownloadState
        {
            get
            {
                return response.StatusCode.ToString();
            }
        }

        /// <summary>
        /// Determines whether we know the full size of the file.
        /// </summary>
        public bool IsProgressKnown
        {
            get
            {
                return progressKnown;
            }
        }

        /// <summary>
        /// Close any resources used by this DownloadData.
        /// </summary>
        public void Close()
        {
            response.Close();
        }
    }
}
