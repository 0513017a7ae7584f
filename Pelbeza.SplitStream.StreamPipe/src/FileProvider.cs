using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.IO;
using log4net;
using System.Reflection;
using MediaLib;
using System.Net.Sockets;
using Pelbeza.SplitStream.LayeredPacketizer.Client;

namespace Pelbeza.SplitStream.StreamPipe
{
    /// <summary>
    /// Reads an ASF file in packet-sized chunks on a high-priority thread, paced to the header's
    /// max bitrate, and hands each chunk to the sinks.
    /// </summary>
    public class FileProvider : IDisposable
    {
        public delegate void OnEndOfFile(object state);
        public object endOfFileState;

        private Thread producerThread;
        private string currentChannel;
        private string currentFilePath;
        private string currentMediaProfile;
        private bool isProducerRunning = false;

        private bool isServing = false;
        /// <summary>
        /// Set true by the worker only once it has released the file, so LeaveChannel can wait for
        /// that.
        /// </summary>
        private bool notServing = true;
        private int currentBitrate = defaultStreamBitrate;
        private int maxBitrate = defaultStreamBitrate;
        private int minBitrate = 0;
        private int maxPacketSize = 1300;
        private int minPacketSize = 0;
        private long totalBytesSent = 0;
        private DateTime lastBitrateCheck;
        private const int defaultStreamBitrate = 392000;

        private AutoResetEvent joinEvent = new AutoResetEvent(false);
        private ArrayList sinks = new ArrayList();

        private static readonly ILog log =
               LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool isLooping = true;

