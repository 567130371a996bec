using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// The wait after a connect failed for lack of internet: a cheap reachability probe on each
    /// tick, a full reconnect once the probe gets through.
    /// </summary>
    public static class NoInternetRetryPolicy
    {
        /// <summary>The first tick comes after the usual no-internet interval.</summary>
        public const int FirstDelayMs = ConnectVerifier.NoInternetRetryIntervalMs;

        /// <summary>The ticks slow down to this and stay there.</summary>
        public const int MaxDelayMs = 5 * 60 * 1000;

        /// <summary>
        /// On this tick the wait reconnects even though the probe failed: the probe hosts may
        /// be what is blocked, while the VPN itself would get through.
        /// </summary>
        public const int ProbeBoundAttempts = 4;

        /// <summary>Delay before tick <paramref name="attempt"/> (1-based): doubling up to the cap.</summary>
        public static int DelayMs(int attempt)
        {
            int delay = FirstDelayMs;
            // Doubling stops once the cap is reached, so a large attempt number cannot overflow
            // int. Tick 1 waits FirstDelayMs, tick 2 twice that, tick 3 four times.
            for (int i = 1; i < attempt && delay < MaxDelayMs; i++)
            {
                delay *= 2;
            }
            // The last doubling may overshoot the cap, so it is clamped. An attempt of 1 or less
            // gives FirstDelayMs.
            return delay < MaxDelayMs ? delay : MaxDelayMs;
        }

        /// <summary>
        /// Reconnect when the probe got through, when there was nothing to probe (null), or when
        /// the tick reached the probe bound.
        /// </summary>
        public static bool ShouldReconnect(bool? probeOk, int attempt)
        {
            // Null means there was no probe target, so the wait does not hold on a probe that
            // cannot run.
            if (!probeOk.HasValue || probeOk.Value)
            {
                return true;
            }
            // From tick 4 on, every tick reconnects whatever the probe says.
            return attempt >= ProbeBoundAttempts;
        }
    }

    /// <summary>
    /// A real uplink change during the no-internet wait brings the next tick forward, but not
    /// right on top of a full retry or of the previous nudge.
    /// </summary>
    public static class NoInternetNudgePolicy
    {
        /// <summary>A fresh link gets this long to obtain an address and DNS.</summary>
        public const int SettleMs = 3000;

        /// <summary>No tick sooner than this after a full reconnect attempt.</summary>
        public const int FullRetrySpacingMs = 20000;

        /// <summary>No nudged tick sooner than this after the previous nudge (a flapping link).</summary>
        public const int NudgeSpacingMs = 10000;

        /// <summary>
        /// Delay of the nudged tick; the arguments are the milliseconds since the last full
        /// retry and since the last nudge, -1 when there was none.
        /// </summary>
        public static int DelayForUplinkChange(int msSinceFullRetry, int msSinceNudge)
        {
            // Example: 5 s after a full retry and 2 s after a nudge gives max(3000, 15000, 8000) =
            // 15000 ms.
            int delay = SettleMs;
            // A value of -1 (none) fails the >= 0 check. Events older than the spacing add
            // nothing.
            if (msSinceFullRetry >= 0 && msSinceFullRetry < FullRetrySpacingMs)
            {
                delay = Max(delay, FullRetrySpacingMs - msSinceFullRetry);
            }
            if (msSinceNudge >= 0 && msSinceNudge < NudgeSpacingMs)
            {
                delay = Max(delay, NudgeSpacingMs - msSinceNudge);
            }
            return delay;
        }

        /// <summary>Only a nudge that brings the tick forward is worth taking.</summary>
        public static bool ShouldNudge(int msUntilTick, int delayMs)
        {
            // An equal delay is not taken; only a strictly sooner tick counts.
            return delayMs < msUntilTick;
        }

        private static int Max(int a, int b)
        {
            return a > b ? a : b;
        }
    }
}
