using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Cyvidex.Forms
{
    /// <summary>
    /// Asks before the collected support file (logs, settings and channel database) is sent, with
    /// a comment from the user; OK sends.
    /// </summary>
    public class SendSupportInfo : Form
    {
        private Label DescriptionLabel;
        private Label CommentLabel;
        private TextBox CommentBox;
        private Button SendButton;
        private Button CancelSendButton;

        public SendSupportInfo()
        {
            InitializeComponent();
        }

        public string SupportInfoFilename
        {
            set
            {
                long size = File.Exists(value) ? new FileInfo(value).Length : 0;
                DescriptionLabel.Text = "Quasazo will send " + value + " (" + (size / 1024) + " kb), which holds its logs and settings, to the Quasazo team.";
            }
        }

        public string UserComment
        {
            get { return CommentBox.Text; }
        }

        private void InitializeComponent()
        {
            this.DescriptionLabel = new Label();
            this.CommentLabel = new Label();
            this.CommentBox = new TextBox();
            this.SendButton = new Button();
            this.CancelSendButton = new Button();
            this.SuspendLayout();
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(12, 12);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(400, 44);
            // 
            // CommentLabel
            // 
            this.CommentLabel.AutoSize = true;
            this.CommentLabel.Location = new Point(12, 62);
            this.CommentLabel.Name = "CommentLabel";
            this.CommentLabel.Text = "Please describe the problem:";
            // 
            // CommentBox
            // 
            this.CommentBox.Location = new Point(12, 82);
            this.CommentBox.Multiline = true;
            this.CommentBox.Name = "CommentBox";
            this.CommentBox.ScrollBars = ScrollBars.Vertical;
            this.CommentBox.Size = new Size(400, 120);
            this.CommentBox.TabIndex = 0;
            // 
            // SendButton
            // 
            this.SendButton.DialogResult = DialogResult.OK;
            this.SendButton.Location = new Point(256, 214);
            this.SendButton.Name = "SendButton";
            this.SendButton.Size = new Size(75, 23);
            this.SendButton.TabIndex = 1;
            this.SendButton.Text = "Send";
            // 
            // CancelSendButton
            // 
            this.CancelSendButton.DialogResult = DialogResult.Cancel;
            this.CancelSendButton.Location = new Point(337, 214);
            this.CancelSendButton.Name = "CancelSendButton";
            this.CancelSendButton.Size = new Size(75, 23);
            this.CancelSendButton.TabIndex = 2;
            this.CancelSendButton.Text = "Cancel";
            // 
            // SendSupportInfo
            // 
            this.CancelButton = this.CancelSendButton;
            this.ClientSize = new Size(424, 249);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.CommentLabel);
            this.Controls.Add(this.CommentBox);
            this.Controls.Add(this.SendButton);
            this.Controls.Add(this.CancelSendButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SendSupportInfo";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Send logs";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
