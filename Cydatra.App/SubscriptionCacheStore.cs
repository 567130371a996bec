using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>Снимок последнего успешного обновления остатка: подписка, счёт и ссылки.</summary>
    internal sealed class SubscriptionSnapshot
    {
        public string SubUrl;
        public string Status;
        public DateTime? ExpireAtUtc;
        public DateTime SavedAtUtc;
        public List<string> Links;
        public string Location;   // код локации, под которую построены ссылки

        public SubscriptionSnapshot() { Links = new List<string>(); }
    }

    /// <summary>
    /// Локальный кэш, чтобы и без сети показать остаток и последние серверы: открылись в лифте, ушли
    /// под землю или сервер обновления отвечает 502.
    /// Маркер конца пишется последним: обрезанный снимок без него вовсе не читается, и это вернее неполного.
    /// </summary>
    internal static class SubscriptionCacheStore
    {
        private const string EndMarker = "End=1";

        /// <summary>
        /// Локация, выбранная сейчас в интерфейсе: сохраняемый снимок обязан быть с тем же
        /// выбором, иначе следующий запуск покажет серверы под другое место.
        /// </summary>
        private static volatile string _connectLocation;

        public static string ConnectLocation
        {
            get { return _connectLocation; }
            // The stored value is normalized so later HeaderValue comparisons see one form.
            set { _connectLocation = ServerLocations.NormalizeCode(value); }
        }

        public static string CachePath
        {
            get { return Path.Combine(AppPaths.DataDir, "subscription-cache.txt"); }
        }

        public static string Serialize(SubscriptionSnapshot snapshot)
        {
            var content = new StringBuilder();
            content.AppendLine("SubUrl=" + (snapshot.SubUrl ?? string.Empty));
            content.AppendLine("Status=" + (snapshot.Status ?? string.Empty));
            // The round-trip "o" format with the invariant culture lets ParseIsoUtc read the value
            // back under any system locale.
            content.AppendLine("ExpireAt=" + (snapshot.ExpireAtUtc.HasValue ? snapshot.ExpireAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty));
            content.AppendLine("SavedAt=" + snapshot.SavedAtUtc.ToString("o", CultureInfo.InvariantCulture));
            content.AppendLine("Location=" + ServerLocations.HeaderValue(snapshot.Location));
            foreach (string link in snapshot.Links)
                if (!string.IsNullOrEmpty(link)) content.AppendLine("Link=" + link);
            content.AppendLine(EndMarker);
            return content.ToString();
        }

        /// <summary>Готовый снимок или null, если файл обрезан или не наш.</summary>
        public static SubscriptionSnapshot Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var result = new SubscriptionSnapshot();
            bool complete = false;
            // Splitting on both '\r' and '\n' reads CRLF and LF files alike, and
            // RemoveEmptyEntries drops blank lines.
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line == EndMarker) { complete = true; continue; }
                int equals = line.IndexOf('=');
                // This skips lines with no '=' and lines that start with '='. The value is
                // everything after the first '=', so a link whose query string contains '='
                // survives intact.
                if (equals <= 0) continue;
                string key = line.Substring(0, equals);
                string value = line.Substring(equals + 1);
                switch (key)
                {
                    case "SubUrl": result.SubUrl = value.Length > 0 ? value : null; break;
                    case "Status": result.Status = value.Length > 0 ? value : null; break;
                    case "ExpireAt": result.ExpireAtUtc = ParseIsoUtc(value); break;
                    // A missing or unreadable SavedAt becomes MinValue, so the snapshot looks
                    // older than any real save.
                    case "SavedAt": result.SavedAtUtc = ParseIsoUtc(value) ?? DateTime.MinValue; break;
                    case "Link": if (value.Length > 0) result.Links.Add(value); break;
                    case "Location": result.Location = ServerLocations.NormalizeCode(value); break;
                }
            }
            // Only a text that reached the end marker is returned. Key order does not matter
            // otherwise: a repeated key keeps its last value, and Link lines add up in file order.
            return complete ? result : null;
        }

        /// <summary>Подходит ли снимок под выбранную локацию: «где угодно» подходит под любой.</summary>
        public static bool MatchesLocation(SubscriptionSnapshot snapshot, string choice)
        {
            if (snapshot == null) return false;
            string wanted = ServerLocations.HeaderValue(choice);
            // A wanted value of "auto" accepts a snapshot of any location.
            return wanted == "auto" || ServerLocations.HeaderValue(snapshot.Location) == wanted;
        }

        /// <summary>
        /// Под каким кодом сохранять снимок и стоит ли сохранять его вообще.
        /// К моменту ответа выбор на экране мог смениться: тогда ответ под прежний код не сохраняется.
        /// Ответ-фоллбэк сохраняется без кода локации, то есть как «где угодно».
        /// </summary>
        public static bool KeyFor(string requested, ServedLocation served, string choiceNow, out string key)
        {
            string wanted = ServerLocations.NormalizeCode(requested);
            // Only a Fallback of "unknown" counts as a fallback. A null served location keeps the
            // requested code.
            bool fallback = served != null && served.Fallback == "unknown";
            key = fallback ? null : wanted;
            string onScreen = ServerLocations.HeaderValue(choiceNow);
            // The snapshot is saved if either the requested code or the stored key matches the
            // screen. For example, a request for "de" with "de" still on screen is saved, as a
            // fallback too, where the key is then null.
            return ServerLocations.HeaderValue(wanted) == onScreen
                || ServerLocations.HeaderValue(key) == onScreen;
        }

        private static DateTime? ParseIsoUtc(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            DateTime parsed;
            // With these flags, a string without an offset is taken as UTC, and one with an offset
            // is shifted. For example, 12:00+03:00 becomes 09:00 UTC.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return parsed;
            return null;
        }

        /// <summary>Профили из сохранённых ссылок в том же порядке; нераспознанные ссылки пропускаются.</summary>
        public static List<VlessLink> ParseLinks(SubscriptionSnapshot snapshot)
        {
            var profiles = new List<VlessLink>();
            if (snapshot == null) return profiles;
            VlessLink parsed = default(VlessLink);
            foreach (string raw in snapshot.Links)
                if (ProxyLinks.TryParse(raw, out parsed)) profiles.Add(parsed);
            return profiles;
        }

        public static SubscriptionSnapshot Load()
        {
            try
            {
                string path = CachePath;
                if (!File.Exists(path)) return null;
                return Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
            }
            catch (Exception exception)
            {
                // Повреждённый кэш не повод ронять запуск: следующее обновление получит список и остаток заново.
                AppLog.Write("sub_cache_read_fail " + exception.GetType().Name + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>Запоминает снимок, только если он относится к выбранной сейчас локации.</summary>
        public static void Save(string subUrl, List<VlessLink> profiles, AccountState account, SubscriptionResult source)
        {
            string key;
            string requested = source != null ? source.RequestedLocation : null;
            // With no source, the requested code is null and the served location is None.
            if (!KeyFor(requested, source != null ? source.Served : ServedLocation.None, ConnectLocation, out key))
            {
                AppLog.Write("sub_cache skip: ответ под " + ServerLocations.HeaderValue(requested) + ", выбор уже " + ServerLocations.HeaderValue(ConnectLocation));
                return;
            }
            Save(subUrl, profiles, account, key);
        }

        public static void Save(string subUrl, List<VlessLink> profiles, AccountState account, string location)
        {
            try
            {
                var snapshot = new SubscriptionSnapshot
                {
                    SubUrl = subUrl,
                    Status = account != null ? account.Status : null,
                    ExpireAtUtc = account != null ? ParseIsoUtc(account.ExpireAt) : null,
                    SavedAtUtc = DateTime.UtcNow,
                    Location = ServerLocations.NormalizeCode(location)
                };
                // A null profiles list throws here and is only logged, so the old file stays.
                foreach (VlessLink profile in profiles) snapshot.Links.Add(profile.RawLink);

                // The whole file is overwritten, so only the latest snapshot is kept.
                File.WriteAllText(CachePath, Serialize(snapshot), Encoding.UTF8);
            }
            catch (Exception exception)
            {
                AppLog.Write("sub_cache_write_fail " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>Выход из аккаунта: кэш привязан к пользователю и больше ему не принадлежит.</summary>
        public static void Clear()
        {
            try
            {
                string path = CachePath;
                // A failed delete is only logged, and the file may then outlive the sign-out.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception exception)
            {
                AppLog.Write("sub_cache_clear_fail " + exception.GetType().Name + ": " + exception.Message);
            }
        }
    }
}
