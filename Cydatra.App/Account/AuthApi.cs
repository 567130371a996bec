/*
 * Signs this device into an email account, registers an address with a mailed code, recovers a
 * password, and checks or claims an address for the current account, all by posting hand-built
 * JSON through one BackendCall. Registration and recovery take two steps: Register and Recover
 * store the normalized address under a lock, and VerifyEmail and ResetPassword read it back, so on
 * the same instance they work only after their first step has succeeded and otherwise throw before
 * sending anything. Every address sent goes through NormalizeEmail. The static form checks let the
 * screen reject input without a request, and ErrorMessage turns any failed call into one
 * user-facing sentence.
 */
using System;
using System.Globalization;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Аккаунт по почте: вход паролем, регистрация с кодом из письма, восстановление пароля,
    /// проверка и привязка почты к текущему аккаунту. Вызовы сетевые и синхронные —
    /// только из фонового потока. Проверки формы (почта, пароль, код) — статические, без сети.
    /// </summary>
    public sealed class AuthApi
    {
        /// <summary>
        /// Login, recover and reset are sent with a null token; register and verify send the token
        /// saved at registration, and the email check and claim send the caller's clientToken.
        /// </summary>
        private const string LoginPath = "/app/v1/auth/login";
        private const string RegisterPath = "/app/v1/auth/register";
        private const string VerifyPath = "/app/v1/auth/verify";
        private const string RecoverPath = "/app/v1/auth/recover";
        private const string ResetPath = "/app/v1/auth/reset";
        private const string EmailCheckPath = "/app/v1/auth/email/check";
        private const string EmailClaimPath = "/app/v1/auth/email/claim";

        /// <summary>Минимальная длина пароля.</summary>
        private const int MinPasswordLength = 8;

        /// <summary>Код из письма: ровно столько цифр.</summary>
        private const int CodeLength = 6;

        /// <summary>
        /// Limits used by CheckEmail: the whole normalized address, the part before "@", and each
        /// domain label after its conversion to ASCII.
        /// </summary>
        private const int MaxEmailLength = 254;
        private const int MaxLocalPartLength = 64;
        private const int MaxDomainLabelLength = 63;

        /// <summary>Что не так с введённой почтой.</summary>
        public enum EmailProblem
        {
            /// <summary>
            /// CheckEmail tests these in declaration order and returns the first that fails, so an
            /// address with two problems reports only the earlier one.
            /// </summary>
            None,
            Empty,
            TooLong,
            HasSpaces,
            NoAt,
            ManyAt,
            NonLatin,
            BadLocalPart,
            BadDomain,
        }

        /// <summary>
        /// A single helper for every request; the DeviceId property reads and writes its device id,
        /// so a changed id applies to later calls.
        /// </summary>
        private readonly BackendCall _http;
        /// <summary>
        /// Guards the three pending fields, so a step started on one background thread is seen
        /// whole by its follow-up on another.
        /// </summary>
        private readonly object _sync = new object();

        // Начатая регистрация: код из письма подтверждает эту почту у этого токена.
        private string _pendingToken;
        /// <summary>
        /// Set together by Register and cleared together by VerifyEmail, so a token is never paired
        /// with the wrong address.
        /// </summary>
        private string _pendingEmail;
        // Начатое восстановление: код из письма и новый пароль относятся к этой почте.
        private string _recoverEmail;

        public AuthApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            _http = new BackendCall(baseUrl, deviceId, appTag, timeoutMs);
        }

        public string DeviceId
        {
            get { return _http.DeviceId; }
            set { _http.DeviceId = value; }
        }

        // ---- сеть ----

        /// <summary>Вход по почте и паролю; ответ — состояние аккаунта с новым clientToken этого устройства.</summary>
        public AccountState Login(string email, string password, string deviceName, string os, string appVersion)
        {
            // Null password becomes an empty string; device name and os are cut to 64 characters
            // and app version to 32, and a null or empty value is sent as an empty string.
            string body = new StringBuilder(256)
                .Append('{')
                .Append("\"email\":").Append(Json.Quote(NormalizeEmail(email))).Append(',')
                .Append("\"password\":").Append(Json.Quote(password ?? string.Empty)).Append(',')
                .Append("\"deviceName\":").Append(Json.Quote(Clamp(deviceName, 64))).Append(',')
                .Append("\"os\":").Append(Json.Quote(Clamp(os, 64))).Append(',')
                .Append("\"appVersion\":").Append(Json.Quote(Clamp(appVersion, 32)))
                .Append('}').ToString();
            // ReadAccount throws when the reply has no clientToken, so a returned state always
            // carries one.
            return ReadAccount(_http.Execute("POST", LoginPath, body, null));
        }

        /// <summary>Привязать почту и пароль к аккаунту clientToken; сервер шлёт на почту код.
        /// Повторный вызов с той же почтой отправляет код ещё раз.</summary>
        public void Register(string clientToken, string email, string password)
        {
            // The normalized form is kept so that verification later sends exactly the address
            // that was registered.
            string normalized = NormalizeEmail(email);
            string body = new StringBuilder(192)
                .Append('{')
                .Append("\"email\":").Append(Json.Quote(normalized)).Append(',')
                .Append("\"password\":").Append(Json.Quote(password ?? string.Empty))
                .Append('}').ToString();
            // The pending state is saved only after Execute returns; if it throws, any earlier
            // pending registration stays as it was. Repeating the call with the same address
            // writes the same values again.
            _http.Execute("POST", RegisterPath, body, clientToken);
            lock (_sync)
            {
                _pendingToken = clientToken;
                _pendingEmail = normalized;
            }
        }

        /// <summary>Подтвердить почту начатой регистрации кодом из письма.</summary>
        public AccountState VerifyEmail(string code)
        {
            string token;
            string email;
            lock (_sync)
            {
                token = _pendingToken;
                email = _pendingEmail;
            }
            // Without a successful Register there is nothing to verify; the ApiException has
            // status 0 and code "registration_not_started", which ErrorMessage maps to its own
            // text.
            if (string.IsNullOrEmpty(email))
            {
                throw new ApiException(0, "registration_not_started", "Регистрация не начата");
            }
            // The code is only trimmed here, not checked with IsValidCode, so a malformed code
            // still goes to the server.
            string body = new StringBuilder(128)
                .Append('{')
                .Append("\"email\":").Append(Json.Quote(email)).Append(',')
                .Append("\"code\":").Append(Json.Quote((code ?? string.Empty).Trim()))
                .Append('}').ToString();
            // Sent with the token saved by Register. If this throws, the pending state is kept and
            // the user can enter the code again.
            AccountState state = ReadAccount(_http.Execute("POST", VerifyPath, body, token));
            lock (_sync)
            {
                if (string.Equals(_pendingEmail, email, StringComparison.Ordinal))
                {
                    _pendingToken = null;
                    _pendingEmail = null;
                }
            }
            return state;
        }

        /// <summary>Выслать код восстановления. Ответ одинаков для любой почты.</summary>
        public void Recover(string email)
        {
            string normalized = NormalizeEmail(email);
            // Recover keeps no token; the reset step is authorized by the mailed code alone.
            string body = "{\"email\":" + Json.Quote(normalized) + "}";
            _http.Execute("POST", RecoverPath, body, null);
            lock (_sync)
            {
                // Saved only after the request succeeds, like the registration state.
                _recoverEmail = normalized;
            }
        }

        /// <summary>Новый пароль по коду восстановления; старые сессии сервер отключает,
        /// ответ — состояние аккаунта с clientToken этого устройства.</summary>
        public AccountState ResetPassword(string code, string password)
        {
            string email;
            lock (_sync)
            {
                email = _recoverEmail;
            }
            // Without a successful Recover the ApiException carries status 0 and code
            // "recovery_not_started".
            if (string.IsNullOrEmpty(email))
            {
                throw new ApiException(0, "recovery_not_started", "Восстановление не начато");
            }
            string body = new StringBuilder(192)
                .Append('{')
                .Append("\"email\":").Append(Json.Quote(email)).Append(',')
                .Append("\"code\":").Append(Json.Quote((code ?? string.Empty).Trim())).Append(',')
                .Append("\"password\":").Append(Json.Quote(password ?? string.Empty))
                .Append('}').ToString();
            // Sent without a token. A failure keeps _recoverEmail, so the user can retry with
            // another code or password.
            AccountState state = ReadAccount(_http.Execute("POST", ResetPath, body, null));
            lock (_sync)
            {
                // Same guard as in VerifyEmail: a newer Recover for another address is not wiped
                // out.
                if (string.Equals(_recoverEmail, email, StringComparison.Ordinal))
                {
                    _recoverEmail = null;
                }
            }
            return state;
        }

        /// <summary>Проверка почты перед оплатой: дойдёт ли письмо, занята ли почта и чья она.</summary>
        public EmailCheck CheckEmail(string clientToken, string email)
        {
            string body = "{\"email\":" + Json.Quote(NormalizeEmail(email)) + "}";
            // Flags missing from the reply count as false.
            var obj = BackendCall.ParseObject(_http.Execute("POST", EmailCheckPath, body, clientToken));
            // An empty suggestion becomes null, so callers test only one case.
            string suggestion = Json.GetString(obj, "suggestion");
            return new EmailCheck
            {
                Deliverable = Json.GetBool(obj, "deliverable", false),
                Exists = Json.GetBool(obj, "exists", false),
                Mine = Json.GetBool(obj, "mine", false),
                Suggestion = string.IsNullOrEmpty(suggestion) ? null : suggestion,
            };
        }

        /// <summary>Привязать свободную почту к аккаунту clientToken без пароля; сервер шлёт письмо с доступом.</summary>
        public EmailClaim ClaimEmail(string clientToken, string email)
        {
            string body = "{\"email\":" + Json.Quote(NormalizeEmail(email)) + "}";
            var obj = BackendCall.ParseObject(_http.Execute("POST", EmailClaimPath, body, clientToken));
            return new EmailClaim { MailSent = Json.GetBool(obj, "mailSent", false) };
        }

        private static AccountState ReadAccount(BackendReply reply)
        {
            // A reply that yields no state or a state without clientToken becomes "bad_response"
            // carrying the reply's status code.
            var state = TrialApi.ReadAccountState(BackendCall.ParseObject(reply));
            if (state == null || string.IsNullOrEmpty(state.ClientToken))
            {
                throw new ApiException(reply.StatusCode, "bad_response", "В ответе нет clientToken");
            }
            return state;
        }

        /// <summary>
        /// Cuts from the start: a 70-character device name keeps its first 64 characters; null or
        /// empty gives an empty string.
        /// </summary>
        private static string Clamp(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Length > max ? value.Substring(0, max) : value;
        }

        // ---- проверки без сети ----

        /// <summary>Почта в том виде, в каком уходит на сервер: без пробелов по краям, в нижнем регистре.</summary>
        public static string NormalizeEmail(string raw)
        {
            return (raw ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>Проверка формы адреса; None — адрес годится для отправки.</summary>
        public static EmailProblem CheckEmail(string raw)
        {
            // Checks run on the normalized form, so spaces at the edges and capitals never fail;
            // HasSpaces only catches whitespace or control characters inside the address.
            string email = NormalizeEmail(raw);
            if (email.Length == 0)
            {
                return EmailProblem.Empty;
            }
            if (email.Length > MaxEmailLength)
            {
                return EmailProblem.TooLong;
            }
            for (int i = 0; i < email.Length; i++)
            {
                if (char.IsWhiteSpace(email[i]) || char.IsControl(email[i]))
                {
                    return EmailProblem.HasSpaces;
                }
            }
            int at = email.IndexOf('@');
            if (at < 0)
            {
                return EmailProblem.NoAt;
            }
            if (email.IndexOf('@', at + 1) >= 0)
            {
                return EmailProblem.ManyAt;
            }
            string local = email.Substring(0, at);
            string domain = email.Substring(at + 1);
            // Any character above 0x7F before "@" gets its own problem ahead of the general
            // local-part check, so a wrong keyboard layout gets a specific hint; the domain may be
            // non-ASCII and is handled by IdnMapping.
            for (int i = 0; i < local.Length; i++)
            {
                if (local[i] > 0x7F)
                {
                    return EmailProblem.NonLatin;
                }
            }
            if (!IsValidLocalPart(local))
            {
                return EmailProblem.BadLocalPart;
            }
            return IsValidDomain(domain) ? EmailProblem.None : EmailProblem.BadDomain;
        }

        /// <summary>Текст для пользователя по проблеме адреса.</summary>
        public static string EmailProblemText(EmailProblem problem)
        {
            switch (problem)
            {
                case EmailProblem.None: return string.Empty;
                case EmailProblem.Empty: return "Введите почту";
                case EmailProblem.TooLong: return "Адрес почты слишком длинный";
                case EmailProblem.HasSpaces: return "Уберите пробелы из адреса почты";
                case EmailProblem.NoAt: return "В адресе почты не хватает «@» — например, name@mail.ru";
                case EmailProblem.ManyAt: return "В адресе почты должен быть один знак «@»";
                case EmailProblem.NonLatin: return "Имя почты до «@» пишется латиницей — проверьте раскладку";
                case EmailProblem.BadLocalPart: return "Проверьте имя почты до «@»";
                case EmailProblem.BadDomain: return "Проверьте домен почты после «@» — например, mail.ru";
                default: return "Проверьте адрес почты";
            }
        }

        /// <summary>Пароль годится для регистрации и смены: не короче MinPasswordLength и не из одних пробелов.</summary>
        public static bool IsValidPassword(string password)
        {
            // Length counts UTF-16 characters; eight spaces pass the length test but fail the Trim
            // test, while "abc 1234" passes.
            return password != null
                && password.Length >= MinPasswordLength
                && password.Trim().Length > 0;
        }

        /// <summary>Код из письма: ровно CodeLength цифр 0-9.</summary>
        public static bool IsValidCode(string code)
        {
            // Exactly six ASCII digits: "012345" passes, " 12345" and "01234a" fail, and
            // full-width digits fail because only '0' to '9' count.
            if (code == null || code.Length != CodeLength)
            {
                return false;
            }
            for (int i = 0; i < code.Length; i++)
            {
                if (code[i] < '0' || code[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsValidLocalPart(string local)
        {
            if (local.Length == 0 || local.Length > MaxLocalPartLength)
            {
                return false;
            }
            // Rejects ".abc", "abc." and "a..b"; a single dot inside, as in "a.b", is allowed.
            if (local[0] == '.' || local[local.Length - 1] == '.' || local.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            // Printable ASCII specials accepted before "@" besides letters and digits; anything
            // else, such as quotes, commas or brackets, fails.
            const string specials = "!#$%&'*+/=?^_`{|}~.-";
            for (int i = 0; i < local.Length; i++)
            {
                char c = local[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || specials.IndexOf(c) >= 0;
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Домен с точкой, метки из букв, цифр и дефиса; кириллический домен
        /// проверяется в виде punycode.</summary>
        private static bool IsValidDomain(string domain)
        {
            // A dot is required before conversion, so "localhost" and "mail" are rejected
            // outright.
            if (domain.Length == 0 || domain.IndexOf('.') < 0)
            {
                return false;
            }
            string ascii;
            try
            {
                // GetAscii turns Unicode labels into their "xn--" punycode form and throws
                // ArgumentException for input it cannot map, which counts as a bad domain.
                ascii = new IdnMapping().GetAscii(domain);
            }
            catch (ArgumentException)
            {
                return false;
            }
            string[] labels = ascii.Split('.');
            if (labels.Length < 2)
            {
                return false;
            }
            // Every label must be 1 to 63 ASCII letters, digits or hyphens; an empty label, as in
            // "mail..ru", fails.
            for (int i = 0; i < labels.Length; i++)
            {
                string label = labels[i];
                if (label.Length == 0 || label.Length > MaxDomainLabelLength)
                {
                    return false;
                }
                // Hyphens may appear inside a label but not at its start or end: "-mail.ru" fails.
                if (label[0] == '-' || label[label.Length - 1] == '-')
                {
                    return false;
                }
                for (int k = 0; k < label.Length; k++)
                {
                    char c = label[k];
                    bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-';
                    if (!ok)
                    {
                        return false;
                    }
                }
            }
            // The top-level label needs at least two characters, so "mail.r" fails.
            string top = labels[labels.Length - 1];
            if (top.Length < 2)
            {
                return false;
            }
            // Зона верхнего уровня не из одних цифр (иначе это IP-адрес, а не домен почты).
            for (int k = 0; k < top.Length; k++)
            {
                // The first non-digit accepts the domain: "mail.ru" passes at 'r', while
                // "mail.123" runs through the loop and fails.
                if (top[k] < '0' || top[k] > '9')
                {
                    return true;
                }
            }
            return false;
        }

        // ---- тексты ошибок ----

        /// <summary>Текст ошибки сетевого шага для пользователя.</summary>
        public static string ErrorMessage(Exception error)
        {
            // A null error gets the generic retry text.
            if (error == null)
            {
                return "Что-то пошло не так. Попробуйте ещё раз.";
            }
            // Any exception other than ApiException is read as a network failure, except
            // FormatException, which is read as a malformed reply.
            var api = error as ApiException;
            if (api == null)
            {
                if (error is FormatException)
                {
                    return "Некорректный ответ сервера. Попробуйте ещё раз.";
                }
                return "Нет соединения с сервером. Проверьте интернет.";
            }
            // Known codes are matched first and win over the status fallbacks below, so a 429 with
            // code "invalid_code" shows the code text.
            switch (api.Code)
            {
                case "network_error":
                    // The same code yields two texts: the no-connection text when
                    // ApiRetry.IsPreSend holds for the exception, otherwise the
                    // server-did-not-answer text.
                    return ApiRetry.IsPreSend(api)
                        ? "Нет соединения с сервером. Проверьте интернет."
                        : "Сервер не ответил. Попробуйте ещё раз.";
                case "rate_limited":
                    return RateLimitedText(api.RetryAfterSeconds);
                case "invalid_credentials":
                    return "Неверная почта или пароль";
                case "email_taken":
                    return "Эта почта уже привязана к другому аккаунту";
                case "email_not_verified":
                    return "Почта ещё не подтверждена — введите код из письма";
                case "invalid_code":
                case "code_invalid":
                case "code_expired":
                    // Three codes share one text; the remaining-attempts count is appended only
                    // when AttemptsLeft is above zero.
                    return api.AttemptsLeft > 0
                        ? "Код не найден, истёк или уже использован. Осталось попыток: "
                            + api.AttemptsLeft.ToString(CultureInfo.InvariantCulture)
                        : "Код не найден, истёк или уже использован";
                case "too_many_attempts":
                    return "Слишком много неверных кодов — запросите новый";
                case "weak_password":
                    return "Пароль должен быть не короче " + MinPasswordLength.ToString(CultureInfo.InvariantCulture) + " символов";
                case "invalid_email":
                case "bad_email":
                    return "Проверьте адрес почты";
                case "bad_email_domain":
                    // With a server suggestion the text offers the corrected address, otherwise it
                    // only says the mail will not arrive.
                    return string.IsNullOrEmpty(api.Suggestion)
                        ? "Письмо на этот адрес не дойдёт — проверьте домен почты"
                        : "Письмо на этот адрес не дойдёт. Возможно, вы имели в виду " + api.Suggestion + "?";
                case "mail_failed":
                    return "Не удалось отправить письмо. Попробуйте позже.";
                // These two codes are thrown locally by VerifyEmail and ResetPassword when their
                // first step is missing.
                case "registration_not_started":
                    return "Не удалось проверить код — начните регистрацию заново";
                case "recovery_not_started":
                    return "Не удалось сменить пароль — начните восстановление заново";
                case "user_banned":
                    return "Аккаунт заблокирован. Напишите в поддержку.";
                case "invalid_token":
                case "auth_required":
                    return "Сессия недействительна. Войдите ещё раз.";
                case "bad_response":
                    return "Некорректный ответ сервера. Попробуйте ещё раз.";
            }
            // Fallbacks by HTTP status for unknown codes; status 0 means no reply was received.
            if (api.StatusCode == 429)
            {
                return RateLimitedText(api.RetryAfterSeconds);
            }
            if (api.StatusCode == 401)
            {
                return "Сессия недействительна. Войдите ещё раз.";
            }
            if (api.StatusCode >= 500)
            {
                return "Сервер временно недоступен. Попробуйте ещё раз.";
            }
            if (api.StatusCode == 0)
            {
                return "Нет соединения с сервером. Проверьте интернет.";
            }
            return "Сервер отклонил запрос. Попробуйте ещё раз.";
        }

        /// <summary>
        /// Rounds minutes up: 0 or less shows no time, 45 shows "45 сек.", 61 gives (61 + 59) / 60
        /// = 2 min, and 120 gives 179 / 60 = 2 min.
        /// </summary>
        private static string RateLimitedText(int retryAfterSeconds)
        {
            if (retryAfterSeconds <= 0)
            {
                return "Слишком много попыток. Попробуйте позже.";
            }
            if (retryAfterSeconds < 60)
            {
                return "Слишком много попыток. Попробуйте через "
                    + retryAfterSeconds.ToString(CultureInfo.InvariantCulture) + " сек.";
            }
            return "Слишком много попыток. Попробуйте через "
                + ((retryAfterSeconds + 59) / 60).ToString(CultureInfo.InvariantCulture) + " мин.";
        }
    }

    /// <summary>Ответ проверки почты.</summary>
    public sealed class EmailCheck
    {
        /// <summary>Письмо на адрес дойдёт (домен принимает почту).</summary>
        public bool Deliverable;
        /// <summary>Почта уже привязана к какому-то аккаунту.</summary>
        public bool Exists;
        /// <summary>Почта привязана к этому же аккаунту.</summary>
        public bool Mine;
        /// <summary>Исправленный адрес при опечатке в домене; null — подсказки нет.</summary>
        public string Suggestion;
    }

    /// <summary>Ответ привязки почты.</summary>
    public sealed class EmailClaim
    {
        /// <summary>Письмо с доступом ушло.</summary>
        public bool MailSent;
    }
}
