using System;
using log4net;
using System.Reflection;
using System.Threading;
using WindowsMediaLib;
using DirectShowLib;
using System.Security;
using System.Runtime.InteropServices;
using System.Collections;
using Pelbeza.SplitStream.LayeredPacketizer.Client;
using Pelbeza.StatisticsInterfaces;

namespace Pelbeza.SplitStream.LayeredPacketizer.Common
{
    public class VideoMonitorException : Exception {
        public VideoMonitorException (string msg) : base( msg ) { }
    }

    /// <summary>
    /// Connects a Windows Media reader to the local MMS stream and feeds samples to
    /// WMReaderCallback for frame-loss estimation.
    /// </summary>
    public class VideoMonitoring : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        IWMReader reader;
        IWMReaderAdvanced advReader;
        IWMProfile profile;
        SplitStreamAssembler AssemblerParent = null;
        string CurrentMediaProfile = null;

        public VideoMonitoring(SplitStreamAssembler Assembler, string MediaProfile )
        {
            AssemblerParent = Assembler;
            CurrentMediaProfile = MediaProfile;
            VideoMonitoringStart();
        }

        private void VideoMonitoringStart()
        {
            wmThread = new Thread(WmStartThread);
            wmThread.Start();
        }

        public void VideoMonitoringRestart()
        {
            ReleaseMonitor();
            VideoMonitoringStart();
        }

        /// <summary>
        /// Waits 1 s before each attempt and tries at most 10 times; any failed attempt, COM errors
        /// included, triggers a retry.
        /// </summary>
        private void WmStartThread() { 
            bool fail = true;
            int tries = 0;
            while (fail && tries < 10)
            {
                Thread.Sleep(1000);
                try
                {
                    tries++;
                    TryStartVideoMonitor();
                    fail = false;
                }
                catch (Exception e)
                {
                    fail = true;
                    log.Info("Startup try number " + tries + " of VideoMonitoring failed with exception: ", e);
                    ReleaseMonitor();
                }
            }

            if (tries >= 10)
            {
                log.Error("VideoMonitoring failed to start after 10 tries");
            }
        }

        /// <summary>
        /// Released fields are not nulled, so a later release after a restart can hit an already
        /// released object.
        /// </summary>
        private void ReleaseMonitor()
        {
            if (null != profile)
            {
                if (Marshal.IsComObject(profile))
                    Marshal.ReleaseComObject(profile);
            }
            if (null != advReader)
            {
                if (Marshal.IsComObject(advReader))
                    Marshal.ReleaseComObject(advReader);
            }
            if (null != reader)
            {
                if (Marshal.IsComObject(reader))
                    Marshal.ReleaseComObject(reader);
            }
        }

