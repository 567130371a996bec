/*
 * Downloads a subscription over HTTP and turns the answer into a SubscriptionResult of usable
 * proxy links plus status flags. Fetch wraps one attempt in ApiRetry and reports the outcome to
 * ApiBypassMonitor; FetchOnce sends the headers from RequestHeaders, treats 202 as an activating
 * answer, hands other successes to BuildResult, and passes error responses to
 * DenialFrom/BuildDenial. BuildResult runs the body through SplitLinks (plain text or base64),
 * ParseContentDetailed and IsUsable, then layers on device-limit, stale and sub-state headers.
 * SubscriptionContent and SubscriptionResult carry the parsed lists, and HwidHeaders reads "true"
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Cydatra.Core
{
    public sealed class SubscriptionClient
    {
        private readonly int _timeoutMs;
        /// <summary>
        /// Mutable through DeviceId, whose setter turns null into empty so RequestHeaders can skip
        /// it.
        /// </summary>
        private string _deviceId;
        private readonly string _appTag;
        /// <summary>
        /// Starts null; only the Location setter passes values through
        /// ServerLocations.NormalizeCode.
        /// </summary>
        private string _location;

        /// <summary>
        /// Fallback announce for device-limit stubs; MentionsDeviceLimit searches for the same
        /// phrase this text contains.
        /// </summary>
        public const string DeviceLimitText =
            "Достигнут лимит устройств — освободите слот, и доступ вернётся";

        /// <summary>
        /// Headers marking a body served from a stored copy, why, and how old it is; read together
        /// in the ten-argument BuildResult.
        /// </summary>
        public const string StaleHeader = "x-ion-stale";

        public const string StaleReasonHeader = "x-ion-stale-reason";

        public const string StaleAgeHeader = "x-ion-stale-age";

        public const string SubStateHeader = "x-sub-state";

        public const string StaleReasonSwr = "swr";

        public const string StaleReasonUpstream = "upstream";

        public const string StaleReasonUnknown = "?";

        public const string SubStateExpired = "expired";

        public const string SubStateSuspended = "suspended";

        public const string SubStateDeviceLimit = "device_limit";

        public const string SubStateUnsupportedClient = "unsupported_client";

        public string DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        public string Location
        {
            get { return _location; }
            set { _location = ServerLocations.NormalizeCode(value); }
        }

        /// <summary>
        /// A static constructor runs before the first instance or static member is used, so
        /// transport setup precedes any request from this class.
        /// </summary>
        static SubscriptionClient()
        {
            SecureTransport.Ensure();
        }

        public SubscriptionClient(string deviceId = null, string appTag = null, int timeoutMs = 20000)
        {
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Denials and 202 activating answers come back as results, not exceptions, so they count
        /// as successes for ApiBypassMonitor. Only exceptions that survive ApiRetry are reported as
        /// failures, then rethrown with their stack intact.
        /// </summary>
        public SubscriptionResult Fetch(string subUrl)
        {
            try
            {
                SubscriptionResult result = ApiRetry.Run(ApiRetry.Schedule("GET", subUrl), () => FetchOnce(subUrl));
                ApiBypassMonitor.NoteSuccess(subUrl);

                return result;
            }
            catch (Exception ex)
            {
                ApiBypassMonitor.NoteFailure(subUrl, ex);

                throw;
            }
        }

        /// <summary>
        /// Keys compare case-insensitively so later writes replace earlier ones regardless of
        /// casing. Device id and app tag are sent only when non-empty; DeviceInfoHeaders.Apply runs
        /// last and can add or overwrite entries.
        /// </summary>
        public IDictionary<string, string> RequestHeaders()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_deviceId))
            {
                headers["x-hwid"] = _deviceId;
            }

            if (!string.IsNullOrEmpty(_appTag))
            {
                headers["X-Ion-App"] = _appTag;
            }

            headers["X-Ion-Caps"] = "tcp,grpc,ws,h2,reality,tls,vision,vmess,trojan,ss,sub202";
            headers["X-Ion-Location"] = ServerLocations.HeaderValue(_location);
            DeviceInfoHeaders.Apply(headers);

            return headers;
        }

        /// <summary>
        /// One request attempt; ApiRetry decides on repeats from what escapes this method.
        /// </summary>
        private SubscriptionResult FetchOnce(string subUrl)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(subUrl);
            request.Method = "GET";
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.UserAgent = string.IsNullOrEmpty(_appTag) ? "Cydatra-Legacy" : _appTag;
            request.Accept = "text/plain, */*";
            // Captured once so the header sent and RequestedLocation recorded on the result are
            // the same value.
            string requested = ServerLocations.HeaderValue(_location);
            foreach (KeyValuePair<string, string> header in RequestHeaders())
            {
                request.Headers[header.Key] = header.Value;
            }

            // Written again after the loop so nothing added by DeviceInfoHeaders.Apply replaces
            // the captured location.
            request.Headers["X-Ion-Location"] = requested;
            try
            {
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // A 202 means the subscription is still activating: the body is not read, and
                    // only the Retry-After hint travels on.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        return SubscriptionResult.ActivatingAnswer(
                            (int)response.StatusCode,
                            SubscriptionActivation.ParseRetryAfter(response.Headers["Retry-After"]));
                    }

                    // Every other successful status goes through the full parse, with hwid, stale
                    // and sub-state headers handed in as raw strings.
                    SubscriptionResult result = BuildResult(
                        reader.ReadToEnd(),
                        response.Headers["profile-title"],
                        response.Headers["announce"],
                        response.Headers["x-hwid-limit"],
                        response.Headers["x-hwid-not-supported"],
                        response.Headers["x-hwid-max-devices-reached"],
                        response.Headers[StaleHeader],
                        response.Headers[StaleReasonHeader],
                        response.Headers[StaleAgeHeader],
                        response.Headers[SubStateHeader]);
                    result.Served = ServerLocations.ParseServed(
                        response.Headers["x-ion-location"],
                        response.Headers["x-ion-location-fallback"]);
                    result.RequestedLocation = requested;

                    return result;
                }
            }
            catch (WebException ex)
            {
                SubscriptionResult denial = DenialFrom(ex);
                if (denial != null)
                {
                    return denial;
                }

                throw;
            }
        }

        private static SubscriptionResult DenialFrom(WebException ex)
        {
            // Transport errors have no HTTP response and so never become denials.
            HttpWebResponse response = ex == null ? null : ex.Response as HttpWebResponse;
            if (response == null)
            {
                return null;
            }

            SubscriptionResult denial = BuildDenial(
                (int)response.StatusCode,
                response.Headers["x-hwid-active"],
                response.Headers["x-hwid-not-supported"],
                response.Headers["x-hwid-max-devices-reached"],
                response.Headers["announce"],
                response.Headers[SubStateHeader]);
            // The response is closed only when it is consumed here; otherwise it stays on the
            // rethrown exception with its headers readable.
            if (denial != null)
            {
                response.Close();
            }

            return denial;
        }

        /// <summary>
        /// Overload without a sub-state header, so only the hwid rules below apply.
        /// </summary>
        public static SubscriptionResult BuildDenial(int statusCode, string hwidActive, string hwidNotSupported,
            string hwidMaxDevices, string announce)
        {
            return BuildDenial(statusCode, hwidActive, hwidNotSupported, hwidMaxDevices, announce, null);
        }

        /// <summary>
        /// Returns null when the response is not a denial. A sub-state header wins unless
        /// max-devices is flagged or the status is 404 with an active or not-supported flag.
        /// Example: 403 with x-sub-state expired gives a stub with Expired; 404 with x-hwid-active
        /// true and the same header gives a device-limit stub; 500 with no flags gives null.
        /// </summary>
        public static SubscriptionResult BuildDenial(int statusCode, string hwidActive, string hwidNotSupported,
            string hwidMaxDevices, string announce, string subStateHeader)
        {
            bool maxDevices = HwidHeaders.IsTrue(hwidMaxDevices);
            bool notSupported = HwidHeaders.IsTrue(hwidNotSupported);
            bool active = HwidHeaders.IsTrue(hwidActive);

            string subState = NormalizeSubState(subStateHeader);
            if (subState != null && !maxDevices)
            {
                // Unknown sub-state values still produce a stub here, just with no flag set by
                // ApplySubState.
                if (statusCode != 404 || !(active || notSupported))
                {
                    SubscriptionResult stateResult = new SubscriptionResult
                    {
                        IsStub = true,
                        Announce = DecodeHeaderField(announce)
                    };
                    ApplySubState(stateResult, subState);
                    CoreLog.Write(
                        "subscription: отказ кодом " +
                        statusCode.ToString(CultureInfo.InvariantCulture) +
                        " с x-sub-state=" + subState);

                    return stateResult;
                }
            }

            // Mirrors the guard above: without max-devices, only a 404 with an active or
            // not-supported flag counts as a device denial.
            if (!maxDevices && (statusCode != 404 || !(active || notSupported)))
            {
                return null;
            }

            if (notSupported)
            {
                CoreLog.Write("hwid_not_supported: подписка отказала — клиент не прислал x-hwid");
            }

            return new SubscriptionResult
            {
                IsStub = true,
                DeviceLimit = true,
                MaxDevicesReached = maxDevices,
                HwidNotSupported = notSupported,
                Announce = DecodeHeaderField(announce) ?? DeviceLimitText
            };
        }

        /// <summary>
        /// Older overloads pass null for the headers they lack, which HwidHeaders.IsTrue reads as
        /// false.
        /// </summary>
        public static SubscriptionResult BuildResult(string body, string profileTitle, string announce, string hwidLimitHeader)
        {
            return BuildResult(body, profileTitle, announce, hwidLimitHeader, null, null);
        }

        public static SubscriptionResult BuildResult(string body, string profileTitle, string announce,
            string hwidLimitHeader, string hwidNotSupportedHeader, string hwidMaxDevicesHeader)
        {
            bool notSupported = HwidHeaders.IsTrue(hwidNotSupportedHeader);
            bool maxDevices = HwidHeaders.IsTrue(hwidMaxDevicesHeader);

            if (notSupported)
            {
                CoreLog.Write("hwid_not_supported: подписка получена без x-hwid — панель не считает это устройство");
            }

            SubscriptionContent content = ParseContentDetailed(body);
            if (content.MalformedProtocols.Count > 0)
            {
                CoreLog.Write("subscription: пропущены битые ссылки (" +
                    string.Join(", ", content.MalformedProtocols.ToArray()) + ")");
            }

            SubscriptionResult result = new SubscriptionResult
            {
                Profiles = content.Profiles,
                UnsupportedTransports = content.UnsupportedTransports,
                UnsupportedSchemes = content.UnsupportedSchemes,
                MalformedProtocols = content.MalformedProtocols,
                Title = DecodeHeaderField(profileTitle),
                Announce = DecodeHeaderField(announce)
            };
            bool hwidLimit = HwidHeaders.IsTrue(hwidLimitHeader);
            // Example: a body with only an unknown scheme gives UnsupportedOnly true and IsStub
            // false; a body whose only link is a trojan link with no password gives Stubs 1, so
            // UnsupportedOnly is false and IsStub true.
            result.UnsupportedOnly = result.Profiles.Count == 0
                && (content.AnyUnsupported || content.MalformedProtocols.Count > 0)
                && content.Stubs == 0;
            result.IsStub = result.Profiles.Count == 0 && !result.UnsupportedOnly
                && (hwidLimit || maxDevices || content.Stubs > 0);

            result.MaxDevicesReached = maxDevices;
            result.HwidNotSupported = notSupported;
            // Device limit is flagged by the header or by the phrase in the decoded title or
            // announce, even when profiles exist.
            result.DeviceLimit = maxDevices || MentionsDeviceLimit(result.Title) || MentionsDeviceLimit(result.Announce);
            if (maxDevices && string.IsNullOrEmpty(result.Announce))
            {
                result.Announce = DeviceLimitText;
            }

            return result;
        }

        public static SubscriptionResult BuildResult(string body, string profileTitle, string announce,
            string hwidLimitHeader, string hwidNotSupportedHeader, string hwidMaxDevicesHeader, string staleHeader)
        {
            return BuildResult(body, profileTitle, announce, hwidLimitHeader, hwidNotSupportedHeader,
                hwidMaxDevicesHeader, staleHeader, null, null, null);
        }

        /// <summary>
        /// Full parse: the six-argument build first, then stale and sub-state headers on top of it.
        /// </summary>
        public static SubscriptionResult BuildResult(string body, string profileTitle, string announce,
            string hwidLimitHeader, string hwidNotSupportedHeader, string hwidMaxDevicesHeader,
            string staleHeader, string staleReasonHeader, string staleAgeHeader, string subStateHeader)
        {
            SubscriptionResult result = BuildResult(body, profileTitle, announce, hwidLimitHeader,
                hwidNotSupportedHeader, hwidMaxDevicesHeader);
            result.Stale = IsStaleBody(staleHeader);
            // Reason and age stay null and -1 unless the body is marked stale, so readers can
            // check Stale alone.
            result.StaleReason = result.Stale ? NormalizeStaleReason(staleReasonHeader) : null;
            result.StaleAgeS = result.Stale ? ParseStaleAge(staleAgeHeader) : -1;
            if (result.Stale && result.StaleReason == StaleReasonUpstream)
            {
                CoreLog.Write("subscription: тело из lastgood — панельный путь не сработал " +
                    "(x-ion-stale-reason=upstream, age=" +
                    (result.StaleAgeS < 0 ? "?" : result.StaleAgeS.ToString(CultureInfo.InvariantCulture)) +
                    "s) — ссылки могут быть неактуальны");
            }
            else if (result.Stale && result.StaleReason == StaleReasonUnknown)
            {
                CoreLog.Write("subscription: тело из lastgood (x-ion-stale без причины)");
            }

            // SubState is recorded even when ignored, so callers still see what the server sent.
            string subState = NormalizeSubState(subStateHeader);
            result.SubState = subState;
            if (subState != null)
            {
                // Working links always win: a sub-state only turns a result into a stub when no
                // usable profile was parsed.
                if (result.Profiles.Count == 0)
                {
                    result.IsStub = true;
                    ApplySubState(result, subState);
                    CoreLog.Write("subscription: заглушка, x-sub-state=" + subState);
                }
                else
                {
                    CoreLog.Write("subscription: x-sub-state=" + subState +
                        " при рабочих ссылках — заголовок проигнорирован (инвариант заглушки)");
                }
            }

            return result;
        }

        /// <summary>
        /// Values outside the four known states match no case and leave the result unchanged.
        /// </summary>
        private static void ApplySubState(SubscriptionResult result, string subState)
        {
            switch (subState)
            {
                case SubStateExpired:
                    result.Expired = true;
                    break;

                case SubStateSuspended:
                    result.Suspended = true;
                    break;

                case SubStateDeviceLimit:
                    result.DeviceLimit = true;
                    if (string.IsNullOrEmpty(result.Announce))
                    {
                        result.Announce = DeviceLimitText;
                    }

                    break;

                case SubStateUnsupportedClient:
                    result.HwidNotSupported = true;
                    CoreLog.Write("hwid_not_supported: x-sub-state=unsupported_client — сервер не увидел x-hwid этой сборки");
                    break;
            }
        }

        /// <summary>
        /// Returns the trimmed lowercase value, or null when the header is missing or blank.
        /// </summary>
        public static string NormalizeSubState(string header)
        {
            string value = (header ?? string.Empty).Trim().ToLowerInvariant();

            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Anything other than the two known reasons, including an empty header, maps to "?".
        /// </summary>
        public static string NormalizeStaleReason(string header)
        {
            string value = (header ?? string.Empty).Trim().ToLowerInvariant();
            if (value == StaleReasonSwr || value == StaleReasonUpstream)
            {
                return value;
            }

            return StaleReasonUnknown;
        }

        /// <summary>
        /// Returns -1 for missing, unparsable, NaN, infinite or negative values. Fractions are
        /// truncated and large values capped so the cast stays in int range: "12.7" gives 12, "1e9"
        /// gives 10000000.
        /// </summary>
        public static int ParseStaleAge(string header)
        {
            string value = (header ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return -1;
            }

            double seconds;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)
                || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0.0)
            {
                return -1;
            }

            return seconds > 10000000.0 ? 10000000 : (int)seconds;
        }

        /// <summary>
        /// Any non-empty value except "0" or "false" counts as stale, so "1" and "yes" both do.
        /// </summary>
        public static bool IsStaleBody(string header)
        {
            string value = (header ?? string.Empty).Trim().ToLowerInvariant();

            return value.Length > 0 && value != "0" && value != "false";
        }

        public static List<VlessLink> ParseContent(string content)
        {
            return ParseContentDetailed(content).Profiles;
        }

        /// <summary>
        /// Each candidate line ends in exactly one bucket: foreign or skipped scheme, unsupported
        /// transport, malformed protocol, stub (parsed but unusable), or Profiles. Null or empty
        /// content returns empty lists and zero stubs.
        /// </summary>
        public static SubscriptionContent ParseContentDetailed(string content)
        {
            SubscriptionContent result = new SubscriptionContent();
            if (string.IsNullOrEmpty(content))
            {
                return result;
            }

            foreach (string raw in SplitLinks(content))
            {
                VlessLink link;
                // Lines whose protocol neither parser recognizes are not parsed; only a scheme
                // VlessLink reports as foreign is recorded.
                if (ProxyLinks.ProtocolOf(raw) == null && ProxyLinks.UnsupportedOnLegacyProtocol(raw) == null)
                {
                    string foreignScheme = VlessLink.ForeignSchemeOf(raw);
                    if (foreignScheme != null)
                    {
                        AddOnce(result.UnsupportedSchemes, foreignScheme);
                    }

                    continue;
                }

                try
                {
                    link = ProxyLinks.Parse(raw);
                }
                catch (UnsupportedTransportException ex)
                {
                    AddOnce(result.UnsupportedTransports, ex.Label);
                    continue;
                }
                catch (FormatException)
                {
                    string malformedScheme = ProxyLinks.ProtocolOf(raw);
                    // Malformed links whose protocol is "vless" are dropped without being listed.
                    if (malformedScheme != null
                        && !string.Equals(malformedScheme, "vless", StringComparison.Ordinal))
                    {
                        AddOnce(result.MalformedProtocols, malformedScheme);
                    }

                    continue;
                }

                if (!IsUsable(link))
                {
                    result.Stubs++;
                    continue;
                }

                result.Profiles.Add(link);
            }

            return result;
        }

        /// <summary>
        /// List.Contains uses ordinal, case-sensitive string equality, so "SS" and "ss" are kept
        /// apart.
        /// </summary>
        private static void AddOnce(List<string> list, string value)
        {
            if (!list.Contains(value))
            {
                list.Add(value);
            }
        }

        /// <summary>
        /// A link is usable only with a host, a port above 1, credentials (a password for trojan
        /// and ss, a non-zero UUID for the rest) and a host that is not local or private.
        /// </summary>
        private static bool IsUsable(VlessLink link)
        {
            if (link == null || string.IsNullOrEmpty(link.Host))
            {
                return false;
            }

            if (link.Port <= 1)
            {
                return false;
            }

            if (string.Equals(link.Protocol, "trojan", StringComparison.Ordinal)
                || string.Equals(link.Protocol, "ss", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(link.Password))
                {
                    return false;
                }
            }
            else if (IsZeroUuid(link.Uuid))
            {
                return false;
            }

            return !IsLocalOrPrivateHost(link.Host);
        }

        /// <summary>
        /// Empty counts as zero; so does any string made only of '0' and '-', such as an all-zero
        /// UUID with dashes.
        /// </summary>
        private static bool IsZeroUuid(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return true;
            }

            foreach (char c in uuid)
            {
                if (c != '0' && c != '-')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only literal addresses and a few fixed names are checked; other host names are not
        /// resolved and pass.
        /// </summary>
        private static bool IsLocalOrPrivateHost(string host)
        {
            // Brackets are stripped so IPv6 literals written as [addr] parse.
            string value = host.Trim().Trim('[', ']').ToLowerInvariant();
            if (value == "localhost" || value == "::1" || value == "0.0.0.0")
            {
                return true;
            }

            IPAddress ip;
            if (!IPAddress.TryParse(value, out ip))
            {
                return false;
            }

            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }

            if (ip.IsIPv4MappedToIPv6)
            {
                ip = ip.MapToIPv4();
            }

            byte[] bytes = ip.GetAddressBytes();
            if (bytes.Length == 16)
            {
                if (ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
                {
                    return true;
                }

                // Matches fc00::/7 unique-local addresses: fd12:: gives 0xFD & 0xFE = 0xFC.
                return (bytes[0] & 0xFE) == 0xFC;
            }

            if (bytes.Length != 4)
            {
                return false;
            }

            // IPv4 ranges rejected: 0/8, 10/8, 192.168/16, 172.16/12, 100.64/10 and 169.254/16;
            // loopback was handled above.
            if (bytes[0] == 10 || bytes[0] == 0)
            {
                return true;
            }

            if (bytes[0] == 192 && bytes[1] == 168)
            {
                return true;
            }

            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            {
                return true;
            }

            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
            {
                return true;
            }

            return bytes[0] == 169 && bytes[1] == 254;
        }

        /// <summary>
        /// If no line carries a scheme, the whole trimmed body is tried as base64; when decoding
        /// fails the raw text is split anyway and usually yields no links.
        /// </summary>
        private static List<string> SplitLinks(string content)
        {
            List<string> links = new List<string>();
            if (string.IsNullOrEmpty(content))
            {
                return links;
            }

            string text = content.Trim();
            if (!ContainsAnyScheme(text))
            {
                string decoded = TryDecodeBase64(text);
                if (decoded != null)
                {
                    text = decoded;
                }
            }

            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                // Lines without a scheme, such as comments or blank padding, are dropped here.
                if (VlessLink.SchemeOf(trimmed) != null)
                {
                    links.Add(trimmed);
                }
            }

            return links;
        }

        /// <summary>
        /// A single line with a scheme is enough to treat the body as plain text and skip base64
        /// decoding.
        /// </summary>
        private static bool ContainsAnyScheme(string text)
        {
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (VlessLink.SchemeOf(line.Trim()) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lowercases before an ordinal search, so any casing of the phrase matches.
        /// </summary>
        private static bool MentionsDeviceLimit(string text)
        {
            return !string.IsNullOrEmpty(text)
                && text.ToLowerInvariant().IndexOf("лимит устройств", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Values without a "base64:" prefix (any casing) come back trimmed; prefixed ones are
        /// decoded, and an empty or failed decode gives null.
        /// </summary>
        public static string DecodeHeaderField(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }

            string value = raw.Trim();
            const string prefix = "base64:";
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            string decoded = TryDecodeBase64(value.Substring(prefix.Length).Trim());

            return string.IsNullOrEmpty(decoded) ? null : decoded;
        }

        /// <summary>
        /// Accepts URL-safe and unpadded base64 by mapping '-' and '_' to '+' and '/' and restoring
        /// padding: length 10 gives 10 % 4 = 2, so "==" is added to make 12. A remainder of 1
        /// cannot be valid, so FromBase64String throws and null is returned.
        /// </summary>
        private static string TryDecodeBase64(string text)
        {
            try
            {
                string normalized = text.Replace("\r", string.Empty)
                    .Replace("\n", string.Empty)
                    .Replace('-', '+')
                    .Replace('_', '/');
                switch (normalized.Length % 4)
                {
                    case 2:
                        normalized += "==";
                        break;
                    case 3:
                        normalized += "=";
                        break;
                }
                byte[] bytes = Convert.FromBase64String(normalized);

                // Invalid UTF-8 sequences are replaced rather than thrown, so only base64 format
                // errors lead to null.
                return Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Collects what ParseContentDetailed found; the constructor creates every list, so callers can
    /// read counts without null checks.
    /// </summary>
    public sealed class SubscriptionContent
    {
        public SubscriptionContent()
        {
            Profiles = new List<VlessLink>();
            UnsupportedTransports = new List<string>();
            UnsupportedSchemes = new List<string>();
            MalformedProtocols = new List<string>();
        }

        public List<string> MalformedProtocols { get; private set; }

        public List<VlessLink> Profiles { get; private set; }

        public List<string> UnsupportedTransports { get; private set; }

        public List<string> UnsupportedSchemes { get; private set; }

        public int Stubs { get; set; }

        /// <summary>
        /// Counts schemes and transports only; malformed protocols are not included here, unlike
        /// SubscriptionResult.AnyUnsupported.
        /// </summary>
        public bool AnyUnsupported
        {
            get { return UnsupportedSchemes.Count > 0 || UnsupportedTransports.Count > 0; }
        }

        public string UnsupportedSummary
        {
            get { return Summarize(UnsupportedSchemes, UnsupportedTransports); }
        }

        internal static string Summarize(List<string> schemes, List<string> transports)
        {
            return Summarize(schemes, transports, null);
        }

        internal static string Summarize(List<string> schemes, List<string> transports, List<string> malformed)
        {
            List<string> parts = new List<string>();
            if (schemes != null)
            {
                foreach (string scheme in schemes)
                {
                    parts.Add(scheme + "://");
                }
            }

            if (transports != null)
            {
                parts.AddRange(transports);
            }

            if (malformed != null)
            {
                foreach (string broken in malformed)
                {
                    parts.Add(broken + ":malformed");
                }
            }

            return string.Join(", ", parts.ToArray());
        }
    }

    /// <summary>
    /// Result of one fetch: links plus flags for activation, stub, device limit, staleness and
    /// subscription state.
    /// </summary>
    public sealed class SubscriptionResult
    {
        private ServedLocation _served;

        public SubscriptionResult()
        {
            Profiles = new List<VlessLink>();
            UnsupportedTransports = new List<string>();
            UnsupportedSchemes = new List<string>();
            MalformedProtocols = new List<string>();
            // -1 means no known age; BuildResult keeps it unless the body is stale and the header
            // parses.
            StaleAgeS = -1;
        }

        /// <summary>
        /// Activating answers carry no profiles and leave IsStub false; only the status and
        /// Retry-After hint are set.
        /// </summary>
        public static SubscriptionResult ActivatingAnswer(int httpStatus, int? retryAfterS)
        {
            return new SubscriptionResult
            {
                Activating = true,
                HttpStatus = httpStatus,
                RetryAfterS = retryAfterS
            };
        }

        public bool Activating { get; set; }

        public int HttpStatus { get; set; }

        public int? RetryAfterS { get; set; }

        public List<VlessLink> Profiles { get; set; }

        public List<string> UnsupportedTransports { get; set; }

        public List<string> UnsupportedSchemes { get; set; }

        public List<string> MalformedProtocols { get; set; }

        public bool UnsupportedOnly { get; set; }

        /// <summary>
        /// Null-checks each list because the setters are public and may be given null.
        /// </summary>
        public bool AnyUnsupported
        {
            get
            {
                return (UnsupportedSchemes != null && UnsupportedSchemes.Count > 0)
                    || (UnsupportedTransports != null && UnsupportedTransports.Count > 0)
                    || (MalformedProtocols != null && MalformedProtocols.Count > 0);
            }
        }

        public string UnsupportedSummary
        {
            get { return SubscriptionContent.Summarize(UnsupportedSchemes, UnsupportedTransports, MalformedProtocols); }
        }

        public string Announce { get; set; }

        public string Title { get; set; }

        public bool IsStub { get; set; }

        public bool DeviceLimit { get; set; }

        public bool MaxDevicesReached { get; set; }

        public bool HwidNotSupported { get; set; }

        public bool Stale { get; set; }

        public string StaleReason { get; set; }

        public int StaleAgeS { get; set; }

        public string SubState { get; set; }

        public bool Expired { get; set; }

        public bool Suspended { get; set; }

        public ServedLocation Served
        {
            // Returns ServedLocation.None instead of null when nothing was assigned.
            get { return _served ?? ServedLocation.None; }
            set { _served = value; }
        }

        public string RequestedLocation { get; set; }
    }

    public static class HwidHeaders
    {
        public const string Active = "x-hwid-active";
        public const string NotSupported = "x-hwid-not-supported";
        public const string MaxDevicesReached = "x-hwid-max-devices-reached";
        public const string Limit = "x-hwid-limit";

        /// <summary>
        /// Only "true" (any casing, surrounding spaces ignored) counts; "1", "yes" or null are
        /// false.
        /// </summary>
        public static bool IsTrue(string raw)
        {
            return !string.IsNullOrEmpty(raw) && raw.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
