using System;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// A connect on an ended subscription: what counts as ended, how often the account is
    /// asked again meanwhile, and the once-per-launch "sub_empty" report.
    /// </summary>
    internal static class ExpiredSubscriptionPolicy
    {
        /// <summary>A blocked connect asks /me again at most this often (the user may have paid elsewhere).</summary>
        public static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromSeconds(30);

        /// <summary>The account's access has ended: /me says "expired".</summary>
        public static bool IsEnded(string status)
        {
            // Trim and the case-blind match accept " Expired " or "EXPIRED" as ended. A null or
            // empty status is never ended.
            return string.Equals((status ?? string.Empty).Trim(), TrialNoticePolicy.StatusExpired,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"sub_empty" goes to telemetry once per launch: only when not reported yet.</summary>
        public static bool ShouldReportSubEmpty(bool alreadyReported)
        {
            return !alreadyReported;
        }

        /// <summary>
        /// Ask /me again: <see cref="StatusRefreshInterval"/> has passed since the last ask,
        /// or the clock went back past it.
        /// </summary>
        public static bool ShouldRefreshStatus(DateTime lastRefreshUtc, DateTime nowUtc)
        {
            // A negative gap means the clock was set back. Asking at once keeps a blocked connect
            // from waiting until the clock catches up. For example, a 29 s gap does not ask, and a
            // 30 s gap does.
            TimeSpan since = nowUtc - lastRefreshUtc;
            return since < TimeSpan.Zero || since >= StatusRefreshInterval;
        }
    }
}
