/*
 * Keeps a device in touch with the heartbeat endpoint by POSTing a JSON snapshot from the caller's
 * delegate and feeding every answer through ApplyAnswer, which adjusts the interval and long-poll
 * length, tracks revisions and fires the public callbacks. A repeating timer calls ScheduledBeat.
 * Beat then loops between plain pulse rounds and held wait rounds for as long as the caller wants
 * waiting and the server offers it. A separate chain of one-shot timers runs a key poll that sends
 * extra pulses until the subscription revision reports a ready key. The _sending flag stops Beat
 * and the key poll from sending at the same time. _cancelGeneration lets CancelWait abort a held
 * request and end the loop, and wait rounds that the server seems to ignore suspend waiting for a
 * while.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Cydatra.Core
{
    // Клиент /app/v1/heartbeat.
    //
    //   1. пульс: POST раз в intervalS.
    //   2. ожидание: тот же POST с ?wait=longPollS&since=subRev — сервер держит
    //      запрос, пока rev подписки не сменится, и отвечает тем же телом.
    public sealed class HeartbeatClient
    {
        /// <summary>
        /// Pulse period used until an answer carries intervalS; ClampInterval keeps server values
        /// within 30..1800 s.
        /// </summary>
        public const int DefaultIntervalSeconds = 120;
        public const int MinIntervalSeconds = 30;
        public const int MaxIntervalSeconds = 1800;
        /// <summary>
        /// Bounds for ClampLongPoll: a server value of 2 becomes 5, 300 becomes 120, and 0 or less
        /// means no waiting.
        /// </summary>
        public const int MinLongPollSeconds = 5;
        public const int MaxLongPollSeconds = 120;
        // запас ко времени, на которое сервер держит ответ
        public const int WaitGraceSeconds = 10;
        /// <summary>
        /// Three strikes in a row in NoteWaitRound suspend waiting for WaitSuspendMs, which is
        /// 300000 ms, so five minutes.
        /// </summary>
        public const int WaitStrikesBeforeSuspend = 3;
        /// <summary>
        /// A wait round answered in under 1000 ms counts as quick; five quick rounds in a row end
        /// Beat's loop so a server that answers at once does not make it spin.
        /// </summary>
        public const int QuickWaitRoundMs = 1000;
        public const int MaxQuickWaitRounds = 5;
        public const int WaitSuspendMs = 300000;
        /// <summary>
        /// SendWait raises the host's ServicePoint connection limit to at least this, because a
        /// held wait request keeps one connection busy for up to the whole wait.
        /// </summary>
        public const int WaitConnectionLimit = 4;
        /// <summary>
        /// TidyPreview cuts longer previews to 119 characters plus an ellipsis.
        /// </summary>
        public const int PreviewMaxChars = 120;

        /// <summary>
        /// Lock for the revision, wait, timer and key-poll fields; callbacks and most log writes
        /// run after it is released.
        /// </summary>
        private readonly object _sync = new object();
        private readonly string _endpoint;
        private readonly string _appTag;
        /// <summary>
        /// Called once per pulse or wait round; if it throws or returns null, that round fails
        /// without sending.
        /// </summary>
        private readonly Func<PulseSnapshot> _snapshot;

        private string _deviceId = string.Empty;
        private string _clientToken;
        private System.Threading.Timer _timer;
        /// <summary>
        /// True while a pulse or wait request is out; Beat returns at once when it is set, and
        /// KeyPollTick idles.
        /// </summary>
        private bool _sending;

        private int _intervalSeconds = DefaultIntervalSeconds;
        // последняя rev, озвученная ответом; null — ещё не знаем (старый сервер
        // или ни одного ответа).
        private int? _subRev;
        // последняя rev журнала квестов; со старым сервером — null.
        private int? _questRev;
        // rev нашей записи обхода; null — ответ ещё не пришел или записи нет.
        private string _bypassRev;
        private bool _trialOffer = true;
        private bool _trialOfferHeard;

        // сколько держать ожидание; 0 — не ждём
        private int _longPollSeconds;
        // запрос, отданный на ожидание; по нему CancelWait прерывает его отдельно
        private HttpWebRequest _waitRequest;
        /// <summary>
        /// Incremented by CancelWait; Beat captures it at the start, and a mismatch ends the loop
        /// and stops SendWait from registering a new request.
        /// </summary>
        private int _cancelGeneration;
        /// <summary>
        /// Consecutive wait rounds judged as strikes; reset by any good round and when the
        /// suspension trips.
        /// </summary>
        private int _waitStrikes;
        /// <summary>
        /// TickCount at which a wait suspension ends; compared by signed subtraction so a TickCount
        /// wrap still works.
        /// </summary>
        private int? _waitSuspendedUntilTick;
        /// <summary>
        /// Set only by a PulseRound that got an answer; _havePulseTick tells "never" apart from a
        /// tick value of zero.
        /// </summary>
        private int _lastPulseTick;
        private bool _havePulseTick;
        /// <summary>
        /// The current key-poll session and its pending one-shot timer; stale ticks spot themselves
        /// with ReferenceEquals against _keyPoll and exit.
        /// </summary>
        private KeyPollSession _keyPoll;
        private IDisposable _keyPollTimer;

        /// <summary>
        /// Callbacks run on the timer or thread-pool thread that received the answer; ApplyAnswer
        /// catches their exceptions.
        /// </summary>
        public Action<bool> OnDebugLogChanged;
        public Action<CoreLogMode?, int?> OnCoreLogLevers;
        public Action<HeartbeatUpdateFlag> OnUpdateFlag;
        public Action<HeartbeatNotices> OnNotices;
        public Action<IList<ServiceNotice>> OnServiceNotices;
        public Action<IList<BroadcastNotice>, bool> OnBroadcastNotices;
        /// <summary>
        /// Passed through as is to BroadcastNotice.ParseList while broadcasts are parsed.
        /// </summary>
        public Func<string, bool> BroadcastUrlAllowed;
        public Action<SupportGate> OnSupportGate;
        public Action<int> OnSubscriptionRevision;
        public Action<int> OnQuestRevChanged;
        public Action<string> OnBypassRev;
        public Action<bool> OnTrialOffer;
        /// <summary>
        /// Asked before each round; if it is unset or throws, that counts as not wanting to wait.
        /// </summary>
        public Func<bool> WaitWanted;

        /// <summary>
        /// Replaceable clock for pulse and key-poll timing; wait timing and the suspension use
        /// Environment.TickCount directly.
        /// </summary>
        internal Func<int> Ticks = () => Environment.TickCount;
        /// <summary>
        /// Takes a delay in ms and a callback and returns a handle that cancels the pending tick
        /// when disposed.
        /// </summary>
        internal Func<int, Action, IDisposable> KeyPollTimerFactory = DefaultKeyPollTimer;

        static HeartbeatClient()
        {
            // Runs once, before the first instance or static member of this class is used.
            SecureTransport.Ensure();
        }

        /// <summary>
        /// A plain property: setting it directly neither arms nor stops timers; SetEnabled does
        /// both.
        /// </summary>
        public bool Enabled { get; set; }
        public int SentCount { get; private set; }
        public bool DebugLogAllowed { get; private set; }
        public int IntervalSeconds { get { return _intervalSeconds; } }
        public int LongPollSeconds { get { lock (_sync) { return _longPollSeconds; } } }
        public int? SubRev { get { lock (_sync) { return _subRev; } } }
        public int? QuestRev { get { lock (_sync) { return _questRev; } } }
        public string BypassRev { get { lock (_sync) { return _bypassRev; } } }
        public bool TrialOffer { get { lock (_sync) { return _trialOffer; } } }
        public bool TrialOfferHeard { get { lock (_sync) { return _trialOfferHeard; } } }
        /// <summary>
        /// Waiting needs three things: a positive longPollS from the server, a known subRev to send
        /// as since, and no active suspension. Reading it may clear a suspension that has expired.
        /// </summary>
        public bool WaitAvailable { get { lock (_sync) { return _longPollSeconds > 0 && _subRev != null && !SuspendedNoLock(); } } }
        public bool WaitSuspended { get { lock (_sync) { return SuspendedNoLock(); } } }
        public bool WaitInFlight { get { lock (_sync) { return _waitRequest != null; } } }
        public bool KeyPollActive { get { lock (_sync) { return _keyPoll != null; } } }

        public string DeviceId
        {
            get { return _deviceId; }
            // Null is stored as empty so Beat's IsNullOrEmpty check treats both as a missing id.
            set { _deviceId = value ?? string.Empty; }
        }

        public HeartbeatClient(string baseUrl, string appTag, Func<PulseSnapshot> snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");
            // Trailing slashes are trimmed so a base URL ending in "/" does not produce a double
            // slash before the path.
            _endpoint = (baseUrl ?? "https://api.example").TrimEnd('/') + "/app/v1/heartbeat";
            _appTag = appTag ?? string.Empty;
            _snapshot = snapshot;
            // Both start true, but nothing is sent until Start or Beat is called.
            Enabled = true;
            DebugLogAllowed = true;
        }

        /// <summary>
        /// Does nothing when the token is ordinally equal to the current one. Otherwise it clears
        /// both revisions and the strike and suspension state, so the first answer under the new
        /// token sets baselines without firing change callbacks. It then aborts any held wait and
        /// ends the key poll without re-arming.
        /// </summary>
        public void SetClientToken(string clientToken)
        {
            KeyPollSession poll;
            lock (_sync)
            {
                if (string.Equals(_clientToken, clientToken, StringComparison.Ordinal))
                    return;
                _clientToken = clientToken;
                _subRev = null;                 // токен новый — озвучим заново
                _questRev = null;
                _waitStrikes = 0;
                _waitSuspendedUntilTick = null;
                poll = _keyPoll;
            }
            CancelWait();
            StopKeyPoll(poll, "session", false);
        }

        /// <summary>
        /// Negative or null values become null; with null, WaitAvailable stays false until an
        /// answer supplies subRev.
        /// </summary>
        public void SetSubRevBaseline(int? rev)
        {
            lock (_sync)
                _subRev = (rev != null && rev.Value >= 0) ? rev : null;
        }

        /// <summary>
        /// The generation is bumped under the lock before the abort, so a Beat loop that reads it
        /// later breaks out. Abort runs outside the lock and makes the pending SendWait fail with a
        /// WebException, which it turns into null.
        /// </summary>
        public void CancelWait()
        {
            HttpWebRequest request;
            lock (_sync)
            {
                _cancelGeneration++;
                request = _waitRequest;
                _waitRequest = null;
            }
            if (request == null) return;
            try { request.Abort(); } catch (Exception) { }
        }

        /// <summary>
        /// Arms the periodic timer, then queues one Beat on the thread pool so the first pulse does
        /// not wait a full interval.
        /// </summary>
        public void Start()
        {
            if (!Enabled) return;
            Arm();
            ThreadPool.QueueUserWorkItem(delegate { Beat(); });
        }

        /// <summary>
        /// Disabling also runs Stop; enabling only re-arms the timer and sends nothing at once.
        /// </summary>
        public void SetEnabled(bool value)
        {
            Enabled = value;
            if (!value) { Stop(); return; }
            Arm();
        }

        /// <summary>
        /// Disposes the periodic timer, aborts a held wait and ends the key poll with "stopped"; a
        /// pulse already in flight runs to completion.
        /// </summary>
        public void Stop()
        {
            KeyPollSession poll;
            lock (_sync)
            {
                if (_timer != null) { _timer.Dispose(); _timer = null; }
                poll = _keyPoll;
            }
            CancelWait();
            StopKeyPoll(poll, "stopped", false);
        }

        public bool IsArmed { get { lock (_sync) { return _timer != null; } } }

        /// <summary>
        /// Replaces any existing timer; the first tick comes one full period later, e.g. 120 s
        /// gives 120000 ms. The lock is re-entrant, so StopKeyPoll can call this while it holds
        /// _sync.
        /// </summary>
        private void Arm()
        {
            lock (_sync)
            {
                if (!Enabled) return;
                if (_timer != null) _timer.Dispose();
                int period = _intervalSeconds * 1000;
                _timer = new System.Threading.Timer(delegate { ScheduledBeat(); }, null, period, period);
            }
        }

        // Таймерный обход: пока идет опрос ключа, пульс без ожидания не шлём.
        internal void ScheduledBeat()
        {
            // With no wait wanted, a key poll in progress already sends pulses, so this tick is
            // skipped.
            bool wait = WantWait();
            if (!wait && KeyPollActive) return;
            Beat(wait);
        }

        /// <summary>
        /// Refuses when disabled, when a poll already runs, when there is no token, or when
        /// KeyReady already holds for the known subRev; the first tick is due after 3000 ms.
        /// </summary>
        public bool StartKeyPoll(string reason)
        {
            string line;
            lock (_sync)
            {
                if (!Enabled || _keyPoll != null || string.IsNullOrEmpty(_clientToken)
                    || SubscriptionKeyPoll.KeyReady(_subRev))
                    return false;
                var session = new KeyPollSession(reason, Ticks());
                _keyPoll = session;
                ScheduleKeyPollNoLock(session, 3000);
                line = session.StartLine();
            }
            CoreLog.Write(line);
            return true;
        }

        private void KeyPollTick(KeyPollSession session)
        {
            try
            {
                string stop;
                string token = null;
                string hwid = null;
                bool send = false;
                lock (_sync)
                {
                    // A tick from a session that has since been stopped or replaced does nothing.
                    if (!ReferenceEquals(_keyPoll, session)) return;
                    // The one-shot timer has fired; each path below either schedules a new one or
                    // stops the session.
                    DisposeKeyPollTimerNoLock();
                    int now = Ticks();
                    // Disabling ends the poll with "stopped"; otherwise the session decides
                    // whether to stop before this beat.
                    stop = Enabled ? session.BeforeBeat(now, _subRev) : "stopped";
                    if (stop == null)
                    {
                        int sincePulse = MsSincePulse();
                        int delay;
                        // A send in progress or missing credentials: try again in 3000 ms, unless
                        // Idle reports a stop reason.
                        if (_sending || string.IsNullOrEmpty(_clientToken) || string.IsNullOrEmpty(_deviceId))
                        {
                            delay = session.Idle(now, 3000, out stop);
                        }
                        else if (sincePulse >= 0 && sincePulse < 3000)
                        {
                            // A pulse went out less than 3 s ago, so wait only for the rest: a
                            // pulse 1200 ms ago gives 1800 ms.
                            delay = session.Idle(now, 3000 - sincePulse, out stop);
                        }
                        else
                        {
                            // _sending is claimed under the same lock so Beat cannot start
                            // alongside; no timer is scheduled until the send finishes.
                            send = true;
                            delay = 0;
                            _sending = true;
                            token = _clientToken;
                            hwid = _deviceId;
                            session.NoteSent();
                        }
                        if (!send && stop == null)
                            ScheduleKeyPollNoLock(session, delay);
                    }
                }
                if (stop != null)
                {
                    StopKeyPoll(session, stop, true);
                    return;
                }
                if (!send) return;

                int httpStatus;
                int? retryAfterS;
                bool answered;
                bool delivered;
                try
                {
                    // The send runs outside the lock; the finally clears _sending even when
                    // PulseRound throws.
                    delivered = PulseRound(token, hwid, out httpStatus, out retryAfterS, out answered);
                }
                finally
                {
                    lock (_sync) { _sending = false; }
                }

                lock (_sync)
                {
                    // The session may have ended during the send, for example through NoteSubRev
                    // stopping it with "ready" while the answer was applied.
                    if (!ReferenceEquals(_keyPoll, session)) return;
                    int now = Ticks();
                    // The next delay comes from the session, after a delivered answer or after a
                    // failure with its HTTP status and Retry-After.
                    int delay = delivered
                        ? session.AfterDelivered(now, _subRev, answered, out stop)
                        : session.AfterFailed(now, httpStatus, retryAfterS, out stop);
                    if (stop == null)
                        ScheduleKeyPollNoLock(session, delay);
                }
                if (stop != null)
                    StopKeyPoll(session, stop, true);
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and ends the poll with "error", re-arming the
                // periodic timer.
                CoreLog.Write("key_poll_fail " + ex.GetType().Name + ": " + ex.Message);
                StopKeyPoll(session, "error", true);
            }
        }

        /// <summary>
        /// Ignores null and stale sessions. With rearm set and a periodic timer still present, the
        /// timer is recreated, so its period restarts from now.
        /// </summary>
        private void StopKeyPoll(KeyPollSession session, string result, bool rearm)
        {
            if (session == null) return;
            string line;
            lock (_sync)
            {
                if (!ReferenceEquals(_keyPoll, session)) return;
                _keyPoll = null;
                DisposeKeyPollTimerNoLock();
                line = session.StopLine(result, Ticks());
                if (rearm && _timer != null)
                    Arm();
            }
            CoreLog.Write(line);
        }

        /// <summary>
        /// The old timer is disposed first, so at most one key-poll tick is pending.
        /// </summary>
        private void ScheduleKeyPollNoLock(KeyPollSession session, int delayMs)
        {
            DisposeKeyPollTimerNoLock();
            _keyPollTimer = KeyPollTimerFactory(delayMs, () => KeyPollTick(session));
        }

        private void DisposeKeyPollTimerNoLock()
        {
            IDisposable timer = _keyPollTimer;
            _keyPollTimer = null;
            if (timer != null) timer.Dispose();
        }

        /// <summary>
        /// Infinite period makes the timer fire once.
        /// </summary>
        private static IDisposable DefaultKeyPollTimer(int delayMs, Action tick)
        {
            return new System.Threading.Timer(delegate { tick(); }, null, delayMs, Timeout.Infinite);
        }

        public void Beat() { Beat(WantWait()); }

        public void Beat(bool mayWait)
        {
            string token, hwid;
            int generation;
            lock (_sync)
            {
                // Returns when disabled or already sending, so a timer tick during a long wait is
                // dropped, not queued.
                if (!Enabled || _sending) return;
                token = _clientToken;
                hwid = _deviceId;
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(hwid)) return;
                // Captured together with _sending so a CancelWait from this point on is noticed.
                generation = _cancelGeneration;
                _sending = true;
            }
            try
            {
                bool wait = mayWait;
                int quickRounds = 0;
                int elapsedMs = 0;
                do
                {
                    bool ok;
                    // Each round picks a wait or a pulse again; a pulse is forced once the
                    // interval has passed since the last one.
                    if (NextRoundIsWait(wait, WaitAvailable, MsSincePulse(), _intervalSeconds * 1000))
                    {
                        ok = WaitRound(token, hwid, generation, out elapsedMs);
                        // Counts consecutive wait rounds under 1000 ms; a slower wait round or any
                        // pulse resets the count.
                        quickRounds = elapsedMs < QuickWaitRoundMs ? quickRounds + 1 : 0;
                    }
                    else
                    {
                        ok = PulseRound(token, hwid);
                        quickRounds = 0;
                    }
                    // The loop ends on a failed round, on disabling, or after MaxQuickWaitRounds
                    // quick rounds.
                    if (!ok || !Enabled || quickRounds >= MaxQuickWaitRounds) break;

                    // Looping goes on only while the caller still wants waiting and the server
                    // still offers it.
                    wait = WantWait();
                    if (!wait || !WaitAvailable) break;
                    lock (_sync)
                    {
                        // Cancel после этого чтения отменит запрос по его ссылке
                        // и прервет цикл на проверке поколения
                        if (generation != _cancelGeneration) break;
                        // Credentials are read again each round; the while condition ends the loop
                        // if either became empty.
                        token = _clientToken;
                        hwid = _deviceId;
                    }
                }
                while (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(hwid));
            }
            catch (Exception ex)
            {
                // WriteRepeat is given the key "heartbeat_fail" along with the message.
                CoreLog.WriteRepeat("heartbeat_fail", "heartbeat_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                lock (_sync) { _sending = false; }
            }
        }

        private bool PulseRound(string token, string hwid)
        {
            int httpStatus;
            int? retryAfterS;
            bool answered;
            return PulseRound(token, hwid, out httpStatus, out retryAfterS, out answered);
        }

        private bool PulseRound(string token, string hwid, out int httpStatus, out int? retryAfterS, out bool answered)
        {
            // The out values stay 0, null and false when the snapshot fails or the exception has
            // no status.
            httpStatus = 0;
            retryAfterS = null;
            answered = false;
            PulseSnapshot snapshot;
            try { snapshot = _snapshot(); }
            catch (Exception) { return false; }
            if (snapshot == null) return false;

            string json = SendPulse(BuildBody(snapshot), token, hwid, out httpStatus, out retryAfterS);
            if (json == null) return false;

            // Only a received answer updates the pulse tick that NextRoundIsWait and the key poll
            // measure from.
            lock (_sync) { _lastPulseTick = Ticks(); _havePulseTick = true; }
            SentCount++;
            // An empty or whitespace body still counts as delivered, but not as answered.
            answered = json.Trim().Length > 0;
            // The token the request was sent with goes along, so ApplyAnswer can tell an answer
            // from an earlier session.
            ApplyAnswer(json, true, token);
            return true;
        }

        private bool WaitRound(string token, string hwid, int generation, out int elapsedMs)
        {
            elapsedMs = 0;
            int since;
            int wait;
            lock (_sync)
            {
                // Without a known subRev or a positive long poll there is nothing to wait on;
                // returning false here records no strike.
                if (_subRev == null || _longPollSeconds <= 0) return false;
                since = _subRev.Value;
                wait = _longPollSeconds;
            }

            PulseSnapshot snapshot;
            try { snapshot = _snapshot(); }
            catch (Exception) { return false; }
            if (snapshot == null) return false;

            int started = Environment.TickCount;
            string json = SendWait(BuildBody(snapshot), token, hwid, wait, since, generation);
            // Elapsed time is clamped at zero in case TickCount wrapped during the wait.
            int spent = Environment.TickCount - started;
            if (spent < 0) spent = 0;
            elapsedMs = spent;
            // No answer, whether an error, a timeout or a CancelWait abort, counts as a strike.
            if (json == null) { NoteWaitRound(false, false, spent, wait); return false; }

            ApplyAnswer(json, false, token);
            int? now = SubRev;
            // The answer has already been applied, so SubRev now holds any new revision; a value
            // differing from since, or null, counts as changed.
            bool revChanged = now == null || now.Value != since;
            NoteWaitRound(true, revChanged, spent, wait);
            return true;
        }

        private bool WantWait()
        {
            Func<bool> wanted = WaitWanted;
            if (wanted == null) return false;
            try { return wanted(); }
            catch (Exception) { return false; }
        }

        // -1 — пульса еще не было; тогда следующий раунд — пульс
        private int MsSincePulse() { lock (_sync) { return _havePulseTick ? Math.Max(0, Ticks() - _lastPulseTick) : -1; } }

        /// <summary>
        /// A wait round only when waiting is wanted and available and a pulse has happened less
        /// than one interval ago. With a 120000 ms interval, 130000 ms since the last pulse forces
        /// a pulse, and -1 (no pulse yet) does too.
        /// </summary>
        public static bool NextRoundIsWait(bool waitWanted, bool waitAvailable, int msSincePulse, int intervalMs)
        {
            if (!waitWanted || !waitAvailable || msSincePulse < 0) return false;
            return msSincePulse < intervalMs;
        }

        /// <summary>
        /// The held time plus WaitGraceSeconds: 60 gives 70000 ms, 2 is clamped to 5 and gives
        /// 15000 ms, and 0 gives 0.
        /// </summary>
        public static int WaitTimeoutMs(int waitSeconds)
        {
            int wait = ClampLongPoll(waitSeconds);
            return wait <= 0 ? 0 : (wait + WaitGraceSeconds) * 1000;
        }

        /// <summary>
        /// Numbers use the invariant culture; a null endpoint leaves only the query, e.g.
        /// "?wait=60&amp;since=7".
        /// </summary>
        public static string BuildWaitUrl(string endpoint, int waitSeconds, int since)
        {
            return (endpoint ?? string.Empty)
                + "?wait=" + waitSeconds.ToString(CultureInfo.InvariantCulture)
                + "&since=" + since.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An answer in under half the wait looks like the server did not hold the request: for a
        /// 60 s wait, anything under 30000 ms.
        /// </summary>
        public static bool LooksIgnoredWait(int elapsedMs, int waitSeconds)
        {
            if (waitSeconds <= 0) return true;
            return elapsedMs < waitSeconds * 500;
        }

        /// <summary>
        /// A missing answer is always a strike, a changed revision never is, and an unchanged
        /// revision is one only if the answer came back too quickly.
        /// </summary>
        public static bool WaitRoundIsStrike(bool answered, bool revChanged, int elapsedMs, int waitSeconds)
        {
            if (!answered) return true;
            if (revChanged) return false;
            return LooksIgnoredWait(elapsedMs, waitSeconds);
        }

        /// <summary>
        /// A good round clears the strike count. The third strike in a row clears it as well and
        /// suspends waiting until TickCount + 300000.
        /// </summary>
        public void NoteWaitRound(bool answered, bool revChanged, int elapsedMs, int waitSeconds)
        {
            bool strike = WaitRoundIsStrike(answered, revChanged, elapsedMs, waitSeconds);
            bool tripped = false;
            lock (_sync)
            {
                if (!strike)
                {
                    _waitStrikes = 0;
                    return;
                }
                _waitStrikes++;
                if (_waitStrikes < WaitStrikesBeforeSuspend) return;
                _waitStrikes = 0;
                _waitSuspendedUntilTick = Environment.TickCount + WaitSuspendMs;
                tripped = true;
            }
            if (tripped)
                CoreLog.WriteRepeat("heartbeat_wait_off", "heartbeat_wait_off: сервер не держит ожидание, пауза " + (WaitSuspendMs / 1000).ToString(CultureInfo.InvariantCulture) + " с");
        }

        /// <summary>
        /// Signed subtraction works across a TickCount wrap; an expired suspension is cleared here,
        /// so callers must hold _sync.
        /// </summary>
        private bool SuspendedNoLock()
        {
            if (_waitSuspendedUntilTick == null) return false;
            if (Environment.TickCount - _waitSuspendedUntilTick.Value < 0)
                return true;
            _waitSuspendedUntilTick = null;
            return false;
        }

        /// <summary>
        /// The JSON is built by hand in a fixed field order, with numbers in the invariant culture.
        /// node and keyFp are left out when empty, free text goes through Json.Quote, and state and
        /// keySource are fixed words that need no escaping.
        /// </summary>
        public static string BuildBody(PulseSnapshot s)
        {
            var sb = new StringBuilder(256);
            sb.Append('{');
            sb.Append("\"state\":\"").Append(StateWire(s.State)).Append("\",");
            sb.Append("\"sinceS\":").Append(s.SinceSeconds.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"uptimeS\":").Append(s.UptimeSeconds.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"launchSeq\":").Append(s.LaunchSeq.ToString(CultureInfo.InvariantCulture)).Append(',');
            if (!string.IsNullOrEmpty(s.Node))
                sb.Append("\"node\":").Append(Json.Quote(s.Node)).Append(',');
            sb.Append("\"sessionUp\":").Append(s.SessionUpBytes.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"sessionDown\":").Append(s.SessionDownBytes.ToString(CultureInfo.InvariantCulture)).Append(',');
            if (!string.IsNullOrEmpty(s.KeyFingerprint))
                sb.Append("\"keyFp\":").Append(Json.Quote(s.KeyFingerprint)).Append(',');
            sb.Append("\"keySource\":\"").Append(SourceWire(s.KeySource)).Append('"');
            sb.Append('}');
            return sb.ToString();
        }

        // Отпечаток ключа доступа — первые 16 hex-символов SHA-256 от UTF-8
        // значения без крайних пробелов.
        public static string AccessKeyFingerprint(string key)
        {
            // Only surrounding whitespace is trimmed; an empty result returns empty without
            // hashing.
            string v = (key ?? string.Empty).Trim();
            if (v.Length == 0) return string.Empty;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(v));
                var hex = new StringBuilder(32);
                foreach (byte by in hash) hex.Append(by.ToString("x2"));
                // "x2" writes two lowercase hex digits per byte, so 16 characters cover the first
                // 8 bytes of the digest.
                return hex.ToString(0, 16);
            }
        }

        /// <summary>
        /// Any value other than the two named ones goes on the wire as "idle".
        /// </summary>
        private static string StateWire(PulseState state)
        {
            switch (state)
            {
                case PulseState.Connected: return "connected";
                case PulseState.Connecting: return "connecting";
                default: return "idle";
            }
        }

        /// <summary>
        /// Any value other than the two named ones goes on the wire as "none".
        /// </summary>
        private static string SourceWire(KeySource source)
        {
            switch (source)
            {
                case KeySource.Server: return "server";
                case KeySource.Manual: return "manual";
                default: return "none";
            }
        }

        // Возвращает тело ответа, либо null — ответ не получен.
        private string SendPulse(string body, string token, string hwid, out int httpStatus, out int? retryAfterS)
        {
            httpStatus = 0;
            retryAfterS = null;
            try
            {
                HttpWebRequest request = ApiHttp.CreateRequest(_endpoint);
                request.Method = "POST";
                request.ContentType = "application/json";
                // 15 s for the connection and for each read or write.
                request.Timeout = 15_000;
                request.ReadWriteTimeout = 15_000;
                ApplyCommonHeaders(request, token, hwid);

                byte[] payload = Encoding.UTF8.GetBytes(body);
                request.ContentLength = payload.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(payload, 0, payload.Length);

                // Through ReadAnswer, a 3xx or higher status also yields null, with httpStatus
                // set.
                return ReadAnswer(request, out httpStatus);
            }
            catch (WebException ex)
            {
                // Failures go to ApiBypassMonitor, and the status and Retry-After are pulled out
                // for the key poll. The error response is closed to release its connection.
                ApiBypassMonitor.NoteFailure(_endpoint, ex);
                httpStatus = ApiRetry.HttpStatusOf(ex);
                retryAfterS = SubscriptionActivation.RetryAfterOf(ex);
                var response = ex.Response;
                if (response != null)
                    try { response.Close(); } catch (Exception) { }
                return null;
            }
            catch (IOException)
            {
                // An IOException gives null without a status.
                return null;
            }
        }

        private string SendWait(string body, string token, string hwid,
            int waitSeconds, int since, int generation)
        {
            HttpWebRequest request = null;
            try
            {
                request = ApiHttp.CreateRequest(BuildWaitUrl(_endpoint, waitSeconds, since));
                request.Method = "POST";
                request.ContentType = "application/json";
                // The socket timeout is the hold time plus grace, so the server can keep the
                // request for the full wait.
                int msTimeout = WaitTimeoutMs(waitSeconds);
                request.Timeout = msTimeout;
                request.ReadWriteTimeout = msTimeout;
                ApplyCommonHeaders(request, token, hwid);
                try
                {
                    var point = request.ServicePoint;
                    if (point != null && point.ConnectionLimit < WaitConnectionLimit)
                        point.ConnectionLimit = WaitConnectionLimit;
                }
                catch (Exception) { }

                lock (_sync)
                {
                    // If CancelWait already ran, the request is never sent. Once registered,
                    // CancelWait can find it and abort it.
                    if (generation != _cancelGeneration) return null;
                    _waitRequest = request;
                }

                byte[] payload = Encoding.UTF8.GetBytes(body);
                request.ContentLength = payload.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(payload, 0, payload.Length);

                return ReadAnswer(request);
            }
            catch (WebException)
            {
                // An abort by CancelWait shows up here; unlike a pulse failure, it is not reported
                // to ApiBypassMonitor.
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            finally
            {
                // Cleared only if still registered; a CancelWait or a newer wait may already have
                // replaced it.
                if (request != null)
                    lock (_sync)
                        if (ReferenceEquals(_waitRequest, request)) _waitRequest = null;
            }
        }

        // Общие заголовки и для пульса, и для ожидания
        private void ApplyCommonHeaders(HttpWebRequest request, string token, string hwid)
        {
            // The app tag goes in the user agent and, when present, in its own header; the device
            // id and OS header are added, and the token is sent as a Bearer credential.
            request.UserAgent = _appTag;
            ((System.Collections.Specialized.NameValueCollection)request.Headers)["x-hwid"] = hwid;
            if (!string.IsNullOrEmpty(_appTag))
            {
                ((System.Collections.Specialized.NameValueCollection)request.Headers)["X-Ion-App"] = _appTag;
            }
            string osHeader = OsVersion.Header();
            if (osHeader.Length > 0)
                ((System.Collections.Specialized.NameValueCollection)request.Headers)["X-Ion-OS"] = osHeader;
            DeviceInfoHeaders.Apply(request);
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        }

        private string ReadAnswer(HttpWebRequest request)
        {
            int discard;
            return ReadAnswer(request, out discard);
        }

        private string ReadAnswer(HttpWebRequest request, out int httpStatus)
        {
            // Reaching a response counts as success for ApiBypassMonitor, whatever its status.
            using (HttpWebResponse response = ApiHttp.GetResponse(request))
            {
                ApiBypassMonitor.NoteSuccess(_endpoint);
                httpStatus = (int)response.StatusCode;
                if ((int)response.StatusCode >= 300) return null;

                using (Stream input = response.GetResponseStream())
                {
                    // A missing stream gives an empty string, which ApplyAnswer ignores.
                    if (input == null) return string.Empty;
                    using (var reader = new StreamReader(input, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
        }

        // Вызывается и руками — без сети и таймеров.
        public void ApplyServerLevers(string json) => ApplyAnswer(json, true);

        // null — вызов руками: считаем ответом текущей сессии.
        private bool AnsweredForCurrentSession(string answeredFor)
        {
            if (answeredFor == null) return true;
            // False when the token has changed since the request was sent.
            lock (_sync)
                return string.Equals(_clientToken, answeredFor, StringComparison.Ordinal);
        }

        internal void ApplyAnswer(string json, bool fromPulse)
            => ApplyAnswer(json, fromPulse, null);

        internal void ApplyAnswer(string json, bool fromPulse, string answeredFor)
        {
            // An empty answer changes nothing. Any parse or handler exception below is swallowed
            // by the outer catch, and the remaining steps are skipped.
            if (string.IsNullOrEmpty(json)) return;

            try
            {
                var obj = Json.ParseObject(json);
                if (obj == null) return;

                // A missing or zero intervalS is ignored; other values are clamped (10 becomes 30,
                // 3600 becomes 1800), and a change re-arms the timer from now.
                int interval = Json.GetInt(obj, "intervalS", 0);
                if (interval > 0)
                {
                    int clamped = ClampInterval(interval);
                    if (clamped != _intervalSeconds)
                    {
                        _intervalSeconds = clamped;
                        Arm();
                    }
                }

                // Only a real JSON bool is taken; other types leave the current value unchanged.
                if (obj.TryGetValue("debugLog", out object debug) && debug is bool)
                {
                    DebugLogAllowed = (bool)debug;
                    try { if (OnDebugLogChanged != null) OnDebugLogChanged(DebugLogAllowed); }
                    catch { }
                }

                // When coreLog or coreLogRate is missing, a pulse answer resets it to Redacted or
                // the default rate, while a wait answer leaves it unchanged.
                CoreLogMode? mode = obj.TryGetValue("coreLog", out object modeO) && modeO != null
                    ? CoreLogLevers.ParseMode(modeO)
                    : (fromPulse ? (CoreLogMode?)CoreLogMode.Redacted : null);
                int? rate = obj.TryGetValue("coreLogRate", out object rateO) && rateO != null
                    ? CoreLogLevers.ParseRate(rateO)
                    : (fromPulse ? CoreLogLevers.RateDefault : (int?)null);
                if (mode != null || rate != null)
                {
                    try { if (OnCoreLogLevers != null) OnCoreLogLevers(mode, rate); }
                    catch { }
                }

                int waitSeconds = ParseLongPollSeconds(obj);
                // A pulse answer always sets the long poll, and a missing field turns waiting off.
                // A wait answer only updates it with a positive value.
                if (fromPulse || waitSeconds > 0)
                {
                    lock (_sync) { _longPollSeconds = waitSeconds; }
                }

                int? rev = ParseSubRev(obj);
                if (rev != null) NoteSubRev(rev.Value);

                int? questRev = ParseQuestRev(obj);
                if (questRev != null) NoteQuestRev(questRev.Value);

                string bypassRevAnswer = ParseBypassRev(obj);
                if (bypassRevAnswer != null) NoteBypassRev(bypassRevAnswer);

                bool? trialOfferAnswer = ParseTrialOffer(obj);
                if (trialOfferAnswer != null) NoteTrialOffer(trialOfferAnswer.Value);

                var broadcastHandler = OnBroadcastNotices;
                // When the answer belongs to an earlier token, broadcasts are logged and skipped,
                // but every other field has already been applied.
                if (broadcastHandler != null && !AnsweredForCurrentSession(answeredFor))
                {
                    CoreLog.Write("broadcast: ответ прежней сессии — рассылки не разбираю");
                }
                else if (broadcastHandler != null)
                {
                    try
                    {
                        List<BroadcastNotice> broadcasts = BroadcastNotice.ParseList(obj, BroadcastUrlAllowed);
                        // A pulse answer calls the handler even with an empty list, passing
                        // fromPulse; a wait answer only calls it when something was parsed.
                        if (broadcasts.Count > 0 || fromPulse)
                            broadcastHandler(broadcasts, fromPulse);
                    }
                    catch (Exception) { }
                }

                HeartbeatNotices nt = ParseNotices(obj);
                if (nt != null)
                {
                    var noticesHandler = OnNotices;
                    if (noticesHandler != null)
                    {
                        try { noticesHandler(nt); }
                        catch (Exception) { }
                    }
                }

                List<ServiceNotice> services = ServiceNotices.Parse(obj);
                if (services != null)
                {
                    var servicesHandler = OnServiceNotices;
                    if (servicesHandler != null)
                    {
                        try { servicesHandler(services); }
                        catch (Exception) { }
                    }
                }

                SupportGate gate = SupportGate.Parse(obj);
                if (gate != null)
                {
                    var gateHandler = OnSupportGate;
                    if (gateHandler != null)
                    {
                        try { gateHandler(gate); }
                        catch (Exception) { }
                    }
                }

                // The update handler is not wrapped on its own; an exception from it reaches the
                // outer catch, and as this is the last step nothing is skipped.
                HeartbeatUpdateFlag flag = ParseUpdateFlag(obj);
                if (flag != null)
                {
                    var updateHandler = OnUpdateFlag;
                    if (updateHandler != null)
                        updateHandler(flag);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A negative subRev is treated as absent.
        /// </summary>
        public static int? ParseSubRev(Dictionary<string, object> obj)
        {
            int? rev = Json.GetNullableInt(obj, "subRev");
            return rev != null && rev.Value >= 0 ? rev : null;
        }

        public static int? ParseQuestRev(Dictionary<string, object> obj)
        {
            int? rev = Json.GetNullableInt(obj, "questRev");
            return rev != null && rev.Value >= 0 ? rev : null;
        }

        /// <summary>
        /// Takes a trimmed value of 1..64 characters with no whitespace or control characters
        /// inside; " ab c " trims to "ab c" and is rejected for its inner space. Null means the
        /// revision is left unchanged.
        /// </summary>
        public static string ParseBypassRev(Dictionary<string, object> obj)
        {
            string raw = Json.GetString(obj, "bypassRev");
            if (raw == null) return null;
            string v = raw.Trim();
            if (v.Length == 0 || v.Length > 64) return null;
            foreach (char ch in v)
                if (char.IsWhiteSpace(ch) || char.IsControl(ch)) return null;
            return v;
        }

        public static bool? ParseTrialOffer(Dictionary<string, object> obj)
            => Json.GetNullableBool(obj, "trialOffer");

        /// <summary>
        /// A value from 1 to 4 becomes 5, a value over 120 becomes 120, and zero, negative or
        /// missing becomes 0.
        /// </summary>
        public static int ParseLongPollSeconds(Dictionary<string, object> obj)
        {
            int? v = Json.GetNullableInt(obj, "longPollS");
            return v != null && v.Value > 0 ? ClampLongPoll(v.Value) : 0;
        }

        public static int ClampLongPoll(int seconds)
        {
            if (seconds <= 0) return 0;
            if (seconds < MinLongPollSeconds) return MinLongPollSeconds;
            return seconds <= MaxLongPollSeconds ? seconds : MaxLongPollSeconds;
        }

        /// <summary>
        /// The first revision seen only sets the baseline; the callback and log fire only when a
        /// known revision changes. Any key poll ends with "ready" once KeyReady holds, and
        /// StopKeyPoll ignores the null case.
        /// </summary>
        private void NoteSubRev(int rev)
        {
            bool changed;
            int? previous;
            KeyPollSession ready = null;
            lock (_sync)
            {
                previous = _subRev;
                changed = previous != null && previous.Value != rev;
                _subRev = rev;
                if (_keyPoll != null && SubscriptionKeyPoll.KeyReady(rev))
                    ready = _keyPoll;
            }
            StopKeyPoll(ready, "ready", true);
            if (!changed) return;
            CoreLog.Write("heartbeat_sub_rev " + previous.Value.ToString(CultureInfo.InvariantCulture) + " -> " + rev.ToString(CultureInfo.InvariantCulture));
            Action<int> handler = OnSubscriptionRevision;
            if (handler == null) return;
            try { handler(rev); } catch (Exception) { }
        }

        /// <summary>
        /// Works like NoteSubRev: the first value only sets the baseline and a later change fires
        /// the callback.
        /// </summary>
        private void NoteQuestRev(int rev)
        {
            bool changed;
            int? previous;
            lock (_sync)
            {
                previous = _questRev;
                changed = previous != null && previous.Value != rev;
                _questRev = rev;
            }
            if (!changed) return;
            CoreLog.Write("heartbeat_quest_rev " + previous.Value.ToString(CultureInfo.InvariantCulture)
                          + " -> " + rev.ToString(CultureInfo.InvariantCulture));
            Action<int> handler = OnQuestRevChanged;
            if (handler == null) return;
            try { handler(rev); } catch (Exception) { }
        }

        /// <summary>
        /// Any new value, the first one included, is logged with "-" for a missing previous value,
        /// and fires the callback; a repeated value does nothing.
        /// </summary>
        private void NoteBypassRev(string rev)
        {
            string previous;
            lock (_sync)
            {
                previous = _bypassRev;
                if (string.Equals(previous, rev, StringComparison.Ordinal)) return;
                _bypassRev = rev;
            }
            CoreLog.Write("heartbeat_bypass_rev " + (previous ?? "-") + " -> " + rev);
            Action<string> handler = OnBypassRev;
            if (handler == null) return;
            try { handler(rev); } catch (Exception) { }
        }

        /// <summary>
        /// The first answer always fires the handler, even when it matches the default true; later
        /// answers fire it only on a change. The log line is written only on a change.
        /// </summary>
        private void NoteTrialOffer(bool offer)
        {
            bool changed;
            lock (_sync)
            {
                bool first = !_trialOfferHeard;
                _trialOfferHeard = true;
                changed = _trialOffer != offer;
                if (!first && !changed) return;
                _trialOffer = offer;
            }
            if (changed)
                CoreLog.Write("heartbeat_trial_offer " + (offer ? "1" : "0"));
            Action<bool> handler = OnTrialOffer;
            if (handler == null) return;
            try { handler(offer); } catch (Exception) { }
        }

        /// <summary>
        /// Needs an "update" object with a non-blank version, which is trimmed; mandatory defaults
        /// to false.
        /// </summary>
        public static HeartbeatUpdateFlag ParseUpdateFlag(Dictionary<string, object> obj)
        {
            if (obj == null || !obj.TryGetValue("update", out object raw))
                return null;
            if (!(raw is Dictionary<string, object> u)) return null;
            string version = Json.GetString(u, "version");
            if (version == null || version.Trim().Length == 0) return null;
            return new HeartbeatUpdateFlag
            {
                Version = version.Trim(),
                Mandatory = Json.GetBool(u, "mandatory", false)
            };
        }

        // Ответ без supportUnread и без offerPending — уведомлений нет, null.
        public static HeartbeatNotices ParseNotices(Dictionary<string, object> obj)
        {
            if (obj == null) return null;
            // A negative unread count, a message id of zero or less, and a blank campaign id are
            // all treated as absent.
            int? unread = Json.GetNullableInt(obj, "supportUnread");
            if (unread != null && unread.Value < 0) unread = null;
            int? msgId = Json.GetNullableInt(obj, "supportLastMessageId");
            if (msgId != null && msgId.Value <= 0) msgId = null;
            string preview = TidyPreview(Json.GetString(obj, "supportPreview"));
            bool offerPending = Json.GetBool(obj, "offerPending", false);
            string campaign = Json.GetString(obj, "offerCampaignId"); if (campaign != null) { campaign = campaign.Trim(); if (campaign.Length == 0) campaign = null; }
            if (unread == null && !offerPending) return null;
            return new HeartbeatNotices
            {
                SupportUnread = unread,
                SupportLastMessageId = msgId,
                SupportPreview = preview,
                OfferPending = offerPending,
                OfferCampaignId = campaign
            };
        }

        /// <summary>
        /// Runs of whitespace collapse to one space and the ends are trimmed. A 200-character
        /// result is cut to 119 characters, trimmed of any trailing space, and ends with "…", so it
        /// never exceeds 120.
        /// </summary>
        public static string TidyPreview(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string squashed = Regex.Replace(raw, @"\s+", " ").Trim();
            if (squashed.Length == 0) return null;
            return squashed.Length <= PreviewMaxChars
                ? squashed
                : squashed.Substring(0, PreviewMaxChars - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Callers pass only positive values, so 0 never needs its own case here.
        /// </summary>
        private static int ClampInterval(int seconds)
        {
            if (seconds < MinIntervalSeconds) return MinIntervalSeconds;
            return seconds <= MaxIntervalSeconds ? seconds : MaxIntervalSeconds;
        }
    }
}
