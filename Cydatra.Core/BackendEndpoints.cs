/*
 * Tracks which backend host is active and moves to the next host in the list after two network
 * failures of the active host within one minute. A switch opens a pending state: the next success
 * on a fallback host asks the caller to check the primary, and ResolvePendingSwitch then either
 * restores the primary or confirms the switch with telemetry. While on a fallback host, the
 * primary is probed no more than once per 30 minutes, and a successful probe brings it back. State
 * changes after construction happen under one lock, while the Log, Telemetry and Persist callbacks
 * run after it is released and have their exceptions swallowed. FailureReasonOf decides which
 * exceptions count as failures, and RedactHosts hides the reserve host names in text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Cydatra.Core
{
    /// <summary>
    /// Фолбэк бэкенда: два серьёзных сбоя активного хоста подряд в пределах минуты
    /// переключают все следующие вызовы на следующий хост по кругу.
    ///
    /// Потокобезопасно: состояние под одной блокировкой, колбэки лога, телеметрии
    /// и сохранения вызываются вне неё.
    /// </summary>
    public sealed class BackendEndpoints
    {
        /// <summary>Окно, в котором два подряд серьёзных сбоя активного хоста переключают.</summary>
        public const int StrikeWindowMs = 60000;
        /// <summary>Сколько подряд серьёзных сбоев активного хоста переключают на следующий.</summary>
        public const int StrikesToSwitch = 2;
        /// <summary>Минимум между проверками основного после переключения.</summary>
        public const int PrimaryProbeIntervalMs = 1800000;

        /// <summary>Путь пробы основного хоста.</summary>
        public const string PrimaryProbePath = "/app/v1/generate_204";

        /// <summary>
        /// Reason codes returned by FailureReasonOf and passed into NoteFailure for logging and
        /// telemetry.
        /// </summary>
        public const string ReasonDns = "dns";
        public const string ReasonTls = "tls";
        public const string ReasonTimeout = "timeout";
        public const string ReasonReset = "reset";
        public const string ReasonRefused = "refused";
        public const string ReasonUnreach = "unreach";

        public const string EventSwitch = "endpoint_switch";
        public const string EventBack = "endpoint_back";

        /// <summary>
        /// Normalized, deduplicated hosts in their given order; index 0 is the primary.
        /// </summary>
        private readonly string[] _hosts;
        private readonly Func<DateTime> _now;
        private readonly object _sync = new object();
        /// <summary>
        /// Index into _hosts of the host every call should use now.
        /// </summary>
        private int _active;
        /// <summary>
        /// Failures counted inside the current window that began at _firstStrikeAt.
        /// </summary>
        private int _strikes;
        private DateTime? _firstStrikeAt;
        /// <summary>
        /// Time of the last primary probe or switch, used to space out probes; null means a probe
        /// is allowed right away.
        /// </summary>
        private DateTime? _lastPrimaryProbeAt;
        /// <summary>
        /// A switch that has not yet been confirmed or undone; _pendingFrom and _pendingReason keep
        /// the first switch of a chain.
        /// </summary>
        private bool _pending;
        private int _pendingFrom;
        private string _pendingReason;
        /// <summary>
        /// Set once NoteSuccess has asked the caller to confirm, so later successes do not ask
        /// again.
        /// </summary>
        private bool _confirming;
        /// <summary>
        /// True once endpoint_switch was reported (or a fallback host was restored), which makes
        /// the return to the primary report endpoint_back rather than flap.
        /// </summary>
        private bool _switchReported;

        /// <summary>Однострочный лог (try, switch/back/flap).</summary>
        public Action<string> Log;
        /// <summary>Телеметрия endpoint_switch/endpoint_back.</summary>
        public Action<string, Dictionary<string, string>> Telemetry;
        /// <summary>Запоминает активный хост между запусками; null сбрасывает на основной.</summary>
        public Action<string> Persist;

        /// <summary>Вшитые хосты бэкенда; первый — основной, остальные — резервы по кругу.
        /// </summary>
        public static readonly string[] BuiltInHosts = new string[]
        {
            "api-main.example", "relay-one.example", "relay-two.example", "relay-three.example", "relay-four.example"
        };

        /// <summary>
        /// Резервные хосты, которые скрываются в строках перед логом (RedactHosts).
        /// </summary>
        public static readonly string[] SecretHosts = new string[]
        {
            "relay-two.example", "relay-three.example", "relay-four.example"
        };

        /// <summary>
        /// Shared instance over the built-in host list.
        /// </summary>
        private static readonly BackendEndpoints _instance = new BackendEndpoints(BuiltInHosts);

        public static BackendEndpoints Instance { get { return _instance; } }

        public BackendEndpoints(IEnumerable<string> hosts)
            : this(hosts, null)
        {
        }

        public BackendEndpoints(IEnumerable<string> hosts, Func<DateTime> now)
        {
            // Hosts are normalized; empty entries and duplicates are dropped and order is kept, so
            // [" Host.Example.", "host.example"] becomes ["host.example"].
            var normalized = new List<string>();
            if (hosts != null)
            {
                foreach (var item in hosts)
                {
                    var host = NormalizeHost(item);
                    if (host.Length > 0 && !normalized.Contains(host)) normalized.Add(host);
                }
            }
            // An empty list throws, so _hosts[0] and the modulo in NoteFailure always have at
            // least one host.
            if (normalized.Count == 0) throw new ArgumentException("список хостов бэкенда пуст", "hosts");
            _hosts = normalized.ToArray();
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public IList<string> Hosts { get { return new List<string>(_hosts); } }
        public string PrimaryHost { get { return _hosts[0]; } }
        public string ActiveHost { get { lock (_sync) return _hosts[_active]; } }
        public int ActiveIndex { get { lock (_sync) return _active; } }
        public bool OnFallback { get { lock (_sync) return _active != 0; } }
        public bool SwitchPending { get { lock (_sync) return _pending; } }

        /// <summary>
        /// Lookup uses the normalized form, so case, surrounding spaces and trailing dots do not
        /// matter.
        /// </summary>
        public bool IsBackendHost(string host) { return Array.IndexOf(_hosts, NormalizeHost(host)) >= 0; }

        /// <summary>Один ли это бэкенд: хосты совпадают или оба входят в список хостов бэкенда.</summary>
        public bool SameBackend(string baseHost, string candidate)
        {
            var first = NormalizeHost(baseHost);
            var second = NormalizeHost(candidate);
            // Two empty hosts are not treated as the same backend.
            if (first.Length > 0 && string.Equals(first, second, StringComparison.Ordinal)) return true;
            return IsBackendHost(first) && IsBackendHost(second);
        }

        /// <summary>Подменяет бэкенд-хост в готовом абсолютном url на активный;
        /// остальные хосты не трогает.</summary>
        public string RewriteUrl(string url)
        {
            Uri original;
            // Relative, empty or unparsable URLs and non-backend hosts are returned unchanged.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out original)) return url;
            if (!IsBackendHost(original.Host)) return url;
            var active = ActiveHost;
            if (string.Equals(NormalizeHost(original.Host), active, StringComparison.Ordinal)) return url;
            // UriBuilder keeps the scheme, port, path and query and replaces only the host.
            var builder = new UriBuilder(original) { Host = active };
            return builder.Uri.AbsoluteUri;
        }

        /// <summary>Серьёзный сбой хоста. Два подряд на активном в окне минуты
        /// переключают активный на следующий по кругу; сбой неактивного хоста в счёт не идёт.
        /// Возвращает true при переключении.</summary>
        public bool NoteFailure(string host, string reason)
        {
            string line;
            string persisted;
            lock (_sync)
            {
                // Failures on a host other than the active one, such as a late reply from a host
                // already switched away from, are ignored.
                if (!string.Equals(NormalizeHost(host), _hosts[_active], StringComparison.Ordinal)) return false;
                var now = _now();
                // A new window starts when there is none, the clock went backwards, or more than
                // 60,000 ms passed; a failure at 0 s and one at 30 s switch, while one at 0 s and
                // one at 70 s do not.
                if (!_firstStrikeAt.HasValue || now < _firstStrikeAt.Value ||
                    (now - _firstStrikeAt.Value).TotalMilliseconds > StrikeWindowMs)
                {
                    _strikes = 1;
                    _firstStrikeAt = now;
                }
                else
                {
                    _strikes++;
                }
                if (_strikes < StrikesToSwitch) return false;
                var from = _active;
                // Rotates to the next host and wraps around, so with five hosts index 4 goes back
                // to 0.
                _active = (_active + 1) % _hosts.Length;
                _strikes = 0;
                _firstStrikeAt = null;
                // Setting the probe time here delays the first primary probe by a full
                // PrimaryProbeIntervalMs after a switch.
                _lastPrimaryProbeAt = now;
                // In a chain of switches such as 0 to 1 to 2 before confirmation, the pending
                // switch keeps from=0 and the first reason.
                if (!_pending)
                {
                    _pending = true;
                    _pendingFrom = from;
                    _pendingReason = reason ?? "unknown";
                }
                _confirming = false;
                line = "endpoint_try from=" + from.ToString(CultureInfo.InvariantCulture) +
                       " to=" + _active.ToString(CultureInfo.InvariantCulture) + " reason=" + (reason ?? "unknown");
                // Landing on the primary persists null, which resets the saved host.
                persisted = _active == 0 ? null : _hosts[_active];
            }
            Emit(line);
            Save(persisted);
            return true;
        }

        /// <summary>Успех на активном хосте сбрасывает счётчик серьёзных сбоев.
        /// При незакрытом переключении: если активен основной, переключение закрывается
        /// как flap; если резервный — начинается подтверждение, и возвращается true:
        /// вызывающий закрывает переключение через ResolvePendingSwitch.</summary>
        public bool NoteSuccess(string host)
        {
            string flap = null;
            lock (_sync)
            {
                if (!string.Equals(NormalizeHost(host), _hosts[_active], StringComparison.Ordinal)) return false;
                _strikes = 0;
                _firstStrikeAt = null;
                // Only the first success after a switch acts on the pending state; later ones just
                // reset the failure count.
                if (!_pending || _confirming) return false;
                // Rotation wrapped back to the primary, so the switch is closed as a flap with no
                // telemetry.
                if (_active == 0)
                {
                    _pending = false;
                    flap = "endpoint_flap from=" + _pendingFrom.ToString(CultureInfo.InvariantCulture) + " settled=0";
                }
                else
                {
                    // Returning true tells the caller to probe the primary and report the result
                    // through ResolvePendingSwitch.
                    _confirming = true;
                }
            }
            if (flap != null) { Emit(flap); return false; }
            return true;
        }

        /// <summary>Закрывает pending-переключение результатом пробы основного:
        /// восстановлен основной (flap) или осталось резервное (switch, с телеметрией).</summary>
        public void ResolvePendingSwitch(bool primaryOk)
        {
            string line;
            Dictionary<string, string> data = null;
            var restored = false;
            lock (_sync)
            {
                // Without a pending switch the call does nothing, so repeated calls are harmless.
                if (!_pending) return;
                _pending = false;
                _confirming = false;
                _lastPrimaryProbeAt = _now();
                // Primary reachable: go back to index 0 and record the switch as a flap; nothing
                // is reported to telemetry.
                if (primaryOk)
                {
                    var via = _active;
                    _active = 0;
                    _strikes = 0;
                    _firstStrikeAt = null;
                    line = "endpoint_flap from=" + _pendingFrom.ToString(CultureInfo.InvariantCulture)
                         + " via=" + via.ToString(CultureInfo.InvariantCulture) + " settled=0";
                    restored = true;
                }
                else
                {
                    // Active is already the primary, so the pending state is cleared without a log
                    // line.
                    if (_active == 0) return;
                    // From here on, a later return to the primary reports endpoint_back.
                    _switchReported = true;
                    line = "endpoint_switch from=" + _pendingFrom.ToString(CultureInfo.InvariantCulture)
                         + " to=" + _active.ToString(CultureInfo.InvariantCulture) + " reason=" + _pendingReason;
                    data = new Dictionary<string, string>
                    {
                        { "from", _pendingFrom.ToString(CultureInfo.InvariantCulture) },
                        { "to", _active.ToString(CultureInfo.InvariantCulture) },
                        { "reason", _pendingReason }
                    };
                }
            }
            Emit(line);
            if (data != null) Send(EventSwitch, data);
            if (restored) Save(null);
        }

        /// <summary>Пора ли пробовать основной: только на резервном, без незакрытого
        /// переключения и не чаще PrimaryProbeIntervalMs.</summary>
        public bool ShouldProbePrimary()
        {
            lock (_sync)
            {
                // No probe while on the primary or while a switch is still awaiting confirmation.
                if (_active == 0 || _pending) return false;
                return !_lastPrimaryProbeAt.HasValue ||
                    (_now() - _lastPrimaryProbeAt.Value).TotalMilliseconds >= PrimaryProbeIntervalMs;
            }
        }

        /// <summary>Адрес пробы основного хоста (PrimaryProbePath).</summary>
        public string PrimaryProbeUrl { get { return "https://" + PrimaryHost + PrimaryProbePath; } }

        /// <summary>Результат пробы основного. Успех на резервном возвращает основной
        /// (endpoint_back, если о переключении сообщалось, иначе flap); провал лишь
        /// откладывает следующую пробу.</summary>
        public void NotePrimaryProbe(bool ok)
        {
            string line;
            Dictionary<string, string> data = null;
            lock (_sync)
            {
                // The time is updated for failed probes too, so the next probe waits another full
                // interval.
                _lastPrimaryProbeAt = _now();
                // A failed probe or one made while already on the primary changes nothing else.
                if (!ok || _active == 0) return;
                var from = _active;
                _active = 0;
                _strikes = 0;
                _firstStrikeAt = null;
                _pending = false;
                _confirming = false;
                // Telemetry endpoint_back is sent only if endpoint_switch was reported before (or
                // a fallback host was restored at startup); otherwise the episode is logged as a
                // flap.
                if (_switchReported)
                {
                    _switchReported = false;
                    line = "endpoint_back from=" + from.ToString(CultureInfo.InvariantCulture);
                    data = new Dictionary<string, string>
                    {
                        { "from", from.ToString(CultureInfo.InvariantCulture) }
                    };
                }
                else
                {
                    line = "endpoint_flap via=" + from.ToString(CultureInfo.InvariantCulture) + " settled=0";
                }
            }
            Emit(line);
            if (data != null) Send(EventBack, data);
            // Returning to the primary clears the saved host.
            Save(null);
        }

        /// <summary>Восстанавливает активный хост из настроек; null или неизвестный хост —
        /// основной, серии сбоев и ожидание переключения не переживают запуск.
        /// Колбэки Log/Telemetry/Persist не вызываются.</summary>
        public void Restore(string savedHost)
        {
            lock (_sync)
            {
                // An unknown saved host gives index -1 and falls back to the primary.
                var index = string.IsNullOrEmpty(savedHost) ? -1 : Array.IndexOf(_hosts, NormalizeHost(savedHost));
                _active = index < 0 ? 0 : index;
                _strikes = 0;
                _firstStrikeAt = null;
                _pending = false;
                _confirming = false;
                // A restored fallback host counts as reported, so the later return to the primary
                // sends endpoint_back.
                _switchReported = _active != 0;
                // On a restored fallback host, the first primary probe waits a full interval from
                // startup.
                _lastPrimaryProbeAt = _active == 0 ? (DateTime?)null : _now();
            }
        }

        /// <summary>Распознавание сетевых сбоев бэкенда: только провалы без ответа
        /// сервера — DNS, TLS, таймаут, сброс, отказ, сеть недоступна. HTTP-ответ и
        /// прочие ошибки дают null.</summary>
        public static string FailureReasonOf(Exception error)
        {
            // An ApiException counts only with StatusCode 0 and a WebException inside it; any
            // other status means the server answered.
            var web = error as WebException;
            if (web == null)
            {
                var api = error as ApiException;
                if (api == null || api.StatusCode != 0) return null;
                web = api.InnerException as WebException;
            }
            // A WebException that carries a Response means the server replied, which is not a
            // network failure.
            if (web == null || web.Response != null) return null;
            switch (web.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure: return ReasonDns;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return ReasonTls;
                case WebExceptionStatus.ConnectFailure: return ConnectFailureReason(web);
                case WebExceptionStatus.Timeout: return ReasonTimeout;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.ConnectionClosed: return ReasonReset;
                default: return null;
            }
        }

        private static string ConnectFailureReason(WebException web)
        {
            // Walks the inner exceptions to the first SocketException and maps its code; an
            // unlisted code or no socket exception at all yields ReasonReset.
            for (var inner = web.InnerException; inner != null; inner = inner.InnerException)
            {
                var socket = inner as SocketException;
                if (socket == null) continue;
                switch (socket.SocketErrorCode)
                {
                    case SocketError.TimedOut: return ReasonTimeout;
                    case SocketError.ConnectionReset:
                    case SocketError.ConnectionAborted:
                    case SocketError.NetworkReset: return ReasonReset;
                    case SocketError.ConnectionRefused: return ReasonRefused;
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable:
                    case SocketError.AddressNotAvailable: return ReasonUnreach;
                    case SocketError.HostNotFound:
                    case SocketError.TryAgain:
                    case SocketError.NoRecovery:
                    case SocketError.NoData:
                        return ReasonDns;
                }
                return ReasonReset;
            }
            return ReasonReset;
        }

        /// <summary>Нормализация хоста: нижний регистр, без пробелов и хвостовых точек.</summary>
        public static string NormalizeHost(string host)
        {
            // Example: " Host.Example.. " becomes "host.example".
            var value = (host ?? string.Empty).Trim().ToLowerInvariant();
            while (value.EndsWith(".", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 1);
            return value;
        }

        /// <summary>Заменяет хосты из SecretHosts в строке на reserve-&lt;индекс в BuiltInHosts&gt;.
        /// Остальное — как есть.</summary>
        public static string RedactHosts(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var result = text;
            foreach (var host in SecretHosts)
            {
                // Matching ignores case, and each listed host is replaced by "reserve-" plus its
                // index in BuiltInHosts.
                if (result.IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var replacement = "reserve-" + Array.IndexOf(BuiltInHosts, host).ToString(CultureInfo.InvariantCulture);
                    result = ReplaceIgnoreCase(result, host, replacement);
                }
            }
            return result;
        }

        private static string ReplaceIgnoreCase(string text, string needle, string replacement)
        {
            var search = 0;
            while (true)
            {
                var at = text.IndexOf(needle, search, StringComparison.OrdinalIgnoreCase);
                if (at < 0) return text;
                text = text.Substring(0, at) + replacement + text.Substring(at + needle.Length);
                // The search resumes after the inserted text, so the replacement itself is never
                // scanned again.
                search = at + replacement.Length;
            }
        }

        private void Emit(string line)
        {
            // The delegate is copied to a local so a concurrent reassignment cannot make it null
            // between the check and the call; Send and Save do the same.
            var log = Log;
            if (line == null || log == null) return;
            try { log(line); } catch (Exception) { }
        }

        private void Send(string type, Dictionary<string, string> data)
        {
            var telemetry = Telemetry;
            if (telemetry == null) return;
            try { telemetry(type, data); } catch (Exception) { }
        }

        private void Save(string host)
        {
            var persist = Persist;
            if (persist == null) return;
            try { persist(host); } catch (Exception) { }
        }
    }
}
