/*
 * Talks to the server's quest endpoints and turns each response into a QuestSnapshot for the
 * screen. Fetch sends a GET with no body; Start and Submit build a JSON body. All three go through
 * Execute, which returns the response text, and Parse then turns that text into a snapshot. Parse
 * walks the quest and participation objects and clips, clamps or maps every value into a bounded
 * form, so unknown or oversized input becomes a "not set" value instead of an error. HTTP failures
 * are thrown as QuestApiException built by ParseFailure, except 401, which goes through
 * TrialApi.ParseError; transport failures use code network_error with status 0. FailureText later
 * turns such an exception into text to show, and the device id is the only instance state that can
 * change after construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    /// <summary>
    /// Клиент акций: загрузка акции, начало участия и отправка отчёта.
    /// Любое решение вычисляется здесь, а экран рисует то, что ему сказали (поле «state»).
    /// </summary>
    public sealed class QuestApi
    {
        /// <summary>
        /// Used by the constructor when baseUrl is null.
        /// </summary>
        public const string DefaultBaseUrl = "https://cydatra.ru";

        /// <summary>
        /// Execute appends these to the base URL, so each needs its leading slash; the constructor
        /// strips the base's trailing slash to match.
        /// </summary>
        public const string QuestPath  = "/app/v1/quest";
        public const string StartPath  = "/app/v1/quest/start";
        public const string SubmitPath = "/app/v1/quest/submit";

        /// <summary>
        /// Character caps passed to Clip for the matching server strings; each value is trimmed and
        /// then cut to at most its cap.
        /// </summary>
        public const int MaxIdChars          = 64;
        public const int MaxTabTitleChars    = 24;
        public const int MaxTitleChars       = 80;
        public const int MaxRewardChars      = 120;
        public const int MaxTextChars        = 4000;
        public const int MaxReviewNoteChars  = 200;
        public const int MaxLinkLabelChars   = 40;
        /// <summary>
        /// Count limits for links and form fields; once a list is full, the remaining array items
        /// are not examined.
        /// </summary>
        public const int MaxLinks            = 4;
        public const int MaxFields           = 8;
        public const int MaxFieldLabelChars  = 80;
        public const int MaxPlaceholderChars = 120;
        public const int MaxMessageChars     = 2000;
        public const int MaxCtaTextChars     = 40;
        public const int MaxStateTextChars   = 200;

        /// <summary>
        /// Scale bounds used by ClampScale; its result is either 0, meaning no scale was given, or
        /// a value in this range.
        /// </summary>
        public const double MinScale = 0.8;
        public const double MaxScale = 1.6;

        /// <summary>
        /// Upper bound for a positive animation repeat count; ClampRepeat maps negative counts to
        /// -1 instead.
        /// </summary>
        public const int MaxAnimRepeat = 60;

        /// <summary>
        /// Limits for ClampMaxLen: a missing value gives 500, anything below 1 gives 1, and
        /// anything above 4000 gives 4000.
        /// </summary>
        public const int DefaultFieldMaxLen = 500;
        public const int MinFieldMaxLen     = 1;
        public const int MaxFieldMaxLen     = 4000;

        /// <summary>
        /// Form field keys are 1 to 32 characters from lowercase ASCII letters, digits and
        /// underscore; ParseFields trims the key before matching.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex(
            "^[a-z0-9_]{1,32}$", RegexOptions.CultureInvariant);

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;

        /// <summary>
        /// The only field that can change after construction; Execute reads it on every request, so
        /// a change through DeviceId applies from the next call.
        /// </summary>
        private string _deviceId;

        /// <summary>
        /// The static constructor runs once before the type is first used, so
        /// SecureTransport.Ensure has run before any request is created.
        /// </summary>
        static QuestApi()
        {
            SecureTransport.Ensure();
        }

        public QuestApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            // Removes the trailing slash so that joining it to a path gives a single slash; a base
            // ending in "/" plus "/app/v1/quest" does not produce "//".
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            // Nulls become empty strings, and Execute leaves out the device and app headers when
            // they are empty.
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            // Used both as the connection timeout and as the read/write timeout, in milliseconds.
            _timeoutMs = timeoutMs;
        }

        public string DeviceId
        {
            get { return _deviceId; }
            // Assigning null stores an empty string, so the field is never null.
            set { _deviceId = value ?? string.Empty; }
        }

        // ----- сеть -------------------------------------------------------------

        public QuestSnapshot Fetch(string clientToken)
        {
            // Parse never throws, so any exception from this call comes from Execute.
            return Parse(Execute("GET", QuestPath, null, clientToken));
        }

        public QuestSnapshot Start(string clientToken, string questId)
        {
            return Parse(Execute("POST", StartPath, BuildStartBody(questId), clientToken));
        }

        public QuestSnapshot Submit(
            string clientToken,
            string questId,
            int attempt,
            IDictionary<string, string> report)
        {
            // attempt is passed on unchanged; BuildSubmitBody raises values below 1 to 1.
            return Parse(Execute("POST", SubmitPath,
                BuildSubmitBody(questId, attempt, report), clientToken));
        }

        // ----- разбор (чистый — тестируется как есть) ---------------------------

        internal static string BuildStartBody(string questId)
        {
            // A null id is sent as an empty JSON string, not left out.
            return "{\"questId\":" + Json.Quote(questId ?? string.Empty) + "}";
        }

        internal static string BuildSubmitBody(string questId, int attempt, IDictionary<string, string> report)
        {
            // Keys are collected and sorted ordinally, so the same report gives the same JSON
            // whatever order the dictionary enumerates in; null and empty keys are dropped.
            var keys = new List<string>();
            if (report != null)
            {
                foreach (var kv in report)
                {
                    if (!string.IsNullOrEmpty(kv.Key))
                    {
                        keys.Add(kv.Key);
                    }
                }
            }
            keys.Sort(StringComparer.Ordinal);

            var sb = new StringBuilder(128);
            sb.Append("{\"questId\":").Append(Json.Quote(questId ?? string.Empty));
            // Any attempt below 1, including 0 and negatives, is sent as 1; for example, attempt 0
            // gives "attempt":1. Invariant culture keeps the number as plain digits.
            sb.Append(",\"attempt\":").Append((attempt < 1 ? 1 : attempt)
                .ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"report\":{");
            for (var i = 0; i < keys.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                // Each key was taken from report above, so the lookup finds it; a null value is
                // sent as an empty string.
                sb.Append(Json.Quote(keys[i])).Append(':').Append(Json.Quote(report[keys[i]] ?? string.Empty));
            }
            // Closes the report object and the outer object; with no usable keys the body ends in
            // "report":{}}.
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>Разбор ТЕЛА ответа. Исключения наружу не выходят.</summary>
        public static QuestSnapshot Parse(string json)
        {
            // This fresh snapshot is returned unchanged when the body does not parse, so an empty
            // or malformed body gives no campaign and no participation.
            var snapshot = new QuestSnapshot();
            Dictionary<string, object> root;
            try
            {
                root = Json.ParseObject(json ?? string.Empty);
            }
            catch (Exception)
            {
                return snapshot;
            }

            // A missing or non-object "quest" gives a null Campaign, while a missing
            // "participation" still gives a QuestParticipation with its default values.
            snapshot.Campaign = ParseCampaign(Child(root, "quest"));
            snapshot.Participation = ParseParticipation(Child(root, "participation"));
            return snapshot;
        }

        private static QuestCampaign ParseCampaign(Dictionary<string, object> quest)
        {
            if (quest == null)
            {
                return null;
            }
            // The id is required: a missing or blank id drops the whole campaign, however complete
            // the other fields are.
            var id = Clip(Json.GetString(quest, "id"), MaxIdChars);
            if (id == null)
            {
                return null;
            }
            // A missing or negative revision becomes 0.
            var rev = Json.GetNullableInt(quest, "rev");
            return new QuestCampaign
            {
                Id = id,
                Rev = rev.HasValue && rev.Value >= 0 ? rev.Value : 0,
                Status = ParseStatus(Json.GetString(quest, "status")),
                Tab = Json.GetBool(quest, "tab", false),
                TabTitle = Clip(Json.GetString(quest, "tabTitle"), MaxTabTitleChars),
                Title = Clip(Json.GetString(quest, "title"), MaxTitleChars),
                Reward = Clip(Json.GetString(quest, "reward"), MaxRewardChars),
                Intro = Clip(Json.GetString(quest, "intro"), MaxTextChars),
                Task = Clip(Json.GetString(quest, "task"), MaxTextChars),
                ReviewNote = Clip(Json.GetString(quest, "reviewNote"), MaxReviewNoteChars),
                Links = ParseLinks(quest),
                Fields = ParseFields(Child(quest, "form")),
                Style = ParseStyle(Child(quest, "style")),
                Cta = ParseCta(Child(quest, "cta")),
                EndsAtUtc = ParseTimestamp(Json.GetString(quest, "endsAt")),
                Badge = ParseBadge(Json.GetString(quest, "tabBadge")),
                SlotsLeft = ParseSlots(Json.GetNullableInt(quest, "slotsLeft")),
                IntroRich = Clip(Json.GetString(quest, "introRich"), MaxTextChars),
                TaskRich = Clip(Json.GetString(quest, "taskRich"), MaxTextChars),
                Texts = ParseTexts(Child(quest, "texts")),
            };
        }

        /// <summary>
        /// Тексты заявки с сервера: только известные ключи; пустые и неизвестные
        /// не принимаются.
        /// </summary>
        private static Dictionary<string, string> ParseTexts(Dictionary<string, object> texts)
        {
            // Returns an empty dictionary rather than null when "texts" is absent, so callers can
            // look up keys without a null check.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (texts == null)
            {
                return result;
            }
            var keys = new[]
            {
                "queued", "approved", "rejected",
                "formEmpty", "paused",
            };
            foreach (var key in keys)
            {
                // Each value is trimmed and cut to 200 characters; a blank value leaves its key
                // absent rather than mapping it to an empty string.
                var text = Clip(Json.GetString(texts, key), MaxStateTextChars);
                if (text != null)
                {
                    result[key] = text;
                }
            }
            return result;
        }

        // ----- оформление (`QuestStyle`) ----------------------------------------

        private static QuestStyle ParseStyle(Dictionary<string, object> style)
        {
            // When "style" is absent, the parts keep QuestStyle's own defaults. When it is
            // present, each of the four parts gets a QuestPartStyle even if that part is missing.
            var result = new QuestStyle();
            if (style == null)
            {
                return result;
            }
            result.Title = ParsePartStyle(Child(style, "title"));
            result.Reward = ParsePartStyle(Child(style, "reward"));
            result.Intro = ParsePartStyle(Child(style, "intro"));
            result.Task = ParsePartStyle(Child(style, "task"));
            return result;
        }

        private static QuestPartStyle ParsePartStyle(Dictionary<string, object> part)
        {
            var result = new QuestPartStyle();
            if (part == null)
            {
                return result;
            }
            // Every property has its own "not set" value: -1 for colours, None for size, weight
            // and align, and 0 for scale.
            result.Color = ParseColor(Json.GetString(part, "color"));
            result.Bg = ParseColor(Json.GetString(part, "bg"));
            result.Accent = ParseColor(Json.GetString(part, "accent"));
            result.Size = ParseTextSize(Json.GetString(part, "size"));
            result.Scale = ClampScale(Json.GetNullableDouble(part, "scale"));
            result.Weight = ParseWeight(Json.GetString(part, "weight"));
            result.Align = ParseAlign(Json.GetString(part, "align"));
            return result;
        }

        private static QuestCta ParseCta(Dictionary<string, object> cta)
        {
            // Unlike ParseCtaStyle, this never returns null, although Start or Submit inside it
            // may be null.
            var result = new QuestCta();
            if (cta == null)
            {
                return result;
            }
            result.Start = ParseCtaStyle(Child(cta, "start"));
            result.Submit = ParseCtaStyle(Child(cta, "submit"));
            return result;
        }

        private static QuestCtaStyle ParseCtaStyle(Dictionary<string, object> obj)
        {
            if (obj == null)
            {
                return null;
            }
            // Only the exact string "lg" selects the large size; anything else, including a
            // missing value, gives medium.
            var style = new QuestCtaStyle
            {
                Text = Clip(Json.GetString(obj, "text"), MaxCtaTextChars),
                Bg = ParseColor(Json.GetString(obj, "bg")),
                Fg = ParseColor(Json.GetString(obj, "fg")),
                Kind = ParseCtaKind(Json.GetString(obj, "kind")),
                Size = string.Equals(Json.GetString(obj, "size"), "lg", StringComparison.Ordinal)
                    ? QuestCtaSize.Lg : QuestCtaSize.Md,
                Anim = ParseAnim(Json.GetString(obj, "anim")),
                Speed = ParseAnimSpeed(Json.GetString(obj, "animSpeed")),
                Repeat = ClampRepeat(Json.GetNullableInt(obj, "animRepeat")),
            };
            // A style that reports IsEmpty is dropped, so the caller gets null, the same as when
            // the object is absent.
            return style.IsEmpty ? null : style;
        }

        /// <summary>
        /// Ровно `#RRGGBB` (hex → 0..0xFFFFFF); всё остальное → -1 (цвета нет).
        /// </summary>
        public static int ParseColor(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }
            var s = value.Trim();
            // Length 7 means "#" plus six characters, so short forms such as "#fff" and
            // eight-digit forms with alpha are rejected.
            if (s.Length != 7 || s[0] != '#')
            {
                return -1;
            }
            int rgb;
            // The six characters are read as one hex integer; for example, "#1A2B3C" gives
            // 0x1A2B3C, which is 1715004.
            if (!int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
            {
                return -1;
            }
            return rgb >= 0 && rgb <= 0xFFFFFF ? rgb : -1;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "LG" or a missing value gives None.
        /// </summary>
        public static QuestTextSize ParseTextSize(string value)
        {
            switch (value)
            {
                case "sm": return QuestTextSize.Sm;
                case "md": return QuestTextSize.Md;
                case "lg": return QuestTextSize.Lg;
                case "xl": return QuestTextSize.Xl;
                default: return QuestTextSize.None;
            }
        }

        public static QuestWeight ParseWeight(string value)
        {
            switch (value)
            {
                case "normal": return QuestWeight.Normal;
                case "medium": return QuestWeight.Medium;
                case "bold": return QuestWeight.Bold;
                default: return QuestWeight.None;
            }
        }

        public static QuestAlign ParseAlign(string value)
        {
            switch (value)
            {
                case "left": return QuestAlign.Left;
                case "center": return QuestAlign.Center;
                default: return QuestAlign.None;
            }
        }

        /// <summary>
        /// Базовый вид кнопки — <see cref="QuestCtaKind.Filled"/>, значит отсутствующий
        /// или чужой `kind` = <c>filled</c>.
        /// </summary>
        public static QuestCtaKind ParseCtaKind(string value)
        {
            switch (value)
            {
                case "tonal": return QuestCtaKind.Tonal;
                case "outlined": return QuestCtaKind.Outlined;
                default: return QuestCtaKind.Filled;
            }
        }

        public static QuestAnim ParseAnim(string value)
        {
            switch (value)
            {
                case "pulse": return QuestAnim.Pulse;
                case "glow": return QuestAnim.Glow;
                case "shine": return QuestAnim.Shine;
                default: return QuestAnim.None;
            }
        }

        /// <summary>
        /// Отсутствующее или незнакомое значение — <c>normal</c>.
        /// </summary>
        public static QuestAnimSpeed ParseAnimSpeed(string value)
        {
            switch (value)
            {
                case "slow": return QuestAnimSpeed.Slow;
                case "fast": return QuestAnimSpeed.Fast;
                default: return QuestAnimSpeed.Normal;
            }
        }

        /// <summary>
        /// The wire value "new" maps to Fresh; anything else gives None.
        /// </summary>
        public static QuestBadgeKind ParseBadge(string value)
        {
            switch (value)
            {
                case "dot": return QuestBadgeKind.Dot;
                case "new": return QuestBadgeKind.Fresh;
                default: return QuestBadgeKind.None;
            }
        }

        /// <summary>«0.8…1.6; нет значения или ≤ 0 → 0 (дефолт)».</summary>
        public static double ClampScale(double? value)
        {
            // Examples: 0.5 gives 0.8, 1.2 stays 1.2, 2.0 gives 1.6, and NaN, 0 or -1 give 0.
            if (!value.HasValue || double.IsNaN(value.Value) || value.Value <= 0)
            {
                return 0;
            }
            if (value.Value < MinScale)
            {
                return MinScale;
            }
            return value.Value > MaxScale ? MaxScale : value.Value;
        }

        /// <summary>
        /// «отсутствует → 0; отрицательное → -1 (бесконечно); положительное ≤ 60».
        /// </summary>
        public static int ClampRepeat(int? value)
        {
            // Examples: 5 stays 5, 100 gives 60, -3 gives -1, and a missing value gives 0.
            if (!value.HasValue)
            {
                return 0;
            }
            if (value.Value < 0)
            {
                return -1;
            }
            return value.Value <= MaxAnimRepeat ? value.Value : MaxAnimRepeat;
        }

        public static int ParseSlots(int? value)
        {
            // A missing or negative count becomes -1, while 0 is kept, so a reported zero stays
            // distinct from "not reported".
            return !value.HasValue || value.Value < 0 ? -1 : value.Value;
        }

        public static QuestStatus ParseStatus(string status)
        {
            // Only "active" and "ended" are recognised; any other value, including a missing one,
            // counts as Paused.
            if (string.Equals(status, "active", StringComparison.Ordinal))
            {
                return QuestStatus.Active;
            }
            return string.Equals(status, "ended", StringComparison.Ordinal)
                ? QuestStatus.Ended
                : QuestStatus.Paused;
        }

        /// <summary>
        /// Unknown or missing states map to Unknown; StateWire maps the other way for the log.
        /// </summary>
        public static QuestState ParseState(string state)
        {
            switch (state)
            {
                case "available": return QuestState.Available;
                case "started": return QuestState.Started;
                case "submitted": return QuestState.Submitted;
                case "approved": return QuestState.Approved;
                case "rejected": return QuestState.Rejected;
                default: return QuestState.Unknown;
            }
        }

        private static List<QuestLink> ParseLinks(Dictionary<string, object> quest)
        {
            var result = new List<QuestLink>();
            object raw;
            if (quest == null || !quest.TryGetValue("links", out raw))
            {
                return result;
            }
            // A "links" value that is not an array is ignored entirely.
            var array = raw as List<object>;
            if (array == null)
            {
                return result;
            }
            // Stops once four links have been accepted; skipped entries do not count toward the
            // limit.
            for (var i = 0; i < array.Count && result.Count < MaxLinks; i++)
            {
                var item = array[i] as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                // The URL is trimmed before it is checked and stored, so the stored link has no
                // surrounding whitespace.
                var url = (Json.GetString(item, "url") ?? string.Empty).Trim();
                if (!IsHttpsUrl(url))
                {
                    continue;                               // кривая ссылка НЕ кладётся
                }
                // A link also needs a non-blank label, which is cut to 40 characters.
                var label = Clip(Json.GetString(item, "label"), MaxLinkLabelChars);
                if (label == null)
                {
                    continue;
                }
                result.Add(new QuestLink { Label = label, Url = url });
            }
            return result;
        }

        public static bool IsHttpsUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }
            // The scheme check ignores case and the URI must have a host; for example, an http
            // link or a relative path returns false.
            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(uri.Host);
        }

        private static List<QuestField> ParseFields(Dictionary<string, object> form)
        {
            var result = new List<QuestField>();
            object raw;
            if (form == null || !form.TryGetValue("fields", out raw))
            {
                return result;
            }
            var array = raw as List<object>;
            if (array == null)
            {
                return result;
            }
            // Records accepted keys so that only the first valid entry for a key is kept. The key
            // is recorded only after the label check, so a duplicate whose label is blank does not
            // block a later valid entry.
            var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            for (var i = 0; i < array.Count && result.Count < MaxFields; i++)
            {
                var item = array[i] as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                // Keys are trimmed before matching, so " name " is accepted as "name", while
                // "Name" fails because of the uppercase letter.
                var key = (Json.GetString(item, "key") ?? string.Empty).Trim();
                if (!KeyPattern.IsMatch(key) || seen.ContainsKey(key))
                {
                    continue;
                }
                var label = Clip(Json.GetString(item, "label"), MaxFieldLabelChars);
                if (label == null)
                {
                    continue;
                }
                seen[key] = true;
                result.Add(new QuestField
                {
                    Key = key,
                    Kind = ParseFieldKind(Json.GetString(item, "kind")),
                    Label = label,
                    Required = Json.GetBool(item, "required", false),
                    Placeholder = Clip(Json.GetString(item, "placeholder"), MaxPlaceholderChars),
                    MaxLen = ClampMaxLen(Json.GetNullableInt(item, "maxLen")),
                });
            }
            return result;
        }

        /// <summary>
        /// Неизвестный вид поля → <c>text</c>.
        /// </summary>
        public static QuestFieldKind ParseFieldKind(string kind)
        {
            // The match is exact and case-sensitive, so "URL" falls through to Text.
            if (string.Equals(kind, "url", StringComparison.Ordinal))
            {
                return QuestFieldKind.Url;
            }
            return string.Equals(kind, "multiline", StringComparison.Ordinal)
                ? QuestFieldKind.Multiline
                : QuestFieldKind.Text;
        }

        /// <summary>
        /// «1…4000; отсутствует → 500» (`DefaultFieldMaxLen`).
        /// </summary>
        public static int ClampMaxLen(int? value)
        {
            // Examples: 0 gives 1, 250 stays 250, and 10000 gives 4000.
            if (!value.HasValue)
            {
                return DefaultFieldMaxLen;
            }
            if (value.Value < MinFieldMaxLen)
            {
                return MinFieldMaxLen;
            }
            return value.Value <= MaxFieldMaxLen ? value.Value : MaxFieldMaxLen;
        }

        private static QuestParticipation ParseParticipation(Dictionary<string, object> node)
        {
            var result = new QuestParticipation();
            if (node == null)
            {
                return result;
            }
            result.State = ParseState(Json.GetString(node, "state"));
            var attempt = Json.GetNullableInt(node, "attempt");
            // A missing, zero or negative attempt becomes 1, the same floor BuildSubmitBody uses
            // when sending.
            result.Attempt = attempt.HasValue && attempt.Value >= 1 ? attempt.Value : 1;
            result.StartedAtUtc = ParseTimestamp(Json.GetString(node, "startedAt"));
            result.SubmittedAtUtc = ParseTimestamp(Json.GetString(node, "submittedAt"));
            result.ReviewedAtUtc = ParseTimestamp(Json.GetString(node, "reviewedAt"));
            result.Report = ParseReport(Child(node, "report"));
            result.Message = Clip(Json.GetString(node, "message"), MaxMessageChars);

            // RewardDays and RewardUntilUtc are set only when a reward object is present;
            // otherwise they keep their defaults.
            var reward = Child(node, "reward");
            if (reward != null)
            {
                var days = Json.GetNullableInt(reward, "days");
                // Days that are zero or negative become 0.
                result.RewardDays = days.HasValue && days.Value > 0 ? days.Value : 0;
                result.RewardUntilUtc = ParseTimestamp(Json.GetString(reward, "until"));
            }
            return result;
        }

        private static Dictionary<string, string> ParseReport(Dictionary<string, object> node)
        {
            // Returns null rather than an empty dictionary when there is nothing to show, unlike
            // ParseTexts.
            if (node == null || node.Count == 0)
            {
                return null;
            }
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in node)
            {
                if (string.IsNullOrEmpty(kv.Key))
                {
                    continue;
                }
                // Values come through GetScalarString, and entries for which it returns null are
                // left out; values are not clipped here.
                var value = Json.GetScalarString(node, kv.Key);
                if (value != null)
                {
                    result[kv.Key] = value;
                }
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Отметка времени сервера — ISO-8601, в памяти в UTC. Битое значение — <c>null</c>.
        /// </summary>
        public static DateTime? ParseTimestamp(string value)
        {
            DateTime parsed;
            // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
            // converts one with an offset; for example, a value ending in +03:00 is moved back
            // three hours.
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(
                value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                // Makes sure the returned value's Kind is Utc.
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }
            return null;
        }

        /// <summary>
        /// Строка журнала по снимку: состояние, попытка, ревизия, вкладка и статус.
        /// </summary>
        public static string LogLine(QuestSnapshot snapshot)
        {
            // A null snapshot or part is written as a placeholder; an empty snapshot gives "quest
            // state=unknown attempt=0 rev=- tab=0 status=none". Attempt 0 shows only when
            // participation is null, because parsed attempts are at least 1.
            var campaign = snapshot == null ? null : snapshot.Campaign;
            var participation = snapshot == null ? null : snapshot.Participation;
            var state = participation == null ? QuestState.Unknown : participation.State;
            var attempt = participation == null ? 0 : participation.Attempt;
            return "quest state=" + StateWire(state)
                + " attempt=" + attempt.ToString(CultureInfo.InvariantCulture)
                + " rev=" + (campaign == null ? "-"
                    : campaign.Rev.ToString(CultureInfo.InvariantCulture))
                + " tab=" + ((campaign != null && campaign.Tab) ? "1" : "0")
                + " status=" + (campaign == null ? "none" : StatusWire(campaign.Status));
        }

        public static string StateWire(QuestState state)
        {
            switch (state)
            {
                case QuestState.Available: return "available";
                case QuestState.Started: return "started";
                case QuestState.Submitted: return "submitted";
                case QuestState.Approved: return "approved";
                case QuestState.Rejected: return "rejected";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Paused also stands for any status ParseStatus did not recognise, because it maps those
        /// to Paused.
        /// </summary>
        public static string StatusWire(QuestStatus status)
        {
            switch (status)
            {
                case QuestStatus.Active: return "active";
                case QuestStatus.Ended: return "ended";
                default: return "paused";
            }
        }

        /// <summary>
        /// Текст ошибки для показа — НИКОГДА не пустой. Сырой код ошибки сервера
        /// наружу не идёт.
        /// </summary>
        public static string FailureText(QuestApiException error)
        {
            if (error == null)
            {
                return UnknownFailureText;
            }
            // A message supplied by the server takes priority over every text based on the code.
            if (!string.IsNullOrEmpty(error.ServerMessage))
            {
                return error.ServerMessage;
            }
            switch (error.Code)
            {
                case "network_error":
                    return "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.";
                case "email_required":
                    return "Чтобы участвовать, подтвердите почту в аккаунте.";
                case "quest_not_found":
                    return "Этой акции больше нет.";
                case "quest_not_active":
                    return "Акция сейчас не идёт.";
                case "state_conflict":
                    return "Заявка уже в другом состоянии — экран обновлён.";
                case "already_rewarded":
                    return "Награда за эту акцию уже выдана.";
                case "validation":
                    return "Проверьте поля отчёта.";
                // For unlisted codes the HTTP status decides: 429 gives the rate-limit text, 5xx
                // or 0 (no response) gives the retry text, and anything else gives
                // UnknownFailureText.
                default:
                    if (error.Status == 429)
                    {
                        return "Слишком часто — попробуйте через минуту.";
                    }
                    if (error.Status >= 500 || error.Status == 0)
                    {
                        return "Не удалось отправить. Попробуйте ещё раз.";
                    }
                    return UnknownFailureText;
            }
        }

        public const string UnknownFailureText = "Не получилось, попробуйте позже";

        internal static QuestApiException ParseFailure(int status, string body)
        {
            // This default stays when the body supplies no code; for example, status 503 with a
            // non-JSON body gives code "http_503".
            var code = "http_" + status.ToString(CultureInfo.InvariantCulture);
            string serverMessage = null;
            Dictionary<string, string> fields = null;
            string state = null;

            try
            {
                var root = Json.ParseObject(body ?? string.Empty);
                // "error" takes priority over "code", and "message" over "detail"; an empty or
                // missing value keeps the default.
                var raw = Json.GetString(root, "error") ?? Json.GetString(root, "code");
                if (!string.IsNullOrEmpty(raw))
                {
                    code = raw.Trim();
                }
                serverMessage = Clip(Json.GetString(root, "message") ?? Json.GetString(root, "detail"),
                    MaxMessageChars);
                // The state is cut using the id cap.
                state = Clip(Json.GetString(root, "state"), MaxIdChars);
                var rawFields = Child(root, "fields");
                if (rawFields != null)
                {
                    fields = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var kv in rawFields)
                    {
                        // Entries with an empty key or an empty value are dropped; if all are
                        // dropped, fields becomes null rather than an empty dictionary.
                        var value = Json.GetScalarString(rawFields, kv.Key);
                        if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(value))
                        {
                            fields[kv.Key] = value;
                        }
                    }
                    if (fields.Count == 0)
                    {
                        fields = null;
                    }
                }
            }
            catch (Exception)
            {
                // тело не JSON — останется только код
            }
            // The exception is returned, not thrown; Execute throws it.
            return new QuestApiException(status, code, serverMessage, fields, state, null);
        }

        private string Execute(string method, string path, string jsonBody, string clientToken)
        {
            // Headers are set from the current fields on each call, so a DeviceId change applies
            // to the next request.
            var request = ApiHttp.CreateRequest(_baseUrl + path);
            request.Method = method;
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;

            if (!string.IsNullOrEmpty(_deviceId))
            {
                request.Headers["x-hwid"] = _deviceId;
            }
            if (!string.IsNullOrEmpty(_appTag))
            {
                request.Headers["X-Ion-App"] = _appTag;
            }
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(clientToken))
            {
                // The token is sent as a Bearer token only when it is non-empty; Fetch, Start and
                // Submit pass it on unchanged.
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + clientToken;
            }

            if (jsonBody != null)
            {
                request.ContentType = "application/json";
                // ContentLength must be the UTF-8 byte count, not the character count; for
                // example, five Cyrillic letters take ten bytes.
                var bytes = Encoding.UTF8.GetBytes(jsonBody);
                request.ContentLength = bytes.Length;
                try
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (WebException webEx)
                {
                    // A failure while writing the body is reported as network_error with status 0,
                    // before any response is read.
                    throw new QuestApiException(0, "network_error", null, null, null, webEx);
                }
                catch (IOException ioEx)
                {
                    throw new QuestApiException(0, "network_error", null, null, null, ioEx);
                }
            }
            else if (method != "GET")
            {
                request.ContentLength = 0;
            }

            try
            {
                using (var response = ApiHttp.GetResponse(request))
                {
                    return ReadBody(response);
                }
            }
            catch (WebException webEx)
            {
                // A WebException with no HTTP response, such as a failed connection or a timeout,
                // becomes network_error.
                var response = webEx.Response as HttpWebResponse;
                if (response == null)
                {
                    throw new QuestApiException(0, "network_error", null, null, null, webEx);
                }
                using (response)
                {
                    // For error statuses the response comes on the WebException, so its status and
                    // body are read here and disposed afterwards.
                    var status = (int)response.StatusCode;
                    string body;
                    try
                    {
                        body = ReadBody(response);
                    }
                    catch (Exception)
                    {
                        // If the error body cannot be read, the status description is used in its
                        // place; ParseFailure then usually falls back to the http_<status> code.
                        body = response.StatusDescription;
                    }
                    // 401 — тот же путь, что у триала.
                    if (status == 401)
                    {
                        throw TrialApi.ParseError(status, body);
                    }
                    throw ParseFailure(status, body);
                }
            }
            catch (IOException ioEx)
            {
                // An IOException while reading a successful response also becomes network_error.
                throw new QuestApiException(0, "network_error", null, null, null, ioEx);
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            // A null stream gives an empty body, which Parse turns into an empty snapshot.
            var stream = response.GetResponseStream();
            if (stream == null)
            {
                return string.Empty;
            }
            using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Dictionary<string, object> Child(Dictionary<string, object> obj, string key)
        {
            object raw;
            // Returns null when obj is null, when the key is missing, or when the value is not a
            // JSON object, so callers treat all three the same way.
            return obj != null && obj.TryGetValue(key, out raw) ? raw as Dictionary<string, object> : null;
        }

        private static string Clip(string value, int max)
        {
            if (value == null)
            {
                return null;
            }
            var t = value.Trim();
            if (t.Length == 0)
            {
                return null;
            }
            // Trims the value, treats blank text as absent, and trims again after cutting; for
            // example, "abc def" with max 4 is cut to "abc " and returned as "abc".
            return t.Length <= max ? t : t.Substring(0, max).TrimEnd();
        }
    }
}
