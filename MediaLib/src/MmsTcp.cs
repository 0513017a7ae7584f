/*
 * Runs an MMS-over-TCP client session: it connects, opens the file named by ServerUrl, collects
 * the ASF header, requests the usable streams, and then hands each media packet to subscribers
 * through events. Inbound TCP bytes and every outbound request are queued as events on
 * MMSEventQueue, which the background thread started in the constructor drains. Each reply handler
 * cancels the pending timeout, checks the reply's HResult, and queues the next request with a new
 * timeout, so the chain runs Connect, ConnectFunnel, OpenFile, ReadBlock, header data,
 * StreamSwitch, then StartPlaying. A nonzero HResult raises onError and resets the session to
 * IdleState. StartStreaming has an effect only from IdleState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.CompilerServices;
using Pelbeza.Sys.Net.Resolver;
using log4net;

namespace MediaLib
{
    public class MMSTcp : IDNSTransportHandler, IDisposable
	{
		// Log
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Session phases. ConnectingState is set once Connect is sent, and ConnectedState,
		/// ReadingHeaderState and StreamingState are set as the matching replies succeed.
		/// ResetSession returns the session to IdleState.
		/// </summary>
		public enum MMSState
		{
			IdleState,
			ConnectingState,
			ConnectedState,
			ReadingHeaderState,
			StreamingState,
			DisconnectingState,
			ClearedState
		}

		/// <summary>
		/// The ServerUrl setter always writes this port, replacing any port given in the URL.
		/// </summary>
		public const int mmsDefaultPort = 1755;
		public const string mmsClientVersion = "NSPlayer/4.1.0.3928";
		/// <summary>
		/// Delay passed to QueueTimeoutChecker after each request that expects a reply.
		/// </summary>
		private const int mmsDefaultTimeout = 10000;
		private const int mmsDefaultPongPeriod = 30000;

		public delegate void OnConnected(Object sender);
		private OnConnected connectedHandlers;
		/// <summary>
		/// Each event uses explicit accessors marked Synchronized, so subscribing and unsubscribing
		/// lock this instance while the delegate is combined or removed.
		/// </summary>
		public event OnConnected onConnected
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				connectedHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				connectedHandlers -= value;
			}
		}

		public delegate void OnHeader(Object sender);
		private OnHeader headerHandlers;
		/// <summary>
		/// Raised on the event loop thread once the whole ASF header has been buffered and parsed
		/// into AsfHeader, before the stream switch request is queued.
		/// </summary>
		public event OnHeader onHeader
		{
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add
			{
				headerHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)] 
			remove
			{
				headerHandlers -= value;
			}
		}

		public delegate void OnData(Object sender, byte[] buffer, int offset, int length);
		private OnData dataHandlers;
		/// <summary>
		/// Raised for each media packet. A payload shorter than asfHeader.MaxPacketSize is copied
		/// into a zero-filled buffer of that size, so length is the padded size and offset is
		/// always 0.
		/// </summary>
		public event OnData onData
		{
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add
			{
				dataHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)] 
			remove
			{
				dataHandlers -= value;
			}
		}

		public delegate void OnEndOfStream(Object sender);
		private OnEndOfStream endOfStreamHandlers;
		/// <summary>
		/// Raised when the server reports end of stream, before the close-file request is queued.
		/// </summary>
		public event OnEndOfStream onEndOfStream
		{
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add
			{
				endOfStreamHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)] 
			remove
			{
				endOfStreamHandlers -= value;
			}
		}

		public delegate void OnStreamReset(Object sender);
		private OnStreamReset streamResetHandlers;
		public event OnStreamReset onStreamReset
		{
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add
			{
				streamResetHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)] 
			remove
			{
				streamResetHandlers -= value;
			}
		}

		public delegate void OnDisconnected(Object sender);
		private OnDisconnected disconnectedHandlers;
		/// <summary>
		/// Raised from OnRemoteDisconnected. The session state is left as it was.
		/// </summary>
		public event OnDisconnected onDisconnected
		{
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add
			{
				disconnectedHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)] 
			remove
			{
				disconnectedHandlers -= value;
			}
		}

		// Errors

		public delegate void OnMmsError(Object sender, string errorMessage);
		private OnMmsError errorHandlers;
		/// <summary>
		/// Receives server HResult failures, timeouts, framing errors, exceptions from inbound
		/// parsing, and errors reported by the transport.
		/// </summary>
		public event OnMmsError onError
		{
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add
			{
				errorHandlers += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)] 
			remove
			{
				errorHandlers -= value;
			}
		}

		// Start Streaming
		private TcpTransport transport;
		/// <summary>
		/// Normalized by the ServerUrl setter. It is the destination of every SendMessage and is
		/// parsed again to get the OpenFile path.
		/// </summary>
		private string serverUrl;
		private string serverHost;
		/// <summary>
		/// Accumulates raw TCP bytes until a whole command or data packet is present. After each
		/// packet is handled, the leftover bytes are moved into a new stream that starts at
		/// position 0.
		/// </summary>
		private MemoryStream localBuffer;
		/// <summary>
		/// Collects header data packets until their total reaches the size stored in the ASF
		/// header.
		/// </summary>
		private MemoryStream headerBuffer;

		/* Session variables */
		private uint openFileId;
		/// <summary>
		/// Location id expected on the next header data packet. It starts at 0 and goes up by one
		/// per header packet.
		/// </summary>
		private uint locationId;
		private MMSState state = MMSState.IdleState;
		private Thread eventLoopThread;
		/// <summary>
		/// Stamped on each request and incremented afterwards. As a ushort it wraps from 65535 back
		/// to 0.
		/// </summary>
		private ushort messageSequence;
		/// <summary>
		/// Sent with ReadBlock, StartPlaying and CloseFile. It stays within 1 to 30.
		/// </summary>
		private uint playIncarnation = 1;
		/// <summary>
		/// Stream number mapped to offset from the parsed header. Add throws ArgumentException if a
		/// stream number repeats before ResetSession clears the map.
		/// </summary>
		private IDictionary<int, int> streamEntries = new Dictionary<int, int>();

		private bool eventLoopIsRunning;
		private ASFHeader asfHeader = new ASFHeader();
		private MMSEventQueue eventQueue = new MMSEventQueue();
		/// <summary>
		/// Guards inbound packet parsing and ResetSession. Handlers that call ResetSession while
		/// parsing re-enter this lock on the same thread, which Monitor allows.
		/// </summary>
		private object padLock = new object();

		/// <summary>
		/// Named in the timeout error text so the failing step can be identified.
		/// </summary>
		private MMSMessageType lastMessageSent = MMSMessageType.MMSMessageTypeNull;
		/// <summary>
		/// Value returned by QueueEvent for the most recent timer. CancelTimeoutChecker passes it
		/// to CancelEvents.
		/// </summary>
		private long lastTimeoutEventTick;

		/// <summary>
		/// Used only to log the interval between pings.
		/// </summary>
		private DateTime lastPingReceived = DateTime.Now;

		/// <summary>
		/// The event loop starts at once and is a background thread, so it does not keep the
		/// process alive. Dispose stops it.
		/// </summary>
		public MMSTcp()
		{
			this.localBuffer = new MemoryStream();
			this.headerBuffer = new MemoryStream();

			// create event handle loop
			eventLoopIsRunning = true;
			eventLoopThread = new Thread(EventLoop);
			eventLoopThread.Name = "MMS TCP thread";
			eventLoopThread.IsBackground = true;
			eventLoopThread.Start();
		}

		public MMSState State
		{
			get { return state; }
		}

		// Start Streaming

		public void ResetSession()
		{
			lock (padLock)
			{
				messageSequence = 0;
				playIncarnation = 1;
				openFileId = 0;
				locationId = 0;
				state = MMSState.IdleState;

				localBuffer = new MemoryStream();
				headerBuffer = new MemoryStream();
				streamEntries.Clear();
				
				if(transport != null) 
				{
					transport.Dispose();
					transport = null;
				}

				asfHeader = new ASFHeader();
			}

			eventQueue.ClearEvents();
		}		

		public string ServerUrl
		{
			get { return serverUrl; }
			set
			{
				Uri uri = new Uri(value);
				serverUrl = "mms://" + uri.DnsSafeHost + ":" + mmsDefaultPort + uri.PathAndQuery;
				serverHost = uri.DnsSafeHost;
			}
		}

		public byte[] HeaderChunkBuffer
		{
			// ToArray returns a copy, so callers cannot change the buffered header.
			get { return headerBuffer.ToArray(); }
		}

		public ASFHeader AsfHeader
		{
			get { return asfHeader; }
		}

		public void StartStreaming()
		{
			// Calls made after a session has started are ignored without error.
			if(State != MMSState.IdleState) return;

			// Connect TCP
			transport = new TcpTransport(-1);
			transport.AddHandler(this);

			// queue first event, connect
			MmsEvent connectEvent = new MmsEvent();
			// The connect request runs on the event loop, not on the caller's thread. The lambda
			// parameter is named state, so the field is written as this.state. The timeout armed
			// here is cancelled by HandleReportConnectedEx.
			connectEvent.Handler = state =>
			                       	{
			                       		MMSLinkViewerToMacConnect request = new MMSLinkViewerToMacConnect(
			                       				0xf0f0f0ef, // Init Unknow value
			                       				"NSPlayer/4.1.0.3928; {" + Guid.NewGuid().ToString() + "}; Host: " + serverHost);
			                       		request.Seq = messageSequence++;
			                       		MemoryStream stream = new MemoryStream();
			                       		request.GetObjectData(stream);
			                       		transport.SendMessage(serverUrl, stream.ToArray(), false);

			                       		this.state = MMSTcp.MMSState.ConnectingState;
			                       		lastMessageSent = MMSMessageType.MMSLinkViewerToMacConnectType;

										// start timeout checker
										QueueTimeoutChecker(mmsDefaultTimeout);
			                       	};
			eventQueue.QueueEvent(connectEvent, 0);

			log.Debug("Connecting to " + serverUrl);
		}

		/// <summary>
		/// Has no effect in IdleState. Otherwise it disposes the transport and then resets the
		/// session, which finds the transport already null.
		/// </summary>
		public void StopStreaming() // Syncronous Ugh
		{
			if (State == MMSState.IdleState) return;

			if(transport != null) 
			{
				transport.Dispose();
				transport = null;
			}

			ResetSession();

			log.Debug("Streaming stopped");
		}

		#region private method

		// MMSLinkMacToViewerReportConnectedEx
		private int HandleReportConnectedEx(Stream stream)
		{
			CancelTimeoutChecker();

			MMSLinkMacToViewerReportConnectedEx message = new MMSLinkMacToViewerReportConnectedEx(stream);

			if (message.HResult != 0)
			{
				log.Error("MMSLinkMacToViewerReportConnectedEx result " + message.HResult);
				if (errorHandlers != null) 
				{
					errorHandlers(this, "MMSLinkMacToViewerReportConnectedEx result " + message.HResult);
				}

				ResetSession();
				return 0;
			}

			// The state is set before onConnected runs, so subscribers already see ConnectedState.
			state = MMSState.ConnectedState;
			if (connectedHandlers != null)
			{
				log.Debug("MMS connected");
				connectedHandlers(this);
			}

			// Success here leads to the funnel request, whose reply HandleReportConnectedFunnel
			// handles.
			MmsEvent connectFunnelEvent = new MmsEvent();
			connectFunnelEvent.Handler = handlerState =>
			{
				/* Send MMSLinkViewerToMacConnectFunnel message */
				MMSLinkViewerToMacConnectFunnel requestConnect =
					new MMSLinkViewerToMacConnectFunnel(0x00000000, @"\\192.168.1.7\TCP\4545"); // Don't know what to do
				requestConnect.Seq = messageSequence++;
				MemoryStream outputStream = new MemoryStream();
				requestConnect.GetObjectData(outputStream);
				transport.SendMessage(serverUrl, outputStream.ToArray(), false);

				lastMessageSent = MMSMessageType.MMSLinkViewerToMacConnectFunnelType;

				// start timeout checker
				QueueTimeoutChecker(mmsDefaultTimeout);
			};
			eventQueue.QueueEvent(connectFunnelEvent, 0);

			return (int) stream.Position;
		}

		// MMSLinkMacToViewerReportConnectedFunnel
		private int HandleReportConnectedFunnel(Stream stream)
		{
			CancelTimeoutChecker();

			MMSLinkMacToViewerReportConnectedFunnel message = new MMSLinkMacToViewerReportConnectedFunnel(stream);

			if (message.HResult != 0)
			{
				log.Error("MMSLinkMacToViewerReportConnectedFunnel result " + message.HResult);
				if (errorHandlers != null)
				{
					errorHandlers(this, "MMSLinkMacToViewerReportConnectedFunnel result " + message.HResult);
				}

				ResetSession();
				return 0;
			}

			// The state does not change at this step. The open-file request is queued with its own
			// timeout.
			var openFileEvent = new MmsEvent();
			openFileEvent.Handler = state =>
			{
				/* Send MMSLinkViewerToMacOpenFile message */
				Uri link = new Uri(serverUrl);
				MMSLinkViewerToMacOpenFile requestOpenFile =
					new MMSLinkViewerToMacOpenFile(0x00000001, null, link.PathAndQuery); // Don't know what to do
			
				requestOpenFile.Seq = messageSequence++;
				MemoryStream outputStream = new MemoryStream();
				requestOpenFile.GetObjectData(outputStream);
				transport.SendMessage(serverUrl, outputStream.ToArray(), false);

				lastMessageSent = MMSMessageType.MMSLinkViewerToMacOpenFileType;
				
				// start timeout checker
				QueueTimeoutChecker(mmsDefaultTimeout);
			};
			eventQueue.QueueEvent(openFileEvent, 0);

			return (int)stream.Position;
		}

		// MMSLinkMacToViewerReportDisconnectedFunnel
		private int HandleReportDisconnectedFunnel(Stream stream)
		{
			// The message is parsed only to advance the stream. It changes no session state and
			// cancels no timeout.
			MMSLinkMacToViewerReportDisconnectedFunnel message = new MMSLinkMacToViewerReportDisconnectedFunnel(stream);
			return (int)stream.Position;
		}

		// MMSLinkMacToViewerReportEndOfStream
		private int HandleReportEndOfStream(Stream stream)
		{
			// Subscribers are told before the close request is queued.
			MMSLinkMacToViewerReportEndOfStream message = new MMSLinkMacToViewerReportEndOfStream(stream);
			if (endOfStreamHandlers != null)
			{
				endOfStreamHandlers(this);
			}

			MmsEvent closeFileEvent = new MmsEvent();
			closeFileEvent.Handler = state =>
			                         	{
			                         		/* Send MMSLinkViewerToMacCloseFile message */
			                         		MMSLinkViewerToMacCloseFile remove_stream = new MMSLinkViewerToMacCloseFile(openFileId, playIncarnation);
			                         		remove_stream.Seq = messageSequence++;
			                         		MemoryStream outputStream = new MemoryStream();
			                         		remove_stream.GetObjectData(outputStream);
			                         		transport.SendMessage(serverUrl, outputStream.ToArray(), false);

			                         		// The reset follows the close request, leaving
			                         		// IdleState and disposing the transport so a new
			                         		// StartStreaming can begin.
			                         		ResetSession();
			                         	};
			eventQueue.QueueEvent(closeFileEvent, 0);
			return (int) stream.Position;
		}

		// MMSLinkMacToViewerReportFunnelInfo
		private int HandleReportFunnelInfo(Stream stream)
		{
			MMSLinkMacToViewerReportFunnelInfo message = new MMSLinkMacToViewerReportFunnelInfo(stream);
			return (int)stream.Position;
		}

		// MMSLinkMacToViewerReportOpenFile
		private int HandleReportOpenFile(Stream stream)
		{
			CancelTimeoutChecker();

			MMSLinkMacToViewerReportOpenFile message = new MMSLinkMacToViewerReportOpenFile(stream);
		
			if (message.HResult != 0)
			{
				log.Error("MMSLinkMacToViewerReportOpenFile result " + message.HResult);
				if (errorHandlers != null)
				{
					errorHandlers(this, "MMSLinkMacToViewerReportOpenFile result " + message.HResult);
				}

				ResetSession();
				return 0;
			}

			// Kept for the ReadBlock, StartPlaying and CloseFile requests that follow.
			openFileId = message.OpenFileId;

			var readFileEvent = new MmsEvent();
			readFileEvent.Handler = state =>
			                        	{
											/* Send MMSLinkViewerToMacReadBlock message */
											MMSLinkViewerToMacReadBlock request_stream = new MMSLinkViewerToMacReadBlock(openFileId, playIncarnation);
											request_stream.Seq = messageSequence++;
											MemoryStream outputStream = new MemoryStream();
											request_stream.GetObjectData(outputStream);
											transport.SendMessage(serverUrl, outputStream.ToArray(), false); // Syncronous

											// Wraps the counter: 30 becomes 31 and is reset to 1,
											// so the next value sent is 1.
											if(++playIncarnation >= 31) playIncarnation = 1;

											lastMessageSent = MMSMessageType.MMSLinkViewerToMacReadBlockType;

											// start timeout checker
											QueueTimeoutChecker(mmsDefaultTimeout);
			                        	};
			eventQueue.QueueEvent(readFileEvent, 0);

			return (int)stream.Position;
		}

		// MMSLinkMacToViewerReportReadBlock
		private int HandleReportReadBlock(Stream stream)
		{
			CancelTimeoutChecker();
			
			MMSLinkMacToViewerReportReadBlock message = new MMSLinkMacToViewerReportReadBlock(stream);

			if (message.HResult != 0)
			{
				log.Error("MMSLinkMacToViewerReportReadBlock result " + message.HResult);
				if (errorHandlers != null)
				{
					errorHandlers(this, "MMSLinkMacToViewerReportReadBlock result " + message.HResult);
				}

				ResetSession();
				return 0;
			}

			// Switching to ReadingHeaderState with an expected location id of 0 makes HandleData
			// treat the following matching data packets as header bytes.
			state = MMSState.ReadingHeaderState;
			locationId = 0;

			return (int)stream.Position;
		}

		// MMSLinkMacToViewerReportStartedPlaying
		private int HandleReportStartedPlaying(Stream stream)
		{
			CancelTimeoutChecker();
			
			MMSLinkMacToViewerReportStartedPlaying message = new MMSLinkMacToViewerReportStartedPlaying(stream);

			if (message.HResult != 0)
			{
				log.Error("MMSLinkMacToViewerReportStartedPlaying result " + message.HResult);
				if (errorHandlers != null)
				{
					errorHandlers(this, "MMSLinkMacToViewerReportStartedPlaying result " + message.HResult);
				}

				ResetSession();
				return 0;
			}

			// Final step of the setup chain. From here on, every data packet is passed to onData.
			state = MMSState.StreamingState;
			return (int)stream.Position;
		}
		
		// MMSLinkMacToViewerReportStartStriding
		private int HandleReportStartStriding(Stream stream)
		{
			// Parsed only to consume the message. It changes no state.
			MMSLinkMacToViewerReportStartStriding message = new MMSLinkMacToViewerReportStartStriding(stream);
			return (int)stream.Position;
		}

		// MMSLinkMacToViewerReportStreamChange
		private int HandleReportStreamChange(Stream stream)
		{
			// Parsed only to consume the message. It changes no state.
			MMSLinkMacToViewerReportStreamChange message = new MMSLinkMacToViewerReportStreamChange(stream);
			return (int)stream.Position;
		}

		// MMSLinkMacToViewerReportStreamSwitch
		private int HandleReportStreamSwitch(Stream stream)
		{
			CancelTimeoutChecker();
			
			MMSLinkMacToViewerReportStreamSwitch message = new MMSLinkMacToViewerReportStreamSwitch(stream);

			if (message.HResult != 0)
			{
				log.Error("MMSLinkMacToViewerReportStreamSwitch result " + message.HResult);
				if (errorHandlers != null)
				{
					errorHandlers(this, "MMSLinkMacToViewerReportStreamSwitch result " + message.HResult);
				}

				ResetSession();
				return 0;
			}

			// After a successful stream switch, playback is requested with its own timeout,
			// answered by HandleReportStartedPlaying.
			var startPlaybackEvent = new MmsEvent();
			startPlaybackEvent.Handler = state =>
			                             {
											/* Send MMSLinkViewerToMacStartPlaying message */
											MMSLinkViewerToMacStartPlaying request_start_play =
												new MMSLinkViewerToMacStartPlaying(openFileId, 0.0f,
																				   0xffffffff, 0xffffffff, // from start/ from end
																				   playIncarnation);
											request_start_play.Seq = messageSequence++;
											MemoryStream outputStream = new MemoryStream();
											request_start_play.GetObjectData(outputStream);
											transport.SendMessage(serverUrl, outputStream.ToArray(), false); // Syncronous

											// Same 1 to 30 wrap as after the ReadBlock request.
											if (++playIncarnation >= 31) playIncarnation = 1;

											lastMessageSent = MMSMessageType.MMSLinkViewerToMacStartPlayingType;

											// start timeout checker
											QueueTimeoutChecker(mmsDefaultTimeout);
			                             };
			eventQueue.QueueEvent(startPlaybackEvent, 0);

			return (int) stream.Position;
		}

		// --- Data Receiving -----

		// AsfHeaderChunkType
		private int HandleData(uint locationId, byte[] buffer)
		{
			// A packet counts as header data only when its location id is the expected one and the
			// session is still reading the header. Every other packet goes down the media path
			// below.
			if(locationId == this.locationId && state == MMSTcp.MMSState.ReadingHeaderState)
			{
				CancelTimeoutChecker();

				headerBuffer.Seek(0, SeekOrigin.End);
				headerBuffer.Write(buffer, 0, buffer.Length); 

				headerBuffer.Seek(0, SeekOrigin.Begin);
				BinaryReader reader = new BinaryReader(headerBuffer);
				// The ASF header object begins with a 16-byte GUID and a 64-bit total size, so the
				// size is read from offset 16 of the bytes collected so far.
				byte[] id = reader.ReadBytes(16);
				long asfSize = reader.ReadInt64();

				// For example, with a 5000-byte header arriving in 1400-byte packets, the fourth
				// packet brings the buffer to 5600 bytes and completes the header.
				if(asfSize <= headerBuffer.Length) // Header Completed
				{
					headerBuffer.Seek(0, SeekOrigin.Begin);
					// Resets the expected location id once the header is whole.
					this.locationId = 0;		
					asfHeader.ParseHeader(headerBuffer);

					List<MmsLinkViewerToMacStreamSwitch.StreamSwitchEntry> entries = new List<MmsLinkViewerToMacStreamSwitch.StreamSwitchEntry>();					
					foreach (ASFHeader.StreamInfo info in asfHeader.GetStreams.Values)
					{
						// Streams of unknown type are left out of both streamEntries and the
						// switch request.
						if (info.type == MMSHConstants.AsfStreamType.AsfStreamUnknown)
						{
							continue;
						}

						// Add throws if the header lists the same stream number twice.
						streamEntries.Add((int) info.streamNumber, (int) info.offset);
						MmsLinkViewerToMacStreamSwitch.StreamSwitchEntry ent = new MmsLinkViewerToMacStreamSwitch.StreamSwitchEntry();
						ent.srcStreamNumber = 0xffff;
						ent.dstStreamNumber = info.streamNumber;
						ent.thinningLevel = 0x0;
						entries.Add(ent);
					}

					if (headerHandlers != null)
					{
						headerHandlers(this);
					}

					var startMediaEvent = new MmsEvent();
					startMediaEvent.Handler = handlerState =>
					                          	{
													/* Send MMSLinkViewerToMacStreamSwitch message */
													MmsLinkViewerToMacStreamSwitch request_start =
														new MmsLinkViewerToMacStreamSwitch(entries);
													request_start.Seq = messageSequence++;
													MemoryStream outputStream = new MemoryStream();
													request_start.GetObjectData(outputStream);
													transport.SendMessage(serverUrl, outputStream.ToArray(), false); //Syncronous

													lastMessageSent = MMSMessageType.MmsLinkViewerToMacStreamSwitchType;

													// start timeout checker
													QueueTimeoutChecker(mmsDefaultTimeout);
					                          	};
					eventQueue.QueueEvent(startMediaEvent, 0);

					return buffer.Length;
				}
				else
				{
					// The next header packet must carry the next location id: 0, then 1, then 2,
					// and so on.
					this.locationId++;
				}
			}
			else
			{
				byte[] fullSizeBuffer = buffer;
				// For example, with a MaxPacketSize of 1600, a 1200-byte payload gets 400 trailing
				// zeros. Payloads at or above that size are passed on unchanged.
				if (buffer.Length < asfHeader.MaxPacketSize)
				{
					fullSizeBuffer = new byte[asfHeader.MaxPacketSize];
					System.Buffer.BlockCopy(buffer, 0, fullSizeBuffer, 0, buffer.Length);
				}	
				
				if (dataHandlers != null)
				{
					dataHandlers(this, fullSizeBuffer, 0, fullSizeBuffer.Length);
				}
			}

			return buffer.Length;
		}

		// MmsLinkMacToViewerPing
		private int HandlePing(Stream stream)
		{
			// No timeout is armed, because the pong expects no reply. lastMessageSent is also left
			// unchanged.
			MMSLinkMacToViewerPing message = new MMSLinkMacToViewerPing(stream);
			TimeSpan interval = (DateTime.Now - lastPingReceived);
			lastPingReceived = DateTime.Now;

			log.Debug("PING: dwParam1 " + message.Param1 + " . dwParam2 " + message.Param2 + " . interval " + (long) interval.TotalSeconds + "s");
				
			MmsEvent pongEvent = new MmsEvent();
			pongEvent.Handler = state =>
			                    	{
										/* Send MmsLinkViewerToMacPong message */
										MmsLinkViewerToMacPong request_pong = new MmsLinkViewerToMacPong();
										request_pong.Seq = messageSequence++;								
										MemoryStream outputStream = new MemoryStream();
										request_pong.GetObjectData(outputStream);
										transport.SendMessage(serverUrl, outputStream.ToArray(), false);
			                    	};
			eventQueue.QueueEvent(pongEvent, 0);

			return (int)stream.Position;
		}

		// Ignore these message for a while
		private int HandleOthers(Stream stream)
		{
			// Nothing is read from the stream, so the returned position is 0.
			log.Debug("Unknown message received size " +  stream.Length);

			return (int)stream.Position;
		}

		/// <summary>
		/// Installed as the exception handler of inbound-data events, so parse failures reach
		/// onError as the full exception text.
		/// </summary>
		private void HandleException(Exception e)
		{
			OnError(e.ToString());
		}

		#endregion

		#region timeout handler

		/// <summary>
		/// Queues a timer event tagged MmsTimerEvent. If it is not cancelled before the delay runs
		/// out, it reports onError with the last request sent. The session is not reset.
		/// </summary>
		private void QueueTimeoutChecker(int timeout)
		{
			MmsEvent timeoutEvent = new MmsEvent();
			timeoutEvent.Type = MmsEventType.MmsTimerEvent;
			timeoutEvent.Handler = state =>
			                       	{
										log.Error("Timeout reach");

										OnError("Timeout while trying to get stream. Last message sent " + lastMessageSent);
			                       	};
			
			// Only the latest tick is kept, so CancelTimeoutChecker targets the most recently
			// armed timer.
			lastTimeoutEventTick = eventQueue.QueueEvent(timeoutEvent, timeout);
		}

		private void CancelTimeoutChecker()
		{
			eventQueue.CancelEvents(lastTimeoutEventTick, MmsEventType.MmsTimerEvent);
		}

		#endregion

		#region IDNSTransportHandler Members
		/// <summary>
		/// Also the transport's error callback through IDNSTransportHandler.
		/// </summary>
		public void OnError(string errorMessage)
		{
			if (errorHandlers != null) errorHandlers(this, errorMessage);
		}

		/// <summary>
		/// Called by the transport. The bytes are queued as the event's state and parsed later on
		/// the event loop under padLock, so packet framing and handler calls happen on one thread.
		/// </summary>
		public void OnReceived(string source, Object message)
		{
			MmsEvent clientMessageEvent = new MmsEvent();
			clientMessageEvent.State = message;

			clientMessageEvent.ExceptionHandler = HandleException;
			clientMessageEvent.Handler = obj =>
			                             	{
			                             		lock (padLock)
			                             		{
			                             			Byte[] data = (Byte[]) obj;
			                             			localBuffer.Seek(0, SeekOrigin.End);
			                             			localBuffer.Write(data, 0, data.Length);

			                             		    // At least 8 bytes are needed before either kind of
			                             		    // packet can be told apart. The loop handles as many
			                             		    // whole packets as are buffered and breaks to wait
			                             		    // for more when one is incomplete.
			                             		    while (localBuffer.Length >= 8) // limit error
			                             			{
			                             				localBuffer.Seek(0, SeekOrigin.Begin);
			                             				BinaryReader reader = new BinaryReader(localBuffer);

			                             				byte PayloadLayer = reader.ReadByte();
			                             				byte InterceptFlags = reader.ReadByte();
			                             				byte Flags = reader.ReadByte();
			                             				byte IAmNotZero = reader.ReadByte();
			                             				uint Data = reader.ReadUInt32();

			                             				// A command packet is recognized by leading bytes 01
			                             				// 00 00 and the marker value in the second 32-bit
			                             				// word. Anything else is treated as a data packet.
			                             				if (PayloadLayer == 0x01 && InterceptFlags == 0x00 && Flags == 0x00 &&
			                             				    Data == 0xb00bface)
			                             				{
			                             					// The fixed command header fields read below end at
			                             					// byte 40 (0x28): 8 bytes plus lengths 4, 4, 4, 2,
			                             					// 2, 8, 4 and 4.
			                             					if (localBuffer.Length < 0x28)
			                             					{
			                             						break;
			                             					}

			                             					// packetLength counts the bytes after the first 16.
			                             					// For example, 48 means a 64-byte packet, and the
			                             					// buffer must hold 64 bytes before dispatch.
			                             					int packetLength = reader.ReadInt32();
			                             					// The upper bound keeps packetLength + 0x10 from
			                             					// overflowing int. A bad length discards every
			                             					// buffered byte.
			                             					if (packetLength < 0 || packetLength > int.MaxValue - 0x10)
			                             					{
			                             						localBuffer = new MemoryStream();
			                             						OnError("Invalid packet length " + packetLength);
			                             						break;
			                             					}

			                             					if (localBuffer.Length < (packetLength + 0x10))
			                             					{
			                             						break;
			                             					}

			                             					int Seq = (int) reader.ReadUInt32();
			                             					int Checksum = (int) reader.ReadUInt32();
			                             					short Unknown = reader.ReadInt16();
			                             					short Reserved = reader.ReadInt16();
			                             					long ClientGUID = reader.ReadInt64();
			                             					int Command = reader.ReadInt32(); // CommandT
			                             					int Func = reader.ReadInt32();

			                             					localBuffer.Seek(0, SeekOrigin.Begin);

			                             					MemoryStream newStream = new MemoryStream();
			                             					// The packet is copied into its own stream so each
			                             					// handler starts reading at offset 0 and sees no
			                             					// bytes beyond its packet.
			                             					newStream.Write(localBuffer.GetBuffer(), 0, (packetLength + 16));
			                             					newStream.Seek(0, SeekOrigin.Begin);

			                             					// Func selects the handler. Any code not listed goes
			                             					// to HandleOthers.
			                             					switch ((MMSMessageType) Func)
			                             					{
			                             						case MMSMessageType.MMSLinkMacToViewerReportConnectedExType:
			                             							HandleReportConnectedEx(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportConnectedFunnelType:
			                             							HandleReportConnectedFunnel(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportDisconnectedFunnelType:
			                             							HandleReportDisconnectedFunnel(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportEndOfStreamType:
			                             							HandleReportEndOfStream(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportFunnelInfoType:
			                             							HandleReportFunnelInfo(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportOpenFileType:
			                             							HandleReportOpenFile(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportReadBlockType:
			                             							HandleReportReadBlock(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportStartedPlayingType:
			                             							HandleReportStartedPlaying(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportStartStridingType:
			                             							HandleReportStartStriding(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportStreamChangeType:
			                             							HandleReportStreamChange(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerReportStreamSwitchType:
			                             							HandleReportStreamSwitch(newStream);
			                             							break;
			                             						case MMSMessageType.MMSLinkMacToViewerPingType:
			                             							HandlePing(newStream);
			                             							break;
			                             						default:
			                             							HandleOthers(newStream);
			                             							break;
			                             					}

			                             					newStream = new MemoryStream();
			                             					// A handler that called ResetSession has replaced
			                             					// localBuffer with an empty stream. This check then
			                             					// skips the copy, so the leftover bytes from before
			                             					// the reset are dropped.
			                             					if (localBuffer.Length > 0)
			                             						newStream.Write(
			                             							localBuffer.GetBuffer(),
			                             							packetLength + 0x10,
			                             							(int) localBuffer.Length - (packetLength + 0x10));
			                             					newStream.Seek(0, SeekOrigin.Begin);

			                             					localBuffer = newStream;
			                             				}

			                             				else // ASF data received, assume StreamingState, otherwise we don't know the locid in head reader state
			                             				{
			                             					localBuffer.Seek(0, SeekOrigin.Begin);
			                             					reader = new BinaryReader(localBuffer);

			                             					// Data packet header: a 32-bit location id, two
			                             					// single bytes, and a 16-bit total length that
			                             					// includes these 8 header bytes.
			                             					uint locationId = reader.ReadUInt32(); // location id
			                             					byte flags = reader.ReadByte();
			                             					byte length = reader.ReadByte();
			                             					ushort len = reader.ReadUInt16();

			                             					// A length below 8 cannot even cover the header. All
			                             					// buffered bytes are discarded and the error is
			                             					// reported.
			                             					if (len < 8)
			                             					{
			                             						localBuffer = new MemoryStream();
			                             						OnError("Invalid data packet length " + len);
			                             						break;
			                             					}

			                             					if (localBuffer.Length < len)
			                             					{
			                             						break;
			                             					}

			                             					// For example, len 1408 gives a 1400-byte payload,
			                             					// and the next packet starts at byte 1408.
			                             					byte[] streamData = new byte[len - 8];
			                             					Buffer.BlockCopy(
			                             						localBuffer.GetBuffer(), 8, streamData, 0, len - 8);

			                             					HandleData(locationId, streamData);

			                             					MemoryStream newStream = new MemoryStream();
			                             					newStream.Write(
			                             						localBuffer.GetBuffer(), len, (int)localBuffer.Length - len);
			                             					newStream.Seek(0, SeekOrigin.Begin);
			                             					localBuffer = newStream;
			                             				}
			                             			}
			                             		}
			                             	};
			eventQueue.QueueEvent(clientMessageEvent, 0);
		}

		public void OnRemoteDisconnected(string remote)
		{
			// Only the event is raised here. Stopping or resetting is left to subscribers.
			if (disconnectedHandlers != null)
			{
				disconnectedHandlers(this);
			}
		}
		#endregion

		private void EventLoop()
		{
			// The flag is checked only between HandleEvents calls, each given 500.
			while (eventLoopIsRunning)
				eventQueue.HandleEvents(500);
		}

		#region IDisposable Members

		/// <summary>
		/// Disposes the transport, stops the loop, and queues a logging event so the loop has work
		/// to run before it sees the cleared flag.
		/// </summary>
		public void Dispose()
		{
			if (transport != null)
			{
				transport.Dispose();
				transport = null;
			}

			eventLoopIsRunning = false;

			MmsEvent closeEvent = new MmsEvent();
			closeEvent.Handler = state =>
			                      	{
			                      		log.Debug("Disposing");
			                      	};
			eventQueue.QueueEvent(closeEvent, 0);

			// Waits up to 1000 ms for the loop to finish before aborting the thread.
			if (!eventLoopThread.Join(1000))
			{
				eventLoopThread.Abort();
			}
		}

		#endregion
	}
}
