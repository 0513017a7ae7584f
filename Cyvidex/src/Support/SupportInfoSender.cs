/*
 * Gathers support data and uploads it to the support web service. CollectInfo writes a zip in the
 * temp folder that holds every .log file under Logs, every file in SettingsStore, and programs.db
 * when present. SendAsync then starts a thread that runs Send on that path. Send base64-encodes
 * the zip and starts an asynchronous web service call. The outcome, or a failure to start the
 * call, completes the shared SupportInfoAsyncResult and is reported through OnSendCompleted or,
 * with no subscriber, as a balloon message. Comment is read by Send, so set it before sending.
 */
using System;
using System.Text;
using System.Threading;

using System.IO;
using Pelbeza.Services;
using Pelbeza.Configuration;
using Pelbeza.Services.WebService;
using OrganicBit.Zip;

namespace Cyvidex.Support
{
	/// <summary>
	/// Provides a simple interface for collating support information and
	/// submitting it via the support web service.
	/// </summary>
	public class SupportInfoSender
	{
		/// <summary>
		/// Sent as the message text of the support request; it is read when Send runs on the worker
		/// thread.
		/// </summary>
		protected string comment;
		/// <summary>
		/// Replaced on every SendAsync call and completed by Send or by the web service completion
		/// handler, so only the latest send is tracked.
		/// </summary>
		private SupportInfoAsyncResult asyncResult;

        /// <summary>
        /// Raised when the asynchronous SendAsync has completed.
        /// </summary>
        public event EventHandler OnSendCompleted;

		public string Comment
		{
            get { return comment; }
            set { comment = value; }
		}

        public SupportInfoSender()
        {
        }

        /// <summary>
        /// Adds the log files to the zip file, up to a maximum length of MaxLogSizeInMegs per file.
        /// </summary>
        /// <param name="ZipFile"></param>
        protected void AddLogs(ZipWriter ZipFile, int MaxLogSizeInMegs)
        {
            // Directory.GetFiles throws if the Logs folder does not exist, which stops the whole
            // collection.
            string LogPath = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "Logs");

            string[] logfiles = Directory.GetFiles(LogPath, "*.log");
            foreach (string logfile in logfiles)
            {
                // Entries keep a Logs prefix, so the logs sit in their own folder in the archive.
                ZipEntry entry = new ZipEntry(Path.Combine("Logs", Path.GetFileName(logfile)));

                // use (ugly) workaround due to zip.dll file locking
                string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                File.Copy(logfile, temp);
                byte[] contents = File.ReadAllBytes(temp);
                File.Delete(temp);

                // Each file's entry is added right before its bytes are written, so the content
                // goes to that entry.
                ZipFile.AddEntry(entry);

                // -1 means no limit. Otherwise only the tail of the log is kept: with a limit of
                // 2, maxbytes is 2097152, and a 3000000-byte log gets start 902848, so its last
                // 2097152 bytes are kept.
                if (MaxLogSizeInMegs != -1)
                {
                    // Perform log length control
                    int maxbytes = 1024*1024*MaxLogSizeInMegs;
                    int start = 0;
                    if (contents.Length > maxbytes)
                    {
                        start = contents.Length - maxbytes;
                        byte[] buf = new byte[maxbytes];
                        Array.Copy(contents, start, buf, 0, maxbytes);

                        contents = buf;
                    }
                }
                ZipFile.Write(contents, 0, contents.Length);
            }
        }

