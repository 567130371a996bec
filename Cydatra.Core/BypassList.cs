using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// The served sites-bypass list: the set of catalogued domains the app routes
    /// OUTSIDE the tunnel, plus keep overrides and served app names. Pure parse/validate
    /// into an immutable result — no file, HTTP, registry, COM or process work. Every
    /// entry is validated through <see cref="BypassRules.NormalizeSite"/>; a bad entry
    /// is skipped, never the list.
    /// </summary>
    public sealed class BypassList
    {
        /// <summary>The /v1/bypass response body cap (256 KiB).</summary>
        public const int MaxResponseBytes = 256 * 1024;

        /// <summary>Server-dictated refresh cadence default and clamp (6 h default).</summary>
        public const int TtlDefaultS = 6 * 3600;
        /// <summary>
        /// The TTL is clamped to 15 minutes through 24 hours: 60 becomes 900, and 100000 becomes
        /// 86400.
        /// </summary>
        public const int TtlMinS = 15 * 60;
        public const int TtlMaxS = 24 * 3600;

        /// <summary>Publish-script version cap (≤ 64 chars, longer truncated).</summary>
        public const int MaxVersionLength = 64;

        /// <summary>Telemetry field limit (32 chars).</summary>
        public const int TelemetryVersionLength = 32;
        public const string NoVersion = "none";

        /// <summary>The two match kinds.</summary>
        public const string MatchSuffix = "suffix";
        public const string MatchExact = "exact";

        /// <summary>Category grouping buckets.</summary>
        public const string CategoryBank = "bank";
        public const string CategoryGov = "gov";
        public const string CategoryPayment = "payment";
        public const string CategoryService = "service";
        public const string CategoryTelecom = "telecom";
        public const string CategoryShop = "shop";
        public const string CategoryGame = "game";
        public const string CategoryMedia = "media";
        public const string CategoryOther = "other";

        private readonly ReadOnlyCollection<BypassEntry> _entries;   // validated, de-duplicated
        private readonly ReadOnlyCollection<string> _sites;          // cleaned + distinct, server order
        private readonly ReadOnlyCollection<string> _keep;           // cleaned keep overrides
        private readonly ReadOnlyCollection<string> _apps;           // cleaned served app names

        private BypassList(
            string listVersion,
            int ttlSeconds,
            List<BypassEntry> entries,
            List<string> sites,
            List<string> keep,
            IList<string> apps,
            int appsRejected)
        {
            // A null version is stored as empty, never null.
            ListVersion = listVersion ?? string.Empty;
            TtlSeconds = ClampTtl(ttlSeconds);
            // Empty inputs share the static empty collections. Entries, sites and keep are fresh
            // lists built by Parse and are wrapped as they are.
            _entries = entries == null || entries.Count == 0
                ? NoEntries : new ReadOnlyCollection<BypassEntry>(entries);
            _sites = sites == null || sites.Count == 0
                ? NoSites : new ReadOnlyCollection<string>(sites);
            _keep = keep == null || keep.Count == 0
                ? NoSites : new ReadOnlyCollection<string>(keep);
            _apps = apps == null || apps.Count == 0
                ? NoSites : new ReadOnlyCollection<string>(new List<string>(apps));
            // A negative count is stored as 0.
            AppsRejected = appsRejected < 0 ? 0 : appsRejected;
        }

        /// <summary>Publish-script version (trimmed, ≤ 64 chars).</summary>
        public string ListVersion { get; private set; }

        /// <summary>Server-dictated refresh TTL in seconds, already clamped.</summary>
        public int TtlSeconds { get; private set; }

        /// <summary>Validated, de-duplicated entries.</summary>
        public IList<BypassEntry> Entries { get { return _entries; } }

        /// <summary>Cleaned, de-duplicated site strings in server order.</summary>
        public IList<string> Sites { get { return _sites; } }

        /// <summary>Keep overrides (cleaned).</summary>
        public IList<string> Keep { get { return _keep; } }

        /// <summary>
        /// Cleaned, de-duplicated served bypass-app names in server order.
        /// </summary>
        public IList<string> Apps { get { return _apps; } }

        /// <summary>How many served app names the cleaning rejected.</summary>
        public int AppsRejected { get; private set; }

        /// <summary>No validated site entries.</summary>
        public bool IsEmpty { get { return _sites.Count == 0; } }

        /// <summary>
        /// Parses and validates a /v1/bypass body; null when the body is not a
        /// parseable object or the entries array is missing. Individual bad
        /// entries/keeps/apps are skipped (degrade the entry only, never the list).
        /// An empty but well-formed response parses to an empty list (IsEmpty).
        /// </summary>
        public static BypassList Parse(string json)
        {
            // A null or empty body is unparseable, so it gives null, not an empty list.
            if (string.IsNullOrEmpty(json)) return null;

            Dictionary<string, object> obj;
            try
            {
                // A malformed body makes the parse throw, and that is caught as null. A root that
                // is not an object also gives null.
                obj = Json.Parse(json) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return null;
            }
            if (obj == null) return null;

            object entriesNode;
            var entriesArr = obj.TryGetValue("entries", out entriesNode)
                ? entriesNode as List<object> : null;
            // A missing or non-array "entries" rejects the whole response. Missing "keep" or
            // "apps" only leaves those lists empty.
            if (entriesArr == null) return null;

            string listVersion = Json.GetScalarString(obj, "listVersion");
            listVersion = listVersion == null ? string.Empty : listVersion.Trim();
            if (listVersion.Length > MaxVersionLength)
                listVersion = listVersion.Substring(0, MaxVersionLength);

            // An absent ttlSeconds takes the 6-hour default. Every value is then clamped in the
            // constructor.
            int ttl = Json.GetInt(obj, "ttlSeconds", TtlDefaultS);

            var entries = new List<BypassEntry>();
            var sites = new List<string>();
            // Duplicates are compared in normalized form. The first occurrence keeps its match and
            // category, and later ones are dropped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in entriesArr)
            {
                var e = raw as Dictionary<string, object>;
                if (e == null) continue;

                // BypassRules.NormalizeSite is the shared validator; invalid names self-reject.
                string domain = BypassRules.NormalizeSite(Json.GetString(e, "domain"));
                if (domain == null || !seen.Add(domain)) continue;

                string matchVal = Json.GetString(e, "match");
                entries.Add(new BypassEntry
                {
                    Domain = domain,
                    Match = string.Equals(matchVal, MatchExact, StringComparison.OrdinalIgnoreCase)
                        ? MatchExact : MatchSuffix,
                    Category = NormalizeCategory(Json.GetString(e, "category"))
                });
                sites.Add(domain);
                // Only accepted, distinct domains count toward the 500 cap, so bad entries and
                // duplicates use none of it. Entries and Sites always have the same length.
                if (sites.Count >= 500) break;
            }

            int appsRejected;
            var apps = ParseApps(obj, out appsRejected);
            return new BypassList(listVersion, ttl, entries, sites, ParseKeep(obj), apps, appsRejected);
        }

        /// <summary>
        /// The "apps" array → the enabled app names in server order, cleaned by
        /// <see cref="BypassApps"/>.Clean. Absent array ⇒ no app entries.
        /// </summary>
        private static IList<string> ParseApps(Dictionary<string, object> obj, out int rejected)
        {
            rejected = 0;
            object node;
            var arr = obj.TryGetValue("apps", out node) ? node as List<object> : null;
            if (arr == null) return new List<string>();

            var raw = new List<string>(arr.Count);
            foreach (var item in arr)
            {
                var a = item as Dictionary<string, object>;
                if (a == null) continue;
                // enabled defaults true ⇒ a missing field counts as enabled.
                if (!Json.GetBool(a, "enabled", true)) continue;
                string name = Json.GetString(a, "name");
                // Disabled, nameless and non-object items are dropped here. They are not counted
                // in the rejected total, which comes only from Clean.
                if (!string.IsNullOrEmpty(name)) raw.Add(name);
            }
            return BypassApps.Clean(raw, out rejected);
        }

        /// <summary>
        /// Keep: an array of {domain} objects → cleaned keep list (invalid
        /// entries skipped). Absent array ⇒ empty list.
        /// </summary>
        private static List<string> ParseKeep(Dictionary<string, object> obj)
        {
            var keep = new List<string>();
            object node;
            var arr = obj.TryGetValue("keep", out node) ? node as List<object> : null;
            if (arr == null) return keep;

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in arr)
            {
                var k = raw as Dictionary<string, object>;
                if (k == null) continue;
                string domain = BypassRules.NormalizeSite(Json.GetString(k, "domain"));
                if (domain != null && seen.Add(domain))
                {
                    keep.Add(domain);
                    // Keep stops at 200 distinct valid domains.
                    if (keep.Count >= 200) break;
                }
            }
            return keep;
        }

        /// <summary>TTL clamp: values outside the range snap to the nearest bound.</summary>
        public static int ClampTtl(int ttlSeconds)
        {
            if (ttlSeconds < TtlMinS) return TtlMinS;
            if (ttlSeconds > TtlMaxS) return TtlMaxS;
            return ttlSeconds;
        }

        /// <summary>Known category tokens in display order.</summary>
        public static readonly ReadOnlyCollection<string> KnownCategories =
            new ReadOnlyCollection<string>(new[]
            {
                CategoryBank, CategoryGov, CategoryPayment, CategoryTelecom,
                CategoryShop, CategoryGame, CategoryMedia, CategoryService, CategoryOther
            });

        private static readonly ReadOnlyCollection<BypassEntry> NoEntries =
            new ReadOnlyCollection<BypassEntry>(new List<BypassEntry>());

        private static readonly ReadOnlyCollection<string> NoSites =
            new ReadOnlyCollection<string>(new List<string>());

        /// <summary>Trims + lowercases a category token; unknown/empty/absent ⇒ CategoryOther.</summary>
        public static string NormalizeCategory(string category)
        {
            if (category == null) return CategoryOther;
            string c = category.Trim().ToLowerInvariant();
            // Only a known token is returned, lowercased and trimmed: " Bank " gives "bank", and
            // "banks" gives "other".
            foreach (var known in KnownCategories)
                if (string.Equals(known, c, StringComparison.Ordinal)) return c;
            return CategoryOther;
        }

        /// <summary>Russian display heading for a category token (unknown ⇒ CategoryOther).</summary>
        public static string CategoryTitle(string category)
        {
            switch (NormalizeCategory(category))
            {
                case CategoryBank: return "Банки";
                case CategoryGov: return "Госуслуги";
                case CategoryPayment: return "Платежи";
                case CategoryTelecom: return "Связь";
                case CategoryShop: return "Магазины и доставка";
                case CategoryGame: return "Игры и загрузки";
                case CategoryMedia: return "Видео и сервисы";
                case CategoryService: return "Сервис Cydatra";
                // This covers "other", the only token left after normalizing.
                default: return "Прочее";
            }
        }

        /// <summary>
        /// Registered sites grouped by category, in fixed KnownCategories order,
        /// empty groups omitted, original server order inside each group.
        /// </summary>
        public IList<KeyValuePair<string, IList<string>>> SitesByCategory()
        {
            var groups = new List<KeyValuePair<string, IList<string>>>();
            foreach (var cat in KnownCategories)
            {
                var list = new List<string>();
                // Every entry's category came from NormalizeCategory, so each entry lands in
                // exactly one group. The scan is 9 passes over at most 500 entries.
                foreach (var e in _entries)
                    if (string.Equals(e.Category, cat, StringComparison.Ordinal)) list.Add(e.Domain);
                if (list.Count > 0) groups.Add(new KeyValuePair<string, IList<string>>(cat, list));
            }
            return groups;
        }

        /// <summary>
        /// Telemetry wire form: keeps only ASCII letters, digits, '_' and '-', at most 32 chars
        /// ("publish-2026-06-01" → "publish-2026-06-01"); empty ⇒ "none".
        /// </summary>
        public static string TelemetryVersion(string listVersion)
        {
            if (string.IsNullOrEmpty(listVersion)) return NoVersion;
            var sb = new StringBuilder(Math.Min(listVersion.Length, TelemetryVersionLength));
            foreach (char c in listVersion)
            {
                // Disallowed characters are dropped, not replaced: "v1.2 beta" gives "v12beta".
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9') || c == '_' || c == '-')
                {
                    sb.Append(c);
                    if (sb.Length >= TelemetryVersionLength) break;
                }
            }
            // A version made only of dropped characters gives "none", as an empty one does.
            return sb.Length == 0 ? NoVersion : sb.ToString();
        }

        /// <summary>Tray/diag line: first 8 chars of the telemetry form, else "none".</summary>
        public static string ShortVersion(string listVersion)
        {
            string v = TelemetryVersion(listVersion);
            // Truncation comes after cleaning: "release-abc" gives "release-".
            return v.Length <= 8 ? v : v.Substring(0, 8);
        }

        /// <summary>
        /// Russian plural for a domain count: 1,21,31,… → "1 домен",
        /// 2–4,22–24,… → "3 домена", else "5 доменов" (11–14 are always many).
        /// </summary>
        public static string CountLine(int count)
        {
            return Plural(count, "домен", "домена", "доменов");
        }

        /// <summary>
        /// SiteCountLine uses the same plural rule as CountLine, with "сайт" as the word.
        /// </summary>
        public static string SiteCountLine(int count)
        {
            return Plural(count, "сайт", "сайта", "сайтов");
        }

        private static string Plural(int count, string one, string few, string many)
        {
            // A negative count is shown as 0, e.g. "0 доменов".
            int n = count < 0 ? 0 : count;
            int mod10 = n % 10;
            int mod100 = n % 100;
            string word;
            // The 11–14 teens always take the "many" form: 21 gives one, 22 gives few, 12, 111 and
            // 112 give many.
            if (mod10 == 1 && mod100 != 11) word = one;
            else if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) word = few;
            else word = many;
            return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + word;
        }

        /// <summary>
        /// Display line for one grouped group: "Банки: 3 сайта — alpha, beta, gamma"
        /// (first MaxCategoryExamples sites, "и ещё N" when there are more).
        /// </summary>
        public const int MaxCategoryExamples = 3;
        public static string CategoryLine(string category, IList<string> sites)
        {
            // Null sites count as zero and give only the heading.
            int total = sites == null ? 0 : sites.Count;
            string head = CategoryTitle(category) + ": " + SiteCountLine(total);
            if (total == 0) return head;

            // With 5 sites, three names are listed, followed by " и ещё 2".
            int shown = total < MaxCategoryExamples ? total : MaxCategoryExamples;
            var sb = new StringBuilder(head.Length + shown * 20 + 12);
            sb.Append(head).Append(" — ");
            for (int i = 0; i < shown; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(sites[i]);
            }
            if (total > shown)
                sb.Append(" и ещё ").Append((total - shown).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
