using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cyvidex.Forms
{
    /// <summary>
    /// Lets the user edit the tweet before it is sent; OK tweets Message.
    /// </summary>
    public class SendTwitterMessage : Form
    {
        private TextBox MessageText;
        private Button TweetButton;
        private Button CancelTweetButton;

        public SendTwitterMessage()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return MessageText.Text; }
            set { MessageText.Text = value; }
        }

        private void InitializeComponent()
        {
            this.MessageText = new TextBox();
            this.TweetButton = new Button();
            this.CancelTweetButton = new Button();
            this.SuspendLayout();
            // 
            // MessageText
            // 
            this.MessageText.Location = new Point(12, 12);
            this.MessageText.Multiline = true;
            this.MessageText.Name = "MessageText";
            this.MessageText.Size = new Size(360, 80);
            this.MessageText.TabIndex = 0;
            // 
            // TweetButton
            // 
            this.TweetButton.DialogResult = DialogResult.OK;
            this.TweetButton.Location = new Point(216, 104);
            this.TweetButton.Name = "TweetButton";
            this.TweetButton.Size = new Size(75, 23);
            this.TweetButton.TabIndex = 1;
            this.TweetButton.Text = "Tweet";
            // 
            // CancelTweetButton
            // 
            this.CancelTweetButton.DialogResult = DialogResult.Cancel;
            this.CancelTweetButton.Location = new Point(297, 104);
            this.CancelTweetButton.Name = "CancelTweetButton";
            this.CancelTweetButton.Size = new Size(75, 23);
            this.CancelTweetButton.TabIndex = 2;
            this.CancelTweetButton.Text = "Cancel";
            // 
            // SendTwitterMessage
            // 
            this.AcceptButton = this.TweetButton;
            this.CancelButton = this.CancelTweetButton;
            this.ClientSize = new Size(384, 139);
            this.Controls.Add(this.MessageText);
            this.Controls.Add(this.TweetButton);
            this.Controls.Add(this.CancelTweetButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SendTwitterMessage";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Tweet";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
