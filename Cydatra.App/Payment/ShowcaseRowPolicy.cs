using System;
using System.Collections.Generic;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// The showcase's term row: which term of a family is selected first, and which saving
    /// a term's badge shows.
    /// </summary>
    internal static class ShowcaseRowPolicy
    {
        /// <summary>Smaller savings get no badge: a "−1%" reads as noise, not as a reason to pay more.</summary>
        public const int MinBadgePercent = 5;

        /// <summary>The most a badge claims; anything above is a price error, not a saving.</summary>
        public const int MaxBadgePercent = 90;

        /// <summary>The saving shown on a term's badge; 0 shows none.</summary>
        public static int TermSaving(int savingPercent)
        {
            // Both bounds are inclusive: 4 and 91 give no badge, while 5 and 90 are shown as they
            // are.
            if (savingPercent < MinBadgePercent || savingPercent > MaxBadgePercent)
            {
                return 0;
            }
            return savingPercent;
        }

        /// <summary>
        /// The code preselected in <paramref name="family"/>: among its priced terms (traffic
        /// packages left out) the shortest, or the one cheapest per month at the price charged
        /// (<paramref name="effectiveRub"/>), the longer on a tie. Null when the family has none.
        /// </summary>
        public static string PreselectCode(List<BillingPlan> plans, string family,
            Func<BillingPlan, int> effectiveRub, PreselectRule rule)
        {
            if (plans == null || string.IsNullOrEmpty(family))
            {
                return null;
            }
            BillingPlan best = null;
            int bestPerMonth = 0;
            foreach (BillingPlan plan in plans)
            {
                // Terms with no months or no price, traffic top-ups, and terms of other families
                // never compete. Families are compared ordinally, so case matters.
                if (plan == null || plan.Months <= 0 || plan.PriceRub <= 0
                    || PaymentForm.IsTopupCode(plan.Code)
                    || !string.Equals(PaymentForm.FamilyOf(plan), family, StringComparison.Ordinal))
                {
                    continue;
                }
                // With no effectiveRub the list price is used for the per-month comparison.
                int price = effectiveRub == null ? plan.PriceRub : effectiveRub(plan);
                int perMonth = PaymentForm.PerMonthRub(price, plan.Months);
                bool better;
                if (best == null)
                {
                    better = true;
                }
                else if (rule == PreselectRule.Shortest)
                {
                    // Strictly shorter only, so among terms of equal length the first one in the
                    // list stays.
                    better = plan.Months < best.Months;
                }
                else
                {
                    // Cheaper per month wins. On equal per-month price the longer term wins, and
                    // on a full tie the earlier one stays.
                    better = perMonth < bestPerMonth || (perMonth == bestPerMonth && plan.Months > best.Months);
                }
                if (better)
                {
                    best = plan;
                    // bestPerMonth is kept in step under both rules, though only BestValue reads
                    // it.
                    bestPerMonth = perMonth;
                }
            }
            return best == null ? null : best.Code;
        }
    }
}
