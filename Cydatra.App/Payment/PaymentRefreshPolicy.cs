using System;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// The account refresh after a payment: how long a started payment stays outstanding,
    /// how often /me is asked again, when the account shows the payment, and when the
    /// subscription body must be read again because it predates the payment.
    /// </summary>
    internal static class PaymentRefreshPolicy
    {
        /// <summary>
        /// A started payment stays outstanding as long as the heartbeat keeps waiting for it
        /// (<see cref="HeartbeatWaitPolicy.RecentPaymentWindowMs"/>).
        /// </summary>
        public const int OutstandingWindowMs = HeartbeatWaitPolicy.RecentPaymentWindowMs;

        /// <summary>At most this many /me calls per refresh after a payment.</summary>
        public const int MaxAttempts = 8;

        /// <summary>After a payment, a subscription body from a copy is read again for this long.</summary>
        public const int RefetchWindowS = 3600;

        /// <summary>Pause between /me calls, and before re-reading a stale subscription body.</summary>
        public static readonly TimeSpan Pause = TimeSpan.FromSeconds(4);

        /// <summary>
        /// A payment started at <paramref name="startedUtc"/> has not been seen through yet:
        /// it is within <see cref="OutstandingWindowMs"/>. A start a little ahead of the clock
        /// (the clock was set back) still counts.
        /// </summary>
        public static bool IsOutstanding(DateTime? startedUtc, DateTime nowUtc)
        {
            // A payment that was never started is never outstanding.
            if (!startedUtc.HasValue)
            {
                return false;
            }
            double elapsedMs = (nowUtc - startedUtc.Value).TotalMilliseconds;
            // The window reaches both ways, so a start up to OutstandingWindowMs ahead of nowUtc
            // still counts. A start exactly one window away either side does not.
            return elapsedMs > -OutstandingWindowMs && elapsedMs < OutstandingWindowMs;
        }

        /// <summary>One more /me call: the payment is not settled and attempts remain.</summary>
        public static bool ShouldRetry(int attempt, bool settled)
        {
            // Settled stops at once. Otherwise attempt 7 retries and attempt 8 stops.
            return !settled && attempt < MaxAttempts;
        }

        /// <summary>
        /// The fresh account shows the payment against the one before it: access became paid,
        /// or a paid access got a later end, a bigger plan, more traffic or more devices.
        /// </summary>
        public static bool IsSettled(AccountState before, AccountState fresh)
        {
            // An unpaid or missing fresh account never shows the payment, whatever it was before.
            if (fresh == null || !IsPaid(fresh))
            {
                return false;
            }
            // Any paid fresh account counts when there was no paid account before.
            if (before == null || !IsPaid(before))
            {
                return true;
            }
            DateTime? wasUntil = BillingApi.ParseIsoUtc(before.ExpireAt);
            DateTime? isUntil = BillingApi.ParseIsoUtc(fresh.ExpireAt);
            // An end that does not parse never counts as later. Against an old end that does not
            // parse, any end that does parse counts.
            if (isUntil.HasValue && (!wasUntil.HasValue || isUntil.Value > wasUntil.Value))
            {
                return true;
            }
            // An empty fresh plan code is not a change. Any other difference counts, even to a
            // smaller plan.
            if (!string.IsNullOrEmpty(fresh.PlanCode)
                && !string.Equals(fresh.PlanCode, before.PlanCode, StringComparison.Ordinal))
            {
                return true;
            }
            if (fresh.TrafficLimitGb.HasValue && (!before.TrafficLimitGb.HasValue
                    || fresh.TrafficLimitGb.Value > before.TrafficLimitGb.Value))
            {
                return true;
            }
            // Device limit is the last test. Equal or fewer devices with nothing else changed
            // means not settled.
            return fresh.DeviceLimit > before.DeviceLimit;
        }

        /// <summary>
        /// The subscription body came from the server's copy (<paramref name="stale"/>) within
        /// <see cref="RefetchWindowS"/> of a settled payment, and the copy is older than the
        /// payment (or of unknown age): its keys predate the payment, read it again.
        /// </summary>
        public static bool LinksNeedRefetch(bool stale, int staleAgeS, int? settledTick, int nowTick)
        {
            if (!stale || !settledTick.HasValue)
            {
                return false;
            }
            // The int difference is taken before widening, so it survives the tick wraparound. A
            // negative result means settledTick lies ahead of nowTick.
            long sinceSettleMs = unchecked(nowTick - settledTick.Value);
            if (sinceSettleMs < 0 || sinceSettleMs >= RefetchWindowS * 1000L)
            {
                return false;
            }
            // A negative staleAgeS is an unknown age. Example: settled 120 s ago, copy 300 s old
            // gives 300000 >= 120000, so read again. A copy 30 s old was made after the settle and
            // is kept.
            return staleAgeS < 0 || staleAgeS * 1000L >= sinceSettleMs;
        }

        /// <summary>
        /// Paid means the status equals StatusActive exactly (ordinal) and the account is not a
        /// trial.
        /// </summary>
        private static bool IsPaid(AccountState account)
        {
            return string.Equals(account.Status, TrialNoticePolicy.StatusActive, StringComparison.Ordinal)
                && !account.IsTrial;
        }
    }
}
