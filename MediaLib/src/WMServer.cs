/*
 * Serves an ASF stream to network clients through a Windows Media writer network sink, making
 * every sink call on one MTA worker thread. The public methods only enqueue MsgCommand messages,
 * and ServerThreadProc handles them in order by dispatching to the On* handlers. Open must
 * therefore come before Start, and Start's header before WriteData, for data to reach the sink.
 * Data messages come from a ring of pre-allocated commands, which the worker marks free again
 * after writing. Dispose enqueues a final message and joins the thread, which stops writing,
 * disconnects clients and closes the sink.
 */
using System;
using System.Text;
using System.Reflection;
using System.Threading;
using log4net;
using Pelbeza.Sys;
using WindowsMediaLib;
using DirectShowLib;

namespace MediaLib
{
    public class WMServer : IDisposable
    {
        /// <summary>
        /// Used both as the sink's client limit and as the size of the command pool.
        /// </summary>
        public const int maxClients = 32;

        public const int defaultListenPort = 4444;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool isRunning = false;

        private int listenPort = 0;

        private string hostUrl = string.Empty;

        private IWMWriterNetworkSink httpSink = null;

        private Thread serverThread = null;

        /// <summary>
        /// The only channel between caller threads and the worker; messages are handled in the
        /// order they were enqueued.
        /// </summary>
        private MsgQueue msgQueue = new MsgQueue();

        // used for signaling of server ready state
        private ManualResetEvent startEvent = new ManualResetEvent(false);

        // pool MsgCommands
        private MsgCommand[] poolCmd = new MsgCommand[maxClients];

        // next available MsgCommand index
        private int poolCmdIndex = 0;

        /// <summary>
        /// Holds the caller's array itself, not a copy; Start sends a separate copy to the sink.
        /// </summary>
        private byte[] currentHeader = null;

        public WMServer()
        {
            // pre-allocate structures
            for (int i = 0; i < poolCmd.Length; i++)
            {
                poolCmd[i] = new MsgCommand();
                // 1300 bytes is only the starting size; WriteData replaces the buffer when a
                // packet needs more.
                poolCmd[i].packetBuffer = new byte[1300];
                poolCmd[i].isAvailable = true;
            }
        }

        public int ListenPort
        {
            get { return listenPort; }
        }

        public string HostURL
        {
            get { return hostUrl; }
        }

        public byte[] CurrentHeader
        {
            get { return currentHeader; }
        }

        public void Open(string url)
        {
            Uri uri = new Uri(url);

            // Only the port of the URL is used.
            Open(uri.Port);
        }

        public void Open(int listenPort)
        {
            this.listenPort = listenPort;

            serverThread = new Thread(new ThreadStart(this.ServerThreadProc));
            serverThread.Name = "Windows Media Server";
            serverThread.SetApartmentState(ApartmentState.MTA);
            serverThread.Start();

            MsgCommand message = new MsgCommand();
            message.cmd = ServerCommand.Open;
            msgQueue.Enqueue(message);

            // wait for server ready 
            startEvent.WaitOne(2000, false);

            // The wait gives up after 2 seconds, so Open can return before HostURL is known; the
            // reset lets the event be reused by a later Open.
            startEvent.Reset();
        }

        public void Start(byte[] mediaHeader, int length)
        {
            currentHeader = mediaHeader;

            MsgCommand message = new MsgCommand();
            message.cmd = ServerCommand.Start;

            message.packetBuffer = new byte[length];
            // The message gets its own copy of the first length bytes, so the caller may reuse
            // mediaHeader after the call.
            Buffer.BlockCopy(mediaHeader, 0, message.packetBuffer, 0, length);
            message.packetLength = length;

            msgQueue.Enqueue(message);
        }

        public void Stop()
        {
            MsgCommand message = new MsgCommand();
            message.cmd = ServerCommand.Stop;

            msgQueue.Enqueue(message);
        }

        public void DisconnectClients()
        {
        }

        public void WriteData(byte[] buffer, int offset, int length)
        {
            // Serialises callers that take slots and advance the ring index.
            lock (poolCmd)
            {
                MsgCommand mc;

                // allocate 
                int n = 0;
                // Scans the ring from poolCmdIndex for a free slot, advancing the index at each
                // step so the next call starts after the slot taken. When the scan runs out of
                // steps, a command built outside the pool is used instead.
                do
                {
                    mc = poolCmd[poolCmdIndex];

                    // next index
                    poolCmdIndex = poolCmdIndex + 1;
                    if (poolCmdIndex >= maxClients)
                        poolCmdIndex = 0;

                    if (mc.isAvailable)
                        break;
                } while (n++ < maxClients);

                if (n >= maxClients)
                {
                    mc = new MsgCommand();
                    mc.packetBuffer = new byte[1300];
                    mc.isAvailable = true;
                }

                mc.cmd = ServerCommand.WriteData;

                // A grown buffer stays with its pool slot for later packets.
                if (mc.packetBuffer.Length < length)
                {
                    mc.packetBuffer = new byte[length];
                }

                Buffer.BlockCopy(buffer, offset, mc.packetBuffer, 0, length);
                mc.packetLength = length;

                // Marked busy until the worker has copied it into the sink.
                mc.isAvailable = false;

                msgQueue.Enqueue(mc);
            }
        }

