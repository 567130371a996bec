/*
 * Turns an AccountState into the Russian texts and the hero model of the «Мой тариф» screen. It
 * also builds labels for upgrade, renewal, payment success and the family-plan comparison. Traffic
 * rests on two helpers: TrafficLeftGb gives gigabytes left, floored to a tenth, and
 * TrafficLeftFraction gives the share left. Both work from a whole-gigabyte limit and a byte count
 * divided by BytesPerGb, and TrafficLine, MainTrafficLine and Hero build on them. PlanStripPolicy
 * reads MainTrafficFraction, MainTrafficLine, TrafficLeftGb and FormatGbNumber, so changing their
 * rounding changes both surfaces. MyPlanTexts keeps no state; dates arrive as ISO text, are parsed
 * with BillingApi.ParseIsoUtc and are shown in local time.
 */
using System;
using System.Collections;
using System.Globalization;
using Cydatra.Core;

namespace Cydatra.App
{
    internal static class MyPlanTexts
    {
        /// <summary>
        /// Decimal gigabytes, not 2^30 bytes: 2,500,000,000 used bytes count as 2.5 GB.
        /// </summary>
        internal const double BytesPerGb = 1e9;

        public const string UntilCaption = "Действует до";
        public const string Caption = "Мой тариф";

        public const string AddTraffic = "Добавить гигабайты";

        public const string DevicesCaption = "Устройства";

        /// <summary>
        /// Null when there is no account or no positive limit; with a limit set but usage unknown,
        /// the whole limit counts as left. Otherwise the result is the limit minus used gigabytes,
        /// floored to one decimal and never below zero: limit 50 with 12,345,000,000 bytes used
        /// gives 37.655, returned as 37.6.
        /// </summary>
        public static double? TrafficLeftGb(AccountState account)
        {
            if (account == null || !account.TrafficLimitGb.HasValue || account.TrafficLimitGb.Value <= 0)
                return null;
            int limit = account.TrafficLimitGb.Value;
            if (!account.TrafficUsedBytes.HasValue) return limit;
            double left = limit - account.TrafficUsedBytes.Value / BytesPerGb;
            // Usage above the limit reads as nothing left rather than a negative amount.
            if (left <= 0) return 0;
            // Floor, not rounding, so the screen never claims more than is left: 0.19 GB becomes
            // 0.1.
            return Math.Floor(left * 10) / 10;
        }

        /// <summary>
        /// Unlike TrafficLeftGb, this needs the used bytes, so unknown usage means no share and no
        /// bar. The share is clamped to 0..1: limit 50 with 45,000,000,000 bytes used gives 1 −
        /// 45/50 = 0.1, and usage above the limit gives 0.
        /// </summary>
        public static double? TrafficLeftFraction(AccountState account)
        {
            if (account == null || !account.TrafficLimitGb.HasValue || account.TrafficLimitGb.Value <= 0
                || !account.TrafficUsedBytes.HasValue)
                return null;
            double usedGb = account.TrafficUsedBytes.Value / BytesPerGb;
            return Math.Max(0, Math.Min(1, 1 - usedGb / account.TrafficLimitGb.Value));
        }

        /// <summary>
        /// The left value doubles as the guard: it exists only for a non-null account with a
        /// positive limit, which makes the dereferences below valid. Unknown usage shows the plain
        /// monthly limit; otherwise the lower-case «осталось» form follows the «Трафик:» prefix.
        /// </summary>
        public static string TrafficLine(AccountState account)
        {
            double? left = TrafficLeftGb(account);
            if (!left.HasValue) return string.Empty;
            if (!account.TrafficUsedBytes.HasValue)
                return "Трафик: " + PaymentForm.FormatGb(account.TrafficLimitGb.Value) + " в месяц";
            return "Трафик: " + LeftOfLimit(left.Value, account.TrafficLimitGb.Value, false);
        }

        /// <summary>
        /// Only the statuses "active" and "trial" get a share; any other status, or a null account,
        /// gets none, so no bar is drawn for them.
        /// </summary>
        public static double? MainTrafficFraction(AccountState account)
        {
            if (account == null || (account.Status != "active" && account.Status != "trial")) return null;
            return TrafficLeftFraction(account);
        }

