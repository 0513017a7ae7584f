using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Reflection;
using log4net;

namespace AnnealingStream.CDNStrategy
{	
	/// <summary>
	/// Pulls one stripe from the CDN with HTTP range requests on a background thread. Each
	/// fixed-size chunk is handed to the provider as a split event.
	/// </summary>
	internal class HttpCDNClient
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);	
		
		/// <summary>
		/// Set from the worker thread on any exception and read from other threads, so every access
		/// takes the lock.
		/// </summary>
		public bool Failed { get { lock(failedPadlock){ return failed;} } 
								set { lock(failedPadlock){ failed = value;} } }
		private object failedPadlock = new object();
		private bool failed = false;
		
		/// <summary>
		/// Every split event on the wire is exactly this many bytes: the FastFormatter bytes of a
		/// SplitEvent with a 1300-byte payload. A response of at least this size must be a whole
		/// multiple of it.
		/// </summary>
		public const int defaultMessageSize = 1404;
		private int minVal = 10000000; 
		
		private Node state;
		private string appId;
		private StripeJunction stripeJunction;
		private ClientStripe stripe = null;		
		public Thread th = null;
		private Random rnd = new Random((int) DateTime.Now.Ticks);
		private string defaultUrl = string.Empty;
		private bool active = false;
		private bool aStripe = true;
		int startOffset = 0;
		int endOffset = 0;
		bool offsetSet = false;
		bool copeFirst = false;
		private TopicId topicId;
		private double exponent;
		private int resolution = Int32.MaxValue;
		private Random rand;
		private Int64 seeder;
		
		public HttpCDNClient(Node state, StripeJunction app, string applicationId,
							string url, int minVal, ClientStripe stripe, TopicId topicId)
		{
			this.state = state;
			appId = applicationId;
			defaultUrl = url;
			this.minVal = minVal;
			this.stripe = stripe;
			stripeJunction = app;		
			this.topicId = topicId;
			this.exponent = topicId.Exponent;
		}
		
		public void DoStreaming()
		{
			active = true;
			th = new Thread(new ThreadStart(StreamingWorker));
			th.IsBackground = true;
			// The first range request starts at minVal rather than at 0.
			stripe.currentByte = minVal;
			th.Start();						
		}
			
		public void EndStreaming()
		{
			// Only clears a flag. The worker sees it between reads, so a blocked read can still
			// last up to the 10 s read timeout.
			active = false;
		}

		private void StreamingWorker()
		{
			HttpWebResponse rsp = null;

			try 
			{
				string url = string.Empty;
				bool finalByte;
				while (active) 
				{	
					finalByte = false;
					if(stripe != null)
					{
						url = "";
						// Alternates between the primary path and the "b/" path. seq advances after
						// each primary request, so the "b/" request reads the next seq's file, which
						// starts half a file earlier and continues where the primary range ended.
						if(aStripe)
						{
							url = defaultUrl + stripe.stripeId.ToString() + "/" + stripe.seq + ".bin";
							aStripe = false;
						} else
						{
							url = defaultUrl + "b/" + stripe.stripeId.ToString() + "/" + stripe.seq + ".bin";
							aStripe = true;
						}
									
						log.Debug("DoStreaming Thread " + Thread.CurrentThread.GetHashCode() + " - url: " + url);
									
						HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
						
						request.Timeout = 10000;
						request.Method="GET";
						request.ProtocolVersion= System.Net.HttpVersion.Version11;
						AddByteRangeHeader(request, stripe);
						log.Debug("Request stripe " + stripe.stripeId + " seq " + 
							stripe.seq + " Thread " + Thread.CurrentThread.GetHashCode());
						rsp = (HttpWebResponse) request.GetResponse();

						// A content type other than binary marks the final response, and seq is
						// then not advanced.
						if(string.Compare(rsp.ContentType, "application/octet-stream", true) != 0)
						{
							finalByte = true;
						}	
									
						Stream s = rsp.GetResponseStream();
						s.ReadTimeout = 10000;													

						int mMessageSize = 4096;										
						int bOffset = 0;
						byte[] buffer = new byte[mMessageSize];
						int tot = (int)rsp.ContentLength;
						int requested = 0;
						int stripeCount = 0;
						bool moveStripe = true;
						DateTime dt;
						TimeSpan ts;
						while (active && moveStripe) 
						{	
							dt = DateTime.Now;
							int read = 0;
							// Reads at most one event's length past bOffset. bOffset stays below
							// 1404 after each flush, so 1403 + 1404 = 2807 always fits the 4096
							// buffer.
							read = s.Read(buffer,bOffset, defaultMessageSize);

							if(read == 0)
							{
								if(tot != requested)
								{
									throw new Exception("requested != tot");
								}
								break;
							}																	
							requested += read;									
							bOffset += read;
							if(bOffset >= defaultMessageSize)
							{	
								int eSize = defaultMessageSize;
								int tempSize = 0;
								// The loop body runs once per complete event. For example, a
								// bOffset of 1404 gives one pass, tempSize ends at 1404, and
								// nothing is left over.
								for(tempSize = 0; tempSize <= bOffset - defaultMessageSize; tempSize += eSize)
								{
									MemoryStream theStream = new MemoryStream(buffer, tempSize, eSize);
									byte[] sbytes = theStream.ToArray();
									if(active) 
									{
										GotSplitEvent(sbytes, topicId);
									}																		
									stripeCount++;
								}
								// Leftover partial bytes move to the front, so the next read
								// continues the same event.
								bOffset -= tempSize;
								if(bOffset > 0)
								{
									Array.Copy(buffer, tempSize, buffer, 0, bOffset);
								}
							}
							ts = DateTime.Now - dt;
							// Enforces at least 2 ms per read iteration, which caps the read rate.
							if(ts.TotalMilliseconds < 2)
							{
								Thread.Sleep(2);
							}
						}
								
						if(active)
						{
							if(tot != requested)
							{
								throw new Exception("requested != tot (2)");
							}									
							// A response of one event or more must split into whole events with no
							// remainder. A shorter response is only logged.
							if(requested >= defaultMessageSize)
							{
								if(requested % defaultMessageSize != 0) 
								{
									throw new Exception("tot % defaultMessageSize != 0");
								}
								int expectedStripeCnt = requested / defaultMessageSize;
								if(expectedStripeCnt != stripeCount)
								{
									throw new Exception("strpCnt != stripeCount");
								} 
								log.Debug("Stripes Count " + stripeCount + " stripeId " + stripe.stripeId);
								if(bOffset != 0)
								{
									throw new Exception("bOffset != 0");
								}
							}
							else
							{
								log.Debug("Received buffer " + bOffset + " stripeId " + stripe.stripeId);
								log.Debug("StripeId " + stripe.stripeId + "\n" + System.Text.Encoding.UTF8.GetString(buffer));
							}
						}
									
						s.Close();
						rsp.Close();

						if(!active)
						{
							request.Abort();
						}

						// A short response resumes from the number of bytes received; otherwise
						// the next request starts at byte 0.
						if(requested < tot)
						{
							stripe.currentByte = requested;
						} else
						{
							stripe.currentByte = 0;
						}


						if(!finalByte && !aStripe)
						{
							stripe.seq++;
						}								
					}
				}								
			} 
			catch(Exception e)
			{				
				// Any failure ends the worker for good. Callers detect this only through Failed.
				Failed = true;			
				
				if(e is IOException)
				{
					log.Error("streaming exception on : ", e);				
				} else if(e is WebException || e is System.Net.ProtocolViolationException) 
				{
					log.Error("request exception on : ", e);	
				}
				else
				{
					log.Error("exception: ", e);
				}

				// rsp is still null if GetResponse threw, so this Close can itself throw; that is
				// caught and logged.
				try{
					rsp.Close();
				}
				catch(System.Exception ex)
				{
					log.Debug("Close response failed: " + ex.ToString());
				}
			}
		}

		private void AddByteRangeHeader(HttpWebRequest request, ClientStripe stripe)
		{
			// The first request uses a random range from CalcOffset, and later requests repeat
			// startOffset to endOffset.
			if(!offsetSet)
			{
				CalcOffset();
				// When the resume point is at or past the computed end, the first request reads to
				// the stripe end. The next request then covers half the stripe up to endOffset.
				if(endOffset <= stripe.currentByte)
				{					
					request.AddRange(stripe.currentByte, stripe.length - 1);
					copeFirst = true;
				} else
				{
					request.AddRange(stripe.currentByte, endOffset);								
				}
				offsetSet = true;					
			} else if(copeFirst)
			{
				request.AddRange(stripe.length/2, endOffset);
				copeFirst = false;
			} else
			{
				request.AddRange(startOffset, endOffset);
			}
		}

		/// <summary>
		/// Chooses a start in whole split events, with a power-law bias set by exponent. For
		/// example, length 28080 and splitEventLength 1404 give max 10. With exponent 1, x = r *
		/// 11, so offsetCount is spread over 0..10. Then start = 1404 * k and end = 14040 + start -
		/// 1, a half-stripe window.
		/// </summary>
		private void CalcOffset()
		{
			// Reseeded from the clock on every call, independent of rnd.
			seeder = DateTime.Now.Ticks;
			seeder = seeder % Int32.MaxValue;
			int s = (int) seeder;
			rand = new Random(s);
			
			int max = stripe.length / stripe.splitEventLength / 2;
			int randomInt = rand.Next(resolution);
			// watch out for overflow when numbers are large can cause precission errors in results to be
			// reduced - so don't use large numbers
			double randomDouble = ((double) randomInt)/((double) resolution);			
			double y = 1/Math.Pow(max+1,exponent);
			
			double x = randomDouble/y;

			double oneOverExponent = 1/exponent;			

			int offsetCount =  (int)Math.Pow(x,oneOverExponent);
			
			startOffset = stripe.splitEventLength * offsetCount;
			endOffset = stripe.length/2 + startOffset - 1;						
		}

		private void GotSplitEvent(byte[] serializedSplitEvent, TopicId topicId)
		{
			stripeJunction.provider.ReceivedSplitEvent(serializedSplitEvent, topicId, stripeJunction.GetName());
		}
	}
}
