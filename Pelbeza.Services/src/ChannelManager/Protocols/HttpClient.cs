/*
 * Fetches one control message from a URI over HTTP and tags the request with headers describing
 * the local node, the application and its tuning state. Receive builds a short-lived request. Only
 * once PastryNode has a node id does it call AddCustomRequestHeaders before sending. The tuning
 * header reads the process-wide StatisticsRecordManager, so values recorded there by other code
 * appear in each request. PastryNode must be set before Receive is called, because its NodeId is
 * read on every call.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using AnnealingStream;

using Pelbeza.Configuration;
using Pelbeza.Services.ChannelManager.Channels;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.Statistics;

namespace Pelbeza.Services.ChannelManager.Protocols
{
    public class HttpClient : IAsyncProtocolClient
    {
        private AsyncChannel parent = null;

        private static Pelbeza.Services.Statistics.StatisticsRecordManager sm =
            Statistics.StatisticsRecordManager.Instance; 

        private Node pastryNode;
        public Node PastryNode 
        {
            get 
            {
                return pastryNode;
            }
            set 
            {
                pastryNode = value;
            }
        }

        private string appVersion;
        public string AppVersion
        {
            get
            {
                return appVersion;
            }
            set
            {
                appVersion = value;
            }
        }

        public AsyncChannel Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        private string processID;
        public string ProcessID
        {
            get
            {
                return processID;
            }
            set
            {
                processID = value;
            }
        }

        public ControlMessage[] Receive(string uri)
        {
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
            request.KeepAlive = false;
            request.Pipelined = false;
            request.Proxy = HttpWebRequest.DefaultWebProxy;
            // Both timeouts are in milliseconds, so connecting and each read or write are limited
            // to 10 seconds. Failures surface as exceptions from GetResponse or the read, and
            // Receive does not catch them.
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;

            // A node without an id yet sends a bare request with none of the identifying headers.
            if (PastryNode.NodeId != null)
            {
                AddCustomRequestHeaders(request);
            }

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                // The body is decoded to text (UTF-8 unless a byte order mark says otherwise) and
                // then re-encoded as UTF-8 bytes for FromXmlByteArray.
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                byte[] byteArray = UTF8Encoding.UTF8.GetBytes(streamReader.ReadToEnd());
                // The whole body is parsed as one message, so the returned array always has
                // exactly one element.
                ControlMessage[] theArray = new ControlMessage[1];
                theArray[0] = ControlMessage.FromXmlByteArray(byteArray);
                return theArray;
            }
        }

        private void AddCustomRequestHeaders(HttpWebRequest request)
        {
            // The node name header carries the communications provider's local URI. AppVersion and
            // ProcessID are sent as the caller set them.
            request.Headers.Add("X-Pastry-Node-Id", PastryNode.NodeId.ToString());
            request.Headers.Add("X-Pastry-Node-Name", PastryNode.CommsProvider.LocalURI);
            request.Headers.Add("X-App-Version", appVersion);
            request.Headers.Add("X-App-PID", processID);
            // The OS header is the OS name with spaces turned into underscores, then a comma, then
            // one y/n flag for each of Net_10, Net_11, Net_20, Net_30 and Net_35 in that order.
            // For example, "Windows XP" with only Net_20 and Net_30 installed gives
            // "Windows_XP,nnyyn".
            request.Headers.Add("X-App-OS-Info", String.Format("{0},{1}{2}{3}{4}{5}", 
                Pelbeza.Sys.OS.OSInfo.GetOSName().Replace(" ", "_"),
                (Pelbeza.Sys.OS.DotNetInfo.IsInstalled(Pelbeza.Sys.OS.DotNetInfo.FrameworkVersion.Net_10)) ? "y":"n",
                (Pelbeza.Sys.OS.DotNetInfo.IsInstalled(Pelbeza.Sys.OS.DotNetInfo.FrameworkVersion.Net_11)) ? "y":"n",
                (Pelbeza.Sys.OS.DotNetInfo.IsInstalled(Pelbeza.Sys.OS.DotNetInfo.FrameworkVersion.Net_20)) ? "y":"n", 
                (Pelbeza.Sys.OS.DotNetInfo.IsInstalled(Pelbeza.Sys.OS.DotNetInfo.FrameworkVersion.Net_30)) ? "y":"n", 
                (Pelbeza.Sys.OS.DotNetInfo.IsInstalled(Pelbeza.Sys.OS.DotNetInfo.FrameworkVersion.Net_35)) ? "y":"n"));

            // Reading fetches, and on first use creates, the shared "cyvidex"/"main" record; each
            // missing value is sent as "-", and stripes must be an int.
            object channel = sm.GetStatisticsRecord("cyvidex", "main")["channel"];
            object stripes = sm.GetStatisticsRecord("cyvidex", "main")["stripes"];
            object subscribers = sm.GetStatisticsRecord("cyvidex", "main")["subscribers"];

            // The tuning header joins the three values with slashes. For example, channel 7, no
            // stripes value and 12 subscribers gives "7/-/12".
            request.Headers.Add("X-App-Tuning", 
                string.Format("{0}/{1}/{2}", 
                    (channel != null) ? channel.ToString() : "-", 
                    (stripes != null) ? ((int)stripes).ToString() : "-", 
                    (subscribers != null) ? subscribers.ToString() : "-"
                )
            );
        }
    }
}
