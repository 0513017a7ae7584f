using System;

namespace Pelbeza.Services.Notification
{
	/// <summary>
	/// Names a user interface event ("uishown", "uiloaded", ...) that notification messages can wait for.
	/// </summary>
	public class NotificationCentreEventArgs : EventArgs
	{
		private string eventName;

		public NotificationCentreEventArgs(string eventName)
		{
			this.eventName = eventName;
		}

		public string EventName
		{
			get { return eventName; }
		}
	}
}
