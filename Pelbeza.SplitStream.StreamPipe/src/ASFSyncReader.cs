/*
 * Feeds ASF data pushed in through Write into an in-memory push stream, which a Windows Media sync
 * reader reads on a worker thread, and tells observers when sample timestamps jump. InitReader
 * must run before Run, because OpenReader first writes the stored header into the cleared push
 * stream and then opens the reader on it. Run starts the worker, which opens the reader and then
 * waits on readEvnt, set by each Write, before pulling samples with GetNextSample. A failed read
 * closes the reader and reopens it from the same header. Stop clears running, disposes the push
 * stream and wakes the worker so it can leave its loop.
 */
using System;
using System.IO;
using WindowsMediaLib;
using System.Collections;
using System.Reflection;
using MediaLib;
using Pelbeza.StatisticsInterfaces;
using Pelbeza.SplitStream.Provider;
using System.Threading;
using log4net;
namespace Pelbeza.SplitStream.StreamPipe
{
	
    public class ASFSyncReader : IDisposable
    {
        /// <summary>
        /// Write fills this stream and the reader consumes it; OpenReader clears it and writes the
        /// header into it again on every open.
        /// </summary>
        private PushUCOMIStream pushStream
            = new PushUCOMIStream(new ByteBufferPool(100, 1300), 100);
        private IWMSyncReader reader;
        public byte[] header = null;
        /// <summary>
        /// This is a manual-reset event that is reset only after a failed read, so once the first
        /// Write sets it, the worker calls GetNextSample again and again without waiting.
        /// </summary>
        private ManualResetEvent readEvnt = new ManualResetEvent(false);
        private Thread workerThread;
        private bool running = false;
        private bool active = false;
        /// <summary>
        /// -1 means no sample has been timed yet; the later "&gt; 0" test also skips comparison
        /// when the previous sample was at time 0.
        /// </summary>
        private long lastSampleTime = -1;
        private ArrayList observers = new ArrayList();
        /// <summary>
        /// Once true, GetNextSample stops copying and parsing frame bytes; nothing in this class
        /// sets it back to false.
        /// </summary>
        private bool firstIFrame = false;
        private WMV9Parser vc1Parser;
        private static readonly ILog log =
               LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This field is static, so every reader instance publishes to the same statistics log.
        /// </summary>
        private static IStatisticsLog channelStats = null;
        public ASFSyncReader()
        {
        }

        /// <summary>
        /// Sets state that OpenReader reads, so it must be called before Run; header must be
        /// non-null because OpenReader writes header.Length bytes of it.
        /// </summary>
        public void InitReader(byte[] header, byte[] extraData)
        {
            this.header = header;
            lastSampleTime = -1;
            this.vc1Parser = new WMV9Parser(0, 0, 0, 0, extraData, "WVC1");
        }
        public static IStatisticsLog ChannelStats
        {
            get { return channelStats; }
            set { channelStats = value; }
        }
        private void OpenReader()
        {
            active = false;
            // Each open creates a new reader; the one released by Dispose is not reused.
            WMUtils.WMCreateSyncReader(IntPtr.Zero, 0, out reader);
            pushStream.Clear();
            pushStream.Write(header, header.Length, IntPtr.Zero);
            int hr = -1;
            hr = reader.OpenStream(pushStream);

            // Four bytes of 1 make the 4-byte BOOL value true passed with DeliverOnReceive.
            byte[] dataOn = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                dataOn[i] = (byte)1;
            }

            int outputCount = 0;
            reader.GetOutputCount(out outputCount);
            IWMOutputMediaProps mediaProps = null;
            for (int i = 0; i < outputCount; i++)
            {
                hr = reader.GetOutputProps(i, out mediaProps);
                hr = reader.SetOutputSetting(i,
                                             "DeliverOnReceive",
                                             AttrDataType.BOOL,
                                             dataOn,
                                             (short)4);
            }
            IWMProfile profile = reader as IWMProfile;
            int streamCount;
            profile.GetStreamCount(out streamCount);

            // ASF stream numbers start at 1, so the loop runs from 1 to streamCount inclusive,
            // asking for compressed samples from each stream.
            for (short i = 1; i <= streamCount; i++)
            {
                hr = reader.SetReadStreamSamples(i, true);
            }
            // Set only after setup, so Write drops data (returns 0) and GetNextSample does nothing
            // until the reader is ready.
            active = true;
        }
        public void AddObserver(IASFReaderObserver observer)
        {
            observers.Add(observer);
        }

