using System;
using Cydatra.Core;

namespace Cydatra.App
{
    // Цена со скидкой акции на витрине тарифов -- тем же правилом, что платёжная
    // ветка OfferPayPolicy.PayCode: полный код строки витрины сверяется с
    // кодами периодов акции; не совпал -- цена остаётся ПОЛНОЙ.
    //
    // Static and without UI.
    internal static class OfferPricePolicy
    {
        // traffic_* — пакет трафика: скидка акции к нему не применяется.
        private const string TopupPrefix = "traffic_";

        // Акция жива: не исчерпана и срок не вышел (или не задан).
        public static bool IsLive(OfferInfo offer, DateTime nowUtc)
        {
            // A ValidUntilUtc equal to nowUtc already counts as over, the same cut-off
            // OfferPromoPolicy.ShouldShow uses.
            if (offer == null || offer.IsUsedUp)
            {
                return false;
            }
            return !offer.ValidUntilUtc.HasValue || offer.ValidUntilUtc.Value > nowUtc;
        }

        // The reason the showcase discount is off, as one phrase; null - it is on.
        // The FIRST failing gate wins.
        public static string ShowcaseBlockReason(OfferInfo offer, OfferPolicy policy,
                                                 bool offerFromNetwork, DateTime nowUtc)
        {
            // A null policy means the defaults. The reason text then says no policy block came, so
            // a server switch-off can be told apart from a missing block.
            OfferPolicy ruleset = policy ?? OfferPolicy.Defaults();
            if (!ruleset.ApplyPricesToShowcase)
            {
                return "политика prices.applyToShowcase выключена ("
                    + (ruleset.FromServer ? "сервером" : "умолчание — блока policy не было")
                    + ")";
            }
            // The policy gate comes first: with the showcase switched off, offer state is never
            // reported.
            if (!offerFromNetwork)
            {
                return "акция не подтверждена сервером в этой сессии";
            }
            if (offer == null)
            {
                return "живой акции нет (сервер ответил offer:null либо разбор её отбросил)";
            }
            if (!IsLive(offer, nowUtc))
            {
                return "акция не жива (срок вышел либо usesLeft исчерпан)";
            }
            return null;
        }

        public static bool ShowcaseEnabled(OfferInfo offer, OfferPolicy policy,
                                           bool offerFromNetwork, DateTime nowUtc)
        {
            return ShowcaseBlockReason(offer, policy, offerFromNetwork, nowUtc) == null;
        }

        // planFullCode/periodCode — строка витрины, fullRub — её полная цена.
        // offerRub — число для витрины. true только когда совпадение ДОКАЗАНО:
        // тогда цена ровно offerRub и PayTokenFor отдаёт pay-токен.
        public static bool TryDiscount(OfferInfo offer, bool showcaseEnabled,
                                       string planFullCode, string periodCode, int fullRub,
                                       out int offerRub)
        {
            // offerRub starts at fullRub, so a caller ignoring the result still shows the full
            // price.
            offerRub = fullRub;
            if (!showcaseEnabled || offer == null || fullRub <= 0
                || string.IsNullOrEmpty(planFullCode) || string.IsNullOrEmpty(periodCode))
            {
                return false;
            }
            if (planFullCode.StartsWith(TopupPrefix, StringComparison.Ordinal))
            {
                return false;  // пакет трафика — без скидки
            }
            OfferPeriod period = FindPeriodForPayCode(offer, planFullCode);
            // Only a strictly lower price counts. OfferRub 8990 against fullRub 8990 is no
            // discount, and a zero offer price also fails.
            if (period == null || period.OfferRub <= 0 || period.OfferRub >= fullRub)
            {
                return false;
            }
            offerRub = period.OfferRub;
            return true;
        }

