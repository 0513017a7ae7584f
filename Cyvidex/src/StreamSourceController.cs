using System;
using Pelbeza.SplitStream.StreamPipe;
using Pelbeza.SplitStream.Interfaces;
using System.Runtime.InteropServices;

namespace Cyvidex
{    
    /// <summary>
    /// Controls which streaming source is good to be used. This may depend on
    /// Application settings such as demo mode and stream mode plus on the
    /// tunerequest object to be sent.
    /// </summary>
    [ComVisibleAttribute(true)]
    public class StreamSourceController
    {
        /// <summary>
        /// Decides in which mode the stream pipe is going to run depending on the
        /// application settings. Once a mode is decided a flag is set in the stream
        /// pipe that will be read when the play method is sent to it.
        /// </summary>
        /// <param name="streamPipe"></param>
        public static void DecideStreamingSource(SplitStreamPipe streamPipe)
        {
            // The checks are made in priority order: StreamMode, then DemoMode, then live. This
            // sets only one flag and clears none of the others.
            if (Application.GetApplication().StreamMode)
            {
                // stream mode active
                streamPipe.IsMMSStreaming = true;
            }
            else if (Application.GetApplication().DemoMode)
            {
                // demo mode active
                streamPipe.IsFileStreaming = true;
            }
            else
            {
                // real mode if the relay server is there then it is live live
                if (Application.GetApplication().Controller.HasRelayServer)
                {
                    /// live play via relay
                    streamPipe.IsP2P = true;
                }
                else
                {
                    /// live play via tunnel
                    streamPipe.IsP2P = true;
                }
            }
        }

        /// <summary>
        ///  Decides in which mode the stream pipe is going to run depending on the
        /// application settings and the tune request.
        /// </summary>
        /// <param name="streamPipe"></param>
        /// <param name="tuneRequest"></param>
        public static void DecideStreamingSource(SplitStreamPipe streamPipe, ITuneRequest tuneRequest)
        {
            // The default decision is made first. The tune request can then override it with MMS.
            DecideStreamingSource(streamPipe);

            /// If the tune request does not have any name of a tracker or mds tree or
            /// cdn server then it is autmomatically goes to mms download.
            if (tuneRequest.GetTreeServer.Equals(String.Empty) &&
                tuneRequest.GetCDNUrl.Equals(String.Empty) &&
                !Application.GetApplication().DemoMode)
            {
                // missing information in tune request force it to be mms
                streamPipe.IsMMSStreaming = true;
            }
        }
    }
}
