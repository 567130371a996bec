using System;
using System.Globalization;
using Cydatra.Core;

namespace Cydatra.App
{
    // Pure logic of the promo welcome screen's tariff choice, without WinForms.
    // The full plan code is built from the offer's plan code and the short
    // period code ("1m"/"3m") by one rule for every offer:
    // <planCode>_<periodCode>.
    internal static class OfferPayPolicy
    {
        public const string PayVerb = "Оплатить";

        // Подпись автопродления, когда у акции несколько сроков: одной суммы для
        // всех нет, поэтому говорится о цене выбранного срока. Вариант Gone --
        // для акции, которой уже нет.
        public const string AutoRenewMultiPeriodText =
            "Подписка продлевается автоматически по полной цене выбранного срока "
            + "(та, что «вместо»). Отключить можно в любой момент в Профиле.";
        public const string AutoRenewMultiPeriodGoneText =
            "Подписка продлевается автоматически по цене выбранного срока. "
            + "Отключить можно в любой момент в Профиле.";

        // The full plan code: the period suffix is added to the plan code:
        // vpn_desktop + 3m → vpn_desktop_3m. The rule is uniform across plans -
        // no hardcoded list of known period codes here.
        public static string PayCode(string planCode, string periodCode)
        {
            // Examples: ("vpn_desktop", "3m") gives "vpn_desktop_3m". ("vpn_desktop_3m", "3m")
            // comes back unchanged. ("vpn_desktop_1m", "3m") gives "vpn_desktop_3m" when
            // OfferPeriodMonths gives "1m" a positive count.
            if (string.IsNullOrEmpty(planCode) || string.IsNullOrEmpty(periodCode))
            {
                return null;
            }
            if (planCode.EndsWith("_" + periodCode, StringComparison.Ordinal))
            {
                return planCode;  // the suffix is already there
            }
            int under = planCode.LastIndexOf('_');
            // under > 0 keeps a leading underscore from counting as a suffix. A tail with no
            // positive month count stays part of the plan code, and the period is appended after
            // it.
            if (under > 0 && BillingApi.OfferPeriodMonths(planCode.Substring(under + 1)) > 0)
            {
                // The plan code already ends in another period code: it is
                // replaced by the requested one.
                return planCode.Substring(0, under) + "_" + periodCode;
            }
            return planCode + "_" + periodCode;
        }

        // pay / claim answered no_saved_method / need_redirect -> the usual web
        // payment through the browser.
        public static bool ShouldFallBackToRedirect(string apiCode)
        {
            // The match is ordinal and exact, so null or any other code keeps the normal error
            // path.
            return string.Equals(apiCode, "no_saved_method", StringComparison.Ordinal)
                || string.Equals(apiCode, "need_redirect", StringComparison.Ordinal);
        }

        // The offer cannot be paid directly but carries a claim ticket: the only
        // paid action is the claim.
        public static bool RequiresClaim(OfferInfo offer)
        {
            // AutoRenewNoticeText and OfferPricePolicy.PlanPayAction both check this before any
            // price wording or pay token.
            return offer != null && !offer.CanPay && !string.IsNullOrEmpty(offer.ClaimToken);
        }

        // "1m"/"12m" → "1 месяц"/"12 месяцев"; any other code is returned as is.
        public static string PeriodTitle(string periodCode)
        {
            if (string.IsNullOrEmpty(periodCode))
            {
                return string.Empty;
            }
            int months;
            // "12m" gives 12 plus the plural word. "m", "0m" and "-1m" fail these checks and come
            // back unchanged.
            if (periodCode.Length > 1 && periodCode[periodCode.Length - 1] == 'm'
                && int.TryParse(periodCode.Substring(0, periodCode.Length - 1),
                                NumberStyles.Integer, CultureInfo.InvariantCulture, out months)
                && months > 0)
            {
                return months.ToString(CultureInfo.InvariantCulture) + " "
                    + PaymentForm.Plural(months, "месяц", "месяца", "месяцев");
            }
            return periodCode;
        }

