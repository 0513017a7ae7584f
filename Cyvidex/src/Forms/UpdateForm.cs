using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Pelbeza.Handlers.Update;

namespace Cyvidex.Forms
{
    /// <summary>
    /// Offers a new version: "Update now" downloads UpdateUrl and its md5sum file UpdateMD5 into
    /// the temp folder, showing the progress, and closes with OK (UpdateFilename then names the
    /// installer) only when the download matches the md5sum. "Later" gives Cancel.
    /// </summary>
    public class UpdateForm : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Label MessageLabel;
        private ProgressBar DownloadProgress;
        private Label StatusLabel;
        private Button UpdateButton;
        private Button LaterButton;

        private string updateUrl;
        private string updateMD5;
        private string updateFilename = string.Empty;

        private delegate void StatusDelegate(string error);

        public UpdateForm()
        {
            InitializeComponent();
        }

        public string UpdateUrl
        {
            set { updateUrl = value; }
        }

        public string UpdateMD5
        {
            set { updateMD5 = value; }
        }

        public string UpdateMessage
        {
            set { MessageLabel.Text = value; }
        }

        public string UpdateVersion
        {
            set { Text = "Quasazo " + value; }
        }

        public string UpdateFilename
        {
            get { return updateFilename; }
        }

        private void UpdateButton_Click(object sender, EventArgs e)
        {
            UpdateButton.Enabled = false;
            DownloadProgress.Value = 0;
            StatusLabel.Text = "Downloading...";
            Thread thread = new Thread(new ThreadStart(DownloadThread));
            thread.IsBackground = true;
            thread.Start();
        }

        private void DownloadThread()
        {
            string error = null;
            try
            {
                if (!Download())
                {
                    error = "The download is damaged. Please try again.";
                }
            }
            catch (Exception ex)
            {
                log.Warn("Update download failed", ex);
                error = ex.Message;
            }
            BeginInvoke(new StatusDelegate(DownloadFinished), error);
        }

        /// <summary>
        /// True when the downloaded file matches its md5sum; a file that does not is deleted.
        /// </summary>
        private bool Download()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(updateUrl).LocalPath));
            string md5File = file + ".md5";
            File.Delete(md5File);

            FileDownloader downloader = new FileDownloader();
            downloader.ProgressChanged += new DownloadProgressHandler(downloader_ProgressChanged);
            downloader.Download(updateUrl, file);
            new FileDownloader().Download(updateMD5, md5File);

            if (!FileUtils.checkMD5(file, md5File))
            {
                log.Error("Update " + file + " does not match its md5sum");
                File.Delete(file);
                return false;
            }
            updateFilename = file;
            return true;
        }

        private void downloader_ProgressChanged(object sender, DownloadEventArgs e)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                DownloadProgress.Value = Math.Max(0, Math.Min(100, e.PercentDone));
            }));
        }

        private void DownloadFinished(string error)
        {
            if (error == null)
            {
                DialogResult = DialogResult.OK;
                return;
            }
            StatusLabel.Text = error;
            UpdateButton.Enabled = true;
        }

        private void InitializeComponent()
        {
            this.MessageLabel = new Label();
            this.DownloadProgress = new ProgressBar();
            this.StatusLabel = new Label();
            this.UpdateButton = new Button();
            this.LaterButton = new Button();
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.Location = new Point(12, 12);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new Size(360, 60);
            // 
            // DownloadProgress
            // 
            this.DownloadProgress.Location = new Point(12, 78);
            this.DownloadProgress.Name = "DownloadProgress";
            this.DownloadProgress.Size = new Size(360, 20);
            // 
            // StatusLabel
            // 
            this.StatusLabel.Location = new Point(12, 104);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new Size(360, 20);
            // 
            // UpdateButton
            // 
            this.UpdateButton.Location = new Point(216, 130);
            this.UpdateButton.Name = "UpdateButton";
            this.UpdateButton.Size = new Size(75, 23);
            this.UpdateButton.TabIndex = 0;
            this.UpdateButton.Text = "Update now";
            this.UpdateButton.Click += new EventHandler(this.UpdateButton_Click);
            // 
            // LaterButton
            // 
            this.LaterButton.DialogResult = DialogResult.Cancel;
            this.LaterButton.Location = new Point(297, 130);
            this.LaterButton.Name = "LaterButton";
            this.LaterButton.Size = new Size(75, 23);
            this.LaterButton.TabIndex = 1;
            this.LaterButton.Text = "Later";
            // 
            // UpdateForm
            // 
            this.AcceptButton = this.UpdateButton;
            this.CancelButton = this.LaterButton;
            this.ClientSize = new Size(384, 165);
            this.Controls.Add(this.MessageLabel);
            this.Controls.Add(this.DownloadProgress);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.UpdateButton);
            this.Controls.Add(this.LaterButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Quasazo Update";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
