/*
 * Decides whether a heartbeat should wait, and names the reason, from how recent a payment was,
 * open billing or support screens, subscription expiry and a server flag. SecondsUntil turns an
 * optional UTC expiry into the signed seconds that WaitReason takes, and ShouldWait reduces that
 * reason to true or false.
 */
using System;

namespace Cydatra.Core
{
    public static class HeartbeatWaitPolicy
    {
        public const int RecentPaymentWindowMs = 900_000;
        public const int ExpiringSoonSeconds = 3600;
        public const int JustExpiredSeconds = 3600;

        public static string WaitReason(
            bool billingScreenOpen,
            bool supportChatOpen,
            int msSincePayment,
            int? secondsUntilExpiry,
            bool serverAsks)
        {
            // Checks run in a fixed order and the first match wins, so a payment under 900,000 ms
            // (15 minutes) ago reports "payment" even with the billing screen open; a negative
            // value skips this check.
            if (msSincePayment >= 0 && msSincePayment < RecentPaymentWindowMs)
                return "payment";
            if (billingScreenOpen)
                return "screen";
            if (supportChatOpen)
                return "support";
            if (secondsUntilExpiry.HasValue)
            {
                var before = secondsUntilExpiry.Value;
                // Zero counts as expired, not expiring: -600 gives "expired", 600 gives
                // "expiring", and 7200 falls through to the server flag.
                if (before <= 0 && before >= -JustExpiredSeconds)
                    return "expired";
                if (before > 0 && before <= ExpiringSoonSeconds)
                    return "expiring";
            }
            return serverAsks ? "server" : null;
        }

        public static bool ShouldWait(
            bool billingScreenOpen,
            bool supportChatOpen,
            int msSincePayment,
            int? secondsUntilExpiry,
            bool serverAsks)
        {
            return WaitReason(
                       billingScreenOpen,
                       supportChatOpen,
                       msSincePayment,
                       secondsUntilExpiry,
                       serverAsks)
                   != null;
        }

        public static int? SecondsUntil(DateTime? expiresAtUtc, DateTime nowUtc)
        {
            if (!expiresAtUtc.HasValue)
                return null;
            var span = expiresAtUtc.Value - nowUtc;
            var seconds = span.TotalSeconds;
            if (seconds > int.MaxValue)
                return int.MaxValue;
            if (seconds < int.MinValue)
                return int.MinValue;
            // The cast truncates toward zero, so 90.7 s gives 90 and -0.5 s gives 0, which
            // WaitReason reports as "expired".
            return (int)seconds;
        }
    }
}
