using Pelbeza.Services.Notification;

namespace Cyvidex
{
    public interface IMainVideoWindow: IFormUI
    {
        /// <summary>
        /// These events mirror the window lifecycle for the notification centre.
        /// </summary>
        event NotificationCentreEventHandler UIShownEvent;
        event NotificationCentreEventHandler UIHiddenEvent;
        event NotificationCentreEventHandler UIClosedEvent;
        event NotificationCentreEventHandler UIMinimizedEvent;
        event NotificationCentreEventHandler UILoadedEvent;

        /// <summary>
        /// Get or sets the size of the player window where true does not change the
        /// window size according to the video size received. If set to false then the
        /// player window will adjust itself according to the video size it received.
        /// </summary>
        bool MaintainPlayerSize { get; set; }

        /// <summary>
        /// Get or sets whether the menu bar should be visible
        /// </summary>
        bool ShowMenuBar { get; set; }

        /// <summary>
        /// Get or sets whether the clock in the tool bar will appear
        /// </summary>
        bool ShowClock { get; set; }

        /// <summary>
        /// Get or sets whether the main window is muted
        /// </summary>
        bool Muted { get; set; }

        /// <summary>
        /// Percent sets the zoom level as a percentage.
        /// </summary>
        void Zoom(double Percent);

        /// <summary>
        /// Get or sets the volume level of the player. A value between 0 and 1
        /// where 0 is silent and 1 is loudest volume
        /// </summary>
        double Volume { get; set; }

        /// <summary>
        /// Steps the volume up or down within the range 0 to 1.
        /// </summary>
        void VolumeIncrease();
        void VolumeDecrease();

        /// <summary>
        /// Hides the window on request from outside the form.
        /// </summary>
        void ExternalHideWindow();

        /// <summary>
        /// Attaches a text message to the currently active display
        /// </summary>
        /// <param name="e"></param>
        void TextMessage(NotificationMessageEventArgs e);

        /// <summary>
        /// Updates the file download progress indication
        /// </summary>
        /// <param name="e"></param>
        void FileDownloadMessage(NotificationMessageEventArgs e);

        /// <summary>
        /// Shows the player status
        /// </summary>
        /// <param name="e"></param>
        void StreamMessage(NotificationMessageEventArgs e);
    }
}
