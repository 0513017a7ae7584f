/*
 * Serves one HTTP/1.0 request on an accepted socket. It reads the request line and headers, then
 * writes either a statistics record as XML with a 200 status or a bare 404, and finally shuts the
 * socket down. process sets up the reader and writer, so every other method depends on it running
 * first.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Web;
using log4net;

namespace Pelbeza.Services.Statistics
{
	public partial class HttpProcessor
	{
		private Socket  s;
		private StreamReader sr;
		private StreamWriter sw;

		private string method;
		private string url;
		private string protocol;
		private Hashtable hashTable;
		
		public HttpProcessor(Socket s)
		{
			log.Debug("Connection received");
			this.s = s;
			hashTable = new Hashtable();
		}

		public void process() 
		{
			log.Debug("Starting HTTP session");
			
			NetworkStream stream = new NetworkStream(s, System.IO.FileAccess.ReadWrite);

			// Setup to read and write to client
			sr = new StreamReader(stream);
			sw = new StreamWriter(stream);

			// Read and parse the request
			parseRequest();

			// Read in the headers
			readHeaders();

			// Write out the data
			writeData();

			// Shutdown the socket
			s.Shutdown(System.Net.Sockets.SocketShutdown.Both);
			stream.Close();
			
			log.Debug("Finished HTTP session");

		}

		public void parseRequest()
		{
			string request = sr.ReadLine();
			log.Debug("Parsing request: "+request);
			// Expects "METHOD URL PROTOCOL". Missing tokens, or a closed stream, leave empty fields.
			string[] tokens = (request ?? "").Split(' ');

			// Splitting an empty string yields [""], so tokens[0] always exists.
			method = tokens[0];
			url = tokens.Length > 1 ? tokens[1] : "";
			protocol = tokens.Length > 2 ? tokens[2] : "";
		}

		public void writeData()
		{
			// Drops the leading slash. "/stats/mod/val" becomes "stats/mod/val" and splits to
			// ["stats","mod","val"]. The second and third segments select the record.
			string path = url.Length > 0 ? url.Substring(1) : url;
			log.DebugFormat("URL substring is {0}", path);
			string[] url_tokens = path.Split(new char[]{'/'});
			// The path needs exactly three segments. A trailing slash ("/a/b/c/") gives four and a
			// 404. A query string is not stripped, so it stays in the last segment.
			if( url_tokens.Length == 3 )
			{
			StatisticsRecordManager statsManager = StatisticsRecordManager.Instance;
	              
		      if (statsManager.HasStatisticsRecord(url_tokens[1], url_tokens[2]))
			      {
					// The status and headers go out first. The reply sends no Content-Length, and
					// its end is marked by closing the connection.
					writeSuccess();
					StatisticsRecord r = statsManager.GetStatisticsRecord(url_tokens[1], url_tokens[2]);
					string xml = r.ToXml();
					sw.WriteLine(xml);
					sw.Flush();
					return;
				}
				log.DebugFormat("Could not find stats {0}", url.Substring(1));
			}
			else
			{
			    log.DebugFormat("Wrong number of URL parts {0}", url_tokens.Length);
			}
			writeFailure();
		}

		public void writeSuccess()
		{
		        log.Debug("Sending 200");
		
			sw.WriteLine("HTTP/1.0 200 OK");
			sw.WriteLine("Connection: close");
			sw.WriteLine("");
		}

		public void writeFailure()
		{
		        log.Debug("Sending 404");
			sw.WriteLine("HTTP/1.0 404 File not found");
			sw.WriteLine("Connection: close");
			sw.WriteLine("");
			sw.Flush();
		}

                private static readonly ILog log =
                   LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		}
	}
