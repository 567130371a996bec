/*
 * Wraps the billing HTTP API: tariff plans, payments and their status, personal, public and
 * retention offers, offer claims, traffic top-ups, billing details, auto-renew and a health probe.
 * Each network method builds a path and an optional JSON body and calls Execute, which hands
 * ExecuteOnce to ApiRetry.Run with a schedule picked by method and path. ExecuteOnce sends one
 * HttpWebRequest carrying the device, app, auth and extra headers, and turns HTTP error replies
 * into ApiException through ToApiException. The static Parse methods turn response bodies into
 * model objects and drop rows that lack required fields. Base URL, app tag and timeout are fixed
 * in the constructor, while DeviceId and InstallId can change and are read on every request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Billing API v1. Все вызовы синхронные и выполняются на фоновом потоке:
    /// на потоке UI ходить в сеть запрещено.
    /// </summary>
    public sealed class BillingApi
    {
        public const string DefaultBaseUrl = "https://cydatra.example";
        public const string PublicOfferPath = "/app/v1/offer/public";
        /// <summary>
        /// Codes that start with this prefix are traffic packages; ParseOffer and
        /// ParseOfferPeriodRow reject offers and period rows whose plan or pay code starts with it.
        /// </summary>
        public const string TopupPlanPrefix = "traffic_";
        public const string OfferClaimPath = "/app/v1/offer/claim";
        /// <summary>
        /// TimeoutMsFor applies this only to POST /app/v1/pay and /app/v1/topup, and only when it
        /// exceeds the timeout passed to the constructor.
        /// </summary>
        public const int PayTimeoutMs = 30000;
        /// <summary>
        /// ToApiException stores a positive context.fullRub from an error body in Exception.Data
        /// under this key as a boxed int, and ClassifyPayFailure reads it back from there.
        /// </summary>
        public const string FullRubDataKey = "offer.fullRub";

        private readonly string _baseUrl;
        /// <summary>
        /// Never null, because both the constructor and the setter map null to an empty string;
        /// ExecuteOnce sends it as x-hwid unless the request supplies its own X-Hwid.
        /// </summary>
        private string _deviceId;
        private readonly string _appTag;
        private readonly int _timeoutMs;

        /// <summary>
        /// Runs SecureTransport.Ensure once, before the first instance is built or any static
        /// member is used, so parser-only callers trigger it as well.
        /// </summary>
        static BillingApi() { SecureTransport.Ensure(); }

        public string DeviceId
        {
            get { return _deviceId; }
            // Null becomes an empty string, which ExecuteOnce treats as no device id and sends no
            // x-hwid header.
            set { _deviceId = value ?? string.Empty; }
        }

        /// <summary>
        /// Stored exactly as set; it is checked only when used, through SafePayInstallId, in the
        /// pay body and in the public offer X-Install-Id header.
        /// </summary>
        private string _installId;

        /// <summary>Install-uuid подставляется в pay. Не часть отпечатка.</summary>
        public string InstallId
        {
            get { return _installId; }
            set { _installId = value; }
        }

        /// <summary>
        /// A null baseUrl falls back to DefaultBaseUrl. timeoutMs becomes both Timeout and
        /// ReadWriteTimeout on each request, and pay routes may raise it to PayTimeoutMs.
        /// </summary>
        public BillingApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Matches on either the status or the code. A 429 whose body is not JSON still counts,
        /// because its code falls back to "http_429" while StatusCode stays 429. A null exception
        /// gives false.
        /// </summary>
        public static bool IsRateLimited(ApiException ex)
        {
            if (ex == null)
            {
                return false;
            }
            return ex.StatusCode == 429
                || string.Equals(ex.Code, "rate_limited", StringComparison.Ordinal);
        }

        /// <summary>Тариф — обычный или пакет трафика; раскладка пришла сервером.</summary>
        public List<BillingPlan> GetPlans(out string rawBody)
        {
            // Sent without a bearer token. The raw body goes back to the caller before parsing, so
            // it is set even when ParsePlans throws a bad_response ApiException.
            var http = Execute("GET", "/app/v1/plans", null, null);
            rawBody = http.Body;
            return ParsePlans(http.StatusCode, http.Body);
        }

        /// <summary>Разбор ответа /plans. Тариф без кода или с нулевой ценой не показываем.</summary>
        public static List<BillingPlan> ParsePlans(string body)
        {
            // Parses a body already in hand as if it came with status 200; the status appears only
            // in a bad_response exception.
            return ParsePlans(200, body);
        }

        /// <summary>
        /// Accepts either a bare JSON array or an object holding a "plans" array, through
        /// ReadPlanArray. Rows that are not objects, have no code, or have priceRub of 0 or below
        /// are skipped: {"code":"x","priceRub":0} yields no plan.
        /// </summary>
        private static List<BillingPlan> ParsePlans(int statusCode, string body)
        {
            var rows = ReadPlanArray(statusCode, body);
            var plans = new List<BillingPlan>(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                var obj = rows[i] as Dictionary<string, object>;
                if (obj == null)
                {
                    continue;
                }
                string code = Json.GetString(obj, "code");
                int price = Json.GetInt(obj, "priceRub", 0);
                if (string.IsNullOrEmpty(code) || price <= 0)
                {
                    continue;
                }
                // A trafficGb of 0 or below is stored as null, so only positive traffic amounts
                // reach BillingPlan.
                int? traffic = Json.GetNullableInt(obj, "trafficGb");
                plans.Add(new BillingPlan
                {
                    Code = code,
                    Title = Json.GetString(obj, "title") ?? string.Empty,
                    PlanCode = Json.GetString(obj, "planCode") ?? string.Empty,
                    PeriodCode = Json.GetString(obj, "periodCode") ?? string.Empty,
                    Subtitle = Json.GetString(obj, "subtitle") ?? string.Empty,
                    DeviceLimit = Json.GetInt(obj, "deviceLimit", 0),
                    TrafficGb = traffic.HasValue && traffic.Value > 0 ? traffic : null,
                    Months = Json.GetInt(obj, "months", 0),
                    PriceRub = price,
                    AutoRenewAvailable = Json.GetBool(obj, "autoRenewAvailable", false),
                });
            }
            return plans;
        }

        /// <summary>
        /// Создаёт оплату. 200 reused (берём confirmationUrl) и
        /// 202 status=paying (ничего не показываем — следим статус до вердикта).
        /// Коды ошибок: не перебирать в цикле.
        /// </summary>
        public PayResponse Pay(string clientToken, string planCode, bool autoRenew)
        {
            // All three Pay overloads and PayWithOffer end in PayCore; this one sends neither an
            // offer token nor useSavedMethod.
            return PayCore(clientToken, planCode, autoRenew, null, false);
        }

        /// <summary>Платёж с сохранённого способа — useSavedMethod в body.</summary>
        public PayResponse Pay(string clientToken, string planCode, bool autoRenew, bool useSavedMethod)
        {
            return PayCore(clientToken, planCode, autoRenew, null, useSavedMethod);
        }

        /// <summary>Платёж по токену акции. Без токена — без запроса: нет права на цену по акции.</summary>
        public PayResponse Pay(string clientToken, string planCode, bool autoRenew,
            string offerToken, bool useSavedMethod)
        {
            // Rejects before any network call. The thrown ApiException has status 0, the same
            // status as network_error, so callers must tell the two apart by the code
            // offer_not_payable.
            if (string.IsNullOrEmpty(offerToken))
            {
                CoreLog.Write("offer pay: отказано на входе (пустой offerToken)");
                throw new ApiException(0, "offer_not_payable",
                    "По этой акции платить нельзя: нет права на цену.");
            }
            return PayCore(clientToken, planCode, autoRenew, offerToken, useSavedMethod);
        }

        private PayResponse PayCore(string clientToken, string planCode, bool autoRenew,
            string offerToken, bool useSavedMethod)
        {
            // The install id goes into the body only after SafePayInstallId accepts it, so a
            // malformed InstallId silently drops the field and the payment still proceeds.
            string body = BuildPayBody(planCode, autoRenew, offerToken, useSavedMethod,
                SafePayInstallId(_installId));
            // HTTP error replies turn into ApiException inside ExecuteOnce. An empty success body
            // becomes an empty dictionary in ParseBody, so every PayResponse field is then null or
            // false.
            var http = Execute("POST", "/app/v1/pay", body, clientToken);
            return ParsePayResponse(ParseBody(http.StatusCode, http.Body));
        }

        /// <summary>
        /// Shared by PayCore and Topup; RenewalAmountRub stays null when the key is absent rather
        /// than defaulting to zero.
        /// </summary>
        public static PayResponse ParsePayResponse(Dictionary<string, object> obj)
        {
            return new PayResponse
            {
                PaymentId = Json.GetScalarString(obj, "paymentId"),
                ConfirmationUrl = Json.GetString(obj, "confirmationUrl"),
                ConfirmationOpenUrl = Json.GetString(obj, "confirmationOpenUrl"),
                Reused = Json.GetBool(obj, "reused", false),
                Status = Json.GetString(obj, "status"),
                RenewalAmountRub = Json.GetNullableInt(obj, "renewalAmountRub"),
            };
        }

        /// <summary>
        /// Платёж по акции. Цену даёт ТОЛЬКО токен: нет токена — без запроса.
        /// </summary>
        public PayResponse PayWithOffer(string clientToken, string planCode, bool autoRenew,
            OfferInfo offer, bool useSavedMethod)
        {
            // Takes the token from offer.PayToken and logs which of three reasons blocked the
            // payment (no offer, public offer still needing a claim, or no token), plus the
            // campaign id or a dash.
            string token = offer == null ? null : offer.PayToken;
            if (string.IsNullOrEmpty(token))
            {
                string why = offer == null ? "акции нет"
                    : (offer.IsPublic ? "акция публичная, нужен claim" : "нет offerToken");
                CoreLog.Write("offer pay: отказано на входе (" + why + "), кампания "
                    + (offer == null || string.IsNullOrEmpty(offer.CampaignId) ? "—" : offer.CampaignId));
                throw new ApiException(0, "offer_not_payable",
                    "По этой акции платить нельзя: нет права на цену.");
            }
            // Goes through the token overload, which checks the token again before calling
            // PayCore.
            return Pay(clientToken, planCode, autoRenew, token, useSavedMethod);
        }

        /// <summary>Тело /app/v1/pay. installId добавляется, только если задан.</summary>
        public static string BuildPayBody(string planCode, bool autoRenew, string offerToken, bool useSavedMethod)
        {
            return BuildPayBody(planCode, autoRenew, offerToken, useSavedMethod, null);
        }

        public static string BuildPayBody(string planCode, bool autoRenew, string offerToken,
            bool useSavedMethod, string installId)
        {
            // Builds the JSON by hand, with planCode and autoRenew always present and the rest
            // appended only when set: BuildPayBody("pro_1m", true, null, false, null) produces an
            // object with just planCode and autoRenew, because the null token, false flag and null
            // install id add nothing.
            var sb = new StringBuilder(128).Append('{')
                .Append("\"planCode\":").Append(Json.Quote(planCode ?? string.Empty))
                .Append(',').Append("\"autoRenew\":").Append(autoRenew ? "true" : "false");
            if (!string.IsNullOrEmpty(offerToken))
            {
                // Цену платёж по акции берёт по ЭТОМУ токену.
                sb.Append(",\"offerToken\":").Append(Json.Quote(offerToken));
            }
            if (useSavedMethod)
            {
                sb.Append(",\"useSavedMethod\":true");
            }
            if (!string.IsNullOrEmpty(installId))
            {
                sb.Append(",\"installId\":").Append(Json.Quote(installId));
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Install-uuid годится в pay только каноничный uuid v4:
        /// битое значение молча не отправляется.
        /// </summary>
        public static string SafePayInstallId(string candidate)
        {
            // A candidate that passes AttributionFormat.IsUuidV4 is lower-cased, so an upper-case
            // uuid v4 is sent in lower case; any other value gives null, which callers treat as
            // "omit".
            return AttributionFormat.IsUuidV4(candidate) ? candidate.ToLowerInvariant() : null;
        }

        /// <summary>Акция профиля: null при offer=null — норма, строку скрываем.</summary>
        public OfferInfo GetOffer(string clientToken)
        {
            // HTTP errors propagate from GetOfferResponse. A null result means either no offer in
            // the body or one that ParseOffer rejected.
            return GetOfferResponse(clientToken).Offer;
        }

        /// <summary>Retention-экран: сервер решает по покупательному профилю. Отказ сервера —
        /// decline «server_error», сеть без ответа — decline «no_network».</summary>
        public RetentionOffer GetRetentionOffer(string clientToken, string build, string version)
        {
            // Never throws: every exception becomes a declined RetentionOffer, with the reason
            // picked by exception type (ApiException or anything else) and only the status or type
            // name logged.
            try
            {
                var http = Execute("POST", "/app/v1/offer/retention",
                    RetentionOffer.BuildBody(build, version), clientToken);
                // Only a successful reply gets this far, because error statuses leave Execute as
                // ApiException.
                return RetentionOffer.Parse(http.Body);
            }
            catch (ApiException apiEx)
            {
                CoreLog.Write("retention offer: сервер отказал, код " + apiEx.StatusCode);
                return RetentionOffer.Declined("server_error");
            }
            catch (Exception ex)
            {
                CoreLog.Write("retention offer: не дошли до сервера (" + ex.GetType().Name + ")");
                return RetentionOffer.Declined("no_network");
            }
        }

        public OfferResponse GetOfferResponse(string clientToken)
        {
            // Sends the client token. ParseOfferResponse parses the same body twice, once for the
            // offer and once for the policy, and also keeps it raw in Body.
            var http = Execute("GET", "/app/v1/offer", null, clientToken);
            return ParseOfferResponse(http.Body);
        }

        public static OfferResponse ParseOfferResponse(string body)
        {
            return new OfferResponse
            {
                Offer = ParseOffer(body),
                Policy = ParseOfferPolicy(body),
                Body = body,
            };
        }

        public PublicOfferResponse GetPublicOfferResponse(string hwid, string installId, string etag)
        {
            try
            {
                // An empty hwid argument falls back to the instance DeviceId. Sent as X-Hwid, it
                // is then picked by EffectiveHwid and goes out as x-hwid.
                string hw = string.IsNullOrEmpty(hwid) ? _deviceId : hwid;
                var headers = PublicOfferHeaders(hw, installId, etag);
                // No bearer token: the public offer is fetched by device identity only.
                var http = Execute("GET", PublicOfferPath, null, null, headers);
                var parsed = ParsePublicOfferResponse(http.Body);
                // A new ETag from the server replaces the caller's. When the reply has none, the
                // caller's etag is kept so the next If-None-Match still goes out.
                parsed.ETag = string.IsNullOrEmpty(http.ETag) ? etag : http.ETag;
                return parsed;
            }
            catch (ApiException apiEx)
            {
                // A 304 reply to If-None-Match arrives as an ApiException with status 304, which
                // PublicOfferFailure turns into NotModified instead of a failure.
                return PublicOfferFailure(apiEx, etag);
            }
            catch (Exception ex)
            {
                // For errors that are not ApiException, only the exception type name is logged and
                // returned as Error.
                return FailedPublicOffer(ex.GetType().Name, etag);
            }
        }

        public static Dictionary<string, string> PublicOfferHeaders(string hwid, string installId, string etag)
        {
            // Case-insensitive keys; empty values are left out, and the install id goes in only
            // after SafePayInstallId accepts it, so an invalid id never reaches the server.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(hwid))
            {
                headers["X-Hwid"] = hwid;
            }
            string safeInstallId = SafePayInstallId(installId);
            if (!string.IsNullOrEmpty(safeInstallId))
            {
                headers["X-Install-Id"] = safeInstallId;
            }
            if (!string.IsNullOrEmpty(etag))
            {
                headers["If-None-Match"] = etag;
            }
            return headers;
        }

        public static PublicOfferResponse PublicOfferFailure(ApiException error, string etag)
        {
            // NotModified carries the caller's etag but no offer, policy or body.
            if (error != null && error.StatusCode == 304)
            {
                return new PublicOfferResponse
                {
                    Status = PublicOfferStatus.NotModified,
                    ETag = etag,
                };
            }
            // The reason reads as the code and status, for example "http_500 (500)" for a 500 with
            // a non-JSON body, or "unknown" when no exception is given.
            string reason = error == null ? "unknown" : error.Code + " (" + error.StatusCode + ")";
            return FailedPublicOffer(reason, etag);
        }

        private static PublicOfferResponse FailedPublicOffer(string reason, string etag)
        {
            CoreLog.Write("public offer: не получено (" + reason + ")");
            return new PublicOfferResponse
            {
                Status = PublicOfferStatus.Failed,
                ETag = etag,
                Error = reason,
            };
        }

        /// <summary>
        /// Status is Ok whenever a reply arrived, even when ParsePublicOffer returns null; the
        /// policy falls back to defaults if the body has none.
        /// </summary>
        public static PublicOfferResponse ParsePublicOfferResponse(string body)
        {
            return new PublicOfferResponse
            {
                Status = PublicOfferStatus.Ok,
                Offer = ParsePublicOffer(body),
                Policy = ParseOfferPolicy(body),
                Body = body,
            };
        }

        /// <summary>
        /// Claim публичной кампании — право на цену за сессию. Только POST с токеном
        /// (токена в URL нет, в query нет). Ответ сеть/сервер → NetworkError.
        /// </summary>
        public OfferClaimResult ClaimOffer(string clientToken, string claimToken)
        {
            // Skips the request when either token is missing. A missing session token gives
            // NetworkError, while a missing claim token gives Invalid; both cases are logged.
            if (string.IsNullOrEmpty(clientToken) || string.IsNullOrEmpty(claimToken))
            {
                // Без токена входа claim не посылаем: для нового устройства до входа это норма.
                bool noSession = string.IsNullOrEmpty(clientToken);
                CoreLog.Write("offer claim: пропущен (нет " + (noSession ? "токена входа" : "claimToken") + ")");
                return noSession ? OfferClaimResult.NetworkError : OfferClaimResult.Invalid;
            }
            try
            {
                // The reply body is ignored, so any successful status counts as a bound campaign.
                Execute("POST", OfferClaimPath, BuildClaimBody(claimToken), clientToken);
                CoreLog.Write("offer claim: кампания привязана");
                return OfferClaimResult.Ok;
            }
            catch (ApiException apiEx)
            {
                // Only the code and status are logged next to the mapped result; the error detail
                // is not written.
                var result = ClassifyClaim(apiEx);
                CoreLog.Write("offer claim: отказ " + apiEx.Code + " (" + apiEx.StatusCode
                    + ") → " + result);
                return result;
            }
            catch (Exception ex)
            {
                // Сеть: пишем только тип отказа, тела нет.
                CoreLog.Write("offer claim: отказ " + ex.GetType().Name);
                return OfferClaimResult.NetworkError;
            }
        }

        public static string BuildClaimBody(string claimToken)
        {
            // A null claim token is sent as an empty string rather than left out.
            return "{\"claimToken\":" + Json.Quote(claimToken ?? string.Empty) + "}";
        }

        public static OfferClaimResult ClassifyClaim(ApiException error)
        {
            // A null error maps to Ok. Codes are compared ordinally, so "Claim_Expired" falls
            // through to NetworkError.
            if (error == null)
            {
                return OfferClaimResult.Ok;
            }
            if (string.Equals(error.Code, "claim_expired", StringComparison.Ordinal))
            {
                return OfferClaimResult.Expired;
            }
            if (string.Equals(error.Code, "claim_not_eligible", StringComparison.Ordinal))
            {
                return OfferClaimResult.NotEligible;
            }
            if (string.Equals(error.Code, "claim_invalid", StringComparison.Ordinal))
            {
                return OfferClaimResult.Invalid;
            }
            // claim_missing и прочее: сеть/сервер, не «акция закончилась».
            return OfferClaimResult.NetworkError;
        }

        /// <summary>
        /// Отказ offer_* на pay: kind по коду + полная цена из ответа сервера, если он её вернул.
        /// </summary>
        public static OfferPayRejection ClassifyPayFailure(ApiException error)
        {
            // Kind stays None for a null error or any code outside the four offer_* codes. Code is
            // null only when no error is given.
            var rejection = new OfferPayRejection
            {
                Kind = OfferFailureKind.None,
                Code = error == null ? null : error.Code,
            };
            if (error == null)
            {
                return rejection;
            }
            if (string.Equals(error.Code, "offer_revoked", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Revoked;
            }
            else if (string.Equals(error.Code, "offer_unavailable", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Unavailable;
            }
            else if (string.Equals(error.Code, "offer_expired", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Expired;
            }
            else if (string.Equals(error.Code, "offer_invalid", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Invalid;
            }
            // FullRub is read whatever the code. For a 409 body with code offer_expired and
            // context.fullRub 990, the result is Kind Expired with FullRub 990. A missing key
            // yields null, which fails the int test.
            object full = error.Data[FullRubDataKey];
            if (full is int)
            {
                rejection.FullRub = (int)full;
            }
            return rejection;
        }

        public static OfferPolicy ParseOfferPolicy(string body)
        {
            Dictionary<string, object> root;
            try
            {
                // Never throws: a body that does not parse gives OfferPolicy.Defaults(), with
                // FromServer left as set by Defaults.
                root = Json.ParseObject(body);
            }
            catch (Exception)
            {
                return OfferPolicy.Defaults();
            }
            return ParseOfferPolicy(root);
        }

        // Нет policy или неизвестная версия: значения по умолчанию.
        private static OfferPolicy ParseOfferPolicy(Dictionary<string, object> root)
        {
            // A missing policyVersion counts as 1. If it is present but yields no value, or is
            // above 1, the defaults come back untouched, so FromServer is set only for an accepted
            // contract.
            var policy = OfferPolicy.Defaults();
            object rawPolicy;
            var obj = root != null && root.TryGetValue("policy", out rawPolicy)
                ? rawPolicy as Dictionary<string, object>
                : null;
            if (obj == null)
            {
                return policy;
            }
            int? version = obj.ContainsKey("policyVersion") ? Json.GetNullableInt(obj, "policyVersion") : 1;
            if (!version.HasValue || version.Value > 1)
            {
                return policy; // неизвестная версия контракта
            }
            policy.FromServer = true;
            policy.PolicyVersion = version.Value;

            // Each section is optional, and a missing section keeps its default fields. ScreenMode
            // is assigned before ScreenEveryLaunch is read for the cooldown clamp.
            var screen = Child(obj, "screen");
            if (screen != null)
            {
                policy.ScreenMode = NormalizeScreenMode(Json.GetString(screen, "mode"));
                // With cooldownS missing the default 86400 is used. A value of 60 becomes 3600
                // unless the screen runs every launch, in which case only negatives are raised to
                // 0.
                policy.ScreenCooldownS = ClampCooldown(
                    Json.GetInt(screen, "cooldownS", 86400),
                    policy.ScreenEveryLaunch);
                // maxShows is bounded to 0..50, so 120 becomes 50.
                policy.MaxShows = Clamp(Json.GetInt(screen, "maxShows", 0), 0, 50);
                policy.RequireExpiredSubscription = Json.GetBool(screen, "requireExpiredSubscription", true);
                policy.RequirePlansViewed = Json.GetBool(screen, "requirePlansViewed", true);
                policy.StopAfterPaid = Json.GetBool(screen, "stopAfterPaid", true);
            }
            var refresh = Child(obj, "refresh");
            if (refresh != null)
            {
                // everyS of 0 or below disables refresh, and otherwise it is held to 900..604800
                // seconds. cacheMaxAgeS is held to 3600..2592000 and defaults to the upper bound.
                policy.RefreshEveryS = ClampRefresh(Json.GetInt(refresh, "everyS", 0));
                policy.CacheMaxAgeS = Clamp(
                    Json.GetInt(refresh, "cacheMaxAgeS", 2592000),
                    3600, 2592000);
            }
            var prices = Child(obj, "prices");
            if (prices != null)
            {
                policy.ApplyPricesToShowcase = Json.GetBool(prices, "applyToShowcase", false);
            }
            var toast = Child(obj, "toast");
            if (toast != null)
            {
                // Unknown toast modes become once_per_campaign. The toast cooldown uses the same
                // 3600..2592000 range and has no zero exemption.
                policy.ToastMode = NormalizeToastMode(Json.GetString(toast, "mode"));
                policy.ToastCooldownS = Clamp(
                    Json.GetInt(toast, "cooldownS", 86400),
                    3600, 2592000);
            }
            return policy;
        }

        /// <summary>
        /// Returns null when the key is missing or the value is not a JSON object, so callers skip
        /// the whole section.
        /// </summary>
        private static Dictionary<string, object> Child(Dictionary<string, object> obj, string key)
        {
            object raw;
            return obj != null && obj.TryGetValue(key, out raw)
                ? raw as Dictionary<string, object>
                : null;
        }

        /// <summary>
        /// Ordinal, case-sensitive match: "Once" or null become "cooldown".
        /// </summary>
        private static string NormalizeScreenMode(string mode)
        {
            if (string.Equals(mode, "every_launch", StringComparison.Ordinal)
                || string.Equals(mode, "once", StringComparison.Ordinal)
                || string.Equals(mode, "cooldown", StringComparison.Ordinal))
            {
                return mode;
            }
            return "cooldown"; // неизвестное значение — безопасное умолчание
        }

        private static string NormalizeToastMode(string mode)
        {
            if (string.Equals(mode, "cooldown", StringComparison.Ordinal)
                || string.Equals(mode, "off", StringComparison.Ordinal)
                || string.Equals(mode, "once_per_campaign", StringComparison.Ordinal))
            {
                return mode;
            }
            return "once_per_campaign";
        }

        /// <summary>
        /// Zero is kept in every mode. Every-launch mode only raises negatives to 0, so -5 gives 0
        /// there, while in other modes -5 is clamped up to 3600 and 9999999 down to 2592000.
        /// </summary>
        private static int ClampCooldown(int value, bool everyLaunch)
        {
            if (value == 0)
            {
                return 0;
            }
            return everyLaunch
                ? (value < 0 ? 0 : value)
                : Clamp(value, 3600, 2592000);
        }

        // everyS<=0 не включает обновление контракта вообще.
        private static int ClampRefresh(int value)
        {
            return value <= 0 ? 0 : Clamp(value, 900, 604800);
        }

        private static int Clamp(int value, int min, int max)
        {
            // Expects min ≤ max; each caller passes fixed bounds that satisfy this.
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// usesLeft из ответа: ключа нет — null; отрицательное значение — ноль.
        /// </summary>
        private static int? ParseUsesLeft(Dictionary<string, object> offer)
        {
            // A missing key gives null and a negative count gives 0: -3 becomes 0 and 4 stays 4.
            int? raw = Json.GetNullableInt(offer, "usesLeft");
            return raw.HasValue ? (int?)(raw.Value < 0 ? 0 : raw.Value) : null;
        }

        public static OfferInfo ParseOffer(string body)
        {
            return ParseOffer(body, false);
        }

        public static OfferInfo ParsePublicOffer(string body)
        {
            return ParseOffer(body, true);
        }

        private static OfferInfo ParseOffer(string body, bool publicOffer)
        {
            Dictionary<string, object> root;
            try
            {
                // An unparseable body gives null, the same result as an empty offer, so GetOffer
                // hides the row instead of throwing.
                root = Json.ParseObject(body);
            }
            catch (Exception)
            {
                return null;
            }
            object rawOffer;
            var offer = root != null && root.TryGetValue("offer", out rawOffer)
                ? rawOffer as Dictionary<string, object>
                : null;
            if (offer == null)
            {
                return null; // offer=null — норма
            }
            // Public offers keep only ClaimToken and personal offers only OfferToken; the other
            // token is forced to null whatever the body contains.
            var result = new OfferInfo
            {
                IsPublic = publicOffer,
                CampaignId = Json.GetString(offer, "campaignId"),
                OfferToken = publicOffer ? null : Json.GetString(offer, "offerToken"),
                ClaimToken = publicOffer ? Json.GetString(offer, "claimToken") : null,
                Title = Json.GetString(offer, "title"),
                Text = Json.GetString(offer, "text") ?? string.Empty,
                DiscountPercent = Json.GetInt(offer, "discountPercent", 0),
                ValidUntilUtc = ParseIsoUtc(Json.GetString(offer, "validUntil")),
                UsesAllowed = Json.GetNullableInt(offer, "usesAllowed"),
                UsesLeft = ParseUsesLeft(offer),
            };
            // The token required for display is the one that matches the offer kind.
            string passToken = publicOffer ? result.ClaimToken : result.OfferToken;
            if (string.IsNullOrEmpty(result.CampaignId)
                || string.IsNullOrEmpty(passToken)
                || string.IsNullOrEmpty(result.Title))
            {
                return null; // без кампании, токена или заголовка акцию не показываем
            }
            // Without a target object there is no tariff to price, so the offer is dropped.
            object rawTarget;
            var target = offer.TryGetValue("target", out rawTarget)
                ? rawTarget as Dictionary<string, object>
                : null;
            if (target == null)
            {
                return null;
            }
            result.PlanCode = Json.GetString(target, "planCode");
            result.PlanTitle = Json.GetString(target, "planTitle") ?? string.Empty;
            if (string.IsNullOrEmpty(result.PlanCode))
            {
                return null; // цена без тарифа не показывается
            }
            // Оффер на пакет трафика ломает инвариант «пакет только добирает оплаченный тариф»
            // (правило 4): блок не рисуем.
            if (result.PlanCode.StartsWith(TopupPlanPrefix, StringComparison.Ordinal))
            {
                CoreLog.Write("offer: кампания на пакет трафика отброшена (правило 4)");
                return null;
            }
            // The "targets" list is the per-pay-code format. Rows that come back without a PayCode
            // are not kept, because family matching below works on PayCode.
            object rawPeriods;
            var all = offer.TryGetValue("targets", out rawPeriods)
                ? rawPeriods as List<object>
                : null;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var row = all[i] as Dictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }
                    var period = ParseOfferPeriodRow(
                        Json.GetString(row, "periodCode"),
                        Json.GetString(row, "code"),
                        Json.GetString(row, "planTitle"),
                        Json.GetInt(row, "regularPriceRub", 0),
                        Json.GetInt(row, "priceRub", 0));
                    if (period != null && !string.IsNullOrEmpty(period.PayCode))
                    {
                        result.AllPeriods.Add(period);
                    }
                }
            }
            // Periods are limited to one plan family. With PlanCode "pro_12m" and rows "pro_1m",
            // "pro_12m" and "max_1m", Periods gets the two pro rows; with PlanCode "basic",
            // nothing matches and the family of the first row, "pro", is used.
            if (result.AllPeriods.Count > 0)
            {
                // Шкала одного семейства. Семейство показанного тарифа;
                // если не попал — семейство первой выбираемой строки.
                string anchorFamily = OfferPlanFamily(result.PlanCode);
                AddFamilyPeriods(result, anchorFamily);
                if (result.Periods.Count == 0)
                {
                    AddFamilyPeriods(result, OfferPlanFamily(result.AllPeriods[0].PayCode));
                }
            }
            else
            {
                // Периоды по сроку плана-target. Старый сервер — без PayCode.
                object rawPlanPeriods;
                // Fallback format: rows under target.periods use fullRub and offerRub, and their
                // PayCode may be null. AllPeriods then mirrors Periods, so both lists hold the
                // same rows.
                var planPeriods = target.TryGetValue("periods", out rawPlanPeriods)
                    ? rawPlanPeriods as List<object>
                    : null;
                if (planPeriods != null)
                {
                    for (int i = 0; i < planPeriods.Count; i++)
                    {
                        var row = planPeriods[i] as Dictionary<string, object>;
                        if (row == null)
                        {
                            continue;
                        }
                        var period = ParseOfferPeriodRow(
                            Json.GetString(row, "periodCode"),
                            Json.GetString(row, "planCode"),
                            Json.GetString(row, "planTitle"),
                            Json.GetInt(row, "fullRub", 0),
                            Json.GetInt(row, "offerRub", 0));
                        if (period != null)
                        {
                            result.Periods.Add(period);
                        }
                    }
                }
                result.AllPeriods.AddRange(result.Periods);
            }
            // Reached by both branches: an offer with no usable period is dropped even if every
            // other field is valid.
            if (result.Periods.Count <= 0)
            {
                return null; // без периода не посчитать выбранную цену
            }
            return result;
        }

        /// <summary>
        /// Appends to Periods in AllPeriods order without clearing it. The second call in
        /// ParseOffer runs only after the first added nothing, so no row is added twice.
        /// </summary>
        private static void AddFamilyPeriods(OfferInfo result, string family)
        {
            for (int i = 0; i < result.AllPeriods.Count; i++)
            {
                if (string.Equals(OfferPlanFamily(result.AllPeriods[i].PayCode),
                        family, StringComparison.Ordinal))
                {
                    result.Periods.Add(result.AllPeriods[i]);
                }
            }
        }

        /// <summary>
        /// Строка периода. Пакет трафика акцию не получает (правило 4);
        /// период, чей месяц расходится со сроком в коде, отбрасывается.
        /// </summary>
        private static OfferPeriod ParseOfferPeriodRow(string periodCode, string payCode,
            string planTitle, int fullRub, int offerRub)
        {
            // Rows without a period code or with a non-positive price are dropped. With periodCode
            // "3m" and payCode "pro_12m" the months differ (3 vs 12), so the row is rejected;
            // "pro" or "pro_lite" carry no month and are kept.
            if (string.IsNullOrEmpty(periodCode) || fullRub <= 0 || offerRub <= 0)
            {
                return null;
            }
            var period = new OfferPeriod
            {
                PeriodCode = periodCode,
                FullRub = fullRub,
                OfferRub = offerRub,
            };
            if (!string.IsNullOrEmpty(payCode))
            {
                if (payCode.StartsWith(TopupPlanPrefix, StringComparison.Ordinal))
                {
                    return null; // пакет трафика акцию не получает (правило 4)
                }
                int pm = OfferPeriodMonths(periodCode);
                // us > 0 requires an underscore after the first character, so a code like "_12m"
                // is not checked for months.
                int us = payCode.LastIndexOf('_');
                if (pm > 0 && us > 0)
                {
                    int cm = OfferPeriodMonths(payCode.Substring(us + 1));
                    if (cm > 0 && cm != pm)
                    {
                        return null; // месяц в коде периода и в сроке кода тарифа расходятся
                    }
                }
                period.PayCode = payCode;
            }
            if (!string.IsNullOrEmpty(planTitle))
            {
                // The title is trimmed; an empty title leaves PlanTitle unset.
                period.PlanTitle = planTitle.Trim();
            }
            return period;
        }

        /// <summary>
        /// «1m»/«12m» → 1/12; 0 — не «Nm» или число ≤ 0/> 999.
        /// </summary>
        public static int OfferPeriodMonths(string periodCode)
        {
            // Needs at least one character before a trailing lower-case "m". NumberStyles.Integer
            // allows surrounding spaces and a sign, so " 3m" and "+3m" give 3, while "m", "0m",
            // "1000m" and "3M" give 0.
            if (string.IsNullOrEmpty(periodCode) || periodCode.Length < 2
                || periodCode[periodCode.Length - 1] != 'm')
            {
                return 0;
            }
            int n;
            if (!int.TryParse(periodCode.Substring(0, periodCode.Length - 1), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out n) || n <= 0 || n > 999)
            {
                return 0;
            }
            return n;
        }

        /// <summary>
        /// Семейство кода тарифа: срок отрезается только суффиксом «_Nm».
        /// </summary>
        public static string OfferPlanFamily(string planCode)
        {
            // Null gives an empty string. "pro_12m" gives "pro", while "pro_x" and "_12m" stay
            // whole, because their suffix is not a month or the underscore sits at index 0.
            if (string.IsNullOrEmpty(planCode))
            {
                return planCode ?? string.Empty;
            }
            int us = planCode.LastIndexOf('_');
            if (us > 0 && OfferPeriodMonths(planCode.Substring(us + 1)) > 0)
            {
                return planCode.Substring(0, us);
            }
            return planCode;
        }

        /// <summary>Статус платежа по paymentId.</summary>
        public PaymentStatus GetPaymentStatus(string clientToken, string paymentId)
        {
            // The payment id is URL-escaped, so reserved characters cannot change the path; a null
            // id produces a path ending in "/".
            string path = "/app/v1/pay/" + Uri.EscapeDataString(paymentId ?? string.Empty);
            var http = Execute("GET", path, null, clientToken);
            return ParsePaymentStatus(http.StatusCode, http.Body);
        }

        public static PaymentStatus ParsePaymentStatus(string body)
        {
            return ParsePaymentStatus(200, body);
        }

        /// <summary>
        /// ExpireAt is kept both raw and parsed. The nullable helpers let callers tell an absent
        /// autoRenew or amount apart from false or zero.
        /// </summary>
        private static PaymentStatus ParsePaymentStatus(int statusCode, string body)
        {
            var obj = ParseBody(statusCode, body);
            string expireAt = Json.GetString(obj, "expireAt");
            return new PaymentStatus
            {
                Status = Json.GetString(obj, "status"),
                ExpireAt = expireAt,
                ExpireAtUtc = ParseIsoUtc(expireAt),
                AutoRenew = GetNullableBool(obj, "autoRenew"),
                AmountRub = GetNullableInt(obj, "amountRub"),
                ConfirmationOpenedAtUtc = ParseIsoUtc(Json.GetString(obj, "confirmationOpenedAt")),
                ConfirmationOpenCount = GetNullableInt(obj, "confirmationOpenCount"),
                ConfirmationReturnedAtUtc = ParseIsoUtc(Json.GetString(obj, "confirmationReturnedAt")),
            };
        }

        public void SetAutoRenew(string clientToken, bool enabled)
        {
            // Any successful status counts as applied, and the reply body is ignored; failures
            // surface as ApiException.
            string body = "{\"enabled\":" + (enabled ? "true" : "false") + "}";
            Execute("POST", "/app/v1/autorenew", body, clientToken);
        }

        public List<TopupPackage> GetTopups()
        {
            // Sent without a bearer token, like GetPlans.
            var http = Execute("GET", "/app/v1/topups", null, null);
            return ParseTopups(http.StatusCode, http.Body);
        }

        public static List<TopupPackage> ParseTopups(string body)
        {
            return ParseTopups(200, body);
        }

        /// <summary>
        /// A missing or non-array "topups" gives an empty list. Rows without a code, or with gb or
        /// priceRub of 0 or below, are skipped.
        /// </summary>
        private static List<TopupPackage> ParseTopups(int statusCode, string body)
        {
            var obj = ParseBody(statusCode, body);
            object raw;
            var rows = obj != null && obj.TryGetValue("topups", out raw)
                ? raw as List<object>
                : null;
            var result = new List<TopupPackage>();
            if (rows == null)
            {
                return result;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                var pkg = rows[i] as Dictionary<string, object>;
                if (pkg == null)
                {
                    continue;
                }
                string code = Json.GetString(pkg, "code");
                int gb = Json.GetInt(pkg, "gb", 0);
                int priceRub = Json.GetInt(pkg, "priceRub", 0);
                if (string.IsNullOrEmpty(code) || gb <= 0 || priceRub <= 0)
                {
                    continue;
                }
                result.Add(new TopupPackage
                {
                    Code = code,
                    Title = Json.GetString(pkg, "title") ?? string.Empty,
                    Gb = gb,
                    PriceRub = priceRub,
                });
            }
            return result;
        }

        public PayResponse Topup(string clientToken, string code)
        {
            // Returns the same PayResponse as Pay. TimeoutMsFor gives this route the longer
            // payment timeout.
            string body = "{\"code\":" + Json.Quote(code ?? string.Empty) + "}";
            var http = Execute("POST", "/app/v1/topup", body, clientToken);
            return ParsePayResponse(ParseBody(http.StatusCode, http.Body));
        }

        public BillingInfo GetBilling(string clientToken)
        {
            var http = Execute("GET", "/app/v1/billing", null, clientToken);
            return ParseBilling(ParseBody(http.StatusCode, http.Body));
        }

        /// <summary>
        /// HasSavedMethod is true for any non-empty methods list, even if it holds no card, so
        /// SavedCardLast4 can be null while HasSavedMethod is true.
        /// </summary>
        public static BillingInfo ParseBilling(Dictionary<string, object> obj)
        {
            object raw;
            var methods = obj != null && obj.TryGetValue("methods", out raw)
                ? raw as List<object>
                : null;
            return new BillingInfo
            {
                RecurrentsAvailable = Json.GetBool(obj, "recurrentsAvailable", false),
                HasSavedMethod = methods != null && methods.Count > 0,
                SavedCardLast4 = PickCardLast4(methods),
                AutoRenew = GetNullableBool(obj, "autoRenew"),
                NextChargeAt = Json.GetString(obj, "nextChargeAt"),
                NextChargeRub = GetNullableInt(obj, "nextChargeRub"),
                PlanTitle = Json.GetString(obj, "planTitle"),
            };
        }

        /// <summary>
        /// last4 карты среди способов с kind==card или без kind: способ isDefault побеждает,
        /// иначе первый найденный; карты нет — null.
        /// </summary>
        public static string PickCardLast4(List<object> methods)
        {
            // Methods with another kind, or with a blank last4, are skipped. For two cards "1111"
            // and "2222" where only the second has isDefault, the result is "2222"; with no
            // default it is "1111".
            if (methods == null)
            {
                return null;
            }
            string first = null;
            for (int i = 0; i < methods.Count; i++)
            {
                var row = methods[i] as Dictionary<string, object>;
                if (row == null)
                {
                    continue;
                }
                string kind = Json.GetString(row, "kind");
                bool cardKind = string.IsNullOrEmpty(kind)
                    || string.Equals(kind, "card", StringComparison.Ordinal);
                if (!cardKind)
                {
                    continue;
                }
                string last4 = Json.GetString(row, "last4");
                last4 = last4 == null ? null : last4.Trim();
                if (string.IsNullOrEmpty(last4))
                {
                    continue;
                }
                if (Json.GetBool(row, "isDefault", false))
                {
                    return last4;
                }
                if (first == null)
                {
                    first = last4;
                }
            }
            return first;
        }

        public static DateTime? ParseIsoUtc(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            DateTime parsed;
            // AssumeUniversal reads a string with no offset as UTC, and AdjustToUniversal converts
            // one with an offset, so "+03:00" input is moved back three hours. Unparseable text
            // gives null.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? (DateTime?)parsed
                : null;
        }

        /// <summary>
        /// Accepts only a boxed double and rejects NaN, negatives and values above int.MaxValue.
        /// Fractions are cut toward zero, so 12.9 becomes 12.
        /// </summary>
        private static int? GetNullableInt(Dictionary<string, object> obj, string key)
        {
            object raw;
            if (obj == null || !obj.TryGetValue(key, out raw) || !(raw is double))
            {
                return null;
            }
            double d = (double)raw;
            if (double.IsNaN(d) || d < 0 || d > int.MaxValue)
            {
                return null;
            }
            return (int)d;
        }

        /// <summary>
        /// Only a real JSON boolean counts; a string "true" gives null.
        /// </summary>
        private static bool? GetNullableBool(Dictionary<string, object> obj, string key)
        {
            object raw;
            return obj != null && obj.TryGetValue(key, out raw) && raw is bool
                ? (bool?)((bool)raw)
                : null;
        }

        private static Dictionary<string, object> ParseBody(int statusCode, string body)
        {
            // An empty body becomes an empty ordinal dictionary, so parsers see every field as
            // missing. Only a FormatException is rewrapped as bad_response with the original
            // status.
            if (string.IsNullOrEmpty(body))
            {
                return new Dictionary<string, object>(StringComparer.Ordinal);
            }
            try
            {
                return Json.ParseObject(body);
            }
            catch (FormatException ex)
            {
                throw new ApiException(statusCode, "bad_response",
                    "Некорректный ответ сервера: " + ex.Message);
            }
        }

        private static List<object> ReadPlanArray(int statusCode, string body)
        {
            object value;
            try
            {
                // A null body is parsed as an empty string. Any parse exception, not just
                // FormatException, becomes bad_response.
                value = Json.Parse(body ?? string.Empty);
            }
            catch (Exception ex)
            {
                throw new ApiException(statusCode, "bad_response",
                    "Некорректный ответ сервера: " + ex.Message);
            }
            var array = value as List<object>;
            if (array != null)
            {
                return array;
            }
            var obj = value as Dictionary<string, object>;
            object inner;
            if (obj != null && obj.TryGetValue("plans", out inner))
            {
                array = inner as List<object>;
                if (array != null)
                {
                    return array;
                }
            }
            // Valid JSON that is neither an array nor an object with a "plans" array is also
            // treated as a bad response.
            throw new ApiException(statusCode, "bad_response", "Ответ /plans не содержит списка тарифов");
        }

        /// <summary>
        /// WarmUp — «клиент жив»: GET /health. Повтор только при отказе до отправки запроса;
        /// любой HTTP-ответ — успех, сетевая ошибка пробрасывается.
        /// </summary>
        public void WarmUp()
        {
            try
            {
                // Unlike Execute, it passes Thread.Sleep and ApiRetry.IsPreSend to ApiRetry.Run.
                // Status 0 is the network_error that ExecuteOnce raises when no HTTP reply
                // arrived.
                ApiRetry.Run(ApiRetry.Schedule("GET", "/health"),
                    () => ExecuteOnce("GET", "/health", null, null), Thread.Sleep, ApiRetry.IsPreSend);
            }
            catch (ApiException apiEx)
            {
                if (apiEx.StatusCode == 0)
                {
                    throw; // сетевая ошибка
                }
                // любой HTTP-ответ — клиент достучался
            }
        }

        // Ретрай повторяет запрос с тем же bearerToken и jsonBody.
        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken)
        {
            return Execute(method, pathAndQuery, jsonBody, bearerToken, null);
        }

        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken,
            IDictionary<string, string> extraHeaders)
        {
            // The delegate calls ExecuteOnce, which builds a new HttpWebRequest on each call, so
            // every attempt made by ApiRetry.Run sends a fresh request.
            return ApiRetry.Run(
                ApiRetry.Schedule(method, pathAndQuery),
                () => ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, extraHeaders));
        }

        /// <summary>
        /// POST /pay и /topup ждут ответа платёжного сервиса дольше: для них PayTimeoutMs,
        /// если он больше общего. Остальные запросы идут с общим таймаутом.
        /// </summary>
        public static int TimeoutMsFor(string method, string pathAndQuery, int defaultTimeoutMs)
        {
            // The path must match exactly. With a default of 20000, POST /app/v1/pay gets 30000;
            // with a default of 45000 it keeps 45000; GET /app/v1/pay/{id} always uses the
            // default.
            bool pay = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
                && (string.Equals(pathAndQuery, "/app/v1/pay", StringComparison.Ordinal)
                    || string.Equals(pathAndQuery, "/app/v1/topup", StringComparison.Ordinal));
            return pay && PayTimeoutMs > defaultTimeoutMs ? PayTimeoutMs : defaultTimeoutMs;
        }

        private HttpResult ExecuteOnce(string method, string pathAndQuery, string jsonBody, string bearerToken)
        {
            return ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, null);
        }

        private static string HeaderValue(IDictionary<string, string> headers, string name)
        {
            if (headers != null)
            {
                // Scans by hand with a case-insensitive comparison because the caller's dictionary
                // may use any comparer; the first match wins.
                foreach (var pair in headers)
                {
                    if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return pair.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Идентификатор для x-hwid: свой непустой X-Hwid запроса, иначе сквозной _deviceId.
        /// </summary>
        public static string EffectiveHwid(IDictionary<string, string> headers, string deviceId)
        {
            // An X-Hwid that is present but empty falls back to the device id.
            string own = HeaderValue(headers, "X-Hwid");
            return !string.IsNullOrEmpty(own) ? own : deviceId;
        }

        // X-Hwid из extraHeaders уходит через x-hwid (EffectiveHwid) и второй раз не добавляется.
        private HttpResult ExecuteOnce(string method, string pathAndQuery, string jsonBody,
            string bearerToken, IDictionary<string, string> extraHeaders)
        {
            var request = ApiHttp.CreateRequest(_baseUrl + pathAndQuery);
            request.Method = method;
            int timeoutMs = TimeoutMsFor(method, pathAndQuery, _timeoutMs);
            // Timeout covers getting the request stream and the response; ReadWriteTimeout gets
            // the same value for the stream reads and writes.
            request.Timeout = timeoutMs;
            // ReadWriteTimeout — таймаут чтения тела ответа: без него ReadToEnd без верхней границы.
            request.ReadWriteTimeout = timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            // Свой X-Hwid из extraHeaders побеждает сквозной _deviceId.
            string effectiveHwid = EffectiveHwid(extraHeaders, _deviceId);
            if (!string.IsNullOrEmpty(effectiveHwid))
            {
                request.Headers["x-hwid"] = effectiveHwid;
            }
            if (!string.IsNullOrEmpty(_appTag))
            {
                // The app tag goes out both as User-Agent and as X-Ion-App; the header is skipped
                // when the tag is empty.
                request.Headers["X-Ion-App"] = _appTag;
            }
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            if (extraHeaders != null)
            {
                foreach (var pair in extraHeaders)
                {
                    // Empty values are skipped, and X-Hwid is skipped because EffectiveHwid has
                    // already sent it as x-hwid. If-None-Match is set through the
                    // HttpRequestHeader indexer.
                    if (!string.IsNullOrEmpty(pair.Value)
                        && !string.Equals(pair.Key, "X-Hwid", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals(pair.Key, "If-None-Match", StringComparison.OrdinalIgnoreCase))
                        {
                            request.Headers[HttpRequestHeader.IfNoneMatch] = pair.Value;
                        }
                        else
                        {
                            request.Headers[pair.Key] = pair.Value;
                        }
                    }
                }
            }
            if (jsonBody != null)
            {
                request.ContentType = "application/json";
                // Content-Length counts UTF-8 bytes rather than characters, so a Cyrillic letter
                // adds two, matching the payload written below.
                request.ContentLength = Encoding.UTF8.GetByteCount(jsonBody);
            }
            else if (method != "GET")
            {
                // Non-GET requests without a body, such as a bodiless POST, still declare a zero
                // length.
                request.ContentLength = 0;
            }
            try
            {
                if (jsonBody != null)
                {
                    byte[] payload = Encoding.UTF8.GetBytes(jsonBody);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(payload, 0, payload.Length);
                    }
                }
                // Any status that HttpWebRequest reports as success comes back here, with the body
                // and the ETag header, which may be null.
                using (var response = ApiHttp.GetResponse(request))
                {
                    return new HttpResult
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadBody(response),
                        ETag = response.Headers["ETag"],
                    };
                }
            }
            catch (WebException ex)
            {
                // No HTTP response at all, for example a DNS or connection failure, becomes status
                // 0 network_error, which WarmUp and IsRateLimited rely on.
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw new ApiException(0, "network_error", ex.Message, ex);
                }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    string raw;
                    try
                    {
                        // If reading the error body fails, the status description is used instead,
                        // so ToApiException still gets text to use as detail.
                        raw = ReadBody(response);
                    }
                    catch (Exception)
                    {
                        raw = response.StatusDescription;
                    }
                    throw ToApiException(status, raw);
                }
            }
            catch (IOException ex)
            {
                // Stream failures while writing the body or reading the reply are reported like
                // other network errors, with status 0.
                throw new ApiException(0, "network_error", ex.Message, ex);
            }
        }

        internal static ApiException ToApiException(int status, string body)
        {
            // Starts from code "http_{status}" with the raw body as detail, and JSON fields
            // override these. A 429 body with code rate_limited and context.retry_after_s 30 gives
            // code rate_limited and a 30-second wait, while a non-JSON 502 gives "http_502".
            string code = "http_" + status.ToString(CultureInfo.InvariantCulture);
            string detail = body ?? string.Empty;
            int retryAfterSec = 0;
            int? fullRub = null;
            try
            {
                var obj = Json.ParseObject(body);
                code = Json.GetString(obj, "code") ?? code;
                detail = Json.GetString(obj, "detail") ?? detail;
                object context;
                if (obj.TryGetValue("context", out context))
                {
                    // context — объект; если известно, сколько ждать (429), берём context.retry_after_s.
                    var ctx = context as Dictionary<string, object>;
                    if (ctx != null)
                    {
                        retryAfterSec = Json.GetInt(ctx, "retry_after_s", 0);
                        // Полная цена при отказе pay по акции; не положительная — без поля.
                        fullRub = Json.GetNullableInt(ctx, "fullRub");
                        if (fullRub.HasValue && fullRub.Value <= 0)
                        {
                            fullRub = null;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // тело не JSON — остаётся http_{status}
            }
            var error = new ApiException(status, code, detail, retryAfterSec);
            if (fullRub.HasValue)
            {
                error.Data[FullRubDataKey] = fullRub.Value;
            }
            return error;
        }

        /// <summary>
        /// Decodes as UTF-8 whatever charset the response declares; a null stream gives an empty
        /// string.
        /// </summary>
        private static string ReadBody(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return string.Empty;
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Carries one reply out of ExecuteOnce; ETag is null when the response has no such header.
        /// </summary>
        private struct HttpResult
        {
            public int StatusCode;
            public string Body;
            public string ETag;
        }
    }
}
