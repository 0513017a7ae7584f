using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using log4net;
using Pelbeza.Configuration;

namespace Cyvidex.Support
{
    /// <summary>
    /// Checks that the machine has a working network connection and measures the download rate
    /// from the test URL in the settings (channel/connectionTest). The events of TestHTTP are
    /// raised on the thread that started it (the UI thread when called from a form).
    /// </summary>
    public class ConnectionTester
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler TestHTTPCompleted;
        public event EventHandler TestHTTPProgressChanged;

        private long bytes = 0;
        private long totalBytes = 0;
        private int downloadPercent = 0;
        private bool downloadSucceeded = false;
        private string downloadError = string.Empty;
        private DateTime startTime;

        public long Bytes
        {
            get { return bytes; }
        }

        public long TotalBytes
        {
            get { return totalBytes; }
        }

        /// <summary>
        /// Bytes per second since the test started.
        /// </summary>
        public double DownloadRate
        {
            get
            {
                double seconds = (DateTime.Now - startTime).TotalSeconds;
                return seconds > 0 ? bytes / seconds : 0;
            }
        }

        public int DownloadPercent
        {
            get { return downloadPercent; }
        }

        public bool DownloadSucceeded
        {
            get { return downloadSucceeded; }
        }

        public string DownloadError
        {
            get { return downloadError; }
        }

        /// <summary>
        /// True when a network interface other than loopback is up; its hardware address is copied
        /// into the start of mac.
        /// </summary>
        public bool NetworkConnectionPresent(ref byte[] mac)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                byte[] address = adapter.GetPhysicalAddress().GetAddressBytes();
                Array.Clear(mac, 0, mac.Length);
                Array.Copy(address, mac, Math.Min(address.Length, mac.Length));
                return true;
            }
            return false;
        }

        public void TestHTTP()
        {
            string url = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/connectionTest");
            bytes = 0;
            totalBytes = 0;
            downloadPercent = 0;
            downloadSucceeded = false;
            downloadError = string.Empty;
            startTime = DateTime.Now;

            WebClient client = new WebClient();
            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
            client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(client_DownloadDataCompleted);
            log.Debug("Connection test from " + url);
            client.DownloadDataAsync(new Uri(url));
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            bytes = e.BytesReceived;
            totalBytes = e.TotalBytesToReceive;
            downloadPercent = e.ProgressPercentage;
            if (TestHTTPProgressChanged != null)
            {
                TestHTTPProgressChanged(this, EventArgs.Empty);
            }
        }

        private void client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                bytes = e.Result.Length;
                downloadPercent = 100;
                downloadSucceeded = true;
            }
            else
            {
                downloadError = e.Error.Message;
                log.Debug("Connection test failed", e.Error);
            }
            ((WebClient)sender).Dispose();
            if (TestHTTPCompleted != null)
            {
                TestHTTPCompleted(this, EventArgs.Empty);
            }
        }
    }
}
