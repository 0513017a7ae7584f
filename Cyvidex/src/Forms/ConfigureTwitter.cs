using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cyvidex.Forms
{
    /// <summary>
    /// The Twitter account that tweets are sent from, and whether the channels watched are
    /// tweeted automatically.
    /// </summary>
    public class ConfigureTwitter : Form
    {
        private Label UsernameLabel;
        private TextBox UsernameBox;
        private Label PasswordLabel;
        private TextBox PasswordBox;
        private CheckBox AutoTwitterBox;
        private Button OKButton;
        private Button CancelConfigureButton;

        public ConfigureTwitter()
        {
            InitializeComponent();
        }

        public string Username
        {
            get { return UsernameBox.Text; }
            set { UsernameBox.Text = value; }
        }

        public string Password
        {
            get { return PasswordBox.Text; }
            set { PasswordBox.Text = value; }
        }

        public bool AutoTwitter
        {
            get { return AutoTwitterBox.Checked; }
            set { AutoTwitterBox.Checked = value; }
        }

        private void InitializeComponent()
        {
            this.UsernameLabel = new Label();
            this.UsernameBox = new TextBox();
            this.PasswordLabel = new Label();
            this.PasswordBox = new TextBox();
            this.AutoTwitterBox = new CheckBox();
            this.OKButton = new Button();
            this.CancelConfigureButton = new Button();
            this.SuspendLayout();
            // 
            // UsernameLabel
            // 
            this.UsernameLabel.AutoSize = true;
            this.UsernameLabel.Location = new Point(12, 15);
            this.UsernameLabel.Name = "UsernameLabel";
            this.UsernameLabel.Text = "Username:";
            // 
            // UsernameBox
            // 
            this.UsernameBox.Location = new Point(90, 12);
            this.UsernameBox.Name = "UsernameBox";
            this.UsernameBox.Size = new Size(182, 20);
            this.UsernameBox.TabIndex = 0;
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new Point(12, 41);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Text = "Password:";
            // 
            // PasswordBox
            // 
            this.PasswordBox.Location = new Point(90, 38);
            this.PasswordBox.Name = "PasswordBox";
            this.PasswordBox.Size = new Size(182, 20);
            this.PasswordBox.TabIndex = 1;
            this.PasswordBox.UseSystemPasswordChar = true;
            // 
            // AutoTwitterBox
            // 
            this.AutoTwitterBox.AutoSize = true;
            this.AutoTwitterBox.Location = new Point(15, 68);
            this.AutoTwitterBox.Name = "AutoTwitterBox";
            this.AutoTwitterBox.TabIndex = 2;
            this.AutoTwitterBox.Text = "Tweet the channels I watch";
            // 
            // OKButton
            // 
            this.OKButton.DialogResult = DialogResult.OK;
            this.OKButton.Location = new Point(116, 98);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new Size(75, 23);
            this.OKButton.TabIndex = 3;
            this.OKButton.Text = "OK";
            // 
            // CancelConfigureButton
            // 
            this.CancelConfigureButton.DialogResult = DialogResult.Cancel;
            this.CancelConfigureButton.Location = new Point(197, 98);
            this.CancelConfigureButton.Name = "CancelConfigureButton";
            this.CancelConfigureButton.Size = new Size(75, 23);
            this.CancelConfigureButton.TabIndex = 4;
            this.CancelConfigureButton.Text = "Cancel";
            // 
            // ConfigureTwitter
            // 
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.CancelConfigureButton;
            this.ClientSize = new Size(284, 133);
            this.Controls.Add(this.UsernameLabel);
            this.Controls.Add(this.UsernameBox);
            this.Controls.Add(this.PasswordLabel);
            this.Controls.Add(this.PasswordBox);
            this.Controls.Add(this.AutoTwitterBox);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.CancelConfigureButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigureTwitter";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Configure Twitter";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
