/*
 * Tune moves playback from one channel to another in a fixed order. It first ends the old
 * channel's statistics and stops the base pipe. It then lets StreamSourceController pick a
 * streaming type, joins through the matching provider, saves the channel as the default and tells
 * observers and pages. Last, it opens a session if none is open and records channel statistics.
 * StopChannel undoes this, and also closes the session and removes the channel from the health
 * record. Pages added by OnFormReady receive every JsExec broadcast, and hasChannelChangeCompleted
 * blocks a new Tune until something sets it back to true.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;

using prironix;
using Pelbeza.Services;
using Pelbeza.SplitStream.Interfaces;

using Pelbeza.SplitStream.Provider;
using Pelbeza.StatisticsInterfaces;
using AnnealingStream;
using Pelbeza.Services.Statistics;

namespace Cyvidex
{
	/// <summary>
	/// Drives channel playback for the player pages. It tunes and stops channels through the
	/// inherited stream pipe and pushes state to every registered page through JsExec. It also
	/// queues session and channel statistics events and keeps the "cyvidex"/"main" health record up
	/// to date. It is COM-visible because OnFormReady registers it with each page as 'Controller'.
	/// </summary>
	[ComVisible(true)]
	public class PlayerController : Pelbeza.SplitStream.StreamPipe.SplitStreamPipe, IFormUIObserver, Pelbeza.SplitStream.StreamPipe.IMediaServerObserver, IProgramChannelManagerObserver
	{
        #region Channel event page logging stuff
        /// <summary>
        /// Set by SendStartChannelEvent and read by SendEndChannelEvent to get the channel
        /// duration.
        /// </summary>
        private int lastChannelStartEventTickCount;
        /// <summary>
        /// Set by SendStartSessionEvent and read by SendEndSessionEvent to get the session
        /// duration.
        /// </summary>
        private int lastSessionStartEventTickCount;        
        /// <summary>
        /// Shared statistics manager. Its "cyvidex"/"main" record is cast to a Hashtable and holds
        /// the "channel" and "stripes" entries.
        /// </summary>
        private static Pelbeza.Services.Statistics.StatisticsRecordManager sm = Pelbeza.Services.Statistics.StatisticsRecordManager.Instance;  
        #endregion
		/// <summary>
		/// Becomes true in OnError, and Connect or Disconnect set it back to false.
		/// </summary>
		public bool StreamFailed
		{
			get{return streamFailed;}
		}

		/// <summary>
		/// Pages are added in OnFormReady and removed in OnFormClosed. Every JsExec broadcast walks
		/// this list.
		/// </summary>
		private ArrayList forms = new ArrayList();	// the instances of IJsProxy
		/// <summary>
		/// Holds no duplicates or nulls (see AddObserver). Each observer is told of the new channel
		/// after Tune and of null after StopChannel.
		/// </summary>
		private ArrayList observers = new ArrayList();	//implement IPlayerControllerObserver
		/// <summary>
		/// Null when nothing is tuned. StopChannel and OnRemoveChannel set it back to null.
		/// </summary>
		private ProgramChannel activeChannel = null;
		/// <summary>
		/// Unlike activeChannel, it keeps its value through StopChannel; only OnRemoveChannel
		/// clears it.
		/// </summary>
		private ProgramChannel lastactiveChannel = null;

		/// <summary>
		/// With isMediaOpened, this makes "playingState" publish once per opened media: Tune clears
		/// isMediaOpened, OnPlayerIsOpened sets isMediaOpened true and firstPlaying false, and the
		/// next OnPlayerIsPlaying publishes and sets firstPlaying back to true.
		/// </summary>
		private bool	firstPlaying = true;
		private bool	isMediaOpened = false;

		private bool	streamFailed = false;

		// Fields for stripe iteration.	
		private int nStripeIteratorIndex = -1;
		/// <summary>
		/// Snapshot taken by ResetStripeIterator. It stays null until then, so call
		/// ResetStripeIterator before StepStripeIterator or StripeIteratorValue.
		/// </summary>
		private int[] stripeArray = null;

		/// <summary>
		/// Gate for Tune. While false, every Tune call returns at once.
		/// </summary>
		protected bool hasChannelChangeCompleted = true;

		public PlayerController(Node node) : base(node)
		{
			
		}

        /// <summary>
        /// Static, so all instances share it. While it is null, Tune, StopChannel and
        /// OnPlayerIsPlaying skip the channel events and publishes, but the session events still
        /// run.
        /// </summary>
        private static IStatisticsLog channelStats = null;
        public static IStatisticsLog ChannelStats
        {
            get { return PlayerController.channelStats; }
            set { PlayerController.channelStats = value; }
        }

		#region IPlayerController Members

		public string Name
		{
			get { return "PlayerController"; }
		}

		public ProgramChannel ActiveChannel
		{
			get	{ return activeChannel;}
		}

		public ProgramChannel LastActiveChannel
		{
			get	{ return lastactiveChannel;}
		}

		public bool HasRelayServer
		{
			get	  
			{
				// Asked of the comms provider on every read; nothing is cached.
				return Node.CommsProvider.HasRelayServer(Node.NodeId);
			}
			
		}

		public bool IsClientStreaming
		{
			set
			{
				// Write-only. The value is forwarded to the node's StripeJunction and is dropped
				// if the node returns null.
				StripeJunction stripeJunction = (StripeJunction)Node.GetApplication(new StripeJunction());            
				if (stripeJunction != null)
				{
					stripeJunction.IsClientStreaming = value;
				}
			}
		}

		public bool HasChannelChangeCompleted
		{
			get
			{
				return hasChannelChangeCompleted;
			}
			set
			{
				hasChannelChangeCompleted = value;
			}
		}

		public void SetHasChannelChangeCompleted(bool bComplete)
		{
			// Writes the same field as the HasChannelChangeCompleted setter.
			hasChannelChangeCompleted = bComplete;
		}

		public void AddObserver(IPlayerControllerObserver observer)
		{
			// Null and already-registered observers are ignored, so each observer is notified at
			// most once per change.
			if(observer != null && !observers.Contains(observer))
			{
				observers.Add(observer);
			}
		}

		public System.Collections.ArrayList Observers
		{
			// Returns the live list, so any change a caller makes changes who gets notified.
			get {return observers;}
		}

        #region Stats Logging Stuff

        /// <summary>
        /// Logs a start session event
        /// </summary>
        private void SendStartSessionEvent()
        {
            Pelbeza.Services.WebService.StartSessionEvent sessEvent = new Pelbeza.Services.WebService.StartSessionEvent();
            sessEvent.os_name = Environment.OSVersion.VersionString;
            sessEvent.os_version = "";
            sessEvent.player_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            sessEvent.node_identifier = Application.GetApplication().NodeId;
            sessEvent.time_stamp = Pelbeza.Sys.Net.NTPClockSingleton.Instance.Clock.UTC;
            sessEvent.session_identifier = Application.GetApplication().SessionId.ToString();
            try
            {
                // If the address lookup throws for any reason, ip_address stays unset and the
                // event is queued anyway.
                sessEvent.ip_address = ((URIAddress)this.pastryNode.Address).IPv4PublicEndPoint.Address.ToString();
            }
            catch (Exception)
            {
            }
            
            Application.GetApplication().StatsQueue.Add(sessEvent);
            // Called only after the start event has been queued.
            Application.GetApplication().ClearSession();
            lastSessionStartEventTickCount = System.Environment.TickCount;
        }

        /// <summary>
        /// Logs an end session event
        /// </summary>
        private void SendEndSessionEvent()
        {
            Pelbeza.Services.WebService.EndSessionEvent sessEvent = new Pelbeza.Services.WebService.EndSessionEvent();
            sessEvent.os_name = Environment.OSVersion.VersionString;
            sessEvent.os_version = "";
            sessEvent.player_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            sessEvent.node_identifier = Application.GetApplication().NodeId;
            sessEvent.time_stamp = Pelbeza.Sys.Net.NTPClockSingleton.Instance.Clock.UTC;
            sessEvent.session_identifier = Application.GetApplication().SessionId.ToString();
            // TickCount is in milliseconds, and integer division truncates. For example, start
            // 10,000 and now 75,500 give 65 seconds.
            sessEvent.duration = (System.Environment.TickCount - lastSessionStartEventTickCount) / 1000; //seconds
            sessEvent.auto_tweets = Application.GetApplication().NumAutoTweets;
            sessEvent.tweets = Application.GetApplication().NumManualTweets;
            try
            {
                sessEvent.ip_address = ((URIAddress)this.pastryNode.Address).IPv4PublicEndPoint.Address.ToString();
            }
            catch (Exception)
            {
            }
            
            Application.GetApplication().StatsQueue.Add(sessEvent);            
        }

        /// <summary>
        /// Logs a start channel event
        /// </summary>
        private void SendStartChannelEvent(string ChannelId, string ChannelName)
        {
            Pelbeza.Services.WebService.StartChannelEvent chanEvent = new Pelbeza.Services.WebService.StartChannelEvent();
            chanEvent.os_name = Environment.OSVersion.VersionString;
            chanEvent.os_version = "";
            chanEvent.player_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            chanEvent.channel_id = ChannelId;
            chanEvent.channel_name = ChannelName;
            try
            {
                chanEvent.ip_address = ((URIAddress)this.pastryNode.Address).IPv4PublicEndPoint.Address.ToString();
            }
            catch (Exception)
            {
            }
            chanEvent.node_identifier = Application.GetApplication().NodeId;
            chanEvent.time_stamp = Pelbeza.Sys.Net.NTPClockSingleton.Instance.Clock.UTC;
            chanEvent.session_identifier = Application.GetApplication().SessionId.ToString();
            Application.GetApplication().StatsQueue.Add(chanEvent);
            // Channel durations are measured from this mark.
            lastChannelStartEventTickCount = System.Environment.TickCount;
        }

        /// <summary>
        /// Logs an end channel event
        /// </summary>
        private void SendEndChannelEvent(string ChannelId, string ChannelName)
        {
            Pelbeza.Services.WebService.EndChannelEvent chanEvent = new Pelbeza.Services.WebService.EndChannelEvent();
            chanEvent.os_name = Environment.OSVersion.VersionString;
            chanEvent.os_version = "";
            chanEvent.player_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            chanEvent.channel_id = ChannelId;
            chanEvent.channel_name = ChannelName;

            //These map to media report back to server
            if (IsP2P)
            {
                // Stripe counts come from whichever assembler reports InUse. The peer and CDN
                // totals come from streamProvider.
                if (streamAssembler.InUse)
                {                    
                    chanEvent.whole_packets = (int)streamAssembler.StripesMonitor.TotalStripesReceived;
                    chanEvent.reconstructed_packets = (int)streamAssembler.StripesMonitor.TotalStripesRecovered;
                    chanEvent.missing_packets = (int)streamAssembler.StripesMonitor.TotalStripesLost;
                }
                else
                {
                    chanEvent.whole_packets = (int)streamAssembler_old.StripesMonitor.TotalStripesReceived;
                    chanEvent.reconstructed_packets = (int)streamAssembler_old.StripesMonitor.TotalStripesRecovered;
                    chanEvent.missing_packets = (int)streamAssembler_old.StripesMonitor.TotalStripesLost;
                }
                chanEvent.peer_packets = streamProvider.TotalPeerPackets;
                chanEvent.peer_bytes = streamProvider.TotalPeerBytes;
                chanEvent.cdn_packets = streamProvider.TotalCDNPackets;
                chanEvent.cdn_bytes = streamProvider.TotalCDNBytes;
            }
            else
            {
                // Outside P2P, only the MMS totals are reported, filed as CDN packets and bytes
                // and cast to int.
                chanEvent.cdn_packets = (int)mmsProvider.TotalPacketsSent;
                chanEvent.cdn_bytes = (int)mmsProvider.TotalBytesSent;
            }

            try
            {
                chanEvent.ip_address = ((URIAddress)this.pastryNode.Address).IPv4PublicEndPoint.Address.ToString();
            }
            catch (Exception)
            {
            }
            chanEvent.node_identifier = Application.GetApplication().NodeId;
            chanEvent.time_stamp = Pelbeza.Sys.Net.NTPClockSingleton.Instance.Clock.UTC;
            chanEvent.session_identifier = Application.GetApplication().SessionId.ToString();
            // Same rule as the session duration, for example 3,000 to 123,999 ms gives 120
            // seconds.
            chanEvent.duration = (System.Environment.TickCount - lastChannelStartEventTickCount) / 1000; //seconds
            Application.GetApplication().StatsQueue.Add(chanEvent);
        }

        #endregion

        private static string JsQuote(string value)
        {
            // Wraps a string as a single-quoted script literal. Backslashes are doubled first,
            // because doing it later would double the backslashes just added before quotes. For
            // example, a'b becomes 'a\'b', and null becomes ''.
            if (value == null)
                return "''";
            return "'" + value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n") + "'";
        }

        public void FadeOutVideo()
		{
			foreach(IJsProxy form in forms)
			{
				// The pages receive an empty-string argument.
				form.JsExec("FadeOutVideo", new object[] {""});
			}
		}

		public void Tune(string channelName, string treeServer, string cdnUrl, string poolUrl, string mediaProfile, double exponent)
		{
			// Returns without doing anything if the requested channel is already active or an
			// earlier change is still pending.
			if((activeChannel != null && activeChannel.ChannelId.Equals(channelName)) || !HasChannelChangeCompleted)
				return;
			// Unknown channel ids are ignored before any state changes.
			if(ProgramChannelManager.Instance.Channels[channelName] == null)
				return;

			isMediaOpened = false;

			//record the fact we're leaving
            if (activeChannel != null && channelStats != null)
            {
                // Queued before base.StopChannel, so the end event reads the provider counters
                // before the pipe is stopped.
                SendEndChannelEvent(activeChannel.ChannelId, activeChannel.ShortName);
                PlayerController.channelStats.Publish("leave", activeChannel.ChannelId);
            }
            
			// Calls the base directly, not this.StopChannel. A switch therefore leaves the session
			// open, keeps the health record and sends observers no null channel.
			base.StopChannel();

			// Tune never sets this back to true. StopChannel, the property setter or
			// SetHasChannelChangeCompleted must do it.
			HasChannelChangeCompleted = false;

			foreach(IJsProxy form in forms)
			{
				form.JsExec("setChannelName", new object[] {JsQuote(channelName)});
			}

			ProgramChannel newProgramChannel = (ProgramChannel)ProgramChannelManager.Instance.Channels[channelName];
			// The switch below reads streamingType after this call. A value no case matches joins
			// no provider.
			StreamSourceController.DecideStreamingSource(this, newProgramChannel);

			switch(streamingType)
			{
				case (StreamingType.P2PStreaming):
					streamProvider.JoinChannel(channelName, treeServer, cdnUrl, poolUrl, mediaProfile, exponent);
					break;
				case (StreamingType.DirectMMSStreaming):
					mmsProvider.JoinChannel(channelName, newProgramChannel.GetMMSServerURL, mediaProfile);
					break;
				case (StreamingType.FileStreaming):
					// The file path is built from the channel id, for example "news" gives
					// "Silverlight/Demo/Video/news.wmv".
					fileProvider.JoinChannel(channelName, "Silverlight/Demo/Video/" + channelName + ".wmv", mediaProfile);
					break;
			}

			activeChannel = newProgramChannel;
			lastactiveChannel = activeChannel;
			// The default channel is saved on every successful tune, before observers are told.
			Application.GetApplication().Settings.DefaultChannelId = lastactiveChannel.ChannelId;
			Application.GetApplication().Settings.Save();

			foreach(IPlayerControllerObserver observer in observers)
			{
				observer.OnChannelChanged(activeChannel);
			}

			foreach(IJsProxy form in forms)
			{
				form.JsExec("channelEPGChanged", new object[] {JsQuote(channelName)});
			}
            
            //if this is a new session then log a start session event
            if (Application.GetApplication().SessionId == System.Guid.Empty)
            {
                // A session opens only when none is open. StopChannel clears SessionId, so the
                // first tune after a stop opens a new one.
                Application.GetApplication().SessionId = System.Guid.NewGuid();
                SendStartSessionEvent();
            }
            if (channelStats != null)
            {
                SendStartChannelEvent(channelName, newProgramChannel == null ? "" : newProgramChannel.ShortName);
                PlayerController.channelStats.Publish("tune", channelName);
                Pelbeza.SplitStream.StreamPipe.SplitStreamPipe.log.Info("tune - " + channelName);
                Application.GetApplication().AutoTweet();
            }
            //Health monitoring record:
            Hashtable main = (Hashtable)sm.GetStatisticsRecord("cyvidex", "main");
            // The health record keeps the channel id until StopChannel removes it.
            main["channel"] = channelName;
		}

		public override void TuneChannel(ITuneRequest tuneRequest)
		{
			// Takes the fields out of the request and passes them to Tune in its parameter order.
			Tune(tuneRequest.GetChannelName, tuneRequest.GetTreeServer, tuneRequest.GetCDNUrl, tuneRequest.GetPoolServer, tuneRequest.GetMediaProfile, tuneRequest.GetExponent);
		}

		public override void StopChannel()
		{
			isMediaOpened = false;
			// Clears the Tune gate, so the next Tune is allowed even if this one was mid-change.
			HasChannelChangeCompleted = true;
            
            if(activeChannel != null&& channelStats != null)
            {
                SendEndChannelEvent(activeChannel.ChannelId, activeChannel.ShortName);
                PlayerController.channelStats.Publish("leave", activeChannel.ChannelId);
            }
            
			base.StopChannel();
            //if we are ending a session then log the end session event
            if (Application.GetApplication().SessionId != Guid.Empty)
            {
                // Sent only if a session is open, and then SessionId is reset so a later Tune
                // opens a new session.
                SendEndSessionEvent();
                Application.GetApplication().SessionId = Guid.Empty;                
            }

            //Remove channel from health monitoring
            Hashtable main = (Hashtable)sm.GetStatisticsRecord("cyvidex", "main");                
            main.Remove("channel");
			activeChannel = null;

			foreach(IPlayerControllerObserver observer in observers)
			{
				// Observers receive null here because activeChannel was just cleared.
				observer.OnChannelChanged(activeChannel);
			}
		}

		public void ResetStripeIterator()
		{	
			// Index -1 means the first StepStripeIterator moves to element 0. Reading Stripes here
			// also updates the health record.
			nStripeIteratorIndex = -1;
			stripeArray = Stripes;
		}

		public int StripeIteratorValue
		{
			get
			{
				// Returns -1 before the first step.
				if(nStripeIteratorIndex < stripeArray.Length && nStripeIteratorIndex >= 0)
				{
					return stripeArray[nStripeIteratorIndex];
				}
				return -1;
			}
		}

		public bool StepStripeIterator()
		{
			// With a length-3 array, steps go from -1 to 0, 1 and 2 and return true; the fourth
			// returns false and leaves the index at 2.
			if(nStripeIteratorIndex < stripeArray.Length - 1)
			{
				nStripeIteratorIndex++;
				return true;
			}
			return false;
		}

		public int PeerPackets
		{
			get
			{				
				// Read from streamProvider whatever the current streaming type. The three
				// properties below do the same.
				return streamProvider.TotalPeerPackets;
			}
		}

		public int CDNPackets
		{
			get
			{
				return streamProvider.TotalCDNPackets;
			}
		}

		public int PeerBytes
		{
			get
			{				
				return streamProvider.TotalPeerBytes;
			}
		}

		public int CDNBytes
		{
			get
			{
				return streamProvider.TotalCDNBytes;
			}
		}

		public int[] Stripes
		{
			get
			{
				//NOTE: Also updating health monitor here.
				int[] stripes;
				int hasStripeCounter = 0;
				stripes = GetAvailableStripes();
				for(int i = 0; i < stripes.Length; i++)
				{
					// Counts only entries equal to 2. For example, [2,0,2,1] stores 2 under
					// "stripes".
					hasStripeCounter += stripes[i] == 2 ? 1 : 0;
				}

				Hashtable main = (Hashtable)sm.GetStatisticsRecord("cyvidex", "main");
				main["stripes"] = hasStripeCounter;
				
				return stripes;
			}
		}

		public string Parents
		{
			get
			{
			
				StringBuilder parents = new StringBuilder();
				StripeJunction stripeJunction = (StripeJunction)(Node.GetApplication(new StripeJunction()));

				Hashtable nodeIdAddressBinds = new Hashtable();
				stripeJunction.GetParentNodeAddressBinds(ref nodeIdAddressBinds);
				TopicId[] topicIdArray;
				topicIdArray = new TopicId[nodeIdAddressBinds.Keys.Count];
				nodeIdAddressBinds.Keys.CopyTo(topicIdArray, 0);
				// Topic ids are sorted so the output order is stable. Each parent takes two lines:
				// CDN parents show their Url, and others show their address.
				Array.Sort(topicIdArray);
				foreach(TopicId topicId in topicIdArray)
				{
					if(((NodeIdAddressBind)nodeIdAddressBinds[topicId]).IsCDN)
					{
						parents.AppendFormat("Topic Id: {0}\nParent: {1}\n", topicId.ToString(), ((NodeIdAddressBind)nodeIdAddressBinds[topicId]).Url);
					}
					else
					{
						parents.AppendFormat("Topic Id: {0}\nParent: {1}\n", topicId.ToString(), ((NodeIdAddressBind)nodeIdAddressBinds[topicId]).GetAddress.ToString());
					}
				}
				return parents.ToString();
			}
		}

		public string Children
		{
			get
			{
				
				StringBuilder children = new StringBuilder();
				StripeJunction stripeJunction = (StripeJunction)(Node.GetApplication(new StripeJunction()));

				Hashtable nodeIdAddressBinds = new Hashtable();
				stripeJunction.GetChildrenNodeAddressBinds(ref nodeIdAddressBinds);
				TopicId[] topicIdArray;
				topicIdArray = new TopicId[nodeIdAddressBinds.Keys.Count];
				nodeIdAddressBinds.Keys.CopyTo(topicIdArray, 0);
				Array.Sort(topicIdArray);
				foreach(TopicId topicId in topicIdArray)
				{
					// Here each value is a list of binds. Each topic gets a header with the count,
					// then one address per line.
					ArrayList bindArray = (ArrayList)nodeIdAddressBinds[topicId];
					children.AppendFormat("Topic Id {0} #Children {1}\n", topicId.ToString(), bindArray.Count);
					foreach(NodeIdAddressBind bind in bindArray)
					{
						children.AppendFormat("{0}\n", bind.GetAddress.ToString());
					}
				}

				return children.ToString();
			}
		}

		//Form UI Observer
		public void OnFormReady(object sender, object state)
		{
			IJsProxy jsProxy = sender as IJsProxy;
			// Registers this object with the page under 'Controller' before adding the page to the
			// broadcast list.
			jsProxy.JsRegisterCOMObject("'Controller'", this);
			forms.Add(jsProxy);
		}

		public void OnFormClosed(object sender, object state)
		{
			IJsProxy jsProxy = sender as IJsProxy;
			// After this the page receives no more broadcasts.
			forms.Remove(jsProxy);
		}

		public void OnFormZoomed(object sender, object state)
		{
			
		}

		public void OnFormMuteChanged(object sender, object state)
		{
			
		}

		public void OnFormShown(object sender, object state)
		{
			
		}

		public void OnFormHidden(object sender, object state)
		{
			
		}

		public void OnFormWindowStateChanged(object sender, object state)
		{
			
		}

		public void OnFormSilverlightReady(object sender, object state)
		{
			
		}

		#endregion

		public void Connect(string serverUrl)
		{
			foreach(IJsProxy form in forms)
			{
				// The server URL is quoted with JsQuote before the play call, and any earlier
				// failure flag is cleared.
				form.JsExec("play", new object[] {JsQuote(serverUrl)});
			}
			streamFailed = false;
		}

		public void Disconnect()
		{
			foreach(IJsProxy form in forms)
			{
				form.JsExec("stop", new object[] {""});
			}
			streamFailed = false;
		}

		public void OnError(object sender, string state)
		{
			// The flag stays set until Connect or Disconnect runs.
			streamFailed = true;
			foreach(IJsProxy form in forms)
			{
				form.JsExec("StreamFailed", new object[] {""});
			}
		}

		public void OnNewChannel(ProgramChannel programChannel)
		{
			
		}

		public void OnRemoveChannel(string channelName)
		{
			// The removed channel's id is compared with both the active and the last-active channel.
			if(activeChannel != null && channelName == activeChannel.ChannelId)
			{
				activeChannel = null;
			}
			if(lastactiveChannel != null && channelName == lastactiveChannel.ChannelId)
			{
				lastactiveChannel = null;
			}
		}

		public void OnChannelCurrentProgramChanged(string channelName)
		{
			
		}

		public void OnPlayerIsOpened()
		{
			// Acts only on the first open after Tune or StopChannel cleared isMediaOpened.
			if(isMediaOpened == false)
			{
				firstPlaying = false;
				isMediaOpened = true;
			}
		}

		public void OnPlayerIsPlaying()
		{
            // Publishes only between an open and the first playing event, and only while
            // channelStats is set.
            if(firstPlaying == false && isMediaOpened == true && channelStats != null)
            {
                PlayerController.channelStats.Publish("tune", "playingState");
                Pelbeza.SplitStream.StreamPipe.SplitStreamPipe.log.Debug("tune - playingState");
                firstPlaying = true;
            }
		}
    }
}
