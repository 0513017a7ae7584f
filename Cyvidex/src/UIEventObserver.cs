using System;
using Pelbeza.Services.Notification;
using Pelbeza.StatisticsInterfaces;

namespace Cyvidex
{
    /// <summary>
    /// Publishes the main window's state changes to the UI statistics module ("state" for shown,
    /// hidden, loaded, minimized and closed; "fullscreen" and "ontop" as 1 or 0). The window raises
    /// some of these with no event arguments.
    /// </summary>
    public class UIEventObserver
    {
        private static IStatisticsLog uiStats = null;

        public static IStatisticsLog UIStats
        {
            set { uiStats = value; }
        }

        public void OnUIClosedEvent(object sender, NotificationCentreEventArgs e)
        {
            Publish("state", "closed");
        }

        public void OnUIHiddenEvent(object sender, NotificationCentreEventArgs e)
        {
            Publish("state", "hidden");
        }

        public void OnUILoadedEvent(object sender, NotificationCentreEventArgs e)
        {
            Publish("state", "loaded");
        }

        public void OnUIMinimizedEvent(object sender, NotificationCentreEventArgs e)
        {
            Publish("state", "minimized");
        }

        public void OnUIShownEvent(object sender, NotificationCentreEventArgs e)
        {
            Publish("state", "shown");
        }

        public void OnUIFullScreenChangedEvent(object sender, NotificationCentreEventArgs e)
        {
            IFormUI form = sender as IFormUI;
            if (form != null)
            {
                Publish("fullscreen", form.FullScreen ? 1 : 0);
            }
        }

        public void OnUIAlwaysOnTopChanged(object sender, NotificationCentreEventArgs e)
        {
            IFormUI form = sender as IFormUI;
            if (form != null)
            {
                Publish("ontop", form.KeepOnTop ? 1 : 0);
            }
        }

        private static void Publish(string valueName, string value)
        {
            if (uiStats != null)
            {
                uiStats.Publish(valueName, value);
            }
        }

        private static void Publish(string valueName, int value)
        {
            if (uiStats != null)
            {
                uiStats.Publish(valueName, value);
            }
        }
    }
}
