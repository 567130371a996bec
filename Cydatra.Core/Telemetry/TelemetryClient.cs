/*
 * Turns raw diagnostic events into cleaned, size-bounded records, holds them in an in-memory list,
 * moves them into a disk outbox once storage is configured and a context is bound, and posts them
 * in batches to one endpoint. Two locks share the work: _sync guards every field, and _storageSync
 * serializes calls into the outbox; wherever both are held, _storageSync is taken first. Only one
 * send task runs at a time; calls that arrive while it runs are folded into it through _flushAgain
 * and _flushForce. Delivered record ids are remembered in a bounded window, and SendReportNow uses
 * that window to confirm delivery.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cydatra.Core
{
    /// <summary>
    /// Телеметрия: события ставятся в очередь в памяти, переносятся в дисковую очередь
    /// (ITelemetryOutbox) и уходят на бэкенд пачками по Flush, по таймеру и при выходе.
    ///
    /// Чьи события — решает контекст: SetClientToken привязывает очередь к владельцу
    /// (аккаунт или «anonymous») и его токену, SuspendContext оставляет очередь в памяти
    /// и ничего не отправляет, пока владелец не станет известен. Смена эпохи согласия
    /// (выключение отчётов) и отключение Enabled выбрасывают всё, что накоплено до того.
    /// app_log без пометки «вручную» ставится в очередь только при разрешённом
    /// отладочном журнале.
    ///
    /// Ответ сервера: 2xx — пачка подтверждена и удаляется; 429/503 — пауза по Retry-After
    /// (сохраняется в очереди на диске); 400/413/422 — пачка отбрасывается как неверная
    /// (413 сначала делит пачку); прочее и сбой сети — повтор позже с нарастающей паузой.
    /// </summary>
    public sealed class TelemetryClient : IDisposable
    {
        /// <summary>
        /// Appended to the base URL after its trailing slashes are trimmed, so a base that ends in
        /// "/" never yields a double slash before the path.
        /// </summary>
        private const string EventsPath = "/app/v1/telemetry";
        private const string ReportEventType = "diagnostic_report";
        /// <summary>
        /// Type of the synthetic event built by QueueDropSummary. It is lowercase letters and
        /// underscores, so it passes ValidType.
        /// </summary>
        private const string DropSummaryType = "telemetry_drop";

        /// <summary>
        /// Used as both the connect timeout and the read/write timeout of one HTTP request in
        /// HttpSend.
        /// </summary>
        private const int SendTimeoutMs = 20000;
        /// <summary>
        /// How long SendReportNow blocks the caller while waiting for the send loop.
        /// </summary>
        private const int ReportWaitMs = 30000;
        /// <summary>
        /// Timer period, and also the delay before the first tick.
        /// </summary>
        private const int FlushIntervalMs = 60000;
        /// <summary>
        /// Starting value of _batchLimit, restored after every 2xx reply. A 413 reply lowers the
        /// limit.
        /// </summary>
        private const int MaxBatchEvents = 100;
        /// <summary>
        /// Budget in UTF-8 bytes for a whole request body, envelope included. TakeBatch still takes
        /// the first record even when that record alone is larger.
        /// </summary>
        private const int MaxBatchBytes = 256 * 1024;
        /// <summary>
        /// Cap on batches per SendPending call. At the default limit this is at most 50 × 100 =
        /// 5000 events per pass.
        /// </summary>
        private const int MaxLoopBatches = 50;
        /// <summary>
        /// Memory caps enforced by TrimMemoryLocked. The byte cap is measured in RamBytes
        /// estimates, not real allocation.
        /// </summary>
        private const int MaxMemoryEvents = 2000;
        private const int MaxMemoryBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Compared with the memory count plus the last known disk count, so the answer can lag
        /// until the next Load refreshes _storedPending.
        /// </summary>
        private const int BulkBacklogEvents = 1500;
        /// <summary>
        /// Size of the FIFO window of delivered ids. A report confirmed after more than this many
        /// later deliveries would no longer be found.
        /// </summary>
        private const int RememberDelivered = 1000;

        private const int MaxTypeChars = 64;
        private const int MaxMessageChars = 2000;
        private const int MaxDataKeys = 48;
        private const int MaxKeyChars = 64;
        private const int MaxValueChars = 512;
        private const int MaxTailChars = 12000;
        // Запись дисковой очереди не больше 32 КБ вместе с заголовками: событию — 24 КБ.
        private const int MaxEventBytes = 24 * 1024;
        /// <summary>
        /// Length to which FitBudget cuts every longer data value before it touches the core log
        /// tail.
        /// </summary>
        private const int ShortValueChars = 128;
        private const int MaxHeaderValueChars = 256;
        private const int MaxHeaders = 8;
        /// <summary>
        /// Texts longer than this, or nested deeper than MaxJsonDepth, are refused by BoundedJson
        /// before any parsing.
        /// </summary>
        private const int MaxJsonChars = 64 * 1024;
        private const int MaxJsonDepth = 16;

        /// <summary>
        /// Failure n uses entry min(n, 5) − 1. The first failure waits 30 s, the third waits 120 s,
        /// and the fifth and every later one waits 15 min.
        /// </summary>
        private static readonly int[] BackoffMs = { 30000, 60000, 120000, 300000, 900000 };
        /// <summary>
        /// Used for a 429 or 503 reply whose Retry-After is missing, unparsable or not positive.
        /// </summary>
        private static readonly TimeSpan DefaultPause = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Only these names may be stored with a record or copied from it. Matching is
        /// case-insensitive.
        /// </summary>
        private static readonly string[] StoredHeaderNames = { "x-hwid", "X-Ion-App", "X-Ion-OS", "User-Agent" };

        private readonly string _endpoint;
        private readonly string _appTag;
        private readonly TelemetrySend _send;
        private readonly Func<DateTime> _now;
        /// <summary>
        /// _sync guards all mutable fields; _storageSync serializes outbox calls so that appends,
        /// loads, acknowledgements and disposal never overlap.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _storageSync = new object();
        /// <summary>
        /// Records not yet on disk: records added before storage is ready or while the context is
        /// suspended, plus records the disk refused. List order is insertion order, which
        /// TrimMemoryLocked relies on for "oldest first".
        /// </summary>
        private readonly List<TelemetryStoredEvent> _memory = new List<TelemetryStoredEvent>();
        /// <summary>
        /// Losses of records that never reached disk, by reason and class. They feed
        /// DiagnosticsStatus and the drop summary.
        /// </summary>
        private readonly TelemetryDropCounters _memoryDrops = new TelemetryDropCounters();
        /// <summary>
        /// Cancelled only in Dispose. HttpSend registers on it to abort a request that is in
        /// flight.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly Timer _timer;

        private string _deviceId;
        private bool _enabled = true;
        private bool _debugAllowed = true;
        /// <summary>
        /// Both epochs are passed unchanged to ITelemetryOutbox.Configure on every reconfiguration.
        /// </summary>
        private string _debugEpoch;
        private string _consentEpoch;
        private string _token;
        /// <summary>
        /// "anonymous", "account:…" or null after sign-out. Snapshotted by ConfigureStorage as the
        /// outbox scope.
        /// </summary>
        private string _ownerScope;
        /// <summary>
        /// False until SetClientToken and again after SuspendContext. While false, nothing is
        /// persisted and SendPending stops with outcome "suspended".
        /// </summary>
        private bool _contextBound;
        private ITelemetryOutbox _outbox;
        /// <summary>
        /// Ready means the outbox was configured successfully while enabled. Failed means Configure
        /// returned false or threw. Both can be false while configuration is still running.
        /// </summary>
        private bool _storageReady;
        private bool _storageFailed;
        /// <summary>
        /// Scope the outbox was last configured with. SetClientToken compares the incoming scope
        /// with it to decide whether the outbox needs reconfiguring.
        /// </summary>
        private string _storageScope;
        /// <summary>
        /// Mirror of the disk queue length. It is set exactly on each Load and adjusted by
        /// PersistMemory and Remove in between.
        /// </summary>
        private int _storedPending;
        /// <summary>
        /// Server-requested pause kept in memory. It is used alone when there is no ready outbox,
        /// and together with the outbox copy otherwise.
        /// </summary>
        private DateTime _memoryPauseUntil = DateTime.MinValue;
        /// <summary>
        /// Earliest time of the next non-forced send after a failure. A forced send ignores it.
        /// </summary>
        private DateTime _retryNotBefore = DateTime.MinValue;
        private int _failures;
        private int _batchLimit = MaxBatchEvents;
        /// <summary>
        /// High-water marks of cumulative drop totals already reported. A summary is queued only
        /// when one of the totals rises above its mark.
        /// </summary>
        private long _reportedStoredDrops;
        private long _reportedMemoryDrops;
        /// <summary>
        /// The running send task. While it runs, _flushAgain asks it for one more round, and
        /// _flushForce carries the force flag into that round.
        /// </summary>
        private Task _flushTask;
        private bool _flushAgain;
        private bool _flushForce;
        /// <summary>
        /// Set while a PersistMemory work item is queued, so a burst of enqueues schedules one pool
        /// item instead of one each.
        /// </summary>
        private bool _persistScheduled;
        /// <summary>
        /// _delivered answers lookups; _deliveredOrder remembers insertion order so the oldest id
        /// can be evicted once the window is full.
        /// </summary>
        private readonly Queue<string> _deliveredOrder = new Queue<string>();
        private readonly HashSet<string> _delivered = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Short word describing the last send attempt, such as "ok", "backoff", "paused",
        /// "network" or "http_503". It is shown in DiagnosticsStatus.
        /// </summary>
        private string _lastOutcome = "none";
        private bool _disposed;

        /// <summary>
        /// Uses the real HTTP sender and the UTC system clock.
        /// </summary>
        public TelemetryClient(string baseUrl, string deviceId, string appTag)
            : this(baseUrl, deviceId, appTag, null, null)
        {
        }

        /// <summary>
        /// Sender and clock can be injected. Null for either falls back to HttpSend and
        /// DateTime.UtcNow.
        /// </summary>
        internal TelemetryClient(string baseUrl, string deviceId, string appTag, TelemetrySend send, Func<DateTime> now)
        {
            // An empty or null baseUrl falls back to BillingApi.DefaultBaseUrl.
            _endpoint = (string.IsNullOrEmpty(baseUrl) ? BillingApi.DefaultBaseUrl : baseUrl).TrimEnd('/') + EventsPath;
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _now = now ?? (() => DateTime.UtcNow);
            _send = send ?? HttpSend;
            // The timer runs from construction until Dispose, independent of storage or context
            // state.
            _timer = new Timer(OnTimer, null, FlushIntervalMs, FlushIntervalMs);
        }

        /// <summary>Отчёты включены. Выключение выбрасывает очередь; включение начинает новую.</summary>
        public bool Enabled
        {
            get { lock (_sync) return _enabled; }
            set
            {
                lock (_sync)
                {
                    // Setting the current value is a no-op and does not reconfigure storage.
                    if (_enabled == value) return;
                    _enabled = value;
                    if (!value)
                    {
                        // Only memory is cleared here. The disk queue learns of the change when
                        // ConfigureStorage passes enabled=false to Configure.
                        _memory.Clear();
                    }
                }
                // Reconfiguration runs on a pool thread after the lock is released. Observe keeps
                // a failure of that task from going unobserved.
                Observe(ReconfigureStorageAsync());
            }
        }

        /// <summary>Идентификатор устройства для x-hwid новых событий и отправки.</summary>
        public string DeviceId
        {
            get { lock (_sync) return _deviceId; }
            // Null becomes empty. Records already queued keep the x-hwid they captured at enqueue;
            // only new records and the WireHeaders fallback use the new value.
            set { lock (_sync) _deviceId = value ?? string.Empty; }
        }

        /// <summary>Отладочный журнал (app_log) разрешён к отправке.</summary>
        public bool DebugLogAllowed
        {
            get { lock (_sync) return _debugAllowed; }
            set
            {
                lock (_sync)
                {
                    // Unlike Enabled, there is no early return, so every set reconfigures storage
                    // even when the value is unchanged.
                    _debugAllowed = value;
                    // Removes only non-manual app_log lines from memory. Manual lines stay.
                    if (!value) DropQueuedDebugLog();
                }
                Observe(ReconfigureStorageAsync());
            }
        }

        /// <summary>Очередь разрослась: поток строк журнала ядра стоит придержать.</summary>
        public bool BulkBacklogged
        {
            get { lock (_sync) return _memory.Count + _storedPending >= BulkBacklogEvents; }
        }

        /// <summary>Строка состояния для журнала: включено ли, чья очередь, где хранится,
        /// сколько ждёт и сколько потеряно.</summary>
        public string DiagnosticsStatus
        {
            // Fields are copied under _sync first. Outbox reads and PauseUntil run after the lock
            // is released, because PauseUntil takes _sync itself and outbox calls may throw.
            get
            {
                ITelemetryOutbox outbox;
                var text = new StringBuilder(256);
                DateTime now = _now();
                lock (_sync)
                {
                    outbox = _outbox;
                    text.Append("enabled=").Append(_enabled ? "1" : "0");
                    // "suspended" when no context is bound, "signed_out" when bound with a null
                    // scope, and "bound" otherwise.
                    text.Append(" context=").Append(_contextBound ? (_ownerScope == null ? "signed_out" : "bound") : "suspended");
                    text.Append(" storage=").Append(StorageWord());
                    text.Append(" queued=").Append(_memory.Count.ToString(CultureInfo.InvariantCulture));
                    text.Append(" stored=").Append(_storedPending.ToString(CultureInfo.InvariantCulture));
                    text.Append(" debug=").Append(_debugAllowed ? "1" : "0");
                    text.Append(" ram_dropped=").Append(_memoryDrops.Total.ToString(CultureInfo.InvariantCulture));
                    text.Append(" last=").Append(_lastOutcome);
                    if (_retryNotBefore > now)
                    {
                        // Seconds are truncated toward zero: 89.9 s left is shown as 89.
                        text.Append(" retry_in_s=").Append(((int)(_retryNotBefore - now).TotalSeconds).ToString(CultureInfo.InvariantCulture));
                    }
                }
                DateTime pause = PauseUntil();
                if (pause > now)
                {
                    text.Append(" paused_s=").Append(((int)(pause - now).TotalSeconds).ToString(CultureInfo.InvariantCulture));
                }
                if (outbox != null)
                {
                    // A throw from any outbox read appends storage_read=fail. Parts already
                    // appended before the throw stay in the text.
                    try
                    {
                        text.Append(" dropped=").Append(outbox.Dropped.ToString(CultureInfo.InvariantCulture));
                        text.Append(" bytes=").Append(outbox.OccupiedBytes.ToString(CultureInfo.InvariantCulture));
                        text.Append(' ').Append(outbox.DropCounts.Summary());
                    }
                    catch (Exception)
                    {
                        text.Append(" storage_read=fail");
                    }
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// The shorter overloads pass null for the parts they do not take.
        /// </summary>
        public void Track(string type, string level)
        {
            Track(type, level, null, null, null);
        }

        public void Track(string type, string level, string message)
        {
            Track(type, level, message, null, null);
        }

        public void Track(string type, string level, string message, Dictionary<string, string> data)
        {
            Track(type, level, message, data, null);
        }

        /// <summary>Событие с данными и хвостом журнала ядра.</summary>
        public void Track(string type, string level, string message, Dictionary<string, string> data, string coreLogTail)
        {
            // The data dictionary is copied, so later changes by the caller do not reach the
            // queued event. The timestamp is taken now, not at send time. This path goes through
            // Enqueue, so the debug-log filter applies.
            Enqueue(new TelemetryEvent
            {
                TsUtc = _now(),
                Type = type,
                Level = level,
                Message = message,
                Data = data == null ? null : new Dictionary<string, string>(data),
                CoreLogTail = coreLogTail,
            });
        }

        /// <summary>Строка журнала, которую пользователь отправляет сам: уходит и без
        /// разрешения отладочного журнала. true — строка поставлена в очередь.</summary>
        public bool TrackManualLog(string line)
        {
            // Returns false for an empty line. It also returns false when EnqueueCore refuses the
            // event: client disabled or disposed, event invalid, or record trimmed out at once.
            if (string.IsNullOrEmpty(line)) return false;
            // Calls EnqueueCore directly, skipping the debug filter in Enqueue. Manual=true also
            // keeps the line through DropQueuedDebugLog and IsUnwantedDebugLog.
            return EnqueueCore(new TelemetryEvent
            {
                TsUtc = _now(),
                Type = TelemetryEventTypes.AppLog,
                Level = "info",
                Message = line,
                Manual = true,
            }) != null;
        }

        /// <summary>Готовое событие в очередь.</summary>
        public void Enqueue(TelemetryEvent telemetryEvent)
        {
            if (telemetryEvent == null) return;
            // The filter runs before Sanitize and compares the raw Type exactly. DebugLogAllowed
            // takes _sync on its own.
            if (telemetryEvent.Type == TelemetryEventTypes.AppLog && !telemetryEvent.Manual && !DebugLogAllowed) return;
            EnqueueCore(telemetryEvent);
        }

        /// <summary>Отправка накопленного в фоне; задача завершается, когда очередь
        /// отправлена или отправка отложена (нет сети, пауза сервера, нет владельца).</summary>
        public Task Flush()
        {
            // Not forced, so a pending failure backoff makes the task finish at once with outcome
            // "backoff".
            return StartSend(false);
        }

        /// <summary>Отправка при выходе: одна попытка и без паузы после прошлых сбоев,
        /// не дольше timeoutMs. true — отправка завершилась за это время.</summary>
        public bool FlushBlocking(int timeoutMs)
        {
            // When a send is already running, this returns that task and marks the next round as
            // forced.
            Task task = StartSend(true);
            try
            {
                // A negative timeout is clamped to 0, which only checks whether the task has
                // already completed.
                return task.Wait(timeoutMs < 0 ? 0 : timeoutMs);
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>Отчёт, который пользователь отправляет сам (например, журнал по просьбе
        /// поддержки): ставится первым и отправляется сразу, с ожиданием ответа сервера.</summary>
        public ReportResult SendReportNow(string kind, string message, Dictionary<string, string> data)
        {
            bool bound;
            lock (_sync)
            {
                // Checks run in order and each gives its own user text: disabled or disposed, then
                // no bound context, then a server pause.
                if (_disposed || !_enabled)
                {
                    return ReportResult.Failed("Включите «Отчёты об ошибках» в настройках и повторите отправку.");
                }
                bound = _contextBound;
            }
            if (!bound)
            {
                return ReportResult.Failed("Программа ещё не готова отправить отчёт. Повторите отправку через минуту.");
            }
            string paused = PauseText();
            if (paused != null) return ReportResult.Failed(paused);

            // The caller's dictionary is copied. Any "kind" entry in it is overwritten, with
            // "logs" used when kind is empty.
            var fields = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);
            fields["kind"] = string.IsNullOrEmpty(kind) ? ReportKinds.Logs : kind;
            // Marked Manual, so TierOf places it in the Evidence tier regardless of its type.
            TelemetryStoredEvent record = EnqueueCore(new TelemetryEvent
            {
                TsUtc = _now(),
                Type = ReportEventType,
                Level = "info",
                Message = string.IsNullOrEmpty(message) ? fields["kind"] : message,
                Data = fields,
                Manual = true,
            });
            // Null when the report was refused by EnqueueCore or trimmed out of memory right after
            // being added.
            if (record == null)
            {
                return ReportResult.Failed("Отчёт не удалось подготовить. Повторите отправку позже.");
            }
            try
            {
                // Forced, so a failure backoff does not block it, although a server pause does. A
                // send already running absorbs this request as an extra round.
                StartSend(true).Wait(ReportWaitMs);
            }
            catch (AggregateException)
            {
                // Итог решает подтверждение ниже.
            }
            bool delivered;
            // Delivery is proven only by the id reaching _delivered, which Settle fills on a 2xx
            // reply.
            lock (_sync) delivered = _delivered.Contains(record.Id);
            if (delivered) return ReportResult.Sent();
            // Checks for a pause again, so a 429 or 503 received during this very send is reported
            // as a pause.
            return ReportResult.Failed(PauseText()
                ?? "Отчёт не отправлен: нет связи с сервером. Он уйдёт сам, когда связь появится, или повторите отправку позже.");
        }

        /// <summary>Привязывает очередь к владельцу и его токену и разрешает отправку.
        /// scope: «anonymous», «account:…» или null после выхода из аккаунта.</summary>
        public Task SetClientToken(string token, string scope)
        {
            bool scopeChanged;
            lock (_sync)
            {
                // An empty token is stored as null, and WireHeaders then adds no Authorization
                // header.
                _token = string.IsNullOrEmpty(token) ? null : token;
                // The outbox needs reconfiguring only when one exists and the scope differs from
                // the one it was last configured with.
                scopeChanged = _outbox != null && !string.Equals(_storageScope, scope, StringComparison.Ordinal);
                _ownerScope = scope;
                _contextBound = true;
            }
            // Without a scope change, binding may still have unblocked persistence, so memory is
            // moved to disk. No send is started here; the timer or Flush does that.
            return scopeChanged ? ReconfigureStorageAsync() : Task.Run(() => PersistMemory());
        }

        /// <summary>Подключает дисковую очередь владельца scope. interrupted — прошлая
        /// привязка не завершилась, сохранённому состоянию верить нельзя.</summary>
        public Task InitializeStorageAsync(ITelemetryOutbox outbox, string ownerScope, bool interrupted)
        {
            if (outbox == null) throw new ArgumentNullException("outbox");
            ITelemetryOutbox previous = null;
            lock (_sync)
            {
                // After Dispose, the returned task is already complete and the outbox is not
                // attached.
                if (_disposed) return Task.FromResult(false);
                if (_outbox != null && !ReferenceEquals(_outbox, outbox)) previous = _outbox;
                _outbox = outbox;
                // Until ConfigureStorage finishes, LoadPending, PauseUntil and persistence ignore
                // the new outbox.
                _storageReady = false;
                _ownerScope = ownerScope;
            }
            return Task.Run(delegate
            {
                if (previous != null)
                {
                    // The replaced outbox is disposed on a pool thread, outside both locks.
                    try { previous.Dispose(); } catch (Exception) { }
                }
                ConfigureStorage(interrupted);
                PersistMemory();
                // Sends at once only when memory or disk already holds something.
                if (HasPending()) StartSend(false);
            });
        }

        /// <summary>Эпоха согласия на отчёты. Новая эпоха отменяет всё, что собрано до неё.</summary>
        public Task ApplyConsentEpoch(string epoch)
        {
            lock (_sync)
            {
                // The same epoch only triggers persistence. Epochs are compared ordinally, and a
                // null epoch equals null.
                if (string.Equals(_consentEpoch, epoch, StringComparison.Ordinal)) return Task.Run(() => PersistMemory());
                // The first epoch seen keeps what was collected before it. Any later change clears
                // memory; the disk side learns the new epoch through Configure.
                if (_consentEpoch != null) _memory.Clear();
                _consentEpoch = epoch;
            }
            return ReconfigureStorageAsync();
        }

        /// <summary>Разрешение отладочного журнала и его эпоха; запрет выбрасывает уже
        /// собранные строки.</summary>
        public Task ApplyDebugPolicy(bool allowed, string epoch)
        {
            lock (_sync)
            {
                _debugAllowed = allowed;
                _debugEpoch = epoch;
                // The policy is applied to the disk queue through the reconfiguration below, which
                // passes both the flag and the epoch.
                if (!allowed) DropQueuedDebugLog();
            }
            return ReconfigureStorageAsync();
        }

        /// <summary>Владелец неизвестен: очередь остаётся в памяти, отправки нет до SetClientToken.</summary>
        public void SuspendContext()
        {
            lock (_sync)
            {
                // Memory is kept. With the context unbound, SchedulePersistLocked and
                // PersistMemory both return early, and sends stop with "suspended".
                _contextBound = false;
                _token = null;
            }
        }

        public void Dispose()
        {
            ITelemetryOutbox outbox;
            lock (_sync)
            {
                // A second call returns here.
                if (_disposed) return;
            }
            try
            {
                // Stopped first, so no timer tick starts a new send during shutdown.
                _timer.Dispose();
            }
            catch (Exception)
            {
            }
            // Что не успело уйти, остаётся на диске до следующего запуска.
            PersistMemory();
            lock (_sync)
            {
                _disposed = true;
                outbox = _outbox;
                _outbox = null;
                _storageReady = false;
            }
            try
            {
                // Aborts an HTTP request in flight through the registration in HttpSend. That send
                // then ends with status 0.
                _cancel.Cancel();
            }
            catch (Exception)
            {
            }
            if (outbox != null)
            {
                // Taking _storageSync makes disposal wait for any persistence, load or
                // acknowledgement still using the outbox.
                lock (_storageSync)
                {
                    try { outbox.Dispose(); } catch (Exception) { }
                }
            }
        }

        // ---------- формат событий (общий с дисковой очередью) ----------

        /// <summary>Строка похожа на JSON-объект разумного размера и глубины; только после
        /// этой проверки её можно отдавать разбору.</summary>
        public static bool BoundedJson(string text)
        {
            // A single scan with no parsing. It accepts only text that starts with '{', closes
            // that object exactly once, and has nothing but whitespace after it.
            if (string.IsNullOrEmpty(text) || text.Length > MaxJsonChars) return false;
            int depth = 0;
            bool inString = false;
            bool escape = false;
            bool started = false;
            bool closed = false;
            foreach (char c in text)
            {
                if (inString)
                {
                    // The character after a backslash is skipped, so \" does not end the string. A
                    // raw control character inside a string rejects the text.
                    if (escape) escape = false;
                    else if (c == '\\') escape = true;
                    else if (c == '"') inString = false;
                    else if (c < 0x20) return false;
                    continue;
                }
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n') continue;
                // Any non-whitespace character after the top-level object has closed rejects the
                // text.
                if (closed) return false;
                if (!started)
                {
                    if (c != '{') return false;
                    started = true;
                }
                switch (c)
                {
                    case '"':
                        inString = true;
                        break;
                    case '{':
                    case '[':
                        // One counter covers both bracket kinds. The check bounds nesting depth
                        // and does not pair '[' with ']'. For {"a":[1]} the depth goes 1, 2, 1, 0.
                        if (++depth > MaxJsonDepth) return false;
                        break;
                    case '}':
                    case ']':
                        if (--depth < 0) return false;
                        if (depth == 0) closed = true;
                        break;
                }
            }
            // Unterminated strings and unclosed objects end with inString true or a nonzero depth,
            // and are refused.
            return started && closed && !inString && depth == 0;
        }

        /// <summary>Класс события для учёта потерь: критическое, обычное или нераспознанное.</summary>
        public static TelemetryDropClass DropClass(TelemetryEvent telemetryEvent)
        {
            // Null events and events whose type fails ValidType count as Unknown.
            if (telemetryEvent == null || !ValidType(telemetryEvent.Type)) return TelemetryDropClass.Unknown;
            return TelemetryStoredEvent.IsCritical(telemetryEvent.Type) ? TelemetryDropClass.Critical : TelemetryDropClass.Standard;
        }

        /// <summary>Очищенная копия события: тип по образцу, уровень из известных, тексты
        /// без управляющих знаков и в пределах длины, резервные хосты скрыты, в хвосте
        /// журнала ядра замаскированы публичные адреса. null — событие негодно.</summary>
        public static TelemetryEvent Sanitize(TelemetryEvent telemetryEvent)
        {
            if (telemetryEvent == null) return null;
            // The type is trimmed before validation, so " app_log " is accepted as "app_log".
            string type = telemetryEvent.Type == null ? null : telemetryEvent.Type.Trim();
            if (!ValidType(type)) return null;
            Dictionary<string, string> data = null;
            if (telemetryEvent.Data != null)
            {
                data = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> pair in telemetryEvent.Data)
                {
                    // The cap counts only accepted keys; invalid keys are skipped without using a
                    // slot. Which keys survive depends on the source dictionary's enumeration
                    // order.
                    if (data.Count >= MaxDataKeys) break;
                    if (!ValidKey(pair.Key)) continue;
                    // A null value becomes an empty string. Values are flattened to one line and
                    // capped at 512 characters before host redaction.
                    data[pair.Key] = Redact(CleanLine(pair.Value ?? string.Empty, MaxValueChars));
                }
            }
            string tail = null;
            if (!string.IsNullOrEmpty(telemetryEvent.CoreLogTail))
            {
                // CleanBlock removes \r and other control characters but keeps \n and \t. Then
                // addresses are anonymized and hosts redacted, and only then is the length cut.
                tail = BackendEndpoints.RedactHosts(CoreLogTailRedactor.Anonymize(CleanBlock(telemetryEvent.CoreLogTail)));
                if (tail.Length > MaxTailChars) tail = KeepEnd(tail, MaxTailChars);
            }
            DateTime ts = telemetryEvent.TsUtc;
            // Local times are converted to UTC. Unspecified times are taken to be UTC already, so
            // SerializeEvent does not shift them.
            if (ts.Kind == DateTimeKind.Local) ts = ts.ToUniversalTime();
            else if (ts.Kind == DateTimeKind.Unspecified) ts = DateTime.SpecifyKind(ts, DateTimeKind.Utc);
            var clean = new TelemetryEvent
            {
                TsUtc = ts,
                Type = type,
                Level = NormalizeLevel(telemetryEvent.Level),
                Message = telemetryEvent.Message == null ? null : Redact(CleanLine(telemetryEvent.Message, MaxMessageChars)),
                Data = data,
                CoreLogTail = tail,
                Manual = telemetryEvent.Manual,
            };
            // Runs last, because the size check measures the serialized cleaned event.
            FitBudget(clean);
            return clean;
        }

        // Слишком крупное событие ужимается: сначала длинные значения данных, затем хвост
        // журнала ядра (остаются последние строки), в крайнем случае хвост выбрасывается.
        private static void FitBudget(TelemetryEvent clean)
        {
            // Example: a 30000-byte serialized event gives excess 30000 − 24576 = 5424.
            int excess = Encoding.UTF8.GetByteCount(SerializeEvent(clean)) - MaxEventBytes;
            if (excess <= 0) return;
            if (clean.Data != null)
            {
                // The keys are copied to a list first, because the dictionary is written while
                // iterating. Message and type are not shortened here; Sanitize has already capped
                // them.
                foreach (string key in clean.Data.Keys.ToList())
                {
                    string value = clean.Data[key];
                    if (value.Length > ShortValueChars) clean.Data[key] = TrimSurrogate(value.Substring(0, ShortValueChars));
                }
                excess = Encoding.UTF8.GetByteCount(SerializeEvent(clean)) - MaxEventBytes;
                if (excess <= 0) return;
            }
            for (int round = 0; round < 4 && clean.CoreLogTail != null; round++)
            {
                string tail = clean.CoreLogTail;
                // Average UTF-8 bytes per character, at least 1. An all-ASCII tail gives 1.0, so
                // 5424 excess bytes means 5424 characters to cut.
                double perChar = Math.Max(1.0, (double)Encoding.UTF8.GetByteCount(tail) / Math.Max(1, tail.Length));
                // Example: a 12000-character ASCII tail with excess 5424 keeps 12000 − 5424 − 16 =
                // 6560. KeepEnd may then move forward to the next line start and cut a little
                // more.
                int keep = tail.Length - (int)Math.Ceiling(excess / perChar) - 16;
                // A tail that would keep 256 characters or fewer is dropped entirely.
                clean.CoreLogTail = keep > 256 ? KeepEnd(tail, keep) : null;
                excess = Encoding.UTF8.GetByteCount(SerializeEvent(clean)) - MaxEventBytes;
                if (excess <= 0) return;
            }
            // After four rounds the tail is dropped even if the event still exceeds the budget.
            clean.CoreLogTail = null;
        }

        /// <summary>Можно ли сохранить и отправить заголовок: только заголовки личности
        /// клиента (x-hwid, X-Ion-App, X-Ion-OS, User-Agent) с печатным ASCII-значением.
        /// Токены и куки на диск не попадают.</summary>
        public static bool SafeHeader(string name, string value)
        {
            // Value length is capped at 256 and must be non-empty. Names are matched
            // case-insensitively against StoredHeaderNames.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value) || value.Length > MaxHeaderValueChars) return false;
            bool known = false;
            foreach (string allowed in StoredHeaderNames)
            {
                if (string.Equals(allowed, name, StringComparison.OrdinalIgnoreCase))
                {
                    known = true;
                    break;
                }
            }
            if (!known) return false;
            foreach (char c in value)
            {
                // Only printable ASCII from 0x20 to 0x7e is accepted, so CR, LF and any non-ASCII
                // character reject the value.
                if (c < 0x20 || c > 0x7e) return false;
            }
            return true;
        }

        /// <summary>Только безопасные заголовки (SafeHeader), не больше восьми.</summary>
        public static Dictionary<string, string> SafeHeaders(IDictionary<string, string> headers)
        {
            // The result dictionary is case-insensitive, so "X-HWID" and "x-hwid" collapse into
            // one entry, with the later one winning.
            var safe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (headers == null) return safe;
            foreach (KeyValuePair<string, string> pair in headers)
            {
                if (safe.Count >= MaxHeaders) break;
                if (SafeHeader(pair.Key, pair.Value)) safe[pair.Key] = pair.Value;
            }
            return safe;
        }

        /// <summary>JSON события: ts, type, level, message, data, core_log_tail.</summary>
        public static string SerializeEvent(TelemetryEvent telemetryEvent)
        {
            // Fields are always written in the same order. The output is used for storage, for
            // size estimates in FitBudget and EnqueueCore, and inside WireItem.
            if (telemetryEvent == null) return "null";
            var json = new StringBuilder(256);
            // Events that passed Sanitize already carry UTC kind, so ToUniversalTime leaves them
            // unchanged. "O" is the round-trip format.
            json.Append("{\"ts\":").Append(Json.Quote(telemetryEvent.TsUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
            json.Append(",\"type\":").Append(Json.Quote(telemetryEvent.Type ?? string.Empty));
            // A null level is written as "info". A null message, data or tail is written as JSON
            // null.
            json.Append(",\"level\":").Append(Json.Quote(telemetryEvent.Level ?? "info"));
            json.Append(",\"message\":").Append(telemetryEvent.Message == null ? "null" : Json.Quote(telemetryEvent.Message));
            json.Append(",\"data\":");
            if (telemetryEvent.Data == null)
            {
                json.Append("null");
            }
            else
            {
                json.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, string> pair in telemetryEvent.Data)
                {
                    if (!first) json.Append(',');
                    first = false;
                    // Pairs are written in the dictionary's enumeration order, with null keys and
                    // values written as empty strings.
                    json.Append(Json.Quote(pair.Key ?? string.Empty)).Append(':').Append(Json.Quote(pair.Value ?? string.Empty));
                }
                json.Append('}');
            }
            json.Append(",\"core_log_tail\":").Append(telemetryEvent.CoreLogTail == null ? "null" : Json.Quote(telemetryEvent.CoreLogTail));
            return json.Append('}').ToString();
        }

        /// <summary>Событие из разобранного JSON (SerializeEvent), проверенное как Sanitize;
        /// null — запись испорчена.</summary>
        public static TelemetryEvent ParseStoredEvent(Dictionary<string, object> stored)
        {
            if (stored == null) return null;
            string type = Json.GetString(stored, "type");
            // The type is checked before anything else, so a broken record is refused without
            // further work.
            if (!ValidType(type)) return null;
            DateTime ts;
            // RoundtripKind keeps the kind given by the text, for example UTC for a trailing Z.
            // Unspecified results are then taken as UTC below.
            if (!DateTime.TryParse(Json.GetString(stored, "ts"), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out ts))
            {
                return null;
            }
            Dictionary<string, string> data = null;
            object rawData;
            if (stored.TryGetValue("data", out rawData) && rawData != null)
            {
                var map = rawData as Dictionary<string, object>;
                // Stricter than Sanitize: more than 48 keys, a non-object data field, or any
                // non-string value rejects the whole record instead of trimming it.
                if (map == null || map.Count > MaxDataKeys) return null;
                data = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> pair in map)
                {
                    var text = pair.Value as string;
                    if (text == null) return null;
                    data[pair.Key] = text;
                }
            }
            // The restored event goes through Sanitize again, so stored records meet the same
            // limits as new ones.
            return Sanitize(new TelemetryEvent
            {
                TsUtc = ts.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(ts, DateTimeKind.Utc) : ts.ToUniversalTime(),
                Type = type,
                Level = Json.GetString(stored, "level"),
                Message = Json.GetString(stored, "message"),
                Data = data,
                CoreLogTail = Json.GetString(stored, "core_log_tail"),
            });
        }

        // ---------- очередь ----------

        private TelemetryStoredEvent EnqueueCore(TelemetryEvent telemetryEvent)
        {
            // Sanitizing happens outside the lock, because it serializes the event and can be
            // costly.
            TelemetryEvent clean = Sanitize(telemetryEvent);
            lock (_sync)
            {
                // A disabled or disposed client refuses the event without counting it as a drop.
                if (_disposed || !_enabled) return null;
                if (clean == null)
                {
                    // The class comes from the raw event, so an untyped event is counted as
                    // Unknown.
                    _memoryDrops.Add(TelemetryDropReason.Invalid, DropClass(telemetryEvent));
                    return null;
                }
                var record = new TelemetryStoredEvent
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CreatedUtc = _now(),
                    Event = clean,
                    Headers = SnapshotHeadersLocked(),
                };
                // Rough memory estimate: two bytes per UTF-16 character plus 256 bytes of
                // overhead. A 1000-character JSON gives 2256.
                record.RamBytes = 256 + 2 * SerializeEvent(clean).Length;
                _memory.Add(record);
                TrimMemoryLocked();
                SchedulePersistLocked();
                // Null when trimming removed the new record itself. This happens, for example,
                // when every older record is critical and the new one is not.
                return _memory.Contains(record) ? record : null;
            }
        }

        private Dictionary<string, string> SnapshotHeadersLocked()
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An empty device id or app tag adds no header. All values pass through SafeHeaders,
            // so any value that fails SafeHeader is left out.
            if (_deviceId.Length > 0) headers["x-hwid"] = _deviceId;
            if (_appTag.Length > 0) headers["X-Ion-App"] = _appTag;
            string os = SafeOsHeader();
            if (os.Length > 0) headers["X-Ion-OS"] = os;
            return SafeHeaders(headers);
        }

        // Очередь в памяти ограничена: сначала уходят самые старые обычные события.
        private void TrimMemoryLocked()
        {
            // The byte total is recomputed on every call from the RamBytes estimates.
            int bytes = _memory.Sum(item => item.RamBytes);
            // The byte condition requires more than one record, so a single oversized record is
            // never removed for size alone.
            while (_memory.Count > MaxMemoryEvents || (bytes > MaxMemoryBytes && _memory.Count > 1))
            {
                // Takes the first non-critical record, which is the oldest one because of list
                // order. Only when every record is critical does the oldest critical one go.
                int index = _memory.FindIndex(item => !item.Critical);
                if (index < 0) index = 0;
                TelemetryStoredEvent victim = _memory[index];
                _memory.RemoveAt(index);
                bytes -= victim.RamBytes;
                // Removed drop summaries are not counted, so losing a summary does not itself
                // cause a new summary.
                if (!victim.IsDropSummary) _memoryDrops.Add(TelemetryDropReason.Capacity, DropClass(victim.Event));
            }
        }

        private void DropQueuedDebugLog()
        {
            _memory.RemoveAll(item => item.Event != null && item.Event.Type == TelemetryEventTypes.AppLog && !item.Event.Manual);
        }

        private void SchedulePersistLocked()
        {
            // One work item at a time. Persisting also needs an outbox, ready storage and a bound
            // context.
            if (_persistScheduled || _outbox == null || !_storageReady || !_contextBound) return;
            _persistScheduled = true;
            try
            {
                ThreadPool.QueueUserWorkItem(delegate { PersistMemory(); });
            }
            catch (Exception)
            {
                // If queueing the work item throws, the flag is reset so the next enqueue can try
                // again.
                _persistScheduled = false;
            }
        }

        // Переносит очередь из памяти на диск. Не принятое диском (сбой записи) остаётся
        // в памяти и уходит оттуда напрямую.
        private void PersistMemory()
        {
            // Holding _storageSync for the whole copy means a second pass waits and then snapshots
            // memory after this pass has removed its records. Without that, the same records could
            // be appended twice.
            lock (_storageSync)
            {
                ITelemetryOutbox outbox;
                List<TelemetryStoredEvent> batch;
                string owner;
                lock (_sync)
                {
                    // The flag is cleared first, so records enqueued during the write schedule
                    // another pass.
                    _persistScheduled = false;
                    // Storage must also be ready: while ConfigureStorage runs, or after it fails,
                    // records stay in memory.
                    if (_outbox == null || !_storageReady || !_contextBound || _memory.Count == 0) return;
                    outbox = _outbox;
                    // Every record in the batch is stamped with the owner derived from the
                    // configured scope, not from the scope currently requested.
                    owner = TelemetryStoredEvent.Scope(_storageScope);
                    batch = new List<TelemetryStoredEvent>(_memory);
                }
                var done = new HashSet<string>(StringComparer.Ordinal);
                int stored = 0;
                foreach (TelemetryStoredEvent record in batch)
                {
                    record.Owner = owner;
                    bool appended;
                    try
                    {
                        appended = outbox.Append(record);
                    }
                    catch (Exception)
                    {
                        appended = false;
                    }
                    if (appended) stored++;
                    // A record leaves memory when the disk took it, or when it is flagged
                    // RejectionCounted, or when it is a debug line that is no longer allowed.
                    // Anything else stays and can be sent from memory.
                    if (appended || record.RejectionCounted || IsUnwantedDebugLog(record)) done.Add(record.Id);
                }
                lock (_sync)
                {
                    // Only the ids handled here are removed. Records enqueued during the write
                    // stay in memory.
                    _memory.RemoveAll(item => done.Contains(item.Id));
                    _storedPending += stored;
                }
            }
        }

        private bool IsUnwantedDebugLog(TelemetryStoredEvent record)
        {
            lock (_sync)
            {
                // Reads the current flag, so a policy change during a persist pass takes effect
                // for the remaining records.
                return !_debugAllowed && record.Event != null
                    && record.Event.Type == TelemetryEventTypes.AppLog && !record.Event.Manual;
            }
        }

        private Task ReconfigureStorageAsync()
        {
            return Task.Run(delegate
            {
                // Configures first, so that persistence afterwards sees up-to-date readiness and
                // scope.
                ConfigureStorage(false);
                PersistMemory();
            });
        }

        private void ConfigureStorage(bool invalidate)
        {
            lock (_storageSync)
            {
                ITelemetryOutbox outbox;
                string scope;
                bool enabled;
                bool debug;
                string debugEpoch;
                string consentEpoch;
                lock (_sync)
                {
                    // The configuration is snapshotted under _sync. Configure and Load then run
                    // outside _sync but under _storageSync.
                    if (_disposed || _outbox == null) return;
                    outbox = _outbox;
                    scope = _ownerScope;
                    enabled = _enabled;
                    debug = _debugAllowed;
                    debugEpoch = _debugEpoch;
                    consentEpoch = _consentEpoch;
                }
                bool ok;
                try
                {
                    // Both a false return and an exception mark storage as failed below.
                    ok = outbox.Configure(scope, enabled, debug, invalidate, debugEpoch, consentEpoch);
                }
                catch (Exception)
                {
                    ok = false;
                }
                int stored = 0;
                // The disk count is loaded only when enabled. A disabled outbox reports 0 pending.
                if (ok && enabled)
                {
                    try
                    {
                        stored = outbox.Load().Count;
                    }
                    catch (Exception)
                    {
                        stored = 0;
                    }
                }
                lock (_sync)
                {
                    // If InitializeStorageAsync replaced the outbox meanwhile, this result is
                    // stale and is dropped.
                    if (!ReferenceEquals(_outbox, outbox)) return;
                    _storageReady = ok && enabled;
                    _storageFailed = !ok;
                    // The scope is recorded even when configuration failed, so SetClientToken does
                    // not reconfigure again for the same scope.
                    _storageScope = scope;
                    _storedPending = stored;
                }
            }
        }

        private bool HasPending()
        {
            lock (_sync) return _memory.Count > 0 || _storedPending > 0;
        }

        // ---------- отправка ----------

        private Task StartSend(bool force)
        {
            lock (_sync)
            {
                // After Dispose, the caller gets an already completed task and nothing is sent.
                if (_disposed) return Task.FromResult(false);
                if (_flushTask != null && !_flushTask.IsCompleted)
                {
                    // A concurrent caller receives the running task. Its request, and its force
                    // flag if set, are served by another round of that task.
                    _flushAgain = true;
                    if (force) _flushForce = true;
                    return _flushTask;
                }
                _flushAgain = false;
                _flushForce = false;
                _flushTask = Task.Run(() => SendLoop(force));
                return _flushTask;
            }
        }

        private void SendLoop(bool force)
        {
            // At most three rounds per task. A request arriving during the third round is left for
            // the next StartSend or timer tick.
            for (int round = 0; round < 3; round++)
            {
                try
                {
                    SendPending(force);
                }
                catch (Exception ex)
                {
                    // Exceptions are recorded as the outcome "error_" followed by the exception
                    // type name, and the loop still goes on to check for another round.
                    lock (_sync) _lastOutcome = "error_" + ex.GetType().Name;
                }
                lock (_sync)
                {
                    if (!_flushAgain || _disposed) return;
                    _flushAgain = false;
                    // The next round is forced only if some caller asked for a forced send during
                    // this round.
                    force = _flushForce;
                    _flushForce = false;
                }
            }
        }

        private void SendPending(bool force)
        {
            for (int sent = 0; sent < MaxLoopBatches; sent++)
            {
                string token;
                string deviceId;
                DateTime now = _now();
                lock (_sync)
                {
                    if (_disposed || !_enabled) return;
                    if (!_contextBound)
                    {
                        _lastOutcome = "suspended";
                        return;
                    }
                    // Forcing skips only the failure backoff. The server pause below is honoured
                    // even for forced sends.
                    if (!force && _retryNotBefore > now)
                    {
                        _lastOutcome = "backoff";
                        return;
                    }
                    token = _token;
                    deviceId = _deviceId;
                }
                // PauseUntil takes _sync itself, so it is called after the lock is released.
                if (PauseUntil() > now)
                {
                    lock (_sync) _lastOutcome = "paused";
                    return;
                }
                // Memory is persisted first, so fresh records go out from disk, and a drop summary
                // is queued so it can ride in this batch.
                PersistMemory();
                QueueDropSummary();

                HashSet<string> fromMemory;
                List<TelemetryStoredEvent> pending = LoadPending(out fromMemory);
                if (pending.Count == 0)
                {
                    // "ok" is set only when this call sent at least one batch; otherwise the
                    // previous outcome is kept.
                    if (sent > 0) lock (_sync) _lastOutcome = "ok";
                    return;
                }
                string body;
                List<TelemetryStoredEvent> batch = TakeBatch(pending, out body);
                // Headers come from the first record. TakeBatch only takes records whose stored
                // headers match it.
                Dictionary<string, string> headers = WireHeaders(batch[0].Headers, token, deviceId);
                TelemetrySendResult result;
                try
                {
                    // A null result or a thrown exception is treated as status 0, a network
                    // failure.
                    result = _send(_endpoint, headers, body, _cancel.Token) ?? new TelemetrySendResult(0);
                }
                catch (Exception)
                {
                    result = new TelemetrySendResult(0);
                }
                // A false result means a pause or a backoff was set, so this call stops until a
                // later trigger.
                if (!Settle(batch, fromMemory, result)) return;
                // После первой удачной пачки остальное идёт без повторного форсирования.
                force = false;
            }
        }

        // true — можно отправлять следующую пачку.
        private bool Settle(List<TelemetryStoredEvent> batch, HashSet<string> fromMemory, TelemetrySendResult result)
        {
            int status = result.Status;
            // Ids are copied first, so they can be remembered after Remove has taken the records
            // out of memory.
            var ids = batch.Select(item => item.Id).ToList();
            if (status >= 200 && status < 300)
            {
                Remove(batch, fromMemory, null);
                lock (_sync)
                {
                    _failures = 0;
                    _retryNotBefore = DateTime.MinValue;
                    _batchLimit = MaxBatchEvents;
                    _lastOutcome = "ok";
                    foreach (string id in ids)
                    {
                        // An id that is already remembered is not queued twice, so the window
                        // holds distinct ids.
                        if (!_delivered.Add(id)) continue;
                        _deliveredOrder.Enqueue(id);
                        // Once more than 1000 ids are remembered, the oldest is evicted from both
                        // collections.
                        if (_deliveredOrder.Count > RememberDelivered) _delivered.Remove(_deliveredOrder.Dequeue());
                    }
                }
                return true;
            }
            if (status == 429 || status == 503)
            {
                // A Retry-After of zero, including a past HTTP date, falls back to the five-minute
                // pause. _failures is not raised for a pause.
                TimeSpan wait = result.RetryAfter.HasValue && result.RetryAfter.Value > TimeSpan.Zero
                    ? result.RetryAfter.Value : DefaultPause;
                SavePause(_now() + wait);
                lock (_sync) _lastOutcome = "http_" + status.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            if (status == 413 && batch.Count > 1)
            {
                lock (_sync)
                {
                    // Halves the limit and keeps every record for the next iteration. The limit
                    // goes 100 → 50 → 25 and so on down to 1. A single-event batch that gets 413
                    // falls through to the discard below.
                    _batchLimit = Math.Max(1, batch.Count / 2);
                    _lastOutcome = "http_413";
                }
                return true;
            }
            if (status == 400 || status == 413 || status == 422)
            {
                // Сервер не примет эту пачку никогда: она отбрасывается и учитывается как потеря.
                Remove(batch, fromMemory, TelemetryDropReason.Invalid);
                lock (_sync) _lastOutcome = "http_" + status.ToString(CultureInfo.InvariantCulture);
                return true;
            }
            lock (_sync)
            {
                _failures++;
                // Example: the third failure picks BackoffMs[2], 120 s. Counts above five stay at
                // 900 s.
                int delay = BackoffMs[Math.Min(_failures, BackoffMs.Length) - 1];
                _retryNotBefore = _now().AddMilliseconds(delay);
                // Status 0 means no HTTP response at all.
                _lastOutcome = status == 0 ? "network" : "http_" + status.ToString(CultureInfo.InvariantCulture);
            }
            return false;
        }

        private void Remove(List<TelemetryStoredEvent> batch, HashSet<string> fromMemory, TelemetryDropReason? reason)
        {
            // Records loaded from disk are removed through the outbox; records sent from memory
            // are removed from the list.
            var stored = batch.Where(item => !fromMemory.Contains(item.Id)).Select(item => item.Id).ToList();
            var memory = new HashSet<string>(batch.Where(item => fromMemory.Contains(item.Id)).Select(item => item.Id),
                StringComparer.Ordinal);
            if (stored.Count > 0)
            {
                lock (_storageSync)
                {
                    ITelemetryOutbox outbox;
                    lock (_sync) outbox = _outbox;
                    if (outbox != null)
                    {
                        try
                        {
                            // A drop reason means Discard; no reason means a 2xx acknowledgement.
                            if (reason.HasValue) outbox.Discard(stored, reason.Value);
                            else outbox.Acknowledge(stored);
                        }
                        catch (Exception)
                        {
                            // Не удалённое с диска уйдёт ещё раз; сервер узнаёт повтор по id.
                        }
                    }
                }
            }
            lock (_sync)
            {
                if (memory.Count > 0)
                {
                    foreach (TelemetryStoredEvent item in batch)
                    {
                        // Memory records are counted as losses only when discarded, and drop
                        // summaries are never counted.
                        if (memory.Contains(item.Id) && reason.HasValue && !item.IsDropSummary)
                        {
                            _memoryDrops.Add(reason.Value, DropClass(item.Event));
                        }
                    }
                    _memory.RemoveAll(item => memory.Contains(item.Id));
                }
                // Decremented even if the disk call failed, with a floor of 0. The next
                // LoadPending resets the count from the real load.
                _storedPending = Math.Max(0, _storedPending - stored.Count);
            }
        }

        // Диск (если готов) и то, что в памяти не легло на диск; по важности, затем по времени.
        private List<TelemetryStoredEvent> LoadPending(out HashSet<string> fromMemory)
        {
            var pending = new List<TelemetryStoredEvent>();
            fromMemory = new HashSet<string>(StringComparer.Ordinal);
            ITelemetryOutbox outbox;
            bool ready;
            lock (_sync)
            {
                outbox = _outbox;
                ready = _storageReady;
            }
            if (outbox != null && ready)
            {
                try
                {
                    IList<TelemetryStoredEvent> stored;
                    // Loaded under _storageSync. The count then replaces _storedPending with the
                    // exact disk length.
                    lock (_storageSync) stored = outbox.Load();
                    pending.AddRange(stored);
                    lock (_sync) _storedPending = stored.Count;
                }
                catch (Exception)
                {
                    // Диск не читается — отправляем то, что в памяти.
                }
            }
            lock (_sync)
            {
                foreach (TelemetryStoredEvent item in _memory)
                {
                    // Memory ids are collected in fromMemory so that Remove knows where each sent
                    // record lives.
                    if (fromMemory.Add(item.Id)) pending.Add(item);
                }
            }
            // Records without an event are skipped. The order is the numeric value of the tier,
            // then creation time, and OrderBy keeps ties in their loaded order.
            return pending
                .Where(item => item.Event != null)
                .OrderBy(item => (int)TierOf(item))
                .ThenBy(item => item.CreatedUtc)
                .ToList();
        }

        private List<TelemetryStoredEvent> TakeBatch(List<TelemetryStoredEvent> pending, out string body)
        {
            int limit;
            lock (_sync) limit = _batchLimit;
            // The signature of the first record in priority order decides which records can share
            // this request.
            string signature = HeaderSignature(pending[0].Headers);
            var batch = new List<TelemetryStoredEvent>();
            var items = new StringBuilder();
            // sent_at uses the injected clock at batch time, while each item carries its own
            // creation time.
            string prefix = "{\"schema\":1,\"app\":" + Json.Quote(_appTag)
                + ",\"sent_at\":" + Json.Quote(_now().ToString("O", CultureInfo.InvariantCulture)) + ",\"events\":[";
            // The extra 2 bytes cover the closing "]}". Each item adds 1 byte for a comma, the
            // first item included.
            int bytes = Encoding.UTF8.GetByteCount(prefix) + 2;
            foreach (TelemetryStoredEvent record in pending)
            {
                if (batch.Count >= limit) break;
                // Records with different stored headers are skipped, not dropped; they go in a
                // later batch.
                if (!string.Equals(HeaderSignature(record.Headers), signature, StringComparison.Ordinal)) continue;
                string item = WireItem(record);
                int size = Encoding.UTF8.GetByteCount(item) + 1;
                // The size check applies only after the first record, so a batch always holds at
                // least one record.
                if (batch.Count > 0 && bytes + size > MaxBatchBytes) break;
                if (batch.Count > 0) items.Append(',');
                items.Append(item);
                bytes += size;
                batch.Add(record);
            }
            body = prefix + items + "]}";
            return batch;
        }

        private static string WireItem(TelemetryStoredEvent record)
        {
            // The manual and drop-summary flags live only in this wrapper, not in the event JSON
            // from SerializeEvent.
            return "{\"id\":" + Json.Quote(record.Id)
                + ",\"created\":" + Json.Quote(record.CreatedUtc.ToString("O", CultureInfo.InvariantCulture))
                + ",\"manual\":" + (record.Event.Manual ? "true" : "false")
                + ",\"drop_summary\":" + (record.IsDropSummary ? "true" : "false")
                + ",\"event\":" + SerializeEvent(record.Event) + "}";
        }

        private Dictionary<string, string> WireHeaders(Dictionary<string, string> stored, string token, string deviceId)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (stored != null)
            {
                // Stored headers are filtered again through SafeHeaders before use.
                foreach (KeyValuePair<string, string> pair in SafeHeaders(stored)) headers[pair.Key] = pair.Value;
            }
            // Current device, app and OS values only fill headers that the record did not store.
            if (!headers.ContainsKey("x-hwid") && !string.IsNullOrEmpty(deviceId)) headers["x-hwid"] = deviceId;
            if (!headers.ContainsKey("X-Ion-App") && _appTag.Length > 0) headers["X-Ion-App"] = _appTag;
            if (!headers.ContainsKey("X-Ion-OS"))
            {
                string os = SafeOsHeader();
                if (os.Length > 0) headers["X-Ion-OS"] = os;
            }
            // Runs after the identity headers, and can add to or change the dictionary.
            DeviceInfoHeaders.Apply(headers);
            // Added last and only on the wire. SafeHeader would not let it be stored in a record.
            if (!string.IsNullOrEmpty(token)) headers["Authorization"] = "Bearer " + token;
            return headers;
        }

        // Сводка потерь уходит сама как событие, чтобы сервер видел дыры в потоке.
        private void QueueDropSummary()
        {
            ITelemetryOutbox outbox;
            bool ready;
            long memoryDrops;
            string memorySummary;
            lock (_sync)
            {
                outbox = _outbox;
                ready = _storageReady;
                memoryDrops = _memoryDrops.Total;
                memorySummary = _memoryDrops.Summary();
            }
            long storedDrops = 0;
            string storedSummary = null;
            if (outbox != null && ready)
            {
                try
                {
                    // A read failure leaves the stored total at 0 and the stored summary absent.
                    storedDrops = outbox.Dropped;
                    storedSummary = outbox.DropCounts.Summary();
                }
                catch (Exception)
                {
                    storedDrops = 0;
                }
            }
            lock (_sync)
            {
                // A summary is queued when either cumulative total has grown. The marks are raised
                // before the event is built, so the same growth is reported once.
                if (storedDrops <= _reportedStoredDrops && memoryDrops <= _reportedMemoryDrops) return;
                _reportedStoredDrops = storedDrops;
                _reportedMemoryDrops = memoryDrops;
            }
            // Totals are cumulative, not deltas since the last summary.
            var data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "stored_total", storedDrops.ToString(CultureInfo.InvariantCulture) },
                { "memory_total", memoryDrops.ToString(CultureInfo.InvariantCulture) },
                { "memory", memorySummary },
            };
            if (storedSummary != null) data["stored"] = storedSummary;
            TelemetryEvent clean = Sanitize(new TelemetryEvent
            {
                TsUtc = _now(),
                Type = DropSummaryType,
                Level = "warning",
                Message = "telemetry events dropped",
                Data = data,
            });
            // Added to memory directly: it skips the enabled check, trimming and scheduled
            // persistence of EnqueueCore, and is persisted right away below.
            lock (_sync)
            {
                var record = new TelemetryStoredEvent
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CreatedUtc = _now(),
                    Event = clean,
                    Headers = SnapshotHeadersLocked(),
                };
                record.IsDropSummary = true;
                record.RamBytes = 256 + 2 * SerializeEvent(clean).Length;
                _memory.Add(record);
            }
            PersistMemory();
        }

        private static WireTier TierOf(TelemetryStoredEvent record)
        {
            // Checks run in this order, so a manual record is Evidence even when it is also
            // critical.
            if (record.Event.Manual) return WireTier.Evidence;
            if (record.IsDropSummary || record.Critical) return WireTier.Failure;
            switch (record.Event.Type)
            {
                case TelemetryEventTypes.ConnectAttempt:
                case TelemetryEventTypes.ConnectSuccess:
                case TelemetryEventTypes.ConnectVerified:
                case TelemetryEventTypes.Disconnect:
                case TelemetryEventTypes.NodeProbeFail:
                case TelemetryEventTypes.ProbeUnavailable:
                case TelemetryEventTypes.SelfHeal:
                case TelemetryEventTypes.EndpointSwitch:
                case TelemetryEventTypes.EndpointBack:
                case TelemetryEventTypes.BypassState:
                case TelemetryEventTypes.TorrentPortsUncovered:
                    // Connection lifecycle and probe events form their own tier. Every other type
                    // is Routine.
                    return WireTier.ConnectDiagnostic;
                default:
                    return WireTier.Routine;
            }
        }

        private DateTime PauseUntil()
        {
            ITelemetryOutbox outbox;
            bool ready;
            DateTime memoryPause;
            lock (_sync)
            {
                outbox = _outbox;
                ready = _storageReady;
                memoryPause = _memoryPauseUntil;
            }
            DateTime stored = DateTime.MinValue;
            // The disk pause is read only when storage is ready, and a failed read counts as no
            // pause.
            if (outbox != null && ready)
            {
                try
                {
                    stored = outbox.PauseUntilUtc;
                }
                catch (Exception)
                {
                    stored = DateTime.MinValue;
                }
            }
            // The later of the two pauses wins, so a pause set in memory only is still honoured.
            return stored > memoryPause ? stored : memoryPause;
        }

        private void SavePause(DateTime untilUtc)
        {
            // Capped at one day: a Retry-After of 172800 s pauses for 24 h.
            DateTime capped = untilUtc > _now().AddDays(1) ? _now().AddDays(1) : untilUtc;
            ITelemetryOutbox outbox;
            bool ready;
            lock (_sync)
            {
                // Always kept in memory, so the pause holds even without ready storage.
                _memoryPauseUntil = capped;
                outbox = _outbox;
                ready = _storageReady;
            }
            if (outbox == null || !ready) return;
            lock (_storageSync)
            {
                try
                {
                    outbox.SavePause(capped);
                }
                catch (Exception)
                {
                    // Пауза останется в памяти до конца запуска.
                }
            }
        }

        private string PauseText()
        {
            DateTime now = _now();
            DateTime pause = PauseUntil();
            if (pause <= now) return null;
            // Minutes round up with a minimum of 1: 61 s shows 2 minutes and 10 s shows 1.
            int minutes = Math.Max(1, (int)Math.Ceiling((pause - now).TotalMinutes));
            return "Сервер попросил подождать: повторите отправку через "
                + minutes.ToString(CultureInfo.InvariantCulture) + " мин.";
        }

        private void OnTimer(object state)
        {
            try
            {
                // A tick sends only when something is pending. A send already running absorbs the
                // tick.
                if (HasPending()) StartSend(false);
            }
            catch (Exception)
            {
                // Таймер не должен ронять процесс.
            }
        }

        /// <summary>
        /// Called under _sync from DiagnosticsStatus. Order: no outbox, ready, failed, then pending
        /// or disabled by the enabled flag.
        /// </summary>
        private string StorageWord()
        {
            if (_outbox == null) return "memory";
            if (_storageReady) return "ready";
            if (_storageFailed) return "failed";
            return _enabled ? "pending" : "disabled";
        }

        private TelemetrySendResult HttpSend(string endpoint, IDictionary<string, string> headers, string body,
            CancellationToken cancellation)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(endpoint);
            request.Method = "POST";
            request.Timeout = SendTimeoutMs;
            request.ReadWriteTimeout = SendTimeoutMs;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            // The app tag is the default User-Agent, and a stored User-Agent header replaces it.
            request.UserAgent = _appTag;
            foreach (KeyValuePair<string, string> pair in headers)
            {
                if (string.Equals(pair.Key, "User-Agent", StringComparison.OrdinalIgnoreCase)) request.UserAgent = pair.Value;
                else if (string.Equals(pair.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                else request.Headers[pair.Key] = pair.Value;
            }
            byte[] payload = Encoding.UTF8.GetBytes(body ?? string.Empty);
            request.ContentLength = payload.Length;
            // Cancellation aborts the request, which then surfaces as a WebException with no
            // response and becomes status 0.
            using (cancellation.Register(delegate { try { request.Abort(); } catch (Exception) { } }))
            {
                try
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(payload, 0, payload.Length);
                    }
                    using (HttpWebResponse response = ApiHttp.GetResponse(request))
                    {
                        // Retry-After is read only from error responses. A successful reply
                        // carries no pause.
                        return new TelemetrySendResult((int)response.StatusCode);
                    }
                }
                catch (WebException error)
                {
                    var response = error.Response as HttpWebResponse;
                    // No HTTP response means a network failure: status 0 and a backoff in Settle.
                    if (response == null) return new TelemetrySendResult(0);
                    using (response)
                    {
                        // The error response is disposed after its status code and Retry-After
                        // have been read.
                        return new TelemetrySendResult((int)response.StatusCode, RetryAfter(response.Headers["Retry-After"]));
                    }
                }
                catch (IOException)
                {
                    // Exceptions other than WebException and IOException propagate to SendPending,
                    // which treats them as status 0.
                    return new TelemetrySendResult(0);
                }
            }
        }

        // Retry-After: секунды или HTTP-дата.
        private TimeSpan? RetryAfter(string header)
        {
            string value = (header ?? string.Empty).Trim();
            if (value.Length == 0) return null;
            int seconds;
            // NumberStyles.None accepts digits only, so "120" gives two minutes, while "-5" or a
            // value too large for int falls through to the date form.
            if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
            {
                return TimeSpan.FromSeconds(seconds);
            }
            DateTime at;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at))
            {
                // The date is taken as UTC. A date already past gives zero, which Settle replaces
                // with DefaultPause.
                TimeSpan wait = at - _now();
                return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
            }
            return null;
        }

        // ---------- мелочи ----------

        private static void Observe(Task task)
        {
            // Reading Exception marks the fault as observed, so a failed background
            // reconfiguration does not raise an unobserved task exception.
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private static string SafeOsHeader()
        {
            try
            {
                string os = OsVersion.Header() ?? string.Empty;
                // The OS text is used only when it passes SafeHeader; otherwise, or on any
                // exception, no OS header is added.
                return SafeHeader("X-Ion-OS", os) ? os : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string HeaderSignature(Dictionary<string, string> headers)
        {
            if (headers == null || headers.Count == 0) return string.Empty;
            // Keys are lowercased and sorted, while values stay case-sensitive. For example,
            // {X-Ion-App: a, x-hwid: h} gives "x-hwid=h\nx-ion-app=a".
            return string.Join("\n", headers
                .OrderBy(pair => pair.Key.ToLowerInvariant(), StringComparer.Ordinal)
                .Select(pair => pair.Key.ToLowerInvariant() + "=" + pair.Value));
        }

        private static bool ValidType(string type)
        {
            if (string.IsNullOrEmpty(type) || type.Length > MaxTypeChars) return false;
            // The first character must be a lowercase letter, so "2fa" and "Connect" are refused
            // while "connect_attempt" passes.
            if (type[0] < 'a' || type[0] > 'z') return false;
            foreach (char c in type)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            }
            return true;
        }

        private static bool ValidKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > MaxKeyChars) return false;
            foreach (char c in key)
            {
                // Keys allow both letter cases, digits, underscore, dot and hyphen, up to 64
                // characters.
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '_' || c == '.' || c == '-'))
                {
                    return false;
                }
            }
            return true;
        }

        private static string NormalizeLevel(string level)
        {
            // Trimmed and matched case-insensitively: " WARN " becomes "warning", "fatal" becomes
            // "error", and null or anything unknown becomes "info".
            switch ((level ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "debug":
                case "trace":
                    return "debug";
                case "warn":
                case "warning":
                    return "warning";
                case "error":
                case "fatal":
                case "critical":
                    return "error";
                default:
                    return "info";
            }
        }

        private static string Redact(string text)
        {
            return BackendEndpoints.RedactHosts(text);
        }

        // Одна строка: переводы строк и табуляции — пробелы, прочие управляющие выброшены.
        private static string CleanLine(string text, int maxChars)
        {
            var clean = new StringBuilder(Math.Min(text.Length, maxChars));
            foreach (char c in text)
            {
                // The cap counts output characters, so removed control characters do not use up
                // the budget.
                if (clean.Length >= maxChars) break;
                // CR, LF and tab become single spaces each, so CRLF becomes two spaces. Other
                // characters below 0x20 and 0x7f are dropped.
                if (c == '\r' || c == '\n' || c == '\t') clean.Append(' ');
                else if (c >= 0x20 && c != 0x7f) clean.Append(c);
            }
            // A high surrogate left at the end by the cut is removed, so no half pair remains.
            return TrimSurrogate(clean.ToString());
        }

        // Многострочный текст: сохраняются переводы строк и табуляции.
        private static string CleanBlock(string text)
        {
            var clean = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // \r is removed, so CRLF line ends become LF. There is no length cap here;
                // Sanitize cuts the result later.
                if (c == '\n' || c == '\t' || (c >= 0x20 && c != 0x7f)) clean.Append(c);
            }
            return clean.ToString();
        }

        private static string KeepEnd(string text, int maxChars)
        {
            // Callers pass maxChars below text.Length, so start is positive.
            int start = text.Length - maxChars;
            // A start on the second half of a surrogate pair moves forward one character.
            if (start > 0 && char.IsLowSurrogate(text[start])) start++;
            int boundary = text.IndexOf('\n', start);
            // If a newline lies within 512 characters of the start and is not the last character,
            // the result begins just after it. Example: length 13000, max 12000, newline at 1100
            // gives text from 1101, which is 11899 characters.
            if (boundary >= 0 && boundary + 1 < text.Length && boundary - start < 512) start = boundary + 1;
            return text.Substring(start);
        }

        private static string TrimSurrogate(string text)
        {
            // Drops only one trailing high surrogate. Unpaired surrogates elsewhere are kept.
            return text.Length > 0 && char.IsHighSurrogate(text[text.Length - 1])
                ? text.Substring(0, text.Length - 1) : text;
        }
    }
}
