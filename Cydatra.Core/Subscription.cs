/*
 * Subscription notice kinds, notice codes as text, URL check problems, access reasons and the
 * outcomes of waiting for a subscription revision.
 */
namespace Cydatra.Core
{
    public enum ServiceNoticeKind
    {
        SubscriptionExpiring = 0,
        SubscriptionEnded = 1,
        Expiring = SubscriptionExpiring,
        Expiry = SubscriptionExpiring,
        Expired = SubscriptionEnded,
    }

    /// <summary>
    /// Callers match these by their string values, so editing a value changes what matches while
    /// renaming a field does not.
    /// </summary>
    public static class SubNoticeKinds
    {
        public const string TrialLastDay = "trial_last_day";
        public const string TrialEnded = "trial_ended";
        public const string PaidSoon = "paid_soon";
        public const string PaidLastDay = "paid_last_day";
        public const string PaidEnded = "paid_ended";
    }

    public enum SubUrlProblem
    {
        None = 0,
        Empty = 1,
        NotAUrl = 2,
        BadScheme = 3,
        NoHost = 4,
        /// <summary>
        /// Ok equals None (0), so a URL with no problem reads as zero.
        /// </summary>
        Ok = None,
    }

    public enum SubscriptionAccessReason
    {
        None = 0,
        TrialEnded = 1,
        SubscriptionEnded = 2,
        Suspended = 3,
        DeviceLimit = 4,
        UnsupportedClient = 5,
        NoSubscription = 6,
        TrialDisabled = 7,
        /// <summary>
        /// Unknown is 8, not 0, so an unset reason reads as None.
        /// </summary>
        Unknown = 8,
    }

    public enum SubscriptionRevisionWaitOutcome
    {
        NotNeeded = 0,
        Arrived = 1,
        TimedOut = 2,
        Cancelled = 3,
    }
}
