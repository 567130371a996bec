/*
 * Decides whether the promo welcome screen may appear and keeps a compact per-campaign memory
 * string that the caller stores and passes back on every call. ShouldShow applies the offer and
 * ruleset gates first, then looks up this campaign's mark parsed from that string. MarkShown and
 * MarkPaid rebuild the string through Write, which moves the updated campaign to the front and
 * trims the tail to MaxMarks. Parse and Format must stay in step, because each rewrite parses the
 * old string and formats every kept entry again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App
{
    // Promo/retention welcome screen policy. The screen shows only after a real
    // decision to leave: manual plan selection during lapsed subscription or
    // full expiry. The shown-marks string remembers per campaign how often it
    // was shown and whether the person ever paid - this is anti-spam
    // memory for a one-shot UI event, not business state.
    //
    // All of this is static and without UI, so the policy is tested on its own.
    internal static class OfferPromoPolicy
    {
        // Local default values.
        public static readonly TimeSpan RepeatInterval = TimeSpan.FromSeconds(86400);
        /// <summary>
        /// Counts the freshly written entry too, so with eight campaigns stored, marking a ninth
        /// drops the last (oldest) entry of the old string.
        /// </summary>
        public const int MaxMarks = 8;

        /// <summary>
        /// Same decision with a null policy, which the full overload replaces with
        /// OfferPolicy.Defaults().
        /// </summary>
        public static bool ShouldShow(bool subscriptionEnded, bool plansViewed,
                                      OfferInfo offer, bool outstandingPayment,
                                      string shownMarks, DateTime nowUtc)
        {
            return ShouldShow(subscriptionEnded, plansViewed, offer, outstandingPayment,
                              shownMarks, nowUtc, null);
        }

        public static bool ShouldShow(bool subscriptionEnded, bool plansViewed,
                                      OfferInfo offer, bool outstandingPayment,
                                      string shownMarks, DateTime nowUtc,
                                      OfferPolicy policy)
        {
            OfferPolicy ruleset = policy ?? OfferPolicy.Defaults();
            // Both operands are evaluated; either one alone hides the screen.
            if (offer == null | outstandingPayment)
            {
                return false;
            }
            if (ruleset.RequireExpiredSubscription && !subscriptionEnded)
            {
                return false;
            }
            if (ruleset.RequirePlansViewed && !plansViewed)
            {
                return false;
            }
            // An offer whose validUntil equals nowUtc already counts as over.
            if (offer.ValidUntilUtc.HasValue && offer.ValidUntilUtc.Value <= nowUtc)
            {
                return false;
            }
            if (offer.IsUsedUp)    // usesTotal reached
            {
                return false;
            }

            // A null campaign id is looked up as "", the same key MarkShown and MarkPaid write, so
            // reads and writes agree. With no mark the screen shows at once, before the paid and
            // max-shows gates.
            Mark mark = Find(Parse(shownMarks), offer.CampaignId ?? string.Empty);
            if (mark == null)
            {
                return true;
            }
            if (ruleset.StopAfterPaid && mark.Paid)
            {
                return false;
            }
            // A MaxShows of 0 or less means no cap; with MaxShows 3, a mark of "x3" hides the
            // screen.
            if (ruleset.MaxShows > 0 && mark.Count >= ruleset.MaxShows)
            {
                return false;
            }
            // Count 0 arises when only MarkPaid wrote the mark (StopAfterPaid off); ShownUtc is
            // then MinValue, so the cooldown is skipped rather than measured from it.
            if (mark.Count == 0)
            {
                return true;
            }
            // Every-launch is checked before once, so it wins when both flags are set.
            if (ruleset.ScreenEveryLaunch)
            {
                return true;
            }
            if (ruleset.ScreenOnce)
            {
                return false;  // "once": the campaign is exhausted forever
            }
            // Only repeat shows reach here; the wait is measured from the last MarkShown time.
            return CooldownPassed(mark.ShownUtc, nowUtc, ruleset.ScreenCooldownS);
        }

        // A person who is not signed in counts as having no subscription.
        public static bool SubscriptionEndedFor(bool signedIn, bool subscriptionEnded)
        {
            // Example: signedIn false gives true whatever subscriptionEnded says.
            return !signedIn | subscriptionEnded;
        }

        private static bool CooldownPassed(DateTime lastShown, DateTime nowUtc,
                                           int cooldownS)
        {
            if (cooldownS <= 0)
            {
                return true;  // no cooldown configured
            }
            TimeSpan cooldown = TimeSpan.FromSeconds(cooldownS);
            TimeSpan delta = nowUtc - lastShown;
            // Example: shown at 10:00, clock now 09:00, one-day cooldown: delta is -1 h, 1 h > 1
            // day is false, so the screen stays hidden until the clock reaches 10:00 plus a day.
            if (delta < TimeSpan.Zero)
            {
                // Local clock rolled back: wait out the configured cooldown.
                return lastShown - nowUtc > cooldown;
            }
            // A delta exactly equal to the cooldown already counts as passed.
            return delta >= cooldown;
        }

        // --- shownMarks storage ------------------------------------------- //
        // Format: "ticksUTC[xN][p]:campaignId" entries separated by '|', newest
        // first, MaxMarks at most. Ticks are encoded in invariant form; malformed
        // entries are ignored (a safe default): a garbled mark means "just
        // show", never a crash.
        //
        // "xN" - screens shown so far (absent = 1); "p" - payment happened.

        public static string MarkShown(string shownMarks, string campaignId,
                                       DateTime nowUtc)
        {
            // Increments the count and stamps nowUtc as the last show time.
            return Write(shownMarks, campaignId ?? string.Empty, nowUtc,
                         countShow: true, paid: false);
        }

        public static string MarkPaid(string shownMarks, string campaignId,
                                      DateTime nowUtc)
        {
            // Keeps the previous time and count; for an unseen campaign this yields Count 0 at
            // MinValue ticks, formatted as "0x0p:id".
            return Write(shownMarks, campaignId ?? string.Empty, nowUtc,
                         countShow: false, paid: true);
        }

        /// <summary>
        /// A Count of 0 means the time is only the MinValue placeholder, so no real show is
        /// reported.
        /// </summary>
        public static bool TryLastShown(string shownMarks, string campaignId,
                                        out DateTime shownUtc)
        {
            shownUtc = DateTime.MinValue;
            Mark mark = Find(Parse(shownMarks), campaignId ?? string.Empty);
            if (mark == null || mark.Count == 0)
            {
                return false;
            }
            shownUtc = mark.ShownUtc;
            return true;
        }

        public static int ShowCount(string shownMarks, string campaignId)
        {
            Mark mark = Find(Parse(shownMarks), campaignId ?? string.Empty);
            return mark == null ? 0 : mark.Count;
        }

        public static bool WasPaid(string shownMarks, string campaignId)
        {
            Mark mark = Find(Parse(shownMarks), campaignId ?? string.Empty);
            return mark != null && mark.Paid;
        }

        private static string Write(string shownMarks, string campaignId,
                                    DateTime nowUtc, bool countShow, bool paid)
        {
            List<Mark> marks = Parse(shownMarks);
            Mark previous = Find(marks, campaignId);
            // Paid is sticky: a later MarkShown keeps a true flag from the previous mark.
            Mark fresh = new Mark
            {
                Campaign = campaignId,
                ShownUtc = countShow
                    ? nowUtc
                    : (previous == null ? DateTime.MinValue : previous.ShownUtc),
                Count = (previous == null ? 0 : previous.Count) + (countShow ? 1 : 0),
                Paid = paid || (previous != null && previous.Paid)
            };
            StringBuilder sb = new StringBuilder(64);
            sb.Append(Format(fresh));
            // kept starts at 1 for the fresh entry; the loop skips the campaign's old entry, so
            // the newest-first order holds.
            int kept = 1;
            for (int i = 0; i < marks.Count && kept < MaxMarks; i++)
            {
                if (!string.Equals(marks[i].Campaign, campaignId, StringComparison.Ordinal))
                {
                    sb.Append('|').Append(Format(marks[i]));
                    kept++;
                }
            }
            return sb.ToString();
        }

        private static Mark Find(List<Mark> marks, string campaignId)
        {
            for (int i = 0; i < marks.Count; i++)
            {
                if (string.Equals(marks[i].Campaign, campaignId, StringComparison.Ordinal))
                {
                    return marks[i];
                }
            }
            return null;
        }

        /// <summary>
        /// One parsed entry of the marks string; Format writes it back in the same shape.
        /// </summary>
        private sealed class Mark
        {
            public string Campaign;
            public DateTime ShownUtc;
            public int Count;      // default 1 for a bare legacy "ticks:id" mark
            public bool Paid;
        }

        private static List<Mark> Parse(string shownMarks)
        {
            var marks = new List<Mark>();
            if (string.IsNullOrEmpty(shownMarks))
            {
                return marks;
            }
            // Empty entries from doubled or trailing '|' are dropped.
            string[] items = shownMarks.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i];
                int colon = item.IndexOf(':');
                // Skips entries without ticks (colon first) or with an empty campaign (colon
                // last); the campaign is everything after the first colon.
                if (colon <= 0 || colon == item.Length - 1)
                {
                    continue;
                }
                string head = item.Substring(0, colon);
                // The 'p' flag sits after any "xN", as in "…x3p:id", so it is stripped first.
                bool paid = head[head.Length - 1] == 'p';
                if (paid)
                {
                    head = head.Substring(0, head.Length - 1);
                }
                int count = 1;
                // Example: head "123x3" gives count 3 and head "123"; "x0" is accepted, negatives
                // drop the entry.
                int cross = head.IndexOf('x');
                if (cross >= 0)
                {
                    if (!int.TryParse(head.Substring(cross + 1),
                                      NumberStyles.Integer, CultureInfo.InvariantCulture,
                                      out count) || count < 0)
                    {
                        continue;
                    }
                    head = head.Substring(0, cross);
                }
                long ticks;
                // The range check keeps the DateTime constructor below from throwing on
                // out-of-range ticks.
                if (!long.TryParse(head, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out ticks)
                    || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                {
                    continue;
                }
                string campaign = item.Substring(colon + 1);
                // For a repeated campaign only the first, newest entry counts.
                if (Find(marks, campaign) != null)
                {
                    continue;
                }
                marks.Add(new Mark
                {
                    Campaign = campaign,
                    ShownUtc = new DateTime(ticks, DateTimeKind.Utc),
                    Count = count,
                    Paid = paid
                });
            }
            return marks;
        }

        private static string Format(Mark mark)
        {
            string result = mark.ShownUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            // Count 1 is left out, matching Parse's default of 1; Count 2 with Paid gives
            // "ticksx2p:id".
            if (mark.Count != 1)
            {
                result += "x" + mark.Count.ToString(CultureInfo.InvariantCulture);
            }
            if (mark.Paid)
            {
                result += "p";
            }
            return result + ":" + mark.Campaign;
        }
    }
}
