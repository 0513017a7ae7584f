using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Sys.Net;

namespace Pelbeza.Services.Notification
{
	/// <summary>
	/// Keeps the notification messages that arrive, saved under their id in the message folder,
	/// and raises the event for each message's type once it is due (NTP time past its due time and,
	/// if it names an event, that event seen plus its delay). Each message is raised once a run;
	/// self-destructing ones are then deleted.
	/// </summary>
	public class NotificationCentre
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public delegate void MessageHandler(object sender, NotificationMessageEventArgs e);

		public event MessageHandler TextMessageEvent;
		public event MessageHandler FileDownloadMessageEvent;
		public event MessageHandler StreamMessageEvent;
		public event MessageHandler UpdateMessageEvent;

		/// <summary>
		/// The notification_displaymethod header of each eDisplayMethod, in the enum's order.
		/// </summary>
		private static readonly string[] displayMethodHeaders = { "notify", "balloon", "unknown" };

		private string messageDir;
		private ArrayList messages = new ArrayList();
		private Hashtable eventTimes = new Hashtable();
		private Timer timer;

		/// <summary>
		/// Throws DirectoryNotFoundException when messageDir does not exist.
		/// </summary>
		public NotificationCentre(string messageDir)
		{
			if (!Directory.Exists(messageDir))
				throw new DirectoryNotFoundException("Notification message folder not found: " + messageDir);
			this.messageDir = messageDir;
			foreach (string file in Directory.GetFiles(messageDir))
			{
				try
				{
					messages.Add(new NotificationMessage(file));
				}
				catch (Exception ex)
				{
					log.Warn("NotificationCentre: skipping " + file + ": " + ex.Message);
				}
			}
			timer = new Timer(new TimerCallback(CheckMessages), null, 1000, 1000);
		}

		public void MessageArrived(ControlMessage message)
		{
			NotificationMessage notification = new NotificationMessage(message);
			notification.Save(Path.Combine(messageDir, notification.Id.ToString()));
			lock (messages)
				messages.Add(notification);
			CheckMessages(null);
		}

		/// <summary>
		/// Records that the user interface event named in e happened now.
		/// </summary>
		public void OnEvent(object sender, NotificationCentreEventArgs e)
		{
			if (e == null)
				return;
			lock (messages)
				eventTimes[e.EventName] = NTPClockSingleton.Instance.Clock.UTC;
			CheckMessages(null);
		}

		public ControlMessage BuildTextMessageExtended(NotificationMessage.eDisplayMethod displayMethod, string text, string title, string channel, DateTime due, TimeSpan delay, int durationMs, string url)
		{
			ControlMessage message = new ControlMessage();
			message.AddHeader("type", "notification");
			message.AddHeader("notification_type", "text");
			message.AddHeader("notification_displaymethod", displayMethodHeaders[(int)displayMethod]);
			message.AddHeader("notification_time", due.ToString());
			message.AddHeader("notification_eventdelay", delay.ToString());
			message.AddHeader("notification_displayduration", durationMs.ToString());
			message.AddHeader("notification_selfdestruct", "true");
			if (title != null)
				message.AddHeader("notification_title", title);
			if (channel != null)
				message.AddHeader("notification_channel", channel);
			if (url != null)
				message.AddHeader("notification_url", url);
			message.Body = text;
			return message;
		}

		public void GenerateTextMessage(NotificationMessage.eDisplayMethod displayMethod, string text, string title, string channel, DateTime due, TimeSpan delay, int durationMs)
		{
			MessageArrived(BuildTextMessageExtended(displayMethod, text, title, channel, due, delay, durationMs, null));
		}

		private void CheckMessages(object state)
		{
			DateTime now = NTPClockSingleton.Instance.Clock.UTC;
			ArrayList due = new ArrayList();
			lock (messages)
			{
				foreach (NotificationMessage message in messages)
				{
					if (message.Shown || now < message.DueTime)
						continue;
					if (message.MessageEvent != null &&
						(!eventTimes.Contains(message.MessageEvent) || now < (DateTime)eventTimes[message.MessageEvent] + message.EventDelay))
						continue;
					message.Shown = true;
					due.Add(message);
				}
				foreach (NotificationMessage message in due)
				{
					if (message.SelfDestruct)
						messages.Remove(message);
				}
			}
			foreach (NotificationMessage message in due)
			{
				try
				{
					Raise(message);
				}
				catch (Exception ex)
				{
					log.Warn("NotificationCentre: handler failed: " + ex.Message, ex);
				}
				if (message.SelfDestruct)
					File.Delete(Path.Combine(messageDir, message.Id.ToString()));
			}
		}

		private void Raise(NotificationMessage message)
		{
			MessageHandler handler = null;
			switch (message.Type)
			{
				case NotificationMessage.eType.TEXT:
					handler = TextMessageEvent;
					break;
				case NotificationMessage.eType.FILE:
					handler = FileDownloadMessageEvent;
					break;
				case NotificationMessage.eType.STREAM:
					handler = StreamMessageEvent;
					break;
				case NotificationMessage.eType.UPDATE:
					handler = UpdateMessageEvent;
					break;
			}
			if (handler != null)
				handler(this, new NotificationMessageEventArgs(message));
		}
	}
}
