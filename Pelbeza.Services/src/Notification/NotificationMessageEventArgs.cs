using System;

namespace Pelbeza.Services.Notification
{
    public class NotificationMessageEventArgs : EventArgs
    {
        // Public accessor to the NotificationMessage
        public NotificationMessage Message
        {
            get
            {
                return m_NotificationMessage;
            }
        }
        
        // We hold a reference to the NotificationMessage instance
        protected NotificationMessage m_NotificationMessage = null;

        // Public constructor
        public NotificationMessageEventArgs(NotificationMessage Message)
        {
            // Stored as given, null included; handlers only read it, but subclasses can replace
            // the protected field.
            m_NotificationMessage = Message;
        }
    }
}
