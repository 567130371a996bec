/*
 * Records attribution events in a local store before sending them, then delivers them through an
 * API with bounded retries. RunFirstOpen creates or reads the install identity, stages a pending
 * first_open event and sends it; its outcome is computed once per instance and shared with
 * concurrent and later callers. BindAuthenticated and RaiseAppEvent call RunFirstOpen first, so
 * the identity step has run before they read the identity. Deduplicated app events keep their
 * event id and time in per-install slots guarded by one lock, and a slot is marked done only after
 * a terminal server reply. Retries sleep with exponential backoff and jitter, and honor
 * Retry-After.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Оркестратор пилота атрибуции. Инвариант enqueue-first: при первом событии
    /// намерение фиксируется локально и синхронно ДО любой сети, и отправка всегда
    /// идёт целиком из локальной записи — прерванный процесс переживается.
    ///
    /// Сетевой вызов выполняется вне lock.
    /// </summary>
    public sealed class AttributionCoordinator
    {
        private readonly AttributionStore _store;
        private readonly IAttributionApi _api;
        private readonly AttributionFirstOpenContext _context;
        private readonly bool _captureEnabled;
        private readonly bool _deliveryEnabled;
        /// <summary>
        /// Source of new event ids and install ids.
        /// </summary>
        private readonly Func<string> _uuid;
        private readonly Func<DateTime> _now;
        /// <summary>
        /// Sleeps for the given number of milliseconds between retry attempts.
        /// </summary>
        private readonly Action<int> _sleep;
        /// <summary>
        /// Expected to return a value in [0, 1); RetryDelayMs clamps it to that range anyway, so an
        /// out-of-range value only changes the jitter.
        /// </summary>
        private readonly Func<double> _random;
        private readonly Action<string> _log;
        /// <summary>
        /// Guards _firstOpenRunning, _firstOpenComplete and _firstOpenOutcome, and is the monitor
        /// that waiting RunFirstOpen callers block on.
        /// </summary>
        private readonly object _firstOpenGate = new object();
        /// <summary>
        /// Serializes the read-modify-write of app event slots so two threads cannot both create a
        /// slot for the same key.
        /// </summary>
        private readonly object _appEventsGate = new object();
        private bool _firstOpenRunning;
        /// <summary>
        /// Cached once and read without a lock; null means the kind has not been determined yet.
        /// </summary>
        private volatile string _identityKind; // none | organic | ad
        private bool _firstOpenComplete;
        private AttributionFirstOpenOutcome _firstOpenOutcome;

        /// <summary>Только вид идентичности (none, organic, ad или unknown): ни токен, ни сам install_id.</summary>
        public string IdentityKind
        {
            get
            {
                // A cached kind is returned without touching the store.
                var cached = _identityKind;
                if (cached != null) return cached;
                try { NoteIdentityKind(_store.ReadIdentity()); }
                catch (Exception)
                {
                    // A store failure is not cached, so the next read tries the store again.
                    return "unknown";
                }
                return _identityKind ?? "unknown";
            }
        }

        private void NoteIdentityKind(AttributionIdentity identity)
        {
            // The first recorded kind is kept; later calls, including the one in RunFirstOpenCore,
            // never overwrite it.
            if (_identityKind != null) return;
            if (identity == null) { _identityKind = "none"; return; }
            // A non-empty InstallToken means "ad"; a null or empty token means "organic".
            _identityKind = string.IsNullOrEmpty(identity.InstallToken) ? "organic" : "ad";
        }

        /// <summary>Прокси к идентификатору устройства в API.</summary>
        public string DeviceHwid
        {
            get { return _api.DeviceHwid; }
            set { _api.DeviceHwid = value; }
        }

        /// <summary>Боевой конструктор: реальные хранилище и API, случайность из криптостойкого источника.</summary>
        public AttributionCoordinator(string baseUrl, string appTag, AttributionFirstOpenContext context, Action<string> log)
            : this(new AttributionStore(), new AttributionApiClient(baseUrl, appTag), context,
                true, true, AttributionFormat.NewUuidV4, () => DateTime.UtcNow, Thread.Sleep,
                SecureRandomDouble, log)
        {
        }

        /// <summary>
        /// Lets the store, API, clock, sleep and randomness be substituted; null delegates fall
        /// back to the production defaults, while a null store, api or context throws.
        /// </summary>
        internal AttributionCoordinator(AttributionStore store, IAttributionApi api, AttributionFirstOpenContext context,
            bool captureEnabled, bool deliveryEnabled, Func<string> uuid, Func<DateTime> now, Action<int> sleep,
            Func<double> random, Action<string> log)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _api = api ?? throw new ArgumentNullException("api");
            _context = context ?? throw new ArgumentNullException("context");
            _captureEnabled = captureEnabled;
            _deliveryEnabled = deliveryEnabled;
            _uuid = uuid ?? AttributionFormat.NewUuidV4;
            _now = now ?? (() => DateTime.UtcNow);
            _sleep = sleep ?? Thread.Sleep;
            _random = random ?? SecureRandomDouble;
            _log = log ?? delegate { };
        }

        /// <summary>
        /// Идемпотентный прогон: фиксирует first_open локально и пытается его доставить.
        /// Параллельные вызовы ждут результата первого.
        /// </summary>
        public AttributionFirstOpenOutcome RunFirstOpen()
        {
            // Callers that arrive while a run is in progress wait here; Monitor.Wait releases the
            // gate until PulseAll at the end of the run.
            lock (_firstOpenGate)
            {
                while (_firstOpenRunning) Monitor.Wait(_firstOpenGate);
                // The stored outcome is returned to every later caller, including PendingRetry or
                // StorageUnavailable, so delivery is not retried again within the same instance.
                if (_firstOpenComplete) return _firstOpenOutcome;
                _firstOpenRunning = true;
            }

            AttributionFirstOpenOutcome outcome;
            // The core runs outside the gate so network calls and sleeps do not block the lock;
            // any exception from it, whether from the store or the API, becomes
            // StorageUnavailable.
            try
            {
                outcome = RunFirstOpenCore();
            }
            catch (Exception)
            {
                SafeLog("attribution first_open outcome=storage_unavailable");
                outcome = AttributionFirstOpenOutcome.StorageUnavailable;
            }

            lock (_firstOpenGate)
            {
                // Outcome and flags are published together, then PulseAll wakes every waiter so
                // each sees _firstOpenComplete and returns the same outcome.
                _firstOpenOutcome = outcome;
                _firstOpenComplete = true;
                _firstOpenRunning = false;
                Monitor.PulseAll(_firstOpenGate);
            }
            return outcome;
        }

        /// <summary>
        /// Привязка install к аккаунту: вызывать после успешного входа или регистрации.
        /// Не больше двух попыток.
        /// </summary>
        public AttributionBindOutcome BindAuthenticated(string clientToken)
        {
            if (!_deliveryEnabled) return AttributionBindOutcome.Disabled;
            if (string.IsNullOrEmpty(clientToken)) return AttributionBindOutcome.PermanentFailure;
            // Runs the identity and first_open step (or reuses its cached result) before the
            // identity is read for binding.
            RunFirstOpen();

            AttributionIdentity identity;
            try { identity = _store.ReadIdentity(); }
            catch (Exception)
            {
                return AttributionBindOutcome.StorageUnavailable;
            }
            // NoIdentity covers the case where RunFirstOpen could not store an identity or capture
            // is disabled and none was saved earlier.
            if (identity == null) return AttributionBindOutcome.NoIdentity;

            // Example: attempt 1 returns a retryable failure, so it sleeps about 5 to 6.25 s;
            // attempt 2 retryable again ends the loop with PendingRetry and no second sleep.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                // Only InstallId and the client token are sent; the install token is not part of
                // this call.
                var delivery = _api.Bind(identity.InstallId, clientToken);
                SafeLog("attribution bind install=" + AttributionFormat.Short(identity.InstallId) +
                        " attempt=" + attempt.ToString(CultureInfo.InvariantCulture) + " outcome=" + delivery.Reason);
                if (delivery.Kind == AttributionDeliveryKind.Delivered) return AttributionBindOutcome.Bound;
                if (delivery.Kind == AttributionDeliveryKind.PermanentFailure) return AttributionBindOutcome.PermanentFailure;
                if (attempt < 2) _sleep(RetryDelayMs(attempt, delivery.RetryAfterSeconds));
            }
            return AttributionBindOutcome.PendingRetry;
        }

        /// <summary>Идентификатор установки или null; токен сюда не попадает.</summary>
        public string TryGetInstallId()
        {
            if (!_deliveryEnabled) return null;
            try
            {
                var identity = _store.ReadIdentity();
                return identity == null ? null : identity.InstallId;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Событие приложения без кампании.</summary>
        public AttributionAppEventOutcome RaiseAppEvent(string eventName)
        {
            return RaiseAppEvent(eventName, null);
        }

        /// <summary>
        /// Событие приложения, возможно с id кампании. Дедупликация зависит от правил
        /// события: каждое отдельно, либо одно на слот имени (или имени и кампании).
        /// </summary>
        public AttributionAppEventOutcome RaiseAppEvent(string eventName, string campaignId)
        {
            if (!_deliveryEnabled) return AttributionAppEventOutcome.Disabled;
            // Неподдерживаемое событие не записывается и не отправляется.
            if (!AttributionAppEvent.IsSupported(eventName, campaignId))
            {
                // These out values are unused; TryGetRules is called only to tell a known event
                // name from an unknown one, and only a known name is written to the log.
                AttributionEventDedup whitelistedDedup;
                bool whitelistedPaired;
                bool known = !string.IsNullOrEmpty(eventName) &&
                             AttributionAppEvent.TryGetRules(eventName, out whitelistedDedup, out whitelistedPaired);
                SafeLog(known
                    ? "attribution app_event name=" + eventName + " outcome=unsupported"
                    : "attribution app_event outcome=unsupported");
                return AttributionAppEventOutcome.Unsupported;
            }

            // Exceptions from the store or the API during the core are reported as
            // StorageUnavailable.
            try { return RaiseAppEventCore(eventName, campaignId); }
            catch (Exception)
            {
                SafeLog("attribution app_event name=" + eventName + " outcome=storage_unavailable");
                return AttributionAppEventOutcome.StorageUnavailable;
            }
        }

        private AttributionAppEventOutcome RaiseAppEventCore(string eventName, string campaignId)
        {
            // Ensures an identity exists before the event is built; the cached outcome is ignored
            // here and only the stored identity matters.
            RunFirstOpen();

            var identity = _store.ReadIdentity();
            if (identity == null) return AttributionAppEventOutcome.NoIdentity;

            AttributionEventDedup dedup;
            bool paired;
            // The return value is ignored because IsSupported has already accepted this name.
            AttributionAppEvent.TryGetRules(eventName, out dedup, out paired);

            AttributionAppEvent appEvent;
            string slotKey = null;
            // PerOccurrence events get a fresh id and no slot, so they are never deduplicated and
            // every call sends a new event.
            if (dedup == AttributionEventDedup.PerOccurrence)
            {
                // Каждый факт получает свой идентификатор.
                appEvent = new AttributionAppEvent(_uuid(), eventName, _now(), identity, _context, campaignId);
            }
            else
            {
                // Одно событие на слот (имя или имя плюс кампания): идентификатор и время
                // слота переиспользуются при повторных отправках в тот же UTC-день.
                slotKey = dedup == AttributionEventDedup.OncePerUtcDayPerCampaign
                    ? eventName + "|" + campaignId
                    : eventName;
                // Reading, checking and writing the slots under one lock keeps one id per slot key
                // when calls race.
                lock (_appEventsGate)
                {
                    var slots = _store.ReadAppEventSlots(identity.InstallId);
                    var today = DayKey(_now());
                    AttributionAppEventSlot slot;
                    slots.TryGetValue(slotKey, out slot);
                    // A slot is current if it has no day (OncePerCampaign, which never expires) or
                    // its day equals today in UTC; a slot stamped with an earlier day is replaced.
                    var current = slot != null && (slot.Day == null || string.Equals(slot.Day, today, StringComparison.Ordinal));
                    // A slot already marked done for the current period is not sent again.
                    if (current && slot.Done) return AttributionAppEventOutcome.Deduplicated;
                    if (!current)
                    {
                        // A new slot gets a fresh id and the current time; OncePerCampaign slots
                        // store a null day so they stay current forever.
                        slot = new AttributionAppEventSlot(_uuid(), _now(),
                            dedup == AttributionEventDedup.OncePerCampaign ? null : today, false);
                        slots[slotKey] = slot;
                        // The slot is written before sending, so if the process stops mid-send,
                        // the next call reuses the same id.
                        _store.WriteAppEventSlots(identity.InstallId, slots, today);
                    }
                    // Reusing the slot's id and time makes every resend in the same period carry
                    // the same event.
                    appEvent = new AttributionAppEvent(slot.EventId, eventName, slot.OccurredAtClient, identity, _context, campaignId);
                }
            }

            // Up to four attempts with three sleeps between them, of about 5, 10 and 20 s before
            // jitter or Retry-After.
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                var delivery = _api.SendAppEvent(appEvent);
                SafeLog("attribution app_event name=" + eventName + " event=" + AttributionFormat.Short(appEvent.EventId) +
                        " attempt=" + attempt.ToString(CultureInfo.InvariantCulture) + " outcome=" + delivery.Reason + Verdict(delivery));
                if (delivery.Terminal)
                {
                    // The slot is closed on both Delivered and PermanentFailure; PendingRetry
                    // leaves it open so a later call resends the same event.
                    if (slotKey != null) MarkAppEventSlotDone(identity.InstallId, slotKey);
                    return delivery.Kind != AttributionDeliveryKind.Delivered ? AttributionAppEventOutcome.PermanentFailure : AttributionAppEventOutcome.Delivered;
                }
                if (attempt < 4) _sleep(RetryDelayMs(attempt, delivery.RetryAfterSeconds));
            }
            return AttributionAppEventOutcome.PendingRetry;
        }

        /// <summary>
        /// Помечает слот завершённым после окончательного ответа сервера.
        /// </summary>
        private void MarkAppEventSlotDone(string installId, string slotKey)
        {
            // A failure to record the done flag is only logged, so the delivery outcome is still
            // returned to the caller.
            try
            {
                lock (_appEventsGate)
                {
                    // Slots are read again under the lock because other calls may have changed
                    // them during the network attempts.
                    var slots = _store.ReadAppEventSlots(installId);
                    AttributionAppEventSlot slot;
                    // A missing or already done slot is left as is.
                    if (slots.TryGetValue(slotKey, out slot) && !slot.Done)
                    {
                        slots[slotKey] = slot.AsDone();
                        _store.WriteAppEventSlots(installId, slots, DayKey(_now()));
                    }
                }
            }
            catch (Exception)
            {
                SafeLog("attribution app_event outcome=dedup_write_failed");
            }
        }

        private static string DayKey(DateTime value)
        {
            // ToUniversalTime leaves a Utc value unchanged and converts Local or Unspecified
            // values from local time, so the key is always a UTC calendar day.
            return value.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private AttributionFirstOpenOutcome RunFirstOpenCore()
        {
            // With both switches off nothing is read, written or sent.
            if (!_captureEnabled && !_deliveryEnabled) return AttributionFirstOpenOutcome.Disabled;

            AttributionIdentity identity = null;
            AttributionFirstOpenEvent pending = null;
            if (_captureEnabled)
            {
                // Capture path: reuse or create the identity, then reuse or create the pending
                // first_open event.
                identity = _store.ReadIdentity();
                NoteIdentityKind(identity);
                if (identity == null)
                {
                    // WriteIdentityIfAbsent returns the identity that ends up stored, which may
                    // not be the one passed in; null means the write failed.
                    identity = _store.WriteIdentityIfAbsent(new AttributionIdentity(_uuid(), null));
                    if (identity == null) return AttributionFirstOpenOutcome.StorageUnavailable;
                }
                // Once first_open is recorded as done for this install, nothing is staged or sent
                // again.
                if (_store.IsFirstOpenDone(identity.InstallId)) return AttributionFirstOpenOutcome.Delivered;
                pending = _store.ReadPendingFirstOpen();
                if (pending == null)
                {
                    pending = _store.WritePendingFirstOpenIfAbsent(
                        new AttributionFirstOpenEvent(_uuid(), _now(), identity, _context));
                }
                if (pending == null) return AttributionFirstOpenOutcome.StorageUnavailable;
                // A pending event stored for a different install id (compared case-insensitively)
                // is not sent under the current identity.
                if (!string.Equals(pending.Identity.InstallId, identity.InstallId, StringComparison.OrdinalIgnoreCase))
                {
                    SafeLog("attribution first_open outcome=storage_mismatch");
                    return AttributionFirstOpenOutcome.StorageMismatch;
                }
                SafeLog("attribution first_open event=" + AttributionFormat.Short(pending.EventId) +
                        " install=" + AttributionFormat.Short(identity.InstallId) + " outcome=staged");
            }
            // Capture-only mode ends here with the event stored but not sent.
            if (!_deliveryEnabled) return AttributionFirstOpenOutcome.Staged;

            // Delivery-only mode: nothing is created, and only an identity and pending event saved
            // by an earlier run can be sent.
            if (identity == null)
            {
                identity = _store.ReadIdentity();
                if (identity == null) return AttributionFirstOpenOutcome.StorageUnavailable;
                if (_store.IsFirstOpenDone(identity.InstallId)) return AttributionFirstOpenOutcome.Delivered;
                pending = _store.ReadPendingFirstOpen();
            }
            // Без записанного pending доставлять нечего.
            if (pending == null) return AttributionFirstOpenOutcome.StorageUnavailable;
            if (!string.Equals(pending.Identity.InstallId, identity.InstallId, StringComparison.OrdinalIgnoreCase))
            {
                SafeLog("attribution first_open outcome=storage_mismatch");
                return AttributionFirstOpenOutcome.StorageMismatch;
            }

            // Same attempt and backoff schedule as app events: four attempts, three sleeps.
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                var delivery = _api.SendFirstOpen(pending);
                SafeLog("attribution first_open event=" + AttributionFormat.Short(pending.EventId) +
                        " install=" + AttributionFormat.Short(identity.InstallId) +
                        " attempt=" + attempt.ToString(CultureInfo.InvariantCulture) +
                        " outcome=" + delivery.Reason + Verdict(delivery));
                if (delivery.Terminal)
                {
                    // The terminal reply is recorded through the store along with the current
                    // time.
                    _store.MarkFirstOpenTerminal(pending, delivery, _now());
                    return delivery.Kind != AttributionDeliveryKind.Delivered ? AttributionFirstOpenOutcome.PermanentFailure : AttributionFirstOpenOutcome.Delivered;
                }
                if (attempt < 4) _sleep(RetryDelayMs(attempt, delivery.RetryAfterSeconds));
            }
            return AttributionFirstOpenOutcome.PendingRetry;
        }

        /// <summary>Экспоненциальный бэкофф от 5 с (кэп 900 с) плюс до 25% джиттера; Retry-After учитывается, но не больше суток.</summary>
        private int RetryDelayMs(int attempt, int retryAfterSeconds)
        {
            // Example: attempt 1 gives step 0 and a 5,000 ms base, attempt 2 gives 10,000 ms,
            // attempt 3 gives 20,000 ms; from step 8 on, 5 * 256 = 1,280 s is capped to 900 s.
            var step = Math.Min(Math.Max(attempt - 1, 0), 8);
            var capMs = Math.Min(5 * (1 << step), 900) * 1000;
            // Jitter adds 0 to 25% of the base; with a base of 5,000 ms and random 0.5 that is 625
            // ms, giving 5,625 ms.
            var delayMs = (int)(capMs * 0.25 * Math.Max(0d, Math.Min(1d, _random())));
            var resultMs = capMs + delayMs;
            if (retryAfterSeconds > 0)
            {
                // Retry-After only lengthens the delay: 30 s turns 5,625 ms into 30,000 ms, and
                // values above 86,400 s are clamped to one day.
                resultMs = Math.Max(resultMs, Math.Min(retryAfterSeconds, 86400) * 1000);
            }
            return resultMs;
        }

        private void SafeLog(string message)
        {
            // Log delegate failures are swallowed so logging can never change an outcome.
            try { _log(message); } catch (Exception) { }
        }

        /// <summary>
        /// Adds only the flags the server reported; for example, Attributed=true and Duplicate
        /// unset give " attributed=true".
        /// </summary>
        private static string Verdict(AttributionDelivery delivery)
        {
            var suffix = string.Empty;
            if (delivery.Attributed.HasValue) suffix += " attributed=" + (delivery.Attributed.Value ? "true" : "false");
            if (delivery.Duplicate.HasValue) suffix += " duplicate=" + (delivery.Duplicate.Value ? "true" : "false");
            return suffix;
        }

        private static double SecureRandomDouble()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // [0, 1): равномерно по 32 битам криптостойкого генератора.
            return BitConverter.ToUInt32(bytes, 0) / 4294967296.0;
        }
    }
}
