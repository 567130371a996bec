/*
 * Converts broadcast notices between the loosely typed dictionaries of a server answer and typed
 * objects, and back again. BroadcastWire maps each enum value to a wire word by its position in an
 * array. BroadcastText supplies the whitespace, trimming, cutting and timestamp helpers that the
 * parser leans on. BroadcastNotice.ParseList walks the answer's "notices" list, and ParseElement
 * checks one element and builds its title, spans and button through private parsers held to the
 * BroadcastLimits bounds; anything unusable is dropped rather than raised. ToWire rebuilds the key
 * layout that ParseElement reads, and SameAs compares notices through that form.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Обмен карточек-рассылок: слова на проводе для тонов, показа, повтора, действий
    /// и разделов, на которые умеет прыгать кнопка.
    /// </summary>
    public static class BroadcastWire
    {
        /// <summary>
        /// The exact value an element's "kind" must hold for ParseElement to accept it; ToWire
        /// writes the same word back.
        /// </summary>
        public const string Kind = "broadcast";

        /// <summary>
        /// Each Of overload indexes its word array by the enum's numeric value, so the array order
        /// must follow the enum's declared order; a value outside the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string Of(BroadcastTone value)
        {
            return Tones[(int)value];
        }

        public static string Of(BroadcastSpanTone value)
        {
            return SpanTones[(int)value];
        }

        public static string Of(BroadcastDisplay value)
        {
            return Displays[(int)value];
        }

        public static string Of(BroadcastRepeat value)
        {
            return Repeats[(int)value];
        }

        public static string Of(BroadcastAction value)
        {
            return Actions[(int)value];
        }

        public static string Of(BroadcastScreen value)
        {
            return Screens[(int)value];
        }

        /// <summary>
        /// Unknown or non-string input falls back to Info instead of failing the notice; matching
        /// is exact and case-sensitive, so "Info" also falls back.
        /// </summary>
        public static BroadcastTone ToneFrom(object raw)
        {
            int index = IndexOf(Tones, raw);
            return index < 0 ? BroadcastTone.Info : (BroadcastTone)index;
        }

        /// <summary>
        /// Unrecognized span tones fall back to Neutral, which is the tone ToWire leaves out.
        /// </summary>
        public static BroadcastSpanTone SpanToneFrom(object raw)
        {
            int index = IndexOf(SpanTones, raw);
            return index < 0 ? BroadcastSpanTone.Neutral : (BroadcastSpanTone)index;
        }

        /// <summary>
        /// Unrecognized repeat words fall back to Once.
        /// </summary>
        public static BroadcastRepeat RepeatFrom(object raw)
        {
            int index = IndexOf(Repeats, raw);
            return index < 0 ? BroadcastRepeat.Once : (BroadcastRepeat)index;
        }

        /// <summary>Незнакомое действие — null.</summary>
        public static BroadcastAction? ActionFrom(object raw)
        {
            int index = IndexOf(Actions, raw);
            return index < 0 ? (BroadcastAction?)null : (BroadcastAction)index;
        }

        /// <summary>
        /// An unknown screen gives null, which makes ParseButton drop an open button.
        /// </summary>
        public static BroadcastScreen? ScreenFrom(object raw)
        {
            int index = IndexOf(Screens, raw);
            return index < 0 ? (BroadcastScreen?)null : (BroadcastScreen)index;
        }

        /// <summary>
        /// Returns the array position of an exact ordinal match, or -1 when raw is not a string or
        /// matches no word; callers cast that position straight to the enum.
        /// </summary>
        static int IndexOf(string[] words, object raw)
        {
            string text = raw as string;
            if (text == null) return -1;
            for (int i = 0; i < words.Length; i++)
            {
                if (string.Equals(words[i], text, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Positions in these arrays are enum values, so reordering an array changes what each
        /// number means on both the reading and the writing side.
        /// </summary>
        static readonly string[] Tones = { "info", "warn", "danger", "good" };
        static readonly string[] SpanTones = { "neutral", "accent", "good", "warn", "danger", "muted" };
        static readonly string[] Displays = { "banner", "modal" };
        static readonly string[] Repeats = { "once", "every_launch", "daily" };
        static readonly string[] Actions = { "open_url", "offer", "open" };
        static readonly string[] Screens = { "plans", "friends", "tg", "devices", "support" };
    }

    /// <summary>
    /// Текст карточек: склеить отрезок из пробелов одним пробелом, отрезать концы,
    /// укоротить с многоточием, записать время в ISO. Разбор ручной, без регулярных выражений.
    /// </summary>
    public static class BroadcastText
    {
        /// <summary>
        /// A single character, so Cut spends only one position of its maximum on it.
        /// </summary>
        public const string Ellipsis = "…";

        /// <summary>Пробел в смысле \s регулярных выражений.</summary>
        public static bool IsRegexSpace(char c)
        {
            // Covers the ASCII tab, line feed, vertical tab, form feed, carriage return and space,
            // then defers to the wider Unicode set; unlike IsTrimSpace it does not include U+0085.
            switch (c)
            {
                case '\t':    // JS \s.
                case '\n':
                case '\x0b':
                case '\f':
                case '\r':
                case ' ':
                    return true;
                default:
                    return IsWideSpace(c);
            }
        }

        /// <summary>
        /// Non-ASCII spaces shared by both space tests: the listed code points plus the range
        /// U+2000 to U+200A.
        /// </summary>
        static bool IsWideSpace(char c)
        {
            switch ((int)c)
            {
                case 0x00A0:    // \xA0.
                case 0x1680:
                case 0x2028:
                case 0x2029:
                case 0x202F:
                case 0x205F:
                case 0x3000:
                case 0xFEFF:
                    return true;
                default:
                    return (int)c >= 0x2000 && (int)c <= 0x200A;
            }
        }

        /// <summary>Пробел, который срезается на концах строки.</summary>
        public static bool IsTrimSpace(char c)
        {
            if (c >= '\x09' && c <= '\x0d') return true;    // \t-\r.
            // U+0085 is cut at the ends of a string, but the collapse test leaves it alone inside
            // text.
            if (c == ' ' || c == '\x85') return true;
            return IsWideSpace(c);
        }

        /// <summary>
        /// Null or empty input gives an empty string, never null; an all-space string also comes
        /// back empty, and callers use that as their blank test.
        /// </summary>
        public static string Trim(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            int start = 0;
            int end = text.Length;
            while (start < end && IsTrimSpace(text[start])) start++;
            while (end > start && IsTrimSpace(text[end - 1])) end--;
            return text.Substring(start, end - start);
        }

        /// <summary>
        /// Right-only trim, used by Cut so that no spaces come right before the ellipsis.
        /// </summary>
        public static string TrimRight(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            int end = text.Length;
            while (end > 0 && IsTrimSpace(text[end - 1])) end--;
            return text.Substring(0, end);
        }

        /// <summary>Отрезок из пробелов — одним пробелом.</summary>
        public static string CollapseSpaces(string text)
        {
            // Each run of IsRegexSpace characters, line breaks included, becomes one ordinary
            // space; a leading or trailing run stays as one space, so callers trim afterwards,
            // e.g. "  a\n\t b " gives " a b ".
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new System.Text.StringBuilder(text.Length);
            bool blank = false;
            foreach (char c in text)
            {
                if (IsRegexSpace(c))
                {
                    if (!blank)
                    {
                        builder.Append(' ');
                        blank = true;
                    }
                    continue;
                }
                blank = false;
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>С многоточием длина ровно столько, сколько и просили.</summary>
        public static string Cut(string text, int max)
        {
            // Text within max comes back unchanged, null included. Longer text keeps max-1
            // characters, loses its trailing spaces and gains the ellipsis, so for a max of one or
            // more the result is at most max long: 100 characters with max 80 keep 79 plus "…".
            if (text == null || text.Length <= max) return text;
            return TrimRight(text.Substring(0, Math.Max(0, max - 1))) + Ellipsis;
        }

        public static System.DateTime? ParseUtc(object raw)
        {
            string text = raw as string;
            if (text == null) return null;
            // A timestamp made only of spaces counts as absent and never reaches
            // ServiceNotices.ParseUtc.
            string t = Trim(text);
            return t.Length == 0 ? null : ServiceNotices.ParseUtc(t);
        }

        /// <summary>Свой формат: фиксированные семь цифр долей секунды, время нормировано к UTC.</summary>
        public static string Iso(System.DateTime utc)
        {
            // The seven-digit fraction prints every tick, so a whole second still reads .0000000;
            // AsUtc runs first so that the trailing Z matches the value.
            return AsUtc(utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Местное время переводится в UTC, остальное считается уже UTC.</summary>
        public static System.DateTime AsUtc(System.DateTime value)
        {
            // An Unspecified value is only relabeled as UTC with its clock reading unchanged; only
            // a Local value is shifted.
            if (value.Kind != System.DateTimeKind.Local) return System.DateTime.SpecifyKind(value, System.DateTimeKind.Utc);
            return value.ToUniversalTime();
        }
    }

    /// <summary>Отрезок текста с окраской.</summary>
    public sealed class BroadcastSpan
    {
        public BroadcastSpan(string text, BroadcastSpanTone tone, bool bold)
        {
            // A null text becomes empty, so PlainText and the blank checks never see null; the
            // properties are set only here.
            Text = text ?? string.Empty;
            Tone = tone;
            Bold = bold;
        }

        public string Text { get; private set; }
        public BroadcastSpanTone Tone { get; private set; }
        public bool Bold { get; private set; }
    }

    /// <summary>Кнопка карточки: ссылка, предложение по кампании или переход в раздел.</summary>
    public sealed class BroadcastButton
    {
        /// <summary>
        /// ParseButton fills only the field its action needs (Url, CampaignId or Screen), which
        /// lets ToWire write just that one.
        /// </summary>
        public string Label;
        public BroadcastAction Action;
        public string Url;
        public string CampaignId;
        public BroadcastScreen? Screen;
    }

    /// <summary>Пределы карточек-рассылок.</summary>
    public static class BroadcastLimits
    {
        /// <summary>
        /// A title longer than this is cut with an ellipsis, not rejected.
        /// </summary>
        public const int Title = 80;
        /// <summary>
        /// ParseSpans keeps at most this many spans and ignores the rest.
        /// </summary>
        public const int Spans = 20;
        /// <summary>
        /// The total number of characters across all spans of one notice, spent in order.
        /// </summary>
        public const int Text = 400;
        /// <summary>
        /// A longer label is not cut: ParseButton drops the whole button.
        /// </summary>
        public const int Label = 40;
        /// <summary>
        /// A longer campaign id also drops the button.
        /// </summary>
        public const int CampaignId = 128;
        public const int MaxEntries = 50;
        public static readonly TimeSpan DailyGap = TimeSpan.FromDays(1);

        public static readonly TimeSpan KeepWithoutUntil = TimeSpan.FromDays(14);
    }

    /// <summary>Карточка-рассылка: не ответ на то, что случилось с подпиской, а новость.
    /// Текст — отрезки с окраской.</summary>
    public sealed class BroadcastNotice
    {
        public string Id;
        public string Title;
        /// <summary>
        /// Starts empty so that a notice built in code still has a list for PlainText and ToWire to
        /// walk.
        /// </summary>
        public System.Collections.Generic.List<BroadcastSpan> Spans = new System.Collections.Generic.List<BroadcastSpan>();
        /// <summary>
        /// Empty means no category; ToWire then leaves the key out.
        /// </summary>
        public string Category = string.Empty;
        public System.DateTime? CreatedAtUtc;

        public BroadcastTone Tone;
        public BroadcastDisplay Display;
        public System.DateTime? UntilUtc;
        public BroadcastRepeat Repeat;
        public BroadcastButton Button;

        /// <summary>
        /// An exact, case-sensitive match on the category that was trimmed at parse time.
        /// </summary>
        public bool Marketing => string.Equals(Category, "marketing", StringComparison.Ordinal);

        /// <summary>
        /// True for every repeat other than Once.
        /// </summary>
        public bool OffersNeverAgain => Repeat != BroadcastRepeat.Once;

        /// <summary>Кампания кнопки-предложения; у других кнопок — null.</summary>
        public string OfferCampaignId => Button != null && Button.Action == BroadcastAction.Offer
            ? Button.CampaignId : null;

        /// <summary>Текст всех отрезков подряд, без окраски.</summary>
        public string PlainText
        {
            get
            {
                // Spans carry their own spaces and line breaks, so they are joined with nothing
                // between them.
                StringBuilder builder = new StringBuilder();
                foreach (BroadcastSpan span in Spans) builder.Append(span.Text);
                return builder.ToString();
            }
        }

        public bool ExpiredAt(System.DateTime nowUtc)
        {
            // No end time means never expired, while the end moment itself already counts as
            // expired; nowUtc goes through AsUtc, so an Unspecified value is read as UTC.
            return UntilUtc.HasValue && BroadcastText.AsUtc(nowUtc) >= UntilUtc.Value;
        }

        /// <summary>
        /// The fallback predicate when the caller passes none: it refuses every URL, so open_url
        /// buttons are dropped while other buttons still parse.
        /// </summary>
        static bool NoUrls(string url)
        {
            return false;
        }

        /// <summary>Разбирает один элемент ответа. Непригодный элемент — null.</summary>
        public static BroadcastNotice ParseElement(object raw, Func<string, bool> urlAllowed)
        {
            // Only the concrete Dictionary<string, object> type is accepted; any other shape
            // yields null.
            Dictionary<string, object> map = raw as Dictionary<string, object>;
            if (map == null) return null;

            object kind;
            if (!map.TryGetValue("kind", out kind)
                || !string.Equals(kind as string, BroadcastWire.Kind, StringComparison.Ordinal))
                return null;

            object rawId;
            map.TryGetValue("id", out rawId);
            string id = rawId as string;
            // The id must hold text other than spaces; it is stored trimmed, and ParseList
            // deduplicates on that trimmed form.
            if (id == null || BroadcastText.Trim(id).Length == 0) return null;

            object rawData;
            map.TryGetValue("data", out rawData);
            Dictionary<string, object> data = rawData as Dictionary<string, object>;
            // Title, spans, tone, display, until, repeat and button live under "data", while id,
            // kind, category and createdAt sit on the element itself.
            if (data == null) return null;

            string title = ParseTitle(Get(data, "title"));
            // A title and at least one span that is not blank are required; every field after
            // these two only has defaults.
            if (title == null) return null;

            List<BroadcastSpan> spans = ParseSpans(Get(data, "spans"));
            if (spans.Count == 0) return null;

            string rawCategory = Get(map, "category") as string;
            // Missing or unknown optional fields take defaults: tone Info, display Banner unless
            // the word is exactly "modal", repeat Once and no end time. A button that fails its
            // checks becomes null without rejecting the notice.
            return new BroadcastNotice
            {
                Id = BroadcastText.Trim(id),
                Title = title,
                Spans = spans,
                Category = rawCategory == null ? string.Empty : BroadcastText.Trim(rawCategory),
                CreatedAtUtc = BroadcastText.ParseUtc(Get(map, "createdAt")),
                Tone = BroadcastWire.ToneFrom(Get(data, "tone")),
                Display = string.Equals(Get(data, "display") as string, "modal", StringComparison.Ordinal)
                    ? BroadcastDisplay.Modal : BroadcastDisplay.Banner,
                UntilUtc = BroadcastText.ParseUtc(Get(data, "until")),
                Repeat = BroadcastWire.RepeatFrom(Get(data, "repeat")),
                Button = ParseButton(Get(data, "button"), urlAllowed ?? new Func<string, bool>(NoUrls)),
            };
        }

        /// <summary>Весь список: непригодные элементы пропускаются, повтор id оставляет первую карточку.</summary>
        public static System.Collections.Generic.List<BroadcastNotice> ParseList(
            System.Collections.Generic.Dictionary<string, object> answer, Func<string, bool> urlAllowed)
        {
             System.Collections.Generic.List<BroadcastNotice> result = new System.Collections.Generic.List<BroadcastNotice>();
            object raws;
            // A missing answer or a missing "notices" key gives an empty list, not null.
            if (answer == null || !answer.TryGetValue("notices", out raws)) return result;

            System.Collections.Generic.List<object> list = raws as System.Collections.Generic.List<object>;
            if (list == null) return result;

            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object raw in list)
            {
                BroadcastNotice notice = ParseElement(raw, urlAllowed);
                // Unusable elements are skipped; for a repeated trimmed id the first notice is
                // kept, and the server's order is preserved.
                if (notice == null || !seen.Add(notice.Id)) continue;
                result.Add(notice);
            }
            return result;
        }

        /// <summary>
        /// Handles a null map and a missing key alike by returning null.
        /// </summary>
        static object Get(System.Collections.Generic.Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Заголовок одной строкой, укороченный до предела; пустой — null.</summary>
        static string ParseTitle(object raw)
        {
            string text = raw as string;
            if (text == null) return null;
            // Collapsing first folds line breaks into spaces, which keeps the title on one line;
            // the trim then removes the single space left by a leading or trailing run.
            string trimmed = BroadcastText.Trim(BroadcastText.CollapseSpaces(text));
            return trimmed.Length == 0 ? null : BroadcastText.Cut(trimmed, BroadcastLimits.Title);
        }

        /// <summary>Отрезки в пределах числа и общего бюджета знаков.</summary>
        static System.Collections.Generic.List<BroadcastSpan> ParseSpans(object raw)
        {
             System.Collections.Generic.List<BroadcastSpan> result = new System.Collections.Generic.List<BroadcastSpan>();
            System.Collections.Generic.List<object> list = raw as System.Collections.Generic.List<object>;
            if (list == null) return result;

            // A shared character budget: with spans of 350 and 100 characters, the first leaves
            // 50, the second is cut to at most 49 characters plus the ellipsis, the budget drops
            // to 0 and no later span is read.
            int budget = BroadcastLimits.Text;
            foreach (object rawSpan in list)
            {
                // Both stops are checked before the next element is inspected, so skipped elements
                // never count toward the limits.
                if (result.Count >= BroadcastLimits.Spans) break;
                if (budget <= 0) break;

                System.Collections.Generic.Dictionary<string, object> span = rawSpan as
                    System.Collections.Generic.Dictionary<string, object>;
                if (span == null) continue;

                string text = Get(span, "text") as string;
                if (text == null) continue;
                // Carriage returns are removed before the length is counted, but span text is
                // otherwise kept verbatim, line feeds and inner spaces included; a span left empty
                // is skipped without using a slot.
                text = text.Replace("\r", string.Empty);
                if (text.Length == 0) continue;
                if (text.Length > budget)
                {
                    text = BroadcastText.Cut(text, budget);
                    budget = 0;
                }
                else budget -= text.Length;

                // Only a real boolean true sets bold; a string such as "true" does not.
                object boldValue = Get(span, "bold");
                result.Add(new BroadcastSpan(text,
                    BroadcastWire.SpanToneFrom(Get(span, "tone")),
                    boldValue is bool && (bool)boldValue));
            }

            // Хоть один отрезок с непробельным знаком, иначе отрезков нет вовсе.
            foreach (BroadcastSpan span in result)
            {
                // A notice whose spans are all spaces would render blank, so returning an empty
                // list makes ParseElement reject it.
                if (BroadcastText.Trim(span.Text).Length > 0) return result;
            }
            return new System.Collections.Generic.List<BroadcastSpan>();
        }

        /// <summary>Кнопка; непригодная — null.</summary>
        static BroadcastButton ParseButton(object raw, Func<string, bool> urlAllowed)
        {
            System.Collections.Generic.Dictionary<string, object> map = raw as
                System.Collections.Generic.Dictionary<string, object>;
            if (map == null) return null;

            string rawLabel = Get(map, "label") as string;
            if (rawLabel == null) return null;
            // The label is collapsed and trimmed before the length check, so outer spaces and runs
            // of spaces do not count against the limit.
            string label = BroadcastText.Trim(BroadcastText.CollapseSpaces(rawLabel));
            if (label.Length == 0 || label.Length > BroadcastLimits.Label) return null;

            BroadcastAction? action = BroadcastWire.ActionFrom(Get(map, "action"));
            // An unknown action drops the button.
            if (action == null) return null;

            switch (action.Value)
            {
                case BroadcastAction.OpenUrl:
                    {
                        string rawUrl = Get(map, "url") as string;
                        if (rawUrl == null) return null;
                        string url = BroadcastText.Trim(rawUrl);
                        // The URL must pass the caller's predicate after trimming; a refused URL
                        // drops the button.
                        if (url.Length == 0 || !urlAllowed(url)) return null;
                        return new BroadcastButton { Label = label, Action = BroadcastAction.OpenUrl, Url = url };
                    }
                case BroadcastAction.Offer:
                    {
                        string rawCampaignId = Get(map, "campaignId") as string;
                        if (rawCampaignId == null) return null;
                        string campaignId = BroadcastText.Trim(rawCampaignId);
                        if (campaignId.Length == 0 || campaignId.Length >
                            BroadcastLimits.CampaignId)
                             return null;
                        return new BroadcastButton
                        {
                            Label = label,
                            Action = BroadcastAction.Offer,
                            CampaignId = campaignId,
                        };
                    }
                // Reached only for Open, the one action left after the two cases above.
                default:
                    {
                        BroadcastScreen? screen = BroadcastWire.ScreenFrom(Get(map, "screen"));
                        if (screen == null) return null;
                        return new BroadcastButton { Label = label, Action = BroadcastAction.Open, Screen = screen };
                    }
            }
        }

        /// <summary>Одинаковые карточки — одинаковая запись на проводе.</summary>
        public bool SameAs(BroadcastNotice other)
        {
            // Notices count as the same when their wire forms serialize to equal strings, so
            // fields that ToWire leaves out, such as a neutral span tone or a false bold flag,
            // cannot make them differ.
            return other != null && string.Equals(Json.Serialize(ToWire()), Json.Serialize(other.ToWire()),
                StringComparison.Ordinal);
        }

        public override string ToString()
        {
            // A one-line summary for diagnostics; a missing button or end time prints as a dash.
            return "broadcast id=" + Id + " display=" + BroadcastWire.Of(Display) + " repeat=" +
                BroadcastWire.Of(Repeat) + " tone=" + BroadcastWire.Of(Tone) + " button=" +
                (Button == null ? "—" : BroadcastWire.Of(Button.Action)) + " until=" +
                (UntilUtc.HasValue ? BroadcastText.Iso(UntilUtc.Value) : "—");
        }

        /// <summary>Карточка обратно в форму провода.</summary>
        public System.Collections.Generic.Dictionary<string, object> ToWire()
        {
            // Rebuilds the key layout that ParseElement reads, so the result can be parsed again;
            // defaults are left out where ParseElement would restore them anyway.
            System.Collections.Generic.List<object> spans = new System.Collections.Generic.List<object>();
            foreach (BroadcastSpan span in Spans)
            {
                System.Collections.Generic.Dictionary<string, object> spanMap = new
                    System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal);
                spanMap["text"] = span.Text;
                // Neutral tone and false bold are left out, and ParseSpans reads their absence as
                // those same values.
                if (span.Tone != BroadcastSpanTone.Neutral) spanMap["tone"] =
                        BroadcastWire.Of(span.Tone);
                if (span.Bold) spanMap["bold"] = true;
                spans.Add(spanMap);
            }

            System.Collections.Generic.Dictionary<string, object> data = new
                System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "title", Title },
                { "spans", spans },
                { "tone", BroadcastWire.Of(Tone) },
                { "display", BroadcastWire.Of(Display) },
            };
            // Display and repeat are always written, but the end time only when it is set, in the
            // Iso format.
            if (UntilUtc.HasValue) data["until"] = BroadcastText.Iso(UntilUtc.Value);
            data["repeat"] = BroadcastWire.Of(Repeat);

            if (Button != null)
            {
                 System.Collections.Generic.Dictionary<string, object> button = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal);
                button["label"] = Button.Label;
                button["action"] = BroadcastWire.Of(Button.Action);
                if (Button.Url != null) button["url"] = Button.Url;
                if (Button.CampaignId != null) button["campaignId"] = Button.CampaignId;
                if (Button.Screen.HasValue) button["screen"] = BroadcastWire.Of(Button.Screen.Value);
                data["button"] = button;
            }

            System.Collections.Generic.Dictionary<string, object> map = new
                System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
                { { "id", Id }, { "kind", BroadcastWire.Kind } };

            // Category and createdAt go on the top level beside id and kind, which is where
            // ParseElement looks for them.
            if (!string.IsNullOrEmpty(Category)) map["category"] = Category;
            if (CreatedAtUtc.HasValue) map["createdAt"] = BroadcastText.Iso(CreatedAtUtc.Value);
            map["data"] = data;
            return map;
        }
    }
}
