/*
 * Converts a SubscriptionReason value to the matching member name as text, so subscription causes
 * can be shown in readable form.
 */
namespace AnnealingStream
{
    /// <summary>
    /// Description of SubscriptionReason.
    /// </summary>
    public class SubscriptionReasonReadable
    {
        public static string ToString(SubscriptionReason reason)
        {
            switch (reason)
            {
                case SubscriptionReason.INITIAL_SUBSCRIPTION:
                    return "INITIAL_SUBSCRIPTION";
                case SubscriptionReason.PARENT_REFUSED:
                    return "PARENT_REFUSED";
                case SubscriptionReason.SUPPLIED_PARENT_NOT_RESPONDING:
                    return "SUPPLIED_PARENT_NOT_RESPONDING";
                case SubscriptionReason.PARENT_FAILED:
                    return "PARENT_FAILED";
                case SubscriptionReason.PARENT_DROPPED:
                    return "PARENT_DROPPED";
                case SubscriptionReason.CYCLE_DETECTED:
                    return "CYCLE_DETECTED";
                case SubscriptionReason.UNABLE_TO_NAT_TRAVERSE_PARENT:
                    return "UNABLE_TO_NAT_TRAVERSE_PARENT";
                // Values not listed above, including any members added to the enum later, give an
                // empty string instead of throwing.
                default:
                    return "";
            }
        }
    }
}
