using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Идентичность установки: install_id (uuid v4) и, у установки по рекламной ссылке,
    /// install_token. Без токена установка органическая.
    /// </summary>
    internal sealed class AttributionIdentity
    {
        public AttributionIdentity(string installId, string installToken)
        {
            InstallId = installId;
            // An empty token becomes null, so null alone marks an organic install.
            InstallToken = string.IsNullOrEmpty(installToken) ? null : installToken;
        }

        public string InstallId { get; private set; }
        public string InstallToken { get; private set; }
    }

    /// <summary>Что о программе уходит с first_open и событиями: сборка, архитектура, версия, система.</summary>
    public sealed class AttributionFirstOpenContext
    {
        private const int MaxChars = 128;

        public AttributionFirstOpenContext(string build, string arch, string version, string os)
        {
            Build = Clip(build);
            Arch = Clip(arch);
            Version = Clip(version);
            Os = Clip(os);
        }

        public string Build { get; private set; }
        public string Arch { get; private set; }
        public string Version { get; private set; }
        public string Os { get; private set; }

        private static string Clip(string value)
        {
            if (value == null)
            {
                // Null becomes an empty string, so the context fields are never null on the wire
                // or on disk.
                return string.Empty;
            }
            string t = value.Trim();
            // The value is trimmed first and then cut, so a 200-character value keeps its first
            // 128 characters.
            return t.Length <= MaxChars ? t : t.Substring(0, MaxChars);
        }
    }

    /// <summary>
    /// Первый запуск установки. Записывается локально до любой сети и отправляется
    /// целиком из записи, с тем же event_id при каждом повторе.
    /// </summary>
    internal sealed class AttributionFirstOpenEvent
    {
        public AttributionFirstOpenEvent(string eventId, DateTime occurredAtClient,
            AttributionIdentity identity, AttributionFirstOpenContext context)
        {
            EventId = eventId;
            // An Unspecified time is relabelled as UTC rather than converted, so callers must pass
            // either UTC or a Local-kind value.
            OccurredAtClient = AttributionTime.AsUtc(occurredAtClient);
            Identity = identity ?? throw new ArgumentNullException("identity");
            Context = context ?? throw new ArgumentNullException("context");
        }

        public string EventId { get; private set; }
        public DateTime OccurredAtClient { get; private set; }
        public AttributionIdentity Identity { get; private set; }
        public AttributionFirstOpenContext Context { get; private set; }
    }

    /// <summary>
    /// Событие приложения из белого списка (<see cref="AttributionEventNames"/>) с правилами
    /// дедупликации; события акций обязательно несут id кампании.
    /// </summary>
    internal sealed class AttributionAppEvent
    {
        private const int MaxCampaignIdChars = 128;

        private sealed class Rules
        {
            public Rules(AttributionEventDedup dedup, bool paired)
            {
                Dedup = dedup;
                Paired = paired;
            }

            public readonly AttributionEventDedup Dedup;
            public readonly bool Paired;
        }

        // Белый список: имя → дедупликация и нужна ли кампания (paired).
        private static readonly Dictionary<string, Rules> Whitelist =
            new Dictionary<string, Rules>(StringComparer.Ordinal)
            {
                { AttributionEventNames.InstallCompleted, new Rules(AttributionEventDedup.OncePerInstall, false) },
                { AttributionEventNames.AppActive, new Rules(AttributionEventDedup.OncePerUtcDay, false) },
                { AttributionEventNames.ConnectionSuccess, new Rules(AttributionEventDedup.OncePerUtcDay, false) },
                { AttributionEventNames.PlansViewed, new Rules(AttributionEventDedup.OncePerUtcDay, false) },
                { AttributionEventNames.CheckoutStarted, new Rules(AttributionEventDedup.PerOccurrence, false) },
                { AttributionEventNames.OfferShown, new Rules(AttributionEventDedup.OncePerUtcDayPerCampaign, true) },
                { AttributionEventNames.OfferAccepted, new Rules(AttributionEventDedup.PerOccurrence, true) },
                { AttributionEventNames.OfferDismissed, new Rules(AttributionEventDedup.OncePerUtcDayPerCampaign, true) },
            };

        public AttributionAppEvent(string eventId, string eventName, DateTime occurredAtClient,
            AttributionIdentity identity, AttributionFirstOpenContext context, string campaignId)
        {
            EventId = eventId;
            EventName = eventName;
            OccurredAtClient = AttributionTime.AsUtc(occurredAtClient);
            Identity = identity ?? throw new ArgumentNullException("identity");
            Context = context ?? throw new ArgumentNullException("context");
            // The constructor does not check the whitelist or campaign rules. IsSupported is the
            // only place that checks them.
            CampaignId = string.IsNullOrEmpty(campaignId) ? null : campaignId.Trim();
        }

        public string EventId { get; private set; }
        public string EventName { get; private set; }
        public DateTime OccurredAtClient { get; private set; }
        public AttributionIdentity Identity { get; private set; }
        public AttributionFirstOpenContext Context { get; private set; }

        /// <summary>Кампания акции; null у событий без кампании.</summary>
        public string CampaignId { get; private set; }

        /// <summary>Правила события из белого списка; false — имя неизвестно.</summary>
        public static bool TryGetRules(string eventName, out AttributionEventDedup dedup, out bool paired)
        {
            Rules rules;
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            if (eventName != null && Whitelist.TryGetValue(eventName, out rules))
            {
                dedup = rules.Dedup;
                paired = rules.Paired;
                return true;
            }
            // These out values only fill the out parameters. A false return means the name is not
            // whitelisted.
            dedup = AttributionEventDedup.PerOccurrence;
            paired = false;
            return false;
        }

        /// <summary>
        /// Событие из белого списка, и кампания ровно там, где её требуют правила:
        /// у событий акций — непустая и без пробелов, у прочих — никакой.
        /// </summary>
        public static bool IsSupported(string eventName, string campaignId)
        {
            AttributionEventDedup dedup;
            bool paired;
            if (string.IsNullOrEmpty(eventName) || !TryGetRules(eventName, out dedup, out paired))
            {
                return false;
            }
            string campaign = campaignId == null ? string.Empty : campaignId.Trim();
            if (!paired)
            {
                // An unpaired event accepts only null, empty or all-whitespace campaign text.
                return campaign.Length == 0;
            }
            // A paired event needs a campaign of 1 to 128 characters after trimming, with no inner
            // whitespace or control characters. For example, "spring 2" is rejected for its space.
            if (campaign.Length == 0 || campaign.Length > MaxCampaignIdChars)
            {
                return false;
            }
            foreach (char ch in campaign)
            {
                if (char.IsWhiteSpace(ch) || char.IsControl(ch))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Слот дедупликации события: один event_id и время на слот. <see cref="Day"/> — UTC-день
    /// (<c>yyyy-MM-dd</c>) слота; null — слот бессрочный.
    /// </summary>
    internal sealed class AttributionAppEventSlot
    {
        public AttributionAppEventSlot(string eventId, DateTime occurredAtClient, string day, bool done)
        {
            EventId = eventId;
            OccurredAtClient = AttributionTime.AsUtc(occurredAtClient);
            Day = string.IsNullOrEmpty(day) ? null : day;
            Done = done;
        }

        public string EventId { get; private set; }
        public DateTime OccurredAtClient { get; private set; }
        public string Day { get; private set; }

        /// <summary>Сервер дал окончательный ответ: повторно не отправлять.</summary>
        public bool Done { get; private set; }

        public AttributionAppEventSlot AsDone()
        {
            // The slot is immutable, so marking it done produces a copy that keeps the same
            // event_id, time and day.
            return new AttributionAppEventSlot(EventId, OccurredAtClient, Day, true);
        }
    }

    /// <summary>
    /// Ответ сервера атрибуции на одну отправку. <see cref="Terminal"/> — повторять не нужно
    /// (принято или отказано навсегда); иначе повтор не раньше <see cref="RetryAfterSeconds"/>.
    /// </summary>
    internal sealed class AttributionDelivery
    {
        public AttributionDelivery(AttributionDeliveryKind kind, string reason, int retryAfterSeconds,
            bool? attributed, bool? duplicate)
        {
            Kind = kind;
            // An empty reason is logged as "unknown", so Reason is never null or empty.
            Reason = string.IsNullOrEmpty(reason) ? "unknown" : reason;
            // A negative delay is clamped to 0, meaning no wait is requested.
            RetryAfterSeconds = retryAfterSeconds < 0 ? 0 : retryAfterSeconds;
            Attributed = attributed;
            Duplicate = duplicate;
        }

        public AttributionDeliveryKind Kind { get; private set; }

        /// <summary>Короткий код исхода для журнала (<c>accepted</c>, <c>network_error</c>, код сервера…).</summary>
        public string Reason { get; private set; }

        public int RetryAfterSeconds { get; private set; }

        /// <summary>Сервер связал установку с рекламным переходом; null — не сообщил.</summary>
        public bool? Attributed { get; private set; }

        /// <summary>Сервер уже видел это событие; null — не сообщил.</summary>
        public bool? Duplicate { get; private set; }

        public bool Terminal
        {
            // Every kind except Retry is terminal, so any new enum member stops retries unless it
            // is added here.
            get { return Kind != AttributionDeliveryKind.Retry; }
        }
    }

    /// <summary>Сырой HTTP-ответ для разбора доставки. <see cref="StatusCode"/> 0 — ответа не было.</summary>
    internal sealed class AttributionHttpResponse
    {
        public AttributionHttpResponse(int statusCode, string body, int retryAfterSeconds)
        {
            StatusCode = statusCode;
            // A null body becomes empty, so parsers need not check for null.
            Body = body ?? string.Empty;
            RetryAfterSeconds = retryAfterSeconds < 0 ? 0 : retryAfterSeconds;
        }

        public int StatusCode { get; private set; }
        public string Body { get; private set; }

        /// <summary>Заголовок Retry-After в секундах; 0 — не прислан.</summary>
        public int RetryAfterSeconds { get; private set; }
    }

    /// <summary>Время атрибуции: всё в UTC, на проводе и на диске — ISO-8601 с миллисекундами.</summary>
    internal static class AttributionTime
    {
        /// <summary>
        /// Only Local-kind values are shifted. An Unspecified 12:00 stays 12:00 and is marked UTC,
        /// while a Local 12:00 at UTC+3 becomes 09:00 UTC.
        /// </summary>
        public static DateTime AsUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Local)
            {
                return value.ToUniversalTime();
            }
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        public static string Format(DateTime value)
        {
            // ".fff" truncates ticks below one millisecond, so a Format/Parse round trip can
            // differ from the original by less than 1 ms.
            return AsUtc(value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public static DateTime? Parse(string value)
        {
            DateTime parsed;
            // A string without an offset is read as UTC, and one with an offset is converted to
            // UTC. Null, empty or unparsable input gives null, never an exception.
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }
            return null;
        }
    }
}
