/*
 * Decides whether the trial last-day and trial-ended notices are shown and whether the paywall
 * opens on its own. A trial is identified by a key, which is its expiry time in whole Unix
 * seconds. The key is kept while the status is anything but "active", so an ended trial can still
 * be recognized. LastDayReason and EndedReason return null to show, or else the reason code of the
 * first check that blocked. Paywall wraps its answer in a decision holding a verdict, target and
 * reason. Marks flags record which notices have already been handled.
 */
using System;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// Input for LastDayReason and EndedReason. A negative MsSinceLastBalloon passes the balloon
    /// gap check.
    /// </summary>
    public sealed class TrialNoticeInput
    {
        public string Status;
        public int DaysLeft;
        public DateTime? ExpireAtUtc;
        public DateTime NowUtc;
        public int? ClockSkewS;
        public long? Key;
        public TrialNoticeMarks Marks;
        public int Attempts;
        public bool ManualKey;
        public bool Preview;
        public bool Connecting;
        public bool BlockSeen;
        public int MsSinceLastBalloon;
    }

    /// <summary>
    /// Input for Paywall only.
    /// </summary>
    public sealed class TrialPaywallInput
    {
        public string Status;
        public DateTime? ExpireAtUtc;
        public long? Key;
        public TrialNoticeMarks Marks;
        public bool ManualKey;
        public bool Preview;
        public bool BlockSeen;
        public bool StartupOfferSettled;
        public bool StartupOfferShown;
        public bool PaymentOpen;
        public bool OutstandingPayment;
        public bool OfferFormOpen;
        public bool DialogOpen;
        public bool UpdateInFlight;
        public bool WindowVisible;
        public bool Connecting;
        public bool OfferLive;
    }

    public struct TrialPaywallDecision
    {
        public TrialPaywallVerdict Verdict;
        public TrialPaywallTarget Target;
        public string Reason;

        /// <summary>
        /// Returns "offer" only when Reason is exactly "offer". Every other reason, including the
        /// null reason of an Open verdict, reports "block".
        /// </summary>
        public string Source => string.Equals(Reason, TrialNoticePolicy.ReasonOffer, StringComparison.Ordinal)
            ? TrialNoticePolicy.ReasonOffer : "block";
    }

    public static class TrialNoticePolicy
    {
        public const string StatusTrial = "trial";
        public const string StatusActive = "active";
        public const string StatusExpired = "expired";

        /// <summary>
        /// The last-day window is one day in seconds, and clock skew beyond one hour in either
        /// direction suppresses the last-day notice.
        /// </summary>
        public const int LastDayWindowS = 24 * 60 * 60;
        public const int ClockSkewLimitS = 60 * 60;
        public const int MaxAttemptsPerLaunch = 3;
        public const int BalloonGapMs = 5000;
        public const int CheckIntervalMs = 60 * 1000;

        public const string ReasonPreview = "preview";
        public const string ReasonManualKey = "manual_key";
        public const string ReasonStatus = "status";
        public const string ReasonNoKey = "no_key";
        public const string ReasonShown = "shown";
        public const string ReasonAttempts = "attempts";
        public const string ReasonDaysLeft = "days_left";
        public const string ReasonNoExpire = "no_expire";
        public const string ReasonClock = "clock";
        public const string ReasonPassed = "passed";
        public const string ReasonWindow = "window";
        public const string ReasonBalloonGap = "balloon_gap";
        public const string ReasonBlocked = "blocked";
        public const string ReasonEnded = "ended";
        public const string ReasonNotEnded = "not_ended";
        public const string ReasonConnecting = "connecting";
        public const string ReasonPaywall = "paywall";
        public const string ReasonUnconfirmed = "unconfirmed";
        public const string ReasonUpdate = "update";
        public const string ReasonStartup = "startup";
        public const string ReasonDialog = "dialog";
        public const string ReasonPlansOpen = "plans_open";
        public const string ReasonPayment = "payment";
        public const string ReasonOfferOpen = "offer_open";
        public const string ReasonHidden = "hidden";
        public const string ReasonOffer = "offer";

        /// <summary>
        /// DateTime ticks at 1970-01-01T00:00:00Z, the Unix epoch.
        /// </summary>
        private const long UnixEpochTicks = 621355968000000000L;

        /// <summary>
        /// Either mark alone stops the automatic paywall.
        /// </summary>
        private const TrialNoticeMarks AutoPaywallDoneMarks =
            TrialNoticeMarks.Ended | TrialNoticeMarks.Paywall;

        /// <summary>
        /// ToUniversalTime treats a value of Unspecified kind as local time. Integer division then
        /// drops the sub-second part.
        /// </summary>
        public static long SecondsUtc(DateTime utc)
        {
            long ticks = utc.ToUniversalTime().Ticks - UnixEpochTicks;
            return ticks / TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Inverse of SecondsUtc. Example: key 86400 gives "1970-01-02T00:00:00Z".
        /// </summary>
        public static string KeyText(long key)
        {
            DateTime when = new DateTime(
                UnixEpochTicks + key * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            return when.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A key exists only while the status is exactly "trial" and an expiry is known.
        /// </summary>
        public static long? KeyFor(string status, DateTime? expireAtUtc)
        {
            if (!IsTrial(status) || !expireAtUtc.HasValue) return null;
            return SecondsUtc(expireAtUtc.Value);
        }

        /// <summary>
        /// During a trial the key follows the current expiry, and "active" clears it. Any other
        /// status, including null or "expired", keeps the stored key so the ended trial stays
        /// recognizable.
        /// </summary>
        public static long? NextKey(long? storedKey, string status, DateTime? expireAtUtc)
        {
            long? current = KeyFor(status, expireAtUtc);
            if (current.HasValue) return current;
            if (string.Equals(status, StatusActive, StringComparison.Ordinal)) return null;
            return storedKey;
        }

        /// <summary>
        /// Only fills a missing key. An existing key is returned unchanged even if the expiry
        /// differs.
        /// </summary>
        public static long? AdoptKeyForServerTrialEnded(long? storedKey, DateTime? expireAtUtc)
        {
            if (storedKey.HasValue || !expireAtUtc.HasValue) return storedKey;
            return SecondsUtc(expireAtUtc.Value);
        }

        public static bool KeyMatches(long? key, DateTime? expireAtUtc)
        {
            return key.HasValue
                && expireAtUtc.HasValue
                && key.Value == SecondsUtc(expireAtUtc.Value);
        }

        /// <summary>
        /// A trial counts as this one when a key exists and the status is not "active". In
        /// addition, either no expiry is known or the expiry still equals the key; a different
        /// expiry means a different period.
        /// </summary>
        public static bool WasTrial(long? key, string status, DateTime? expireAtUtc)
        {
            if (!key.HasValue) return false;
            if (string.Equals(status, StatusActive, StringComparison.Ordinal)) return false;
            return !expireAtUtc.HasValue || KeyMatches(key, expireAtUtc);
        }

        /// <summary>
        /// Ending also needs the server status "expired" or a block the client has already seen.
        /// </summary>
        public static bool TrialEnded(long? key, string status, DateTime? expireAtUtc, bool blockSeen)
        {
            if (!WasTrial(key, status, expireAtUtc)) return false;
            return blockSeen || string.Equals(status, StatusExpired, StringComparison.Ordinal);
        }

        public static bool IsTrial(string status)
        {
            return string.Equals(status, StatusTrial, StringComparison.Ordinal);
        }

        public static bool BalloonGapPassed(int msSinceLastBalloon)
        {
            return msSinceLastBalloon < 0 || msSinceLastBalloon >= BalloonGapMs;
        }

        public static bool RetriesExhausted(int attempts)
        {
            return attempts >= MaxAttemptsPerLaunch;
        }

        /// <summary>
        /// Same shape as the balloon gap: a negative value is always due, otherwise 60 s must have
        /// passed.
        /// </summary>
        public static bool CheckDue(int msSinceLastCheck)
        {
            return msSinceLastCheck < 0 || msSinceLastCheck >= CheckIntervalMs;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure names the reason. Example: DaysLeft
        /// 1, expiry in 3 h, skew 120 s, last balloon 7000 ms ago gives null (show). With 2000 ms
        /// instead, it gives "balloon_gap". DaysLeft is tested before the exact time, so 2 days
        /// left stops here even with a near expiry.
        /// </summary>
        public static string LastDayReason(TrialNoticeInput input)
        {
            if (input.Preview) return ReasonPreview;
            if (input.ManualKey) return ReasonManualKey;
            if (!IsTrial(input.Status)) return ReasonStatus;
            if (!input.Key.HasValue) return ReasonNoKey;
            if ((input.Marks & TrialNoticeMarks.LastDay) != 0) return ReasonShown;
            if (input.BlockSeen) return ReasonBlocked;
            if ((input.Marks & TrialNoticeMarks.Ended) != 0) return ReasonEnded;
            if (RetriesExhausted(input.Attempts)) return ReasonAttempts;
            if (input.DaysLeft > 1) return ReasonDaysLeft;
            if (!input.ExpireAtUtc.HasValue) return ReasonNoExpire;
            if (input.ClockSkewS.HasValue && Math.Abs(input.ClockSkewS.Value) > ClockSkewLimitS)
                return ReasonClock;
            // Seconds until expiry. Only the range (0, 86400] passes.
            double seconds = (input.ExpireAtUtc.Value - input.NowUtc).TotalSeconds;
            if (seconds <= 0d) return ReasonPassed;
            if (seconds > LastDayWindowS) return ReasonWindow;
            if (!BalloonGapPassed(input.MsSinceLastBalloon)) return ReasonBalloonGap;
            return null;
        }

        /// <summary>
        /// There is no "trial" status check here, because an ended trial usually reports another
        /// status. TrialEnded covers it through the key.
        /// </summary>
        public static string EndedReason(TrialNoticeInput input)
        {
            if (input.Preview) return ReasonPreview;
            if (input.ManualKey) return ReasonManualKey;
            if (!input.Key.HasValue) return ReasonNoKey;
            if ((input.Marks & TrialNoticeMarks.Ended) != 0) return ReasonShown;
            if (RetriesExhausted(input.Attempts)) return ReasonAttempts;
            if (!TrialEnded(input.Key, input.Status, input.ExpireAtUtc, input.BlockSeen))
                return ReasonNotEnded;
            // An active connection attempt holds back the balloon, since this check falls through
            // to null otherwise.
            if (input.Connecting) return ReasonConnecting;
            if (!BalloonGapPassed(input.MsSinceLastBalloon)) return ReasonBalloonGap;
            return null;
        }

        /// <summary>
        /// Order matters. Preview, a manual key, no ended trial or an existing mark give None. An
        /// update, an unsettled startup offer, connecting or an outstanding payment give Deferred.
        /// If an offer or plans screen is already up, the result is Counted without opening
        /// anything. A dialog defers, and a hidden window gives Unavailable. Otherwise the verdict
        /// is Open with a null reason.
        /// </summary>
        public static TrialPaywallDecision Paywall(TrialPaywallInput input)
        {
            if (input.Preview) return Decision(TrialPaywallVerdict.None, ReasonPreview);
            if (input.ManualKey) return Decision(TrialPaywallVerdict.None, ReasonManualKey);
            if (!TrialEnded(input.Key, input.Status, input.ExpireAtUtc, input.BlockSeen))
                return Decision(TrialPaywallVerdict.None, ReasonNotEnded);
            if ((input.Marks & AutoPaywallDoneMarks) != 0)
                return Decision(TrialPaywallVerdict.None, ReasonShown);
            if (input.UpdateInFlight) return Decision(TrialPaywallVerdict.Deferred, ReasonUpdate);
            if (!input.StartupOfferSettled)
                return Decision(TrialPaywallVerdict.Deferred, ReasonStartup);
            if (input.Connecting) return Decision(TrialPaywallVerdict.Deferred, ReasonConnecting);
            if (input.OutstandingPayment)
                return Decision(TrialPaywallVerdict.Deferred, ReasonPayment);
            if (input.StartupOfferShown) return Counted(ReasonOffer, TrialPaywallTarget.Offer);
            if (input.OfferFormOpen) return Counted(ReasonOfferOpen, TrialPaywallTarget.Offer);
            // An open payment screen counts only while the window is visible. Otherwise evaluation
            // moves on to the dialog and hidden checks.
            if (input.PaymentOpen && input.WindowVisible)
                return Counted(ReasonPlansOpen, TrialPaywallTarget.Plans);
            if (input.DialogOpen) return Decision(TrialPaywallVerdict.Deferred, ReasonDialog);
            if (!input.WindowVisible) return Decision(TrialPaywallVerdict.Unavailable, ReasonHidden);
            return new TrialPaywallDecision
            {
                Verdict = TrialPaywallVerdict.Open,
                Target = input.OfferLive ? TrialPaywallTarget.Offer : TrialPaywallTarget.Plans
            };
        }

        /// <summary>
        /// Any target other than Offer is reported as "plans".
        /// </summary>
        public static string TargetText(TrialPaywallTarget target)
        {
            return target == TrialPaywallTarget.Offer ? ReasonOffer : "plans";
        }

        public static string KindText(TrialNoticeKind kind)
        {
            // Every kind other than LastDay maps to "ended", and MarkFor below splits the kinds
            // the same way.
            return kind == TrialNoticeKind.LastDay ? "last_day" : ReasonEnded;
        }

        public static TrialNoticeMarks MarkFor(TrialNoticeKind kind)
        {
            return kind == TrialNoticeKind.LastDay
                ? TrialNoticeMarks.LastDay : TrialNoticeMarks.Ended;
        }

        private static TrialPaywallDecision Decision(
            TrialPaywallVerdict verdict,
            string reason)
        {
            return new TrialPaywallDecision { Verdict = verdict, Reason = reason };
        }

        /// <summary>
        /// Counted sets a target, whereas Decision leaves Target at its default value.
        /// </summary>
        private static TrialPaywallDecision Counted(string reason, TrialPaywallTarget target)
        {
            return new TrialPaywallDecision
            {
                Verdict = TrialPaywallVerdict.Counted,
                Reason = reason,
                Target = target
            };
        }
    }
}