        public FileProvider()
        {
            producerThread = new Thread(new ThreadStart(FileServerWorker));
            isProducerRunning = true;
            producerThread.Priority = ThreadPriority.Highest;
            producerThread.Start();
        }
        public bool IsLooping
        {
            get { return isLooping; }
            set { isLooping = value; }
        }
        /// <summary>
        /// A stream of null means a file must be opened and its header parsed before the next read.
        /// </summary>
        private void FileServerWorker()
        {
            FileStream stream = null;
            ASFHeader hdr = null;
            long nextbit = 0;
            DateTime lastSend = DateTime.MinValue;
            int interval = 27;
            while (isProducerRunning)
            {
                if (isServing)
                {
                    if (stream == null)
                    {
                        if (!File.Exists(currentFilePath))
                        {
                            isServing = false;
                            foreach (ISplitStreamAssemblerSink sink in sinks)
                            {
                                sink.OnError(this, "File not found");
                            }
                            // Clears isServing, so the next pass disposes nothing and waits for a
                            // new join.
                            continue;
                        }
                        try
                        {
                            string mediaProfileXml
                                = WMAsf.HeaderToXml(currentFilePath);
                            stream = new FileStream(currentFilePath,
                                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                            hdr = new ASFHeader();
                            hdr.ParseHeader(stream);
                            this.maxBitrate = (int)hdr.MaxBitrate;
                            this.maxPacketSize = (int)hdr.MaxPacketSize;
                            this.minPacketSize = (int)hdr.MinPacketSize;
                            this.currentBitrate = (int)hdr.MaxBitrate;

                            lastBitrateCheck = DateTime.Now;
                            currentMediaProfile = "<mediaProfile>" + mediaProfileXml
                                + "<packetSize>" + maxPacketSize + "</packetSize></mediaProfile>";
                            foreach (ISplitStreamAssemblerSink sink in sinks)
                            {
                                sink.OnChannelChanged(currentMediaProfile);
                            }
                            nextbit = 0;
                            totalBytesSent = 0;
                            lastSend = DateTime.MinValue;

                            // Milliseconds per packet: 1300-byte packets at 392000 bps give
                            // 1300 * 8000 / 392000 = 26 ms.
                            interval = (int)((long)maxPacketSize * 8000 / maxBitrate);
                        }
                        catch (Exception e)
                        {
                            // A file that cannot be read or parsed is reported like a missing one.
                            if (stream != null)
                            {
                                stream.Dispose();
                                stream = null;
                            }
                            isServing = false;
                            foreach (ISplitStreamAssemblerSink sink in sinks)
                            {
                                sink.OnError(this, e.Message);
                            }
                            continue;
                        }
                    }
                    byte[] buffer = new byte[maxPacketSize];
                    int bytesRead = stream.Read(buffer, 0, maxPacketSize);
                    if (bytesRead > 0)
                    {
                        nextbit = nextbit + bytesRead * 8;

                        // A short final read is trimmed so sinks never see trailing zero bytes.
                        if(bytesRead != maxPacketSize)
                        {
                            byte[] Tempbuffer = new byte[bytesRead];
                            Array.Copy(buffer, Tempbuffer, bytesRead);
                            buffer = Tempbuffer;
                        }
                        totalBytesSent += buffer.Length;
                        foreach (ISplitStreamAssemblerSink sink in sinks)
                        {
                            sink.OnPacketReady(null, buffer, false);
                        }
                    }
                    else
                    {
                        // At end of file with looping on, the stream is dropped so the next pass
                        // reopens the file from its header.
                        if (this.isLooping && stream != null)
                        {
                            stream.Dispose();
                            stream = null;
                            if (onEndOfFile != null)
                            {
                                onEndOfFile(endOfFileState);
                            }
                            continue;
                        }
                        else
                        {
                            isServing = false;
                        }
                    }
                    notServing = false;
                    if (lastSend != DateTime.MinValue)
                    {
                        // Intervals over 100 ms are kept by polling the clock in 2 ms steps;
                        // shorter ones use one Sleep, which lets drift build up.
                        if (interval > 100)
                        {
                            while ((int)(DateTime.Now - lastSend).TotalMilliseconds < interval)
                            {
                                Thread.Sleep(2);
                            }
                        }
                        else
                        {
                            Thread.Sleep(interval);
                        }
                    }
                    lastSend = DateTime.Now;
                }
                else
                {
                    if (stream != null)
                    {
                        stream.Dispose();
                        stream = null;
                    }
                    notServing = true;
                    // Waits at most 1 second, so shutdown and joins are noticed without a busy
                    // loop.
                    joinEvent.WaitOne(1000, false);
                }
            }
        }

        /// <summary>
        /// A join is ignored while a channel is being served; LeaveChannel must come first.
        /// </summary>
        public void JoinChannel(string channelName, string filePath, string mediaProfile)
        {
            if (isServing)
                return;


            log.Debug("FileProvider Joining channel " + channelName + " filePath " + filePath);
            currentFilePath = filePath;
            currentMediaProfile = mediaProfile;
            currentChannel = channelName;
            notServing = false;
            isServing = true;
            joinEvent.Set();
        }

        /// <summary>
        /// Blocks until the worker has closed the file, polling every 50 ms.
        /// </summary>
        public void LeaveChannel()
        {
            if (!isServing)
                return;
            isServing = false;
            while (!notServing)
            {
                Thread.Sleep(50);
            }
            log.Debug("FileProvider Leaving channel " + currentChannel + " filePath " + currentFilePath);
        }

        public void AddObserver(ISplitStreamAssemblerSink sink)
        {
            sinks.Add(sink);
        }

        public void RemoveObserver(ISplitStreamAssemblerSink sink)
        {
            sinks.Remove(sink);
        }
        public long TotalBytesSent
        {
            get { return totalBytesSent; }
        }
        public int CurrentBitrate
        {
            get { return currentBitrate; }
        }

        public int MaxBitrate
        {
            get { return maxBitrate; }
        }

        public int MinBitrate
        {
            get { return minBitrate; }
        }

        public int CurrentPacketSize
        {
            get { return maxPacketSize; }
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (isProducerRunning && producerThread.IsAlive)
            {
                isProducerRunning = false;
                joinEvent.Set();
                producerThread.Join(1000);
            }
        }

        #endregion
        public event OnEndOfFile onEndOfFile;
    }
}
