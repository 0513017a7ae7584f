/*
 * Carries a received control message to event handlers, with a flag telling whether it came
 * through a synchronous protocol client.
 */
using System;

namespace Pelbeza.Services.ChannelManager
{
    public class ControlMessageEventArgs : EventArgs
    {
        public ControlMessage message;
        public bool isSyncProtocolClient;

        public ControlMessageEventArgs(ControlMessage message, bool isSyncProtocolClient)
        {
            this.message = message;
            this.isSyncProtocolClient = isSyncProtocolClient;
        }
    }
}
