/*
 * Turns the support-contacts JSON into up to two links (Telegram and email) and two status texts,
 * and fetches that JSON over HTTP. Parse reads the root object and hands the "telegram" and
 * "email" sub-objects to ParseTelegram and ParseEmail. Each of those builds a link only when its
 * final URL passes IsOpenableSupportUrl. Parse also cleans the hours and response-time strings
 * with CleanText. StatusLine later joins response time and hours into one display line.
 * SupportContactsApi.Fetch returns the raw body Parse expects and reports failures as an error
 * code instead of throwing.
 */
using System;
using System.Collections.Generic;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>Ссылка на канал поддержки: что показать и что открыть.</summary>
    public sealed class SupportContactLink
    {
        /// <summary>Подпись: @имя в Telegram или адрес почты.</summary>
        public string Label;
        /// <summary>https://t.me/…, tg://resolve?domain=… или mailto:… (IsOpenableSupportUrl).</summary>
        public string Url;
    }

    /// <summary>
    /// Запасные каналы поддержки (Telegram, почта), часы работы и срок ответа — ответ
    /// /app/v1/support/contacts, который хранится в настройках и показывается без входа:
    /// {"telegram":{"username","url","title"},"email":{"address","url","title"},"hours","responseTime"}.
    /// </summary>
    public sealed class SupportContacts
    {
        /// <summary>
        /// Labels taken from a title are cut to this many characters, counting the trailing
        /// ellipsis that CleanText adds.
        /// </summary>
        private const int MaxLabelLength = 64;
        /// <summary>
        /// Length limit for each of the hours and response-time texts after cleaning.
        /// </summary>
        private const int MaxStatusPartLength = 80;

        public SupportContactLink Telegram { get; private set; }
        public SupportContactLink Email { get; private set; }
        /// <summary>
        /// Private, so the status texts reach callers only through StatusLine; after Parse both are
        /// empty strings rather than null.
        /// </summary>
        private string Hours { get; set; }
        private string ResponseTime { get; set; }

        /// <summary>
        /// Parse uses this to decide whether a result with no status text is still worth keeping.
        /// </summary>
        public bool HasLinks
        {
            get { return Telegram != null || Email != null; }
        }

        /// <summary>Разбор ответа; null — пусто, не JSON или нет ни одного годного канала и строки статуса.</summary>
        public static SupportContacts Parse(string json)
        {
            // Whitespace-only input is rejected here too, so it never reaches the JSON parser.
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
            {
                return null;
            }
            Dictionary<string, object> root;
            // Any parser exception means the text is not usable JSON, and the caller gets null
            // rather than an exception.
            try
            {
                root = Json.ParseObject(json);
            }
            catch (Exception)
            {
                return null;
            }
            if (root == null)
            {
                return null;
            }
            // A channel that fails its checks just becomes null without failing the parse:
            // {"telegram":{"username":"ab"},"hours":"9–18"} gives a five-character-minimum miss,
            // no URL, so no Telegram link, yet the hours survive.
            var contacts = new SupportContacts
            {
                Telegram = ParseTelegram(Json.GetObject(root, "telegram")),
                Email = ParseEmail(Json.GetObject(root, "email")),
                Hours = CleanText(Json.GetString(root, "hours"), MaxStatusPartLength),
                ResponseTime = CleanText(Json.GetString(root, "responseTime"), MaxStatusPartLength),
            };
            // Null only when nothing displayable is left: no link and both status texts empty
            // after cleaning.
            if (!contacts.HasLinks && contacts.Hours.Length == 0 && contacts.ResponseTime.Length == 0)
            {
                return null;
            }
            return contacts;
        }

        /// <summary>Строка под полем ввода: срок ответа и часы работы; без данных — fallback.</summary>
        public static string StatusLine(SupportContacts contacts, string fallback)
        {
            // Without parsed contacts the fallback stands alone; a null fallback becomes an empty
            // string.
            if (contacts == null)
            {
                return fallback ?? string.Empty;
            }
            // Only the response time is capitalised here, since it leads the line whenever it is
            // present.
            string response = Capitalize(contacts.ResponseTime);
            string hours = contacts.Hours;
            if (response.Length > 0 && hours.Length > 0)
            {
                // For example response time "reply within an hour" and hours "9–21" give "Reply
                // within an hour · 9–21".
                return response + " · " + hours;
            }
            if (response.Length > 0)
            {
                return response;
            }
            if (hours.Length > 0)
            {
                // With hours but no response time, a non-empty fallback leads and the hours follow
                // it; otherwise the hours are capitalised and stand alone.
                return (fallback ?? string.Empty).Length > 0 ? fallback + " · " + hours : Capitalize(hours);
            }
            return fallback ?? string.Empty;
        }

        /// <summary>Можно ли открыть ссылку: только Telegram (https://t.me, https://telegram.me, tg://)
        /// и mailto: с адресом. Прочие адреса не открываются.</summary>
        public static bool IsOpenableSupportUrl(string url)
        {
            // Empty or longer than 512 characters is refused before any parsing.
            if (string.IsNullOrEmpty(url) || url.Length > 512)
            {
                return false;
            }
            // Whitespace, control characters or a double quote anywhere reject the URL outright,
            // before the scheme is looked at.
            for (int i = 0; i < url.Length; i++)
            {
                if (char.IsWhiteSpace(url[i]) || char.IsControl(url[i]) || url[i] == '"')
                {
                    return false;
                }
            }
            // mailto: is checked by hand: the part before any '?' is unescaped and must pass the
            // same email check ParseEmail uses; what follows '?' is not inspected.
            if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                string address = url.Substring("mailto:".Length);
                int query = address.IndexOf('?');
                if (query >= 0)
                {
                    address = address.Substring(0, query);
                }
                return AuthApi.CheckEmail(Uri.UnescapeDataString(address)) == AuthApi.EmailProblem.None;
            }
            Uri uri;
            // Relative URLs and any URL carrying user info are refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }
            // For tg: only the resolve form is accepted; its query is not checked.
            if (string.Equals(uri.Scheme, "tg", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(uri.Host, "resolve", StringComparison.OrdinalIgnoreCase);
            }
            // Any other URL must be https with no non-default port.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !uri.IsDefaultPort)
            {
                return false;
            }
            string host = uri.Host.ToLowerInvariant();
            // The host must be one of these four names exactly; any other subdomain fails.
            bool telegramHost = host == "t.me" || host == "telegram.me" || host == "www.t.me" || host == "www.telegram.me";
            // The path must hold more than the bare "/", so a link to the site root is refused.
            return telegramHost && uri.AbsolutePath.Length > 1;
        }

        private static SupportContactLink ParseTelegram(Dictionary<string, object> obj)
        {
            if (obj == null)
            {
                return null;
            }
            // A leading @ is dropped so "@name" and "name" read the same; a name failing
            // IsTelegramUsername is blanked rather than failing the channel.
            string username = (Json.GetString(obj, "username") ?? string.Empty).Trim().TrimStart('@');
            if (!IsTelegramUsername(username))
            {
                username = string.Empty;
            }
            string url = (Json.GetString(obj, "url") ?? string.Empty).Trim();
            // An explicit url wins; only when it is absent is one built from a valid username.
            if (url.Length == 0 && username.Length > 0)
            {
                url = "https://t.me/" + username;
            }
            // Given or built, the URL must pass IsOpenableSupportUrl, or the whole Telegram
            // channel is dropped.
            if (!IsOpenableSupportUrl(url))
            {
                return null;
            }
            // Label preference: @username, then the cleaned title, then the fixed text below.
            string label = username.Length > 0 ? "@" + username : CleanText(Json.GetString(obj, "title"), MaxLabelLength);
            if (label.Length == 0)
            {
                label = "Поддержка в Telegram";
            }
            return new SupportContactLink { Label = label, Url = url };
        }

        private static SupportContactLink ParseEmail(Dictionary<string, object> obj)
        {
            if (obj == null)
            {
                return null;
            }
            // An invalid address is blanked rather than rejected, so an explicit url can still
            // carry the channel.
            string address = AuthApi.NormalizeEmail(Json.GetString(obj, "address"));
            if (AuthApi.CheckEmail(address) != AuthApi.EmailProblem.None)
            {
                address = string.Empty;
            }
            string url = (Json.GetString(obj, "url") ?? string.Empty).Trim();
            if (url.Length == 0 && address.Length > 0)
            {
                url = "mailto:" + address;
            }
            // Besides being openable, the URL must be mailto:, so a Telegram URL in the email slot
            // is refused.
            if (!IsOpenableSupportUrl(url) || !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string label = address.Length > 0 ? address : CleanText(Json.GetString(obj, "title"), MaxLabelLength);
            if (label.Length == 0)
            {
                label = "Написать на почту";
            }
            return new SupportContactLink { Label = label, Url = url };
        }

        /// <summary>Имя в Telegram: 5..32 символа [A-Za-z0-9_].</summary>
        private static bool IsTelegramUsername(string name)
        {
            // Length 5 to 32 and only ASCII letters, digits and underscore; any non-ASCII letter
            // fails.
            if (name == null || name.Length < 5 || name.Length > 32)
            {
                return false;
            }
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Одна строка без управляющих символов, схлопнутые пробелы, не длиннее max.</summary>
        private static string CleanText(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }
            var builder = new System.Text.StringBuilder(raw.Length);
            // Set when whitespace or control characters are skipped after some text; one space is
            // written only when the next visible character arrives, so leading and trailing runs
            // vanish and inner runs shrink to one space.
            bool space = false;
            foreach (char c in raw)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    space = builder.Length > 0;
                    continue;
                }
                if (space)
                {
                    builder.Append(' ');
                    space = false;
                }
                builder.Append(c);
            }
            string text = builder.ToString();
            // With max 80, a 100-character text keeps its first 79 characters, drops any trailing
            // space and gets the ellipsis, so the result is at most 80 long.
            return text.Length > max ? text.Substring(0, max - 1).TrimEnd() + "…" : text;
        }

        private static string Capitalize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // Only the first character is upper-cased, culture-invariantly; the rest is kept as
            // is.
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }

    /// <summary>Загрузка контактов поддержки: публичный GET без токена.</summary>
    public sealed class SupportContactsApi
    {
        private const string ContactsPath = "/app/v1/support/contacts";

        private readonly BackendCall _http;

        public SupportContactsApi(string baseUrl, string appTag, int timeoutMs)
        {
            // Built once and reused by every Fetch on this instance.
            _http = new BackendCall(baseUrl, null, appTag, timeoutMs);
        }

        /// <summary>Тело ответа (JSON для SupportContacts.Parse); null при ошибке — тогда в error её код.</summary>
        public string Fetch(out string error)
        {
            error = null;
            try
            {
                // A whitespace-only body counts as failure with the code "empty", so blank text is
                // never returned from here.
                string body = _http.Execute("GET", ContactsPath, (string)null, null).Text;
                if (body.Trim().Length == 0)
                {
                    error = "empty";
                    return null;
                }
                return body;
            }
            catch (ApiException ex)
            {
                // An ApiException reports its own code; any other exception is reported by its
                // type name, so failures never escape Fetch.
                error = ex.Code;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name;
                return null;
            }
        }
    }
}
