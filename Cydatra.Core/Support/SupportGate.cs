using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// Приём сообщений в поддержку: открыт или закрыт (профилактика, праздник), с объяснением
    /// для экрана чата. Приходит в ответе пульса объектом «supportGate».
    /// </summary>
    public sealed class SupportGate
    {
        /// <summary>
        /// The gate is looked up under this key in the heartbeat object.
        /// </summary>
        private const string WireKey = "supportGate";

        /// <summary>
        /// Longer texts are cut in Clip, so the chat screen never receives more than these lengths.
        /// </summary>
        private const int MaxTitleChars = 80;
        private const int MaxMessageChars = 400;

        /// <summary>
        /// These defaults match Parse's fallbacks, so a gate built in code and a gate parsed from a
        /// bare object both start open and readable.
        /// </summary>
        public SupportGate()
        {
            Enabled = true;
            AllowRead = true;
        }

        /// <summary>Поддержка принимает сообщения.</summary>
        public bool Enabled { get; set; }

        /// <summary>Пока приём закрыт, переписку всё равно можно читать.</summary>
        public bool AllowRead { get; set; }

        public string Title { get; set; }
        public string Message { get; set; }

        /// <summary>Когда приём откроется (UTC); null — не сообщено.</summary>
        public DateTime? UntilUtc { get; set; }

        /// <summary>Ревизия гейта на сервере.</summary>
        public int Rev { get; set; }

        /// <summary>Писать в поддержку сейчас нельзя.</summary>
        public bool Blocked
        {
            // Only Enabled decides this; AllowRead and UntilUtc do not make writing possible.
            get { return !Enabled; }
        }

        /// <summary>Гейт из ответа пульса; null — сервер его не прислал или прислал не объект.</summary>
        public static SupportGate Parse(Dictionary<string, object> obj)
        {
            object raw;
            // A missing key gives null, not an open gate, so a caller can tell "not sent" apart
            // from "open".
            if (obj == null || !obj.TryGetValue(WireKey, out raw))
            {
                return null;
            }
            var node = raw as Dictionary<string, object>;
            if (node == null)
            {
                return null;
            }
            // A missing or negative rev becomes 0.
            int? rev = Json.GetNullableInt(node, "rev");
            return new SupportGate
            {
                Enabled = Json.GetBool(node, "enabled", true),
                AllowRead = Json.GetBool(node, "allowRead", true),
                Title = Clip(Json.GetString(node, "title"), MaxTitleChars),
                Message = Clip(Json.GetString(node, "message"), MaxMessageChars),
                UntilUtc = ParseUtc(Json.GetString(node, "until")),
                Rev = rev.HasValue && rev.Value >= 0 ? rev.Value : 0,
            };
        }

        /// <summary>Новый гейт меняет что-то на экране (или прежнего не было).</summary>
        public static bool Differs(SupportGate previous, SupportGate next)
        {
            // This also covers both being null, which counts as no change.
            if (ReferenceEquals(previous, next))
            {
                return false;
            }
            if (previous == null || next == null)
            {
                return true;
            }
            // Rev is compared as well, so a new revision counts as a change even when every shown
            // field is the same.
            return previous.Enabled != next.Enabled
                || previous.AllowRead != next.AllowRead
                || previous.Rev != next.Rev
                || previous.UntilUtc != next.UntilUtc
                || !string.Equals(previous.Title, next.Title, StringComparison.Ordinal)
                || !string.Equals(previous.Message, next.Message, StringComparison.Ordinal);
        }

        private static DateTime? ParseUtc(string value)
        {
            DateTime parsed;
            // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal
            // converts a time that has one.
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }
            return null;
        }

        private static string Clip(string value, int max)
        {
            if (value == null)
            {
                return null;
            }
            // Whitespace-only text becomes null, the same as absent text.
            string t = value.Trim();
            if (t.Length == 0)
            {
                return null;
            }
            // Trailing spaces are trimmed after the cut, so the result may be shorter than max. An
            // 85-char title keeps its first 80 chars, minus any spaces at the end.
            return t.Length <= max ? t : t.Substring(0, max).TrimEnd();
        }
    }
}
