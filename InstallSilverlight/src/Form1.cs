/*
 * Shows a fixed dialog asking whether to install Silverlight; on Install it ends a running Quasazo
 * process, downloads the installer into the temp folder and runs it. Install_Click creates the
 * downloader and attaches the progress and completion handlers before starting it. Those handlers
 * update the labels and bar, then either launch the file and close with OK, or restore the form
 * and show the error. The Downloading flag, set only once a download has started, decides whether
 * Cancel must confirm and stop it before closing.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Pelbeza.Sys.Net;

namespace InstallSilverlight
{
  public class Form1 : Form
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    /// <summary>
    /// A new instance is made on each Install click; the handlers and Cancel_Click read it, so they
    /// rely on Install_Click having set it first.
    /// </summary>
    private HTTPFileDownloader client = null;
    /// <summary>
    /// True from a successful StartDownload until a failed completion; Cancel_Click asks for
    /// confirmation only while it is set.
    /// </summary>
    private bool Downloading = false;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Button Install;
    private System.Windows.Forms.Button Cancel;
    private System.Windows.Forms.ProgressBar progressBar1;
    private System.Windows.Forms.Label StatusLabel;
    private System.Windows.Forms.Label BytesLabel;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    public Form1()
    {
      InitializeComponent();
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.label2 = new System.Windows.Forms.Label();
      this.Install = new System.Windows.Forms.Button();
      this.Cancel = new System.Windows.Forms.Button();
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.StatusLabel = new System.Windows.Forms.Label();
      this.BytesLabel = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(15, 13);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(485, 51);
      this.label2.TabIndex = 2;
      this.label2.Text = "Quasazo requires Microsoft Silverlight to be installed on your system.  Do yo" +
          "u wish to install Microsoft Silverlight?";
      // 
      // Install
      // 
      this.Install.Location = new System.Drawing.Point(240, 111);
      this.Install.Name = "Install";
      this.Install.Size = new System.Drawing.Size(147, 23);
      this.Install.TabIndex = 3;
      this.Install.Text = "Install Silverlight";
      this.Install.UseVisualStyleBackColor = true;
      this.Install.Click += new System.EventHandler(this.Install_Click);
      // 
      // Cancel
      // 
      this.Cancel.Location = new System.Drawing.Point(393, 111);
      this.Cancel.Name = "Cancel";
      this.Cancel.Size = new System.Drawing.Size(107, 23);
      this.Cancel.TabIndex = 4;
      this.Cancel.Text = "Cancel";
      this.Cancel.UseVisualStyleBackColor = true;
      this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
      // 
      // progressBar1
      // 
      this.progressBar1.Location = new System.Drawing.Point(12, 82);
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size(488, 23);
      this.progressBar1.TabIndex = 5;
      this.progressBar1.Visible = false;
      // 
      // StatusLabel
      // 
      this.StatusLabel.Location = new System.Drawing.Point(15, 64);
      this.StatusLabel.Name = "StatusLabel";
      this.StatusLabel.Size = new System.Drawing.Size(251, 15);
      this.StatusLabel.TabIndex = 6;
      this.StatusLabel.Text = "status";
      this.StatusLabel.Visible = false;
      // 
      // BytesLabel
      // 
      this.BytesLabel.Location = new System.Drawing.Point(295, 64);
      this.BytesLabel.Name = "BytesLabel";
      this.BytesLabel.Size = new System.Drawing.Size(205, 15);
      this.BytesLabel.TabIndex = 7;
      this.BytesLabel.Text = "bytes";
      this.BytesLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
      this.BytesLabel.Visible = false;
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(512, 146);
      this.Controls.Add(this.BytesLabel);
      this.Controls.Add(this.StatusLabel);
      this.Controls.Add(this.progressBar1);
      this.Controls.Add(this.Cancel);
      this.Controls.Add(this.Install);
      this.Controls.Add(this.label2);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.Name = "Form1";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Quasazo Installer";
      this.TopMost = true;
      this.ResumeLayout(false);

    }

    #endregion

    private void Install_Click(object sender, EventArgs e)
    {
      // Only the first process of that name is killed; with none running nothing happens.
      Process[] lsProcesses = Process.GetProcessesByName("Quasazo");
      if (lsProcesses.Length > 0)
      {
        lsProcesses[0].Kill();
      }

			// Kept in a field because the completion handler starts the file at this same path.
			silverlightPath = Path.Combine(Path.GetTempPath(), "silverlight.exe");
			client = new HTTPFileDownloader("https://www.microsoft.com/silverlight/handlers/getsilverlight.ashx?v=1.0", null, silverlightPath,
				"Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; .NET CLR 3.0.04506; InfoPath.2; .NET CLR 1.1.4322; .NET CLR 3.5.20404)");
      // Handlers are attached before StartDownload so they are in place when it raises events.
      client.DownloadFileComplete += new EventHandler(client_DownloadFileComplete);
      client.DownloadProgressChanged += new EventHandler(client_DownloadProgressChanged);
      try
      {
        client.StartDownload();
      }
      catch(Exception)
      {
        // The form is left unchanged, with Install still enabled, so the user can try again.
        MessageBox.Show("There was an error while trying to download Silverlight. Please ensure your comptuer is connected to the internet.");
        return;
      }
      // Sets the 0 to 100 range that DownloadPercent is later assigned into.
      progressBar1.Maximum = 100;
      progressBar1.Minimum = 0;
      Install.Enabled = false;
      Downloading = true;
    }

    void client_DownloadProgressChanged(object sender, EventArgs e)
    {
      StatusLabel.Text = "Downloading Microsoft Silverlight...";
      // Integer division truncates, so 1536 of 10000 bytes shows "1kb/9kb".
      BytesLabel.Text = String.Format("{0}kb/{1}kb", (client.Bytes/1024), client.TotalBytes/1024);
      progressBar1.Value = client.DownloadPercent;
      StatusLabel.Visible = true;
      BytesLabel.Visible = true;
      progressBar1.Visible = true;

    }

    string silverlightPath;
    void client_DownloadFileComplete(object sender, EventArgs e)
    {
      progressBar1.Visible = false;
      if (client.DownloadSucceeded)
      {
        // Process.Start does not wait, so the form closes with OK while the installer is still
        // running.
        Process process = Process.Start(silverlightPath);
        DialogResult = DialogResult.OK;
        Close();
      }
      else
      {
        // Returns the form to its state before the download so Install can be clicked again.
        Downloading = false;
        StatusLabel.Visible = false;
        BytesLabel.Visible = false;
        progressBar1.Visible = false;
        Install.Enabled = true;
        MessageBox.Show(client.DownloadError, "Microsoft Silverlight download failed");
      }
    }

    private void Cancel_Click(object sender, EventArgs e)
    {
      if (Downloading)
      {
        // Answering No leaves the download running and the form open.
        if (DialogResult.No == MessageBox.Show("Do you wish to cancel installation of Microsoft Silverlight?", "Quasazo", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
        {
          return;
        }
        client.CancelDownload();
      }
      // With no download in progress the form closes at once.
      DialogResult = DialogResult.Cancel;
      Close();
    }
  }
}
