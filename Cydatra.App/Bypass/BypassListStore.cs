/*
 * Holds the current bypass list in memory and refreshes it in the background. The constructor may
 * restore the list from BypassListCache. RefreshAsync decides under _sync whether a fetch is due
 * (no list, an unmatched server revision or an expired TTL, subject to failure backoff) and queues
 * at most one Worker on the thread pool. Worker fetches outside the lock and routes Fresh bodies
 * to Apply, NotModified to a timestamp refresh and failures to NoteFailure. It then signals the
 * first-outcome event and raises Changed on the pool thread when sites or keep entries differ.
 * Mutable fields are guarded by _sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Cydatra.App.Content;
using Cydatra.Core;

namespace Cydatra.App.Bypass
{
    /// <summary>
    /// Состояние серверного списка обхода: кэш на диске, фоновое обновление по TTL и по
    /// ревизии, сообщённой сервером, событие Changed при смене состава.
    /// </summary>
    public sealed class BypassListStore
    {
        public const int FirstListWaitMs = 3000;
        public const int TickIntervalMs = 60000;
        public const int BackoffBaseMs = 30000;
        /// <summary>
        /// The backoff ceiling of 30 minutes, 1,800,000 ms, at which BackoffMs stops.
        /// </summary>
        public const int BackoffMaxMs = 30 * 60 * 1000;

        /// <summary>
        /// This is null when the public constructor gets no api. RefreshAsync then returns false
        /// and FirstListPending stays false.
        /// </summary>
        private readonly Func<string, ContentFetchResult> _fetch;
        private readonly bool _persist;
        private readonly object _sync = new object();
        /// <summary>
        /// Set by the first Worker to finish, whatever its outcome, and never reset.
        /// WaitForFirstList blocks on it.
        /// </summary>
        private readonly ManualResetEvent _firstOutcome = new ManualResetEvent(false);

        private BypassList _list;
        private string _etag;
        /// <summary>
        /// UTC milliseconds of the last Fresh or NotModified answer, or the time restored from
        /// cache. A value of 0 makes the list stale.
        /// </summary>
        private long _fetchedAtMs;
        /// <summary>
        /// The count of consecutive failures, capped at 8. Any Fresh or NotModified answer clears
        /// it together with _nextAttemptMs.
        /// </summary>
        private int _failures;
        /// <summary>
        /// The earliest time a non-forced RefreshAsync may query the network; 0 means no backoff.
        /// </summary>
        private long _nextAttemptMs;
        /// <summary>
        /// True while a Worker is queued or running. RefreshAsync refuses to start a second one.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by the first RefreshAsync that actually queued work, so FirstListPending stays false
        /// before anything was asked.
        /// </summary>
        private bool _requested;
        private bool _firstOutcomeKnown;
        /// <summary>Ревизия, сообщённая сервером и ещё не совпавшая с текущим списком.</summary>
        private string _pendingRev;

        public event EventHandler Changed;

        public BypassListStore(BypassListApi api, bool persist)
            : this(api == null ? null : new Func<string, ContentFetchResult>(api.Fetch), persist)
        {
        }

        internal BypassListStore(Func<string, ContentFetchResult> fetch, bool persist)
        {
            _fetch = fetch;
            _persist = persist;
            if (_persist) LoadFromCache();
        }

        public BypassList Current { get { lock (_sync) { return _list; } } }

        internal bool Busy { get { lock (_sync) { return _busy; } } }
        public bool HasList { get { return Current != null; } }

        /// <summary>
        /// Первый запрос ушёл, исхода ещё нет и списка (в том числе из кэша) нет: после
        /// первого же исхода флаг падает и окно больше не ждёт.
        /// </summary>
        public bool FirstListPending
        {
            get
            {
                // The _list == null term also covers a list restored from cache, so a start with a
                // cached list does not wait.
                lock (_sync) { return _fetch != null && _requested && !_firstOutcomeKnown && _list == null; }
            }
        }

        /// <summary>Блокирующее ожидание первого исхода; таймаут не трогает стор — фоновый обход
        /// уже идёт и ляжет через событие. Возвращает HasList.</summary>
        public bool WaitForFirstList(int timeoutMs)
        {
            if (!FirstListPending) return HasList;
            // A negative timeout becomes 0, which makes this a non-blocking check. A timeout
            // leaves the worker running, and its result reaches callers later through Changed.
            _firstOutcome.WaitOne(timeoutMs < 0 ? 0 : timeoutMs);
            return HasList;
        }

        public string ListVersion { get { BypassList list = Current; return list == null ? string.Empty : list.ListVersion; } }
        public IList<string> Sites { get { BypassList list = Current; return list == null ? null : list.Sites; } }
        public IList<string> KeepSites { get { BypassList list = Current; return list == null ? null : list.Keep; } }

        public BypassRules Compose(BypassRules own)
        {
            BypassList list = Current;
            // Without a list, null parts and a zero rejected-app count are passed to
            // WithServerList along with own or BypassRules.Default.
            return (own ?? BypassRules.Default).WithServerList(
                list == null ? null : list.Sites,
                list == null ? null : list.Keep,
                list == null ? null : list.Apps,
                list == null ? 0 : list.AppsRejected);
        }

        /// <summary>Есть ли повод спросить сервер: списка нет, сервер сообщил новую ревизию
        /// или истёк TTL.</summary>
        public bool IsStale()
        {
            lock (_sync) { return IsStaleLocked(BypassListCache.NowMs()); }
        }

        /// <summary>Ревизия списка от сервера. Совпала с текущей — повод сброшен; нет —
        /// обновить список (RefreshAsync сам учтёт TTL и паузу после ошибок).</summary>
        public bool OnServerRevision(string rev)
        {
            // An empty revision carries no information and neither clears nor sets the pending
            // revision.
            if (string.IsNullOrEmpty(rev)) return false;
            string local;
            lock (_sync)
            {
                local = _list == null ? string.Empty : _list.ListVersion;
                // The revision is compared ordinally with the held version, or with an empty
                // string when nothing is loaded. A match means the list is already at that
                // revision, so any earlier pending revision is dropped.
                if (string.Equals(rev, local, StringComparison.Ordinal))
                {
                    _pendingRev = null;
                    return false;
                }
                // Storing the revision makes IsStaleLocked return true regardless of TTL. The
                // non-forced refresh below still waits out any failure backoff.
                _pendingRev = rev;
            }
            AppLog.Write("bypass: bypassRev " + rev + " ≠ " + (local.Length == 0 ? "-" : local) + " — перечитываю список");
            return RefreshAsync(false);
        }

        /// <summary>
        /// Фоновый поиск свежей копии. force — не смотреть на TTL и паузу после ошибок.
        /// Вернул false — сеть не была спрошена (уже идёт, TTL, рано после ошибки, нет источника).
        /// </summary>
        public bool RefreshAsync(bool force)
        {
            // This is checked outside the lock because _fetch is readonly and set only in the
            // constructor.
            if (_fetch == null) return false;
            lock (_sync)
            {
                if (_busy) return false;
                long now = BypassListCache.NowMs();
                // Force skips both the staleness check and the backoff time, but not a worker that
                // is already running.
                if (!force && (!IsStaleLocked(now) || now < _nextAttemptMs)) return false;
                _busy = true;
                _requested = true;
            }
            // The network call happens on a pool thread. The caller only learns whether one was
            // queued.
            ThreadPool.QueueUserWorkItem(delegate { Worker(); });
            return true;
        }

        /// <summary>Применить тело: разбор, затем запись под блокировкой. Возвращает, сменился ли состав.</summary>
        public bool Apply(string body, string etag)
        {
            // Parsing runs before the lock is taken, so a slow parse does not block readers of
            // Current.
            BypassList parsed = BypassList.Parse(body);
            if (parsed == null)
            {
                AppLog.Write("bypass fetch failed: parse");
                // A body that does not parse counts as a failed fetch and pushes back the next
                // attempt, while the previous list stays in use.
                NoteFailure();
                return false;
            }
            long at = BypassListCache.NowMs();
            bool changed;
            lock (_sync)
            {
                // Only Sites and Keep decide whether Changed fires, compared element by element in
                // order. A reordered list counts as a change, while a new ListVersion with
                // identical entries does not.
                changed = _list == null || !SameSites(_list.Sites, parsed.Sites)
                    || !SameSites(_list.Keep, parsed.Keep);
                _list = parsed;
                _etag = etag;
                _fetchedAtMs = at;
                _failures = 0;
                _nextAttemptMs = 0;
                // The pending revision is cleared only when the new list actually carries it. With
                // a different version the list stays stale, and another fetch becomes due.
                if (_pendingRev != null && string.Equals(_pendingRev,
                    parsed.ListVersion, StringComparison.Ordinal)) _pendingRev = null;
            }
            // The raw body is persisted rather than the parsed list, so the next start goes
            // through the same BypassList.Parse.
            if (_persist)
                BypassListCache.Save(new BypassListSnapshot
                {
                    Body = body, ETag = etag, ListVersion = parsed.ListVersion,
                    FetchedAtMs = at, TtlS = parsed.TtlSeconds
                });
            AppLog.Write("bypass updated: version=" + LogVersion(parsed.ListVersion)
                + " entries=" + parsed.Sites.Count.ToString(CultureInfo.InvariantCulture)
                + " keep=" + parsed.Keep.Count.ToString(CultureInfo.InvariantCulture)
                + " ttl=" + parsed.TtlSeconds.ToString(CultureInfo.InvariantCulture)
                + (changed ? string.Empty : " (состав прежний)"));
            return changed;
        }

        private void Worker()
        {
            bool changed = false;
            try
            {
                string etag;
                // The ETag is copied under the lock and then used without it, so the network call
                // does not hold _sync.
                lock (_sync) { etag = _etag; }
                ContentFetchResult result = _fetch(etag);
                switch (result.Status)
                {
                    case ContentFetchStatus.Fresh:
                        changed = Apply(result.Body, result.ETag);
                        break;
                    case ContentFetchStatus.NotModified:
                        string version;
                        lock (_sync)
                        {
                            // A 304 confirms the held list: failures and backoff reset and the age
                            // restarts. The pending revision is dropped even if it differed from
                            // the held version.
                            _failures = 0;
                            _nextAttemptMs = 0;
                            _fetchedAtMs = BypassListCache.NowMs();
                            if (!string.IsNullOrEmpty(result.ETag)) _etag = result.ETag;
                            _pendingRev = null;
                            version = _list == null ? string.Empty : _list.ListVersion;
                        }
                        // Writes the new time and ETag into the existing file without reparsing.
                        // If no file exists, nothing is saved.
                        TouchCache();
                        AppLog.Write("bypass not modified: version=" + LogVersion(version));
                        break;
                    default:
                        AppLog.Write("bypass fetch failed: " + (result.Error ?? "unknown"));
                        NoteFailure();
                        break;
                }
            }
            catch (Exception error)
            {
                // Exceptions from the delegate or from Apply are logged and counted as failures,
                // like a Failed status.
                AppLog.Write("bypass fetch failed: " + error.GetType().Name + ": " + error.Message);
                NoteFailure();
            }
            finally
            {
                // This runs on every path, so a failed or throwing fetch still frees the next
                // RefreshAsync and releases anyone blocked in WaitForFirstList.
                lock (_sync) { _busy = false; _firstOutcomeKnown = true; }
                _firstOutcome.Set();
            }
            // Changed is raised after _busy is cleared and outside the lock, so a handler may call
            // Current or RefreshAsync without deadlocking.
            if (changed)
            {
                EventHandler handler = Changed;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        private void NoteFailure()
        {
            lock (_sync)
            {
                // The counter stops at 8. BackoffMs reaches its ceiling earlier, so this cap only
                // keeps the number bounded.
                _failures = _failures >= 8 ? 8 : _failures + 1;
                _nextAttemptMs = BypassListCache.NowMs() + BackoffMs(_failures);
            }
        }

        public static long BackoffMs(int failures)
        {
            if (failures <= 0) return 0;
            // The delay doubles from 30 s, with the shift capped at 6. One failure gives 30,000
            // ms, three give 120,000 and six give 960,000. Seven or more give 1,920,000, which the
            // next line cuts to 1,800,000.
            long step = (long)BackoffBaseMs << (failures > 6 ? 6 : failures - 1);
            return step > BackoffMaxMs ? BackoffMaxMs : step;
        }

        /// <summary>
        /// The caller holds _sync. No list is always stale, and an unmatched pending revision
        /// overrides the TTL. Otherwise BypassListCache.IsStale decides, using the list's own TTL.
        /// </summary>
        private bool IsStaleLocked(long nowMs)
        {
            if (_list == null) return true;
            // Сервер сообщил ревизию, которой у нас ещё нет — TTL не важен.
            if (_pendingRev != null
                && !string.Equals(_pendingRev, _list.ListVersion, StringComparison.Ordinal))
                return true;
            return BypassListCache.IsStale(_fetchedAtMs, nowMs, _list.TtlSeconds);
        }

        private void LoadFromCache()
        {
            BypassListSnapshot snapshot;
            try { snapshot = BypassListCache.Load(); }
            catch (Exception) { snapshot = null; }
            if (snapshot == null) return;
            BypassList list = BypassList.Parse(snapshot.Body);
            // A snapshot whose body no longer parses is removed so it is not retried on every
            // start. The store then starts empty.
            if (list == null) { BypassListCache.Delete(); return; }
            lock (_sync)
            {
                _list = list;
                _etag = snapshot.ETag;
                // The cached fetch time is kept, so an expired cache is stale at once. The first
                // RefreshAsync then fetches and sends the cached ETag.
                _fetchedAtMs = snapshot.FetchedAtMs;
            }
            // A value of -1 marks an unknown fetch time in the log.
            long ageS = snapshot.FetchedAtMs > 0 ? (BypassListCache.NowMs() - snapshot.FetchedAtMs) / 1000 : -1;
            AppLog.Write("bypass restored from cache: version=" + LogVersion(list.ListVersion)
                + " entries=" + list.Sites.Count.ToString(CultureInfo.InvariantCulture) + " keep=" + list.Keep.Count.ToString(CultureInfo.InvariantCulture)
                + " age=" + ageS.ToString(CultureInfo.InvariantCulture) + "s");
        }

        private void TouchCache()
        {
            if (!_persist) return;
            BypassListSnapshot snapshot;
            // The file is read back instead of serializing _list, because only the file holds the
            // raw body.
            try { snapshot = BypassListCache.Load(); } catch (Exception) { return; }
            if (snapshot == null) return;
            lock (_sync)
            {
                snapshot.FetchedAtMs = _fetchedAtMs;
                snapshot.ETag = _etag;
            }
            BypassListCache.Save(snapshot);
        }

        private static bool SameSites(IList<string> a, IList<string> b)
        {
            // Both lists must be non-null.
            if (a.Count != b.Count) return false;
            for (int index = 0; index < a.Count; index++)
                if (!string.Equals(a[index], b[index], StringComparison.Ordinal)) return false;
            return true;
        }

        private static string LogVersion(string version)
        {
            // Empty versions are logged as a dash; others go through BypassList.TelemetryVersion.
            return string.IsNullOrEmpty(version) ? "-" : BypassList.TelemetryVersion(version);
        }
    }
}
