/*
 * Defines the limits, slugs and text for chat buttons that switch the connection mode or send
 * logs, and builds the result line and a three-key telemetry dictionary for each press. The slug
 * converters come in pairs that map kinds and results to strings and back. Unknown input falls
 * back to ModeFull or None rather than throwing. ChatActionMemory keeps an ordered, bounded list
 * of id-to-result outcomes and stores it as an "id=result;id=result" string via Serialize and
 * Parse. Both of its entry paths drop invalid ids and None results.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Кнопки под сообщениями в чате сопровождения: переключение режимов
    /// (полный ↔ браузер) и «Отправить логи». Результат нажатия описывается текстом
    /// под исходным сообщением и коротким набором данных телеметрии.
    /// </summary>
    public static class ChatActions
    {
        /// <summary>Не больше действий под одним сообщением ленты.</summary>
        public const int MaxPerMessage = 3;

        /// <summary>Максимальная длина id действия.</summary>
        public const int MaxIdLength = 32;

        /// <summary>Максимальная длина подписи кнопки в символах.</summary>
        public const int MaxLabelLength = 40;

        /// <summary>
        /// IsValidDetail rejects longer telemetry values, and TelemetryData then sends an empty
        /// detail.
        /// </summary>
        public const int MaxDetailLength = 64;

        /// <summary>
        /// Cap truncates result lines to this length.
        /// </summary>
        public const int MaxResultTextLength = 120;

        /// <summary>
        /// Once ChatActionMemory holds more than this many entries, it evicts the oldest.
        /// </summary>
        public const int MemoryCapacity = 100;

        // ---- виды действий ----
        /// <summary>Режим «Полный тоннель».</summary>
        public const string KindModeFull = "mode_full";

        /// <summary>Режим «Только браузер».</summary>
        public const string KindModeBrowser = "mode_browser";

        /// <summary>Отправить логи.</summary>
        public const string KindSendLogs = "send_logs";

        /// <summary>
        /// ResultSlug writes these slugs and ParseResult reads them back; they also form the value
        /// half of each memory pair.
        /// </summary>
        public const string ResultDone = "done";
        public const string ResultUnavailable = "unavailable";
        public const string ResultFailed = "failed";

        /// <summary>
        /// These values go into the telemetry "detail" key; FailedText also checks DetailBusy to
        /// choose its message.
        /// </summary>
        public const string DetailDriverInstallFailed = "driver_install_failed";
        public const string DetailAppLogs = "app_logs";
        public const string DetailReconnectFailed = "reconnect_failed";
        public const string DetailBusy = "busy";
        public const string DetailTelemetryOff = "telemetry_off";
        public const string DetailLogUnreadable = "log_unreadable";
        public const string DetailTunnelBlockedPrefix = "tunnel_blocked:";

        /// <summary>
        /// Accepts 1 to 32 ASCII letters, digits, underscores or hyphens; because ';' and '=' are
        /// excluded, a valid id cannot corrupt the serialized memory string.
        /// </summary>
        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength) return false;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // The ranges are plain ASCII comparisons, so Cyrillic and other non-ASCII letters
                // fail.
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                       || (c >= '0' && c <= '9') || c == '_' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Проверка значения телеметрии: null и пусто допустимы,
        /// иначе длина не больше MaxDetailLength и алфавит [a-z0-9_:.-].</summary>
        public static bool IsValidDetail(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return true;
            if (detail.Length > MaxDetailLength) return false;
            for (int i = 0; i < detail.Length; i++)
            {
                char c = detail[i];
                // Unlike ids, uppercase is rejected here, which is why DetailFor lowercases enum
                // names before they reach telemetry.
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                       || c == '_' || c == ':' || c == '.' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, and null falls to default; on failure kind is
        /// still set to ModeFull, so only the return value tells success.
        /// </summary>
        public static bool TryParseKind(string slug, out ChatActionKind kind)
        {
            switch (slug)
            {
                case KindModeFull: kind = ChatActionKind.ModeFull; return true;
                case KindModeBrowser: kind = ChatActionKind.ModeBrowser; return true;
                case KindSendLogs: kind = ChatActionKind.SendLogs; return true;
                default: kind = ChatActionKind.ModeFull; return false;
            }
        }

        /// <summary>
        /// Any value other than ModeBrowser or SendLogs, including an undefined cast, yields
        /// "mode_full".
        /// </summary>
        public static string KindSlug(ChatActionKind kind)
        {
            switch (kind)
            {
                case ChatActionKind.ModeBrowser: return KindModeBrowser;
                case ChatActionKind.SendLogs: return KindSendLogs;
                default: return KindModeFull;
            }
        }

        public static ChatActionResult ParseResult(string slug)
        {
            switch (slug)
            {
                case ResultDone: return ChatActionResult.Done;
                case ResultUnavailable: return ChatActionResult.Unavailable;
                case ResultFailed: return ChatActionResult.Failed;
                // Null, empty or unknown slugs all become None, which callers treat as "no
                // result".
                default: return ChatActionResult.None;
            }
        }

        public static string ResultSlug(ChatActionResult result)
        {
            switch (result)
            {
                case ChatActionResult.Done: return ResultDone;
                case ChatActionResult.Unavailable: return ResultUnavailable;
                case ChatActionResult.Failed: return ResultFailed;
                // None maps to an empty slug, and ParseResult maps that back to None, so the pair
                // round-trips.
                default: return string.Empty;
            }
        }

        /// <summary>Подпись по умолчанию: названия режимов берутся из ConnectionModes.</summary>
        public static string DefaultLabel(ChatActionKind kind)
        {
            switch (kind)
            {
                case ChatActionKind.ModeFull: return ConnectionModes.Title(ConnectionMode.FullTunnel);
                case ChatActionKind.ModeBrowser: return ConnectionModes.Title(ConnectionMode.BrowserOnly);
                default: return "Отправить логи";
            }
        }

        /// <summary>Нормализация подписи: переводы строк в пробелы, схлопывание пробелов,
        /// усечение до MaxLabelLength; пустая подпись заменяется подписью по умолчанию.</summary>
        public static string NormalizeLabel(string raw, ChatActionKind kind)
        {
            // A CRLF first becomes two spaces, which the next line collapses; e.g. "  Full\r\nmode
            // " gives "Full  mode" and then "Full mode".
            string s = (raw ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            while (s.IndexOf("  ", StringComparison.Ordinal) >= 0) s = s.Replace("  ", " ");
            if (s.Length == 0) return DefaultLabel(kind);
            if (s.Length <= MaxLabelLength) return s;
            // TrimEnd drops a space left at the cut point, so the result can be shorter than
            // MaxLabelLength.
            return s.Substring(0, MaxLabelLength).TrimEnd();
        }

        /// <summary>
        /// SendLogs also falls to the full-tunnel title, but each caller handles SendLogs before
        /// calling this.
        /// </summary>
        private static string ModeName(ChatActionKind kind)
        {
            return kind == ChatActionKind.ModeBrowser
                ? ConnectionModes.Title(ConnectionMode.BrowserOnly)
                : ConnectionModes.Title(ConnectionMode.FullTunnel);
        }

        public static string DoneText(ChatActionKind kind)
        {
            if (kind == ChatActionKind.SendLogs) return "✔ Логи отправлены";
            // The whole line goes through Cap because the mode title's length is not bounded here.
            return Cap("✔ Режим переключён: «" + ModeName(kind) + "»");
        }

        /// <summary>reasonShort — короткая причина; без неё подставляется «сейчас недоступно».</summary>
        public static string UnavailableText(ChatActionKind kind, string reasonShort)
        {
            // The caller's reason is inserted as given; only the final Cap limits its length.
            string reason = string.IsNullOrEmpty(reasonShort) ? "сейчас недоступно" : reasonShort;
            if (kind == ChatActionKind.SendLogs) return Cap("✖ Логи не отправлены: " + reason);
            return Cap("✖ «" + ModeName(kind) + "» недоступен: " + reason);
        }

        public static string FailedText(ChatActionKind kind, string detail)
        {
            // This check comes before the kind check, so a busy SendLogs press also gets the
            // "connecting" message.
            if (string.Equals(detail, DetailBusy, StringComparison.Ordinal))
                return "✖ Сейчас идёт подключение — повторите через минуту";
            if (kind == ChatActionKind.SendLogs) return "✖ Не удалось отправить логи";
            return Cap("✖ Не удалось переподключиться в режиме «" + ModeName(kind) + "»");
        }

        /// <summary>Усечение текста результата до MaxResultTextLength символов.</summary>
        public static string Cap(string text)
        {
            // Null becomes empty, and the cut counts UTF-16 code units.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Length > MaxResultTextLength ? text.Substring(0, MaxResultTextLength) : text;
        }

        // ---- телеметрия ----

        public static string DetailFor(TunnelBlockReason reason)
        {
            // This reason gets its own detail value without the "tunnel_blocked:" prefix.
            if (reason == TunnelBlockReason.DriverInstallFailed) return DetailDriverInstallFailed;
            // A member named FooBar would give "tunnel_blocked:foo_bar"; an undefined value prints
            // as digits, which still pass IsValidDetail.
            return DetailTunnelBlockedPrefix + SnakeCase(reason.ToString());
        }

        private static string SnakeCase(string name)
        {
            var b = new System.Text.StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c))
                {
                    // Every capital after the first character gets its own underscore, so "ABc"
                    // becomes "a_bc".
                    if (i > 0) b.Append('_');
                    b.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    b.Append(c);
                }
            }
            return b.ToString();
        }

        public static Dictionary<string, string> TelemetryData(
            ChatActionKind kind, ChatActionResult result, string detail)
        {
            // All three keys are always present; a null or invalid detail is sent as an empty
            // string rather than omitted.
            return new Dictionary<string, string>
            {
                { "kind", KindSlug(kind) },
                { "result", ResultSlug(result) },
                { "detail", IsValidDetail(detail) ? detail ?? string.Empty : string.Empty },
            };
        }
    }

    /// <summary>Память последних исходов действий: пары id=результат,
    /// не больше ChatActions.MemoryCapacity, старые вытесняются первыми.</summary>
    public sealed class ChatActionMemory
    {
        /// <summary>
        /// Ids cannot contain these separators, so splitting on them gives back exactly the pairs
        /// that were written.
        /// </summary>
        private const char PairSeparator = ';';
        private const char ValueSeparator = '=';

        /// <summary>
        /// Entries run oldest first, and Put keeps at most one entry per id.
        /// </summary>
        private readonly List<KeyValuePair<string, ChatActionResult>> _items
            = new List<KeyValuePair<string, ChatActionResult>>();

        /// <summary>
        /// Parsing never throws; malformed pairs, invalid ids and unknown results are skipped.
        /// </summary>
        public static ChatActionMemory Parse(string raw)
        {
            var mem = new ChatActionMemory();
            if (string.IsNullOrEmpty(raw)) return mem;
            string[] pairs = raw.Split(PairSeparator);
            for (int i = 0; i < pairs.Length; i++)
            {
                string pair = pairs[i];
                int eq = pair.IndexOf(ValueSeparator);
                // This rejects pairs with no '=' and pairs with an empty id; for "a=done=x" the
                // value is "done=x", which parses to None and is skipped.
                if (eq <= 0) continue;
                string id = pair.Substring(0, eq);
                ChatActionResult result = ChatActions.ParseResult(pair.Substring(eq + 1));
                // A later duplicate id overrides an earlier one and moves to the newest position.
                if (ChatActions.IsValidId(id) && result != ChatActionResult.None)
                    mem.Put(id, result);
            }
            return mem;
        }

        public int Count { get { return _items.Count; } }

        /// <summary>
        /// A linear ordinal scan over at most MemoryCapacity entries; null or unknown ids give
        /// None.
        /// </summary>
        public ChatActionResult Lookup(string id)
        {
            for (int i = 0; i < _items.Count; i++)
                if (string.Equals(_items[i].Key, id, StringComparison.Ordinal)) return _items[i].Value;
            return ChatActionResult.None;
        }

        /// <summary>
        /// Invalid input is ignored silently, so callers get no signal that nothing was stored.
        /// </summary>
        public void Remember(string id, ChatActionResult result)
        {
            if (!ChatActions.IsValidId(id) || result == ChatActionResult.None) return;
            Put(id, result);
        }

        private void Put(string id, ChatActionResult result)
        {
            // Removing the old entry before appending makes a re-remembered id the newest.
            for (int i = _items.Count - 1; i >= 0; i--)
                if (string.Equals(_items[i].Key, id, StringComparison.Ordinal)) _items.RemoveAt(i);
            _items.Add(new KeyValuePair<string, ChatActionResult>(id, result));
            while (_items.Count > ChatActions.MemoryCapacity) _items.RemoveAt(0);
        }

        /// <summary>
        /// Order is kept oldest first, so Parse(Serialize()) rebuilds the same list; an empty
        /// memory gives "", which Parse turns back into an empty memory.
        /// </summary>
        public string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) sb.Append(PairSeparator);
                sb.Append(_items[i].Key).Append(ValueSeparator).Append(ChatActions.ResultSlug(_items[i].Value));
            }
            return sb.ToString();
        }
    }
}
