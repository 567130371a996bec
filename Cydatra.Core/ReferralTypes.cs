/*
 * Holds the client's referral figures and the two value types used when binding a friend's code.
 * InviteCodeInput turns what the user typed or pasted into one of three results: a normalized
 * code, an empty-input marker, or an invalid result. ReferralClaimResult records whether binding
 * succeeded, was rejected with a code and a retry delay, or got no answer, and gives a word for
 * the log and one for metrics. Both are built only through static factories, and their properties
 * have private setters.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    /// <summary>Состояние реферала клиента. Цифры — мгновенный снимок.</summary>
    public sealed class ReferralState
    {
        public string Code;
        public string Url;
        /// <summary>
        /// Nullable counts keep a missing number distinct from zero.
        /// </summary>
        public int? Invited;
        public int? Qualified;
        public int? DaysEarned;
        public int? InviterDays;
        public bool CanBind;
    }

    /// <summary>Ввод поля «код друга»: сам код или ссылка вида …/r/&lt;код&gt;.
    /// Код — 6…16 латинских букв и цифр, приводится к верхнему регистру.</summary>
    public sealed class InviteCodeInput
    {
        /// <summary>
        /// Checked after whitespace is removed and the text is upper-cased, so lowercase input is
        /// accepted.
        /// </summary>
        static readonly Regex NormalizedCodeRe =
            new Regex("^[A-Z0-9]{6,16}$", RegexOptions.CultureInvariant);
        static readonly Regex NotCodeChar = new Regex("[^A-Za-z0-9]", RegexOptions.CultureInvariant);
        static readonly Regex Whitespace = new Regex(@"\s", RegexOptions.CultureInvariant);

        public string Code { get; private set; }
        public bool IsEmpty { get; private set; }
        /// <summary>
        /// Valid exactly when a code was produced; IsEmpty separates empty input from text that is
        /// not a code.
        /// </summary>
        public bool IsValid { get { return Code != null; } }

        private InviteCodeInput(string code, bool isEmpty)
        {
            Code = code;
            IsEmpty = isEmpty;
        }

        public static InviteCodeInput Parse(string raw)
        {
            var value = (raw ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return new InviteCodeInput(null, true);
            }
            // Input longer than 200 characters is rejected before any parsing.
            if (value.Length > 200)
            {
                return new InviteCodeInput(null, false);
            }
            // The last "/r/" is used, and the code ends at the first character that is not a
            // letter or digit; for example, "…/r/ab12cd?x=1" gives "ab12cd", which becomes
            // "AB12CD".
            var marker = value.LastIndexOf("/r/", StringComparison.Ordinal);
            if (marker >= 0)
            {
                value = value.Substring(marker + 3);
                var stop = NotCodeChar.Match(value);
                if (stop.Success)
                {
                    value = value.Substring(0, stop.Index);
                }
            }
            // Without a marker, inner whitespace is removed, so "ab12 cd34" becomes "AB12CD34";
            // punctuation is not removed, so it makes the input invalid.
            var normalized = Whitespace.Replace(value, string.Empty).ToUpperInvariant();
            return NormalizedCodeRe.IsMatch(normalized)
                ? new InviteCodeInput(normalized, false)
                : new InviteCodeInput(null, false);
        }
    }

    /// <summary>
    /// Исход привязки кода друга.
    /// </summary>
    public sealed class ReferralClaimResult
    {
        /// <summary>
        /// Известные коды отказа; прочие в метрике — `other`.
        /// </summary>
        public static readonly string[] KnownCodes = new string[]
        {
            "bad_code", "code_not_found", "self_invite", "already_bound",
            "bind_window_closed", "rate_limited", "validation", "not_bound",
        };

        public ReferralClaimKind Kind { get; private set; }
        public int Status { get; private set; }
        public string Code { get; private set; }
        public int RetryAfterS { get; private set; }

        public bool IsOk { get { return Kind == ReferralClaimKind.Ok; } }

        public static ReferralClaimResult Ok()
        {
            return new ReferralClaimResult(ReferralClaimKind.Ok, 0, null, 0);
        }

        public static ReferralClaimResult Rejected(int status, string code, int retryAfterS)
        {
            // A missing code falls back to http_<status>, and a negative retry delay becomes 0;
            // for example, status 429 with no code gives "http_429".
            return new ReferralClaimResult(
                ReferralClaimKind.Rejected,
                status,
                code ?? ("http_" + status.ToString(CultureInfo.InvariantCulture)),
                Math.Max(0, retryAfterS));
        }

        /// <summary>Ответ не получен.</summary>
        public static ReferralClaimResult Unavailable()
        {
            return new ReferralClaimResult(ReferralClaimKind.Unavailable, 0, null, 0);
        }

        /// <summary>Слово для журнала: ok | &lt;код отказа&gt; | unavailable.</summary>
        public string LogWord
        {
            get
            {
                switch (Kind)
                {
                    case ReferralClaimKind.Ok: return "ok";
                    case ReferralClaimKind.Unavailable: return "unavailable";
                    // A rejected result logs its code.
                    default: return Code;
                }
            }
        }

        /// <summary>
        /// Как <see cref="LogWord"/>, но неизвестный код отказа — `other`.
        /// </summary>
        public string MetricWord
        {
            get
            {
                if (Kind != ReferralClaimKind.Rejected)
                {
                    return LogWord;
                }
                // Codes outside KnownCodes, including the http_<status> fallback, are reported as
                // "other", which keeps the set of metric values fixed.
                return Array.IndexOf(KnownCodes, Code) >= 0 ? Code : "other";
            }
        }

        private ReferralClaimResult(ReferralClaimKind kind, int status, string code, int retryAfterS)
        {
            Kind = kind;
            Status = status;
            Code = code;
            RetryAfterS = retryAfterS;
        }
    }
}
