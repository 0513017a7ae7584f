using System;

namespace Cyvidex
{
    /// <summary>
    /// A fatal error of the running application; IsSendLog has the error box offer to send the log.
    /// </summary>
    public class QuasaZoApplicationException : Exception
    {
        private bool isSendLog = true;

        public QuasaZoApplicationException(string message) : base(message)
        {
        }

        public bool IsSendLog
        {
            get { return isSendLog; }
        }
    }
}
