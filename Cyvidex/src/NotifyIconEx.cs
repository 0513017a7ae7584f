using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Pelbeza.Sys.OS.Interop;

namespace Cyvidex
{
    /// <summary>
    /// The program's icon in the notification area, over the Windows Forms NotifyIcon: an icon per
    /// state (LOADING cycles LoadingIcons), left and right clicks, double clicks and balloon clicks
    /// as events, and a tooltip naming the channel that plays. Handle is a hidden window of the
    /// UI thread that owns the tray menu.
    /// </summary>
    public class NotifyIconEx : IProgramChannelManagerObserver, IPlayerControllerObserver, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum eState { DISABLED, LOADING, ENABLED };

        /// <summary>
        /// The longest tooltip that the notification area takes.
        /// </summary>
        public const int MaxTextLength = 63;

        public event EventHandler Click;
        public event EventHandler RightClick;
        public event EventHandler DoubleClick;
        public event EventHandler BalloonClick;

        private NotifyIcon notifyIcon = new NotifyIcon();
        private Control owner = new Control();
        private Timer loadingTimer = new Timer();
        private Timer clickTimer = new Timer();
        private Icon enabledIcon = null;
        private Icon disabledIcon = null;
        private Icon[] loadingIcons = new Icon[0];
        private int loadingIndex = 0;
        private eState state = eState.DISABLED;
        private ProgramChannel activeChannel = null;

        public NotifyIconEx()
        {
            // The hidden window is made here, so that it belongs to the UI thread.
            owner.Visible = false;
            IntPtr handle = owner.Handle;
            loadingTimer.Interval = 150;
            loadingTimer.Tick += new EventHandler(loadingTimer_Tick);
            clickTimer.Interval = SystemInformation.DoubleClickTime;
            clickTimer.Tick += new EventHandler(clickTimer_Tick);
            notifyIcon.MouseUp += new MouseEventHandler(notifyIcon_MouseUp);
            notifyIcon.BalloonTipClicked += new EventHandler(notifyIcon_BalloonTipClicked);
            // Mono's NotifyIcon would take a shown icon down from its finalizer, which runs on the
            // finalizer thread at an exit with the icon shown (Environment.Exit) and there hangs in
            // X or throws from the X connection's objects, already finalized. The icon goes with
            // the program's windows when it ends; Dispose still takes it down.
            GC.SuppressFinalize(notifyIcon);
        }

        public IntPtr Handle
        {
            get { return owner.Handle; }
        }

        /// <summary>
        /// Cut to MaxTextLength characters.
        /// </summary>
        public string Text
        {
            get { return notifyIcon.Text; }
            set
            {
                if (value != null && value.Length > MaxTextLength)
                {
                    value = value.Substring(0, MaxTextLength);
                }
                notifyIcon.Text = value;
            }
        }

        public bool Visible
        {
            get { return notifyIcon.Visible; }
            set { notifyIcon.Visible = value; }
        }

        public Icon EnabledIcon
        {
            get { return enabledIcon; }
            set
            {
                enabledIcon = value;
                ShowStateIcon();
            }
        }

        public Icon DisabledIcon
        {
            get { return disabledIcon; }
            set
            {
                disabledIcon = value;
                ShowStateIcon();
            }
        }

        public Icon[] LoadingIcons
        {
            get { return loadingIcons; }
            set { loadingIcons = value == null ? new Icon[0] : value; }
        }

        public eState State
        {
            get { return state; }
            set
            {
                state = value;
                log.Debug("Tray icon state " + state);
                loadingIndex = 0;
                loadingTimer.Enabled = state == eState.LOADING && loadingIcons.Length > 0;
                ShowStateIcon();
            }
        }

        public void ShowBalloon(string title, string text, Shell32.NotifyInfoFlags flags, int timeout)
        {
            notifyIcon.ShowBalloonTip(timeout, title, text, (ToolTipIcon)flags);
        }

        /// <summary>
        /// Takes the icon out of the notification area.
        /// </summary>
        public void Remove()
        {
            loadingTimer.Stop();
            notifyIcon.Visible = false;
        }

        public void Dispose()
        {
            Remove();
            loadingTimer.Dispose();
            clickTimer.Dispose();
            notifyIcon.Dispose();
            owner.Dispose();
        }

        private void ShowStateIcon()
        {
            switch (state)
            {
                case eState.ENABLED:
                    notifyIcon.Icon = enabledIcon;
                    break;
                case eState.LOADING:
                    notifyIcon.Icon = loadingIcons.Length > 0 ? loadingIcons[loadingIndex] : disabledIcon;
                    break;
                default:
                    notifyIcon.Icon = disabledIcon;
                    break;
            }
        }

        private void loadingTimer_Tick(object sender, EventArgs e)
        {
            loadingIndex = (loadingIndex + 1) % loadingIcons.Length;
            ShowStateIcon();
        }

        /// <summary>
        /// A left click is raised as Click only when no second one follows within the system's
        /// double-click time, and as DoubleClick when one does: the tray menu that Click opens
        /// would take the second click. MouseUp, since Mono's NotifyIcon raises no MouseClick
        /// after its first double click.
        /// </summary>
        private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                if (RightClick != null)
                {
                    RightClick(this, EventArgs.Empty);
                }
            }
            else if (clickTimer.Enabled)
            {
                clickTimer.Stop();
                if (DoubleClick != null)
                {
                    DoubleClick(this, EventArgs.Empty);
                }
            }
            else
            {
                clickTimer.Start();
            }
        }

        private void clickTimer_Tick(object sender, EventArgs e)
        {
            clickTimer.Stop();
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }

        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (BalloonClick != null)
            {
                BalloonClick(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// "Quasazo - channel: programme", or "Quasazo" when nothing plays. Channel and programme
        /// changes come from other threads; the tooltip is set on the UI thread.
        /// </summary>
        private void ShowChannelText()
        {
            if (owner.InvokeRequired)
            {
                owner.BeginInvoke(new MethodInvoker(ShowChannelText));
                return;
            }
            ProgramChannel channel = activeChannel;
            if (channel == null)
            {
                Text = "Quasazo";
            }
            else if (string.IsNullOrEmpty(channel.CurrentProgramName))
            {
                Text = "Quasazo - " + channel.ShortName;
            }
            else
            {
                Text = "Quasazo - " + channel.ShortName + ": " + channel.CurrentProgramName;
            }
        }

        #region IProgramChannelManagerObserver Members

        public void OnNewChannel(ProgramChannel programChannel)
        {
        }

        public void OnRemoveChannel(string channelId)
        {
            if (activeChannel != null && activeChannel.ChannelId == channelId)
            {
                activeChannel = null;
                ShowChannelText();
            }
        }

        public void OnChannelCurrentProgramChanged(string channelId)
        {
            if (activeChannel != null && activeChannel.ChannelId == channelId)
            {
                ShowChannelText();
            }
        }

        #endregion

        #region IPlayerControllerObserver Members

        public void OnChannelChanged(ProgramChannel programChannel)
        {
            activeChannel = programChannel;
            ShowChannelText();
        }

        #endregion
    }
}