        private void TryStartVideoMonitor()
        {
            string mediaUrl = "mms://localhost:4444/";
            int hr = WindowsMediaLib.WMUtils.WMCreateReader(IntPtr.Zero, Rights.Playback, out reader);
            string msg = WindowsMediaLib.WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            advReader = reader as IWMReaderAdvanced;

            WMReaderCallback readerCallback = new WMReaderCallback();
            hr = reader.Open(mediaUrl, readerCallback, IntPtr.Zero);
            msg = WindowsMediaLib.WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            readerCallback.AssemblerParent = AssemblerParent;
            readerCallback.CurrentMediaProfile = CurrentMediaProfile;
            readerCallback.MonitorParents = this;

            // Fixed wait so the reader has opened the stream before the profile is queried.
            Thread.Sleep(5000);

            // Manual selection is required for SetReceiveStreamSamples to deliver compressed
            // samples to OnStreamSample.
            advReader.SetManualStreamSelection(true);
            profile = advReader as IWMProfile;

            int numStreams = 0;
            hr = profile.GetStreamCount(out numStreams);
            msg = WindowsMediaLib.WMError.GetErrorText(hr);
            DsError.ThrowExceptionForHR(hr);

            if (0 == numStreams)
            {
                throw new VideoMonitorException("No stream were detected on the port 4444, the VideoMonitor will fail");
            }

            for (int i = 0; i < numStreams; i++)
            {
                IWMStreamConfig wmsConfig = null;
                hr = profile.GetStream(i, out wmsConfig);
                msg = WindowsMediaLib.WMError.GetErrorText(hr);
                DsError.ThrowExceptionForHR(hr);

                short wmssn = 0;
                hr = wmsConfig.GetStreamNumber(out wmssn);
                msg = WindowsMediaLib.WMError.GetErrorText(hr);
                DsError.ThrowExceptionForHR(hr);

                Guid wmsType;
                hr = wmsConfig.GetStreamType(out wmsType);
                msg = WindowsMediaLib.WMError.GetErrorText(hr);
                DsError.ThrowExceptionForHR(hr);
                if (null == readerCallback.StreamMap)
                {
                    readerCallback.StreamMap = new Hashtable(numStreams);
                }
                // Maps stream number to media type so OnStreamSample can tell audio from video; a
                // duplicate stream number throws.
                readerCallback.StreamMap.Add(wmssn, wmsType);

                hr = advReader.SetReceiveStreamSamples(wmssn, true);
                msg = WindowsMediaLib.WMError.GetErrorText(hr);
                DsError.ThrowExceptionForHR(hr);
            }

            hr = reader.Start((long)0, (long)0, (float)1, IntPtr.Zero);
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Aborting the thread may interrupt a startup attempt midway.
        /// </summary>
        public void Dispose()
        {
            ReleaseMonitor();
            if (null != wmThread)
            {
                wmThread.Abort();
            }
            wmThread = null;
        }
        private Thread wmThread = null;
    }


    /// <summary>
    /// Receives compressed samples, tracks expected video timestamps to estimate lost I, P and B
    /// frames, and restarts monitoring after a large timing gap.
    /// </summary>
    public class WMReaderCallback : WindowsMediaLib.IWMReaderCallback, WindowsMediaLib.IWMStatusCallback, WindowsMediaLib.IWMReaderCallbackAdvanced
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        // for static stats
        static IStatisticsLog statsLog = null;
        static bool isStatsSubscribed = false;

        public Hashtable StreamMap = null;
        private long ExpectedTimeStampVideo = -1;
        private int FramePositionInGop = 0;
        public SplitStreamAssembler AssemblerParent = null;
        public string CurrentMediaProfile = null;
        public VideoMonitoring MonitorParents = null;
        private static int NbIframeLostEstimated = 0;
        private static int NbPframeLostEstimated = 0;
        private static int NbBframeLostEstimated = 0;
        DateTime LastGoodFrameReceivedTime = DateTime.Now;

        private int LastIPosition = -1;
        private int IDistance = -1;
        private int LastReceivedFrame = -1;
        private int GOPStruct = -1;

        public static IStatisticsLog videoStatsLog
        {
            get { return statsLog; }
            set { statsLog = value; }
        }

        /// <summary>
        /// Native helper returning a picture type for a compressed sample: 1 I, 2 P, 3 B, matching
        /// Parameters.
        /// </summary>
        [DllImport("asfTxC.dll", EntryPoint = "?pict_type_fun@@YAHPAEH@Z")]
        public static extern int pict_type_fun(IntPtr dBuffer, uint length);

        /// <summary>
        /// Any failing status code is thrown back into the reader.
        /// </summary>
        public int OnStatus(Status Status, int hr, AttrDataType dwType, byte[] pValue, IntPtr pvContext)
        {
            DsError.ThrowExceptionForHR(hr);
            return 0;
        }

        public int OnSample(int dwOutputNum, long cnsSampleTime, long cnsSampleDuration, int dwFlags, INSSBuffer pSample, IntPtr pvContext)
        {
            log.Warn("VideoMonitoring received an uncompressed sample. Only compressed samples are expected");
            throw new Exception("An uncompressed sample has been received. Only compressed samples are expected");
        }

