using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    /// <summary>
    /// Location domain from the Locations API: code and hostname normalization, catalog parsing and
    /// interpretation of the served-location response headers.
    ///
    /// Each `locations[]` row: `code` (two Latin letters), `name` and `city` (a plain string or `{ru, en}`),
    /// `status` (`ok/busy/down`; absent is `ok`), `load` (`low/mid/high`) and `nodes` (`{host, port}` rows).
    /// Rows keep the catalog's order.
    /// </summary>
    public static class ServerLocations
    {
        /// <summary>Sticky location request header name.</summary>
        public const string HeaderName = "X-Ion-Location";
        /// <summary>
        /// This is sent whenever no valid code is chosen, so the header always carries a value.
        /// </summary>
        public const string Auto = "auto";
        /// <summary>
        /// HTTP header names are case-insensitive, so these lower-case names match headers however
        /// the server cases them.
        /// </summary>
        public const string ServedHeader = "x-ion-location";
        public const string FallbackHeader = "x-ion-location-fallback";
        /// <summary>
        /// A longer body is rejected whole, not truncated.
        /// </summary>
        public const int BodyMaxChars = 32768;
        public const int CountMax = 60;
        public const int NameMaxChars = 48;
        /// <summary>Per-location node (host, port) rows cap.</summary>
        public const int NodesMax = 16;
        /// <summary>Normalized node-host cap (RFC 1035; covers punycode).</summary>
        public const int HostMaxChars = 253;
        /// <summary>`retry_after_s` cap.</summary>
        public const int RetryAfterMaxSeconds = 86400;

        /// <summary>Node hostname shape: dot-separated lower-case labels of letters, digits and inner hyphens.</summary>
        private static readonly Regex HostRe = new Regex(
            @"^[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)*$",
            RegexOptions.CultureInvariant);

        public static string NormalizeNodeHost(string raw)
        {
            if (raw == null) return null;
            // For example, " Edge-1.Net.. " becomes "edge-1.net". The length is checked after the
            // dots are stripped. Non-ASCII names fail the pattern; punycode passes.
            var h = raw.Trim().ToLowerInvariant();
            while (h.EndsWith(".", StringComparison.Ordinal)) h = h.Substring(0, h.Length - 1);
            return h.Length == 0 || h.Length > HostMaxChars || !HostRe.IsMatch(h) ? null : h;
        }

        private static readonly Regex CodeRe = new Regex("^[a-z]{2}$", RegexOptions.CultureInvariant);

        /// <summary>Trim + lowercase; two Latin letters or `null`.</summary>
        public static string NormalizeCode(string raw)
        {
            if (raw == null) return null;
            var code = raw.Trim().ToLowerInvariant();
            // For example, " DE" becomes "de". Non-ASCII letters fail.
            return CodeRe.IsMatch(code) ? code : null;
        }

        /// <summary>Wire value of the sticky header for a normalized code; `null/invalid -> auto`.</summary>
        public static string HeaderValue(string code)
        {
            return NormalizeCode(code) ?? Auto;
        }

        /// <summary>
        /// Parses the catalog body into the shared list model, or `null` for an unusable body.
        /// Names and cities may be `{ru, en}` objects or plain strings.
        /// Each location `code` is checked against `^[a-z]{2}$` and deduplicated
        /// (the first such row wins); rows without a code or a name are skipped, and at most CountMax rows are kept.
        /// Location-request availability comes from `request.enabled`.
        /// </summary>
        public static LocationsCatalog ParseCatalog(string body)
        {
            // This returns null, not the empty catalog; Fetch turns null into a FormatException.
            if (body == null || body.Length > BodyMaxChars) return null;
            Dictionary<string, object> root;
            // Any parse exception, or a root that is not an object, makes the body unusable.
            try { root = Json.Parse(body) as Dictionary<string, object>; } catch (Exception) { return null; }
            if (root == null) return null;
            var items = new List<ServerLocation>();
            var seen = new HashSet<string>(StringComparer.Ordinal); // locale-invariant
            object rows;
            // A missing or non-array "locations" still yields a catalog: empty, with its request
            // flag.
            if (root.TryGetValue("locations", out rows) && rows is List<object> locationRows)
            {
                foreach (var rowObj in locationRows)
                {
                    // Rows past the cap are dropped.
                    if (items.Count >= CountMax) break;
                    var row = rowObj as Dictionary<string, object>;
                    if (row == null) continue;
                    var code = NormalizeCode(Json.GetString(row, "code"));
                    // The code is claimed before the name check. A duplicate code is dropped even
                    // when the first row with it was dropped for having no name.
                    if (code == null || !seen.Add(code)) continue;
                    string rawRu, rawEn;
                    Pair(row, "name", out rawRu, out rawEn);
                    var nameRu = Clean(rawRu);
                    var nameEn = Clean(rawEn);
                    // When only an English name exists, it is stored as NameRu too.
                    var display = nameRu ?? nameEn;
                    if (display == null) continue;
                    string cityRawRu, cityRawEn;
                    Pair(row, "city", out cityRawRu, out cityRawEn);
                    var cityRu = Clean(cityRawRu);
                    var cityEn = Clean(cityRawEn);
                    // The city uses the same fallback: CityRu holds the English city when no
                    // Russian one exists.
                    items.Add(new ServerLocation(code, display, nameEn, cityRu ?? cityEn, cityEn,
                        StatusOf(Json.GetString(row, "status"), row.ContainsKey("status") && row["status"] != null),
                        LoadOf(Json.GetString(row, "load")),
                        NodesOf(row)));
                }
            }
            var request = Json.GetObject(root, "request");
            return new LocationsCatalog(items, Json.GetBool(request, "enabled", false));
        }

        /// <summary>Bilingual extraction: `{ "ru": ..., "en": ... }` or a plain string (taken as `ru`), both cleaned.
        /// `en` is optional.</summary>
        private static void Pair(Dictionary<string, object> obj, string key, out string ru, out string en)
        {
            ru = null; en = null;
            object value;
            if (obj == null || !obj.TryGetValue(key, out value) || value == null) return;
            // A plain string is taken as ru only; en stays null.
            if (value is string raw) { ru = Clean(raw); return; }
            var pair = value as Dictionary<string, object>;
            if (pair == null) return;
            // An object with neither key gives two nulls, and the row is then skipped for lack of
            // a name.
            ru = Clean(Json.GetString(pair, "ru"));
            en = Clean(Json.GetString(pair, "en"));
        }

        /// <summary>displayName/city contract: trim, collapse whitespace,
        /// cap to NameMaxChars. Empty after cleaning = absent (the other localized field may still carry the row).</summary>
        private static string Clean(string raw)
        {
            if (raw == null) return null;
            // For example, "  New\t York " becomes "New York". The cap applies after collapsing.
            var cleaned = Regex.Replace(raw, @"\s+", " ").Trim();
            if (cleaned.Length == 0) return null;
            return cleaned.Length <= NameMaxChars ? cleaned : cleaned.Substring(0, NameMaxChars);
        }

        /// <summary>`status` wire map: `ok/busy/down`; an absent key is `ok`, an unknown value is `down`.</summary>
        private static LocationStatus StatusOf(string raw, bool present)
        {
            // Matching is case-sensitive, so "OK" or "Busy" becomes down.
            if (!present) return LocationStatus.Ok;
            switch (raw)
            {
                case "ok": return LocationStatus.Ok;
                case "busy": return LocationStatus.Busy;
                default: return LocationStatus.Down;
            }
        }

        /// <summary>`nodes`: `[{ host, port }]` rows, at most NodesMax kept; malformed rows are skipped.
        /// `host` is normalized and deduped per location, `port` a whole number in 1..65535 (fractions are skipped, not truncated).</summary>
        private static IList<LocationNode> NodesOf(Dictionary<string, object> obj)
        {
            var nodes = new List<LocationNode>();
            object raw;
            // A missing or non-array "nodes" gives an empty list, not a skipped location.
            if (obj == null || !obj.TryGetValue("nodes", out raw) || !(raw is List<object> array)) return nodes;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in array)
            {
                // The cap counts kept nodes, not rows read.
                if (nodes.Count >= NodesMax) break;
                var node = item as Dictionary<string, object>;
                if (node == null) continue;
                var host = NormalizeNodeHost(Json.GetString(node, "host"));
                object pv;
                // Only a numeric port passes: 443.0 is kept, while 443.5, "443" and 0 are skipped.
                if (host == null || !node.TryGetValue("port", out pv) || !(pv is double d) || d != Math.Floor(d)
                    || d < 1 || d > 65535) continue;
                // For a repeated host, the first row's port wins.
                if (seen.Add(host)) nodes.Add(new LocationNode(host, (int)d));
            }
            return nodes;
        }

        /// <summary>`load` wire map: `low/mid/high`; anything else -
        /// absent, a non-string, or an unknown token - is `LocationLoad.None`.</summary>
        private static LocationLoad LoadOf(string raw)
        {
            // Matching is case-sensitive; "High" gives None.
            switch (raw)
            {
                case "low": return LocationLoad.Low;
                case "mid": return LocationLoad.Mid;
                case "high": return LocationLoad.High;
                default: return LocationLoad.None;
            }
        }

        /// <summary>Interprets the served-location response headers: values are trimmed and lower-cased; a served value
        /// that is neither `auto` nor a valid code becomes `null`, and an unknown fallback reason becomes `other`.</summary>
        public static ServedLocation ParseServed(string servedHeader, string fallbackHeader)
        {
            var servedNorm = (servedHeader ?? string.Empty).Trim().ToLowerInvariant();
            // "AUTO" becomes auto; anything other than auto or two Latin letters becomes null.
            var served = servedNorm == ServerLocations.Auto ? ServerLocations.Auto : ServerLocations.NormalizeCode(servedNorm);
            var fbNorm = (fallbackHeader ?? string.Empty).Trim().ToLowerInvariant();
            string fb = null;
            // An empty fallback stays null. A known value such as "Down" is lower-cased, and
            // anything else, such as "busy", becomes other.
            if (fbNorm.Length > 0)
                fb = (fbNorm == ServedLocation.FallbackDown || fbNorm == ServedLocation.FallbackUnknown
                      || fbNorm == ServedLocation.FallbackEmpty) ? fbNorm : ServedLocation.FallbackOther; // unknown -> other
            return new ServedLocation(served, fb);
        }
    }

    /// <summary>One geographical server group in the catalog order, plus its `nodes`.</summary>
    public sealed class ServerLocation
    {
        public ServerLocation(string code, string nameRu, string nameEn, string cityRu, string cityEn,
                              LocationStatus status, LocationLoad load, IList<LocationNode> nodes = null)
        {
            Code = code;
            NameRu = nameRu;
            NameEn = nameEn;
            CityRu = cityRu;
            CityEn = cityEn;
            Status = status;        // `down` still exists in the catalog, but
            Load = load;            // can't be selected; missing/unknown `load` collapses to `None`
            // The list is copied, so later changes to the caller's list do not reach the catalog.
            Nodes = new List<LocationNode>(nodes ?? new List<LocationNode>()).AsReadOnly();
        }
        public string Code { get; private set; }
        public string NameRu { get; private set; }
        /// English display name; optional, display falls back to `NameRu`.
        public string NameEn { get; private set; }
        public string CityRu { get; private set; }
        /// Optional like `NameEn`; falls back to `CityRu`.
        public string CityEn { get; private set; }
        public LocationStatus Status { get; private set; }
        public LocationLoad Load { get; private set; }
        public IList<LocationNode> Nodes { get; private set; }
        /// <summary>
        /// Busy locations stay selectable; only down is excluded.
        /// </summary>
        public bool Selectable { get { return Status != LocationStatus.Down; } }

        /// <summary>Row label for ru|en: the English side falls back to the Russian one.</summary>
        public string Name(bool en) { return en ? (NameEn ?? NameRu) : NameRu; }
        public string City(bool en) { return en ? (CityEn ?? CityRu) : CityRu; }
    }

    /// <summary>Immutable catalog snapshot: display positions are list order, after invalid entries are removed.</summary>
    public sealed class LocationsCatalog
    {
        /// <summary>Empty snapshot (also the result of a 404 catalog response).</summary>
        public static readonly LocationsCatalog Empty = new LocationsCatalog(
            new List<ServerLocation>(), false);

        public LocationsCatalog(IList<ServerLocation> locations, bool requestEnabled)
        {
            // The list is copied like Nodes, so the snapshot stays immutable.
            Locations = new List<ServerLocation>(locations ?? new List<ServerLocation>()).AsReadOnly();
            RequestEnabled = requestEnabled;
        }
        public IList<ServerLocation> Locations { get; private set; }
        /// <summary>`request.enabled` of this catalog (`false` when absent).</summary>
        public bool RequestEnabled { get; private set; }
        public bool IsEmpty { get { return Locations.Count == 0; } }
        public ServerLocation ByCode(string code)
        {
            if (code == null) return null;
            // This is an exact ordinal match, so the caller must pass a normalized code: "DE"
            // finds nothing.
            foreach (var row in Locations) if (row.Code == code) return row;
            return null;
        }

        /// <summary>The catalog declares hostname targets for at least one country.</summary>
        public bool HasNodes
        {
            get { foreach (var row in Locations) if (row.Nodes.Count > 0) return true; return false; }
        }

        /// <summary>The country code whose nodes contain `host` (normalized like catalog hosts);
        /// `null` for an unknown or invalid hostname.</summary>
        public string CountryOfHost(string host)
        {
            // The first country listing the host wins; hosts are deduplicated only within one
            // location.
            var wanted = ServerLocations.NormalizeNodeHost(host);
            if (wanted == null) return null;
            foreach (var country in Locations)
                foreach (var node in country.Nodes)
                    if (node.Host == wanted) return country.Code;
            return null;
        }
    }

    /// <summary>One node endpoint a country publishes: hostname + port.</summary>
    public sealed class LocationNode
    {
        public LocationNode(string host, int port)
        {
            Host = host;
            Port = port;
        }
        public string Host { get; private set; }
        public int Port { get; private set; }
    }

    /// <summary>Served-location headers from a response; `Code == null` = the response carried no / a malformed
    /// served header.</summary>
    public sealed class ServedLocation
    {
        public const string FallbackDown = "down";
        public const string FallbackUnknown = "unknown";
        public const string FallbackEmpty = "empty";
        /// <summary>Any other fallback value -> `other`.</summary>
        public const string FallbackOther = "other";

        public ServedLocation(string code, string fallback)
        {
            Code = code;
            Fallback = fallback;
        }
        /// <summary>`auto` / a two-letter country code / `null` (absent or malformed served header).</summary>
        public string Code { get; private set; }
        /// <summary>`down` / `unknown` / `empty` / `other` / `null` (absent fallback header).</summary>
        public string Fallback { get; private set; }

        public static readonly ServedLocation None = new ServedLocation(null, null);
    }

    /// <summary>The user's location request (`POST /app/v1/locations/request`).
    /// No network inside; validation lets the UI disable "send" before any HTTP.</summary>
    public sealed class LocationRequest
    {
        /// <summary>Country text cap.</summary>
        public const int CountryMaxChars = 64;
        /// <summary>Free text cap.</summary>
        public const int ReasonMaxChars = 500;
        /// <summary>`Other` reason text needs at least this many characters after trim.</summary>
        public const int ReasonOtherMinChars = 3;

        /// <summary>Country name as typed.</summary>
        public string Country { get; set; }
        /// <summary>Known catalog code; `null` = suggestion of a country not in the list.</summary>
        public string Code { get; set; }
        /// <summary>Reason enum; `null` = not chosen (blocks the send).</summary>
        public LocationReasonKind? Kind { get; set; }
        /// <summary>Optional text (required when `Kind == Other`).</summary>
        public string Reason { get; set; }

        /// <summary>Country with whitespace collapsed and trimmed.</summary>
        public string CountryTrimmed
        {
            // Whitespace is collapsed before the length limit, so "United   States" counts as 13
            // characters.
            get { return Regex.Replace(Country ?? string.Empty, @"\s+", " ").Trim(); }
        }

        /// <summary>`Reason.Trim()` only.</summary>
        public string ReasonTrimmed { get { return (Reason ?? string.Empty).Trim(); } }

        /// <summary>Wire value for `reasonKind`.</summary>
        public static string Wire(LocationReasonKind kind)
        {
            switch (kind)
            {
                case LocationReasonKind.Games: return "games";
                case LocationReasonKind.Service: return "service";
                case LocationReasonKind.Speed: return "speed";
                case LocationReasonKind.Work: return "work";
                // Other and any undefined enum value both go out as "other".
                default: return "other";
            }
        }

        /// <summary>Validation that needs no I/O.</summary>
        public LocationRequestProblem Problem
        {
            get
            {
                var country = CountryTrimmed;
                // The checks run in this order, so only the first problem found is reported.
                if (country.Length == 0) return LocationRequestProblem.NoCountry;
                if (country.Length > CountryMaxChars) return LocationRequestProblem.CountryTooLong;
                if (Kind == null) return LocationRequestProblem.NoReason;
                // For example, Other with "ab" fails, while "abc" passes.
                if (Kind.Value == LocationReasonKind.Other && ReasonTrimmed.Length < ReasonOtherMinChars)
                    return LocationRequestProblem.NoReasonText;
                // The length limit applies to every kind, not only Other.
                if (ReasonTrimmed.Length > ReasonMaxChars) return LocationRequestProblem.ReasonTooLong;
                return LocationRequestProblem.None;
            }
        }

        /// <summary>Request body: `country`, `code` (an explicit `null` when unknown), `reasonKind` and
        /// `reason` when it is not empty.</summary>
        public string ToJson()
        {
            // The code is normalized again; an invalid code goes out as null, the same as a
            // country not in the list.
            var code = ServerLocations.NormalizeCode(Code);
            var b = new System.Text.StringBuilder();
            b.Append('{')
             .Append("\"country\":").Append(Json.Quote(CountryTrimmed))
             .Append(",\"code\":").Append(code == null ? "null" : Json.Quote(code))
             .Append(",\"reasonKind\":").Append(Kind == null ? "null" : Json.Quote(Wire(Kind.Value)));
            // An empty reason is omitted rather than sent as "".
            if (ReasonTrimmed.Length > 0) b.Append(",\"reason\":").Append(Json.Quote(ReasonTrimmed));
            b.Append('}');
            return b.ToString();
        }
    }

    /// <summary>Ping-report outcome; `Status 0` = nothing sent (no token or a transport error).
    /// `Code` is a short classifier; `RetryAfterS` is the server's `context.retry_after_s` hint.</summary>
    public sealed class LocationPingReportResult
    {
        public LocationPingReportResult(int status, string code, int? retryAfterS)
        {
            Status = status;
            Code = code ?? string.Empty;
            RetryAfterS = retryAfterS;
        }
        /// <summary>HTTP status (2xx = recorded). `0` = nothing sent / transport error.</summary>
        public int Status { get; private set; }
        /// <summary>`ok` or an internal short classifier.</summary>
        public string Code { get; private set; }
        /// <summary>Retry hint from `context.retry_after_s` (`null` = absent).</summary>
        public int? RetryAfterS { get; private set; }
        public bool Ok { get { return Status >= 200 && Status < 300; } }
    }

    /// <summary>Client for `/app/v1/locations`, `/request` and `/ping` over HttpWebRequest (byte-exact UTF-8),
    /// with identity headers (`X-Ion-App`, `x-hwid`) on every request.</summary>
    public sealed class LocationsApi
    {
        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        private string _deviceId;

        public LocationsApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            // Trailing slashes are trimmed so that "/app/..." paths join with a single slash.
            _baseUrl = (baseUrl ?? "https://cydatra.example").TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>Device id sent as `x-hwid`; can be refreshed after construction.</summary>
        public string DeviceId { get { return _deviceId; } set { _deviceId = value ?? string.Empty; } }

        /// <summary>GET /app/v1/locations. A 404 yields the empty catalog; other non-2xx statuses, unusable bodies
        /// and transport errors throw. `body` receives the raw text on success for caching.</summary>
        public LocationsCatalog Fetch(string clientToken, out string body)
        {
            body = null;
            int status;
            var text = Execute("GET", "/app/v1/locations", null, clientToken, out status);
            // 404 is the only non-2xx status that does not throw.
            if (status == 404) return LocationsCatalog.Empty;
            if (status < 200 || status >= 300) throw new System.Net.WebException("GET /locations: HTTP " + status.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var catalog = ServerLocations.ParseCatalog(text);
            if (catalog == null) throw new FormatException("GET /locations: invalid body");
            // The body is set only after parsing succeeds, so an unusable text is never handed out
            // for caching.
            body = text;
            return catalog;
        }

        /// <summary>POST /app/v1/locations/request. An invalid request is `Rejected` (`invalid`), a missing token
        /// `Unavailable` (`no_session`), a transport error `Unavailable` with the exception type name;
        /// otherwise the response is classified.</summary>
        public LocationRequestOutcome Request(string clientToken, LocationRequest request, out string code)
        {
            code = null;
            // A client-side validation problem: `invalid` (no HTTP).
            if (request == null || request.Problem != LocationRequestProblem.None) { code = "invalid"; return LocationRequestOutcome.Rejected; }
            // No token = no_session (no HTTP).
            if (string.IsNullOrEmpty(clientToken)) { code = "no_session"; return LocationRequestOutcome.Unavailable; }

            int status;
            string body;
            try { body = Execute("POST", "/app/v1/locations/request", request.ToJson(), clientToken, out status); }
            catch (Exception e) { code = e.GetType().Name; return LocationRequestOutcome.Unavailable; } // transport error
            return Classify(status, body, out code);
        }

        /// <summary>POST /app/v1/locations/ping with a serialized report. No token gives Status 0 `no_session`
        /// without HTTP; a transport error gives Status 0 with the exception type name.</summary>
        public LocationPingReportResult ReportPings(string clientToken, string reportJson)
        {
            if (string.IsNullOrEmpty(clientToken)) return new LocationPingReportResult(0, "no_session", null);
            int status;
            string body;
            // A null report is sent as "{}".
            try { body = Execute("POST", "/app/v1/locations/ping", reportJson ?? "{}", clientToken, out status); }
            catch (Exception e) { return new LocationPingReportResult(0, e.GetType().Name, null); }
            return ClassifyReport(status, body);
        }

        /// <summary>Classifies like `Classify`, but a 429 without a server code becomes `rate_limited`;
        /// also reads `context.retry_after_s` (or `retryAfterS`), capped at RetryAfterMaxSeconds.</summary>
        internal static LocationPingReportResult ClassifyReport(int status, string body)
        {
            string raw;
            Classify(status, body, out raw);
            // Only the status fallback is replaced: a 429 with no body goes from "http_429" to
            // "rate_limited", while a server-supplied code is kept.
            if (status == 429 && raw.StartsWith("http_", StringComparison.Ordinal)) raw = "rate_limited";
            int? retryAfter = null;
            try
            {
                var root = Json.ParseObject(body ?? string.Empty);
                var ctx = Json.GetObject(root, "context");
                // retryAfterS is read only when retry_after_s is absent.
                var s = Json.GetNullableInt(ctx, "retry_after_s") ?? Json.GetNullableInt(ctx, "retryAfterS");
                // Negative values are ignored; 100000 is capped to 86400.
                if (s is int secs && secs >= 0) retryAfter = Math.Min(secs, ServerLocations.RetryAfterMaxSeconds);
            }
            catch (Exception) { }
            return new LocationPingReportResult(status, raw, retryAfter);
        }

        /// <summary>Maps a response to the outcome + a short classifier (no token details, no UI strings).</summary>
        internal static LocationRequestOutcome Classify(int status, string body, out string code)
        {
            // This is the default classifier, for example "http_503", used when the body names no
            // code.
            code = "http_" + status.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (status >= 200 && status < 300) { code = "ok"; return LocationRequestOutcome.Ok; }
            // The body's `code` (or `error`) replaces the status classifier; an empty one under a 422 is `validation`.
            try
            {
                var error = Json.ParseObject(body ?? string.Empty);
                var c = Json.GetString(error, "code") ?? Json.GetString(error, "error");
                if (!string.IsNullOrEmpty(c)) code = c.Trim();
                else if (status == 422) code = "validation";
            }
            catch (Exception) { if (status == 422) code = "validation"; }
            // The outcome depends on the status alone. 429 and 401/5xx are handled here; 403, 404,
            // 422 and any other status are Rejected.
            if (status == 429) return LocationRequestOutcome.RateLimited;
            if (status == 401 || status >= 500) return LocationRequestOutcome.Unavailable;
            return LocationRequestOutcome.Rejected;
        }

        /// <summary>One HTTP exchange, no retry. Error responses that carry a response object return their status
        /// and body; other failures throw.</summary>
        private string Execute(string method, string path, string jsonBody, string clientToken, out int status)
        {
            var req = ApiHttp.CreateRequest(_baseUrl + path);
            req.Method = method;
            // Timeout covers the connection and response headers; ReadWriteTimeout covers stream
            // reads and writes.
            req.Timeout = _timeoutMs;
            req.ReadWriteTimeout = _timeoutMs;
            req.Accept = "application/json";
            req.UserAgent = _appTag;
            // Identity headers on every location request.
            if (!string.IsNullOrEmpty(_deviceId)) req.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag)) req.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(req);
            // Without a token no Authorization header is sent.
            if (!string.IsNullOrEmpty(clientToken)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + clientToken;

            if (jsonBody != null)
            {
                req.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes(jsonBody);
                // ContentLength is a byte count: "é" is one character but two UTF-8 bytes.
                req.ContentLength = body.Length;
                // The body has to be fully written before GetResponse is called.
                using (var rs = req.GetRequestStream())
                    rs.Write(body, 0, body.Length);
            }

            try
            {
                using (var response = ApiHttp.GetResponse(req))
                {
                    status = (int)response.StatusCode;
                    return ReadBody(response);
                }
            }
            catch (WebException we)
            {
                // Error statuses arrive as a WebException carrying a response - classification must see the status + body.
                var response = we.Response as HttpWebResponse;
                // Timeouts, DNS and connect failures carry no response, so they propagate to the
                // caller.
                if (response == null) throw;
                using (response)
                {
                    status = (int)response.StatusCode;
                    // An unreadable error body becomes empty; the status is still returned.
                    try { return ReadBody(response); } catch (Exception) { return string.Empty; }
                }
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            var stream = response.GetResponseStream();
            if (stream == null) return string.Empty;
            using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
