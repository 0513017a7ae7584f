/*
 * Builds, runs and tears down a tray-based video player around one shared Application object. Run
 * calls Init, Start and Shutdown in that order. Init wires logging, statistics, the DNS cache, a
 * local UI web server, the tray icon and three menus, waits for a network, signs in, and creates
 * the main channel, its node, the player window, the MMS sink and the channel list. Start launches
 * the comms thread, loads the UI page, sets up the message channels and then blocks in the
 * WinForms message loop. The menu, tray and notification handlers all work on fields that Init
 * fills, so they assume Init has already run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using log4net;
using AnnealingStream;
using Pelbeza.Configuration;
using Pelbeza.Sys.OS;
using Pelbeza.Sys.OS.Interop;
using Pelbeza.Sys.Net;
using Pelbeza.Sys.FS;
using Pelbeza.Storage.SQLite;
using Pelbeza.Services;
using Pelbeza.Handlers.Command;
using Pelbeza.Handlers.Update;
using Pelbeza.Handlers.Javascript;
using Pelbeza.Handlers.Statistics;
using Pelbeza.Handlers.Notification;
using Pelbeza.Services.WebService;
using Pelbeza.Services.TwitterClient;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Channels;
using Pelbeza.Services.ChannelManager.Interfaces;
using Pelbeza.Services.ChannelManager.Schedulers;
using Pelbeza.Services.ChannelManager.Protocols;
using Pelbeza.Services.ChannelManager.MessageFindingStrategies;
using Pelbeza.Services.Notification;
using Pelbeza.Services.Statistics;
using Pelbeza.SplitStream.StreamPipe;
using Pelbeza.SplitStream.ChannelCodec;
using Pelbeza.SplitStream.LayeredPacketizer;
using Pelbeza.SplitStream.Interfaces;
using Pelbeza.Applications.PastryControl;
using Cyvidex.Forms;
using Cyvidex.Support;
using Cyvidex.Statistics;
using HttpServer = Pelbeza.Sys.Net.HttpServer;
using VMCodec = Pelbeza.SplitStream.LayeredPacketizer.VMCodec;

namespace Cyvidex
{
    /// <summary>
    /// Exposed to COM. GetApplication hands out a lazily created shared instance, and static code
    /// such as GetAllowedChannelsThread and the logout and close handlers reach the application
    /// through it. The constructor is public, so the shared instance is only the one that
    /// GetApplication created.
    /// </summary>
    [ComVisibleAttribute(true)]
    public class Application
    {
        // Static members
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the instance that GetApplication returns; it stays null until that method is first
        /// called.
        /// </summary>
        private static Application application = null;
        /// <summary>
        /// Statistics record manager, assigned in Init; Init then uses it to fetch the
        /// "cyvidex"/"main" record.
        /// </summary>
        private static StatisticsRecordManager sm = null;
        /// <summary>
        /// Record that Init fills with the config file name, the tray defaults and the UTC start
        /// time.
        /// </summary>
        private static StatisticsRecord appStatistics;

        // Constructors
        public Application()
        {
            // Sets both tweet counters to zero; every other field starts from its initializer.
            ClearSession();
        }

        public static Application GetApplication()
        {
            // Creates the instance on the first call; each later call returns that same object.
            if (application == null)
            {
                application = new Application();
            }
            return application;
        }

        /// <summary>
        /// Developer flag. It changes log appender setup in InitLogging, is passed to the primary
        /// channel, and enables the synchronous console channel in SetupChannelManager.
        /// </summary>
        private bool bDeveloper = false;
        private bool bDebugGUIMode = false;
        /// <summary>
        /// Set by CheckForUpdate when the user declines a non-critical update; stays empty
        /// otherwise.
        /// </summary>
        protected string cancelledUpdateVersion = string.Empty;
        /// <summary>
        /// Filled by sign-in. It is appended to the account and help URLs and sent to the
        /// allowed-channels service.
        /// </summary>
        protected string nodeId = string.Empty;
        protected string activeEmail = string.Empty;
        protected string activeEmailHash = string.Empty;
        protected Guid sessionId = Guid.Empty;
        protected GlobalSettings globalSettings = new GlobalSettings();
        protected UserSettings settings = new UserSettings();
        protected Tweeter tweeter = null;

        // Member variables
        private bool bSystemStartup = false;
        private bool bDemoMode = false;
        private bool bStreamMode = false;
        private bool bTestingMode = false;
        private bool bShutdownBegun = false;
        /// <summary>
        /// 16-byte buffer that CheckNetworkConnectivity fills through a ref argument; Login then
        /// passes it to sign-in and to the login dialog.
        /// </summary>
        private byte[] MACAddress = new byte[16];
        /// <summary>
        /// The notification most recently passed to DisplayNotificationMessage; the balloon and
        /// popup click handlers act on it.
        /// </summary>
        private NotificationMessage currentMessage = null;
        /// <summary>
        /// When false, Init skips CreateMainPlayerUI, so mainPlayerUI stays null. Most UI handlers
        /// then do nothing, and tuning opens the MMS sink URL instead of the window.
        /// </summary>
        private bool uiEnabled = true;

        // Accessors
        public ILog Log
        {
            get { return log; }
        }

        public bool DeveloperMode
        {
            get { return bDeveloper; }
            set
            {
                bDeveloper = value;
                // Also pushes the flag into AppConfig.developerMode, so configuration code sees
                // the same mode as this object.
                AppConfig.developerMode = value;
            }
        }

        public bool DebugGUIMode
        {
            get { return bDebugGUIMode; }
            set { bDebugGUIMode = value; }
        }

        public bool DemoMode
        {
            get { return bDemoMode; }
            set { bDemoMode = value; }
        }

        public bool StreamMode
        {
            get { return bStreamMode; }
            set { bStreamMode = value; }
        }

        public bool TestingMode
        {
            get { return bTestingMode; }
            set { bTestingMode = value; }
        }

        public bool SystemStartup
        {
            get { return bSystemStartup; }
            set { bSystemStartup = value; }
        }

        public string CancelledUpdateVersion
        {
            get { return cancelledUpdateVersion; }
        }

        /// <summary>
        /// Returns the shared ProgramChannelManager that Init assigns; it is null before Init.
        /// </summary>
        public ProgramChannelManager ProgramChanneManager
        {
            get { return programChannelManager; }
        }

        /// <summary>
        /// The primary PlayerController built by CreateMainChannel; it is null until Init reaches
        /// that step.
        /// </summary>
        public PlayerController Controller
        {
            get { return mainChannel; }
        }

        public NotifyIconEx TrayIcon
        {
            get { return trayIcon; }
        }

        public NotificationCentre NotificationCentre
        {
            get { return notificationCentre; }
        }

        public ApplicationTrayMenu TrayMenu
        {
            get { return trayMenu; }
        }

        public ApplicationMainMenu MainMenu
        {
            get { return mainMenu; }
        }

        public ApplicationContextMenu ContextMenu
        {
            get { return contextMenu; }
        }

        public string NodeId
        {
            get { return nodeId; }
            set { nodeId = value; }
        }

        public string ActiveEmail
        {
            get { return activeEmail; }
            set
            {
                // The setter stores the address and recomputes its hash, so ActiveEmailHash always
                // matches the last value set. The value must not be null, because
                // Encoding.GetBytes rejects a null string.
                activeEmail = value;

                MD5 md5 = new MD5CryptoServiceProvider();
                // MD5 gives 16 bytes. The "{0:x2}" format turns each byte into two lowercase hex
                // digits, so the hash is always 32 characters; for example, byte 0x0a becomes
                // "0a", not "a".
                byte[] result = md5.ComputeHash(Encoding.UTF8.GetBytes(activeEmail));

                StringBuilder strbuilder = new StringBuilder();
                foreach (byte b in result)
                    strbuilder.AppendFormat("{0:x2}", b);
                activeEmailHash = strbuilder.ToString();
            }
        }

        public string ActiveEmailHash
        {
            get { return activeEmailHash; }
        }

        public Guid SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }

        public GlobalSettings GlobalSettings
        {
            get { return globalSettings; }
        }

        public UserSettings Settings
        {
            get { return settings; }
        }

        public Tweeter Tweeter
        {
            get { return tweeter; }
        }

        public bool ShutdownBegun
        {
            // Becomes true as the first step of Shutdown and is never reset.
            get { return bShutdownBegun; }
        }

        public bool UIEnabled
        {
            get { return uiEnabled; }
            set { uiEnabled = value; }
        }

        // OnTerminate event
        public event EventHandler OnApplicationTerminate;

        // Non-static functions

        public void TuneChannel(ProgramChannel Channel)
        {
            // If the window exists it is shown. Without a window, the MMS sink URL from the
            // configuration is opened through the shell so an external player can connect. The
            // channel is tuned in both cases.
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ShowWindow();
            }
            else
            {
                Process.Start(AppConfig.GetConfig.ReadString(Application.Name + "/configuration/sinks/mms/url"));
            }
            mainChannel.TuneChannel(Channel);
        }

        public StatisticsQueue StatsQueue
        {
            get { return statsQueue; }
        }

        public static string Name
        {
            get
            {
                // Entry assembly name. Every configuration key in this class starts with it, such
                // as Name + "/configuration/channel/opml".
                return Assembly.GetEntryAssembly().GetName().Name;
            }
        }

        public HttpServer UIServer
        {
            get
            {
                return uiServer;
            }
        }

        public void OnTuneChannel(object sender, EventArgs e)
        {
            // Only ProgramChannelMenuItem senders are valid; any other sender type throws
            // InvalidCastException here.
            ProgramChannelMenuItem item = (ProgramChannelMenuItem)sender;
            TuneChannel(item.programChannel);
        }

        public void OnStop(object sender, EventArgs e)
        {
            mainChannel.StopChannel();
        }

        public void OnShowAbout(object sender, EventArgs e)
        {
            // The About box is reused. A new one is made only when none exists yet or the last one
            // was disposed on closing.
            if (aboutBox == null || aboutBox.IsDisposed)
            {
                aboutBox = new AboutBox();
            }
            if (aboutBox.Visible == false)
            {
                // When the player is visible, the box is owned by it and kept on top without a
                // taskbar entry. Otherwise it stands alone with its own taskbar button.
                if (mainPlayerUI != null && mainPlayerUI.Visible == true)
                {
                    aboutBox.Owner = mainPlayerUI;
                    aboutBox.TopMost = true;
                    aboutBox.ShowInTaskbar = false;
                }
                else
                {
                    aboutBox.Owner = null;
                    aboutBox.TopMost = false;
                    aboutBox.ShowInTaskbar = true;
                }

                log.Debug("Show About Box");
                aboutBox.Show();
            }
            else
            {
                // A box that is already showing is raised rather than opened a second time.
                aboutBox.BringToFront();
            }
        }

        public void OnZoom(object sender, EventArgs e)
        {
            // The menu item carries the zoom percentage it applies.
            ZoomMenuItem item = (ZoomMenuItem)sender;
            if (mainPlayerUI != null)
            {
                mainPlayerUI.Zoom(item.zoomPercentage);
            }
        }

        public void OnMinimize(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.MinimizeWindow();
            }
        }

        public void OnFullScreen(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ToggleFullScreen();
            }
        }

        public void OnMute(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                // Toggles the player's mute state.
                mainPlayerUI.Muted = !mainPlayerUI.Muted;
            }
        }

        public void OnVolumeIncrease(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.VolumeIncrease();
            }
        }

        public void OnChannelWebsite(object sender, EventArgs e)
        {
            // Full screen is left first, so the browser window is not covered by the full-screen
            // player.
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == true)
            {
                mainPlayerUI.ToggleFullScreen();
            }
            UrlMenuItem item = (UrlMenuItem)sender;
            OpenUrl(item.programChannel.Link);
        }

        public string BuildAutoTweetMessage()
        {
            // Returns null when nothing is tuned, and AutoTweet and OnTweet both check for that.
            string tweet = null;
            if (mainChannel.ActiveChannel != null)
            {
                // The verb follows the channel type: "Listening to" for radio and "Watching"
                // otherwise.
                string action = (mainChannel.ActiveChannel.IsRadio == false) ? "Watching" : "Listening to";
                // The program name is included only when the channel reports one. A null or empty
                // name gives the shorter form with just the channel's short name.
                if (mainChannel.ActiveChannel.CurrentProgramName == null || mainChannel.ActiveChannel.CurrentProgramName == string.Empty)
                {
                    tweet = string.Format("{0} {1} on Quasazo", action, mainChannel.ActiveChannel.ShortName);
                }
                else
                {
                    tweet = string.Format("{0} {1} on {2} on Quasazo", action, mainChannel.ActiveChannel.CurrentProgramName, mainChannel.ActiveChannel.ShortName);
                }
                // Caps the text at 160 characters. A 170-character message keeps its first 157
                // characters plus "...", which is exactly 160.
                if (tweet.Length > 160)
                    tweet = tweet.Substring(0, 157) + "...";
            }
            return tweet;
        }

        public void AutoTweet()
        {
            // Sends nothing unless auto-tweeting is enabled in the user settings and a channel is
            // tuned. The true argument marks the tweet as automatic, which changes how
            // tweeter_Tweeted reports it.
            if (Settings.AutoTwitter == true)
            {
                string tweet = BuildAutoTweetMessage();
                if (tweet != null)
                {
                    Tweeter.Tweet(tweet, true);
                }
            }
        }

        public void OnTweet(object sender, EventArgs e)
        {
            // Modal compose dialog. Its owner is null when there is no player window.
            SendTwitterMessage box = new SendTwitterMessage();
            box.Owner = mainPlayerUI;
            // When the player is full screen or top-most, the dialog must also be top-most or it
            // would open behind the player.
            if (mainPlayerUI != null && (mainPlayerUI.FullScreen == true || mainPlayerUI.TopMost == true))
            {
                box.TopMost = true;
            }
            // Prefills the text with the automatic message when a channel is tuned, and with a
            // placeholder otherwise.
            string tweet = BuildAutoTweetMessage();
            if (tweet != null)
            {
                box.Message = tweet;
            }
            else
            {
                box.Message = "Enter tweet";
            }

            if (DialogResult.OK == box.ShowDialog())
            {
                // Sent as a manual tweet, so tweeter_Tweeted shows a balloon whether it succeeds
                // or fails.
                tweeter.Tweet(box.Message, false);
            }
        }

        public void OnConfigureTwitter(object sender, EventArgs e)
        {
            ConfigureTwitter box = new ConfigureTwitter();
            box.Owner = mainPlayerUI;
            if (mainPlayerUI != null && (mainPlayerUI.FullScreen == true || mainPlayerUI.TopMost == true))
            {
                box.TopMost = true;
            }
            // The dialog starts from the tweeter's current credentials and the stored auto-tweet
            // flag; they are written back only on OK.
            box.Username = tweeter.Username;
            box.Password = tweeter.Password;
            box.AutoTwitter = Settings.AutoTwitter;

            if (DialogResult.OK == box.ShowDialog())
            {
                tweeter.Username = box.Username;
                tweeter.Password = box.Password;
                if (box.AutoTwitter == true)
                {
                    if (Settings.AutoTwitter == false)
                    {
                        Settings.AutoTwitter = true;
                        AutoTweet();
                    }
                }
                Settings.AutoTwitter = box.AutoTwitter;
            }
        }

        public void OnTwitterWebsite(object sender, EventArgs e)
        {
            OpenUrl("http://www.twitter.com");
        }

        public void OnVolumeDecrease(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.VolumeDecrease();
            }
        }

        public void OpenUrl(string Url)
        {
            // Launches on a new thread so the shell start does not block the UI thread. Start
            // errors are caught and logged in OpenUrlThread, so the try blocks around OpenUrl
            // calls only see thread-creation failures.
            Thread t = new Thread(OpenUrlThread);
            t.Start(Url);
        }

        /// <summary>
        /// The parameter is typed object to fit ParameterizedThreadStart; it is always a string
        /// from OpenUrl.
        /// </summary>
        static void OpenUrlThread(Object Url)
        {
            try
            {
                Process.Start((string)Url);
            }
            catch (Exception ex)
            {
                log.Debug(ex.Message, ex);
            }
        }

        public void OnHelp(object sender, EventArgs e)
        {
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == true)
            {
                mainPlayerUI.ToggleFullScreen();
            }

            try
            {
                // The node id is appended to the help address, so the page is specific to this
                // node.
                OpenUrl("http://www.quasazo.example/help/" + this.NodeId.ToString());
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        public void OnFeedback(object sender, EventArgs e)
        {
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == true)
            {
                mainPlayerUI.ToggleFullScreen();
            }

            try
            {
                OpenUrl("http://www.quasazo.example/feedback/" + this.NodeId.ToString());
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        public void OnSupport(object sender, EventArgs e)
        {
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == true)
            {
                mainPlayerUI.ToggleFullScreen();
            }

            try
            {
                OpenUrl("http://www.quasazo.example/support/" + this.NodeId.ToString());
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        public void OnSendSupportInfo(object sender, EventArgs e)
        {
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == true)
            {
                mainPlayerUI.ToggleFullScreen();
            }

            try
            {
                // The support-info form is reused across calls unless it was disposed.
                if (supportInfoBox == null || supportInfoBox.IsDisposed)
                {
                    supportInfoBox = new SendSupportInfo();
                }

                if (supportInfoBox.Visible == false)
                {
                    if (mainPlayerUI != null && mainPlayerUI.Visible == true)
                    {
                        supportInfoBox.Owner = mainPlayerUI;
                        supportInfoBox.ShowInTaskbar = false;
                    }
                    else
                    {
                        supportInfoBox.ShowInTaskbar = true;
                    }

                    SupportInfoSender infoSender = new SupportInfoSender();

                    // CollectInfo returns the path of the gathered support file. The dialog shows
                    // that path, and the same path is sent afterwards.
                    string file = infoSender.CollectInfo();
                    supportInfoBox.SupportInfoFilename = file;
                    if (DialogResult.OK == supportInfoBox.ShowDialog())
                    {
                        infoSender.Comment = supportInfoBox.UserComment;
                        // A FatalErrorBox sender means the process is about to exit after a fatal
                        // error, so this path blocks until the upload finishes and shows a
                        // progress bar while it waits.
                        if (sender is FatalErrorBox)
                        {
                            
                            // The progress bar has 15 steps. While the upload is still running,
                            // the wait loop advances at most 13 of them, so the bar cannot fill
                            // before the upload completes.
                            int nTimeLimit = 15;//second
                            int nSeconds = 0;
                            int nCounter = 0;

                            bool isCompleted = false;
                            bool isSucceed = true;
                            string completeMessage = string.Empty;
 
                            LoadingProgress progress = new LoadingProgress(nTimeLimit);
                     
                            progress.Show();

                            // The handler sets locals that the lambda captures, and the loop below
                            // polls isCompleted. The error text from the result is shown to the
                            // user whether the send succeeded or failed.
                            infoSender.OnSendCompleted += delegate(object senderObject, System.EventArgs evt)
                            {
                                if (((SupportInfoEventArgs)evt).IsError) isSucceed = false;
                                completeMessage = ((SupportInfoEventArgs)evt).ErrorString;  
                                isCompleted = true;   
                            };
                            infoSender.SendAsync(file);

                            // Each pass either pumps window messages and sleeps 10 ms, or advances
                            // the bar. nCounter reaches 99 after about 99 sleeping passes, roughly
                            // one second, which triggers one step and resets the counter. After 13
                            // steps the counter keeps rising and every pass just pumps and sleeps.
                            while(!isCompleted)
                            {
                                if (++nCounter > 98 && nSeconds < nTimeLimit-2)
                                { 
                                   nSeconds++;
                                   nCounter = 0;
                                   progress.Step("Sending the Log Files to The Quasazo Team...");
                                }
                                else
                                {
                                    System.Windows.Forms.Application.DoEvents();
                                    Thread.Sleep(10);
                                }
                            }
                            
                            // Fills the remaining steps at 100 ms each. For example, a send that
                            // finished after 5 steps adds 10 more, about one second, each one
                            // showing the result text.
                            for (int n = nSeconds; n < nTimeLimit; ++n)
                                {
                                    progress.Step(completeMessage);
                                    Thread.Sleep(100);
                                }
                            
                            MessageBox.Show(completeMessage, "Send Log File", MessageBoxButtons.OK);
                            progress.Close();
                        }
                        else
                        {
                            // Outside the fatal-error path the upload runs in the background and
                            // this method does not wait for it.
                            infoSender.SendAsync(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }

            // Runs whether the dialog was confirmed, cancelled or threw. The fatal error box comes
            // back with its support button disabled, so the same error cannot trigger a second
            // send.
            if (sender is FatalErrorBox)
            {
                ((FatalErrorBox)sender).SupportButtonEnabled = false;
                ((FatalErrorBox)sender).Show();
            }
        }

        public void OnTestConnection(object sender, EventArgs e)
        {
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == true)
            {
                mainPlayerUI.ToggleFullScreen();
            }

            try
            {
                if (testerBox == null || testerBox.IsDisposed)
                {
                    testerBox = new ConnectionTesterForm();
                }

                if (testerBox.Visible == false)
                {
                    if (mainPlayerUI != null && mainPlayerUI.Visible == true)
                    {
                        testerBox.Owner = mainPlayerUI;
                        testerBox.ShowInTaskbar = false;
                    }
                    else
                    {
                        testerBox.ShowInTaskbar = true;
                    }

                    testerBox.Show();
                }
                else
                {
                    testerBox.BringToFront();
                }
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Property names a property that returns a native menu-item handle. It is read by
        /// reflection from the tray, main and context menus in turn, and the same text is applied
        /// to each. If a menu lacks the property, InvokeMember throws and the menus after it are
        /// skipped.
        /// </summary>
        public void SetMenuItemText(string Property, string Text)
        {
            try
            {
                IntPtr ptr = IntPtr.Zero;
                ptr = (IntPtr)trayMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, trayMenu, new object[] { });
                trayMenu.SetMenuItemText(ptr, Text);
                ptr = (IntPtr)mainMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, mainMenu, new object[] { });
                mainMenu.SetMenuItemText(ptr, Text);
                ptr = (IntPtr)contextMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, contextMenu, new object[] { });
                contextMenu.SetMenuItemText(ptr, Text);
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Uses the same reflection lookup as SetMenuItemText. The Checked argument here is the
        /// enabled state passed to each menu.
        /// </summary>
        public void EnableMenuItem(string Property, bool Checked)
        {
            try
            {
                IntPtr ptr = IntPtr.Zero;
                ptr = (IntPtr)trayMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, trayMenu, new object[] { });
                trayMenu.EnableMenuItem(ptr, Checked);
                ptr = (IntPtr)mainMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, mainMenu, new object[] { });
                mainMenu.EnableMenuItem(ptr, Checked);
                ptr = (IntPtr)contextMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, contextMenu, new object[] { });
                contextMenu.EnableMenuItem(ptr, Checked);
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Sets the check mark on the same-named item in all three menus, in the order tray, main,
        /// context.
        /// </summary>
        public void CheckMenuItem(string Property, bool Checked)
        {
            try
            {
                IntPtr ptr = IntPtr.Zero;
                ptr = (IntPtr)trayMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, trayMenu, new object[] { });
                trayMenu.CheckMenuItem(ptr, Checked);
                ptr = (IntPtr)mainMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, mainMenu, new object[] { });
                mainMenu.CheckMenuItem(ptr, Checked);
                ptr = (IntPtr)contextMenu.GetType().InvokeMember(Property, BindingFlags.GetProperty, null, contextMenu, new object[] { });
                contextMenu.CheckMenuItem(ptr, Checked);
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Only the menu check marks and a debug log line change here; Name is used only for the
        /// log. Each caller saves its own settings afterwards.
        /// </summary>
        public void ChangeSetting(string Name, string Property, bool Checked)
        {
            try
            {
                CheckMenuItem(Property, Checked);
                log.Debug(Name + " changed to " + Checked.ToString());
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.Message);
            }
        }

        public void OnInviteFriend(object sender, EventArgs e)
        {
            OpenUrl("http://www.quasazo.example/account/invitations/" + this.NodeId.ToString());
        }

        public void OnAddFeed(object sender, EventArgs e)
        {
            OpenUrl("http://www.quasazo.example/account/streams/login/" + this.NodeId.ToString());
        }

        public void OnRefreshChannels(object sender, EventArgs e)
        {
            // Refreshes on a worker thread. GetAllowedChannels takes a lock, so this cannot
            // overlap a startup or timer refresh.
            Thread t = new Thread(GetAllowedChannelsThread);
            t.Start();
        }

        public void OnChangeAlwaysOnTop(object sender, EventArgs e)
        {
            // Ignored while full screen. Otherwise it toggles the window, stores the new value in
            // the user settings, updates the "AlwaysOnTopHandle" check mark in every menu, and
            // saves.
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == false)
            {
                mainPlayerUI.KeepOnTop = !mainPlayerUI.KeepOnTop;
                Settings.KeepOnTop = mainPlayerUI.KeepOnTop;
                ChangeSetting("Always On Top", "AlwaysOnTopHandle", mainPlayerUI.KeepOnTop);
                Settings.Save();
            }
        }

        public void OnChangeMaintainPlayerSize(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                // This flag is toggled on the window only and is not copied into the user settings
                // here; the settings are still saved.
                mainPlayerUI.MaintainPlayerSize = !mainPlayerUI.MaintainPlayerSize;
                ChangeSetting("Maintain Player Size", "MaintainPlayerSizeHandle", mainPlayerUI.MaintainPlayerSize);
                Settings.Save();
            }
        }

        public void OnChangeSignInAutomatically(object sender, EventArgs e)
        {
            Settings.AutoSignIn = !Settings.AutoSignIn;
            ChangeSetting("Auto Sign In", "AutoSignInHandle", Settings.AutoSignIn);
            Settings.Save();
        }

        public void OnChangeRunAtStartup(object sender, EventArgs e)
        {
            GlobalSettings.RunAtStartup = !GlobalSettings.RunAtStartup;
            ChangeSetting("Run at Startup", "RunAtStartupHandle", GlobalSettings.RunAtStartup);
            GlobalSettings.Save();
        }

        public void OnChangeShowMenuBar(object sender, EventArgs e)
        {
            if (mainPlayerUI != null && mainPlayerUI.FullScreen == false)
            {
                // The menu bar and title bar are shown or hidden together, and both values are
                // stored. The page script is then told through "CompactModeChanged".
                mainPlayerUI.ShowMenuBar = !mainPlayerUI.ShowMenuBar;
                mainPlayerUI.ShowTitleBar = mainPlayerUI.ShowMenuBar;
                Settings.ShowMenuBar = mainPlayerUI.ShowMenuBar;
                Settings.ShowTitleBar = mainPlayerUI.ShowTitleBar;
                ChangeSetting("Show Menu Bar", "ShowMenuBarHandle", mainPlayerUI.ShowMenuBar);
                Settings.Save();
                mainPlayerUI.JsExec("CompactModeChanged", "");
            }
        }

        public void OnChangeShowTitleBar(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ShowTitleBar = !mainPlayerUI.ShowTitleBar;
                Settings.ShowTitleBar = mainPlayerUI.ShowTitleBar;
                ChangeSetting("Show Title Bar", "ShowTitleBarHandle", mainPlayerUI.ShowTitleBar);
                Settings.Save();
            }
        }

        public void OnChangeShowClock(object sender, EventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ShowClock = !mainPlayerUI.ShowClock;
                ChangeSetting("Show Clock", "ShowClockHandle", mainPlayerUI.ShowClock);
                // Saved only when the user settings have been loaded, for example not before
                // sign-in.
                if (Settings.IsLoaded()) Settings.Save();
            }
        }

        public void OnLogOut(object sender, EventArgs e)
        {
            log.Debug("Log Out");
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ExternalHideWindow();
            }

            // Clears the remembered email. On the next start Login then finds no last email, skips
            // auto sign-in and shows the login dialog.
            PasswordStore store = new PasswordStore();
            store.Load("passwords");
            store.LastEmail = "";
            store.Save();

            // Exits with code 2, the same code the RESTART action uses in HandleException.
            Application.GetApplication().Shutdown(2);
        }

        /// <summary>
        /// Only hides the window; the application keeps running in the tray.
        /// </summary>
        public void WindowClose(object sender, EventArgs e)
        {
            log.Debug("Hide Main Window");
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ExternalHideWindow();
            }
        }

        public void AppClose(object sender, EventArgs e)
        {
            log.Debug("Exit App");
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ExternalHideWindow();
            }
            // Shutdown ends with Environment.Exit, so this call does not return.
            Application.GetApplication().Shutdown(0);
        }

        /// <summary>
        /// Registered in Init as the node's comms-failed callback. Exit ends the message loop in
        /// Start, which then throws QuasaZoApplicationException, so Run reports the failure through
        /// HandleException.
        /// </summary>
        private void OnCommsFailure()
        {
            log.Error("EventLoopFailedEvent has been received");
            log.Info("Preparing to exit.....");
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Accessor for components
        /// </summary>
        public Hashtable Components
        {
            // Init adds the keys "app", "trayIcon", "trayMenu", "mainMenu", "contextMenu",
            // "mainPastryNode" and "mainChannel", plus "mainPlayer" when the UI is enabled.
            get
            {
                return components;
            }
        }

        public void Msg(string message)
        {
            MessageBox.Show(message);
        }

        private Node CreateMainChannel()
        {
            // Needs NodeId, so it must run after Login. The streaming source is chosen for the new
            // controller before anything observes it.
            mainChannel = splitStreamChannelManager.CreatePrimaryChannel(this.NodeId, bDeveloper);
            StreamSourceController.DecideStreamingSource(mainChannel);

            // Stores the node id as the log4net global property "nodeid", so log layouts can
            // include it in every entry.
            GlobalContext.Properties["nodeid"] = mainChannel.GetNode.NodeId.ToString();
            return mainChannel.GetNode;
        }

        private void CreateMainPlayerUI()
        {
            MainVideoWindow mainPlayerWindow = null;
            // Placed far off screen at Left = -10000, so the window can be created and its page
            // loaded in Start without appearing.
            mainPlayerWindow = new MainVideoWindow("MainVideoWindow");
            mainPlayerWindow.Left = -10000;

            // The window reports UI events to the channel, the channel manager and all three
            // menus.
            mainPlayerWindow.AddObserver(mainChannel);
            mainPlayerWindow.AddObserver(programChannelManager);
            mainPlayerWindow.AddObserver(trayMenu);
            mainPlayerWindow.AddObserver(mainMenu);
            mainPlayerWindow.AddObserver(contextMenu);
            mainPlayerUI = mainPlayerWindow;

            // A UIEventObserver receives the window's lifecycle events. SetupChannelManager later
            // adds the NotificationCentre to the same events.
            UIEventObserver listener = new UIEventObserver();
            mainPlayerUI.UIClosedEvent += new NotificationCentreEventHandler(listener.OnUIClosedEvent);
            mainPlayerUI.UIHiddenEvent += new NotificationCentreEventHandler(listener.OnUIHiddenEvent);
            mainPlayerUI.UILoadedEvent += new NotificationCentreEventHandler(listener.OnUILoadedEvent);
            mainPlayerUI.UIMinimizedEvent += new NotificationCentreEventHandler(listener.OnUIMinimizedEvent);
            mainPlayerUI.UIFullScreenChangedEvent += new NotificationCentreEventHandler(listener.OnUIFullScreenChangedEvent);
            mainPlayerUI.UIAlwaysOnTopChanged += new NotificationCentreEventHandler(listener.OnUIAlwaysOnTopChanged);
            mainPlayerUI.UIShownEvent += new NotificationCentreEventHandler(listener.OnUIShownEvent);
        }

        public void KillPastryNode()
        {
            // Called from Shutdown only when nothing subscribes to OnApplicationTerminate.
            if (mainPastryNodeThread != null)
            {
                mainPastryNodeThread.Abort();
            }
        }

        private void InitDns()
        {
            // Seeds the shared DNS cache from the DnsCache table in programs.db. Column 0 and
            // column 1 of each row are passed to RegisterHost, so an empty table registers nothing
            // and a non-string column throws InvalidCastException.
            DnsCache cache = DnsCache.Instance;

            SQLiteStorage storage = new SQLiteStorage();

            storage.Load("programs.db");
            DataSet data = storage.ExecuteDataSet("SELECT * FROM DnsCache;");

            for (int n = 0; n < data.Tables[0].Rows.Count; n++)
            {
                cache.RegisterHost((string)data.Tables[0].Rows[n][0], (string)data.Tables[0].Rows[n][1]);
            }
            storage.Dispose();
        }

        private void InitLogging()
        {
            log4net.Repository.ILoggerRepository repository = log.Logger.Repository;
            // Only developer mode changes logging. The remoting appender gets a fixed sink, and
            // rolling files are capped at 10MB. ActivateOptions must be called after each change,
            // because log4net appenders apply their settings only then. The cast assumes the
            // default Hierarchy repository.
            if (bDeveloper == true)
            {
                foreach (log4net.Appender.IAppender appender in ((log4net.Repository.Hierarchy.Hierarchy)repository).Root.Appenders)
                {
                    if (appender is log4net.Appender.RemotingAppender)
                    {
                        ((log4net.Appender.RemotingAppender)appender).Sink = "tcp://203.0.113.10:27001/LoggingSink";
                        ((log4net.Appender.RemotingAppender)appender).ActivateOptions();
                    }
                    else if (appender is log4net.Appender.RollingFileAppender)
                    {
                        ((log4net.Appender.RollingFileAppender)appender).MaximumFileSize = "10MB";
                        ((log4net.Appender.RollingFileAppender)appender).ActivateOptions();
                    }
                }
            }
        }

        private void CheckNetworkConnectivity()
        {
            // Skipped in demo mode. Otherwise it blocks until the tester reports a network,
            // pumping window messages every 100 ms so the tray icon stays responsive, and it fills
            // MACAddress as a side effect.
            if (DemoMode == false)
            {
                ConnectionTester connectionTester = new ConnectionTester();
                trayIcon.Text = "Quasazo - Waiting for network connection";
                while (connectionTester.NetworkConnectionPresent(ref MACAddress) == false)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(100);
                }
                trayIcon.Text = "Quasazo - Loading";
            }
        }

        private void CheckForUpdate(LoginManager LoginManager)
        {
            if (LoginManager.LoginResponse != null)
            {
                // Only response codes 4 and 5 show the update dialog; any other code does nothing.
                // Both codes use the same message unless the server sends its own, and code 5 adds
                // a line calling the update critical.
                if (LoginManager.LoginResponse.response_code == 4 ||
                    LoginManager.LoginResponse.response_code == 5)
                {
                    UpdateForm box = new UpdateForm();
                    box.UpdateUrl = LoginManager.LoginResponse.update_url;
                    box.UpdateMD5 = LoginManager.LoginResponse.update_md5;
                    if (LoginManager.LoginResponse.update_message == null ||
                        LoginManager.LoginResponse.update_message == string.Empty)
                    {
                        if (LoginManager.LoginResponse.response_code == 4)
                        {
                            box.UpdateMessage = string.Format("Version {0} is available.",
                                LoginManager.LoginResponse.update_version);
                        }
                        else
                        {
                            box.UpdateMessage = string.Format("Version {0} is available.\nThis is a critical update.",
                                LoginManager.LoginResponse.update_version);
                        }
                    }
                    else
                    {
                        box.UpdateMessage = LoginManager.LoginResponse.update_message;
                    }
                    box.UpdateVersion = LoginManager.LoginResponse.update_version;

                    // Confirming starts the downloaded installer if the file exists and then
                    // always exits with code 0. Cancelling exits for code 5, but for code 4 it
                    // only records the declined version.
                    DialogResult result = box.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        // Launch updater
                        if (File.Exists(box.UpdateFilename))
                        {
                            try
                            {
                                Process.Start(box.UpdateFilename);
                            }
                            catch (System.ComponentModel.Win32Exception ex)
                            {
                                // No shell here opens the downloaded installer (Mono without a desktop).
                                log.Error(ex.Message, ex);
                            }
                        }

                        // Exit app
                        Environment.Exit(0);
                    }
                    else
                    {
                        // Check if critical update
                        if (LoginManager.LoginResponse.response_code == 5)
                        {
                            // Exit app
                            Environment.Exit(0);
                        }
                        else
                        {
                            // Remember version cancelled
                            cancelledUpdateVersion = LoginManager.LoginResponse.update_version;
                        }
                    }
                }
            }
        }

        private void SendLoginStats()
        {
            // Queues a login event. Shutdown later queues the matching logout event, and the queue
            // is flushed there.
            LoginEvent evt = new LoginEvent();
            evt.os_name = Environment.OSVersion.VersionString;
            evt.os_version = "";
            evt.player_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            evt.node_identifier = GetApplication().NodeId;
            evt.time_stamp = NTPClockSingleton.Instance.Clock.UTC;
            try
            {
                // The public IPv4 address is optional. Any failure while reading it leaves
                // ip_address unset and the event is still queued.
                evt.ip_address = ((prironix.URIAddress)mainChannel.Node.Address).IPv4PublicEndPoint.Address.ToString();
            }
            catch (Exception)
            {
            }
            StatsQueue.Add(evt);

            // Shutdown subtracts this from Environment.TickCount to get the session length in
            // seconds.
            lastLoginEventTickCount = Environment.TickCount;
        }

        private void Login()
        {
            // Global settings load even in demo mode; user settings load per email below.
            GlobalSettings.Load();

            if (DemoMode == false)
            {
                LoginManager lm = new LoginManager();
                PasswordStore store = new PasswordStore();
                store.Load("passwords");
                string lastEmail = store.LastEmail;
                string nodeId;

                // Auto sign-in is tried only when an email was remembered and that user's settings
                // allow it. A true result returns early and skips the dialog.
                if (!string.IsNullOrEmpty(lastEmail))
                {
                    Settings.Load(lastEmail);
                    if (Settings.AutoSignIn == true)
                    {
                        // Seeded with the current node id and passed by ref, so SignIn can replace
                        // it; the field is updated only on success.
                        nodeId = this.NodeId;
                        try
                        {
                            if (lm.SignIn(lastEmail, store.GetPassword(lastEmail), MACAddress, ref nodeId) == true)
                            {
                                this.NodeId = nodeId;
                                ActiveEmail = lastEmail;
                                CheckForUpdate(lm);
                                SendLoginStats();
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A thrown sign-in error is shown to the user, then control falls
                            // through to the login dialog, as it also does when SignIn returns
                            // false.
                            LoginFailure box = new LoginFailure(ex);
                            box.ShowDialog();
                        }
                    }
                }

                // The progress window is hidden so it does not cover the login dialog.
                progress.Hide();
                Login login = new Login();
                login.LoginManager = lm;
                login.PasswordStore = store;
                login.Settings = Settings;
                login.MACAddress = MACAddress;

                DialogResult r = login.ShowDialog();
                if (r == DialogResult.Cancel)
                {
                    // Cancelling the login dialog ends the process with code 0 before any channel
                    // exists.
                    Environment.Exit(0);
                }
                this.NodeId = login.NodeId;
                ActiveEmail = login.Address;
                CheckForUpdate(lm);
                SendLoginStats();
                // Init shows the progress window only outside system startup; here it is shown
                // again after the dialog only when bSystemStartup is true.
                if (bSystemStartup == true)
                {
                    progress.Show();
                }
            }
            else
            {
                // Demo mode skips the server and uses a fixed demo account's settings and address.
                string email = "demo@quasazo.example";
                Settings.Load(email);
                ActiveEmail = email;
            }
        }

        private void GetAllChannels()
        {
            if (DemoMode == false)
            {
                string allChannels = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/allChannels");

                if (allChannels.IndexOf("{0}") >= 0)
                {
                    programChannelManager.GetAllChannels(string.Format(allChannels, Assembly.GetEntryAssembly().GetName().Version.ToString().Replace('.', '-')));
                }
                else
                {
                    programChannelManager.GetAllChannels(allChannels);
                }
            }
        }

        private static void GetAllowedChannelsThread(object param)
        {
            try
            {
                // Any exception is caught and logged here, so a failed refresh does not end the
                // process from the worker thread.
                GetApplication().GetAllowedChannels();
            }
            catch (Exception ex)
            {
                log.Debug(ex.Message, ex);
            }
      }

        public void GetAllowedChannels()
        {
            // Locks on this object, so refreshes from the menu thread, from startup and from the
            // manager's scheduled callback run one at a time.
            lock (this)
            {
                if (DemoMode == false)
                {
                    try
                    {
                        // First loads the full channel list, then asks the SOAP service which
                        // channels and user streams this node may use. If any step throws, the
                        // error is only logged and the allowed sets are not changed by this call.
                        GetAllChannels();
                        AllowedChannels ac = null;
                        ClientService service = new ClientService();
                        service.Url = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/soapservice", "");
                        ac = service.AllowedChannels(this.NodeId);
                        programChannelManager.SetAllowedChannels(ac.channels);
                        programChannelManager.SetAllowedFeeds(ac.user_streams);
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex.Message, ex);
                    }
                }
                else
                {
                    // In demo mode every channel is allowed, with "*" and no network call.
                    programChannelManager.SetAllowedChannels("*");
                }
            }
        }

        public void StartEPGPolling()
        {
            string opmlFile = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/opml");
            // epgListener is created in InitChannelListAndEPG, so this must not be called earlier.
            epgListener.Start(opmlFile);
        }

        public void StopEPGPolling()
        {
            epgListener.Stop();
        }

        private void InitChannelListAndEPG()
        {
            // Setting up EPG Listener
            epgListener = new EPGPoller();

            // OPML Reader
            progress.Step("Creating OPML reader...");
            // The OPML reader observes the EPG poller, so it receives what polling fetches.
            Log.Debug("********** Begin Create OPML Reader **********\n");
            opmlReader = new OPMLReader();
            epgListener.AddObserver(opmlReader);
            Log.Debug("********** End Create OPML Reader **********\n");

            // get the channel settings from local cache
            progress.Step("Loading channels...");
            Log.Debug("********** Begin ProgramChannelManager Load **********\n");
            // Cached channel settings are loaded before the network refresh, so the list exists
            // even if the refresh fails.
            programChannelManager.Load();
            Log.Debug("********** End ProgramChannelManager Load **********\n");

            // Do an immediate channel lookup and EPG and stream update
            progress.Step("Processing channels...");
            Log.Debug("********** Begin Get Allowed Channels **********\n");
            GetAllowedChannels();
            Log.Debug("********** End Get Allowed Channels **********\n");

            // set channel to config default
            programChannelManager.DefaultChannelId = Settings.DefaultChannelId;
            // The default channel comes from the user settings, so Login must already have loaded
            // them. Polling and the periodic refresh start only outside demo mode, and
            // GetAllowedChannels is passed as the refresh delegate.
            if (DemoMode == false)
            {
                // start epg polling
                StartEPGPolling();
                // start getting and refreshing channels
                programChannelManager.ScheduleGetAllChannel(new ProgramChannelManager.FilterChannel(GetAllowedChannels));
                programChannelManager.StartUpdateTimer();
            }
        }

        private void Init()
        {
            // Logging is configured first, so every later step logs with the developer-mode
            // appenders.
            InitLogging();
            statsQueue = new StatisticsQueue();

            log.Warn("Quasazo startup");

            // enable xp control styles
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Allows 20 connections per host and turns off the "Expect: 100-continue" handshake,
            // so request bodies are sent without waiting for an interim reply.
            ServicePointManager.DefaultConnectionLimit = 20;
            ServicePointManager.Expect100Continue = false;
            // The overlay's HTTP requests each hold a pool thread while they wait, and Mono's
            // pool adds threads slowly, so it keeps enough for all stripes from the start.
            ThreadPool.SetMinThreads(100, 100);

            // Tips list from the configuration; GetRandomTip reads from it.
            tips = AppConfig.GetConfig.ReadArrayList(Application.Name + "/configuration/tips");

            sm = StatisticsRecordManager.Instance;
            // The statistics HTTP server listens on a background thread, so it does not keep the
            // process alive.
            Thread statsServer = new Thread(new ThreadStart(new Pelbeza.Services.Statistics.HttpServer().listen));
            statsServer.IsBackground = true;
            statsServer.Start();
            ApplicationStats.InitializeStats();

            programChannelManager = ProgramChannelManager.Instance;
            splitStreamChannelManager = StreamChannelManager.Instance;

            // Sized for 22 steps. Each progress.Step call in Init, InitChannelListAndEPG and Start
            // advances it.
            progress = new LoadingProgress(22);
            progress.Step("Loading...");

            progress.Step("Initializing DNS cache...");
            Log.Debug("********** Begin InitDNS **********\n");
            InitDns();
            Log.Debug("********** End InitDNS **********\n");

            progress.Step("Creating layered packetizer...");
            Log.Debug("********** Begin Create LayeredPacketizer **********\n");
            VMCodec.vm_new(10, 16);
            Log.Debug("********** End Create LayeredPacketizer **********\n");

            components.Add("app", this);

            progress.Step("Creating webserver...");
            Log.Debug("********** Begin Create UI WebServer **********\n");
            // The UI web server answers through uiServer_OnRequest. Before it starts, every .js,
            // .xaml, .htm and .png file under a fixed subfolder of the executable's directory is
            // read into memory. Each file is keyed by the full path that Directory.GetFiles
            // returns.
            uiServer = new HttpServer();
            uiServer.onRequest += new HttpServer.HttpServerOnRequest(uiServer_OnRequest);

            uiServerCache = new SortedList<string, Byte[]>();
            string CacheDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Silverlight");
            string[] CachedFilesJs = Directory.GetFiles(CacheDir, "*.js", SearchOption.AllDirectories);
            string[] CachedFilesXaml = Directory.GetFiles(CacheDir, "*.xaml", SearchOption.AllDirectories);
            string[] CachedFilesHtm = Directory.GetFiles(CacheDir, "*.htm", SearchOption.AllDirectories);
            string[] CachedFilesPng = Directory.GetFiles(CacheDir, "*.png", SearchOption.AllDirectories);
            CacheFiles(CachedFilesJs, CacheDir);
            CacheFiles(CachedFilesXaml, CacheDir);
            CacheFiles(CachedFilesHtm, CacheDir);
            CacheFiles(CachedFilesPng, CacheDir);

            try
            {
                // The port comes from the configuration, 4445 by default. A start failure is only
                // shown in a message box, and startup continues.
                uiServer.Start(AppConfig.GetConfig.ReadInt32(Application.Name + "/configuration/MainVideoWindow/homePort", 4445));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            Log.Debug("********** End Create UI WebServer **********\n");

            // create the tray icon
            progress.Step("Creating tray icon...");
            Log.Debug("********** Begin Create Tray Icon **********\n");
            // The icon starts disabled. The eight loading frames run disabled, 1, 2, 3, disabled,
            // 3, 2, 1, so the animation plays forward and then back.
            trayIcon = new NotifyIconEx();
            trayIcon.Text = "Quasazo - Loading";
            trayIcon.Visible = false;
            trayIcon.EnabledIcon = new Icon(Parameters.EnabledTrayIcon);
            trayIcon.DisabledIcon = new Icon(Parameters.DisabledTrayIcon);
            trayIcon.LoadingIcons = new Icon[]{
                new Icon(Parameters.DisabledTrayIcon),
                new Icon(Parameters.LoadingIcon1),
                new Icon(Parameters.LoadingIcon2),
                new Icon(Parameters.LoadingIcon3),
                new Icon(Parameters.DisabledTrayIcon),
                new Icon(Parameters.LoadingIcon3),
                new Icon(Parameters.LoadingIcon2),
                new Icon(Parameters.LoadingIcon1)};
            trayIcon.State = NotifyIconEx.eState.DISABLED;
            trayIcon.Click += new EventHandler(Icon_Click);
            trayIcon.RightClick += new EventHandler(Icon_RightClick);
            trayIcon.DoubleClick += new EventHandler(Icon_DoubleClick);
            trayIcon.BalloonClick += new EventHandler(Icon_BallonClick);

            // Popup notifier for POPUP-style messages; clicking its content runs the same handler
            // as a balloon click.
            trayNotifier = new NotificationForm();
            trayNotifier.ContentClick += new EventHandler(notifier_ContentClick);
            trayNotifier.TitleClick += new EventHandler(notifier_TitleClick);

            // Tweet results come back through tweeter_Tweeted. The credentials are filled in only
            // after Login has loaded the user settings.
            tweeter = new Tweeter();
            tweeter.Tweeted += new Tweeter.TweetedHandler(tweeter_Tweeted);

            programChannelManager.AddObserver(trayIcon);

            components.Add("trayIcon", trayIcon);
            Log.Debug("********** End Create Tray Icon **********\n");

            Log.Debug("********** Begin Create Menus **********\n");
            {
                trayMenu = new ApplicationTrayMenu();
                mainMenu = new ApplicationMainMenu();
                contextMenu = new ApplicationContextMenu();
                // All menus stay disabled until the end of Start. The tray icon becomes visible
                // now, so the user sees it during network wait and sign-in.
                trayMenu.EnableMenuItems(false);
                mainMenu.EnableMenuItems(false);
                contextMenu.EnableMenuItems(false);
                trayIcon.Visible = true;

                components.Add("trayMenu", trayMenu);
                programChannelManager.AddObserver(trayMenu);

                components.Add("mainMenu", mainMenu);
                programChannelManager.AddObserver(mainMenu);

                components.Add("contextMenu", contextMenu);
                programChannelManager.AddObserver(contextMenu);
            }
            Log.Debug("********** End Create Menus **********\n");

            // check for internet connection
            progress.Step("Checking network connectivity...");
            Log.Debug("********** Begin CheckNetConnectivity **********\n");
            CheckNetworkConnectivity();
            Log.Debug("********** End CheckNetConnectivity **********\n");

            // Launched at system startup, the progress window stays hidden until Login shows it.
            if (bSystemStartup == false)
            {
                progress.Show();
            }
            // login
            progress.Step("Signing in...");
            Log.Debug("********** Begin Login **********\n");
            Login();
            Log.Debug("********** End Login **********\n");

            tweeter.Username = Settings.TwitterUserName;
            tweeter.Password = Settings.TwitterPassword;
            
            // The menu check marks are synced with the settings that Login just loaded.
            ChangeSetting("Auto Sign In", "AutoSignInHandle", Settings.AutoSignIn);
            ChangeSetting("Run at Startup", "RunAtStartupHandle", GlobalSettings.RunAtStartup);
            trayIcon.State = NotifyIconEx.eState.LOADING;

            progress.Step("Creating main channel...");
            // Create split stream channel
            Log.Debug("********** Begin Create Main Channel **********\n");
            // Requires NodeId from Login. A comms failure on the node later ends the message loop
            // through OnCommsFailure.
            mainPastryNode = CreateMainChannel();
            mainPastryNode.CommsProvider.SetCommsFailedEvent(new EventLoopFailedEvent(OnCommsFailure));
            Log.Debug("********** End Create Main Channel **********\n");

            // Channel-list changes reach the player controller, and player state reaches the tray
            // icon and all three menus.
            programChannelManager.AddObserver(mainChannel);
            mainChannel.AddObserver(trayIcon);
            mainChannel.AddObserver(trayMenu);
            mainChannel.AddObserver(mainMenu);
            mainChannel.AddObserver(contextMenu);

            components.Add("mainPastryNode", mainPastryNode);
            components.Add("mainChannel", mainChannel);

            // Create main UI Window
            progress.Step("Creating main window...");
            Log.Debug("********** Begin CreateMainPlayerUI **********\n");
            if (UIEnabled == true)
            {
                // Skipped when UIEnabled is false; mainPlayerUI then stays null for the rest of
                // the run.
                CreateMainPlayerUI();
                components.Add("mainPlayer", mainPlayerUI);
            }
            Log.Debug("********** End CreateMainPlayerUI **********\n");

            // Create mms server
            string mms = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/sinks/mms/url");
            progress.Step("Creating MMS server...");
            Log.Debug("********** Begin Create MMS Server  **********\n");
            // Uses the same sink URL that TuneChannel opens when there is no window. The sink
            // observes the channel and receives its output from both the old and new assemblers
            // and the old stream path.
            mmsServer = new MMSSeverSink(mms);
            mmsServer.AddObserver(mainChannel);
            mainChannel.AddOldAssemblerSink(mmsServer);
            mainChannel.AddAssemblerSink(mmsServer);
            mainChannel.AddOldStreamObserver(mmsServer);
            Log.Debug("********** End Create MMS Server  **********\n");

            Log.Debug("********** Initializing Channel List and EPG  **********\n");
            // Must follow Login, because the default channel comes from user settings, and must
            // follow CreateMainChannel, because the controller already observes the channel
            // manager.
            InitChannelListAndEPG();
            Log.Debug("********** End Initialize Channel List and EPG  **********\n");

            // wire up components
            progress.Step("Connecting components...");
            Log.Debug("********** Begin Wire Components **********\n");
            WireComponents();
            Log.Debug("********** End Wire Components **********\n");

            // init statistics
            progress.Step("Initialising statistics...");
            Log.Debug("********** Begin Statistics **********\n");
            // The record is filled only after everything above has been built.
            appStatistics = sm.GetStatisticsRecord("cyvidex", "main");

            appStatistics["ApplicationConfigFile"] = Parameters.ApplicatinConfigFile;
            appStatistics["DefaultTrayIconText"] = Parameters.DefaultTrayIconText;
            appStatistics["DefaultTrayIcon"] = Parameters.DefaultTrayIcon;
            appStatistics["StartTimeUTC"] = System.DateTime.Now.ToUniversalTime();
            Log.Debug("********** End Statistics **********\n");

            progress.Step("Creating pastry control...");
            Log.Debug("********** Begin Pastry Control **********\n");
            // The pastry control uses the node's own timer and is registered with the node.
            // Start's SetupChannelManager later hands it to the command handler.
            pastryControlApplication = new PastryControl(mainPastryNode, mainPastryNode.CommsProvider.GetTimer());
            mainPastryNode.RegisterApplication(pastryControlApplication);
            Log.Debug("********** End Pastry Control **********\n");
        }

        /// <summary>
        /// Keeps the one-shot timer referenced, so the garbage collector cannot collect it before
        /// it fires.
        /// </summary>
        private System.Threading.Timer firstRunTimer;

        public void OnFristRunMessageShow(Object stateInfo)
        {
            // Runs on a thread-pool thread when the timer fires. It hands the prepared message to
            // the NotificationCentre and records that it was shown, so a show-once message is
            // skipped on later starts.
            ControlMessage message = (ControlMessage)stateInfo;
            NotificationCentre.MessageArrived(message);

            Settings.FirstRunMessageShown = true;
            Settings.Save();
        }

        private string MD5Hash(string data)
        {
            // Same hashing as the ActiveEmail setter: 16 MD5 bytes become 32 lowercase hex digits.
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(Encoding.UTF8.GetBytes(data));

            StringBuilder strbuilder = new StringBuilder();
            foreach (byte b in result)
                strbuilder.AppendFormat("{0:x2}", b);
            return strbuilder.ToString();
        }

        private void ShowFirstRunMessage(string message, string title, string url, int afterSeconds, bool onlyOnce)
        {
            // A null or empty message shows nothing.
            if (message == null || "".Equals(message))
            {
               return; 
            }
           
            // With onlyOnce set, a message already recorded as shown is skipped. The flag is
            // shared by any first-run message, not stored per message text.
            if(onlyOnce) 
            {
                // Check if this message has been already shown
                bool hasBeenShown = Settings.FirstRunMessageShown;
                if (hasBeenShown)
                {
                    log.Debug("Message has been already shown: " + message);
                    return;
                }
            }
            
            // A non-empty link gets the node id appended before the message is built.
            if (!"".Equals(url))
            {
                url = url = url + NodeId;
            }
            // The message is a balloon with a display duration of 60000 and carries the link.
            ControlMessage firstRunMsg = NotificationCentre.BuildTextMessageExtended(NotificationMessage.eDisplayMethod.BALLOON, message, title, null, System.DateTime.MinValue, TimeSpan.Zero, 60000, url);
           
            // after show a delay then show it
            firstRunTimer = new System.Threading.Timer(new TimerCallback(OnFristRunMessageShow), firstRunMsg, 1000 * afterSeconds, Timeout.Infinite);

        }

        private void CacheFiles(string[] Files, string Dir)
        {
            foreach (string file in Files)
            {
                // Reads each whole file into memory. SortedList.Add throws on a duplicate key, so
                // each path may appear only once across the calls in Init.
                uiServerCache.Add(file, File.ReadAllBytes(file));
            }
        }

        private static bool IsUnderFolder(string path, string folder)
        {
            // Both paths are made absolute, and an empty folder means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops a sibling with a longer name from matching. For
            // example, "C:\app\dataX\f" does not start with "C:\app\data\".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The comparison ignores case.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void uiServer_OnRequest(object sender, HttpHeader headers)
        {
            Socket Client = (Socket)sender;
            try
            {
                string Header = "HTTP/1.1 200 OK\r\nContent-Type: {0};\r\nContent-Length: {1}\r\n\r\n";
                log.Debug("UIServer Request: " + headers.UrlRequest);
                // The URL is decoded first, so escaped characters such as "%7E" become "~" before
                // the checks below.
                string RequestedUrl = System.Web.HttpUtility.UrlDecode(headers.UrlRequest);
                string File;
                string BaseDir;
                // A "~" selects the per-user app data folder, and the text after the first "~" is
                // combined with it. Any other path is appended to the executable's directory.
                if (RequestedUrl.Contains("~"))
                {
                    int index = RequestedUrl.IndexOf('~'); 
                    BaseDir = AppConfig.GetConfig.CurrentUserAppDataDir;
                    File = System.IO.Path.Combine(BaseDir, RequestedUrl.Substring(index+1));
                }
                else
                {
                    BaseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    File = BaseDir + RequestedUrl;
                }
                string ContentType = "text/html";
                // The content type comes from the extension, with text/html by default. A path
                // with no extension makes Substring(1) throw, and the general catch below turns
                // that into the 400 reply.
                switch (Path.GetExtension(File).Substring(1))
                {
                    case "htm":
                        ContentType = "text/html";
                        break;
                    case "html":
                        ContentType = "text/html";
                        break;
                    case "js":
                        ContentType = "application/x-javascript";
                        break;
                    case "xaml":
                        ContentType = "application/xaml+xml";
                        break;
                    case "jpg":
                        ContentType = "image/jpeg";
                        break;
                    case "jpeg":
                        ContentType = "image/jpeg";
                        break;
                    case "png":
                        ContentType = "image/png";
                        break;
                    case "bmp":
                        ContentType = "image/bmp";
                        break;
                    case "wmv":
                        ContentType = "video/x-ms-wmv";
                        break;
                    case "avi":
                        ContentType = "video/x-msvideo";
                        break;
                }
                // Forward slashes become the platform separator, so the path matches the form of
                // the cache keys built in Init.
                File = File.Replace('/', Path.DirectorySeparatorChar);
                byte[] bFile;
                string sOut;
                //Check cache
                if (uiServerCache.ContainsKey(File))
                {
                    // A cached file is served from memory without touching the disk.
                    bFile = uiServerCache[File];
                    sOut = string.Format(Header, ContentType, bFile.Length);
                    Client.Send(Encoding.UTF8.GetBytes(sOut), SocketFlags.None);
                    Client.Send(bFile, bFile.Length, SocketFlags.None);
                }
                else if (IsUnderFolder(File, BaseDir) && System.IO.File.Exists(File))
                {
                    log.Debug("UIHttpServer Sending file: " + File);
                    FileStream fs = new FileStream(File, FileMode.Open, FileAccess.Read);
                    bFile = new byte[fs.Length];
                    fs.Read(bFile, 0, (int)fs.Length);

                    sOut = string.Format(Header, ContentType, fs.Length);
                    Client.Send(Encoding.UTF8.GetBytes(sOut), SocketFlags.None);
                    Client.Send(bFile, bFile.Length, SocketFlags.None);
                    fs.Close();
                }
                else
                {
                    // Anything else gets the 400 reply, and the connection is marked to close.
                    log.Debug("UIHttpServer File was missing: " + File);
                    Client.Send(Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad_request\r\nServer: Rex/11.0.5721.5145\r\nConnection: Close\r\n\r\n"), SocketFlags.None);
                }
            }
            catch (SocketException ex)
            {
                // Socket errors go back to the HTTP server. Any other error is logged and answered
                // with the same 400 reply.
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                Client.Send(Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad_request\r\nServer: Rex/11.0.5721.5145\r\nConnection: Close\r\n\r\n"), SocketFlags.None);
            }
        }

        public void OnShowQuasazo(object sender, EventArgs e)
        {
            // Picks the channel in this order: the active channel if it is still in the list, else
            // the last active channel if it is in the list, else the default channel. If none
            // applies, nothing is tuned but the window is still shown.
            if (mainChannel.ActiveChannel == null ||
                !programChannelManager.Channels.Contains(mainChannel.ActiveChannel.ChannelId))
            {

                if (mainChannel.LastActiveChannel != null && programChannelManager.Channels.Contains(mainChannel.LastActiveChannel.ChannelId))
                {
                    mainChannel.TuneChannel(mainChannel.LastActiveChannel);
                }
                else
                {
                    if (programChannelManager.DefaultChannel != null)
                    {
                        mainChannel.TuneChannel(programChannelManager.DefaultChannel);
                    }
                }
            }
            else
            {
                mainChannel.TuneChannel(mainChannel.ActiveChannel);
            }

            // Without a window, the MMS sink URL is opened through the shell, as in TuneChannel.
            if (mainPlayerUI != null)
            {
                mainPlayerUI.ShowWindow();
            }
            else
            {
                Process.Start(AppConfig.GetConfig.ReadString(Application.Name + "/configuration/sinks/mms/url"));
            }
        }

        private void ShowTrayMenu()
        {
            if (trayMenu != null)
            {
                User32.Point pt;
                pt = new User32.Point();
                // GetCursorPos returns screen coordinates, which are converted to the owner
                // control's client coordinates before the menu is shown.
                User32.GetCursorPos(ref pt);

                // The tray window is brought to the foreground first, as Win32 tray menus need, so
                // the menu closes when the user clicks elsewhere.
                User32.SetForegroundWindow(trayIcon.Handle);
                Control owner = Control.FromHandle(trayIcon.Handle);
                trayMenu.Menu.Show(owner, owner.PointToClient(new Point(pt.x, pt.y)));
            }
        }

        /// <summary>
        /// Left and right clicks both open the tray menu; a double click shows the player instead.
        /// </summary>
        private void Icon_Click(Object sender, EventArgs e)
        {
            ShowTrayMenu();
        }

        private void Icon_RightClick(Object sender, EventArgs e)
        {
            ShowTrayMenu();
        }

        private void Icon_DoubleClick(Object sender, EventArgs e)
        {
            OnShowQuasazo(sender, e);
        }

        private void Icon_BallonClick(Object sender, EventArgs e)
        {
            // Acts on the last displayed message, so a click on an older balloon acts on whichever
            // message was displayed most recently.
            HandleNotificationMessageClick(currentMessage);
        }

        private void HandleNotificationMessageClick(NotificationMessage Message)
        {
            // A null message does nothing. A channel id that is not in the current list tunes
            // nothing. A message can both tune a channel and open a link.
            if (Message != null)
            {
                // Tune
                if (Message.Channel != null && Message.Channel != string.Empty)
                {
                    ProgramChannel chan = (ProgramChannel)ProgramChanneManager.Channels[Message.Channel];
                    if (chan != null)
                    {
                        TuneChannel(chan);
                    }
                }

                // Url
                if (Message.Url != null && Message.Url != string.Empty)
                {
                    if (mainPlayerUI != null && mainPlayerUI.FullScreen == true)
                    {
                        mainPlayerUI.ToggleFullScreen();
                    }
                    OpenUrl(Message.Url);
                }
            }
        }

        public void DisplayNotificationMessage(NotificationMessage Message)
        {
            // Messages about channels that are not in the current list are dropped before they are
            // recorded or shown.
            if (Message.Channel != null && Message.Channel != string.Empty)
            {
                ProgramChannel chan = (ProgramChannel)ProgramChanneManager.Channels[Message.Channel];
                if (chan == null) return;
            }

            // Recorded before display, so the click handlers act on this message.
            currentMessage = Message;

            // POPUP messages go to the fading notifier and BALLOON messages to the tray icon. Any
            // other display method is recorded but not shown.
            if (Message.DisplayMethod == NotificationMessage.eDisplayMethod.POPUP)
            {
                trayNotifier.Title = Message.Title;
                trayNotifier.Message = Message.Body;
                trayNotifier.DisplayDuration = Message.DisplayDuration;
                trayNotifier.FadeIn();
            }
            else if (Message.DisplayMethod == NotificationMessage.eDisplayMethod.BALLOON)
            {
                trayIcon.ShowBalloon(Message.Title, Message.Body, Shell32.NotifyInfoFlags.NIIF_INFO, Message.DisplayDuration);
            }
        }

        private void notifier_TitleClick(object sender, EventArgs e)
        {
        }

        private void notifier_ContentClick(object sender, EventArgs e)
        {
            // The notifier fades out after its message has been handled.
            HandleNotificationMessageClick(currentMessage);
            trayNotifier.FadeOut();
        }

        private void tweeter_Tweeted(string message, bool autoTweet, bool success, bool tempError, string error)
        {
            // Manual tweets always get a balloon, whether they succeed or fail. Automatic tweets
            // get a balloon only on a failure that is not marked temporary, and temporary
            // automatic failures are silent.
            if (autoTweet == false ||
                (success == false && tempError == false))
            {
                if (success == true)
                {
                    notificationCentre.GenerateTextMessage(NotificationMessage.eDisplayMethod.BALLOON, message, "Tweet!", null, DateTime.MinValue, TimeSpan.Zero, 5000);
                    // Each counter counts only successful tweets of its kind.
                    numManualTweets++;
                }
                else
                {
                    notificationCentre.GenerateTextMessage(NotificationMessage.eDisplayMethod.BALLOON, error, "Tweet Failed!", null, DateTime.MinValue, TimeSpan.Zero, 5000);
                }
            }
            else
            {
                if (success == true)
                {
                    numAutoTweets++;
                }
            }
        }

        public void ClearSession()
        {
            // Resets both tweet counters; the constructor calls this.
            numAutoTweets = 0;
            numManualTweets = 0;
        }

        public int NumAutoTweets
        {
            get { return numAutoTweets; }
        }

        public int NumManualTweets
        {
            get { return numManualTweets; }
        }
   
        public string GetRandomTip()
        {
            // Show first tip as the first tip for new upgrade user.
            if (!Settings.FirstRunMessageShown)
            {
                if (tips.Count > 0) return (string)tips[0];
            }
            else
            {
                if (tips.Count > 0)
                {
                    // Afterwards any tip can be picked, with a generator seeded from the tick
                    // count. If the list is empty, both branches fall through to the empty string.
                    Random rnd = new Random(Environment.TickCount);
                    int index = rnd.Next(tips.Count);
                    return (string)tips[index];
                }  
            }
            // Empty if no tips at all
            return "";
            
        }

        #region Private variables
        /// <summary>
        /// Startup progress window, created in Init; Login, Start and InitChannelListAndEPG also
        /// step, show or hide it.
        /// </summary>
        private LoadingProgress progress;

        private Hashtable components = new Hashtable();
        private Thread mainPastryNodeThread = null;

        private ApplicationTrayMenu trayMenu;
        private ApplicationMainMenu mainMenu;
        private ApplicationContextMenu contextMenu;

        private NotifyIconEx trayIcon;
        private NotificationForm trayNotifier;

        /// <summary>
        /// Primary player controller, set by CreateMainChannel. Most handlers use it without a null
        /// check, so they need Init to have reached that step.
        /// </summary>
        private PlayerController mainChannel;

        private Node mainPastryNode;

        private AboutBox aboutBox = null;
        private SendSupportInfo supportInfoBox = null;
        private ConnectionTesterForm testerBox = null;
        private ArrayList tips = null;

        private ProgramChannelManager programChannelManager = null;
        private IEPGTopicListener epgListener = null;
        private OPMLReader opmlReader = null;
        private StreamChannelManager splitStreamChannelManager = null;
        private NotificationCentre notificationCentre = null;
        private StatisticsQueue statsQueue = null;

        /// <summary>
        /// Null when UIEnabled is false or before Init creates it. Handlers check it before use.
        /// </summary>
        private MainVideoWindow mainPlayerUI;

        private PastryControl pastryControlApplication;

        private MMSSeverSink mmsServer;
        private int numAutoTweets;
        private int numManualTweets;
        private Thread MainThread = null;

        /// <summary>
        /// In-memory copies of the UI files, keyed by full path and filled once in Init.
        /// </summary>
        private SortedList<string, byte[]> uiServerCache = null;
        private HttpServer uiServer = null;
        /// <summary>
        /// Tick count recorded when the login event is sent; Shutdown derives the session duration
        /// from it.
        /// </summary>
        private int lastLoginEventTickCount;
        #endregion

        #region Private Methods


        /// <summary>
        /// Sets up the channel manager
        /// </summary>
        private void SetupChannelManager()
        {
            // create content type handlers
            CommandContentTypeHandler commandContentTypeHandler = new CommandContentTypeHandler();
            // The command handler gets the node, the player controller and the pastry control, so
            // Init must have built all three.
            commandContentTypeHandler.Node = mainPastryNode;
            commandContentTypeHandler.SplitStreamPipe = mainChannel;
            commandContentTypeHandler.PastryControl = pastryControlApplication;

            UpdateContentTypeHandler updateContentTypeHandler = new UpdateContentTypeHandler();

            JavascriptContentTypeHandler javascriptServerHandler = new JavascriptContentTypeHandler();
            // Page script execution is set on a static delegate, so JavaScript messages reach the
            // player window only when one exists.
            if (mainPlayerUI != null)
            {
                JavascriptContentTypeHandler.JsExec = new JSExecDelegate(mainPlayerUI.JsExec);
            }

            StatsContentTypeHandler statsHandler = new StatsContentTypeHandler();

            NotificationContentTypeHandler notificationContentTypeHandler = new NotificationContentTypeHandler();

            string messageDir = Path.Combine(AppConfig.GetConfig.CurrentUserAppDataDir, Parameters.MessagesDir);
            // If the user's message folder is missing, the installed default folder is copied
            // there and construction is retried once. A second failure propagates to Start.
            try
            {
                notificationCentre = new NotificationCentre(messageDir);
            }
            catch (DirectoryNotFoundException ex)
            {
                log.Debug(ex);
                // the user messages dir probably doesn't exist - create it and copy in defaults
                string exeLocation = Assembly.GetExecutingAssembly().Location;
                string installMessageDir = Path.Combine(Directory.GetParent(exeLocation).FullName, Parameters.MessagesDir);
                FileSystem.CopyFolder(installMessageDir, messageDir, true);
                notificationCentre = new NotificationCentre(messageDir);
            }
            notificationContentTypeHandler.NotificationCentre = notificationCentre;
            // Text, download, stream and update messages are forwarded to the player window, and
            // each is ignored when there is no window.
            notificationCentre.TextMessageEvent += new NotificationCentre.MessageHandler(NotificationCentre_TextMessageEvent);
            notificationCentre.FileDownloadMessageEvent += new NotificationCentre.MessageHandler(NotificationCentre_FileDownloadMessageEvent);
            notificationCentre.StreamMessageEvent += new NotificationCentre.MessageHandler(NotificationCentre_StreamMessageEvent);
            notificationCentre.UpdateMessageEvent += new NotificationCentre.MessageHandler(notificationCentre_UpdateMessageEvent);

            if (mainPlayerUI != null)
            {
                // Window lifecycle events also feed the NotificationCentre, next to the
                // UIEventObserver added in CreateMainPlayerUI.
                mainPlayerUI.UILoadedEvent += new NotificationCentreEventHandler(notificationCentre.OnEvent);
                mainPlayerUI.UIShownEvent += new NotificationCentreEventHandler(notificationCentre.OnEvent);
                mainPlayerUI.UIHiddenEvent += new NotificationCentreEventHandler(notificationCentre.OnEvent);
                mainPlayerUI.UIMinimizedEvent += new NotificationCentreEventHandler(notificationCentre.OnEvent);
                mainPlayerUI.UIClosedEvent += new NotificationCentreEventHandler(notificationCentre.OnEvent);
            }
            
            // setup channel manager
            SimpleScheduler scheduler = new SimpleScheduler();
            TelnetClient protocol = new TelnetClient();
            protocol.URI = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/channel/console");
            SoapClient soapClient = new SoapClient();
            soapClient.PastryNodeId = mainPastryNode.NodeId.ToString();
            NullMessageFindingStrategy messageStrategy = new NullMessageFindingStrategy();
            // One asynchronous SOAP channel, on a simple scheduler with a null message-finding
            // strategy. The client and channel refer to each other through Client and Parent.
            AsyncChannel asyncChannel = new AsyncChannel();
            asyncChannel.Scheduler = scheduler;
            asyncChannel.ChannelUri = "soap";
            asyncChannel.Timer = 60;
            asyncChannel.Client = soapClient;
            asyncChannel.MessageFindingStrategy = messageStrategy;
            soapClient.Parent = asyncChannel;
            ArrayList asyncChannels = new ArrayList();
            asyncChannels.Add(asyncChannel);

            SyncChannel channel = new SyncChannel();
            channel.Client = protocol;
            ArrayList synchronousChannels = new ArrayList();
            // The synchronous console channel is added only in developer mode; otherwise the list
            // stays empty.
            if (bDeveloper == true)
            {
                synchronousChannels.Add(channel);
            }

            // associate content type handlers with content types
            Hashtable contentTypeHandlers = new Hashtable();
            contentTypeHandlers.Add("command", new IContentTypeHandler[] { commandContentTypeHandler });
            contentTypeHandlers.Add("notification", new IContentTypeHandler[] { notificationContentTypeHandler });
            contentTypeHandlers.Add("update", new IContentTypeHandler[] { updateContentTypeHandler });
            contentTypeHandlers.Add("javascript", new IContentTypeHandler[] { javascriptServerHandler });
            contentTypeHandlers.Add(StatsContentTypeHandler.HandlerName, new IContentTypeHandler[] { statsHandler });

            ChannelManager channelManager = new ChannelManager();
            channelManager.AsyncChannels = asyncChannels;
            channelManager.SyncChannels = synchronousChannels;
            channelManager.ContentTypeHandlers = contentTypeHandlers;
            channelManager.PastryNodeId = mainPastryNode.NodeId.ToString();
            
            // Starts the channel manager with the channels and handlers configured above.
            channelManager.Run();
            
        }

        void NotificationCentre_TextMessageEvent(object sender, NotificationMessageEventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.TextMessage(e);
            }
        }

        void NotificationCentre_FileDownloadMessageEvent(object sender, NotificationMessageEventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.FileDownloadMessage(e);
            }
        }

        void NotificationCentre_StreamMessageEvent(object sender, NotificationMessageEventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.StreamMessage(e);
            }
        }

        void notificationCentre_UpdateMessageEvent(object sender, NotificationMessageEventArgs e)
        {
            if (mainPlayerUI != null)
            {
                mainPlayerUI.UpdateMessage(e);
            }
        }
            /// <summary>
            /// This is the main execution thread for teredo comms - it will run teredo comms
            /// which in turn will run all the other threads of the system
            /// </summary>
        private void CommsRunner()
        {
            try
            {
                // Runs the node's comms loop on the thread that Start creates. A failure is logged
                // as fatal and thrown again.
                mainPastryNode.CommsProvider.Run();
            }
            catch (Exception ex)
            {
                log.Fatal("Main comms thread exception: " + ex);
                throw ex;
            }
        }

        private void WireComponents()
        {
            // Starts comms statistics and routes poor-connection reports to ApplicationStats.
            mainPastryNode.CommsProvider.StartCommsStatistics();
            mainPastryNode.CommsProvider.SetOnPoorConnectionHandler(new PoorConnectionEventHandler(ApplicationStats.OnTeredoPoorConnection));
        }

        /// <summary>
        /// Starts the application
        /// </summary>
        private void Start()
        {
            // No main
            if (mainPastryNode == null)
            {
                // Reached when Init failed before creating the node and HandleException let Run
                // continue.
                throw new System.Exception("Cannot run application. Main Pastry node == null");
            }

            // Start the main pastry node running
            progress.Step("Starting pastry thread...");
            Log.Debug("********** Start PastryNode Thread **********\n");
            // The comms thread is a background thread, so it does not keep the process alive on
            // its own.
            Thread commsThread = new Thread(new ThreadStart(CommsRunner));
            commsThread.Name = "prironixRunner";
            commsThread.IsBackground = true;
            commsThread.Start();
            Log.Debug("********** End PastryNode Thread **********\n");

            // load page into construct main WB
            progress.Step("Loading UI...");
            Log.Debug("********** Start Loading page **********\n");
            if (mainPlayerUI != null)
            {
                // The window is shrunk to zero size while its page loads, then hidden and given
                // back its size. The page URL is the executable's directory plus the configured
                // home path, "/html/main.htm" by default.
                int cacheWidth = mainPlayerUI.Width;
                mainPlayerUI.Width = 0;
                int cacheHeight = mainPlayerUI.Height;
                mainPlayerUI.Height = 0;
                string Url = "file:///" + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                    AppConfig.GetConfig.ReadString(Application.Name + "/configuration/MainVideoWindow/homeUrl", "/html/main.htm");
                mainPlayerUI.LoadPage(Url, true);
                mainPlayerUI.HideWindow();
                mainPlayerUI.Width = cacheWidth;
                mainPlayerUI.Height = cacheHeight;
                Log.Debug("********** End Loading page **********\n");
            }

            // set up protocos, client and server
            progress.Step("Setting up channel manager...");
            Log.Debug("********** Begin Setup Channel Manager **********\n");
            // Must follow the page load, because it hooks the window's events and script delegate,
            // and it needs the node and the pastry control from Init.
            SetupChannelManager();
            Log.Debug("********** End Setup Channel Manager **********\n");

            // Get host info
            progress.Step("Getting host info...");
            Log.Debug("********** Begin GetHostInfos **********\n");
            // Host information is gathered on its own thread while startup continues.
            Thread getHostInfosThread = new Thread(new ThreadStart(ApplicationStats.GetHostInfos));
            getHostInfosThread.Start();
            Log.Debug("********** End GetHostInfos **********\n");

            progress.Step("Showing UI...");
            // Launched at system startup, the app stays in the tray; otherwise a channel is tuned
            // and the window is shown.
            if (bSystemStartup == false)
            {
                Log.Debug("********** Begin Show Quasazo Window **********\n");
                OnShowQuasazo(this, null);
                Log.Debug("********** End Show Quasazo Window **********\n");
            }

            progress.Hide();
            // Only now does the tray icon show as enabled and do the menus accept input.
            trayIcon.State = NotifyIconEx.eState.ENABLED;
            trayMenu.EnableMenuItems(true);
            mainMenu.EnableMenuItems(true);
            contextMenu.EnableMenuItems(true);

            // Create and start channel change tester
            if (TestingMode == true)
            {
                // Testing mode adds a channel-change tester that observes both the MMS sink and
                // the player controller.
                ChannelChangeTester testerProgram = new ChannelChangeTester(mainChannel, programChannelManager);
                mmsServer.AddObserver(testerProgram);
                mainChannel.AddObserver(testerProgram);
                testerProgram.Start();
            }

            Log.Debug("********** Showing First Run Message **********\n");
            string message = AppConfig.GetConfig.ReadString(Application.Name + "/configuration/firstRunMessage/message", "");
            ShowFirstRunMessage(
                AppConfig.GetConfig.ReadString(Application.Name + "/configuration/firstRunMessage/message", ""),
                AppConfig.GetConfig.ReadString(Application.Name + "/configuration/firstRunMessage/title", ""),
                AppConfig.GetConfig.ReadString(Application.Name + "/configuration/firstRunMessage/url", ""),
                AppConfig.GetConfig.ReadInt32(Application.Name + "/configuration/firstRunMessage/delay", 180),
                AppConfig.GetConfig.ReadBoolean(Application.Name + "/configuration/firstRunMessage/showOnlyOnce", true)
            );
            Log.Debug("********** End First Run Message **********\n");

            // Application.Run blocks until Application.Exit, for example from OnCommsFailure.
            // Normal exits go through Shutdown, which ends the process, so reaching the lines
            // below always means the loop ended or never started without a shutdown.
            if (commsThread.IsAlive)
            {
                System.Windows.Forms.Application.Run();
            }

            trayIcon.Dispose();
            // Run catches this exception and passes its IsSendLog flag to HandleException.
            throw new QuasaZoApplicationException("CommsRunner is not running anymore...");
        }

        public void Shutdown(int ExitCode)
        {
            // Shutdown runs in this order: flag, logout event, tray removal, remembering the
            // channel, stopping the node, statistics, closing the window, saving settings,
            // flushing the queue, then exit.
            bShutdownBegun = true;
            // Send logout event
            LogoutEvent evt = new LogoutEvent();
            evt.os_name = Environment.OSVersion.VersionString;
            evt.os_version = "";
            evt.player_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            evt.node_identifier = GetApplication().NodeId;
            evt.time_stamp = NTPClockSingleton.Instance.Clock.UTC;
            // Elapsed milliseconds since SendLoginStats, divided by 1000. For example, a
            // difference of 3,600,000 ms gives 3600.
            evt.duration = (Environment.TickCount - lastLoginEventTickCount) / 1000;
            try
            {
                evt.ip_address = ((prironix.URIAddress)mainChannel.Node.Address).IPv4PublicEndPoint.Address.ToString();
            }
            catch (Exception)
            {
            }
            StatsQueue.Add(evt);

            trayIcon.Remove();

            // The last active channel becomes the default that InitChannelListAndEPG tunes on the
            // next start.
            if (mainChannel != null && mainChannel.LastActiveChannel != null)
            {
                Settings.DefaultChannelId = mainChannel.LastActiveChannel.ChannelId;
                mainChannel.StopChannel();
            }

            // Subscribers to OnApplicationTerminate take the place of KillPastryNode.
            if (OnApplicationTerminate != null)
            {
                OnApplicationTerminate(this, null);
            }
            else
            {
                 KillPastryNode();
            }

            ApplicationStats.FinalizeStats();

            if (mainPlayerUI != null)
            {
                mainPlayerUI.Close();
                mainPlayerUI.Dispose();
            }

            // Settings, including the tweeter credentials, are saved only when someone is signed
            // in.
            if (NodeId != null && !string.IsNullOrEmpty(this.ActiveEmail))
            {
                GlobalSettings.Save();
                Settings.TwitterUserName = tweeter.Username;
                Settings.TwitterPassword = tweeter.Password;
                Settings.Save();
            }

            // Sends everything queued, including the logout event above, before the process ends.
            StatsQueue.SendAll();

            // Ends the process, so Shutdown never returns to its caller.
            Environment.Exit(ExitCode);
        }

        public void HandleException(Exception e)
        {
            // Shows the fatal error box without the send-log option.
            HandleException(e, false);
        }

        public void HandleException(Exception e, bool sendLog)
        {
            FatalErrorBox box = new FatalErrorBox(e, sendLog);

            if (sendLog == true)
            {
                // With sendLog, the box's support button runs OnSendSupportInfo with the box as
                // sender, which waits for the upload to finish.
                box.OnSupportButtonClicked += new EventHandler(OnSendSupportInfo);
            }

            // OK with RESTART exits with code 2 and OK with CLOSE exits with code 1. Any other
            // action after OK returns to the caller, and a dialog not closed with OK exits with
            // code 1.
            if (DialogResult.OK == box.ShowDialog())
            {
                switch (box.Action)
                {
                    case FatalErrorBox.eAction.RESTART:
                        Environment.Exit(2);
                        break;
                    case FatalErrorBox.eAction.CLOSE:
                        Environment.Exit(1);
                        break;
                }
            }
            else
            {
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Runs the application from start to end.
        /// This method won't return until the user exits the existance of the GUI
        /// Invokes the following along the way:
        /// Init()
        /// Start()
        /// Shutdown()
        /// </summary>
        public void Run()
        {
            // Each phase has its own try block. When HandleException returns instead of exiting,
            // Run goes on to the next phase.
            try
            {
                Init();
            }
            catch (Exception e)
            {
                log.Fatal("FATAL EXCEPTION OCCURED DURING APPLICATION INITIALIZATION. Application terminates", e);
                HandleException(e);
            }

            try
            {
                // Start returns only by throwing, so a normal run ends here through
                // HandleException, or earlier through a handler that calls Shutdown.
                Start();
            }
            catch (QuasaZoApplicationException e)
            {
                log.Fatal("FATAL EXCEPTION OCCURED DURING APPLICATION RUN. Application terminates", e);
                HandleException(e, e.IsSendLog);
            }
            catch (Exception e)
            {
                log.Fatal("FATAL EXCEPTION OCCURED DURING APPLICATION RUN. Application terminates", e);
                HandleException(e);
            }

            try
            {
                // Reached only when HandleException returned. Shutdown itself ends the process, so
                // the warning below is logged only if Shutdown throws and HandleException returns.
                Shutdown(0);
            }
            catch (Exception e)
            {
                log.Fatal("FATAL EXCEPTION OCCURED DURING APPLICATION SHUTDOWN.", e);
                HandleException(e);
            }
            log.Warn("Quasazo shutdown");
        }

        #endregion
    }
}
