using Pelbeza.Services.Notification;
using Pelbeza.Services.ChannelManager;
using Pelbeza.Services.ChannelManager.Interfaces;

namespace Pelbeza.Handlers.Notification
{
    /// <summary>
    /// Handles "notification" definitions
    /// </summary>
    public class NotificationContentTypeHandler 
        : IContentTypeHandler
    {
        //***********************************************************
        // Data members
        /// <summary>
        /// NotificationCentre to handle the incoming build info
        /// </summary>
        NotificationCentre m_NotificationCentre = null;
        //***************************************************************
        // Properties
        /// <summary>
        /// Sets the notification centre, which will handle the incoming notifications
        /// </summary>
        public NotificationCentre NotificationCentre
        {
            // Must be set before HandleContent is called, because the field starts as null and is
            // used without a check.
            set{this.m_NotificationCentre = value;}
            get{return this.m_NotificationCentre;}
        }
        //*************************************************************
        // Public methods
        /// <summary>
        /// Forwards the received control message to the notification centre
        /// </summary>
        /// <param name="message"></param>
        /// <param name="client"></param>
        public void HandleContent(Pelbeza.Services.ChannelManager.ControlMessage message,
                                            Pelbeza.Services.ChannelManager.Interfaces.ISyncProtocolClient client)
        {
            // Just give it to the notification centre
            this.m_NotificationCentre.MessageArrived(message);
        }
    }
}
