/*
 * Sends HTTP requests to the app's JSON API and turns the replies into plain result objects: trial
 * requests, account refresh, the subscription snapshot, link reset, update lookups, device lists,
 * unlinking and payment pages. Most public calls go through Execute, which runs ExecuteOnce under
 * an ApiRetry schedule. GetSubscriptionAccess calls ExecuteOnce directly and makes one attempt.
 * ExecuteOnce returns the status, the whole body and the parsed Date header, and it turns HTTP and
 * network failures into ApiException through ParseError; status 0 means no HTTP reply. Static
 * readers then map the parsed JSON onto result objects. The device id is the one mutable field,
 * and each request reads its current value.
 */
namespace Cydatra.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;

    /// <summary>Клиент нативного API Cydatra: регистрация триала, аккаунт, обновления, устройства и платежи.</summary>
    public sealed class TrialApi
    {
        public const string DefaultBaseUrl = "https://cydatra.example";

        private readonly string _baseUrl;
        private string _deviceId;
        private readonly string _appTag;
        private readonly RequestSigner _signer;
        private readonly int _timeoutMs;

        /// <summary>
        /// Calls SecureTransport.Ensure once, before the first instance is built and before any
        /// static member of this type is used.
        /// </summary>
        static TrialApi()
        {
            SecureTransport.Ensure();
        }

        public TrialApi(string baseUrl, string deviceId, string appTag, RequestSigner signer = null, int timeoutMs = 20000)
        {
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _signer = signer ?? new RequestSigner(null, null);
            _timeoutMs = timeoutMs;
        }

        /// <summary>Таймаут запроса снимка подписки по умолчанию.</summary>
        public const int SubscriptionAccessTimeoutMs = 5000;

        /// <summary>
        /// A 3000 ms value that a caller can pass as timeoutMs to the two-argument
        /// GetSubscriptionAccess, where it governs a single attempt with no retry.
        /// </summary>
        public const int SubscriptionAccessPreconnectTimeoutMs = 3000;

        /// <summary>
        /// A null value is stored as empty. ExecuteOnce and RequestTrial read the field on each
        /// call, so a change applies from the next request. Access to the field is not
        /// synchronized.
        /// </summary>
        public string DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        /// <summary>
        /// Sends no bearer token. Instead it adds the signer's headers for the current device id.
        /// Unlike GetMe, it leaves ServerClockSkewS unset on the returned account.
        /// </summary>
        public AccountState RequestTrial(string deviceName, string os, string appVersion)
        {
            // The JSON body is built by hand. Each value is cut to its limit and then quoted, so a
            // 70-character device name is sent as its first 64 characters, and a null or empty
            // value is sent as an empty string.
            var body = new StringBuilder(192)
                .Append('{')
                .Append("\"deviceName\":").Append(Json.Quote(Clamp(deviceName, 64))).Append(',')
                .Append("\"os\":").Append(Json.Quote(Clamp(os, 64))).Append(',')
                .Append("\"appVersion\":").Append(Json.Quote(Clamp(appVersion, 32)))
                .Append('}').ToString();
            var response = Execute("POST", "/app/v1/trial", body, bearerToken: null, extraHeaders: _signer.HeadersFor(_deviceId));
            return ReadAccountState(Json.ParseObject(response.Body));
        }

        /// <summary>Обновить состояние аккаунта по clientToken; сдвиг часов = now минус серверная дата ответа.</summary>
        public AccountState GetMe(string clientToken)
        {
            var response = Execute("GET", "/app/v1/me", jsonBody: null, bearerToken: clientToken, extraHeaders: null);
            var account = ReadAccountState(Json.ParseObject(response.Body));
            // Compared with DateTime.UtcNow after the whole body has been read, so the request's
            // round-trip time is part of the skew. When the response has no usable Date header,
            // the skew is null.
            account.ServerClockSkewS = ClockSkewS(response.ServerDateUtc, DateTime.UtcNow);
            return account;
        }

        /// <summary>Сдвиг часов: сколько секунд локальное время уходит вперёд серверного; пара без даты — null.</summary>
        public static int? ClockSkewS(DateTime? serverUtc, DateTime localUtc)
        {
            if (serverUtc == null)
            {
                return null;
            }
            // A positive result means the local clock is ahead. For example, local 10 seconds
            // after the server time gives 10, and local 90 seconds behind gives -90.
            var delta = (localUtc - serverUtc.Value).TotalSeconds;
            // A TimeSpan can exceed the int range in seconds, so the value is clamped at both ends
            // rather than cast, which could overflow.
            if (delta > int.MaxValue)
            {
                return int.MaxValue;
            }
            if (delta < int.MinValue)
            {
                return int.MinValue;
            }
            // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            return (int)delta;
        }

        /// <summary>Дата/время из HTTP-заголовка Date.</summary>
        public static DateTime? ParseServerDate(string header)
        {
            DateTime parsed;
            // With invariant culture this parses the RFC 1123 form that HTTP uses. AssumeUniversal
            // together with AdjustToUniversal returns a value of kind Utc. A missing or
            // unparseable header gives null.
            return string.IsNullOrEmpty(header) ||
                   !DateTime.TryParse(
                       header,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                       out parsed)
                ? (DateTime?)null
                : parsed;
        }

        /// <summary>Обновление без исключений. Ok — аккаунт пришёл; Transient — сеть/таймаут/408/429/5xx
        /// или неразбираемый ответ; Unauthorized — 401; Failed — прочие ошибки.</summary>
        public MeRefresh TryGetMe(string clientToken)
        {
            // Catches only ApiException and FormatException, and any other exception still
            // propagates to the caller. On success, Error stays null. On a FormatException, both
            // Account and Error stay null.
            try
            {
                return new MeRefresh { Kind = MeRefreshKind.Ok, Account = GetMe(clientToken) };
            }
            catch (ApiException e)
            {
                return new MeRefresh { Kind = ClassifyRefreshError(e), Error = e };
            }
            catch (FormatException)
            {
                // Неразбираемый ответ сервера — временная ошибка.
                return new MeRefresh { Kind = MeRefreshKind.Transient };
            }
        }

        /// <summary>
        /// The order matters. Status 0 (a network or IO failure from ExecuteOnce) and 401 are
        /// decided first. For example, 408, 429, 500 and 503 give Transient, while 400, 403 and 404
        /// give Failed. A null error counts as Failed.
        /// </summary>
        public static MeRefreshKind ClassifyRefreshError(ApiException error)
        {
            if (error == null)
            {
                return MeRefreshKind.Failed;
            }
            if (error.StatusCode == 0)
            {
                return MeRefreshKind.Transient;
            }
            if (error.StatusCode == 401)
            {
                return MeRefreshKind.Unauthorized;
            }
            return error.StatusCode == 408 || error.StatusCode == 429 || error.StatusCode >= 500
                ? MeRefreshKind.Transient
                : MeRefreshKind.Failed;
        }

        /// <summary>Авторизованный снимок доступа к подписке с таймаутом по умолчанию.</summary>
        public SubscriptionAccess GetSubscriptionAccess(string clientToken)
        {
            return GetSubscriptionAccess(clientToken, SubscriptionAccessTimeoutMs);
        }

        /// <summary>Тот же GET с заданным таймаутом, одна попытка без повторов.</summary>
        public SubscriptionAccess GetSubscriptionAccess(string clientToken, int timeoutMs)
        {
            // Uses ExecuteOnce directly, bypassing ApiRetry, so the first failure or timeout
            // throws at once. The given timeout applies to both connecting and reading.
            return SubscriptionAccess.Parse(Json.ParseObject(
                ExecuteOnce("GET", "/app/v1/subscription", (string)null, clientToken, null, timeoutMs).Body));
        }

        /// <summary>Сбросить ссылку подписки и получить новую (subUrl).</summary>
        public string ResetLink(string clientToken)
        {
            // A POST with no body, sent with Content-Length 0. It runs through the retry schedule
            // that ApiRetry picks for this method and path.
            var response = Execute("POST", "/app/v1/reset-link", jsonBody: null, bearerToken: clientToken, extraHeaders: null);
            return Json.GetString(Json.ParseObject(response.Body), "subUrl");
        }

        /// <summary>Манифест обновления канала; null — обновления нет (404, 204 или пустое тело).</summary>
        public UpdateManifest GetUpdateManifest(string build, string arch, string channel)
        {
            // Each value is escaped so that "&" or "=" inside it cannot add query parameters.
            // Uri.EscapeDataString throws ArgumentNullException on null, so a null build, arch or
            // channel fails before any request is sent.
            var query = "?build=" + Uri.EscapeDataString(build)
                + "&arch=" + Uri.EscapeDataString(arch)
                + "&channel=" + Uri.EscapeDataString(channel);
            HttpResult response;
            try
            {
                response = Execute("GET", "/app/v1/update/manifest" + query, jsonBody: null, bearerToken: null, extraHeaders: null);
            }
            catch (ApiException e)
            {
                // Only 404 means "no update". Every other ApiException, including status 0, is
                // rethrown with "throw;", which keeps its stack trace.
                if (e.StatusCode == 404)
                {
                    return null;
                }
                throw;
            }
            // A successful reply still counts as "no update" when it is 204 or has an empty body.
            // The JSON is parsed only after this check.
            if (response.StatusCode == 204 || string.IsNullOrEmpty(response.Body))
            {
                return null;
            }
            var obj = Json.ParseObject(response.Body);
            // A missing "mandatory" field reads as false. Missing string fields are left to what
            // Json.GetString returns for absent keys.
            return new UpdateManifest
            {
                Version = Json.GetString(obj, "version"),
                Url = Json.GetString(obj, "url"),
                Sha256 = Json.GetString(obj, "sha256"),
                Mandatory = Json.GetBool(obj, "mandatory", false),
                Notes = Json.GetString(obj, "notes"),
                ReleasedAt = Json.GetString(obj, "releasedAt"),
            };
        }

        /// <summary>Сертификат ключа подписи обновлений; null — не опубликован (404, 204 или пустое тело).</summary>
        public string GetUpdateKeyCertificate()
        {
            HttpResult response;
            try
            {
                response = Execute("GET", "/app/v1/update/keys", jsonBody: null, bearerToken: null, extraHeaders: null);
            }
            catch (ApiException e)
            {
                if (e.StatusCode == 404)
                {
                    return null;
                }
                throw;
            }
            // Returns the raw body text without parsing it, following the same 404, 204 and
            // empty-body rules as the manifest.
            return response.StatusCode == 204 || string.IsNullOrEmpty(response.Body)
                ? null
                : response.Body;
        }

        /// <summary>Подписанный релиз канала как есть, телом ответа; version необязательна.
        /// null — релиза нет (404, 204 или пустое тело).</summary>
        public string GetSignedRelease(string build, string arch, string channel, string version)
        {
            HttpResult response;
            try
            {
                var path = "/app/v1/update/release?build=" + Uri.EscapeDataString(build)
                    + "&arch=" + Uri.EscapeDataString(arch)
                    + "&channel=" + Uri.EscapeDataString(channel);
                // "version" is added only when it is non-empty, so both null and "" ask for the
                // channel's release without a specific version.
                if (!string.IsNullOrEmpty(version))
                {
                    path += "&version=" + Uri.EscapeDataString(version);
                }
                response = Execute("GET", path, jsonBody: null, bearerToken: null, extraHeaders: null);
            }
            catch (ApiException e)
            {
                if (e.StatusCode == 404)
                {
                    return null;
                }
                throw;
            }
            return response.StatusCode == 204 || string.IsNullOrEmpty(response.Body)
                ? null
                : response.Body;
        }

        /// <summary>Чтение состояния аккаунта из JSON ответа — общая логика для POST /trial и /me.</summary>
        public static AccountState ReadAccountState(Dictionary<string, object> obj)
        {
            // Shared by RequestTrial and GetMe. The trial fields come from the nested "trial"
            // object, and the rest come from the top level. A missing daysLeft or deviceLimit
            // reads as 0, while the nullable fields stay null so callers can tell "absent" apart
            // from zero.
            var trial = Json.GetObject(obj, "trial");
            return new AccountState
            {
                TrialGranted = Json.GetNullableBool(trial, "granted"),
                TrialReason = Json.GetString(trial, "reason"),
                ClientToken = Json.GetString(obj, "clientToken"),
                AccountId = Json.GetScalarString(obj, "accountId"),
                SubUrl = Json.GetString(obj, "subUrl"),
                Status = Json.GetString(obj, "status"),
                ExpireAt = Json.GetString(obj, "expireAt"),
                DaysLeft = Json.GetInt(obj, "daysLeft", 0),
                DeviceLimit = Json.GetInt(obj, "deviceLimit", 0),
                AutoRenew = Json.GetNullableBool(obj, "autoRenew"),
                PlanTitle = Json.GetString(obj, "planTitle"),
                PlanCode = Json.GetString(obj, "planCode"),
                IsTrial = Json.GetBool(obj, "isTrial", false),
                TrafficUsedBytes = Json.GetNullableLong(obj, "trafficUsedBytes"),
                TrafficLimitGb = Json.GetNullableInt(obj, "trafficLimitGb"),
                TrafficResetAt = Json.GetString(obj, "trafficResetAt"),
                SupportCode = Json.GetString(obj, "supportCode"),
                DevicesUsed = Json.GetNullableInt(obj, "devicesUsed"),
            };
        }

        /// <summary>
        /// A null or empty value gives an empty string. A longer value is cut to max UTF-16
        /// characters, and a shorter one is returned as is.
        /// </summary>
        private static string Clamp(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Length > max ? value.Substring(0, max) : value;
        }

        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken, Dictionary<string, string> extraHeaders)
        {
            // The retry schedule depends on the method and the path, query included. The lambda
            // calls ExecuteOnce on every attempt, so each attempt builds a fresh request object
            // and re-reads the device id.
            var schedule = ApiRetry.Schedule(method, pathAndQuery);
            return ApiRetry.Run(schedule, () => ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, extraHeaders));
        }

        private HttpResult ExecuteOnce(string method, string pathAndQuery, string jsonBody, string bearerToken, Dictionary<string, string> extraHeaders)
        {
            return ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, extraHeaders, _timeoutMs);
        }

        private HttpResult ExecuteOnce(
            string method,
            string pathAndQuery,
            string jsonBody,
            string bearerToken,
            Dictionary<string, string> extraHeaders,
            int timeoutMs)
        {
            // Each call builds a new request. The same timeout is used for the connect and
            // response wait (Timeout) and for stream reads and writes (ReadWriteTimeout).
            var request = ApiHttp.CreateRequest(_baseUrl + pathAndQuery);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            if (!string.IsNullOrEmpty(_deviceId))
            {
                request.Headers["x-hwid"] = _deviceId;
            }
            if (!string.IsNullOrEmpty(_appTag))
            {
                request.Headers["X-Ion-App"] = _appTag;
            }
            // Headers are assigned in order, and the indexer replaces any earlier value. An
            // extraHeaders entry therefore overrides x-hwid, X-Ion-App or a device-info header of
            // the same name. Authorization is set last, so a bearer token wins over any extra
            // header named Authorization.
            DeviceInfoHeaders.Apply(request);
            if (extraHeaders != null)
            {
                foreach (var item in extraHeaders)
                {
                    request.Headers[item.Key] = item.Value;
                }
            }
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            if (jsonBody != null)
            {
                request.ContentType = "application/json";
                // The length is the UTF-8 byte count, not the character count. For example, "é"
                // counts as 2 bytes, so non-ASCII text still matches the bytes written below.
                request.ContentLength = Encoding.UTF8.GetByteCount(jsonBody);
            }
            else if (method != "GET")
            {
                // A POST without a body declares length 0 explicitly. A GET declares no length.
                request.ContentLength = 0;
            }
            try
            {
                if (jsonBody != null)
                {
                    var payload = Encoding.UTF8.GetBytes(jsonBody);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(payload, 0, payload.Length);
                    }
                }
                // A successful reply is read in full and then disposed, and its status, body and
                // Date header are copied into an HttpResult.
                using (var response = ApiHttp.GetResponse(request))
                {
                    return new HttpResult
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadBody(response),
                        ServerDateUtc = ParseServerDate(response.Headers[HttpResponseHeader.Date]),
                    };
                }
            }
            catch (WebException wex)
            {
                // A WebException that carries an HTTP response is turned into an ApiException with
                // the real status and the parsed error body, and the response is disposed. Without
                // a response, for example on DNS failure, refused connection or timeout, it
                // becomes status 0 with the code "network_error", and the original exception is
                // kept as the inner exception.
                var response = wex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw new ApiException(0, "network_error", wex.Message, wex, 0, -1, null);
                }
                using (response)
                {
                    throw ToApiException(response);
                }
            }
            catch (IOException ioex)
            {
                // An IOException while writing or reading a stream also becomes status 0
                // "network_error", which ClassifyRefreshError treats as Transient.
                throw new ApiException(0, "network_error", ioex.Message, ioex, 0, -1, null);
            }
        }

        /// <summary>Разбор тела ошибки: { "code", "detail", "context": { retry_after_s, attempts_left, suggestion } }.</summary>
        public static ApiException ParseError(int status, string body)
        {
            // The defaults hold when the body is not JSON. For example, a 502 HTML page gives the
            // code "http_502", the message is the HTML itself, retryAfterS is 0 and attemptsLeft
            // is -1. Every exception from parsing is swallowed, and the defaults are kept.
            var code = "http_" + status.ToString(CultureInfo.InvariantCulture);
            var message = body ?? string.Empty;
            var retryAfterS = 0;
            var attemptsLeft = -1;
            string suggestion = null;
            try
            {
                var reply = Json.ParseObject(body);
                // Each field falls back on its own. For example, {"detail":"x"} with status 400
                // gives the code "http_400" and the message "x".
                code = Json.GetString(reply, "code") ?? code;
                message = Json.GetString(reply, "detail") ?? message;
                object contextValue;
                // The context is read only when it is a JSON object. Any other shape, or a missing
                // context, leaves retryAfterS at 0, attemptsLeft at -1 and suggestion at null.
                if (reply.TryGetValue("context", out contextValue) && contextValue is Dictionary<string, object> context)
                {
                    retryAfterS = Json.GetInt(context, "retry_after_s", 0);
                    attemptsLeft = Json.GetInt(context, "attempts_left", -1);
                    suggestion = Json.GetString(context, "suggestion");
                }
            }
            catch (Exception)
            {
                // Тело не JSON — оставляем по умолчанию.
            }
            return new ApiException(status, code, message, retryAfterS, attemptsLeft, suggestion);
        }

        private static ApiException ToApiException(HttpWebResponse response)
        {
            // When the error body cannot be read, the HTTP status description is used as the body,
            // which ParseError then keeps as the message under the code http_<status>.
            var status = (int)response.StatusCode;
            string body;
            try
            {
                body = ReadBody(response);
            }
            catch (Exception)
            {
                body = response.StatusDescription;
            }
            return ParseError(status, body);
        }

        private static string ReadBody(HttpWebResponse response)
        {
            // A missing stream reads as an empty body. The text is always decoded as UTF-8,
            // whatever charset the response declares.
            var stream = response.GetResponseStream();
            if (stream == null)
            {
                return string.Empty;
            }
            using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Builds a new dictionary on each call, so no request can change another's headers. It
        /// asks that the responses for devices and payments not be stored in caches.
        /// </summary>
        private static Dictionary<string, string> NoStoreHeaders()
        {
            return new Dictionary<string, string> { { "Cache-Control", "no-store" } };
        }

        /// <summary>Подключённые устройства аккаунта.</summary>
        public AppDevicesResult GetAppDevices(string clientToken)
        {
            var response = Execute("GET", "/app/v1/app-devices", jsonBody: null, bearerToken: clientToken, extraHeaders: NoStoreHeaders());
            return ReadAppDevices(Json.ParseObject(response.Body));
        }

        /// <summary>История платежей, одна страница; курсор непрозрачный.</summary>
        public PaymentsHistoryPage GetPayments(string clientToken, string cursor)
        {
            // The first page is requested with a null or empty cursor. The caller passes the
            // returned NextCursor back in while HasMore is true, and the cursor is escaped
            // unchanged.
            var path = "/app/v1/payments";
            if (!string.IsNullOrEmpty(cursor))
            {
                path += "?cursor=" + Uri.EscapeDataString(cursor);
            }
            var response = Execute("GET", path, jsonBody: null, bearerToken: clientToken, extraHeaders: NoStoreHeaders());
            return ReadPaymentsPage(Json.ParseObject(response.Body));
        }

        /// <summary>Список VPN-устройств аккаунта.</summary>
        public VpnDevicesResult GetVpnDevices(string clientToken)
        {
            var response = Execute(
                "GET",
                "/app/v1/vpn-devices",
                jsonBody: null,
                bearerToken: clientToken,
                extraHeaders: NoStoreHeaders());
            return ReadVpnDevices(Json.ParseObject(response.Body));
        }

        /// <summary>Отключить одно VPN-устройство по публичному номеру.</summary>
        public void UnlinkVpnDevice(string clientToken, string publicId)
        {
            // The id is escaped as one path segment, so a "/" or "?" inside it becomes %2F or %3F
            // and cannot change the route. The response body is ignored, and failures arrive as
            // ApiException.
            Execute(
                "POST",
                "/app/v1/vpn-devices/" + Uri.EscapeDataString(publicId ?? string.Empty) + "/unlink",
                jsonBody: null,
                bearerToken: clientToken,
                extraHeaders: null);
        }

        /// <summary>Отключить все VPN-устройства аккаунта.</summary>
        public void UnlinkAllVpnDevices(string clientToken)
        {
            Execute(
                "POST",
                "/app/v1/vpn-devices/unlink-all",
                jsonBody: null,
                bearerToken: clientToken,
                extraHeaders: null);
        }

        /// <summary>Чтение списка подключённых устройств из JSON ответа.</summary>
        public static AppDevicesResult ReadAppDevices(Dictionary<string, object> obj)
        {
            // The object is read defensively. When the "devices" key is missing or is not a list,
            // the result has an empty list. Entries that are not objects are skipped, and a
            // missing publicId becomes "" while the row is still kept.
            var result = new AppDevicesResult { Truncated = Json.GetBool(obj, "truncated", false) };
            object devicesValue;
            var devices = obj != null && obj.TryGetValue("devices", out devicesValue)
                ? devicesValue as List<object>
                : null;
            if (devices == null)
            {
                return result;
            }
            for (var i = 0; i < devices.Count; i++)
            {
                var item = devices[i] as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                result.Devices.Add(new AppDeviceInfo
                {
                    PublicId = Json.GetScalarString(item, "publicId") ?? string.Empty,
                    AppBuild = Json.GetString(item, "appBuild"),
                    OsName = Json.GetString(item, "osName"),
                    OsVersion = Json.GetString(item, "osVersion"),
                    AppOnline = Json.GetBool(item, "appOnline", false),
                    LastSeenAtUtc = BillingApi.ParseIsoUtc(Json.GetString(item, "lastSeenAt")),
                });
            }
            return result;
        }

        /// <summary>Чтение страницы платежей из JSON ответа.</summary>
        public static PaymentsHistoryPage ReadPaymentsPage(Dictionary<string, object> obj)
        {
            // HasMore and NextCursor are read even when the "payments" list is missing. Amounts
            // stay null when absent rather than reading as 0, and RefundPending defaults to false.
            var page = new PaymentsHistoryPage
            {
                HasMore = Json.GetBool(obj, "hasMore", false),
                NextCursor = Json.GetString(obj, "nextCursor"),
            };
            object rowsValue;
            var rows = obj != null && obj.TryGetValue("payments", out rowsValue)
                ? rowsValue as List<object>
                : null;
            if (rows == null)
            {
                return page;
            }
            for (var i = 0; i < rows.Count; i++)
            {
                var item = rows[i] as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                page.Payments.Add(new PaymentHistoryEntry
                {
                    Id = Json.GetScalarString(item, "id") ?? string.Empty,
                    Kind = Json.GetString(item, "kind"),
                    Status = Json.GetString(item, "status"),
                    PlanTitle = Json.GetString(item, "planTitle"),
                    AmountRub = Json.GetNullableInt(item, "amountRub"),
                    DiscountRub = Json.GetNullableInt(item, "discountRub"),
                    RefundedAmountRub = Json.GetNullableInt(item, "refundedAmountRub"),
                    RefundPending = Json.GetBool(item, "refundPending", false),
                    CreatedAtUtc = BillingApi.ParseIsoUtc(Json.GetString(item, "createdAt")),
                    PaidAtUtc = BillingApi.ParseIsoUtc(Json.GetString(item, "paidAt")),
                });
            }
            return page;
        }

        /// <summary>Чтение списка VPN-устройств: флаг выключения секции и список.</summary>
        public static VpnDevicesResult ReadVpnDevices(Dictionary<string, object> obj)
        {
            // Disabled is set only by the exact, case-sensitive status "disabled". The device list
            // is still read in that case, and VpnDevicesFeature.SectionVisible decides whether to
            // show it.
            var result = new VpnDevicesResult
            {
                Disabled = string.Equals(Json.GetString(obj, "status"), "disabled", StringComparison.Ordinal),
            };
            object itemsValue;
            var items = obj != null && obj.TryGetValue("devices", out itemsValue) ? itemsValue as List<object> : null;
            if (items == null)
            {
                return result;
            }
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i] as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                var publicId = Json.GetScalarString(item, "publicId");
                if (string.IsNullOrEmpty(publicId))
                {
                    // Без номера отключать нечем — такую строку не выводим вовсе.
                    continue;
                }
                result.Devices.Add(new VpnDeviceInfo
                {
                    PublicId = publicId,
                    Title = Json.GetString(item, "title") ?? Json.GetString(item, "name"),
                    LastSeenAtUtc = BillingApi.ParseIsoUtc(Json.GetString(item, "lastSeenAt")),
                });
            }
            return result;
        }

        /// <summary>
        /// Carries one response out of ExecuteOnce: the numeric status, the body read as UTF-8
        /// text, and the parsed Date header.
        /// </summary>
        private struct HttpResult
        {
            public int StatusCode;
            public string Body;

            /// <summary>Дата ответа сервера (заголовок Date); null, если не дошла.</summary>
            public DateTime? ServerDateUtc;
        }
    }
}
