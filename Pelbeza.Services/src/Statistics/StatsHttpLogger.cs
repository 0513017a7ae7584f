/*
 * Posts a statistics string to a URL as an HTTP/1.0 POST, either as plain text/xml or compressed
 * with Deflate or GZip. Log retries only connect, send and timeout failures. Any other failure is
 * logged and ends the attempt.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Text;
using System.Net;
using System.Web;
using log4net;

using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.Services.Statistics
{
	public class StatsHttpLogger : IStatsLogger
	{

                private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
               
                public const string defaultUrlDestination =
                    "http://updates.statscollector.example/cgi-bin/post_saver.rb";
                /// <summary>
                /// Counts total attempts, not extra ones: 2 means at most two POSTs.
                /// </summary>
                public const int numberOfRetries = 2;
                public enum CompressionType
                {
                    GZip,
                    Deflate
                };
                public const CompressionType defaultCompression =
                    CompressionType.Deflate;

		/// <summary>
		/// Compression is off until CompressionEnabled is set.
		/// </summary>
		private bool compressionEnabled = false;
		private CompressionType cType = CompressionType.Deflate;

		public byte[] Compress(byte[] buffer, int offset, int length, CompressionType type)
		{
			MemoryStream output = new MemoryStream();
			if(type == CompressionType.GZip)
			{
				// Disposing the compressing stream writes its final block into output. ToArray
				// still works after the MemoryStream is closed, so reading it after the using
				// block gets the complete data.
				using(Stream gzip = new GZipStream(output, CompressionMode.Compress))
				{
					gzip.Write(buffer,offset,length);
				}
			}
			else if(type==CompressionType.Deflate)
			{
				using(Stream deflate = new DeflateStream(output, CompressionMode.Compress))
				{
					deflate.Write(buffer,offset,length);
				}
			}
			// A type that is neither GZip nor Deflate yields an empty array.
			return output.ToArray();
		}

		public bool CompressionEnabled
		{
			get { return compressionEnabled; }
			set { compressionEnabled = value; }
		}
		public CompressionType Compression
		{
			get { return cType; }
			set { cType = value; }
		}

        /// <summary>
        /// statsData must be a string. Anything else throws InvalidCastException, which the general
        /// catch logs without retrying. ASCII encoding turns each non-ASCII character into '?'.
        /// </summary>
        public void Log(string url, object statsData)
        {
            int retries = numberOfRetries;
		
                while (retries > 0)
                {
                    try
                    {
                    

                        HttpWebRequest request;
                        byte[] postData;

						if(compressionEnabled == false)
						{
							postData = ASCIIEncoding.ASCII.GetBytes((string)statsData)	;
							request = (HttpWebRequest)HttpWebRequest.Create(url);
							request.ContentType = "text/xml";
						}
						else
						{
							// Compress the data and write it out
							byte[] buffer = ASCIIEncoding.ASCII.GetBytes((string)statsData);
							postData = Compress(buffer, 0,buffer.Length, cType);

							request = (HttpWebRequest)HttpWebRequest.Create(url);
							request.ContentType = "application/octet-stream";
							// Tells the receiver which compression the body uses.
							request.Headers.Add("Content-Encoding", (cType==CompressionType.Deflate)?"deflate":"gzip");
						}

						// Send the data
						request.Method = "POST";
						request.ContentLength = postData.Length;
						request.KeepAlive = false;
						request.ProtocolVersion = HttpVersion.Version10;
						// This limit applies to both GetRequestStream and GetResponse.
						request.Timeout = 10000; // 10 seconds
						// The response is closed unread, so its connection is free for the next
						// request to the same host.
						Stream stream = request.GetRequestStream();
						stream.Write(postData,0,postData.Length);
						stream.Close();
						// A non-success HTTP status throws WebException with ProtocolError status,
						// which the default case logs and does not retry.
						request.GetResponse().Close();

                        break;
					
                    }
                    catch (WebException e)
                    {
		    		switch(e.Status)
				{
					case WebExceptionStatus.ConnectFailure:
					case WebExceptionStatus.SendFailure:
					case WebExceptionStatus.Timeout:
						// After the last permitted attempt fails this way, the loop ends without
						// logging anything.
						--retries;
						break;
					case WebExceptionStatus.ReceiveFailure:
					default:
						log.Error("Error occur while sending log.", e);
						retries = 0;
						break;
				}
                    }
                    catch (Exception e)
                    {
                        log.Error("Error occur while sending log.", e);
                        retries = 0;
                    }
                }
            

        }

		public StatsHttpLogger()
		{
		}
	}
}
