/*
 * Signs a user in through an asynchronous web-service client and offers simple email and password
 * checks plus links for password recovery and signup. The constructor creates the client, hooks
 * Service_LoginCompleted to its completion event and reads its URL from configuration. SignIn
 * derives machine identifiers from MD5 hashes, starts the asynchronous login, then pumps Windows
 * Forms messages while polling loginCompleted. The completion handler fills loginResult,
 * loginMessage and loginResponse, which the public properties expose.
 */
using System;
using System.Text;
using System.Threading;
using System.Web;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using log4net;

namespace Cyvidex
{
    public class LoginManager
    {
        /// <summary>
        /// Stays null if the client constructor throws, since the catch below only logs.
        /// </summary>
        protected Pelbeza.Services.WebService.ClientService Service = null;
		public Pelbeza.Services.WebService.LoginResponse LoginResponse
		{
			get { return loginResponse; }
		}
		public bool LoginResult
		{
			get { return loginResult; }
		}
		protected string loginMessage;
		public string LoginMessage
		{
			get { return loginMessage; }
		}

        protected int PasswordMinLength = 5;
        protected Regex EmailRegex = new Regex("^[^ @]+@[^ @]+$");

        /// <summary>
        /// Set by the completion handler and polled by SignIn, which clears it before each call.
        /// </summary>
        protected bool loginCompleted = false;
        protected Pelbeza.Services.WebService.LoginResponse loginResponse = null;
        protected bool loginResult = false;
        /// <summary>
        /// Milliseconds, compared against the Environment.TickCount difference in SignIn.
        /// </summary>
        protected int LoginTimeout = 10000; // 10 seconds

		public LoginManager()
        {
			try
			{
				Service = new Pelbeza.Services.WebService.ClientService();
				Service.LoginWithErrorHandlingCompleted += new Pelbeza.Services.WebService.LoginWithErrorHandlingCompletedEventHandler(Service_LoginCompleted);
				// An empty URL is used when the configuration key is absent.
				Service.Url = Pelbeza.Configuration.AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/soapservice", "");
			}
			catch (Exception e)
			{
				Application.GetApplication().Log.Error(e.Message, e);
			}
        }

        /// <summary>
        /// On error, loginResponse is left untouched, so it keeps the null that SignIn set before
        /// the call.
        /// </summary>
        private void Service_LoginCompleted(object sender, Pelbeza.Services.WebService.LoginWithErrorHandlingCompletedEventArgs e)
		{
			loginCompleted = true;
            if (e.Error == null)
			{
                loginResult = e.Result.authenticated;
                loginMessage = e.Result.message;
                loginResponse = e.Result;
            }
            else
			{
                loginResult = false;
                loginMessage = e.Error.Message;
            }
        }
		
		public void ForgotPassword()
		{
			Application.GetApplication().OpenUrl("http://www.streamportal.example/user/forgot_password/");
		}
		
		public void Signup()
		{
			Application.GetApplication().OpenUrl("http://www.streamportal.example/user/signup/");
		}

        public bool IsEmailValid(string Email)
        {
            // Requires one "@" with at least one non-space, non-"@" character on each side, so
            // "a@b" passes and "a b@c" fails.
            Match match = EmailRegex.Match(Email);
            return match.Success;
        }
        public bool IsPasswordValid(string Password)
        {
            // With the minimum of 5, "abcde" passes and "abcd" fails.
            return Password.Length >= PasswordMinLength;
        }

		/// <summary>
		/// Returns the login result and hands back the hashed node id through NodeId, even when the
		/// login fails or times out.
		/// </summary>
		public bool SignIn(string Email, string Password, byte[] MACAddress, ref string NodeId)
		{
			// machine id from the user name + mac address
			StringBuilder MachineId = new StringBuilder();
			MachineId.Append(Email);            // the username

			StringBuilder HexMac = new StringBuilder();
			// Each byte becomes two lowercase hex digits, so a 6-byte MAC gives 12 characters.
			foreach (byte b in MACAddress)		// the MAC
				HexMac.AppendFormat("{0:x2}", b);
			MachineId.Append(HexMac);
			byte[] utf8bytes = Encoding.UTF8.GetBytes(MachineId.ToString());

			byte[] machineBytes = new MD5CryptoServiceProvider().ComputeHash(utf8bytes);
			// Hashing the MAC alone gives an id that is the same for every user on the machine,
			// while machineBytes also depends on the email.
			byte[] macBytes = new MD5CryptoServiceProvider().ComputeHash(MACAddress);

			StringBuilder AlwaysMachineId = new StringBuilder();
			foreach (byte b in macBytes)
				AlwaysMachineId.AppendFormat("{0:x2}", b);
			StringBuilder nodeId = new StringBuilder();
			foreach (byte b in machineBytes)
				nodeId.AppendFormat("{0:x2}", b);

			// convert hash to hex and return it
			NodeId = nodeId.ToString();

			// encode login info in base64 UTF8
			string loginInfo = Email + " " + Password + " " + NodeId + " " + AlwaysMachineId + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
			string loginInfoUTF8Base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(loginInfo));

            // Cleared before the call so that the loop below waits for this call's completion.
            loginCompleted = false;
            loginResult = false;
            loginResponse = null;
            Service.LoginWithErrorHandlingAsync(loginInfoUTF8Base64, AlwaysMachineId.ToString());

            // wait for response - if timeout, then return false - allowing screen to redraw
            int StartTime = Environment.TickCount;
            while (!loginCompleted)
            {
                // Processes pending window messages so the screen can redraw while the login is
                // waiting.
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(250);
                // Checked every 250 ms, so a timeout is noticed at most about a quarter-second
                // after 10 seconds.
                if (Environment.TickCount - StartTime > LoginTimeout)
                {
                    // re-initialise - the background thread may be hanging around and might send a LoginCompleted still
                    Service.Dispose();
                    // The new client gets the same URL and handler so that a later SignIn can
                    // still complete.
                    Service = new Pelbeza.Services.WebService.ClientService();
					Service.Url = Pelbeza.Configuration.AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/soapservice", "");
                    Service.LoginWithErrorHandlingCompleted += new Pelbeza.Services.WebService.LoginWithErrorHandlingCompletedEventHandler(Service_LoginCompleted);

                    // set message
                    loginMessage = "Server did not respond in time.\nPlease try again later.";
                    break;
                }
            }
			// False after a timeout or error, since loginResult was cleared before the call.
			return loginResult;
		}
    }
}
