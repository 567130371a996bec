using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    /// <summary>
    /// Immutable description of a domain‑based Bypass (the "not through the proxy" list).
    /// Sites are normalised to bare, lower‑case host names (<c>sberbank.ru</c>) and cover
    /// their sub‑domains too.
    /// </summary>
    public sealed class BypassRules
    {
        public const int MaxSites     = 500;
        public const int MaxKeepSites = 200;

        /// <summary>
        /// One shared read-only empty instance. Many paths return it, so two empty lists may be the
        /// same object.
        /// </summary>
        private static readonly ReadOnlyCollection<string> NoSites = new ReadOnlyCollection<string>(new List<string>());

        // A single DNS name: letters/digits/hyphen labels separated by dots, no leading/
        // trailing hyphen, ending in a letter TLD or a punycode TLD such as "xn--p1ai".
        private static readonly Regex SitePattern = new Regex(
            "^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\.)+(?:xn--[a-z0-9-]{2,59}|[a-z]{2,63})\\z",
            RegexOptions.CultureInvariant);

        private static readonly char[] TailSeparators = new[] { '/', '?', '#' };

        /// <summary>
        /// Both switches are off.
        /// </summary>
        public static readonly BypassRules Empty   = new BypassRules(false, null, false, null);
        /// <summary>
        /// Both switches are on with no sites. Deserialize returns this for null or empty text.
        /// </summary>
        public static readonly BypassRules Default = new BypassRules(true, null, true, null);

        private readonly ReadOnlyCollection<string> _sites;
        private readonly ReadOnlyCollection<string> _serverSites;
        private readonly ReadOnlyCollection<string> _activeSites;
        private readonly ReadOnlyCollection<string> _activeOwnSites;
        private readonly ReadOnlyCollection<string> _activeServerSites;
        private readonly ReadOnlyCollection<string> _keepSites;
        private readonly ReadOnlyCollection<string> _activeKeepSites;
        private readonly ReadOnlyCollection<string> _activeSitesExceptKept;
        private readonly ReadOnlyCollection<string> _serverApps;
        private readonly int _serverDupCount;

        /// <summary>
        /// Preset entries are not normalised here; they pass through NormalizeSite only when added
        /// to a list. A sub-domain such as "online.sberbank.ru" stays a separate entry, because
        /// deduplication is by exact name.
        /// </summary>
        private static readonly ReadOnlyCollection<BypassPreset> PresetList = new ReadOnlyCollection<BypassPreset>(new List<BypassPreset>
        {
            new BypassPreset("ru_banks", "Банки РФ", new[]
            {
                "sberbank.ru", "sbrf.ru", "online.sberbank.ru", "tinkoff.ru", "tbank.ru", "alfabank.ru", "vtb.ru",
                "gazprombank.ru", "psbank.ru", "raiffeisen.ru", "mkb.ru", "open.ru", "sovcombank.ru"
            }),
            new BypassPreset("ru_gov", "Госуслуги и ведомства", new[]
            {
                "gosuslugi.ru", "nalog.ru", "nalog.gov.ru", "mos.ru", "pfr.gov.ru", "sfr.gov.ru", "fssp.gov.ru",
                "mvd.ru", "gibdd.ru", "rosreestr.gov.ru", "kadastr.ru"
            }),
            new BypassPreset("ru_shops", "Магазины и маркетплейсы", new[]
            {
                "ozon.ru", "wildberries.ru", "avito.ru", "dns-shop.ru", "mvideo.ru", "citilink.ru", "lamoda.ru",
                "sbermegamarket.ru", "market.yandex.ru"
            }),
            new BypassPreset("ru_media", "Российские сервисы", new[]
            {
                "yandex.ru", "ya.ru", "mail.ru", "vk.com", "vk.ru", "rutube.ru", "kinopoisk.ru", "2gis.ru",
                "dzen.ru", "ok.ru", "hh.ru", "sberdisk.ru"
            })
        });

        /// <summary>
        /// The server list is switched on by default here.
        /// </summary>
        public BypassRules(bool enabled, IEnumerable<string> sites)
            : this(enabled, sites, true, null) { }

        public BypassRules(bool enabled, IEnumerable<string> sites, bool serverEnabled, IEnumerable<string> serverSites)
            : this(enabled, sites, serverEnabled, serverSites, null) { }

        /// <param name="keepSites">
        /// Server‑declared domains that, together with their sub‑domains, are left out of
        /// <see cref="ActiveSitesExceptKept"/>; effective only while server sites are active.
        /// </param>
        public BypassRules(bool enabled, IEnumerable<string> sites, bool serverEnabled, IEnumerable<string> serverSites,
                           IEnumerable<string> keepSites)
            : this(enabled, sites, serverEnabled, serverSites, keepSites, null, 0) { }

        /// <param name="serverApps">apps matched by process NAME – the admin's policy; applied only
        /// while <see cref="ServerEnabled"/>.</param>
        /// <param name="serverAppsRejected">how many entries the server dropped as protected browsers
        /// (count only, negative values become zero).</param>
        public BypassRules(bool enabled, IEnumerable<string> sites, bool serverEnabled, IEnumerable<string> serverSites,
                           IEnumerable<string> keepSites, IEnumerable<string> serverApps, int serverAppsRejected)
        {
            Enabled = enabled;
            ServerEnabled = serverEnabled;
            _sites = Clean(sites, MaxSites);
            _serverSites = Clean(serverSites, MaxSites);
            _keepSites = Clean(keepSites, MaxKeepSites);
            _serverApps = CleanApps(serverApps);
            // Only the passed count is kept; any entries CleanApps drops are not added to it.
            ServerAppsRejected = serverAppsRejected < 0 ? 0 : serverAppsRejected;

            var ownActive = enabled ? _sites : NoSites;
            var srvActive = serverEnabled ? _serverSites : NoSites;
            _activeSites      = Merge(ownActive, srvActive);
            _activeOwnSites   = ownActive;
            // Tail relies on Merge putting every active own entry first. Clean has already
            // deduplicated the own list and capped it at MaxSites, so Merge keeps all of it and
            // the own prefix is exactly ownActive.Count long. For example, 498 own entries plus 5
            // new server entries give 500 merged entries and a tail of 2.
            _activeServerSites = Tail(_activeSites, ownActive.Count);
            // This counts overlaps against the whole active server list, including entries past
            // the cap. For example, own {a.ru, b.ru} and server {b.ru, c.ru} give ActiveSites
            // a.ru, b.ru, c.ru, ActiveServerCount 1, ServerDupCount 1 and AppliedServerCount 2.
            _serverDupCount   = CountDuplicates(srvActive, ownActive);
            _activeKeepSites  = ActiveKeep(_keepSites, ownActive, srvActive);
            // This must run after ActiveKeep, because Subtract removes only keep entries that
            // survived the own-list filter. Own entries are always retained.
            _activeSitesExceptKept = Subtract(_activeSites, ownActive, _activeKeepSites);
        }

        /// <summary>The user's switch for their own list.</summary>
        public bool   Enabled { get; private set; }

        /// <summary>The switch for the server (company) list and the server's app policy.</summary>
        public bool ServerEnabled { get; private set; }

        /// <summary>The user's own list as stored – see <see cref="ActiveSites"/> for the list actually applied.</summary>
        public IList<string> Sites { get { return _sites; } }

        /// <summary>The server (company) list as stored.</summary>
        public IList<string> ServerSites { get { return _serverSites; } }
        /// <summary>
        /// Reports the stored list whether or not ServerEnabled is set.
        /// </summary>
        public bool          HasServerSites { get { return _serverSites.Count > 0; } }

        /// <summary>The bypass list actually applied: the active <see cref="Sites"/> followed by the
        /// active <see cref="ServerSites"/> (deduplicated, own entries first, capped at <see cref="MaxSites"/>).</summary>
        public IList<string> ActiveSites { get { return _activeSites; } }

        /// <summary>How many entries of <see cref="ActiveSites"/> come after the user's own entries.</summary>
        public int ActiveServerCount { get { return _activeServerSites.Count; } }

        /// <summary>How many applied entries came from the server – the appended entries plus the
        /// server entries that duplicate the user's own ones.</summary>
        public int AppliedServerCount { get { return _activeServerSites.Count + _serverDupCount; } }

        /// <summary>The number of active server entries that are also in the user's active list.</summary>
        public int ServerDupCount { get { return _serverDupCount; } }

        /// <summary>The server's app policy. Always normalized: no path, no protected browser.</summary>
        public IList<string> ServerApps { get { return _serverApps; } }

        /// <summary>The server's app policy as applied – empty unless <see cref="ServerEnabled"/>.</summary>
        public IList<string> ActiveServerApps { get { return ServerEnabled ? _serverApps : NoSites; } }

        /// <summary>How many server‑app entries the server had to drop because they named a browser.</summary>
        public int ServerAppsRejected { get; private set; }

        /// <summary>The user's OWN list as actually applied – <see cref="Sites"/> gated by <see cref="Enabled"/>,
        /// with no server entries merged in (contrast <see cref="ActiveSites"/>).</summary>
        public IList<string> ActiveOwnSites { get { return _activeOwnSites; } }

        /// <summary>The server entries that fit into <see cref="ActiveSites"/> after the user's own ones.</summary>
        public IList<string> ActiveServerSites { get { return _activeServerSites; } }

        /// <summary>The server's keep list as stored.</summary>
        public IList<string> KeepSites { get { return _keepSites; } }

        /// <summary>The keep domains in effect: empty unless server sites are active, and without the
        /// domains already covered by the user's own active list.</summary>
        public IList<string> ActiveKeepSites { get { return _activeKeepSites; } }

        /// <summary><see cref="ActiveSites"/> minus the <see cref="ActiveKeepSites"/> domains, their
        /// children and their parents; the user's own entries always stay.</summary>
        public IList<string> ActiveSitesExceptKept { get { return _activeSitesExceptKept; } }

        /// <summary>
        /// Refers to the user's own stored list only, regardless of Enabled or any server entries.
        /// </summary>
        public bool IsEmpty { get { return _sites.Count == 0; } }

        /// <summary>
        /// Refers to the user's own stored list only, regardless of Enabled or any server entries.
        /// </summary>
        public bool IsFull { get { return _sites.Count >= MaxSites; } }

        public BypassRules WithEnabled(bool enabled)
        {
            // Returning this when nothing changes keeps the reference stable. The list-changing
            // methods always build a new instance.
            if (enabled == Enabled) return this;
            return new BypassRules(enabled, _sites, ServerEnabled, _serverSites, _keepSites, _serverApps, ServerAppsRejected);
        }

        public BypassRules WithSites(IEnumerable<string> sites)
        {
            return new BypassRules(Enabled, sites, ServerEnabled, _serverSites, _keepSites, _serverApps, ServerAppsRejected);
        }

        public BypassRules WithServerEnabled(bool serverEnabled)
        {
            if (serverEnabled == ServerEnabled) return this;
            return new BypassRules(Enabled, _sites, serverEnabled, _serverSites, _keepSites, _serverApps, ServerAppsRejected);
        }

        public BypassRules WithServerSites(IEnumerable<string> serverSites)
        {
            return new BypassRules(Enabled, _sites, ServerEnabled, serverSites, _keepSites, _serverApps, ServerAppsRejected);
        }

        public BypassRules WithServerList(IEnumerable<string> serverSites, IEnumerable<string> keepSites)
        {
            return WithServerList(serverSites, keepSites, null, 0);
        }

        public BypassRules WithServerList(IEnumerable<string> serverSites, IEnumerable<string> keepSites,
                                          IEnumerable<string> serverApps, int serverAppsRejected)
        {
            return new BypassRules(Enabled, _sites, ServerEnabled, serverSites, keepSites, serverApps, serverAppsRejected);
        }

        public BypassRules WithAdded(IEnumerable<string> sites)
        {
            if (sites == null) return this;
            // Additions go after the existing entries. Once MaxSites is reached, Clean keeps the
            // existing ones and drops the newest.
            var list = new List<string>(_sites);
            list.AddRange(sites);
            return new BypassRules(Enabled, list, ServerEnabled, _serverSites, _keepSites, _serverApps, ServerAppsRejected);
        }

        public BypassRules WithAdded(string site)
        {
            return WithAdded(new[] { site });
        }

        public BypassRules WithRemoved(string site)
        {
            var normalized = NormalizeSite(site);
            if (normalized == null || !_sites.Contains(normalized)) return this;
            var list = new List<string>(_sites);
            list.Remove(normalized);
            return new BypassRules(Enabled, list, ServerEnabled, _serverSites, _keepSites, _serverApps, ServerAppsRejected);
        }

        public bool Contains(string site)
        {
            // This checks only the user's stored list; server entries and the Enabled switch are
            // not considered.
            var normalized = NormalizeSite(site);
            return normalized != null && _sites.Contains(normalized);
        }

        /// <summary>True when every given site is in the user's list; false for an empty sequence,
        /// true for null.</summary>
        public bool ContainsAll(IEnumerable<string> sites)
        {
            if (sites == null) return true;
            var any = false;
            foreach (var s in sites)
            {
                any = true;
                if (!Contains(s)) return false;
            }
            return any;
        }

        // ---- serialisation: "1|site1,site2" / "0|" (versioned, tolerant) ---------------

        public string Serialize()
        {
            var sb = new StringBuilder(16 + _sites.Count * 12);
            sb.Append(Enabled ? '1' : '0').Append('|');
            for (var i = 0; i < _sites.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(_sites[i]);
            }
            return sb.ToString();
        }

        public static BypassRules Deserialize(string text)
        {
            // Null or empty text gives Default: both switches on and no sites.
            if (string.IsNullOrEmpty(text)) return Default;
            var enabled = true;
            var body = text;
            var bar = text.IndexOf('|');
            if (bar >= 0)
            {
                var flag = text.Substring(0, bar).Trim();
                // The flag is honoured only if it is exactly "0" or "1". Otherwise the whole text,
                // bar included, is parsed as the site list and the own list stays enabled.
                if (flag == "0" || flag == "1")
                {
                    enabled = flag == "1";
                    body = text.Substring(bar + 1);
                }
            }
            // Several separators are accepted so hand-edited or pasted lists parse. "a.ru
            // b.ru;c.ru" gives three entries.
            var parts = body.Split(new[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The two-argument constructor leaves the server list switched on, with no server
            // sites.
            return new BypassRules(enabled, parts);
        }

        public static BypassRules Deserialize(string text, bool? serverEnabled)
        {
            var rules = Deserialize(text);
            // A null value keeps the server switch on, as Deserialize sets it.
            if (!serverEnabled.HasValue) return rules;
            return rules.WithServerEnabled(serverEnabled.Value);
        }

        /// <summary>
        /// User input → bare lower‑case host name, or null when it is not one. Scheme, path, query,
        /// fragment, credentials, port, "*." wildcards, surrounding dots and a leading "www." are stripped.
        /// </summary>
        public static string NormalizeSite(string raw)
        {
            if (raw == null) return null;
            var site = raw.Trim().ToLowerInvariant();
            if (site.Length == 0) return null;
            var scheme = site.IndexOf("://", StringComparison.Ordinal);
            // The scheme goes first, so its "//" is not taken as a path separator below.
            if (scheme >= 0) site = site.Substring(scheme + 3);
            // Path, query and fragment are cut before looking for '@' and ':'. That way an '@' or
            // ':' inside them is not mistaken for credentials or a port. Cutting at each separator
            // in turn leaves the text before whichever comes first, so their order does not
            // matter.
            foreach (var separator in TailSeparators)
            {
                var cut = site.IndexOf(separator);
                if (cut >= 0) site = site.Substring(0, cut);
            }
            var at = site.LastIndexOf('@');
            if (at >= 0) site = site.Substring(at + 1);
            var colon = site.IndexOf(':');
            if (colon >= 0) site = site.Substring(0, colon);
            while (site.StartsWith("*.", StringComparison.Ordinal)) site = site.Substring(2);
            while (site.StartsWith(".", StringComparison.Ordinal)) site = site.Substring(1);
            while (site.EndsWith(".", StringComparison.Ordinal)) site = site.Substring(0, site.Length - 1);
            if (site.StartsWith("www.", StringComparison.Ordinal)) site = site.Substring(4);
            // 253 is the DNS limit for a name's text length.
            if (site.Length == 0 || site.Length > 253) return null;
            // The pattern needs at least one dot and an alphabetic or "xn--" top label. Single
            // labels, IPv4 addresses, underscores and non-ASCII names are therefore rejected; an
            // internationalised name must be given in punycode.
            if (!SitePattern.IsMatch(site)) return null;
            return site;
        }

        public static bool IsValidSite(string raw)
        {
            return NormalizeSite(raw) != null;
        }

        public static IList<BypassPreset> Presets { get { return PresetList; } }

        public override bool Equals(object obj)
        {
            var other = obj as BypassRules;
            // The derived active lists follow from the compared fields, so only the inputs are
            // compared. List order matters.
            if (other == null || other.Enabled != Enabled || other.ServerEnabled != ServerEnabled) return false;
            return SameList(other._sites, _sites) && SameList(other._serverSites, _serverSites)
                && SameList(other._keepSites, _keepSites) && SameList(other._serverApps, _serverApps)
                && other.ServerAppsRejected == ServerAppsRejected;
        }

        private static bool SameList(IList<string> a, IList<string> b)
        {
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Integer overflow here wraps in the default unchecked context.
            var h = Enabled ? 17 : 23;
            h = h * 31 + (ServerEnabled ? 5 : 7);
            foreach (var s in _sites)       h = h * 31 + s.GetHashCode();
            foreach (var s in _serverSites) h = h * 31 + s.GetHashCode();
            foreach (var s in _keepSites)   h = h * 31 + s.GetHashCode();
            foreach (var a in _serverApps)  h = h * 31 + a.GetHashCode();
            return h * 31 + ServerAppsRejected;
        }

        public override string ToString()
        {
            return "BypassRules(enabled: " + (Enabled ? "true" : "false")
                 + ", sites: " + _sites.Count
                 + ", serverEnabled: " + (ServerEnabled ? "true" : "false")
                 + ", serverSites: " + _serverSites.Count
                 + ", keepSites: " + _keepSites.Count
                 + ", serverApps: " + _serverApps.Count + ")";
        }

        /// <summary>
        /// How many server entries also appear in the user's own list.
        /// </summary>
        private static int CountDuplicates(ReadOnlyCollection<string> server, ReadOnlyCollection<string> own)
        {
            if (server.Count == 0 || own.Count == 0) return 0;
            var ownSet = new HashSet<string>(own, StringComparer.Ordinal);
            var n = 0;
            foreach (var s in server) if (ownSet.Contains(s)) n++;
            return n;
        }

        /// <summary>
        /// Server‑app policy normalisation = normalise + dedupe + protect + cap, with protection
        /// BEFORE the cap, so a protected entry never takes a slot of a legitimate app.
        /// </summary>
        private static ReadOnlyCollection<string> CleanApps(IEnumerable<string> raw)
        {
            int rejected;
            var kept = BypassApps.Clean(raw, out rejected);
            return kept.Count == 0 ? NoSites : new ReadOnlyCollection<string>(new List<string>(kept));
        }

        private static ReadOnlyCollection<string> Merge(ReadOnlyCollection<string> own, ReadOnlyCollection<string> server)
        {
            // This returns the own list instance itself. Tail then gets skip == Count and yields
            // NoSites.
            if (server.Count == 0) return own;
            var list = new List<string>(Math.Min(MaxSites, own.Count + server.Count));
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in own)    if (seen.Add(s)) list.Add(s);
            foreach (var s in server)
            {
                // Only server entries are checked against the cap, because the own list was
                // already capped at MaxSites by Clean.
                if (list.Count >= MaxSites) break;
                if (seen.Add(s)) list.Add(s);
            }
            return list.Count == 0 ? NoSites : new ReadOnlyCollection<string>(list);
        }

        /// <summary>The server segment of a merged list – everything after the own‑list prefix.</summary>
        private static ReadOnlyCollection<string> Tail(ReadOnlyCollection<string> merged, int skip)
        {
            if (skip <= 0) return merged;
            if (skip >= merged.Count) return NoSites;
            var list = new List<string>(merged.Count - skip);
            for (var i = skip; i < merged.Count; i++) list.Add(merged[i]);
            return new ReadOnlyCollection<string>(list);
        }

        /// <summary>
        /// The keep list narrowed to what is in effect: empty unless server sites are active, and
        /// a keep entry already covered by the user's own list stays out.
        /// </summary>
        private static ReadOnlyCollection<string> ActiveKeep(ReadOnlyCollection<string> keep, ReadOnlyCollection<string> ownActive, ReadOnlyCollection<string> serverActive)
        {
            // With the server list switched off or empty, no server entry can be excepted, so the
            // keep list is ignored entirely.
            if (keep.Count == 0 || serverActive.Count == 0) return NoSites;
            var list = new List<string>(keep.Count);
            // A keep entry equal to or beneath one of the user's own sites is dropped. With own
            // "partner.test", keep "sso.partner.test" has no effect, and the user's choice wins.
            foreach (var k in keep) if (!CoveredBy(ownActive, k)) list.Add(k);
            return list.Count == 0 ? NoSites : new ReadOnlyCollection<string>(list);
        }

        /// <summary>
        /// <see cref="ActiveSites"/> minus the keep entries, any child of one and any parent of one.
        /// When nothing is excepted this is <see cref="ActiveSites"/> itself.
        /// </summary>
        private static ReadOnlyCollection<string> Subtract(ReadOnlyCollection<string> active, ReadOnlyCollection<string> ownActive, ReadOnlyCollection<string> keepActive)
        {
            // This returns the same instance as ActiveSites when nothing is excepted.
            if (keepActive.Count == 0) return active;
            // Example: with keep "sso.partner.test", the server entries "sso.partner.test",
            // "a.sso.partner.test" and the parent "partner.test" are dropped. A sibling such as
            // "www2.partner.test" stays.
            var list = new List<string>(active.Count);
            foreach (var s in active)
                // The user's OWN entry is never excepted, even if it is exactly a keep host or a child of one
                // (e.g. they added sso.partner-a.test). A SERVER entry under a kept domain is still excepted.
                if (ownActive.Contains(s) || (!CoversAny(s, keepActive) && !CoveredBy(keepActive, s))) list.Add(s);
            return list.Count == 0 ? NoSites : new ReadOnlyCollection<string>(list);
        }

        /// <summary>True if one of the domains equals the site or resides beneath it.</summary>
        private static bool CoversAny(string site, ReadOnlyCollection<string> domains)
        {
            foreach (var d in domains) if (Covers(site, d)) return true;
            return false;
        }

        /// <summary>True if <paramref name="domain"/> equals one of the <paramref name="sites"/> or sits beneath one.</summary>
        private static bool CoveredBy(ReadOnlyCollection<string> sites, string domain)
        {
            foreach (var s in sites) if (Covers(s, domain)) return true;
            return false;
        }

        // Ordinal ASCII; the site list is already normalised (lower-case, trimmed).
        private static bool Covers(string site, string domain)
        {
            // The "." prefix makes a match need a whole label: "mysberbank.ru" is not under
            // "sberbank.ru", but "online.sberbank.ru" is.
            return string.Equals(domain, site, StringComparison.Ordinal)
                || domain.EndsWith("." + site, StringComparison.Ordinal);
        }

        private static ReadOnlyCollection<string> Clean(IEnumerable<string> raw, int cap)
        {
            if (raw == null) return NoSites;
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in raw)
            {
                var site = NormalizeSite(item);
                if (site == null || !seen.Add(site)) continue;
                list.Add(site);
                if (list.Count >= cap) break;
            }
            return list.Count == 0 ? NoSites : new ReadOnlyCollection<string>(list);
        }
    }

    public sealed class BypassPreset
    {
        /// <summary>
        /// Only this assembly can build presets. The site array is copied, so later changes to it
        /// do not show through.
        /// </summary>
        internal BypassPreset(string id, string title, string[] sites)
        {
            Id = id;
            Title = title;
            Sites = new ReadOnlyCollection<string>(new List<string>(sites));
        }

        public string Id { get; private set; }
        public string Title { get; private set; }
        public IList<string> Sites { get; private set; }
    }

    /// <summary>
    /// The server's explicit app policy, matched by process image name. Protected browsers
    /// and the product's own processes are never accepted.
    /// </summary>
    public static class BypassApps
    {
        public const int MaxServerApps = 200;

        /// <summary>Browser image names that are never exempted.</summary>
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> ProtectedNames =
            new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[]
            {
                "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe",
                "browser.exe",
                "vivaldi.exe", "brave.exe", "iexplore.exe", "tor.exe",
            });

        /// <summary>Image names starting with this prefix are never exempted.</summary>
        public const string ProtectedPrefix = "cydatra";

        /// <summary>
        /// These are the characters Windows forbids in file names. Control characters below 0x20
        /// are rejected separately.
        /// </summary>
        private static readonly char[] Forbidden = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        /// <summary>
        /// Admin value → normal lower‑case image NAME, or null when it cannot be one: any path is
        /// dropped, surrounding quotes stripped, a missing ".exe" supplied only for a name without
        /// a dot (a name with another extension is rejected). Whitespace is trimmed; control
        /// characters and characters invalid in file names are rejected.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (raw == null) return null;
            var trimmed = raw.Trim();
            // A length above 1 keeps a lone quote from being stripped to nothing. That lone quote
            // is later rejected as forbidden.
            if (trimmed.Length > 1 && trimmed.StartsWith("\"", StringComparison.Ordinal)
                && trimmed.EndsWith("\"", StringComparison.Ordinal))
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
            // A URL is rejected before the path is stripped. Otherwise its last segment would pass
            // as an image name.
            if (trimmed.Length == 0 || trimmed.IndexOf("://", StringComparison.Ordinal) >= 0) return null;
            var slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            // Either slash ends the path, so "C:\Program Files\App\App.EXE" gives "app.exe". A
            // colon left without a path, as in "c:app", is rejected below.
            if (slash >= 0) trimmed = trimmed.Substring(slash + 1);
            // The text is trimmed again because text after a path separator may start with spaces.
            var value = FoldCoreCase(trimmed.Trim().ToLowerInvariant());
            if (value.Length == 0 || value.Length > 255) return null;
            // ".exe" is supplied only when there is no dot at all: "tool" becomes "tool.exe",
            // while "tool.bat" and "my.tool" become null. The 255 check runs before the suffix is
            // added, so an appended result can be up to 259 characters.
            if (!value.EndsWith(".exe", StringComparison.Ordinal))
            {
                if (value.IndexOf('.') >= 0) return null;
                value += ".exe";
            }
            // This covers input that was ".exe" or just "exe" with nothing before it.
            if (value == ".exe") return null;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c < 0x20 || Array.IndexOf(Forbidden, c) >= 0) return null;
            }
            return value;
        }

        /// <summary>True for a protected browser or the product's own process name.</summary>
        public static bool IsProtected(string normalized)
        {
            // Null or empty input is not protected. Normalize returns null for such values before
            // this is reached.
            if (string.IsNullOrEmpty(normalized)) return false;
            var v = FoldCoreCase(normalized.Trim().ToLowerInvariant());
            // Anything starting with the prefix is protected, so both "cydatra.exe" and
            // "cydatratool.exe" are refused. Input is folded again here, so callers may pass a
            // name that has not been through Normalize.
            return v.StartsWith(ProtectedPrefix, StringComparison.Ordinal) || ProtectedNames.Contains(v);
        }

        /// <summary>U+017F LATIN SMALL LETTER LONG S → ASCII 's'; the K sign → ASCII 'k'.</summary>
        public static string FoldCoreCase(string value)
            => value.Replace('ſ', 's').Replace('K', 'k');

        /// <summary>Normalised + dedup + protected-rejected + capped list, input order,
        /// ordinal equality. <paramref name="rejected"/> counts the protected names dropped.</summary>
        public static IList<string> Clean(IEnumerable<string> raw, out int rejected)
        {
            rejected = 0;
            var kept = new List<string>();
            if (raw == null) return kept;
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in raw)
            {
                var name = Normalize(item);
                // Deduplication happens before the protected check, so a repeated browser counts
                // once. ["chrome.exe", "Chrome.EXE"] gives rejected = 1. Protected names never use
                // up one of the MaxServerApps slots.
                if (name == null || !seenNames.Add(name)) continue;
                if (IsProtected(name)) { rejected++; continue; }
                kept.Add(name);
                // Input after the 200th kept name is not read, so rejected counts only protected
                // names seen before the cap.
                if (kept.Count >= MaxServerApps) break;
            }
            return kept;
        }
    }

    /// <summary>
    /// One editable row of a Bypass list.
    /// </summary>
    public sealed class BypassEntry
    {
        public string Domain;
        public string Match;
        public string Category;
    }
}
