using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Cydatra.Core;

namespace Cydatra.Core
{
    /// <summary>Что мы о себе знаем на момент проверки.</summary>
    public sealed class ReleaseContext
    {
        /// <summary>
        /// Without the flag, the machine clock is treated as trusted.
        /// </summary>
        public ReleaseContext(string build, string arch, string channel, string currentVersion, DateTime utcNow)
            : this(build, arch, channel, currentVersion, utcNow, true) { }

        public ReleaseContext(string build, string arch, string channel, string currentVersion,
            DateTime utcNow, bool clockTrusted)
        {
            Build = build; Arch = arch; Channel = channel; CurrentVersion = currentVersion; UtcNow = utcNow;
            ClockTrusted = clockTrusted;
        }

        public string Build { get; private set; }
        public string Arch { get; private set; }
        public string Channel { get; private set; }
        public string CurrentVersion { get; private set; }
        public DateTime UtcNow { get; private set; }

        /// <summary>Можно ли доверять часам машины при проверке срока действия документа.</summary>
        public bool ClockTrusted { get; private set; }
    }

    internal static class ReleaseJson
    {
        /// <summary>
        /// Разбор общий для обоих видов документов, чтобы формат проверялся в одном месте.
        /// </summary>
        public static bool TryReadObject(byte[] document, out Dictionary<string, object> root, out string error)
        {
            root = null;
            error = null;
            if (document == null || document.Length == 0) { error = "пустой документ"; return false; }

            string text;
            // throwOnInvalidBytes is true, so malformed UTF-8 fails here instead of being silently
            // replaced.
            try { text = new UTF8Encoding(false, true).GetString(document); }
            catch (DecoderFallbackException) { error = "документ не в кодировке UTF-8"; return false; }

            try { root = Json.ParseObject(text); return true; }
            catch (FormatException ex) { error = "документ не разобрался: " + ex.Message; return false; }
        }

        public static double GetDouble(Dictionary<string, object> obj, string key, double fallback)
        {
            object v;
            // Only values stored as double count. A number written as a string, for example,
            // yields the fallback.
            return obj != null && obj.TryGetValue(key, out v) && v is double ? (double)v : fallback;
        }