        public static string MainTrafficLine(AccountState account)
        {
            // A share here implies a non-null account, a positive limit and known usage, so
            // TrafficLeftGb and TrafficLimitGb both have values on the next line.
            if (!MainTrafficFraction(account).HasValue) return string.Empty;
            return LeftOfLimit(TrafficLeftGb(account).Value, account.TrafficLimitGb.Value, true);
        }

        private static string LeftOfLimit(double leftGb, int limitGb, bool sentenceStart)
        {
            return (sentenceStart ? "Осталось " : "осталось ") +
                FormatGbNumber(leftGb) + " из " + PaymentForm.FormatGb(limitGb);
        }

        /// <summary>
        /// Values less than 0.05 above a whole number print as that whole number through
        /// PaymentForm.FormatGb with its " ГБ" removed, so 12.03 prints as 12. The rest print with
        /// one decimal and a decimal comma, so 37.6 becomes "37,6".
        /// </summary>
        public static string FormatGbNumber(double gb)
        {
            double whole = Math.Floor(gb);
            if (Math.Abs(gb - whole) < 0.05)
                return PaymentForm.FormatGb((int)whole).Replace(" ГБ", string.Empty);
            // Formatting with the invariant culture and then swapping the dot keeps the comma
            // independent of the machine's culture; "0.0" rounds, so 37.66 shows as "37,7".
            return gb.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// The used count appears only with hasEmail and a non-negative DevicesUsed; otherwise only
        /// the limit is shown, and a zero or negative limit gives an empty line.
        /// </summary>
        public static string DevicesLine(AccountState account, bool hasEmail)
        {
            if (account == null || account.DeviceLimit <= 0) return string.Empty;
            string limit = account.DeviceLimit.ToString(CultureInfo.InvariantCulture);
            if (hasEmail && account.DevicesUsed.HasValue && account.DevicesUsed.Value >= 0)
                return "Устройства: " + account.DevicesUsed.Value.ToString(CultureInfo.InvariantCulture) + " из " + limit;
            return "Устройства: " + limit;
        }

        /// <summary>
        /// Empty when the account is null or ParseIsoUtc yields no value; the parsed UTC time is
        /// converted to local before PaymentForm.FormatDate.
        /// </summary>
        public static string ValidUntilLine(AccountState account)
        {
            var until = account == null ? null : BillingApi.ParseIsoUtc(account.ExpireAt);
            if (!until.HasValue) return string.Empty;
            return "Действует до " + PaymentForm.FormatDate(until.Value.ToLocalTime());
        }

        /// <summary>
        /// Renewal is always offered; only top-up depends on the caller's flag.
        /// </summary>
        public static MyPlanActions ActionsFor(bool topupsAvailable)
        {
            return new MyPlanActions(renew: true, topup: topupsAvailable);
        }

        /// <summary>
        /// Fields the account cannot fill stay null, which MyPlanHeroModel.HasDays and HasTraffic
        /// read as absent. Days appear only when DaysLeft is above zero. Traffic takes one of two
        /// shapes: with usage known, «Осталось», the number, «из» and the limit, plus a bar share;
        /// with only a positive limit, the bare limit number and «ГБ в месяц» with no share.
        /// </summary>
        public static MyPlanHeroModel Hero(AccountState account, bool topupsAvailable)
        {
            var hero = new MyPlanHeroModel();
            hero.PlanName = account == null || String.IsNullOrEmpty(account.PlanTitle)
                ? "Подписка" : account.PlanTitle;
            var until = account == null ? null : BillingApi.ParseIsoUtc(account.ExpireAt);
            hero.UntilDate = until.HasValue ? PaymentForm.FormatDate(until.Value.ToLocalTime()) : String.Empty;
            if (account != null && account.DaysLeft > 0)
            {
                hero.DaysNumber = account.DaysLeft.ToString(CultureInfo.InvariantCulture);
                hero.DaysUnit = PaymentForm.Plural(account.DaysLeft, "день", "дня", "дней");
            }
            double? leftFraction = TrafficLeftFraction(account);
            double? leftGb = TrafficLeftGb(account);
            // Both values are present together, since the share needs everything TrafficLeftGb
            // needs plus known usage; the account is therefore non-null inside.
            if (leftFraction.HasValue && leftGb.HasValue)
            {
                hero.TrafficPrefix = "Осталось ";
                hero.TrafficNumber = FormatGbNumber(leftGb.Value);
                hero.TrafficSuffix = " из " + PaymentForm.FormatGb(account.TrafficLimitGb.Value);
                hero.TrafficFraction = leftFraction;
            }
            else if (account != null && account.TrafficLimitGb.HasValue && account.TrafficLimitGb.Value > 0)
            {
                hero.TrafficPrefix = String.Empty;
                hero.TrafficNumber = PaymentForm.FormatGb(account.TrafficLimitGb.Value).Replace(" ГБ", String.Empty);
                hero.TrafficSuffix = " ГБ в месяц";
            }
            MyPlanActions actions = ActionsFor(topupsAvailable);
            hero.Renew = actions.Renew;
            hero.Topup = actions.Topup;
            return hero;
        }

        /// <summary>
        /// Unlike DevicesLine, the plain form adds the plural noun, and a count above the limit
        /// switches wording: used 4 of a limit of 3 gives «Привязано 4 · в тарифе 3», while used 2
        /// gives «2 из 3».
        /// </summary>
        public static string DevicesValue(AccountState account, bool hasEmail)
        {
            if (account == null || account.DeviceLimit <= 0) return String.Empty;
            int limit = account.DeviceLimit;
            if (!hasEmail || !account.DevicesUsed.HasValue || account.DevicesUsed.Value < 0)
                return limit.ToString(CultureInfo.InvariantCulture) + " "
                    + PaymentForm.Plural(limit, "устройство", "устройства", "устройств");
            int used = account.DevicesUsed.Value;
            if (used > limit)
                return "Привязано " + used.ToString(CultureInfo.InvariantCulture) + " · в тарифе "
                    + limit.ToString(CultureInfo.InvariantCulture);
            return used.ToString(CultureInfo.InvariantCulture) + " из " + limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same condition as the over-limit branch of DevicesValue; a count above a positive limit
        /// is already non-negative, so the extra check there is implied.
        /// </summary>
        public static bool DevicesOver(AccountState account, bool hasEmail)
        {
            return hasEmail && account != null && account.DeviceLimit > 0
                && account.DevicesUsed.HasValue && account.DevicesUsed.Value > account.DeviceLimit;
        }

        public static string UpgradeCardTitle(string plan)
        {
            return "Тариф «" + (plan ?? String.Empty) + "»";
        }

        /// <summary>
        /// A name longer than two characters ending in «ая» is inflected to «ую» and drops the word
        /// «тариф»: «Семейная» gives «Перейти на «Семейную»». Any other name, with null read as
        /// empty, keeps «тариф».
        /// </summary>
        public static string UpgradeCtaLabel(string plan)
        {
            string name = plan ?? String.Empty;
            if (name.Length > 2 && name.EndsWith("ая", StringComparison.Ordinal))
                return "Перейти на «" + name.Substring(0, name.Length - 2) + "ую»";
            return "Перейти на тариф «" + name + "»";
        }

        public static string UpgradeFamilyTitle(string plan)
        {
            return "Перейти на тариф «" + (plan ?? String.Empty) + "»";
        }

        public static string RenewHeading(string plan)
        {
            // Null and empty plan names both give the bare «Продлить».
            if (!String.IsNullOrEmpty(plan)) return "Продлить «" + plan + "»";
            return "Продлить";
        }

        public static string FromPerMonth(int perMonthRub)
        {
            // A zero or negative price gives no caption at all.
            if (perMonthRub <= 0) return String.Empty;
            return "от " + PaymentForm.FormatRub(perMonthRub) + " в месяц";
        }

        public static string AutoRenewLine(bool? autoRenew, int? nextChargeRub)
        {
            // A null autoRenew gives an empty line; any known value yields the same caption.
            if (!autoRenew.HasValue) return String.Empty;
            return "Продление подписки";
        }

        /// <summary>
        /// A top-up names the gigabytes added, or gives a generic line when topupGb is zero or
        /// negative. A renewal shows the paid-until date, formatted as given with no time-zone
        /// conversion.
        /// </summary>
        public static string SuccessLine(bool topup, int topupGb, DateTime? paidUntilLocal)
        {
            if (topup)
            {
                if (topupGb <= 0) return "Пакет трафика добавлен.";
                return "+" + PaymentForm.FormatGb(topupGb) + " добавлено";
            }
            if (!paidUntilLocal.HasValue) return "Подписка продлена.";
            return "Доступ продлён до " + PaymentForm.FormatDate(paidUntilLocal.Value);
        }

        /// <summary>
        /// Builds at most two facts about the sample plan, devices then monthly traffic, joined by
        /// " · ". Each fact adds «вместо» and the current value only when the current one is
        /// positive and smaller: a sample of 5 devices and 200 GB against a current 3 and 100 GB
        /// gives both comparisons. With neither fact, the sample's Subtitle, or an empty string, is
        /// returned.
        /// </summary>
        public static string FamilyDifference(BillingPlan sample, AccountState current)
        {
            if (sample == null) return String.Empty;
            var facts = new System.Collections.Generic.List<string>(2);
            if (sample.DeviceLimit > 0)
            {
                string devices = sample.DeviceLimit.ToString(CultureInfo.InvariantCulture) + " "
                    + PaymentForm.Plural(sample.DeviceLimit, "устройство", "устройства", "устройств");
                if (current != null && current.DeviceLimit > 0 && current.DeviceLimit < sample.DeviceLimit)
                    devices += " вместо " + current.DeviceLimit.ToString(CultureInfo.InvariantCulture);
                facts.Add(devices);
            }
            if (sample.TrafficGb.HasValue && sample.TrafficGb.Value > 0)
            {
                string traffic = PaymentForm.FormatGb(sample.TrafficGb.Value) + " в месяц";
                if (current != null && current.TrafficLimitGb.HasValue
                    && current.TrafficLimitGb.Value > 0 && current.TrafficLimitGb.Value < sample.TrafficGb.Value)
                    traffic += " вместо " + PaymentForm.FormatGb(current.TrafficLimitGb.Value).Replace(" ГБ", String.Empty);
                facts.Add(traffic);
            }
            if (facts.Count == 0) return sample.Subtitle ?? String.Empty;
            return String.Join(" · ", facts);
        }
    }

    /// <summary>
    /// An immutable pair of flags saying which actions the plan screen offers.
    /// </summary>
    internal struct MyPlanActions
    {
        public readonly bool Renew;
        public readonly bool Topup;

        public MyPlanActions(bool renew, bool topup)
        {
            Renew = renew;
            Topup = topup;
        }
    }

    // The «Мой тариф» hero, separate from text formatting so the structure stays testable.
    internal sealed class MyPlanHeroModel
    {
        public string PlanName;
        public string DaysNumber;
        public string DaysUnit;
        public string UntilDate;
        public string TrafficPrefix;
        public string TrafficNumber;
        public string TrafficSuffix;
        public double? TrafficFraction;
        public bool Renew;
        public bool Topup;

        /// <summary>
        /// Built from UntilDate, so an empty date yields no caption; Hero fills UntilDate with the
        /// same formatting ValidUntilLine uses.
        /// </summary>
        public string UntilLine
        {
            get { return string.IsNullOrEmpty(UntilDate) ? string.Empty : "Действует до " + UntilDate; }
        }

        /// <summary>
        /// DaysNumber and TrafficNumber stay null when Hero skips those parts, so these flags
        /// decide whether each block is shown.
        /// </summary>
        public bool HasDays { get { return !string.IsNullOrEmpty(DaysNumber); } }
        public bool HasTraffic { get { return !string.IsNullOrEmpty(TrafficNumber); } }
    }
}
