/*
 * Feeds one SplitStreamProvider into two stripe assemblers, a newer layered one and an older
 * channel-codec one, and keeps an MMS provider and a file provider beside them. Newer-style sinks
 * are attached to the new assembler and to both providers, while older-style sinks reach only the
 * old assembler. Every statistics property and GetAvailableStripes checks the new assembler's
 * InUse on each read and falls back to the old assembler when it is false. The IsP2P,
 * IsMMSStreaming and IsFileStreaming setters only record a mode. TuneChannel reads that mode
 * later, so the mode must be set before tuning, and changing it does not re-tune a channel already
 * joined.
 */
using System.Text;
using AnnealingStream;
using Pelbeza.SplitStream.Provider;
using MediaLib;
using Pelbeza.SplitStream.ChannelCodec;
using System.Collections;
using log4net;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Pelbeza.SplitStream.StreamPipe
{
    /// <summary>
    /// Channel controller that drives three sources (peer-to-peer, direct MMS, local file) and
    /// reports stripe statistics from whichever assembler is in use.
    /// </summary>
    [ComVisible(true)]
    public class SplitStreamPipe : IChannelController
    {
        /// <summary>
        /// The InUse flag of this assembler decides, on each read, which assembler the statistics
        /// and stripe queries come from.
        /// </summary>
        protected Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler streamAssembler;
        /// <summary>
        /// Fed by the same streamProvider as the new assembler; old-style sinks and stream
        /// observers attach only here.
        /// </summary>
        protected Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler streamAssembler_old;
        
        /// <summary>
        /// Joined only when TuneChannel runs in DirectMMSStreaming mode. Its packets go straight to
        /// the sinks added by AddAssemblerSink, not through either assembler.
        /// </summary>
        protected MMSProvider mmsProvider;
        protected FileProvider fileProvider = null;
        protected Pelbeza.SplitStream.Provider.SplitStreamProvider streamProvider = null;

        protected AnnealingStream.Node pastryNode = null;
        /// <summary>
        /// The explicit values 0, 1 and 2 are never used as numbers in this class; the enum is only
        /// compared and switched on.
        /// </summary>
        protected enum StreamingType { P2PStreaming = 0, DirectMMSStreaming = 1, FileStreaming = 2 };
        protected StreamingType streamingType = StreamingType.P2PStreaming;
        /// <summary>
        /// Holds one step of history, namely the mode before the last setter that was given true.
        /// For example, starting in P2P, IsMMSStreaming = true stores P2P, IsFileStreaming = true
        /// stores MMS, and IsFileStreaming = false restores MMS. A later IsMMSStreaming = false
        /// then restores MMS again, because prev still holds MMS.
        /// </summary>
        protected StreamingType prevStreamingType = StreamingType.P2PStreaming;
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Both assemblers listen to the same SplitStreamProvider; the statistics properties below
        /// read the new assembler when InUse is true and otherwise fall back to the old one.
        /// </summary>
        public SplitStreamPipe(AnnealingStream.Node node)
        {
            this.pastryNode = node;
            // The provider must exist before either assembler is built, because both call
            // ConnectSource with it.
            streamProvider = new SplitStreamProvider();
            // The old assembler is sized from shared parameter values: the ring buffer size, the
            // default stripe count and the collector offset.
            streamAssembler_old = new Pelbeza.SplitStream.ChannelCodec.SplitStreamAssembler
                (ChannelCodec.Parameters.ringBufferSize, Provider.Parameters.defaultNumberOfStripes,
                Pelbeza.SplitStream.ChannelCodec.Parameters.collectorOffset);
            streamAssembler_old.ConnectSource(streamProvider);


            streamAssembler = new Pelbeza.SplitStream.LayeredPacketizer.Client.SplitStreamAssembler();
            streamAssembler.ConnectSource(streamProvider);

            // A null node is accepted; the provider is then simply not registered with it.
            if (pastryNode != null)
                pastryNode.RegisterApplication(streamProvider);

            // These providers are not connected to any assembler; sinks are attached to them one
            // by one in AddAssemblerSink.
            mmsProvider = new MMSProvider();
            fileProvider = new FileProvider();
        }

        /// <summary>
        /// Returns the observer list of whichever assembler is in use at the moment of the call.
        /// Old-style sinks appear here only while the new assembler is not in use.
        /// </summary>
        public ArrayList AssemblerSinks
        {

            get
            {
                if (streamAssembler.InUse)
                    return streamAssembler.Observers;
                else
                    return streamAssembler_old.Observers;
            }


        }
        /// <summary>
        /// A new-style sink is attached to the new assembler and to both the MMS and file
        /// providers, so it receives packets whatever the streaming type.
        /// </summary>
        public void AddAssemblerSink(Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamAssemblerSink sink)
        {
            // The sink goes into all three places so that it keeps receiving packets after a
            // switch between P2P, MMS and file modes without being added again.
            streamAssembler.AddObserver(sink);
            mmsProvider.AddObserver(sink);
            fileProvider.AddObserver(sink);
        }


        /// <summary>
        /// Mirrors AddAssemblerSink by detaching the sink from the same three sources.
        /// </summary>
        public void RemoveAssemblerSink(Pelbeza.SplitStream.LayeredPacketizer.Client.ISplitStreamAssemblerSink sink)
        {
            streamAssembler.RemoveObserver(sink);
            mmsProvider.RemoveObserver(sink);
            fileProvider.RemoveObserver(sink);
        }

        /// <summary>
        /// Old-style sinks get data only through the P2P path, because they are never added to the
        /// MMS or file providers.
        /// </summary>
        public void AddOldAssemblerSink(Pelbeza.SplitStream.ChannelCodec.ISplitStreamAssemblerSink sink)
        {
            streamAssembler_old.AddObserver(sink);
        }
        /// <summary>
        /// Stream observers are a separate list on the old assembler from its assembler sinks.
        /// </summary>
        public void AddOldStreamObserver(Pelbeza.SplitStream.ChannelCodec.IStreamObserver observer)
        {
            streamAssembler_old.AddStreamObserver(observer);
        }


       

       

        /// <summary>
        /// Overload for old-style sinks; it only detaches from the old assembler.
        /// </summary>
        public void RemoveAssemblerSink(Pelbeza.SplitStream.ChannelCodec.ISplitStreamAssemblerSink sink)
        {
            streamAssembler_old.RemoveObserver(sink);
        }


        public AnnealingStream.Node GetNode
        {
            get { return this.pastryNode; }
        }

        public Pelbeza.SplitStream.Provider.SplitStreamProvider GetStreamProvider
        {
            get { return streamProvider; }
        }

        /// <summary>
        /// Each statistics getter chooses its assembler on every call. Two reads made on either
        /// side of a change in InUse can therefore come from different monitors.
        /// </summary>
        public int AverageInterStripesDelay
        {
            get
            {
                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.AverageInterStripesDelay;
                else
                    return streamAssembler_old.StripesMonitor.AverageInterStripesDelay;
            }
        }

        public float AverageReceivedStripes
        {
            get {

                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.AverageReceived;
                else
                    return streamAssembler_old.StripesMonitor.AverageReceived; }
        }

        public float AverageRecoveredStripes
        {
            get
            {

                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.AverageRecovered;
                else
                    return streamAssembler_old.StripesMonitor.AverageRecovered;
            }
        }

        public float AverageLostStripes
        {
            get
            {

                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.AverageLost;
                else
                    return streamAssembler_old.StripesMonitor.AverageLost;
            }
        }
        public float AverageDroppedStripes
        {
            get
            {

                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.AverageDropped;
                else
                    return streamAssembler_old.StripesMonitor.AverageDropped;
            }
        }

        /// <summary>
        /// The totals are turned into strings with the default ToString, so no rounding or
        /// separators are added.
        /// </summary>
        public string TotalStripesReceieved
        {
            get
            {

                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.TotalStripesReceived.ToString();
                else
                    return streamAssembler_old.StripesMonitor.TotalStripesReceived.ToString();
            }
        }

        public string TotalStripesRecovered
        {
            get
            {
                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.TotalStripesRecovered.ToString();
                else
                    return streamAssembler_old.StripesMonitor.TotalStripesRecovered.ToString();
            }
        }

        public string TotalStripesLost
        {
            get
            {
                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.TotalStripesLost.ToString();
                else
                    return streamAssembler_old.StripesMonitor.TotalStripesLost.ToString();
            }
        }

        public string TotalStripesDropped
        {
            get
            {
                if (streamAssembler.InUse)
                    return streamAssembler.StripesMonitor.TotalStripesDropped.ToString();
                else
                    return streamAssembler_old.StripesMonitor.TotalStripesDropped.ToString();
            }
        }
        /// <summary>
        /// Joins the per-stripe average latencies into a comma-separated list with no trailing
        /// comma, each rounded with "N0", for example 12.6 and 40.2 give "13,40". An empty array
        /// gives an empty string.
        /// </summary>
        public string AverageStripeLatencies
        {
            get
            {
                // The array comes from the chosen monitor; its length sets how many values the
                // string has.
                double[] allStripeValues;
                if (streamAssembler.InUse)
                    allStripeValues = streamAssembler.StripesMonitor.AverageStripeLatencies;
                else
                    allStripeValues = streamAssembler_old.StripesMonitor.AverageStripeLatencies;

                StringBuilder returnStr = new StringBuilder();
                for(int i=0;i<allStripeValues.Length;i++)
                {
                    // "N0" uses the current culture, so a value such as 1234.4 also gets a group
                    // separator (for example "1,234" under an English culture), which mixes with
                    // the list's own commas.
                    returnStr.Append(allStripeValues[i].ToString("N0"));
                    // A comma goes after every element except the last. With three values, commas
                    // follow indexes 0 and 1 only.
                    if(i!=allStripeValues.Length-1)
                    {
                        returnStr.Append(",");
                    }
                }
                return returnStr.ToString();
            }
        }
        /// <summary>
        /// Same format as AverageStripeLatencies, but the integer values are written without
        /// rounding.
        /// </summary>
        public string PeakStripeLatencies
        {
            get
            {
                int[] allStripeValues;
                if (streamAssembler.InUse)
                    allStripeValues = streamAssembler.StripesMonitor.PeakStripeLatencies;
                else
                    allStripeValues = streamAssembler_old.StripesMonitor.PeakStripeLatencies;

                StringBuilder returnStr = new StringBuilder();
                for (int i = 0; i < allStripeValues.Length; i++)
                {
                    returnStr.Append(allStripeValues[i].ToString());
                    if (i != allStripeValues.Length - 1)
                    {
                        returnStr.Append(",");
                    }
                }
                return returnStr.ToString();
            }
        }
        /// <summary>
        /// Uses the same joining as PeakStripeLatencies, reading the current latencies instead of
        /// the peaks.
        /// </summary>
        public string CurrentStripeLatencies
        {
            get
            {
                int[] allStripeValues;
                if (streamAssembler.InUse)
                    allStripeValues = streamAssembler.StripesMonitor.CurrentStripeLatencies;
                else
                    allStripeValues = streamAssembler_old.StripesMonitor.CurrentStripeLatencies;

                StringBuilder returnStr = new StringBuilder();
                for (int i = 0; i < allStripeValues.Length; i++)
                {
                    returnStr.Append(allStripeValues[i].ToString());
                    if (i != allStripeValues.Length - 1)
                    {
                        returnStr.Append(",");
                    }
                }
                return returnStr.ToString();
            }
        }


        /// <summary>
        /// All three providers are left first, so only the one chosen by streamingType is joined
        /// afterwards.
        /// </summary>
        public virtual void TuneChannel(Pelbeza.SplitStream.Interfaces.ITuneRequest tuneRequest)
        {
            // Stop previous streaming if any
            streamProvider.LeaveChannel();
            // All providers are left even if only one was joined, so tuning never leaves a
            // previous source running after a mode change.
            mmsProvider.LeaveChannel();
            fileProvider.LeaveChannel();

            // No default branch exists, so a streamingType value outside the three named cases
            // would leave every provider stopped.
            switch (streamingType)
            {
                case StreamingType.P2PStreaming:
                    // P2P joining needs the tree server, CDN URL, pool server and exponent from
                    // the request, none of which the other modes use.
                    streamProvider.JoinChannel(

                       tuneRequest.GetChannelName,

                       tuneRequest.GetTreeServer,
                       tuneRequest.GetCDNUrl,
                       tuneRequest.GetPoolServer,
                       tuneRequest.GetMediaProfile,
                       tuneRequest.GetExponent);
                    break;


                case StreamingType.DirectMMSStreaming:


                    // MMS joining takes the server URL from the request instead of any P2P
                    // infrastructure.
                    mmsProvider.JoinChannel(
                        tuneRequest.GetChannelName,
                        tuneRequest.GetMMSServerURL,                        
                        tuneRequest.GetMediaProfile);

                    break;


                // The file path is relative and built from the channel name, for example channel
                // "news" gives "Silverlight/tv/news.wmv".
                case StreamingType.FileStreaming:

                    fileProvider.JoinChannel(
                        
                        tuneRequest.GetChannelName,
                        "Silverlight/tv/"+tuneRequest.GetChannelName+".wmv",                       
                        tuneRequest.GetMediaProfile);
                    break;
            }


        }
        /// <summary>
        /// Leaves all three providers but keeps streamingType, so the next TuneChannel joins in the
        /// same mode.
        /// </summary>
        public virtual void StopChannel()
        {
            // Stop previous streaming if any
            streamProvider.LeaveChannel();
            mmsProvider.LeaveChannel();
            fileProvider.LeaveChannel();
        }
         

        /// <summary>
        /// Reports stripes from the assembler in use, like the statistics properties.
        /// </summary>
        public int[] GetAvailableStripes()
        { 
            if (streamAssembler.InUse)
                return streamAssembler.GetAvailableStripes();
            else
                return streamAssembler_old.GetAvailableStripes();
        }

        /// <summary>
        /// Returns the same node as GetNode.
        /// </summary>
        public AnnealingStream.Node Node
        {
            get { return this.GetNode; }
        }

        /// <summary>
        /// Setting true remembers the current type so that setting false can restore it. Setting
        /// false only restores the remembered type, even when P2P was not the current mode.
        /// pastryNode must be non-null here.
        /// </summary>
        public bool IsP2P
        {
            get
            {

                return streamingType == StreamingType.P2PStreaming;
            }
            set
            {
                // Setting true twice overwrites the history with P2P itself. For example, from
                // MMS, the first true stores MMS and the second stores P2P, so a later false stays
                // in P2P.
                if (value)
                {
                    prevStreamingType = streamingType;
                    streamingType = StreamingType.P2PStreaming;
                   
                    // The lookup passes a fresh instance to find the registered StripeJunction.
                    // P2P mode clears its IsClientStreaming flag.
                    StripeJunction stripeJunction = (StripeJunction)pastryNode.GetApplication(new StripeJunction());
                    // GetApplication can return null when no StripeJunction is registered; the
                    // flag is then left unchanged.
                    if (stripeJunction != null)
                    {
                        stripeJunction.IsClientStreaming = false;
                    }

                    

                }
                else
                    streamingType = prevStreamingType;

            }
        }
        public bool IsMMSStreaming
        {
            get { return streamingType == StreamingType.DirectMMSStreaming; }
            set
            {
                if (value)
                {
                    prevStreamingType = streamingType;
                    streamingType = StreamingType.DirectMMSStreaming;


                    // MMS mode sets IsClientStreaming on the StripeJunction; the file-streaming
                    // setter does not change it.
                    StripeJunction stripeJunction = pastryNode != null ? (StripeJunction)pastryNode.GetApplication(new StripeJunction()) : null;
                    // The junction is null either when there is no node or when no StripeJunction
                    // is registered, and both cases skip the flag.
                    if (stripeJunction != null)
                    {
                        stripeJunction.IsClientStreaming = true;
                    }
                    

                }
                else
                    streamingType = prevStreamingType;
            }


        }

        /// <summary>
        /// Needs neither pastryNode nor the StripeJunction. Switching to file mode therefore works
        /// even when the pipe was built with a null node.
        /// </summary>
        public bool IsFileStreaming
        {
            get { return streamingType == StreamingType.FileStreaming; }
            set
            {
                // Uses the same one-step history as the other two setters, so any of them set to
                // false restores whatever was stored last.
                if (value)
                {
                    prevStreamingType = streamingType;
                    streamingType = StreamingType.FileStreaming;
                }
                else
                    streamingType = prevStreamingType;
            }
        }
    }
}
