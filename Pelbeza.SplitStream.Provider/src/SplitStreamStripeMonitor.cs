/*
 * Counts the bytes received and forwarded on a single stripe, both for the current window and over
 * its lifetime.
 */
using System.Reflection;
using log4net;
using AnnealingStream;

namespace Pelbeza.SplitStream.Provider
{
    public class SplitStreamStripeMonitor
    {
        public TopicId topicId;
        private int bytesReceived = 0;
        public int bytesForwarded = 0;
        private int totalBytesReceived = 0;
        public int totalBytesForwarded = 0;

        public SplitStreamStripeMonitor(TopicId topic)
        {
            topicId = topic;
        }

        /// <summary>
        /// Each sum is updated only when its headroom exceeds bytes, so an addition that would
        /// overflow is dropped and the counter stays as it was.
        /// </summary>
        public void Received(int bytes)
        {
            if ((int.MaxValue - bytesReceived) > bytes)
                bytesReceived += bytes;
            if ((int.MaxValue - totalBytesReceived) > bytes)
                totalBytesReceived += bytes;
        }

        public int GetReceived()
        {
            return bytesReceived;
        }

        public int GetTotalReceived()
        {
            return totalBytesReceived;
        }

        public int GetForwarded()
        {
            return bytesForwarded;
        }

        public int GetTotalForwarded()
        {
            return totalBytesForwarded;
        }

        public void Forwarded(int bytes)
        {
            if ((int.MaxValue - bytesForwarded) > bytes)
                bytesForwarded += bytes;
            if ((int.MaxValue - totalBytesForwarded) > bytes)
                totalBytesForwarded += bytes;
        }

        /// <summary>
        /// Starts a new window. The lifetime totals are kept, so GetTotalReceived and
        /// GetTotalForwarded keep growing across resets.
        /// </summary>
        public void Reset()
        {
            bytesReceived = 0;
            bytesForwarded = 0;
        }

        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);    
    }//end class SplitStreamStripeMonitor
}//end namespace Pelbeza.SplitStream.Provider
