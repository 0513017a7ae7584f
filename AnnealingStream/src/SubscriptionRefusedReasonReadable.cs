/*
 * Converts a SubscriptionRefusedReason value to the matching member name as text.
 */
namespace AnnealingStream
{
    /// <summary>
    /// Description of SubscriptionRefusedReason.
    /// </summary>
    public class SubscriptionRefusedReasonReadable
    {
        public static string ToString(SubscriptionRefusedReason reason)
        {
            switch (reason)
            {
                case SubscriptionRefusedReason.NO_CAPACITY:
                    return "NO_CAPACITY";
                case SubscriptionRefusedReason.UNKNOWN_TOPIC:
                    return "UNKNOWN_TOPIC";
                case SubscriptionRefusedReason.IMPERFECT_CHILD:
                    return "IMPERFECT_CHILD";
                // Unlisted values give an empty string.
                default:
                    return "";
            }
        }
    }
}