        // Compact text for a period: the discounted amount and the full price it
        // replaces, as plain text because a WinForms Button.Text can't show a
        // strike-through.
        public static string PeriodPriceText(OfferPeriod period)
        {
            // period must not be null. Both amounts go through PaymentForm.FormatRub.
            return PeriodTitle(period.PeriodCode) + " — "
                + PaymentForm.FormatRub(period.OfferRub) + " вместо "
                + PaymentForm.FormatRub(period.FullRub);
        }

        // The whole button caption for one period on the welcome screen:
        // "Оплатить 3 месяца — 5 990 ₽ вместо 8 990 ₽".
        public static string PayButtonLabel(OfferPeriod period)
        {
            return PayVerb + " " + PeriodPriceText(period);
        }

        // Note under "Оплатить" when a saved card is known; empty otherwise.
        public static string SavedCardNote(string last4)
        {
            // Empty last4 gives no note, and UseSavedCard then refuses as well, so a card is never
            // used without its digits having been shown.
            return string.IsNullOrEmpty(last4)
                ? string.Empty
                : "Оплата с сохранённой карты •• " + last4
                    + " — сразу, без страницы оплаты";
        }

        // The saved card is used only while the offer is live, recurrent payments
        // are available and the card on the server is the one that was shown.
        public static bool UseSavedCard(bool offerGone, BillingInfo billing,
                                        string shownLast4)
        {
            // The last four digits are compared ordinally. A card replaced on the server after the
            // screen was built gives false.
            return !offerGone
                && billing != null
                && billing.RecurrentsAvailable
                && !string.IsNullOrEmpty(shownLast4)
                && string.Equals(billing.SavedCardLast4, shownLast4,
                                 StringComparison.Ordinal);
        }

        // Auto-renewal notice for the offer.
        public static string AutoRenewNoticeText(OfferInfo offer)
        {
            return AutoRenewNoticeText(offer, false);
        }

        // `offerGone` selects the wording for an offer that is no longer available.
        public static string AutoRenewNoticeText(OfferInfo offer, bool offerGone)
        {
            return AutoRenewNoticeText(offer, offerGone, 0);
        }

        // `goneFullRub` - полная цена, которую называть, когда акции уже нет;
        // 0 - цены нет, берётся полная цена периода.
        public static string AutoRenewNoticeText(OfferInfo offer, bool offerGone,
                                                 int goneFullRub)
        {
            // offer.Periods must not be null. A claim-only offer gets no notice at all.
            if (offer == null || RequiresClaim(offer) || offer.Periods.Count == 0)
            {
                return string.Empty;
            }
            string mixed = offerGone
                ? OfferPayPolicy.AutoRenewMultiPeriodGoneText
                : OfferPayPolicy.AutoRenewMultiPeriodText;
            if (offer.Periods.Count > 1)
            {
                return mixed;  // a choice of period has no one sized copy
            }
            OfferPeriod period = offer.Periods[0];
            // goneFullRub is used only for a gone offer and only when positive. Otherwise the
            // period's own FullRub is used.
            int fullRub = offerGone && goneFullRub > 0 ? goneFullRub : period.FullRub;
            int months = BillingApi.OfferPeriodMonths(period.PeriodCode);
            if (months <= 0 || fullRub <= 0)
            {
                // Unknown period code or no price: the general wording.
                return mixed;
            }
            // One month gives "каждый месяц". Three gives "каждые 3 месяца" through Plural.
            string cadence = months == 1
                ? "каждый месяц"
                : "каждые " + months.ToString(CultureInfo.InvariantCulture) + " "
                    + PaymentForm.Plural(months, "месяц", "месяца", "месяцев");
            // Example: a 3m period with OfferRub 5990 and FullRub 8990 on a live offer reads "now
            // 5990 on offer, then 8990 every 3 months". An OfferRub not below FullRub gets the
            // plain renewal wording instead.
            if (!offerGone && period.OfferRub > 0 && period.OfferRub < period.FullRub)
            {
                return "Сейчас " + PaymentForm.FormatRub(period.OfferRub)
                    + " по акции, дальше " + PaymentForm.FormatRub(period.FullRub)
                    + " " + cadence;
            }
            return "Подписка продлевается автоматически: "
                + PaymentForm.FormatRub(fullRub) + " " + cadence;
        }
    }
}