        /// <summary>
        /// Report methods are read-and-reset; a null return means nothing is published for the
        /// period.
        /// </summary>
        private object ReportIframeLostEstimated(string valueName)
        {
            int retValue = NbIframeLostEstimated;
            NbIframeLostEstimated = 0;
            if (0 == retValue)
            {
                return null;
            }

            return retValue;
        }

        private object ReportPframeLostEstimated(string valueName)
        {
            int retValue = NbPframeLostEstimated;
            NbPframeLostEstimated = 0;
            if (0 == retValue)
            {
                return null;
            }

            return retValue;
        }

        private object ReportBframeLostEstimated(string valueName)
        {
            int retValue = NbBframeLostEstimated;
            NbBframeLostEstimated = 0;
            if (0 == retValue)
            {
                return null;
            }

            return retValue;
        }

        /// <summary>
        /// Learns the GOP layout from received picture types and corrects the position by one slot
        /// when the prediction disagrees. An I-frame resets the position to 0 and records the
        /// distance from the previous I.
        /// </summary>
        private int predictGOP(int CurrentPosition, int CurrentPicType)
        {
            int I_FRAME = 1, P_FRAME = 2, B_FRAME = 3;

            if (CurrentPicType == I_FRAME)
            {
                // not the first I-frame? then set I-Distance
                if (LastIPosition != -1)
                {
                    IDistance = CurrentPosition;
                }
                LastIPosition = CurrentPosition;
                LastReceivedFrame = I_FRAME;
                CurrentPosition = 0;
            }

            // detect GOP structure
            if (CurrentPicType == P_FRAME)
            {
                if (LastReceivedFrame == I_FRAME)
                {
                    GOPStruct = 2;
                }
                LastReceivedFrame = P_FRAME;
            }
            if (CurrentPicType == B_FRAME)
            {
                if (LastReceivedFrame == I_FRAME)
                {
                    GOPStruct = 1;
                }
                LastReceivedFrame = B_FRAME;
            }
            // Only a one-frame slip is corrected; larger mismatches keep the position unchanged.
            if (PredictFrameType(CurrentPosition) != CurrentPicType)
            {
                if (PredictFrameType(CurrentPosition - 1) == CurrentPicType)
                {
                    return CurrentPosition - 1;
                }
                else if (PredictFrameType(CurrentPosition + 1) == CurrentPicType)
                {
                    return CurrentPosition + 1;
                }
            }
            return CurrentPosition;
        }

        /// <summary>
        /// Returns -1 until a P or B frame has followed an I-frame. Example with IDistance 12 and
        /// GOPStruct 1: position 13 reduces to 1, which is odd, so B.
        /// </summary>
        private int PredictFrameType(int PositionInGop)
        {
            int UNKNOWN = -1, I_FRAME = 1, P_FRAME = 2, B_FRAME = 3;
            if (GOPStruct == UNKNOWN)
            {
                return UNKNOWN;
            }
            if (IDistance > 0)
            {
                // I_FRAME?
                if (PositionInGop % IDistance == 0)
                {
                    return I_FRAME;
                }
                PositionInGop %= IDistance;
            }
            switch (GOPStruct)
            {
                case 1: // a B-Frame followed the I-Frame
                    if ((PositionInGop % 2) == 0)
                    {
                        return P_FRAME;
                    }
                    else
                    {
                        return B_FRAME;
                    }

                case 2: // a P-Frame followed the I-Frame
                    if ((PositionInGop % 2) == 0)
                    {
                        return B_FRAME;
                    }
                    else
                    {
                        return P_FRAME;
                    }

                default:
                    return UNKNOWN;
            }
        }