        /// <summary>
        /// Any exception ends the loop, and the finally block calls Dispose on this thread, which
        /// closes and releases the COM reader.
        /// </summary>
        public void GetSamplesWorker()
        {

            try
            {
                OpenReader();
                while (running)
                {
                    readEvnt.WaitOne();
                    GetNextSample();
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                log.Error(e);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            finally
            {
                Dispose();
            }
        }
        /// <summary>
        /// The reader is created on this thread, which is set to the MTA before start.
        /// </summary>
        public void Run()
        {
            workerThread = new Thread(new ThreadStart(GetSamplesWorker));
            workerThread.SetApartmentState(ApartmentState.MTA);
            workerThread.Name = "ASFSyncReaderThread";
            running = true;
            workerThread.Start();
        }

        /// <summary>
        /// The order matters: running goes false first, so the woken worker sees it and leaves its
        /// loop. If the thread does not join within 5 seconds, it is aborted.
        /// </summary>
        public void Stop()
        {
            running = false;
            pushStream.Dispose();
            readEvnt.Set();
            if (workerThread != null && workerThread.IsAlive)
            {
                bool joined = workerThread.Join(5000);
                if (!joined)
                    workerThread.Abort();
            }

        }

        /// <summary>
        /// Returns the byte count reported by the push stream, or 0 while no reader is open.
        /// </summary>
        public int Write(byte[] buffer)
        {
            if (!active) return 0;
            int bytesRead = 0;
            pushStream.Write(buffer, buffer.Length, ref bytesRead);
            readEvnt.Set();
            return bytesRead;
        }

        public void GetNextSample()
        {
            try
            {
                INSSBuffer buff = null;
                long cnsSampleTime = 0;
                long cnsDuration = 0;
                int dwFlags = 0;
                int dwOutputNum = 0;
                short wStreamNum = 0;

                if (!active)
                    return;
                // Stream number 0 asks for the next sample from any stream.
                int hr = reader.GetNextSample(0, out buff, out cnsSampleTime,
                    out cnsDuration, out dwFlags, out dwOutputNum, out wStreamNum);
                // Dispose runs on the worker thread here, so it closes the reader rather than
                // calling Stop. The reset makes the next loop wait for new data before the
                // reopened reader is read.
                if (hr != 0)
                {
                    Console.WriteLine("Restarting WMReader");
                    Dispose();
                    readEvnt.Reset();
                    OpenReader();
                    return;
                }

                if (hr == 0)
                {
                    {
                        // Copies the first 10 bytes of the sample to classify the frame; "tune" is
                        // published only for an I-frame whose flags equal the clean-point value
                        // exactly.
                        if (!firstIFrame && vc1Parser != null)
                        {
                            byte[] data = new byte[10];
                            IntPtr pdwBuffer;
                            buff.GetBuffer(out pdwBuffer);
                            System.Runtime.InteropServices.Marshal.Copy(pdwBuffer, data, 0, 10);
                            if (vc1Parser.GetFrameType(data, 0, 10) == WMV9FrameType.I_FRAME)
                            {
                                if (dwFlags == WMReaderConst.WM_SF_CLEANPOINT)
                                {
                                    if (channelStats != null)
                                    {
                                        channelStats.Publish("tune", "firstIFrame");
                                        log.Debug("tune - firstIFrame");
                                    }
                                    firstIFrame = true;
                                }
                            }
                        }
                        // Only samples with no flags update the timing. Example: last 1,000,000
                        // and current 900,000 goes backwards, so observers are notified; last
                        // 1,000,000 and current 600,000,000 gives a gap of 599,000,000, which is
                        // over 500,000,000, so they are notified too.
                        if (dwFlags == 0)
                        {
                            if (lastSampleTime > 0)
                            {
                                if (lastSampleTime > cnsSampleTime
                                    || cnsSampleTime - lastSampleTime > 500000000)
                                {
                                    foreach (IASFReaderObserver observer in observers)
                                    {
                                        observer.OnStreamChange(lastSampleTime, cnsSampleTime);
                                    }
                                    System.Diagnostics.Trace.WriteLine("Stream Changed........... " + wStreamNum);
                                }
                            }
                            lastSampleTime = cnsSampleTime;
                        }
                    }
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Does nothing if Run was never called. From any other thread it calls Stop; on the worker
        /// thread it closes the reader and releases the COM object.
        /// </summary>
        public void Dispose()
        {
            if (workerThread == null)
                return;
            if (workerThread != Thread.CurrentThread)
            {
                Stop();
            }
            else
            {
                if (reader != null)
                {
                    reader.Close();
                    if (System.Runtime.InteropServices.Marshal.IsComObject(reader))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(reader);
                    reader = null;
                }
            }

        }
        #endregion
    }
}