        public static DateTime ParseUtc(string value)
        {
            // DateTime.MinValue stands for both an absent and an unparsable time.
            if (string.IsNullOrEmpty(value)) return DateTime.MinValue;
            DateTime dt;
            // оба вида: с миллисекундами и без
            if (DateTime.TryParseExact(value, new[] { "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
                return dt;
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Подпись наших запросов.
    ///
    /// Секрет нужен только чтобы запросы не мог делать кто попало, но не защищает:
    /// он в бинаре и читается. Корень доверия - подпись.
    /// </summary>
    public sealed class RequestSigner
    {
        private readonly byte[] _key;
        private readonly Func<DateTime> _nowUtc;

        /// <summary>Секрет подписи запросов.</summary>
        public static string Secret()
        {
            return string.Concat("REQUEST_SIGNING_SECRET_PLACEHOLDER", string.Empty);
        }

        /// <summary>
        /// A null secret falls back to Secret(). An empty one leaves _key null, which disables
        /// signing.
        /// </summary>
        public RequestSigner(string secret = null, Func<DateTime> nowUtc = null)
        {
            string key = secret ?? Secret();
            _key = string.IsNullOrEmpty(key) ? null : Encoding.UTF8.GetBytes(key);
            _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        }

        public bool Enabled { get { return _key != null; } }

        public Dictionary<string, string> HeadersFor(string deviceId)
        {
            var headers = new Dictionary<string, string>(StringComparer.Ordinal);
            // With signing disabled, no headers are added at all.
            if (!Enabled) return headers;

            // Whole seconds since the Unix epoch, truncated. A value of kind Unspecified is
            // treated as local time by ToUniversalTime.
            long ts = (long)(_nowUtc().ToUniversalTime() - UnixEpoch).TotalSeconds;
            string text = ts.ToString(CultureInfo.InvariantCulture);
            headers["X-Ion-Ts"] = text;
            // The signed message is deviceId, a dot, then the timestamp text. For example, "d1" at
            // ts 1000 gives "d1.1000". A null deviceId concatenates as empty.
            headers["X-Ion-Sig"] = HexDigest(_key, Encoding.UTF8.GetBytes(deviceId + "." + text));
            return headers;
        }

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string HexDigest(byte[] key, byte[] message)
        {
            using (var hmac = new HMACSHA256(key))
            {
                byte[] digest = hmac.ComputeHash(message);
                var sb = new StringBuilder(digest.Length * 2);
                // Lowercase hex, 64 characters for SHA-256.
                foreach (byte b in digest) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>Решение по пробуждению.</summary>
    public static class ResumePolicy
    {

        /// <summary>
        /// Сколько провалов таймаута health выдерживаем до переподключения,
        /// когда провалился туннель.
        /// </summary>
        public const int HealthCheckTunnelFailuresBeforeReconnect = 3;

        /// <summary>
        /// Сколько провалов таймаута health выдерживаем прежде чем переподключаться.
        /// </summary>
        public const int HealthCheckFailuresBeforeReconnect = 2;

        public static int FailuresBeforeReconnect(HealthTickVerdict verdict)
        {
            return verdict == HealthTickVerdict.TunnelFail
                ? HealthCheckTunnelFailuresBeforeReconnect
                : HealthCheckFailuresBeforeReconnect;
        }

        /// <summary>
        /// Order matters: no session does nothing, and a dead core or tunnel reconnects before the
        /// trigger is looked at. Only trigger None reaches the unconditional full-tunnel reconnect.
        /// </summary>
        public static ResumeAction Decide(SessionKind session, ResumeTrigger trigger,
            bool coreAlive, bool tunnelAlive, bool networkAvailable)
        {
            if (session == SessionKind.None) return ResumeAction.Nothing;
            // The tunnel state only matters for a full-tunnel session.
            bool dead = !coreAlive || (session == SessionKind.FullTunnel && !tunnelAlive);
            if (dead) return ResumeAction.Reconnect;

            // health провалился при этом "всё живо": переподключаемся
            if (trigger == ResumeTrigger.HealthCheckFailed) return ResumeAction.Reconnect;
            if (trigger != ResumeTrigger.None)
                return networkAvailable ? ResumeAction.Recheck : ResumeAction.Nothing;

            // полный туннель не проверяет доступность сети: если состояние сети сообщило
            // ложь, замкнутый kill-switch должен всё равно переподключиться
            if (session == SessionKind.FullTunnel) return ResumeAction.Reconnect;
            return networkAvailable ? ResumeAction.Recheck : ResumeAction.Nothing;
        }
    }

    /// <summary>
    /// Пауза после неудачного подключения: 2/4/8/15/30/60 секунд.
    /// </summary>
    public static class ReconnectBackoff
    {
        public const int MaxAttempts = 6;

        /// <summary>
        /// The length must stay equal to MaxAttempts, or TryDelayBefore indexes past the end.
        /// </summary>
        private static readonly int[] DelaysSeconds = { 2, 4, 8, 15, 30, 60 };

        /// <summary>
        /// Ожидание перед попыткой номер attempt(нумерация с 1).
        /// attempt вне 1..MaxAttempts - ожидания нет.
        /// </summary>
        public static bool TryDelayBefore(int attempt, out int seconds)
        {
            // Attempt 7 and beyond return false. What to do after the last delay is up to the
            // caller.
            if (attempt < 1 || attempt > MaxAttempts) { seconds = 0; return false; }
            seconds = DelaysSeconds[attempt - 1];
            return true;
        }
    }

    /// <summary>
    /// Фильтр сигналов пробуждения: сигналы, пришедшие быстрее окна после
    /// предыдущего принятого, отбрасываются.
    /// </summary>
    public sealed class ResumeSignalGate
    {
        private readonly TimeSpan _window;
        /// <summary>
        /// MinValue means nothing has been accepted yet, so the first signal always passes.
        /// </summary>
        private DateTime _lastAcceptedUtc;

        public ResumeSignalGate(TimeSpan window)
        {
            _window = window;
        }

        /// <summary>true - сигнал пришёл не скоро после предыдущего принятого; принятый
        /// сигнал запускает проверку пробуждения, отвергнутый - нет.</summary>
        public bool TryAccept(DateTime nowUtc)
        {
            // With a 5 s window accepted at t, t+3 is rejected and t+5 is accepted. Rejected
            // signals do not move the mark. A time earlier than the mark, such as after the clock
            // moved back, is accepted and resets it. A zero or negative window accepts everything.
            if (_lastAcceptedUtc != DateTime.MinValue &&
                nowUtc >= _lastAcceptedUtc &&
                (nowUtc - _lastAcceptedUtc) < _window)
                return false;

            _lastAcceptedUtc = nowUtc;
            return true;
        }
    }
    /// <summary>Результат проверки релиза: рабочая пара ключей и подписанный документ.</summary>
    public sealed class SignedReleaseCheck
    {
        public SignedReleaseCheck(ReleaseDocument document, KeyCertificate keys)
        {
            Document = document;
            Keys = keys;
        }

        public ReleaseDocument Document { get; private set; }
        public KeyCertificate Keys { get; private set; }
    }
}