        private void ServerThreadProc()
        {
            for (; ; )
            {
                MsgCommand msg = (MsgCommand)msgQueue.Dequeue();

                switch (msg.cmd)
                {
                    case ServerCommand.Null:
                        break;
                    case ServerCommand.Open:
                        OnOpened();
                        break;
                    case ServerCommand.Start:
                        OnStarted(msg.packetBuffer, msg.packetLength);
                        break;
                    case ServerCommand.WriteData:
                        OnWriteData(msg.packetBuffer, 0, msg.packetLength);
                        // Frees the pool slot only after OnWriteData has copied its bytes into a
                        // sink buffer.
                        msg.isAvailable = true;
                        break;
                    case ServerCommand.Stop:
                        OnStoped();
                        break;
                    case ServerCommand.Dispose:
                        OnDisposed();
                        // Returns without reading further messages, which ends the worker thread
                        // that Dispose joins.
                        return;
                }
            }
        }

        private void OnOpened()
        {
            int hr;

            // DsError.ThrowExceptionForHR turns each failing HRESULT into an exception.
            hr = WMUtils.WMCreateWriterNetworkSink(out httpSink);
            DsError.ThrowExceptionForHR(hr);

            hr = httpSink.SetNetworkProtocol(NetProtocol.HTTP);
            DsError.ThrowExceptionForHR(hr);

            hr = httpSink.SetMaximumClients(maxClients);
            DsError.ThrowExceptionForHR(hr);

            // The port is passed by reference, so a value written back by the sink replaces
            // listenPort.
            hr = httpSink.Open(ref listenPort);
            DsError.ThrowExceptionForHR(hr);

            int maxLength = 0;

            // The first call with a null buffer only reports the needed length; the second call
            // fills a builder of that size.
            hr = httpSink.GetHostURL(null, ref maxLength);
            DsError.ThrowExceptionForHR(hr);

            StringBuilder szHostUrl = new StringBuilder(maxLength, maxLength);

            hr = httpSink.GetHostURL(szHostUrl, ref maxLength);
            DsError.ThrowExceptionForHR(hr);

            // remove trailing null characters
            hostUrl = szHostUrl.ToString().TrimEnd('\0');

            // replace protocol scheme "http" to "mms"
            if (String.Compare(hostUrl, 0, "http", 0, 4, false) == 0)
            {
                hostUrl = "mms" + hostUrl.Substring(4);
            }

            startEvent.Set();
        }

        private void OnStarted(byte[] mediaHeader, int length)
        {
            // A second Start while running is ignored, so the header is sent only once per run.
            if (isRunning) return;

            bool isRealTime = false;

            int hr = httpSink.IsRealTime(out isRealTime);
            DsError.ThrowExceptionForHR(hr);

            INSSBuffer sample = null;

            // The header is copied into a sink-allocated buffer and handed to OnHeader; only after
            // that does OnWriteData forward data.
            hr = httpSink.AllocateDataUnit(length, out sample);
            DsError.ThrowExceptionForHR(hr);

            int maxLen = 0;

            hr = sample.GetMaxLength(out maxLen);
            DsError.ThrowExceptionForHR(hr);

            if (maxLen < length)
                throw new ArgumentOutOfRangeException("maxLen < length");

            IntPtr ptrBuffer = IntPtr.Zero;
            hr = sample.GetBuffer(out ptrBuffer);
            DsError.ThrowExceptionForHR(hr);

            System.Runtime.InteropServices.Marshal.Copy(
                mediaHeader, 0, ptrBuffer, length);

            hr = sample.SetLength(length);
            DsError.ThrowExceptionForHR(hr);

            hr = httpSink.OnHeader(sample);
            DsError.ThrowExceptionForHR(hr);

            isRunning = true;

            log.Debug("WMServer started");
        }

        private void OnWriteData(byte[] buffer, int offset, int length)
        {
            // Data written before Start or after Stop is dropped.
            if (!isRunning) return;

            INSSBuffer sample = null;

            // allocate retval packet
            int hr = httpSink.AllocateDataUnit(length, out sample);

            DsError.ThrowExceptionForHR(hr);

            IntPtr ptrBuffer = IntPtr.Zero;
            hr = sample.GetBuffer(out ptrBuffer);
            DsError.ThrowExceptionForHR(hr);

            hr = sample.SetLength(length);
            DsError.ThrowExceptionForHR(hr);

            System.Runtime.InteropServices.Marshal.Copy(
                buffer, offset, ptrBuffer, length);

            hr = httpSink.OnDataUnit(sample);
            DsError.ThrowExceptionForHR(hr);
        }

        public void OnStoped()
        {
            if (!isRunning) return;

            // Ends writing to the sink and clears isRunning, so a later Start can send a new
            // header.
            int hr = httpSink.OnEndWriting();
            DsError.ThrowExceptionForHR(hr);

            isRunning = false;

            log.Debug("WMServer stopped");
        }

        public void OnDisposed()
        {
            // Stops first, then disconnects clients, closes the sink and releases the COM object.
            OnStoped();

            if (httpSink != null)
            {
                int hr = httpSink.Disconnect();
                DsError.ThrowExceptionForHR(hr);

                hr = httpSink.Close();
                DsError.ThrowExceptionForHR(hr);

                if (System.Runtime.InteropServices.Marshal.IsComObject(httpSink))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(httpSink);
                httpSink = null;
            }
        }

        #region Implement IDisposable

        public void Dispose()
        {
            MsgCommand message = new MsgCommand();
            message.cmd = ServerCommand.Dispose;

            msgQueue.Enqueue(message);

            serverThread.Join();
        }

        #endregion

        private class MsgCommand
        {
            public ServerCommand cmd;

            public bool isAvailable;
            public int packetLength;
            public byte[] packetBuffer;

            public object[] otherArgs;

        }

        private enum ServerCommand
        {
            Null = 0,
            Open,
            Start,
            WriteData,
            Stop,
            Dispose,
        }

        enum ServerState
        {
            ServerNull = 0,
            ServerOpened,
            ServerRunning,
            ServerStopped,
            ServerClosed
        }
    }
}
