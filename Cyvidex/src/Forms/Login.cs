using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace Cyvidex.Forms
{
    /// <summary>
    /// The sign-in dialog: checks the email and password as LoginManager wants them, signs in
    /// through it and shows its message when that fails. On success the email becomes the last
    /// one used, "Remember me" keeps the password and signs in automatically next time, and the
    /// user's settings are loaded. Cancel (or closing) gives DialogResult.Cancel.
    /// </summary>
    public class Login : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Label EmailLabel;
        private TextBox EmailBox;
        private Label PasswordLabel;
        private TextBox PasswordBox;
        private CheckBox RememberBox;
        private Label MessageLabel;
        private LinkLabel ForgotPasswordLink;
        private LinkLabel SignupLink;
        private Button SignInButton;
        private Button CancelSignInButton;

        private LoginManager loginManager;
        private PasswordStore passwordStore;
        private UserSettings settings;
        private byte[] macAddress;
        private string nodeId = string.Empty;
        private string address = string.Empty;

        public Login()
        {
            InitializeComponent();
        }

        public LoginManager LoginManager
        {
            set { loginManager = value; }
        }

        /// <summary>
        /// Fills in the last email used and its remembered password.
        /// </summary>
        public PasswordStore PasswordStore
        {
            set
            {
                passwordStore = value;
                EmailBox.Text = passwordStore.LastEmail;
                PasswordBox.Text = passwordStore.GetPassword(passwordStore.LastEmail);
                RememberBox.Checked = PasswordBox.Text.Length > 0;
            }
        }

        public UserSettings Settings
        {
            set { settings = value; }
        }

        public byte[] MACAddress
        {
            set { macAddress = value; }
        }

        public string NodeId
        {
            get { return nodeId; }
        }

        public string Address
        {
            get { return address; }
        }

        private void SignInButton_Click(object sender, EventArgs e)
        {
            string email = EmailBox.Text.Trim();
            string password = PasswordBox.Text;
            if (!loginManager.IsEmailValid(email))
            {
                MessageLabel.Text = "Please enter a valid email address.";
                return;
            }
            if (!loginManager.IsPasswordValid(password))
            {
                MessageLabel.Text = "The password is too short.";
                return;
            }

            MessageLabel.Text = "Signing in...";
            SignInButton.Enabled = false;
            string node = nodeId;
            bool signedIn = false;
            try
            {
                signedIn = loginManager.SignIn(email, password, macAddress, ref node);
                MessageLabel.Text = signedIn ? string.Empty : loginManager.LoginMessage;
            }
            catch (Exception ex)
            {
                log.Warn("Sign in failed", ex);
                MessageLabel.Text = ex.Message;
            }
            SignInButton.Enabled = true;
            if (!signedIn)
            {
                return;
            }

            nodeId = node;
            address = email;
            passwordStore.LastEmail = email;
            passwordStore.SetPassword(email, RememberBox.Checked ? password : string.Empty);
            passwordStore.Save();
            settings.Load(email);
            settings.AutoSignIn = RememberBox.Checked;
            settings.Save();
            DialogResult = DialogResult.OK;
        }

        private void ForgotPasswordLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            loginManager.ForgotPassword();
        }

        private void SignupLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            loginManager.Signup();
        }

        private void InitializeComponent()
        {
            this.EmailLabel = new Label();
            this.EmailBox = new TextBox();
            this.PasswordLabel = new Label();
            this.PasswordBox = new TextBox();
            this.RememberBox = new CheckBox();
            this.MessageLabel = new Label();
            this.ForgotPasswordLink = new LinkLabel();
            this.SignupLink = new LinkLabel();
            this.SignInButton = new Button();
            this.CancelSignInButton = new Button();
            this.SuspendLayout();
            // 
            // EmailLabel
            // 
            this.EmailLabel.AutoSize = true;
            this.EmailLabel.Location = new Point(12, 15);
            this.EmailLabel.Name = "EmailLabel";
            this.EmailLabel.Text = "Email:";
            // 
            // EmailBox
            // 
            this.EmailBox.Location = new Point(90, 12);
            this.EmailBox.Name = "EmailBox";
            this.EmailBox.Size = new Size(222, 20);
            this.EmailBox.TabIndex = 0;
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
            this.PasswordBox.Size = new Size(222, 20);
            this.PasswordBox.TabIndex = 1;
            this.PasswordBox.UseSystemPasswordChar = true;
            // 
            // RememberBox
            // 
            this.RememberBox.AutoSize = true;
            this.RememberBox.Location = new Point(90, 64);
            this.RememberBox.Name = "RememberBox";
            this.RememberBox.TabIndex = 2;
            this.RememberBox.Text = "Remember me";
            // 
            // MessageLabel
            // 
            this.MessageLabel.ForeColor = Color.DarkRed;
            this.MessageLabel.Location = new Point(12, 90);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new Size(300, 40);
            // 
            // ForgotPasswordLink
            // 
            this.ForgotPasswordLink.AutoSize = true;
            this.ForgotPasswordLink.Location = new Point(12, 136);
            this.ForgotPasswordLink.Name = "ForgotPasswordLink";
            this.ForgotPasswordLink.TabIndex = 5;
            this.ForgotPasswordLink.Text = "Forgot your password?";
            this.ForgotPasswordLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.ForgotPasswordLink_LinkClicked);
            // 
            // SignupLink
            // 
            this.SignupLink.AutoSize = true;
            this.SignupLink.Location = new Point(12, 156);
            this.SignupLink.Name = "SignupLink";
            this.SignupLink.TabIndex = 6;
            this.SignupLink.Text = "Sign up";
            this.SignupLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.SignupLink_LinkClicked);
            // 
            // SignInButton
            // 
            this.SignInButton.Location = new Point(156, 151);
            this.SignInButton.Name = "SignInButton";
            this.SignInButton.Size = new Size(75, 23);
            this.SignInButton.TabIndex = 3;
            this.SignInButton.Text = "Sign in";
            this.SignInButton.Click += new EventHandler(this.SignInButton_Click);
            // 
            // CancelSignInButton
            // 
            this.CancelSignInButton.DialogResult = DialogResult.Cancel;
            this.CancelSignInButton.Location = new Point(237, 151);
            this.CancelSignInButton.Name = "CancelSignInButton";
            this.CancelSignInButton.Size = new Size(75, 23);
            this.CancelSignInButton.TabIndex = 4;
            this.CancelSignInButton.Text = "Cancel";
            // 
            // Login
            // 
            this.AcceptButton = this.SignInButton;
            this.CancelButton = this.CancelSignInButton;
            this.ClientSize = new Size(324, 186);
            this.Controls.Add(this.EmailLabel);
            this.Controls.Add(this.EmailBox);
            this.Controls.Add(this.PasswordLabel);
            this.Controls.Add(this.PasswordBox);
            this.Controls.Add(this.RememberBox);
            this.Controls.Add(this.MessageLabel);
            this.Controls.Add(this.ForgotPasswordLink);
            this.Controls.Add(this.SignupLink);
            this.Controls.Add(this.SignInButton);
            this.Controls.Add(this.CancelSignInButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Login";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Sign in to Quasazo";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
