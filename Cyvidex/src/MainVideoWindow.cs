using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Pelbeza.Services.Notification;
using Pelbeza.StatisticsInterfaces;
using Cyvidex.Forms;

namespace Cyvidex
{
	/// <summary>
	/// The player window: the page of IEForm with the main menu, plus what the menus and keys ask
	/// of the player (mute, volume, zoom, clock) and the notification centre's messages. 100% zoom
	/// is a 512x288 picture.
	/// </summary>
	[ComVisible(true)]
	public class MainVideoWindow : IEForm, IMainVideoWindow
	{
		public const int NormalWidth = 512;
		public const int NormalHeight = 288;
		public const double VolumeStep = 0.1;

		private static IStatisticsLog hostInfoStats = null;

		private bool muted = false;
		private double volume = 1.0;
		private bool maintainPlayerSize = false;
		private bool showClock = false;

		private delegate void MessageDelegate(NotificationMessage message);

		public MainVideoWindow(string formName)
			: base(formName, Application.GetApplication().MainMenu.Menu)
		{
		}

		public static IStatisticsLog HostInfoStats
		{
			set { hostInfoStats = value; }
		}

		/// <summary>
		/// Tells the page and the observers (the menus check their Mute item).
		/// </summary>
		public bool Muted
		{
			get { return muted; }
			set
			{
				muted = value;
				JsExec("Mute", muted ? "true" : "false");
				foreach (IFormUIObserver observer in observers)
				{
					observer.OnFormMuteChanged(this, muted);
				}
			}
		}

		/// <summary>
		/// Sizes the picture to Percent of 512x288 (leaving full screen first) and tells the
		/// observers the percentage.
		/// </summary>
		public void Zoom(double Percent)
		{
			if (FullScreen)
			{
				ToggleFullScreen();
			}
			percentageZoom = Percent;
			ClientSize = new Size((int)Math.Round(NormalWidth * Percent / 100.0), (int)Math.Round(NormalHeight * Percent / 100.0));
			foreach (IFormUIObserver observer in observers)
			{
				observer.OnFormZoomed(this, Percent);
			}
		}

		/// <summary>
		/// From 0 (silent) to 1 (loudest); values outside are brought into that range.
		/// </summary>
		public double Volume
		{
			get { return volume; }
			set
			{
				volume = Math.Max(0.0, Math.Min(1.0, value));
				JsExec("SetVolume", volume.ToString(CultureInfo.InvariantCulture));
			}
		}

		public void VolumeIncrease()
		{
			Volume = volume + VolumeStep;
		}

		public void VolumeDecrease()
		{
			Volume = volume - VolumeStep;
		}

		public bool MaintainPlayerSize
		{
			get { return maintainPlayerSize; }
			set { maintainPlayerSize = value; }
		}

		public bool ShowClock
		{
			get { return showClock; }
			set
			{
				showClock = value;
				JsExec("ShowClock", showClock ? "true" : "false");
			}
		}

		/// <summary>
		/// Hides the window from the program itself (menus, sign-out, exit), without the page.
		/// </summary>
		public void ExternalHideWindow()
		{
			if (Visible)
			{
				HideWindow();
			}
		}

		public override void SilverlightLoaded()
		{
			base.SilverlightLoaded();
			if (hostInfoStats != null)
			{
				hostInfoStats.Publish("ui/silverlight", "loaded");
			}
		}

		/// <summary>
		/// Text, file and stream messages are shown as their display method says (a popup or a
		/// tray balloon); clicking one tunes its channel or opens its link.
		/// </summary>
		public void TextMessage(NotificationMessageEventArgs e)
		{
			OnUIThread(new MessageDelegate(DisplayMessage), e.Message);
		}

		public void FileDownloadMessage(NotificationMessageEventArgs e)
		{
			OnUIThread(new MessageDelegate(DisplayMessage), e.Message);
		}

		public void StreamMessage(NotificationMessageEventArgs e)
		{
			OnUIThread(new MessageDelegate(DisplayMessage), e.Message);
		}

		/// <summary>
		/// Offers the announced version unless the user already declined it at sign-in; after
		/// a good download the installer runs and the program ends, as it does when a critical
		/// update is declined.
		/// </summary>
		public void UpdateMessage(NotificationMessageEventArgs e)
		{
			OnUIThread(new MessageDelegate(OfferUpdate), e.Message);
		}

		private void OnUIThread(MessageDelegate handler, NotificationMessage message)
		{
			if (InvokeRequired)
			{
				BeginInvoke(handler, message);
			}
			else
			{
				handler(message);
			}
		}

		private void DisplayMessage(NotificationMessage message)
		{
			Application.GetApplication().DisplayNotificationMessage(message);
		}

		private void OfferUpdate(NotificationMessage message)
		{
			Application app = Application.GetApplication();
			if (message.UpdateVersion == app.CancelledUpdateVersion)
			{
				return;
			}
			UpdateForm box = new UpdateForm();
			box.UpdateUrl = message.Url;
			box.UpdateMD5 = message.UpdateMD5;
			box.UpdateMessage = message.Body;
			box.UpdateVersion = message.UpdateVersion;
			if (box.ShowDialog() == DialogResult.OK)
			{
				if (File.Exists(box.UpdateFilename))
				{
					Process.Start(box.UpdateFilename);
				}
				app.Shutdown(0);
			}
			else if (message.UpdateCritical)
			{
				app.Shutdown(0);
			}
		}
	}
}
