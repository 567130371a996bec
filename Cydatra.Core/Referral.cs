/*
 * Referral claim outcomes and fixed limits for referral data; Declined and Unreachable are only
 * other names for Rejected and Unavailable.
 */
namespace Cydatra.Core
{
    public enum ReferralClaimKind
    {
        Ok = 0,
        Rejected = 1,
        Unavailable = 2,
        Declined = Rejected,
        Unreachable = Unavailable,
    }

    public static class ReferralLimits
    {
        public const int BodyMax = 16384;
        public const int UrlMax = 512;
        public const int CountMax = 999999;
        public const int InviterDaysMax = 365;
        public const int InputMax = 200;
        public const int RetryAfterMax = 86400;
    }
}