        protected void AddProgramDatabase(ZipWriter ZipFile)
        {
            string dbPath = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "programs.db");
            // The database is optional; when it is absent the zip simply has no programs.db entry,
            // stored otherwise at the archive root.
            if (File.Exists(dbPath))
            {
                ZipEntry entry = new ZipEntry("programs.db");

                // use (ugly) workaround due to zip.dll file locking
                string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                File.Copy(dbPath, temp);
                byte[] contents = File.ReadAllBytes(temp);
                File.Delete(temp);

                ZipFile.AddEntry(entry);
                ZipFile.Write(contents, 0, contents.Length);
            }
        }

        protected void AddSettings(ZipWriter ZipFile)
        {
            string SettingsPath = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, "SettingsStore");

            // Only files directly in SettingsStore are taken, and subfolders are not walked. These
            // files are read in place, without the temp copy used for logs and the database.
            string[] SettingsFiles = Directory.GetFiles(SettingsPath);
            foreach (string settingsfile in SettingsFiles)
            {
                ZipEntry entry = new ZipEntry(Path.Combine("SettingsStore", Path.GetFileName(settingsfile)));
                byte[] contents = File.ReadAllBytes(settingsfile);

                ZipFile.AddEntry(entry);
                ZipFile.Write(contents, 0, contents.Length);
            }
        }

		/// <summary>
        /// Creates a zip archive of the collected files.
		/// </summary>
		/// <param name="ZipPath">Path where the zip file will be stored.</param>
        /// <param name="MaxLogSizeInMegs">Maximum size of each log in megabytes.</param> 
        protected void CreateZipFile(string ZipPath, int MaxLogSizeInMegs)
		{
            // Logs are added with -1, so each one is included in full. Settings and the database
            // follow, and Close then ends writing the archive.
            ZipWriter zip = new ZipWriter(ZipPath);

            AddLogs(zip, -1);
            AddSettings(zip);
            AddProgramDatabase(zip);

            zip.Close();
		}

        /// <summary>
        /// Sends the collected information asynchronously.
        /// </summary>
        public IAsyncResult SendAsync(string ZipFile)
        {
            return SendAsync(ZipFile, null);
        }

        /// <summary>
        /// Sends the collected information asynchronously.
        /// </summary>
        public IAsyncResult SendAsync(string ZipFile, WaitCallback waitCallback)
        {
            Thread SendThread = new Thread(new ParameterizedThreadStart(Send));
            // The result is stored before the thread starts, so Send and the completion handler
            // can find it. Its AsyncState is the zip path.
            asyncResult = new SupportInfoAsyncResult(ZipFile, waitCallback);
            SendThread.Start(ZipFile);
            return asyncResult;
        }

        /// <summary>
        /// Collects together all required information.
        /// </summary>
        public string CollectInfo()
        {
            // Uses the fixed name Info.zip in the temp folder, so repeated calls target the same
            // file. The returned path is what SendAsync expects.
            string ZipPath = Path.Combine(Path.GetTempPath(), "Info.zip");
            CreateZipFile(ZipPath, -1);
            return ZipPath;
        }

        /// <summary>
        /// Sends the support info to the customer feedback service.
        /// </summary>
        protected void Send(object Data)
        {
            // Data is the zip path passed to Thread.Start in SendAsync.
            string filename = (string)Data;

            // The whole zip is loaded into memory and base64-encoded, which grows it by a third: a
            // 300000-byte zip becomes 400000 characters.
            string b64data = Convert.ToBase64String(File.ReadAllBytes(filename));

            Pelbeza.Services.WebService.ClientService ws = new Pelbeza.Services.WebService.ClientService();
            // The endpoint is read from the channel soapservice key under the application's name
            // in configuration.
            ws.Url = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/soapservice", "");
            // The handler is attached before the call starts so that the completion event is not
            // missed.
            ws.SendSupportLogCompleted += new SendSupportLogCompletedEventHandler(Service_SendSupportLogCompleted);
            SupportLogger requestdata = new SupportLogger();
            requestdata.email = Application.GetApplication().ActiveEmail;
            requestdata.message = comment;
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            // Base64 text is pure ASCII, so this yields one byte per character and log_data
            // matches the encoded length.
            requestdata.log_data = encoding.GetBytes(b64data);

            try
            {
                // This only starts the call, and the outcome arrives in
                // Service_SendSupportLogCompleted. The catch covers failures while starting it: it
                // completes the result and reports the failure the same way that handler does.
                ws.SendSupportLogAsync(requestdata);
            }
            catch (Exception ex)
            {
                Application.GetApplication().Log.Error(ex.Message);
                asyncResult.Complete();
                if (OnSendCompleted == null)
                {
                    Application.GetApplication().NotificationCentre.GenerateTextMessage(Pelbeza.Services.Notification.NotificationMessage.eDisplayMethod.BALLOON,
                        "Support information could not be sent.", "Quasazo", null, DateTime.MinValue, TimeSpan.Zero, 20000);
                }
                else
                {
                    OnSendCompleted(this, new SupportInfoEventArgs(true, "Support information could not be sent."));
                }
            }
        }

        /// <summary>
        /// Completes the tracked result first, which releases waiters and runs any callback. It
        /// then logs any error and reports failure or success, with IsError set to match.
        /// </summary>
        protected void Service_SendSupportLogCompleted(object sender, SendSupportLogCompletedEventArgs e)
        {
            asyncResult.Complete();
            if (e.Error != null)
            {
                Application.GetApplication().Log.Error(e.Error.Message);

                // With no subscriber, the user gets a balloon instead of the event.
                if (OnSendCompleted == null)
                {
                    Application.GetApplication().NotificationCentre.GenerateTextMessage(Pelbeza.Services.Notification.NotificationMessage.eDisplayMethod.BALLOON,
                        "Support information could not be sent.", "Quasazo", null, DateTime.MinValue, TimeSpan.Zero, 20000);
                }
                else
                {
                    OnSendCompleted(this, new SupportInfoEventArgs(true, "Support information could not be sent."));
                }
            }
            else
            {
                if (OnSendCompleted == null)
                {
                    Application.GetApplication().NotificationCentre.GenerateTextMessage(Pelbeza.Services.Notification.NotificationMessage.eDisplayMethod.BALLOON,
                        "Support information was successfully sent.", "Quasazo", null, DateTime.MinValue, TimeSpan.Zero, 20000);
                }
                else
                {
                    OnSendCompleted(this, new SupportInfoEventArgs(false, "Support information was successfully sent."));
                }
            }
        }
    }


    /// <summary>
    /// Carries the outcome of a send: IsError is true on failure, and ErrorString holds the text
    /// shown to the user for both failure and success.
    /// </summary>
    class SupportInfoEventArgs : EventArgs
    {
        private string errorString;
        private bool isError;

        public SupportInfoEventArgs(bool isError, string errorString)
        {
            this.isError = isError;
            this.errorString = errorString;
        }

        public string ErrorString
        {
            get { return errorString; }
        }

        public bool IsError
        {
            get { return isError; }
        }
    }

    /// <summary>
    /// IAsyncResult for a support upload, made of a completion flag, a wait handle created on first
    /// request, and an optional callback run on completion.
    /// </summary>
    class SupportInfoAsyncResult : IAsyncResult
    {
        private System.Threading.AutoResetEvent completeEvent;
        private object asyncState;
        private bool isCompleted;
        private WaitCallback waitCallback;

        public SupportInfoAsyncResult(object asyncState, WaitCallback waitCallback)
        {
            this.asyncState = asyncState;
            this.waitCallback = waitCallback;
        }

        /// <summary>
        /// Only the first call acts: it signals the wait handle if one was created, sets the flag
        /// and runs the callback with this result. Later calls do nothing.
        /// </summary>
        public void Complete()
        {
            if (!this.isCompleted)
            {
                if (this.completeEvent != null)
                {
                    this.completeEvent.Set();
                }

                this.isCompleted = true;

                if (this.waitCallback != null)
                    this.waitCallback(this);
            }
        }

        #region IAsyncResult Members

        public object AsyncState
        {
            get { return asyncState; }
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                // The handle is created on first access, already signalled if completion happened
                // earlier, so a late wait returns at once. As an AutoResetEvent, it resets after a
                // successful wait, so each signal releases one wait.
                if (this.completeEvent == null)
                {
                    if (!this.isCompleted)
                        this.completeEvent = new System.Threading.AutoResetEvent(false);
                    else
                        this.completeEvent = new System.Threading.AutoResetEvent(true);
                }

                return this.completeEvent;
            }
        } // public System.Threading.WaitHandle AsyncWaitHandle

        public bool CompletedSynchronously
        {
            // Always false, since the work runs on the separate thread started by SendAsync.
            get { return false; }
        } // public bool CompletedSynchronously

        public bool IsCompleted
        {
            get { return this.isCompleted; }
        } // public bool IsCompleted

        #endregion // IAsyncResult Members
    }
}
