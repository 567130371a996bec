using System;
using System.Collections.Generic;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// The plan screen's account rules: when «Мой тариф» opens instead of the showcase, the
    /// account's family, the family above it (the upgrade), which families a paid
    /// subscription may not switch down to, and the figures of a family card.
    /// Families rank by their lowest monthly base price; equal prices keep the server order.
    /// </summary>
    internal static class PlanScreenPolicy
    {
        /// <summary>«Мой тариф» opens for a running paid subscription (not a trial).</summary>
        public static bool ShowsMyPlan(AccountState account)
        {
            // The status must equal StatusActive exactly (ordinal). A trial with that status still
            // gets the showcase.
            return account != null && !account.IsTrial
                && string.Equals(account.Status, TrialNoticePolicy.StatusActive, StringComparison.Ordinal);
        }

        /// <summary>
        /// The family of the account's plan among <paramref name="plans"/>; null when the
        /// account has none or the showcase no longer sells it.
        /// </summary>
        public static string CurrentFamily(AccountState account, List<BillingPlan> plans)
        {
            // The result depends on the showcase. A plan no longer sold gives null, which leaves
            // FamilyBlocked false and UpgradeFamily null.
            return account == null ? null : FamilyOfPlanCode(account.PlanCode, plans);
        }

        /// <summary>
        /// A paid subscription may not switch to a smaller family from the showcase
        /// (the card says to ask support); an ended or trial account may pick any.
        /// </summary>
        public static bool FamilyBlocked(AccountState account, string family, List<BillingPlan> plans)
        {
            if (!ShowsMyPlan(account) || string.IsNullOrEmpty(family))
            {
                return false;
            }
            string current = CurrentFamily(account, plans);
            // Staying in the same family, for example another term, is never blocked.
            if (current == null || string.Equals(current, family, StringComparison.Ordinal))
            {
                return false;
            }
            List<string> ranked = RankedFamilies(plans);
            int currentRank = ranked.IndexOf(current);
            int rank = ranked.IndexOf(family);
            // Only a lower-ranked family is blocked. A family missing from the ranking, or an
            // unranked current family, is allowed.
            return currentRank >= 0 && rank >= 0 && rank < currentRank;
        }

        /// <summary>
        /// The family right above the one of <paramref name="planCode"/>; null when the plan is
        /// unknown to the showcase or already the biggest.
        /// </summary>
        public static string UpgradeFamily(string planCode, List<BillingPlan> plans)
        {
            string current = FamilyOfPlanCode(planCode, plans);
            if (current == null)
            {
                return null;
            }
            List<string> ranked = RankedFamilies(plans);
            int index = ranked.IndexOf(current);
            // The top-ranked family has no upgrade.
            return index >= 0 && index + 1 < ranked.Count ? ranked[index + 1] : null;
        }

        /// <summary>
        /// The plan that speaks for <paramref name="family"/> (title, devices, traffic): its
        /// first priced term, else its first plan; null for no family or an unknown one.
        /// </summary>
        public static BillingPlan SampleOf(string family, List<BillingPlan> plans)
        {
            if (string.IsNullOrEmpty(family) || plans == null)
            {
                return null;
            }
            BillingPlan first = null;
            foreach (BillingPlan plan in plans)
            {
                if (!InFamily(plan, family))
                {
                    continue;
                }
                // The first priced plan in server order is taken, not the cheapest one.
                if (plan.Months > 0 && plan.PriceRub > 0)
                {
                    return plan;
                }
                if (first == null)
                {
                    first = plan;
                }
            }
            return first;
        }

        /// <summary>
        /// The lowest monthly price of <paramref name="family"/> over its terms, at the showcase
        /// discount where it applies; 0 when the family has no priced term.
        /// </summary>
        public static int MinPerMonthRub(string family, List<BillingPlan> plans, OfferInfo offer, bool offerLive)
        {
            if (string.IsNullOrEmpty(family) || plans == null)
            {
                return 0;
            }
            int min = 0;
            foreach (BillingPlan plan in plans)
            {
                if (!InFamily(plan, family) || plan.Months <= 0 || plan.PriceRub <= 0)
                {
                    continue;
                }
                int priceRub;
                // The monthly figure below uses whatever price comes out of TryDiscount.
                OfferPricePolicy.TryDiscount(offer, offerLive, plan.Code, PaymentForm.PeriodOf(plan),
                    plan.PriceRub, out priceRub);
                int perMonth = PaymentForm.PerMonthRub(priceRub, plan.Months);
                // The value 0 marks "none yet", so a per-month figure of 0 is never chosen.
                if (perMonth > 0 && (min == 0 || perMonth < min))
                {
                    min = perMonth;
                }
            }
            return min;
        }

        // Subscription families from the smallest to the biggest.
        private static List<string> RankedFamilies(List<BillingPlan> plans)
        {
            var families = new List<string>();
            var basePrices = new List<int>();
            if (plans == null)
            {
                return families;
            }
            foreach (BillingPlan plan in plans)
            {
                if (plan == null || PaymentForm.IsTopupCode(plan.Code))
                {
                    continue;
                }
                string family = PaymentForm.FamilyOf(plan);
                if (family.Length == 0)
                {
                    continue;
                }
                // Unpriced terms rate as int.MaxValue. A family with no priced term therefore
                // sorts last.
                int perMonth = plan.Months > 0 && plan.PriceRub > 0
                    ? PaymentForm.PerMonthRub(plan.PriceRub, plan.Months) : int.MaxValue;
                // families and basePrices are parallel lists, and the same index holds one family
                // and its lowest price.
                int index = families.IndexOf(family);
                if (index < 0)
                {
                    families.Add(family);
                    basePrices.Add(perMonth);
                }
                else if (perMonth < basePrices[index])
                {
                    basePrices[index] = perMonth;
                }
            }
            // A stable insertion sort: equal prices keep the server order.
            for (int i = 1; i < families.Count; i++)
            {
                string family = families[i];
                int price = basePrices[i];
                int j = i - 1;
                // Strict > keeps equal prices in place. Example: A 300, B 200, C 300 sorts to B,
                // A, C.
                while (j >= 0 && basePrices[j] > price)
                {
                    families[j + 1] = families[j];
                    basePrices[j + 1] = basePrices[j];
                    j--;
                }
                families[j + 1] = family;
                basePrices[j + 1] = price;
            }
            return families;
        }

        // The account's plan code is a family (personal) or a full code (personal_12m).
        private static string FamilyOfPlanCode(string planCode, List<BillingPlan> plans)
        {
            // A top-up code never names a family.
            if (string.IsNullOrEmpty(planCode) || plans == null || PaymentForm.IsTopupCode(planCode))
            {
                return null;
            }
            string byFamily = null;
            foreach (BillingPlan plan in plans)
            {
                if (plan == null || PaymentForm.IsTopupCode(plan.Code))
                {
                    continue;
                }
                // An exact code match wins even if an earlier plan matched by family name.
                if (string.Equals(plan.Code, planCode, StringComparison.Ordinal))
                {
                    return PaymentForm.FamilyOf(plan);
                }
                if (byFamily == null && string.Equals(PaymentForm.FamilyOf(plan), planCode, StringComparison.Ordinal))
                {
                    // The family name is planCode itself. It is kept only as a fallback in case a
                    // later plan matches the code exactly.
                    byFamily = planCode;
                }
            }
            return byFamily;
        }

        private static bool InFamily(BillingPlan plan, string family)
        {
            return plan != null && !PaymentForm.IsTopupCode(plan.Code)
                && string.Equals(PaymentForm.FamilyOf(plan), family, StringComparison.Ordinal);
        }
    }
}