        public int OnStreamSample(short wStreamNum, long cnsSampleTime, long cnsSampleDuration, int dwFlags, INSSBuffer pSample, IntPtr pvContext)
        {
            // Static flag, so the estimators are subscribed once; the counts they report are
            // static too, so a callback made by a restart still reaches them.
            if( null != statsLog && !isStatsSubscribed )
            {
                statsLog.Subscribe(new StatsGetDataDelegate(ReportIframeLostEstimated),
                    "IframeLostEstimated", 60, 60);
                statsLog.Subscribe(new StatsGetDataDelegate(ReportPframeLostEstimated),
                    "PframeLostEstimated", 60, 60);
                statsLog.Subscribe(new StatsGetDataDelegate(ReportBframeLostEstimated),
                    "BframeLostEstimated", 60, 60);
                isStatsSubscribed = true;                
            }

            int iLength = 0;
            IntPtr ip;
            pSample.GetBuffer(out ip);
            pSample.GetLength(out iLength);
            int INTERLACED = 1;

            //Get the GOP postition and picture type
            INTERLACED = pict_type_fun(ip, (uint)iLength);
            // Audio is marked with type 10, Parameters.AudioType, and skipped by the frame logic.
            if (StreamMap[wStreamNum].Equals(MediaType.Audio))
            {
                INTERLACED = 10;// Audio
            }
            
            if (10 != INTERLACED) // Not audio 
            {
                if (ExpectedTimeStampVideo == -1)
                {
                    log.Info("First Video Packet received in the VideoMonitor");
                    ExpectedTimeStampVideo = cnsSampleTime;
                    LastGoodFrameReceivedTime = DateTime.Now;
                }

                if (ExpectedTimeStampVideo != cnsSampleTime)
                {
                    // Gap divided by 40 sample durations gives the number of missed frames; the 40
                    // multiplier matches the expected-timestamp step used below.
                    long NumberFrameMissed = (cnsSampleTime - ExpectedTimeStampVideo) / (40 * cnsSampleDuration);
                    for (int i = 0; i < NumberFrameMissed; i++)
                    {
                        if (PredictFrameType(FramePositionInGop) == 1)
                        {
                            NbIframeLostEstimated++;
                        }
                        if (PredictFrameType(FramePositionInGop) == 2)
                        {
                            NbPframeLostEstimated++;
                        }
                        if (PredictFrameType(FramePositionInGop) == 3)
                        {
                            NbBframeLostEstimated++;
                        }
                        FramePositionInGop++;
                    }
                    ExpectedTimeStampVideo = cnsSampleTime + 40 * cnsSampleDuration;
                }
                else
                {
                    FramePositionInGop = predictGOP(FramePositionInGop, INTERLACED);
                    ExpectedTimeStampVideo = ExpectedTimeStampVideo + 40 * cnsSampleDuration;
                }

                TimeSpan lastFrameAge = DateTime.Now.Subtract( LastGoodFrameReceivedTime );
                // Timestamp units are 100 ns, hence the division by 10000 to get ms below.
                Int64 expectedOffAge = Math.Abs(cnsSampleTime - ExpectedTimeStampVideo);

                //Check if we have not receive a packet for a strange amount of time
                if (Math.Abs(lastFrameAge.TotalMilliseconds - (expectedOffAge / 10000)) > 15000)
                {
                    log.Warn("VideoMonitoring restarting the MMS server due to a large differnece in observed Video Packet");
                    foreach (ISplitStreamAssemblerSink observer in AssemblerParent.Observers)
                    {
                        observer.OnChannelChanged(CurrentMediaProfile);
                    }
                    // Restart runs on the reader callback thread and releases the reader that is
                    // currently calling back.
                    MonitorParents.VideoMonitoringRestart();
                }

                FramePositionInGop++;
                LastGoodFrameReceivedTime = DateTime.Now;
            }
            return 0;
        }

        public int OnTime(long cnsCurrentTime, IntPtr pvContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public int OnStreamSelection(short wStreamCount, short[] pStreamNumbers, StreamSelection[] pSelections, IntPtr pvContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public int OnOutputPropsChanged(int dwOutputNum, AMMediaType pMediaType, IntPtr pvContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public int AllocateForStream(short wStreamNum, int cbBuffer, out INSSBuffer ppBuffer, IntPtr pvContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public int AllocateForOutput(int dwOutputNum, int cbBuffer, out INSSBuffer ppBuffer, IntPtr pvContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
