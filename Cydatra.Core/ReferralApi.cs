/*
 * Talks to a referral service over HTTP. Fetch reads the caller's own invite code, link and
 * counters, and Claim submits another person's code. Both go through Send, which adds device, app
 * and bearer-token headers and hands back the status with a body capped at 16385 characters. HTTP
 * error responses come back as a status and body, not as an exception. ParseBody and ClaimOutcome
 * are static and tolerant, so any status and body pair can be run through them; they screen every
 * server string against fixed patterns and clamp numbers before exposing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Cydatra.Core {
    public sealed class ReferralApi {
        public const string DefaultBaseUrl = "https://api.example";
        public const string ReferralPath = "/app/v1/referral";
        public const string ClaimPath = "/app/v1/referral/claim";
        /// <summary>
        /// Server error codes are passed on only when they are 1 to 64 letters, digits,
        /// underscores, dots or hyphens; anything else falls back to a code built from the status.
        /// </summary>
        private static readonly Regex ErrorCodeRe =
            new Regex("^[A-Za-z0-9_.\\-]{1,64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Referral codes are 6 to 16 ASCII letters or digits. The same pattern gates what Fetch
        /// shows and what Claim sends, so the JSON that Claim builds by hand never contains a quote
        /// or a backslash.
        /// </summary>
        private static readonly Regex CodeRe =
            new Regex("^[A-Za-z0-9]{6,16}$", RegexOptions.CultureInvariant);

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        /// <summary>
        /// Not readonly, because the DeviceId setter can replace it between calls; Send reads it
        /// afresh for each request.
        /// </summary>
        private string _deviceId;

        static ReferralApi() {
            SecureTransport.Ensure();
        }

        public ReferralApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000) {
            // Trailing slashes are removed so that joining with paths that start with '/' yields a
            // single slash.
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        public string DeviceId {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        /// <summary>
        /// GET /app/v1/referral. Throws when the response carries nothing usable
        /// (no code and no url).
        /// </summary>
        public ReferralState Fetch(string clientToken) {
            int status;
            string body = Send("GET", ReferralPath, null, clientToken, out status);
            // A non-2xx status is turned into an exception by TrialApi.ParseError, while a 2xx
            // with an unusable body throws with status 200.
            if (status < 200 || status >= 300) throw TrialApi.ParseError(status, body);
            ReferralState state = ParseBody(body);
            if (state == null) throw new ApiException(200, "empty_referral", "GET /referral: nothing to show");
            return state;
        }

        /// <summary>
        /// Tolerant read: the address and every count are advisory, a damaged body
        /// yields null rather than throwing. The code has the same shape the claim
        /// path accepts.
        /// </summary>
        public static ReferralState ParseBody(string body) {
            // ReadBody reads at most 16385 characters, one more than this limit, so a body that
            // was cut short is rejected here rather than parsed as truncated JSON.
            if (body == null || body.Length > 16384) return null;
            Dictionary<string, object> map;
            try { map = Json.ParseObject(body); } catch (Exception) { return null; }
            string code = map.TryGetValue("code", out var rawCode) ? rawCode as string : null;
            // The code is trimmed before matching, so " ABC123 " is kept as "ABC123"; a value that
            // is not a string becomes null.
            string safeCode = code != null && CodeRe.IsMatch(code.Trim()) ? code.Trim() : null;
            string safeUrl = InviteUrl(map.TryGetValue("url", out var rawUrl) ? rawUrl as string : null);
            // Either a valid code or a valid url is enough, but counts alone are not.
            if (safeCode == null && safeUrl == null) return null;
            int? inviterDays = Count(map, "inviterDays");
            return new ReferralState {
                Code = safeCode,
                Url = safeUrl,
                Invited = Count(map, "invited"),
                Qualified = Count(map, "qualified"),
                DaysEarned = Count(map, "daysEarned"),
                InviterDays = inviterDays.HasValue && inviterDays.Value <= 365 ? inviterDays : null,
                CanBind = Json.GetBool(map, "canBind", false)
            };
        }

        /// <summary>
        /// The address is opened verbatim, so anything that is not a whole URL
        /// must not reach the browser: no custom scheme, no `file:`, no userinfo,
        /// no whitespace, no plain web, no foreign port.
        /// </summary>
        public static string InviteUrl(string raw) {
            if (raw == null) return null;
            string url = raw.Trim();
            if (url.Length == 0 || url.Length > 512) return null;
            // Checked after trimming, so inner spaces or line breaks reject the whole value
            // instead of being escaped by Uri parsing.
            if (Regex.IsMatch(url, "\\s")) return null;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
            if (uri.Scheme != "https" || uri.Host.Length == 0 || uri.UserInfo.Length != 0) return null;
            // The trimmed input is returned, not a re-serialised Uri, so what is opened is exactly
            // what was checked; an explicit :443 passes, while :8443 returns null.
            if (uri.IsDefaultPort || uri.Port == 443) return url;
            return null;
        }

        private static int? Count(Dictionary<string, object> map, string key) {
            if (map == null || !map.TryGetValue(key, out var raw)) return null;
            // Only a boxed double is accepted; a number sent as a string yields null.
            if (!(raw is double)) return null;
            double value = (double)raw;
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) return null;
            // Fractions are truncated and large values clamped: 12.9 gives 12, 1e7 gives 999999,
            // and -1 was already rejected above.
            return value >= 999999 ? 999999 : (int)value;
        }

        /// <summary>
        /// POST /app/v1/referral/claim. Every problem is returned as an outcome,
        /// never thrown. The code is re-checked by the same shape the protocol uses,
        /// so nothing malformed is ever put on the wire.
        /// </summary>
        public ReferralClaimResult Claim(string clientToken, string code) {
            // With no token or no code, no request is made, and the result is Unavailable rather
            // than Rejected.
            if (string.IsNullOrEmpty(clientToken) || string.IsNullOrEmpty(code))
                return ReferralClaimResult.Unavailable();
            // Status 0 marks a rejection made locally, before anything is sent.
            if (!CodeRe.IsMatch(code)) return ReferralClaimResult.Rejected(0, "bad_code", 0);

            int status;
            string body;
            try {
                // CodeRe has already limited the code to letters and digits, so this concatenation
                // needs no escaping.
                body = Send("POST", ClaimPath, "{\"code\":\"" + code + "\"}", clientToken, out status);
            } catch (Exception) {
                // A network failure or a hard timeout is not an answer about the code.
                return ReferralClaimResult.Unavailable();
            }
            return ClaimOutcome(status, body);
        }

        public static ReferralClaimResult ClaimOutcome(int status, string body) {
            // The map is null for an empty, oversized or unparsable body, and every lookup below
            // allows for that.
            Dictionary<string, object> map = TryMap(body);
            if (status >= 200 && status < 300) {
                // A 2xx with the field absent counts as bound; with it false the
                // claim is reported as rejected.
                if (map != null && map.TryGetValue("bound", out var bound) && bound is bool
                    && !(bool)bound) {
                    return ReferralClaimResult.Rejected(status, "not_bound", 0);
                }
                return ReferralClaimResult.Ok();
            }
            // Server errors and a missing status say nothing about the code, so they are
            // classified before any error field is read.
            if (status >= 500 || status <= 0)
                return ReferralClaimResult.Unavailable();

            // Precedence is the "code" field, then "error", then "validation" for 422, otherwise
            // for example "http_404".
            string code = ErrorCode(map, "code") ?? ErrorCode(map, "error")
                ?? (status == 422 ? "validation" : "http_" + status.ToString(CultureInfo.InvariantCulture));
            // A rejected credential says nothing about this claim, so it is
            // reported as unavailable.
            if (status == 401 && (code == "invalid_token" || code == "http_401"))
                return ReferralClaimResult.Unavailable();

            // The wait is read from either key spelling and clamped to 0..86400 seconds: 12.7
            // gives 12, 90000 gives 86400, and a missing or negative value leaves 0.
            int retryAfter = 0;
            object raw = map != null && map.TryGetValue("context", out var rawContext) ? rawContext : null;
            if (raw is Dictionary<string, object> context) {
                if (!context.TryGetValue("retry_after_s", out var value))
                    context.TryGetValue("retryAfterS", out value);
                if (value is double) {
                    double seconds = (double)value;
                    if (!double.IsNaN(seconds) && !double.IsInfinity(seconds) && seconds >= 0)
                        retryAfter = seconds >= 86400 ? 86400 : (int)seconds;
                }
            }
            return ReferralClaimResult.Rejected(status, code, retryAfter);
        }

        private static string ErrorCode(Dictionary<string, object> map, string key) {
            if (map == null || !map.TryGetValue(key, out var raw)) return null;
            string value = raw as string;
            if (value == null) return null;
            value = value.Trim();
            return ErrorCodeRe.IsMatch(value) ? value : null;
        }

        private static Dictionary<string, object> TryMap(string body) {
            // Uses the same size cap as ParseBody, so both reject the same oversized bodies.
            if (string.IsNullOrEmpty(body) || body.Length > 16384) return null;
            try { return Json.ParseObject(body); } catch (Exception) { return null; }
        }

        private string Send(string method, string path, string jsonBody, string clientToken, out int status) {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + path);
            request.Method = method;
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            // Optional headers are left out when empty rather than sent blank.
            if (!string.IsNullOrEmpty(_deviceId)) request.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag)) request.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(clientToken))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + clientToken;

            string prefix = method + " " + path + ": ";
            try {
                if (jsonBody != null) {
                    request.ContentType = "application/json";
                    byte[] payload = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentLength = payload.Length;
                    // ContentLength is set before the request stream is opened, and the write
                    // happens before the response is requested.
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(payload, 0, payload.Length);
                }
                using (HttpWebResponse response = ApiHttp.GetResponse(request)) {
                    status = (int)response.StatusCode;
                    return ReadBody(response);
                }
            } catch (WebException ex) {
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                // Without a response there is no HTTP status, so this surfaces as a network error
                // with status 0.
                if (errorResponse == null)
                    throw new ApiException(0, "network_error", prefix + ex.Message, ex);
                using (errorResponse) {
                    status = (int)errorResponse.StatusCode;
                    // If the error body cannot be read, the status description stands in so the
                    // caller still gets the status.
                    try { return ReadBody(errorResponse); }
                    catch (Exception) { return errorResponse.StatusDescription; }
                }
            } catch (IOException ex) {
                // Covers read and write failures on the streams themselves.
                throw new ApiException(0, "network_error", prefix + ex.Message, ex);
            }
        }

        private static string ReadBody(HttpWebResponse response) {
            using (Stream stream = response.GetResponseStream()) {
                if (stream == null) return string.Empty;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    return ReadCapped(reader, 16385);
            }
        }

        internal static string ReadCapped(TextReader reader, int limit) {
            char[] buffer = new char[2048];
            StringBuilder sb = new StringBuilder();
            while (sb.Length < limit) {
                // Never asks for more than the remaining room, so the result is at most limit
                // characters; for 16385 that is eight full 2048-character reads and then one
                // character.
                int read = reader.Read(buffer, 0, Math.Min(buffer.Length, limit - sb.Length));
                if (read <= 0) break;
                sb.Append(buffer, 0, read);
            }
            return sb.ToString();
        }
    }
}
