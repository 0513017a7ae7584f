using System;

namespace Pelbeza.Services.Notification
{
	/// <summary>
	/// Delegate for the Notification Centre Event Handler..
	/// </summary>
	public delegate void NotificationCentreEventHandler(object sender, NotificationCentreEventArgs e);
}
