using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// Подписные карточки: сервер присылает карточку, а приложение считает остаток
    /// и слова о продлении на своих часах. Здесь же — поля телеметрии показа.
    /// </summary>
    public static class SubscriptionNoticePolicy
    {
        public const string EndedTitle = "Подписка закончилась";
        public const string EndedBody = "Продление вернёт доступ сразу.";

        public const string TrialEndedTitle = "Пробный период закончился";
        public const string TrialEndedBody = "Выберите тариф — доступ вернётся сразу.";

        public const string ExpiringBody = "Продлите, чтобы доступ не прервался.";
        public const string ExpiringAutorenewBody = "Ничего делать не нужно — доступ не прервётся.";
        public const string TrialExpiringBody = "Выберите тариф, чтобы доступ не прервался.";

        /// <summary>Срок неизвестен — фразы «через N часов» у карточки нет смысла.</summary>
        public const string WhenUnknown = "скоро";
        public const string WhenUnderHour = "меньше чем через час";

        /// <summary>Окно подтверждения показа.</summary>
        public const int ShownConfirmWindowMs = 20 * 1000;

        /// <summary>
        /// Words for the "reason" telemetry field. ReasonNone replaces an empty reason.
        /// </summary>
        public const string ReasonUnconfirmed = "unconfirmed";
        public const string ReasonDisplaced = "displaced";
        public const string ReasonPreview = "preview";
        public const string ReasonManualKey = "manual_key";
        public const string ReasonPaywall = "paywall";
        public const string ReasonNone = "-";

        /// <summary>Часов до конца доступа, округлённо вверх: 1.5 часа — 2.
        /// Пустой срок (неизвестен) — -1. Прошедший срок — 0.</summary>
        public static int HoursLeft(DateTime? accessUntilUtc, DateTime nowUtc)
        {
            // -1 is kept apart from 0, so When can tell an unknown end from a passed one.
            if (!accessUntilUtc.HasValue) return -1;
            double hours = (accessUntilUtc.Value - nowUtc).TotalHours;
            if (hours <= 0) return 0;
            // Any positive remainder gives at least 1: 0.2 h gives 1, 1.5 h gives 2, 24.01 h gives
            // 25. So 0 means the end has passed or is exactly now.
            int result = (int)Math.Ceiling(hours);
            return result < 1 ? 1 : result;
        }

        /// <summary>Целые дни остатка — для телеметрии.
        /// Положительный остаток округляется вверх, отрицательный (уже истекла) — вверх по модулю;
        /// конец доступа неизвестен или ровно сейчас — 0.</summary>
        public static int DaysLeft(DateTime? accessUntilUtc, DateTime nowUtc)
        {
            if (!accessUntilUtc.HasValue) return 0;
            double days = (accessUntilUtc.Value - nowUtc).TotalDays;
            if (days == 0) return 0;
            // 1.2 days gives 2, and -1.2 days gives -2. An unknown end and an end at this instant
            // both give 0.
            if (days > 0) return (int)Math.Ceiling(days);
            return -(int)Math.Ceiling(-days);
        }

        /// <summary>Поля события телеметрии: вид карточки, показана ли, причина непоказа и дни остатка.</summary>
        public static System.Collections.Generic.Dictionary<string, string> TelemetryData(
            string kind, bool shown, string reason, int daysLeft)
        {
            return new System.Collections.Generic.Dictionary<string, string>
            {
                { "kind", kind ?? string.Empty },
                { "shown", shown ? "1" : "0" },
                { "reason", string.IsNullOrEmpty(reason) ? ReasonNone : reason },
                { "days_left", daysLeft.ToString(CultureInfo.InvariantCulture) },
            };
        }

        /// <summary>Какой вид отдать в телеметрию: оконченная пробная или платная,
        /// последний день пробной, последние сутки платной или платная скоро.</summary>
        public static string TelemetryKind(ServiceNotice notice, DateTime nowUtc)
        {
            if (notice.Kind == ServiceNoticeKind.SubscriptionEnded)
            {
                return notice.Trial ? "trial_ended" : "paid_ended";
            }
            // An expiring trial is always "trial_last_day", whatever the hours left.
            if (notice.Trial) return "trial_last_day";
            int hours = HoursLeft(notice.AccessUntilUtc, nowUtc);
            // 24 is inclusive: 23.5 h rounds to 24 and counts as last day, while 24.01 h rounds to
            // 25 and is "paid_soon". An unknown end (-1) is "paid_soon", and a passed end (0) is
            // "paid_last_day".
            return hours >= 0 && hours <= 24 ? "paid_last_day" : "paid_soon";
        }

        /// <summary>Заголовок карточки.</summary>
        public static string Title(ServiceNotice notice, DateTime nowUtc)
        {
            if (notice.Kind == ServiceNoticeKind.SubscriptionEnded)
            {
                return notice.Trial ? TrialEndedTitle : EndedTitle;
            }

            string when = When(HoursLeft(notice.AccessUntilUtc, nowUtc));
            // Trial is checked before Autorenew, so a trial with autorenew still gets the trial
            // wording.
            if (notice.Trial) return "Пробный период заканчивается " + when;
            if (!notice.Autorenew) return "Подписка заканчивается " + when + " — продлите";
            return "Подписка продлится " + when;
        }

        /// <summary>Тело. Подписка с автопродлением «продлите» не требует;
        /// у пробного периода разбирают не Autorenew, а Trial.</summary>
        public static string Body(ServiceNotice notice)
        {
            if (notice.Kind == ServiceNoticeKind.SubscriptionEnded)
            {
                return notice.Trial ? TrialEndedBody : EndedBody;
            }
            if (notice.Trial) return TrialExpiringBody;
            return notice.Autorenew ? ExpiringAutorenewBody : ExpiringBody;
        }

        /// <summary>Строка про подписку под статусом в «Обзоре» — та же мысль, короче.
        /// null — строки не нужно: подписка не истекает или срок уже прошёл.</summary>
        public static string StripLine(ServiceNotice notice, DateTime nowUtc)
        {
            if (notice == null || notice.Kind != ServiceNoticeKind.SubscriptionExpiring) return null;
            int hours = HoursLeft(notice.AccessUntilUtc, nowUtc);
            // Hides the line once access has ended. An unknown end still shows a line, reading
            // "скоро".
            if (hours == 0 && notice.AccessUntilUtc.HasValue
                && notice.AccessUntilUtc.Value <= nowUtc) return null;
            string when = When(hours);
            if (notice.Trial) return "Заканчивается " + when + " — выберите тариф";
            if (!notice.Autorenew) return "Заканчивается " + when + " — продлите";
            return "Продлится " + when;
        }

        /// <summary>Остаток словами: неизвестен, меньше часа или число часов.</summary>
        public static string When(int hoursLeft)
        {
            if (hoursLeft < 0) return WhenUnknown;            // Срок неизвестен.
            if (hoursLeft == 0) return WhenUnderHour;         // Истекает совсем скоро.
            // Hours are written with invariant digits: 5 gives "через 5 ч".
            return "через " + hoursLeft.ToString(CultureInfo.InvariantCulture) + " ч";
        }

        /// <summary>Все видимые пользователю тексты карточек — для проверки текстов.</summary>
        public static IEnumerable<string> AllVisibleTexts(DateTime nowUtc)
        {
            // Samples cover every branch of Title, Body and StripLine. The one that ended five
            // minutes ago yields no strip line, and the ended samples never do.
            var samples = new[]
            {
                new ServiceNotice { Kind = ServiceNoticeKind.SubscriptionExpiring,
                    AccessUntilUtc = nowUtc.AddHours(3) },
                new ServiceNotice { Kind = ServiceNoticeKind.SubscriptionExpiring, Autorenew = true,
                    AccessUntilUtc = nowUtc.AddHours(3) },
                new ServiceNotice { Kind = ServiceNoticeKind.SubscriptionExpiring, Trial = true,
                    AccessUntilUtc = nowUtc.AddHours(3) },
                new ServiceNotice { Kind = ServiceNoticeKind.SubscriptionExpiring, AccessUntilUtc = null },
                new ServiceNotice { Kind = ServiceNoticeKind.SubscriptionExpiring, Autorenew = true,
                    AccessUntilUtc = nowUtc.AddMinutes(-5) },
                new ServiceNotice { Kind = ServiceNoticeKind.SubscriptionEnded,
                    AccessUntilUtc = nowUtc.AddDays(-2) },
                new ServiceNotice { Kind = ServiceNoticeKind.SubscriptionEnded, Trial = true,
                    AccessUntilUtc = nowUtc.AddDays(-2) },
            };
            foreach (ServiceNotice sample in samples)
            {
                yield return Title(sample, nowUtc);
                yield return Body(sample);
                string strip = StripLine(sample, nowUtc);
                if (strip != null) yield return strip;
            }
        }
    }
}
