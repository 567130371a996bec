/*
 * Sends attribution to the server as JSON POSTs: the first open, named app events, and the binding
 * of an install to an account. Each public method checks its input and builds a map; invalid input
 * comes back as a PermanentFailure without any request being made. Otherwise Send adds the headers
 * and calls _call, which is PostJson unless another delegate was injected. Classify then turns the
 * status, the body and Retry-After into Delivered, Retry or PermanentFailure. Transport exceptions
 * become a missing response and so a Retry. The static constructor calls SecureTransport.Ensure
 * once, before the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Отправка атрибуции на сервер: first_open, события приложения и привязка установки
    /// к аккаунту. Каждый вызов — одна попытка; повторы и паузы решает координатор по
    /// <see cref="AttributionDelivery"/>. Исключения наружу не выходят.
    /// </summary>
    internal sealed class AttributionApiClient : IAttributionApi
    {
        private const string FirstOpenPath = "/app/v1/attribution/first-open";
        private const string AppEventPath = "/app/v1/attribution/event";
        private const string BindPath = "/app/v1/attribution/bind";

        private const int TimeoutMs = 15000;
        /// <summary>
        /// Caps the response text: ReadBody stops reading once the text grows past this, and
        /// Classify does not parse a body longer than this.
        /// </summary>
        private const int MaxBodyChars = 16384;
        /// <summary>
        /// One day; this caps both the Retry-After header and the body's retryAfterS.
        /// </summary>
        private const int MaxRetryAfterSeconds = 86400;

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly AttributionHttpCall _call;
        /// <summary>
        /// Not readonly; Send copies it into a local, so each request uses the value that was
        /// current when it started.
        /// </summary>
        private string _deviceHwid;

        static AttributionApiClient()
        {
            SecureTransport.Ensure();
        }

        public AttributionApiClient(string baseUrl, string appTag)
            : this(baseUrl, appTag, null)
        {
        }

        internal AttributionApiClient(string baseUrl, string appTag, AttributionHttpCall call)
        {
            // Trimming the trailing slashes lets the paths, which start with '/', be appended
            // directly: a base ending in "/" still gives a single slash.
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _appTag = appTag ?? string.Empty;
            // A null call falls back to real HTTP; the internal constructor lets another delegate
            // stand in for PostJson.
            _call = call ?? PostJson;
        }

        public string DeviceHwid
        {
            get { return _deviceHwid; }
            // An empty value is stored as null, so Send leaves out the x-hwid header.
            set { _deviceHwid = string.IsNullOrEmpty(value) ? null : value; }
        }

        public AttributionDelivery SendFirstOpen(AttributionFirstOpenEvent value)
        {
            if (value == null)
            {
                return Rejected("invalid_event");
            }
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            map["eventId"] = value.EventId;
            map["occurredAt"] = AttributionTime.Format(value.OccurredAtClient);
            AddIdentity(map, value.Identity);
            AddContext(map, value.Context);
            // First-open and event requests pass no token, so they carry no Authorization header.
            return Send(FirstOpenPath, Json.Serialize(map), null);
        }

        public AttributionDelivery SendAppEvent(AttributionAppEvent value)
        {
            if (value == null)
            {
                return Rejected("invalid_event");
            }
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            map["eventId"] = value.EventId;
            map["name"] = value.EventName;
            map["occurredAt"] = AttributionTime.Format(value.OccurredAtClient);
            // campaignId is left out when it is null, rather than sent as a JSON null.
            if (value.CampaignId != null)
            {
                map["campaignId"] = value.CampaignId;
            }
            AddIdentity(map, value.Identity);
            AddContext(map, value.Context);
            return Send(AppEventPath, Json.Serialize(map), null);
        }

        public AttributionDelivery Bind(string installId, string clientToken)
        {
            // Anything that is not a UUID v4 is refused locally and never reaches the server.
            if (!AttributionFormat.IsUuidV4(installId))
            {
                return Rejected("invalid_install_id");
            }
            if (string.IsNullOrEmpty(clientToken))
            {
                return Rejected("no_session");
            }
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            // The UUID is sent lower-case, the same form AddIdentity uses for events.
            map["installId"] = installId.ToLowerInvariant();
            return Send(BindPath, Json.Serialize(map), clientToken);
        }

        private static void AddIdentity(Dictionary<string, object> map, AttributionIdentity identity)
        {
            // installToken is added only when present; installId is always written in lower case.
            map["installId"] = identity.InstallId.ToLowerInvariant();
            if (identity.InstallToken != null)
            {
                map["installToken"] = identity.InstallToken;
            }
        }

        private static void AddContext(Dictionary<string, object> map, AttributionFirstOpenContext context)
        {
            map["build"] = context.Build;
            map["arch"] = context.Arch;
            map["version"] = context.Version;
            map["os"] = context.Os;
        }

        private AttributionDelivery Send(string path, string body, string clientToken)
        {
            // The case-insensitive keys mean PostJson's lookup of "X-Ion-App" matches however the
            // key was spelled.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_appTag))
            {
                headers["X-Ion-App"] = _appTag;
            }
            string hwid = _deviceHwid;
            if (!string.IsNullOrEmpty(hwid))
            {
                headers["x-hwid"] = hwid;
            }
            if (!string.IsNullOrEmpty(clientToken))
            {
                headers["Authorization"] = "Bearer " + clientToken;
            }
            AttributionHttpResponse response;
            try
            {
                // Any exception from the call becomes a null response, which Classify reports as a
                // retryable "network_error".
                response = _call(_baseUrl + path, headers, body);
            }
            catch (Exception)
            {
                response = null;
            }
            return Classify(response);
        }

        /// <summary>
        /// Исход по ответу: 2xx — принято; 409 — уже было (тоже принято); 408, 425, 429, 5xx и
        /// отсутствие ответа — повтор; прочие 4xx — отказ навсегда.
        /// </summary>
        internal static AttributionDelivery Classify(AttributionHttpResponse response)
        {
            // Status 0 is PostJson's mark for no response at all; the retry delay still comes from
            // the response when there is one.
            if (response == null || response.StatusCode <= 0)
            {
                return new AttributionDelivery(AttributionDeliveryKind.Retry, "network_error",
                    response == null ? 0 : response.RetryAfterSeconds, null, null);
            }
            int status = response.StatusCode;
            Dictionary<string, object> map = null;
            // A body that is empty, longer than MaxBodyChars or not valid JSON leaves map null,
            // and the status alone decides the outcome.
            if (!string.IsNullOrEmpty(response.Body) && response.Body.Length <= MaxBodyChars)
            {
                try
                {
                    map = Json.ParseObject(response.Body);
                }
                catch (Exception)
                {
                    map = null;
                }
            }
            // "code" takes precedence; "error" is used only when "code" is missing.
            string code = map == null ? null : Json.GetString(map, "code") ?? Json.GetString(map, "error");
            bool? attributed = map == null ? null : Json.GetNullableBool(map, "attributed");
            bool? duplicate = map == null ? null : Json.GetNullableBool(map, "duplicate");
            int retryAfter = response.RetryAfterSeconds;
            if (map != null)
            {
                int? bodyRetry = Json.GetNullableInt(map, "retryAfterS");
                // The body can only raise the delay. For example, a header of 30 and a body
                // retryAfterS of 120 give 120, while a body value of 10 leaves it at 30.
                if (bodyRetry.HasValue && bodyRetry.Value > retryAfter)
                {
                    retryAfter = bodyRetry.Value;
                }
            }
            if (retryAfter > MaxRetryAfterSeconds)
            {
                retryAfter = MaxRetryAfterSeconds;
            }

            if (status >= 200 && status < 300)
            {
                // A 2xx is delivered; its reason becomes "duplicate" only when the body says
                // duplicate: true.
                bool dup = duplicate.HasValue && duplicate.Value;
                return new AttributionDelivery(AttributionDeliveryKind.Delivered,
                    dup ? "duplicate" : "accepted", 0, attributed, duplicate);
            }
            if (status == 409)
            {
                // A 409 counts as delivered, and duplicate defaults to true when the body does not
                // say.
                return new AttributionDelivery(AttributionDeliveryKind.Delivered,
                    "duplicate", 0, attributed, duplicate ?? true);
            }
            // Example: a 503 whose body code is "busy" gives the reason "busy"; a code with a
            // space, or one longer than 64 characters, falls back to "http_503".
            string reason = SafeCode(code) ?? "http_" + status.ToString(CultureInfo.InvariantCulture);
            if (status == 408 || status == 425 || status == 429 || status >= 500)
            {
                return new AttributionDelivery(AttributionDeliveryKind.Retry, reason, retryAfter, attributed, duplicate);
            }
            // Any other 4xx is final, and its delay is dropped to 0.
            return new AttributionDelivery(AttributionDeliveryKind.PermanentFailure, reason, 0, attributed, duplicate);
        }

        private static AttributionDelivery Rejected(string reason)
        {
            return new AttributionDelivery(AttributionDeliveryKind.PermanentFailure, reason, 0, null, null);
        }

        /// <summary>Код сервера годится в журнал: короткий, из латиницы, цифр и «_.-».</summary>
        private static string SafeCode(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length > 64)
            {
                return null;
            }
            foreach (char ch in code)
            {
                // Only ASCII letters and digits pass; any other Unicode letter, or a space,
                // rejects the whole code.
                bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                    || ch == '_' || ch == '.' || ch == '-';
                if (!ok)
                {
                    return null;
                }
            }
            return code;
        }

        /// <summary>Настоящий HTTP: POST JSON. Нет ответа — статус 0.</summary>
        private static AttributionHttpResponse PostJson(string url, IDictionary<string, string> headers, string body)
        {
            HttpWebRequest request;
            try
            {
                request = ApiHttp.CreateRequest(url);
            }
            catch (Exception)
            {
                // A URL that cannot become a request is reported like a network failure: status 0.
                return new AttributionHttpResponse(0, null, 0);
            }
            request.Method = "POST";
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.Accept = "application/json";
            request.ContentType = "application/json";
            if (headers != null)
            {
                foreach (var pair in headers)
                {
                    // Empty header values are skipped rather than sent as empty headers.
                    if (string.IsNullOrEmpty(pair.Value))
                    {
                        continue;
                    }
                    if (string.Equals(pair.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        // Authorization goes through the HttpRequestHeader indexer; every other
                        // key is set by name.
                        request.Headers[HttpRequestHeader.Authorization] = pair.Value;
                    }
                    else
                    {
                        request.Headers[pair.Key] = pair.Value;
                    }
                }
                string appTag;
                if (headers.TryGetValue("X-Ion-App", out appTag))
                {
                    // The app tag is also sent as the User-Agent, which HttpWebRequest takes
                    // through this property.
                    request.UserAgent = appTag;
                }
            }
            DeviceInfoHeaders.Apply(request);
            try
            {
                byte[] payload = Encoding.UTF8.GetBytes(body ?? string.Empty);
                // ContentLength is set from the UTF-8 byte count, not the character count, before
                // the stream is opened.
                request.ContentLength = payload.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(payload, 0, payload.Length);
                }
                using (var response = ApiHttp.GetResponse(request))
                {
                    return new AttributionHttpResponse((int)response.StatusCode, ReadBody(response),
                        RetryAfter(response));
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws for statuses such as 4xx and 5xx; when the exception
                // carries a response, its status and body are kept, and when it does not (a
                // timeout or name failure), the result is status 0.
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    return new AttributionHttpResponse(0, null, 0);
                }
                using (response)
                {
                    string text;
                    // If the error body cannot be read, the status and Retry-After are still
                    // returned.
                    try
                    {
                        text = ReadBody(response);
                    }
                    catch (Exception)
                    {
                        text = null;
                    }
                    return new AttributionHttpResponse((int)response.StatusCode, text, RetryAfter(response));
                }
            }
            catch (IOException)
            {
                return new AttributionHttpResponse(0, null, 0);
            }
        }

        /// <summary>Retry-After: секунды или HTTP-дата; 0 — нет или непонятно.</summary>
        private static int RetryAfter(HttpWebResponse response)
        {
            string raw = response.Headers["Retry-After"];
            if (string.IsNullOrEmpty(raw))
            {
                return 0;
            }
            raw = raw.Trim();
            int seconds;
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
            {
                // Whole seconds: a negative value becomes 0, and anything above a day becomes
                // 86400.
                return seconds < 0 ? 0 : Math.Min(seconds, MaxRetryAfterSeconds);
            }
            DateTime at;
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at))
            {
                // An HTTP date is turned into the seconds left until then; a date 90 s ahead gives
                // 90, and a past date gives 0.
                double left = (at - DateTime.UtcNow).TotalSeconds;
                return left <= 0 ? 0 : (int)Math.Min(left, MaxRetryAfterSeconds);
            }
            return 0;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    // A response with no stream is treated as an empty body.
                    return string.Empty;
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var buffer = new char[2048];
                    var sb = new StringBuilder();
                    // The check runs before each 2048-char read, so the text can reach 16384 +
                    // 2048 = 18432 chars; Classify then skips parsing anything over 16384.
                    while (sb.Length <= MaxBodyChars)
                    {
                        int read = reader.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            break;
                        }
                        sb.Append(buffer, 0, read);
                    }
                    return sb.ToString();
                }
            }
        }
    }
}