        // Период акции по ПОЛНОМУ коду ("vpn_desktop_3m"): свой PayCode периода,
        // иначе код по правилу OfferPayPolicy.PayCode. Ищется в allPeriods, если
        // они есть, иначе в offer.periods.
        public static OfferPeriod FindPeriodForPayCode(OfferInfo offer, string planFullCode)
        {
            if (offer == null || string.IsNullOrEmpty(planFullCode))
            {
                return null;
            }
            // AllPeriods wins when it is non-empty; otherwise Periods is used. The first match in
            // pool order is returned.
            var pool = offer.AllPeriods != null && offer.AllPeriods.Count > 0
                ? offer.AllPeriods : offer.Periods;
            for (int i = 0; i < pool.Count; i++)
            {
                // Example: PlanCode "vpn_desktop" with PeriodCode "3m" and no PayCode gives
                // "vpn_desktop_3m". An explicit PayCode is compared as is.
                string candidate = string.IsNullOrEmpty(pool[i].PayCode)
                    ? OfferPayPolicy.PayCode(offer.PlanCode, pool[i].PeriodCode)
                    : pool[i].PayCode;
                if (string.Equals(candidate, planFullCode, StringComparison.Ordinal))
                {
                    return pool[i];
                }
            }
            return null;
        }

        // Витринная цена строки тарифа: OfferRub при доказанном совпадении,
        // иначе FullRub.
        public static int PriceFor(OfferInfo offer, bool showcaseEnabled,
                                   string planFullCode, string periodCode, int fullRub)
        {
            int offerRub;
            return TryDiscount(offer, showcaseEnabled, planFullCode, periodCode, fullRub,
                               out offerRub) ? offerRub : fullRub;
        }

        // Pay-токен для той же строки витрины — только при доказанном совпадении,
        // иначе null.
        public static string PayTokenFor(OfferInfo offer, bool showcaseEnabled,
                                         string planFullCode, string periodCode, int fullRub)
        {
            int offerRub;
            // PayToken can be null or empty even on a match. PlanPayAction treats that case as
            // NeedsClaim.
            return TryDiscount(offer, showcaseEnabled, planFullCode, periodCode, fullRub,
                               out offerRub) ? offer.PayToken : null;
        }

        // The showcase button's decision: FullPrice without a proven match;
        // NeedsClaim when the offer must be claimed first or the server gave no
        // pay token; otherwise WithOffer with the offer's pay token.
        public static ShowcasePayAction PlanPayAction(OfferInfo offer,
                                                      bool showcaseEnabled,
                                                      string planFullCode,
                                                      string periodCode, int fullRub,
                                                      out string offerToken)
        {
            offerToken = null;
            int offerRub;
            if (!TryDiscount(offer, showcaseEnabled, planFullCode, periodCode, fullRub,
                             out offerRub))
            {
                return ShowcasePayAction.FullPrice;     // no storefront match: plainly full
            }
            // The claim check runs before the token, so a claim-only offer returns NeedsClaim with
            // offerToken null even when a pay token exists.
            if (OfferPayPolicy.RequiresClaim(offer))
            {
                return ShowcasePayAction.NeedsClaim;
            }
            offerToken = offer.PayToken;
            return !string.IsNullOrEmpty(offerToken)
                ? ShowcasePayAction.WithOffer
                : ShowcasePayAction.NeedsClaim;       // price proven, no token → claim path
        }

        // Полная цена после отказа сервера в скидке: из ответа сервера, а без
        // неё — прежняя полная цена строки.
        public static int FullPriceAfterRejection(OfferPayRejection rejection, int shownFullRub)
        {
            // Example: the server gives 9990, so the result is 9990. Null or 0 gives shownFullRub.
            return rejection != null && rejection.FullRub.HasValue && rejection.FullRub.Value > 0
                ? rejection.FullRub.Value : shownFullRub;
        }

        // The storefront matches by period code, not by index: the option lists
        // are built in parallel from one source and the codes agree,
        // but the index would build a silent bypass out of an "accidental"
        // difference in order.
        public static OfferPeriod FindPeriod(OfferInfo offer, string periodCode)
        {
            if (offer == null || string.IsNullOrEmpty(periodCode))
            {
                return null;
            }
            // Only offer.Periods is searched here, not AllPeriods as in FindPeriodForPayCode.
            for (int i = 0; i < offer.Periods.Count; i++)
            {
                if (string.Equals(offer.Periods[i].PeriodCode, periodCode,
                                  StringComparison.Ordinal))
                {
                    return offer.Periods[i];
                }
            }
            return null;
        }
    }
}
