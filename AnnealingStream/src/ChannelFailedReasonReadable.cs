/*
 * Converts a ChannelFailedReason value to the matching member name as text, for readable output
 * such as logging.
 */
namespace AnnealingStream
{
    /// <summary>
    /// Description of ChannelFailedReason.
    /// </summary>
    public class ChannelFailedReasonReadable
    {
        public static string ToString(ChannelFailedReason reason)
        {
            switch (reason)
            {
                case ChannelFailedReason.CHANNEL_FULL:
                    return "CHANNEL_FULL";
                default:
                    // Any value other than CHANNEL_FULL gives an empty string, not an exception.
                    return string.Empty;
            }
        }
    }
}
