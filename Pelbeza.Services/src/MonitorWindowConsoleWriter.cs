using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Pelbeza.Services
{
    /// <summary>
    /// Custom TextWriter to modify Console.Out and Console.Error, so
    /// they will write to the console window.
    /// </summary>
    public sealed class MonitorWindowConsoleWriter : TextWriter
    {
        private static MonitorWindowConsoleWriter instance;
        private IConsoleRedirectEnabled form;
        private AddStringDelegate dele;

        // Used for synchronization
        private static readonly object padlock = new object();

        /// <summary>
        /// Private constructor to ensure only one instance is created.
        /// </summary>
        private MonitorWindowConsoleWriter()
        {
        }

        /// <summary>
        /// Every access takes the lock, so the first caller on any thread creates the single
        /// instance.
        /// </summary>
        public static MonitorWindowConsoleWriter Instance
        {
            get
            {
                lock(padlock)
                {
                    if(instance == null)
                    {
                        instance = new MonitorWindowConsoleWriter();
                    }

                    return instance;
                }
            }
        }

        /// <summary>
        /// The buffer keeps only the newest MAX_BUFFER_SIZE characters of output, for replay to a
        /// window attached later.
        /// </summary>
        public static int MAX_BUFFER_SIZE = 32000; // 32k ought to be enough (it's a little smaller than 64k)
        StringBuilder buffer = new StringBuilder();

        /// <summary>
        /// form must be a Form whose handle exists, since BeginInvoke on it is called straight away
        /// to replay the buffered text.
        /// </summary>
        public void AddOutputDelegate(IConsoleRedirectEnabled form, AddStringDelegate dele)
        {
            this.form = form;
            this.dele = dele;

            // Dump existing buffer to new output
            ((Form)form).BeginInvoke(dele, new object[] { buffer.ToString() });
        }

        public void RemoveOutputDelegate()
        {
            this.form = null;
            this.dele = null;
        }

        /// <summary>
        /// BeginInvoke queues the text for the form's UI thread, so writers on other threads do not
        /// wait for the window.
        /// </summary>
        public override void Write(string value)
        {
            if (form != null && dele != null)
            {
                lock (form)
                {
                    ((Form)form).BeginInvoke(dele, value);
                }
            }

            // Add to buffer (whether form- or dialog-based, or neither)
            AddToBuffer(value);
        }

        public override void WriteLine(string value)
        {
            if (form != null && dele != null)
            {
                lock (form)
                {
                    ((Form)form).BeginInvoke(dele, value + Environment.NewLine);
                }
            }

            // Add to buffer (whether form- or dialog-based, or neither)
            AddToBuffer(value + Environment.NewLine);
        }

        private void AddToBuffer(string value)
        {
            // Check if the buffer would have insufficient space: if so, cut beginning to make room
            if (buffer.Length + value.Length > MAX_BUFFER_SIZE)
            {
                // Drops the oldest characters so the result is exactly full, e.g. 31990 buffered
                // plus 20 new cuts 10 and leaves 32000.
                int cut = buffer.Length + value.Length - MAX_BUFFER_SIZE;
                if (cut > buffer.Length)
                {
                    value = value.Substring(cut - buffer.Length);
                    cut = buffer.Length;
                }
                buffer.Remove(0, cut);
            }
            buffer.Append(value);  // We know there is space, so add 
        }

        public override Encoding Encoding
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }
    }
}
