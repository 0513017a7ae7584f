using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cyvidex.Forms
{
    /// <summary>
    /// Tells the user that the automatic sign-in failed and why; the sign-in dialog follows.
    /// </summary>
    public class LoginFailure : Form
    {
        private Label DescriptionLabel;
        private TextBox ErrorMessage;
        private Button OKButton;

        public LoginFailure(Exception e)
        {
            InitializeComponent();
            ErrorMessage.Text = e.Message;
        }

        private void InitializeComponent()
        {
            this.DescriptionLabel = new Label();
            this.ErrorMessage = new TextBox();
            this.OKButton = new Button();
            this.SuspendLayout();
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.AutoSize = true;
            this.DescriptionLabel.Location = new Point(12, 12);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Text = "Quasazo could not sign you in automatically:";
            // 
            // ErrorMessage
            // 
            this.ErrorMessage.Location = new Point(12, 36);
            this.ErrorMessage.Multiline = true;
            this.ErrorMessage.Name = "ErrorMessage";
            this.ErrorMessage.ReadOnly = true;
            this.ErrorMessage.Size = new Size(360, 80);
            this.ErrorMessage.TabStop = false;
            // 
            // OKButton
            // 
            this.OKButton.DialogResult = DialogResult.OK;
            this.OKButton.Location = new Point(297, 128);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new Size(75, 23);
            this.OKButton.Text = "OK";
            // 
            // LoginFailure
            // 
            this.AcceptButton = this.OKButton;
            this.ClientSize = new Size(384, 163);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.ErrorMessage);
            this.Controls.Add(this.OKButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginFailure";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Quasazo Sign In";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
