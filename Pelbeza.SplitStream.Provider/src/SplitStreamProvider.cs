using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using log4net;

using AnnealingStream;

using Pelbeza.SplitStream.Interfaces;
using Pelbeza.SplitStream.LayeredPacketizer;
using Pelbeza.SplitStream.LayeredPacketizer.Client;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.Services;
using Pelbeza.Services.Statistics;
using Pelbeza.Configuration;
using Pelbeza.Sys.FastSerializer;
using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.SplitStream.Provider
{
	public class MemberInfo
	{
		public int totalBytesSent;
		public int bitrateOut;
		public int subscribedAt;
	}

	public class SplitStreamSpareCapacityMonitor
	{
		public bool inGroup;
	}

#if !(PocketPC || Smartphone || WindowsCE || MONOTOUCH)
	[ComVisible(true)]
#endif
	public class SplitStreamProvider : Application, Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamProvider,
		Pelbeza.SplitStream.Interfaces.ISplitStreamProvider, AnnealingStream.ISSProvider
	{
		private static readonly ILog log = 
			LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static string applicationName = "SplitStreamApplication";
		public static int inbound = Parameters.defaultNumberOfStripes;

		public Node state;

		public static int[] outChannels = null;
		public static int[] inChannels = null;

		public static Random rand = new Random( DateTime.Now.Second );

		ArrayList sinks = new ArrayList();
		Hashtable forwarded = new Hashtable();
		StatisticsRecordManager sm = StatisticsRecordManager.Instance;
		private string tempMediaProfile;
		private string currentChannelName = "";
		private string currentMediaProfile = "";

		private static IStatisticsLog welroliaStreamStats = null;
		private static IStatisticsLog channelStats = null;

		public static bool readFile = false;
		private static IStatisticsLog channelStatsLog = null;

		public static IStatisticsLog WelroliaStreamStats
		{
			get { return welroliaStreamStats; }
			set { welroliaStreamStats = value; }
		}

		public static IStatisticsLog ChannelStats
		{
			get 
			{
				return channelStats;
			}
			set
			{	
				channelStats = value; 
			}
		}
		public virtual string GetName()
		{
			return "SplitStreamApplication";
		}



		public void SetNode(Node node)
		{

			this.state = node;
			node.RegisterApplication(this.stripeJunction);
		}

		private bool rejoinHandlerSet = false;
		private Hashtable schannelStats = new Hashtable();

		public ChannelDescriptionEx channel;
		StripeJunction stripeJunction = new StripeJunction();
		private bool firstSplitEvent = false;

		public SplitStreamProvider()
		{
			stripeJunction.Provider = this;
			String configPath = Assembly.GetEntryAssembly().GetName().Name + "/configuration/node";
			stripeJunction.Capacity = AppConfig.GetConfig.ReadInt32(configPath + "/outdegree", Consts.DEFAULT_CAPACITY);
		}

		public void ReceivedSplitEvent(byte[] serializedSplitEvent, TopicId topicId, string appName)
		{
			MemoryStream ms = new MemoryStream(serializedSplitEvent);
			FastFormatter ff = new FastFormatter();
			SplitEvent ev = (SplitEvent)ff.Deserialize(ms);

			PublishEvent e1 = new PublishEvent(topicId, ev);
			e1.ApplicationId = appName;
			state.InternalEventDelay(e1, 0, this);
		}

		#region test code

		public void RejoinHandler(bool connected)
		{
			if (connected)
			{
				stripeJunction.IsClientStreaming = false;
			}
			else
			{
				stripeJunction.IsClientStreaming = true;
			}
		}

		public static IStatisticsLog ChannelStatsLog
		{
			set 
			{
				channelStatsLog = value;
			}
			get
			{
				return channelStatsLog;
			}
		}
		#endregion

		public virtual void JoinChannel(string channelName, string treeBuilderUrl, string cdnUrl, string poolUrl, double exponent)
		{
			JoinChannel(channelName, treeBuilderUrl, cdnUrl, poolUrl, currentMediaProfile, exponent);
		}

		#region TestChannelChangeCrash()
		/// <summary>
		/// The reason for this code is that the Node.HandleSAP() function calls
		/// JoinChannel() which calls assembler.OnChannelChange() which throws
		/// an exception THEN lowers messageLock which the Dispose() function
		/// depends on.
		/// </summary>
		
		private void TestChannelChangeCrash()
		{
			foreach( object o in sinks )
			{
				if ( o.GetType() == typeof( Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler ) )
				{
					Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler 
						ssAssembler = ( Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler )o;
					ssAssembler.OnChannelChanged(tempMediaProfile);
				}
				else
				{
					Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler cssAssembler =
						(Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler)o;
					cssAssembler.OnChannelChanged(tempMediaProfile);
				}
			}
		}
		#endregion

		public void SetPublisherChannel( ChannelDescriptionEx channel )
		{
			this.channel = channel;
		}

		public virtual void JoinChannel(string channelName, string treeBuilderUrl, string cdnUrl, string poolUrl, string mediaProfile,  double exponent)
		{
				String configPath = Assembly.GetEntryAssembly().GetName().Name + "/configuration/node";
				poolUrl = AppConfig.GetConfig.ReadString(configPath + "/pooloverride", poolUrl);

				if (!rejoinHandlerSet)
				{
					state.CommsProvider.SetOnNetworkRejoinHandler( new NetworkRejoinEventHandler(RejoinHandler) );
					rejoinHandlerSet = true;
				}

				currentChannelName = channelName;
				currentMediaProfile = mediaProfile;

				tempMediaProfile = mediaProfile;
				channel = new ChannelDescriptionEx(channelName, treeBuilderUrl, cdnUrl, poolUrl, exponent);

				foreach( object o in sinks )
				{
					if ( o.GetType() == typeof( Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler ) )
					{
						Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler 
							ssAssembler = ( Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler )o;
						ssAssembler.OnChannelChanged(mediaProfile);
					}
					else
					{
						Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler cssAssembler =
							(Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler)o;
						cssAssembler.OnChannelChanged(mediaProfile);
					}
				}

				firstSplitEvent = false;
				
				for (int x=0; x < channel.NumberOfStripes; x++)
				{

					TopicId id = channel.GetStripeId(x);
					id.PoolUrl = this.channel.PoolUrl;
					id.Exponent = this.channel.Exponent;
					id.CDNUrl = channel.CDNUrl;
					id.ChannelShortName = channelName;
					stripeJunction.RegisterForStripe(id); 
				}

				if ( !schannelStats.Contains( channelName) )
					schannelStats.Add( channelName, new SplitStreamChannelMonitor( channelName,channel.NumberOfStripes ) );
				else
					( ( SplitStreamChannelMonitor )schannelStats[ channelName ] ).Reset();

		}

		public void LeaveChannel()
		{
			if (this.channel != null)
			{
				for (int x=0; x < this.channel.NumberOfStripes; x++)
				{
					TopicId id = this.channel.GetStripeId(x);
					id.PoolUrl = this.channel.PoolUrl;
					id.Exponent = this.channel.Exponent;
					id.CDNUrl = this.channel.CDNUrl;
					id.ChannelShortName = this.currentChannelName;
					stripeJunction.DeRegisterForStripe(id);
				}
			}
			this.channel = null;
			ResetPacketCounters();
		}

		

		public void SetTopicHeartBeatsHACK(NodeIdAddressBind from)
		{
			stripeJunction.SetTopicHeartBeatsHACK(from);
		}

		public void AddForwarded(TopicId topic, SplitEvent ev)
		{
			ArrayList forw = (ArrayList)forwarded[topic];
			if (forw == null)
			{
				forw = new ArrayList();
				forwarded.Add(topic, forw);
			}
			forw.Add(ev.time);
			if (forw.Count > Parameters.forwardedPacketsCacheSize)
			{
				forw.RemoveAt(0);
			}
		}

		public bool Forwarded(TopicId topic, SplitEvent ev)
		{		
			try
			{
				ArrayList forw = (ArrayList)forwarded[topic];
				if (forw == null) return false;

				return forw.Contains(ev.time);
			}
			catch (Exception e)
			{
				log.Debug("Error in Forwarded: ",e);
			}
			return false;
		}

		public void Forward(int stripeId, long timestamp, int priority, byte[] payload)
		{
			SplitEvent ev = new SplitEvent(timestamp, (byte) stripeId);
			ev.priority = (byte)priority;
			ev.payload = payload;

			Forward(channel.GetStripeId(stripeId), ev);
		}


		public void Forward(TopicId topicId, SplitEvent ev)
		{
			if (topicId == null) return;

			if (!Forwarded(topicId, ev)) 
			{
				PublishEvent e = new PublishEvent(topicId, ev);
				stripeJunction.Forward(this, topicId, e);
				AddForwarded(topicId, ev);
			}
		}


		public void AddSplitStreamSink(Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamSink sink)
		{
			sinks.Add(sink);
		}

		public void AddSplitStreamSink( Pelbeza.SplitStream.Interfaces.ISplitStreamSink sink )
		{
			sinks.Add( sink );
		}

		protected int totalCDNPackets = 0;
		protected int totalCDNBytes = 0;
		protected int totalPeerPackets = 0;
		protected int totalPeerBytes = 0;

		public void ReceivedMessage(object e, TopicId t, NodeIdAddressBind source)
		{
			SplitEvent ev = (SplitEvent) e;

			if (ev.payload == null)
			{
				Console.WriteLine("Event with null payload received. Discarding");
				return;
			}
			else if (ev.payload.Length == 0)
			{
				Console.WriteLine("Event with empty payload received. Discarding");
				return;
			}
			else if ((ev.priority < 1) || (ev.priority > Parameters.defaultNumberOfStripes ))
			{
				Console.WriteLine("Event with wrong priority received. Discarding. Priority=" + ev.priority);
				return;
			}

			if (!firstSplitEvent && channelStatsLog != null)
			{
				channelStatsLog.Publish("tune", "firstSplitEvent");
				log.Info("tune - firstSplitEvent");
				firstSplitEvent = true;
			}
		
			//Change here to support different packtizers
			if ( ev.payload[0] == 0x82 || ( ev.payload.Length > 1 && ev.payload[1] == 0x00 ) )
			{
				foreach( object o in sinks )
				{
					if ( o.GetType() == typeof( Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler ) )
					{
						Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler
							assembler = ( Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler )o;
						assembler.StripePacketReceived( ( int ) ev.stripenum, (int) ev.priority, ev.time, ev.payload );
						assembler.InUse = true;
					}
					else
					{
						Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler
							assembler = ( Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler )o;
						assembler.InUse = false;			
					}
				}
			}
			else
			{
				foreach( object o in sinks )
				{
					if ( o.GetType() == typeof( Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler ) )
					{
						Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler
							assembler = ( Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler )o;
						assembler.StripePacketReceived( ev.payload , ( int )ev.time, ( int ) ev.stripenum );
						assembler.InUse = true;
					}
					else
					{
						Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler
							assembler = ( Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler )o;
						assembler.InUse = false;
					}
				}
			}
		}

		public int TotalCDNPackets
		{
			get { return totalCDNPackets; }
		}

		public int TotalCDNBytes
		{
			get { return totalCDNBytes; }
		}

		public int TotalPeerPackets
		{
			get { return totalPeerPackets; }
		}

		public int TotalPeerBytes
		{
			get { return totalPeerBytes; }
		}

		internal void ResetPacketCounters()
		{
			totalPeerPackets = 0;
			totalPeerBytes = 0;
			totalCDNPackets = 0;
			totalCDNBytes = 0;
		}

		public void RecordPayloadStats( byte[] payload, TopicId topicId )
		{
			Topic topic = stripeJunction.Topics.GetTopic(topicId);
			if (topic != null && topic.CurrentParent != null)
			{ 
				if (topic.CurrentParent.IsCDN)
				{
					if (Int32.MaxValue - totalCDNPackets > 1) totalCDNPackets += 1;
					if (Int32.MaxValue - totalCDNBytes > payload.Length) totalCDNBytes += payload.Length;
				}
				else
				{
					if (Int32.MaxValue - totalPeerPackets > 1) totalPeerPackets += 1;
					if (Int32.MaxValue - totalPeerBytes > payload.Length) totalPeerBytes += payload.Length;
				}
			}
		}
	}
}
