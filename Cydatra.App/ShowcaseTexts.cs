/*
 * Static captions for the plan showcase: payment texts, the discount chip for an offer, and four
 * perk lines with matching line-icon glyphs.
 */
using System;
using System.Globalization;

namespace Cydatra.App
{
    internal static class ShowcaseTexts
    {
        public const string PerMonth = "в месяц";
        public const string Creating = "Создаём платёж…";

        public const string Trust = "Оплата проходит на странице платёжного провайдера — приложение не видит и не хранит данные карты.";

        public const string ChipPersonal = "Ваша скидка";
        public const string ChipPublic = "Скидка";

        /// <summary>
        /// Null without an offer. The label follows IsPublic, the percent is added only when
        /// positive, and a validity date is added in local time through DayMonthText with nowLocal:
        /// a public offer of 20 with no date gives «Скидка −20%».
        /// </summary>
        public static string OfferChip(Cydatra.Core.OfferInfo offer, DateTime nowLocal)
        {
            if (offer == null) return null;
            var title = offer.IsPublic ? ChipPublic : ChipPersonal;
            if (offer.DiscountPercent > 0)
                title += " −" + offer.DiscountPercent.ToString(CultureInfo.InvariantCulture) + "%";
            if (offer.ValidUntilUtc.HasValue)
                title += " · до " + PaymentForm.DayMonthText(offer.ValidUntilUtc.Value.ToLocalTime(), nowLocal);
            return title;
        }

        public static readonly string[] Perks =
        {
            "Скорость без ограничений",
            "Телефон — в той же подписке",
            "Банки и Госуслуги работают",
            "Работает там, где другие VPN — нет"
        };

        /// <summary>
        /// Four entries in the same order as Perks.
        /// </summary>
        internal static readonly Cydatra.App.Ui.LineIcons.Glyph[] PerkGlyphs =
        {
            Cydatra.App.Ui.LineIcons.Glyph.Gauge,
            Cydatra.App.Ui.LineIcons.Glyph.Smartphone,
            Cydatra.App.Ui.LineIcons.Glyph.Landmark,
            Cydatra.App.Ui.LineIcons.Glyph.ShieldCheck,
        };
    }
}
