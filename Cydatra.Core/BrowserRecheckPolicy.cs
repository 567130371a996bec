/*
 * Decides how often browsers are re-probed for an extension finding, whether a fresh verdict
 * clears or keeps the one already shown, and formats a log line for each recheck. The timing
 * methods turn elapsed milliseconds into a timer rate and a go or no-go for probing. Judge
 * compares the previous verdict with the new one. WireLine and RepeatKey share one head and tail,
 * and every number is clamped at zero and written in invariant culture.
 */
using System.Globalization;

namespace Cydatra.Core
{
    public static class BrowserRecheckPolicy
    {
        public const int CalmIntervalMs = 20000;
        public const int HurryIntervalMs = 5000;
        public const int HurryWindowMs = 180000;
        public const int SlowProbeMs = 4000;
        public const int SlowIntervalMs = 40000;
        public const int FixedNoticeMs = 6000;

        public static bool HurryStillOn(int sinceClickMs)
        {
            // A negative elapsed time counts as outside the window. For example, 179999 keeps
            // hurry on and 180000 turns it off.
            return sinceClickMs >= 0 && sinceClickMs < HurryWindowMs;
        }

        public static BrowserRecheckSource TickSource(bool hurry)
        {
            return hurry ? BrowserRecheckSource.AfterOpen : BrowserRecheckSource.Auto;
        }

        public static bool IsCleared(BrowserProxyHolder holder)
        {
            return holder == BrowserProxyHolder.None;
        }

        public static bool KeepsPreviousVerdict(BrowserProxyHolder holder)
        {
            return holder == BrowserProxyHolder.Unknown;
        }

        public static BrowserRecheckDecision Judge(BrowserExtensionVerdict previous, BrowserExtensionVerdict next)
        {
            // Keep and Cleared both start false, and a decision can leave both false.
            var decision = new BrowserRecheckDecision();

            if (next == null)
            {
                // With no new verdict, the previous one stays only if there was one, and it is
                // tagged "crash".
                decision.Keep = previous != null;
                decision.Why = decision.Keep ? "crash" : null;
                return decision;
            }

            // Any holder other than Unknown is conclusive. Cleared is set only for None, and Keep
            // stays false.
            if (!KeepsPreviousVerdict(next.Holder))
            {
                decision.Cleared = IsCleared(next.Holder);
                return decision;
            }

            // When nothing was showing, there is nothing to keep or clear.
            if (previous == null || !previous.Any)
            {
                return decision;
            }

            if (next.ProfilesSeen <= 0)
            {
                // Inconclusive reads hold what is showing.
                decision.Keep = true;
                decision.Why = BrowserExtensionPolicy.WhyWord(next.Why);
                return decision;
            }

            BrowserExtensionFinding culprit = previous.Culprit;
            if (culprit != null)
            {
                // If the profile the old culprit came from could not be read this time, the old
                // finding cannot be ruled out.
                if (next.IsUnread(culprit.Browser, culprit.Profile))
                {
                    decision.Keep = true;
                    decision.Why = "culprit_unread";
                    return decision;
                }

                decision.Cleared = true;
                return decision;
            }

            // Without a culprit, the old verdict stays only if some profile is unread now that was
            // readable before.
            foreach (BrowserUnreadProfile unread in next.Unread)
            {
                if (unread != null && !previous.IsUnread(unread.Browser, unread.Profile))
                {
                    decision.Keep = true;
                    decision.Why = "new_unread";
                    return decision;
                }
            }

            // Every profile unread now was already unread before, so the new read adds no doubt.
            decision.Cleared = true;
            return decision;
        }

        public static int TimerIntervalMs(bool hurry)
        {
            return hurry ? HurryIntervalMs : CalmIntervalMs;
        }

        public static int NeedMs(BrowserRecheckSource source, bool hurry, int lastProbeMs)
        {
            // Here == binds tighter than ||, so either a Focus source or hurry gives the 5000 ms
            // rate.
            int need = source == BrowserRecheckSource.Focus || hurry ? HurryIntervalMs : CalmIntervalMs;

            // A slow last probe stretches the interval; the first fast probe puts the normal one back.
            if (lastProbeMs >= SlowProbeMs && need < SlowIntervalMs)
            {
                need = SlowIntervalMs;
            }

            return need;
        }

        public static bool ShouldProbe(BrowserRecheckSource source, int sinceLastMs, int lastProbeMs, bool hurry)
        {
            // For example, Auto with no hurry, 25000 ms since the last probe and a 1000 ms last
            // probe needs 20000, so the result is true. With a 4500 ms last probe it needs 40000,
            // so the result is false.
            return sinceLastMs >= NeedMs(source, hurry, lastProbeMs);
        }

        public static string SourceWord(BrowserRecheckSource source)
        {
            switch (source)
            {
                case BrowserRecheckSource.Focus:
                    return "focus";
                case BrowserRecheckSource.AfterOpen:
                    return "after_open";
                default:
                    return "auto";
            }
        }

        public static string WireLine(BrowserRecheckSource source, bool cleared, int elapsedMs, int unread, string keepWhy)
        {
            return Head(source, cleared) + " ms=" + Number(elapsedMs) + Tail(unread, keepWhy);
        }

        public static string RepeatKey(BrowserRecheckSource source, bool cleared, int unread, string keepWhy)
        {
            // This is the wire line without the ms field. Checks with the same source, outcome,
            // unread count and reason give the same key whatever their timing.
            return Head(source, cleared) + Tail(unread, keepWhy);
        }

        private static string Head(BrowserRecheckSource source, bool cleared)
        {
            return "browser_ext_recheck src=" + SourceWord(source) + " outcome=" + (cleared ? "cleared" : "still");
        }

        private static string Tail(int unread, string keepWhy)
        {
            string tail = " unread=" + Number(unread);
            if (!string.IsNullOrEmpty(keepWhy))
            {
                tail += " why=" + BrowserExtensionPolicy.Word(keepWhy);
            }

            return tail;
        }

        public static string ClearedLine(int shownMs)
        {
            // Whole seconds are truncated, so 6500 gives 6 and a negative value gives 0.
            int afterS = shownMs <= 0 ? 0 : shownMs / 1000;
            return "browser_ext_cleared after_s=" + Number(afterS);
        }

        private static string Number(int value)
        {
            // Negatives are written as 0, and invariant culture keeps the digits the same on every
            // locale.
            return (value < 0 ? 0 : value).ToString(CultureInfo.InvariantCulture);
        }
    }
}
