/*
 * Startup half of the main window. The constructor wires telemetry, the heartbeat client, the
 * backend API clients and the content and bypass-list stores, then builds the UI and, outside demo
 * mode, subscribes to the core and tun process events. For a live instance it also starts a
 * thread-pool recovery that stops leftover tun processes and restores any pending route snapshot,
 * keeping `_startupNetworkReady` reset until that work ends. Device-id resolution also runs on the
 * thread pool and marshals back to the UI thread. There `ApplyDeviceId` pushes the id into every
 * client before queued callbacks run. The demo flag skips settings, heartbeat, attribution and
 * process events, and the static preview factories build demo windows with an embedded section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cydatra.App.Clock;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.App.Bypass;
using Action = System.Action;
using Encoding = System.Text.Encoding;
using Convert = System.Convert;
using Console = System.Console;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Верхнеуровневое окно Cydatra. Живёт в системном трее: крестик сворачивает окно в трей,
    /// чтобы туннель не рвался.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter
    {
        private readonly ConnectionOperationCoordinator _connectionOperations =
            new ConnectionOperationCoordinator();
        private readonly object _attributionBindLock = new object();
        private readonly object _tokenLock = new object();
        private readonly object _accountSessionLock = new object();
        /// <summary>
        /// The service strip starts in full mode until something switches it.
        /// </summary>
        private ServiceStrip.StripMode _stripMode = ServiceStrip.StripMode.Full;
        private bool _updateLastRequestLeftMachine = true;

        private readonly DeviceIdResolution _deviceIdResolution = new DeviceIdResolution();

        private readonly SessionHealthProbeGate _healthProbes = new SessionHealthProbeGate();

        private readonly object _telemetryOwnerIo = new object();
        private readonly object _diagnosticPolicyLock = new object();

        /// <summary>
        /// Volatile because it can be written and read on different threads. It holds a short phase
        /// label for diagnostics and starts as "idle".
        /// </summary>
        private volatile string _connectPhaseForDiag = "idle";
        /// <summary>
        /// DateTime.MinValue means no activation check has been recorded yet.
        /// </summary>
        private System.DateTime _lastActivationCheckUtc = System.DateTime.MinValue;

        /// <summary>
        /// Created signalled, so waiting on it before recovery starts does not block.
        /// BeginStartupNetworkRecovery resets it and sets it again in a finally block, so it ends
        /// signalled even when recovery throws.
        /// </summary>
        private readonly ManualResetEventSlim _startupNetworkReady = new ManualResetEventSlim(true);
        private readonly object _networkWakeSync = new object();
        /// <summary>
        /// Volatile so that a whole new ports object can be swapped in and seen by other threads
        /// without a lock.
        /// </summary>
        private volatile LocalPorts _sessionPorts = LocalPorts.Default;
        /// <summary>
        /// Starts as an empty array rather than null, so readers can enumerate it without a null
        /// check.
        /// </summary>
        private volatile int[] _busyLocalPorts = new int[0];
        private readonly Ui.SectionNav _nav = new Ui.SectionNav();
        /// <summary>True, если выход из раздела был возвратом; false — переходом (нижняя вкладка).</summary>
        private bool _sectionCloseIsBack = true;
        private System.DateTime _lastStatusRefreshUtc = System.DateTime.MinValue;
        private readonly object _offerClaimLock = new object();
        private readonly object _offerGate = new object();
        private OfferPolicy _offerPolicy = OfferPolicy.Defaults();

        private readonly HashSet<string> _updateCheckFailReported = new HashSet<string>();
        private readonly UpdateInstallGuard _installGuard = new UpdateInstallGuard();

        private int _proxyGuardCalmTicks = 20;

        /// <summary>
        /// The settle state is built around its own subscription activation window, which no other
        /// field shares.
        /// </summary>
        private readonly PaymentSettleState _paymentSettle =
            new PaymentSettleState(new SubscriptionActivationWindow());
        private readonly ActivationPause _activationPause = new ActivationPause();
        private readonly SubscriptionRevisionRetry _subRevRetry = new SubscriptionRevisionRetry();
        /// <summary>
        /// Ordinal comparison, so keys match exactly by character, including case.
        /// </summary>
        private readonly HashSet<string> _funnelPriceShown = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _serviceNoticeSkipLogged = new HashSet<string>(StringComparer.Ordinal);

        private readonly CorePanicRestartPolicy _panicRestarts = new CorePanicRestartPolicy();

        private int _uplinkReconnectTick = int.MinValue;
        private bool _sessionOwnedProbeAllowed = true;
        private readonly ReconnectLoopDetector _loopDetector = new ReconnectLoopDetector();
        private readonly SelfHealBudget _selfHealBudget = new SelfHealBudget();
        private readonly AllNodesFailedGate _allNodesFailedGate = new AllNodesFailedGate();

        private readonly LocationSession _loc = new LocationSession();
        private readonly LocationCatalogSchedule _locCatalogSchedule = new LocationCatalogSchedule();
        /// <summary>
        /// A placeholder grid for size 0. BuildUi replaces it once the work area and DPI are known.
        /// </summary>
        private Grid _grid = GridFor(0);
        /// <summary>
        /// Both timestamps are UTC. BuildPulseSnapshot turns them into the uptime and time-in-state
        /// second counts.
        /// </summary>
        private readonly DateTime _startedAt = DateTime.UtcNow;
        private DateTime _stateSince = DateTime.UtcNow;
        private readonly DpapiStore _tokenStore = new DpapiStore(null);
        private readonly SystemProxy _systemProxy = new SystemProxy(null);
        private readonly XrayProcess _core = new XrayProcess();
        private readonly TunProcess _tun = new TunProcess();
        private readonly NetworkRoutes _routes = new NetworkRoutes(null);

        private List<VlessLink> _profiles = new List<VlessLink>();
        private ConnectionMode _selectedMode = ConnectionMode.Full;
        /// <summary>
        /// Selected and active mode both start as Full. BuildUi reloads the selected mode from
        /// settings and copies it into the active mode.
        /// </summary>
        private ConnectionMode _activeMode = ConnectionMode.Full;
        private readonly BrowserProxyWatch _browserWatch = new BrowserProxyWatch();
        private readonly TorrentPortWatch _torrentWatch = new TorrentPortWatch();
        private readonly AutoTrialGate _autoTrialGate = new AutoTrialGate();
        private readonly ResumeSignalGate _resumeGate =
            new ResumeSignalGate(TimeSpan.FromSeconds(5));
        private TunDirectRules _attemptDirectRules = TunDirectRules.None;
        private readonly HashSet<string> _broadcastCardIds = new HashSet<string>();
        /// <summary>
        /// An empty signature, so the first set of broadcast cards always differs from it.
        /// </summary>
        private string _broadcastCardsSignature = string.Empty;
        private readonly HashSet<string> _broadcastDeclineLogged = new HashSet<string>();
        private readonly HashSet<string> _broadcastAfterOfferLogged = new HashSet<string>();
        private readonly HashSet<string> _broadcastOfferHoldLogged = new HashSet<string>();
        private readonly HashSet<string> _broadcastPaywallHoldLogged = new HashSet<string>();
        private readonly System.Collections.Generic.Dictionary<string, string> _docRowTitles =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// The constructor is private. In demo mode it skips settings reads, the heartbeat, core
        /// logging, attribution and process events, but it still creates the API clients and stores
        /// so the UI can bind to them.
        /// </summary>
        private MainForm(TelemetryClient telemetry, string deviceId, bool demo)
        {
            _telemetry = telemetry;
            // A null id is stored as an empty string so later checks and assignments never see
            // null.
            _deviceId = deviceId ?? string.Empty;
            _demo = demo;

            if (!demo)
            {
                // If the signed-out flag cannot be read, the form assumes the account is signed
                // out.
                try
                {
                    _accountSignedOut = AppSettings.AccountSignedOut;
                }
                catch (Exception)
                {
                    _accountSignedOut = true;
                }
            }

            if (!demo)
            {
                // The heartbeat is enabled when there is no telemetry client or when telemetry is
                // enabled. Each callback routes one kind of server push back into this form, and
                // WaitWanted lets the form ask the client to hold its wait.
                _pulse = new HeartbeatClient("https://backend.example", AppSettings.AppTag, BuildPulseSnapshot)
                {
                    DeviceId = _deviceId,
                    Enabled = telemetry == null || telemetry.Enabled,
                    OnUpdateFlag = OnPulseUpdateFlag,
                    OnNotices = OnPulseNotices,
                    OnServiceNotices = OnPulseServiceNotices,
                    OnBroadcastNotices = OnPulseBroadcasts,
                    BroadcastUrlAllowed = ContentUrl.IsAllowed,
                    OnSupportGate = OnPulseSupportGate,
                    OnSubscriptionRevision = OnPulseSubRev,
                    OnQuestRevChanged = OnPulseQuestRev,
                    OnBypassRev = OnPulseBypassRev,
                    OnTrialOffer = OnPulseTrialOffer,
                    OnDebugLogChanged = ApplyTelemetryDebugPolicy,
                    OnCoreLogLevers = OnPulseCoreLogLevers,
                    WaitWanted = ShouldHoldHeartbeatWait
                };
                RestoreCoreLogLevers();
                // The pipeline gets its clock as an Environment.TickCount delegate rather than
                // reading the time itself.
                _coreLog = new CoreLogPipeline(
                    WireCoreLogLine,
                    CoreLogDebugAllowed,
                    CoreLogBacklogged,
                    () => Environment.TickCount);
                try
                {
                    // If the launch count cannot be read, _launchSeq keeps its default and the
                    // heartbeat reports that.
                    _launchSeq = AppSettings.LaunchCount;
                }
                catch (Exception)
                {
                }
                if (telemetry != null)
                {
                    // The lambda captures this local rather than the field, so it keeps using the
                    // heartbeat instance created above.
                    HeartbeatClient pulse = _pulse;
                    AppLogStream.Configure(
                        line => telemetry.Track("app_log", "info", line, null, null),
                        () => pulse.DebugLogAllowed,
                        () => telemetry.Flush());
                }
            }

            try
            {
                // Failures here are swallowed so that a telemetry storage problem cannot stop the
                // window from being built.
                StartTelemetryStorage();
            }
            catch
            {
            }

            _api = new TrialApi("https://backend.example", deviceId, AppSettings.AppTag, null, 20000);
            _billing = new BillingApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _auth = new AuthApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _chat = new SupportChatApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _quest = new QuestApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _referral = new ReferralApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);

            if (!demo)
            {
                try
                {
                    _questTab = AppSettings.QuestTab;
                    _questTabTitle = AppSettings.QuestTabTitle;
                }
                catch (Exception)
                {
                }
                // The cached account snapshot is restored before endpoints are attached, so the UI
                // built later starts from the last known account data.
                RestoreAccountSnapshot();
                AttachBackendEndpoints();
            }

            _subscription = new SubscriptionClient(deviceId, AppSettings.AppTag, 20000);
            // Demo windows get a null coordinator, which is why ApplyDeviceId checks it for null.
            _attribution = demo
                ? null
                : new AttributionCoordinator(
                    "https://backend.example",
                    AppSettings.AppTag,
                    new AttributionFirstOpenContext("legacy", AppSettings.Arch, "1.4.119", AppSettings.OsDescription),
                    AppLog.Write);
            // In demo mode the store gets no API and a false flag, so it only serves what it holds
            // locally.
            _contentStore = new ContentStore(
                demo ? null : new ContentApi("https://backend.example", deviceId, AppSettings.AppTag, 20000),
                !demo);
            _contentStore.Changed += OnContentChanged;
            _bypassListApi = demo
                ? null
                : new Cydatra.App.Bypass.BypassListApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _bypassListStore = new Cydatra.App.Bypass.BypassListStore(_bypassListApi, !demo);
            _bypassListStore.Changed += OnBypassListChanged;

            // _liveInstance is set so EmergencyCleanupAsync can find this window. Recovery starts
            // before BuildUi, so it runs on the thread pool while the UI is built.
            if (!_demo)
            {
                _liveInstance = this;
                BeginStartupNetworkRecovery();
                ApiBypassGuard.Session.LinkAvailable = UplinkAvailability.IsRealUplinkUp;
            }

            BuildUi();

            if (!_demo)
            {
                // Process exit and output events are wired only for a live instance, because demo
                // windows never start these processes.
                _core.ExitedDetailed += OnCoreExited;
                _tun.ExitedDetailed += OnTunExited;
                _core.OutputLine += OnCoreOutputLine;
                _tun.OutputLine += OnTunOutputLine;
                LoadUpdateNotice();
            }
        }

        /// <summary>
        /// Resets the ready event and queues recovery on the thread pool. Orphaned tun processes
        /// are stopped first, then the route snapshot is restored. Any exception sets
        /// _networkRestoreFailed, and the finally block releases waiters on every path.
        /// </summary>
        private void BeginStartupNetworkRecovery()
        {
            _startupNetworkReady.Reset();
            int startTick = Environment.TickCount;
            // Read on the calling thread before the work item runs, so the log line reflects
            // whether a snapshot existed at launch, before the restore clears it.
            bool hadSnapshot = SafeHasPendingSnapshot();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    StopOrphanedTunAtStart();
                    RestoreNetworkAfterCrash();
                }
                catch (Exception ex)
                {
                    AppLog.Write(
                        "startup_restore_fail " + ex.GetType().Name + ": " + ex.Message,
                        "startup_restore status=fail error=" + ex.GetType().Name);
                    _networkRestoreFailed = true;
                }
                finally
                {
                    _startupNetworkReady.Set();
                }

                // TickCount subtraction in the default unchecked context still gives the right
                // elapsed time across a counter wrap.
                int elapsedMs = Environment.TickCount - startTick;
                // The done line is logged only when a snapshot existed or the restore took at
                // least StartupRestoreNoticeMs, so quick clean starts stay quiet.
                if (hadSnapshot || elapsedMs >= StartupRestoreNoticeMs)
                {
                    string elapsed = elapsedMs.ToString(CultureInfo.InvariantCulture);
                    AppLog.Write(
                        "startup_restore done elapsed_ms=" + elapsed + " snapshot=" + (hadSnapshot ? "yes" : "no"),
                        "startup_restore status=done elapsed_ms=" + elapsed + " snapshot=" + (hadSnapshot ? "1" : "0"));
                }
                // If the window has not been shown yet, nothing is posted here.
                if (_windowShown)
                    OnUi(new MethodInvoker(ShowNetworkRestoreFailureOnce));
            });
        }

        /// <summary>
        /// A failing check counts as "snapshot pending". That errs toward logging the recovery
        /// result.
        /// </summary>
        private bool SafeHasPendingSnapshot()
        {
            try
            {
                return _routes.HasPendingSnapshot;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Runs only when a snapshot is pending. Warnings are logged even when the restore
        /// succeeds. A failed result or an exception sets _networkRestoreFailed for the one-time
        /// dialog.
        /// </summary>
        private void RestoreNetworkAfterCrash()
        {
            try
            {
                if (!_routes.HasPendingSnapshot)
                    return;

                AppLog.Write("route_backup found, restoring network settings");
                RestoreResult result = _routes.RestoreFromBackupIfAny(15000, 20000);
                foreach (string warning in _routes.Warnings)
                    AppLog.Write("route_restore_warning " + warning);
                if (!result.Success)
                {
                    AppLog.Write("route_restore_fail " + result.ErrorSummary);
                    _networkRestoreFailed = true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("route_restore_fail " + ex.GetType().Name + ": " + ex.Message);
                _networkRestoreFailed = true;
            }
        }

        /// <summary>
        /// Stops leftover tun processes owned by this app before any route restore. A line is
        /// logged only when owned processes were found or the inventory failed, and adapter details
        /// only when the result has them. Exceptions are logged and never stop startup.
        /// </summary>
        private void StopOrphanedTunAtStart()
        {
            try
            {
                TunOrphanStopResult result = TunProcess.StopOwnedOrphans(TunExePath);
                // The stop result is read through its OwnedProcessStopResult view to get the
                // common count, failure flag and summary.
                OwnedProcessStopResult owned = result;
                if (owned.OwnedCount > 0 || owned.InventoryFailed)
                    AppLog.Write("tun_orphan_start " + owned.Summary());

                LegacyTunCleanupResult adapters = result.AdapterCleanup;
                if (adapters != null)
                {
                    AppLog.Write(
                        "tun_adapter inventory=" + (adapters.InventoryAvailable ? "ok" : "failed")
                        + " wintun=" + adapters.WintunAdapters.ToString(CultureInfo.InvariantCulture)
                        + " owned_shape=" + adapters.StrictOwnedShape.ToString(CultureInfo.InvariantCulture)
                        + " marker=" + adapters.MarkerState);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("tun_orphan_start_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates to DeviceId.IsUsable, so an empty id, which the constructor stores for null,
        /// is judged there.
        /// </summary>
        private bool HasDeviceId
        {
            get { return DeviceId.IsUsable(_deviceId); }
        }

        /// <summary>
        /// Pushes one id into every client that sends it, including the optional bypass,
        /// attribution, telemetry and heartbeat clients. It then calls OnLocationsDeviceIdReady
        /// last, after all clients hold the new id.
        /// </summary>
        private void ApplyDeviceId(string deviceId)
        {
            _deviceId = deviceId ?? string.Empty;
            _api.DeviceId = _deviceId;
            _billing.DeviceId = _deviceId;
            _auth.DeviceId = _deviceId;
            _chat.DeviceId = _deviceId;
            _quest.DeviceId = _deviceId;
            _referral.DeviceId = _deviceId;
            _subscription.DeviceId = _deviceId;
            if (_bypassListApi != null)
                _bypassListApi.DeviceId = _deviceId;
            if (_attribution != null)
                _attribution.DeviceHwid = _deviceId;
            if (_telemetry != null)
            {
                _telemetry.DeviceId = _deviceId;
                // The pay-funnel sender is rebound only when telemetry exists. Its lambda reads
                // the _telemetry field at send time.
                PayFunnel.Sender = (type, level, message, data) =>
                    _telemetry.Track(type, level, message, data, null);
            }
            if (_pulse != null)
                _pulse.DeviceId = _deviceId;
            OnLocationsDeviceIdReady();
        }

        /// <summary>
        /// Builds the heartbeat payload from current state. Connecting and Disconnecting both
        /// report as Connecting, and every other state, including Error, reports as Disconnected.
        /// </summary>
        private PulseSnapshot BuildPulseSnapshot()
        {
            DateTime now = DateTime.UtcNow;
            PulseState state;
            switch (_state)
            {
                case ConnectionState.Connected:
                    state = PulseState.Connected;
                    break;
                case ConnectionState.Connecting:
                case ConnectionState.Disconnecting:
                    state = PulseState.Connecting;
                    break;
                default:
                    state = PulseState.Disconnected;
                    break;
            }

            string key;
            KeySource keySource;
            string manualUrl = SafeManualSubUrl();
            string accountUrl = _account == null ? null : _account.SubUrl;
            // A manually entered subscription URL wins over the account URL. For example, an empty
            // manual URL plus an account URL gives KeySource.Account, and only the fingerprint of
            // the key is sent.
            if (!string.IsNullOrEmpty(manualUrl))
            {
                key = manualUrl;
                keySource = KeySource.Manual;
            }
            else if (!string.IsNullOrEmpty(accountUrl))
            {
                key = accountUrl;
                keySource = KeySource.Account;
            }
            else
            {
                key = string.Empty;
                keySource = KeySource.None;
            }

            return new PulseSnapshot
            {
                State = state,
                SinceSeconds = (int)(now - _stateSince).TotalSeconds,
                UptimeSeconds = (int)(now - _startedAt).TotalSeconds,
                LaunchSeq = _launchSeq,
                Node = _activeProfile == null ? null : _activeProfile.Host,
                SessionUpBytes = 0L,
                SessionDownBytes = 0L,
                KeyFingerprint = HeartbeatClient.AccessKeyFingerprint(key),
                KeySource = keySource
            };
        }

        /// <summary>
        /// A settings read failure becomes null, which BuildPulseSnapshot treats the same as no
        /// manual URL.
        /// </summary>
        private static string SafeManualSubUrl()
        {
            try
            {
                return AppSettings.SubscriptionUrl;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A settings read failure becomes false, so auto-connect stays off when the setting is
        /// unreadable.
        /// </summary>
        private static bool SafeAutoConnectEnabled()
        {
            try
            {
                return AppSettings.AutoConnectEnabled;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A one-shot check. The mark is cleared before UpdateResumePolicy decides, so it can apply
        /// at most once per mark. If clearing fails, it returns false instead of resuming with a
        /// mark that would still be present at the next launch.
        /// </summary>
        private static bool ConsumeUpdateResumeMark()
        {
            DateTime mark;
            try
            {
                mark = AppSettings.ResumeAfterUpdateMark;
            }
            catch (Exception)
            {
                return false;
            }
            if (mark == DateTime.MinValue)
                return false;

            try
            {
                AppSettings.ResumeAfterUpdateMark = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                AppLog.Write("update_resume_mark_clear_fail " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            return UpdateResumePolicy.ShouldResume(mark, DateTime.UtcNow);
        }

        /// <summary>
        /// Runs onReady at once when an id is already usable. Otherwise it starts a worker only if
        /// the resolution gate's Begin returns true. In demo mode it returns without calling
        /// onReady.
        /// </summary>
        private void ResolveDeviceIdAsync(Action onReady)
        {
            if (_demo)
                return;
            if (HasDeviceId)
            {
                if (onReady != null)
                    onReady();
                return;
            }
            if (!_deviceIdResolution.Begin(onReady))
                return;

            // The connect epoch is captured at the start so a late failure can tell whether the
            // user's context has moved on.
            int resolutionEpoch = ConnectEpoch;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string resolved = null;
                try
                {
                    resolved = DeviceIdCache.Resolve(12000);
                }
                catch (Exception ex)
                {
                    AppLog.Write("hwid_resolve_error " + ex.GetType().Name);
                }

                OnUi(new MethodInvoker(() =>
                {
                    // Complete hands back the callbacks queued during resolution. On failure they
                    // are never run.
                    Action[] waiting = _deviceIdResolution.Complete(resolved != null);
                    if (resolved == null)
                    {
                        AppLog.Write("hwid_resolve_fail");
                        int? intentEpoch = _hwidConnectIntentEpoch;
                        _hwidConnectIntentEpoch = null;
                        // A connect intent recorded during resolution takes precedence over the
                        // start epoch. The error card is shown only if that epoch is not stale, so
                        // an abandoned attempt does not produce it.
                        bool current = intentEpoch.HasValue
                            ? !IsStale(intentEpoch.Value)
                            : !IsStale(resolutionEpoch);
                        if (current)
                            ShowDeviceIdFailure();
                        return;
                    }

                    // On success the order matters: clients get the id first, then the account
                    // refresh and heartbeat start can use it, and only then do the waiting
                    // callbacks run.
                    ApplyDeviceId(resolved);
                    _hwidConnectIntentEpoch = null;
                    string report = DeviceId.LastGatherReport;
                    AppLog.Write(report.Length > 0 ? "hwid_ready " + report : "hwid_ready");
                    RefreshAccountAsync();
                    if (_pulse != null && !_pulse.IsArmed) _pulse.Start();
                    foreach (Action callback in waiting)
                        callback();
                }));
            });
        }

        /// <summary>
        /// Clears all four error-card button flags so a new error does not inherit buttons from an
        /// earlier one.
        /// </summary>
        private void ResetErrorCardButtons()
        {
            _errorNeedsSubscription = false;
            _errorDeviceLimit = false;
            _errorSupport = false;
            _errorChoosePlan = false;
        }

        /// <summary>
        /// Button flags are cleared before the headline and state change, so the card shows only
        /// its own message and no plan, support or device-limit buttons.
        /// </summary>
        private void ShowDeviceIdFailure()
        {
            ResetErrorCardButtons();
            _errorHeadline = "Не удалось определить устройство";
            SetState(
                ConnectionState.Error,
                "Cydatra не смогла прочитать идентификатор этого компьютера. Нажмите «Повторить»; если не помогает — пришлите журнал в поддержку.");
        }

        /// <summary>
        /// The flag is cleared before the modal dialog, so a second queued invoke returns early and
        /// the notice appears at most once per failure.
        /// </summary>
        private void ShowNetworkRestoreFailureOnce()
        {
            if (!_networkRestoreFailed)
                return;
            _networkRestoreFailed = false;
            MessageBox.Show(
                this,
                "Прошлый сеанс завершился нештатно, и вернуть сетевые настройки этого" + Environment.NewLine +
                "компьютера не удалось. Если сайты не открываются — помогает перезагрузка." + Environment.NewLine +
                Environment.NewLine +
                "Cydatra попробует вернуть их ещё раз при следующем запуске.",
                "Cydatra",
                MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Each call inspects the clock. An inspection error is only logged. A broken clock opens a
        /// modal dialog, and the account is refreshed only if the dialog reports a repair.
        /// </summary>
        private void ShowClockWarningOnce()
        {
            ClockCheck check;
            try
            {
                check = ClockHealth.Inspect();
            }
            catch (Exception ex)
            {
                AppLog.Write("clock_check_fail " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            if (!check.Broken)
                return;

            AppLog.Write(
                "clock_broken " + check.Verdict
                + " local=" + check.LocalNowUtc.ToString("o", CultureInfo.InvariantCulture)
                + " reference=" + check.ReferenceUtc.ToString("o", CultureInfo.InvariantCulture));
            using (var dialog = new ClockForm(check, null))
            {
                dialog.ShowDialog(this);
                if (dialog.Repaired)
                {
                    AppLog.Write("clock_repaired, refreshing account");
                    RefreshAccountAsync();
                }
            }
        }

        /// <summary>
        /// Static teardown for the live window. Clearing _liveInstance first makes repeat calls
        /// return at once. Advancing the connect epoch marks in-flight work as stale before cleanup
        /// begins.
        /// </summary>
        internal static async Task EmergencyCleanupAsync()
        {
            MainForm form = _liveInstance;
            if (form == null)
                return;

            _liveInstance = null;
            form._teardownActive = true;
            form.AdvanceConnectEpoch(true);
            try
            {
                // Tray icon errors are ignored, so the session cleanup below still runs.
                if (form._trayIcon != null)
                {
                    form._trayIcon.Visible = false;
                    form._trayIcon.Dispose();
                }
            }
            catch (Exception)
            {
            }
            // ConfigureAwait(false) keeps the continuation off the UI thread's context, which may
            // no longer be pumping during teardown.
            await form.QueueSessionCleanup(TunStopReasonCrash, true, true, 0).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a demo window with no telemetry and an id hashed from a fixed string. The preview
        /// helpers take the demo-state string by ref, so the later steps use what they leave of it.
        /// </summary>
        internal static MainForm CreateForPreview(string demoState)
        {
            PreviewShrink = TakePreviewShrink(ref demoState);
            bool quest = TakePreviewQuest(ref demoState);
            var form = new MainForm(null, DeviceId.Hash("cydatra-ui-preview"), true);
            if (quest)
            {
                form._questTab = true;
                form._questTabTitle = "Дни за друзей";
                form.UpdateSideNav();
            }
            form.ApplyDemoState(demoState);
            form.ApplyTelegramPreviewDocument();
            form.ApplyServerDocPreviewDocuments();
            form.ApplyLocationPreview(demoState);
            return form;
        }

        /// <summary>
        /// Lowercases and trims the section name. Names starting with "quest" get the
        /// "active+quest" state, so " Quest:x" becomes "quest:x" on a quest-enabled window. The
        /// section is stored for later embedding.
        /// </summary>
        internal static MainForm CreateForSectionPreview(string section)
        {
            string name = (section ?? string.Empty).Trim().ToLowerInvariant();
            MainForm form = CreateForPreview(
                name.StartsWith("quest", StringComparison.Ordinal) ? "active+quest" : "active");
            form._demoSection = name;
            return form;
        }

        /// <summary>
        /// Splits at the first colon into section and argument: "pc:foo" gives name "pc" and arg
        /// "foo", which becomes InstallPartForm preview "pc-foo". Aliases such as "bell" or "chat"
        /// map to one navigation key, and unknown names return before any form is created.
        /// </summary>
        private void EmbedDemoSection(string name)
        {
            string arg = string.Empty;
            int colon = name.IndexOf(':');
            if (colon >= 0)
            {
                arg = name.Substring(colon + 1);
                name = name.Substring(0, colon);
            }

            Form section;
            string key;
            switch (name)
            {
                case "profile":
                    section = ProfileForm.CreateForPreview(arg);
                    key = "profile";
                    break;
                case "payment":
                case "plans":
                    section = PaymentForm.CreateForPreview(arg);
                    key = "plans";
                    break;
                case "notices":
                case "bell":
                    section = NoticesForm.CreateForPreview(arg);
                    key = "notices";
                    break;
                case "adddevice":
                case "add_device":
                    section = AddDeviceForm.CreateForPreview(arg);
                    key = "add_device";
                    break;
                case "phone":
                    section = PhoneForm.CreateForPreview(arg);
                    key = "phone";
                    break;
                case "tv":
                    section = InstallPartForm.CreateForPreview("tv");
                    key = "tv";
                    break;
                case "pc":
                    section = InstallPartForm.CreateForPreview("pc" + (arg.Length > 0 ? "-" + arg : string.Empty));
                    key = "pc";
                    break;
                case "quest":
                    section = QuestForm.CreateForPreview(arg);
                    key = "quest";
                    break;
                case "tg":
                case "telegram":
                    section = TelegramProxyForm.CreateForPreview(arg);
                    key = "tg";
                    break;
                case "device2":
                    section = ServerDocForm.CreateForPreview("device2", arg);
                    key = "device2";
                    break;
                case "site":
                    section = ServerDocForm.CreateForPreview("site", arg);
                    key = "site";
                    break;
                case "location":
                    {
                        LocationPickerModel model = LocationPickerModelNow();
                        section = LocationForm.CreateForPreview(
                            arg,
                            model.Catalog.IsEmpty ? LocationForm.PreviewModel(null) : model);
                        key = "location";
                        break;
                    }
                case "support":
                case "chat":
                    section = ChatForm.CreateForPreview(arg);
                    key = "support";
                    break;
                case "login":
                case "auth":
                    section = AuthForm.CreateForPreview(string.Empty);
                    key = "auth";
                    break;
                case "settings":
                    section = SettingsForm.CreateForPreview(arg);
                    key = "settings";
                    break;
                case "bypass":
                    section = BypassForm.CreateForPreview(arg);
                    key = "bypass";
                    break;
                case "devices":
                    section = DevicesForm.CreateForPreview(arg);
                    key = "devices";
                    break;
                case "history":
                case "payments":
                    section = PaymentsHistoryForm.CreateForPreview(arg);
                    key = "payments";
                    break;
                case "logs":
                    section = new LogsForm();
                    key = "logs";
                    break;
                default:
                    return;
            }

            // The section is attached only when navigation accepts the key. Otherwise the created
            // form is disposed so it does not leak.
            if (_nav.Enter(key))
            {
                AttachSection(section, null);
                return;
            }
            section.Dispose();
        }

        /// <summary>
        /// Sizes the window from the work area and DPI and builds its controls and timers. Live
        /// instances then load saved mode, email and notice state. The initial Disconnected state
        /// and the mode, plan, bell and counter refreshes run last, after every control they update
        /// exists.
        /// </summary>
        private void BuildUi()
        {
            Text = "Cydatra";
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle workAreaUnique;
            float dpiScaleUnique;
            HomeWorkArea(out workAreaUnique, out dpiScaleUnique);
            int width = HomeClientWidth(
                workAreaUnique.Width,
                dpiScaleUnique);
            int stageWidth = StageWidthFor(width);

            // The grid comes from the shrink WindowFit computes for the work-area height and DPI,
            // capped by the ceiling for this stage width. Demo windows can override it with
            // PreviewShrink.
            _grid = GridFor(Cydatra.App.Ui.WindowFit.MainShrink(640, workAreaUnique.Height, dpiScaleUnique,
                MainShrinkCeilingFor(stageWidth)), stageWidth);
            if (_demo && PreviewShrink != null) _grid = GridFor(PreviewShrink.Value, stageWidth);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            // Height follows the chosen grid, while width comes from the work area, so both sizes
            // track the screen.
            ClientSize = new Size(width, HomeWindowHeight(_grid));
            BackColor = Brand.Bg;
            // A one-pixel padding leaves a thin edge of BackColor around the borderless window.
            Padding = new Padding(1);
            Icon = LoadAppIcon();

            _content = new Ui.BufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Brand.Bg
            };
            Controls.Add(_content);

            // Панель встроенного раздела.
            _sectionPanel = new Ui.BufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Brand.Bg,
                Visible = false
            };
            Controls.Add(_sectionPanel);

            KeyPreview = true;

            _titleBar = new Ui.TitleBar
            {
                Text = string.Empty,
                ShowLogo = false,
                ShowDivider = false,
                BackColor = Brand.Bg
            };
            _titleBar.MinimizeRequested += (s, ev) => WindowState = FormWindowState.Minimized;
            _titleBar.BadgeClicked += (s, ev) => OnUpdateBadgeClicked();
            // The close button hides to the tray instead of closing the form.
            _titleBar.CloseRequested += (s, ev) => HideToTray();
            Controls.Add(_titleBar);

            BuildBroadcastBar();

            BuildSideNav(width);
            BuildHeroCard();

            BuildTray();
            BuildTimers();

            FormClosing += OnFormClosing;

            if (!_demo)
            {
                _accountEmail = ReadAccountEmail();
                _selectedMode = ReadTrafficMode();
                // The active mode starts equal to the saved selection, so the first connection
                // uses the stored mode.
                _activeMode = _selectedMode;
                _fallbackNoticeReason = ReadFallbackNoticeShownFor();

                InitTrialNotices();
                InitServiceNotices();
                InitBroadcasts();
            }

            SetState(ConnectionState.Disconnected, "Отключено");
            UpdateModeLine();
            UpdatePlanStrip();
            UpdateBell();
            UpdateCounters();
        }

        /// <summary>
        /// Records the promo click with its screen, then opens the add-device section.
        /// </summary>
        private void OnAndroidPromoClick(string screen)
        {
            NoteUiClick("home_android_promo", screen);
            OpenAddDevice();
        }
        /// <summary>
        /// Shorthand that records a click with no extra detail.
        /// </summary>
        private void NoteUiClick(string button, string screen)
        {
            NoteUiClick(button, screen, null);
        }
    }
}
