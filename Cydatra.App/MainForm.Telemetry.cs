/*
 * Binds the telemetry client to the signed-in account and tracks the binding it should have under
 * _accountSessionLock. A binding counter lets later binds and suspensions cancel queued
 * owner-cache saves. It also feeds core and tunnel output into the log pipeline, swallowing errors
 * so that diagnostics never disturb the connection. Chat actions are run here: mode switches go
 * through the normal connect cycle with a watchdog, and log sending runs on a worker. The rest
 * covers layout arithmetic for the home grid, backend endpoint wiring and probing, and
 * update-check retry timing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Cydatra.Core;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// The policy is loaded on a background task. Settings are read under
        /// _diagnosticPolicyLock, and the token and cached owner scope are loaded. The result is
        /// decided under _accountSessionLock: a binding requested meanwhile wins, and otherwise the
        /// scope follows from sign-out state, token and cache.
        /// </summary>
        private void StartTelemetryStorage()
        {
            // In demo mode, or without a telemetry client, no outbox or owner cache is created.
            // BindTelemetryLocked then returns without doing anything.
            if (_demo || _telemetry is null)
            {
                return;
            }
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cydatra", "diagnostics", "legacy");
            // The outbox and cache are created on the calling thread before the task starts, so
            // binds made from now on find a non-null outbox.
            _telemetryOutbox = new BoundedTelemetryOutbox(Path.Combine(root, "telemetry"));
            _telemetryOwnerCache = new TelemetryOwnerCache(Path.Combine(root, "owner.json"));
            // The epoch is captured before the task starts. A sign-in change while the task runs
            // leaves the binding to that change.
            int epoch = CurrentAccountEpoch();
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    lock (_diagnosticPolicyLock)
                    {
                        _telemetry.Enabled = AppSettings.TelemetryEnabled;
                        ObserveTelemetry(_telemetry.ApplyConsentEpoch(AppSettings.DiagnosticTelemetryEpoch));
                        ObserveTelemetry(_telemetry.ApplyDebugPolicy(
                            AppSettings.DiagnosticDebugAllowed,
                            AppSettings.DiagnosticDebugEpoch));
                    }
                    string token = null;
                    try
                    {
                        token = _tokenStore.Load();
                    }
                    // Identity scope is an optimization only. A locked token store
                    // still reports typed events through the anonymous outbox.
                    catch { }
                    string scope = _telemetryOwnerCache.Load(token);
                    lock (_accountSessionLock)
                    {
                        // This flag is set under the same lock BindTelemetryLocked takes. A bind
                        // either comes earlier and is replayed here, or comes later and
                        // initializes storage itself.
                        _telemetryPolicyLoaded = true;
                        if (_hasDesiredTelemetryBinding)
                        {
                            if (!_desiredTelemetrySuspended)
                            {
                                // A recorded target is replayed, because an earlier bind skipped
                                // storage initialization while the policy was not loaded. A
                                // suspended target stays suspended.
                                BindTelemetryLocked(_desiredTelemetryToken, _desiredTelemetryScope);
                            }
                            return;
                        }

                        // A changed epoch or a sign-out in progress means the cached token may be
                        // stale. Nothing is bound here in that case.
                        if (epoch != _accountEpoch || _accountSignOutInProgress)
                        {
                            return;
                        }
                        if (_accountSignedOut)
                        {
                            // After sign-out the null scope applies, which in BindTelemetryLocked
                            // also rotates the consent epoch.
                            BindTelemetry(null, null);
                        }
                        else if (string.IsNullOrEmpty(token))
                        {
                            BindTelemetry(null, "anonymous");
                        }
                        else if (scope != null)
                        {
                            BindTelemetry(token, scope);
                        }
                        else
                        {
                            // An authenticated token with an unreadable cache is
                            // late-bindable: keep the queue, send nothing, and wait
                            // for the account identity.
                            _telemetry.SuspendContext();
                        }
                    }
                }
                catch
                {
                    // Any failure in the task leaves the client suspended instead of bound to a
                    // guessed identity.
                    if (_telemetry != null)
                    {
                        _telemetry.SuspendContext();
                    }
                }
            });
        }
        /// <summary>
        /// The scope comes from the account id. A missing account, scope or token suspends the
        /// owner instead of falling back to anonymous.
        /// </summary>
        private void BindTelemetryAccount(string token, AccountState account)
        {
            string scope = account == null
                ? null
                : TelemetryOwnerCache.AccountScope(account.AccountId);
            if (scope == null || string.IsNullOrEmpty(token))
            {
                SuspendTelemetryOwner();
                return;
            }
            BindTelemetry(token, scope);
        }

        private void SuspendTelemetryOwner()
        {
            lock (_accountSessionLock)
            {
                // A suspension is an explicit target and invalidates previously
                // queued reloads before those reloads can read the old token.
                System.Threading.Interlocked.Increment(ref _telemetryBinding);
                // The suspension is recorded as the target, so StartTelemetryStorage replays it
                // instead of binding from the cached owner.
                _hasDesiredTelemetryBinding = true;
                _desiredTelemetrySuspended = true;
                _desiredTelemetryToken = null;
                _desiredTelemetryScope = null;
                if (_telemetry != null)
                {
                    _telemetry.SuspendContext();
                }
            }
        }

        /// <summary>
        /// Takes the session lock around BindTelemetryLocked, for callers that do not already hold
        /// it.
        /// </summary>
        private void BindTelemetry(string token, string scope)
        {
            lock (_accountSessionLock)
            {
                BindTelemetryLocked(token, scope);
            }
        }

        /// <summary>
        /// Reads the Exception of a faulted task so it is not left unobserved. The continuation
        /// runs only when the task faults.
        /// </summary>
        private static void ObserveTelemetry(System.Threading.Tasks.Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; },
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        private void BindTelemetryLocked(string token, string scope)
        {
            // Before StartTelemetryStorage has created the outbox, the call returns without even
            // recording the target, so there is nothing to replay.
            if (_telemetry is null || _telemetryOutbox is null)
            {
                return;
            }
            // This bind's number is taken here. The queued owner-cache save compares against it
            // and gives way to any later bind or suspension.
            int binding = System.Threading.Interlocked.Increment(ref _telemetryBinding);
            _hasDesiredTelemetryBinding = true;
            _desiredTelemetrySuspended = false;
            _desiredTelemetryToken = token;
            _desiredTelemetryScope = scope;
            ObserveTelemetry(_telemetry.SetClientToken(token, scope));
            // A null scope rotates the consent epoch to a fresh GUID and stores it in settings.
            // The "anonymous" scope keeps its epoch, and if storing fails the client is suspended.
            if (scope == null)
            {
                try
                {
                    string epoch = Guid.NewGuid().ToString("N");
                    AppSettings.DiagnosticTelemetryEpoch = epoch;
                    ObserveTelemetry(_telemetry.ApplyConsentEpoch(epoch));
                }
                catch
                {
                    _telemetry.SuspendContext();
                    return;
                }
            }
            // Until the policy is loaded, only the token and target are set. StartTelemetryStorage
            // initializes storage later when it replays the target.
            if (!_telemetryPolicyLoaded)
            {
                return;
            }
            ObserveTelemetry(_telemetry.InitializeStorageAsync(
                _telemetryOutbox, scope, false));
            // Null and "anonymous" scopes are never written to the owner cache. Only account
            // scopes are remembered for the next start.
            if (scope == null || scope == "anonymous")
            {
                return;
            }
            // Cached owner is only a startup hint.
            System.Threading.Tasks.Task.Run(delegate
            {
                // The save runs only if no later bind has happened. For example, bind number 5
                // queues a save, a suspension raises the counter to 6, and the save sees 5 and 6
                // differ and skips.
                lock (_telemetryOwnerIo)
                {
                    if (binding != System.Threading.Volatile.Read(ref _telemetryBinding))
                    {
                        return;
                    }
                    _telemetryOwnerCache.Save(token, scope);
                }
            });
        }

        /// <summary>Always writes the line locally; it goes to the wire only when
        /// the repeat gate admits it.</summary>
        private static void WriteGated(string gateKey, string line)
        {
            WriteGated(gateKey, line, line);
        }

        /// <summary>
        /// The repeat key is separate from the line, so lines with varying text can share one
        /// repeat bucket. When the gate refuses, null is passed as the wire text.
        /// </summary>
        private static void WriteGated(string gateKey, string repeatKey, string line)
        {
            bool send = WireRepeatLogGate.ShouldSendToWire(gateKey, repeatKey, Environment.TickCount);
            AppLog.Write(line, send ? line : null);
        }

        /// <summary>Heartbeat fields → set levers. Every change leaves a local line,
        /// and the new stored string survives a restart through Settings.</summary>
        private void OnPulseCoreLogLevers(CoreLogMode? mode, int? rate)
        {
            // Apply returns null when the levers did not change. In that case nothing is logged or
            // stored.
            string changed = CoreLogLevers.Apply(mode, rate);
            if (changed == null)
            {
                return;
            }
            AppLog.Write(changed);
            try
            {
                // A storage failure is only logged. The levers already applied stay in force for
                // this run.
                AppSettings.CoreLogLeversStored = CoreLogLevers.Stored();
            }
            catch (Exception ex)
            {
                AppLog.Write("core_log_store_fail " + ex.GetType().Name);
            }
        }

        /// <summary>Startup: adopt the persisted levers; a corrupt store falls back
        /// to the default.</summary>
        private static void RestoreCoreLogLevers()
        {
            try
            {
                CoreLogLevers.Restore(AppSettings.CoreLogLeversStored);
            }
            catch (Exception)
            {
                CoreLogLevers.Restore(null);
            }
        }

        /// <summary>Sends a locally written line as its own app_log event while
        /// debug logging is allowed.</summary>
        private void WireCoreLogLine(string message)
        {
            // The field is copied to a local so the null check and Track use the same client.
            TelemetryClient client = _telemetry;
            if (client is null || !CoreLogDebugAllowed())
            {
                return;
            }
            client.Track("app_log", "info", message, null);
        }

        /// <summary>
        /// With no heartbeat client, debug logging counts as not allowed.
        /// </summary>
        private bool CoreLogDebugAllowed()
        {
            HeartbeatClient pulse = _pulse;
            return pulse != null && pulse.DebugLogAllowed;
        }

        /// <summary>
        /// A missing client counts as backlogged, so callers see no spare capacity.
        /// </summary>
        private bool CoreLogBacklogged()
        {
            TelemetryClient client = _telemetry;
            return client == null || client.BulkBacklogged;
        }

        /// <summary>One line of a core's stdout/stderr.</summary>
        private void OnCoreOutputLine(long runId, string line)
        {
            // The pipeline field is copied once. Lines that arrive while there is no pipeline are
            // dropped.
            CoreLogPipeline pipe = _coreLog;
            if (pipe != null)
            {
                pipe.OnXrayLine(runId, line);
            }
        }

        /// <summary>The tunnel process's output lines go to the pipeline apart from
        /// Xray's.</summary>
        private void OnTunOutputLine(string line)
        {
            CoreLogPipeline pipe = _coreLog;
            if (pipe != null)
            {
                pipe.OnTunLine(line);
            }
        }

        /// <summary>A failure is dropped: a diagnostics problem never becomes
        /// connection trouble.</summary>
        private void CoreLogTick()
        {
            CoreLogPipeline pipe = _coreLog;
            if (pipe is null)
            {
                return;
            }
            try
            {
                // Called from the one-second UI timer in BuildTimers.
                pipe.Tick();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Ends the pipeline's run for this core; failures are ignored.</summary>
        private void EndCoreLogRun(long runId)
        {
            CoreLogPipeline pipe = _coreLog;
            if (pipe is null)
            {
                return;
            }
            try
            {
                pipe.EndRun(runId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Each core start: the config's own log level, the hosts and
        /// addresses to keep, and the session secrets to mask.</summary>
        private void PrepareCoreLogRun(VlessLink active, string dialAddress, string config)
        {
            // Nothing is prepared without a pipeline or an active link, and any exception during
            // preparation is swallowed.
            CoreLogPipeline pipe = _coreLog;
            if (pipe is null || active is null)
            {
                return;
            }
            try
            {
                // The hosts to keep are the built-in backend hosts, the active node, two fixed
                // probe hosts and the primary backend's host. HostOf can add a null entry if its
                // URL does not parse.
                var keep = new List<string>(BackendEndpoints.BuiltInHosts) { active.Host, "probe.service-host.example", "cp.cloudflare.com", HostOf("https://primary-backend.example") };
                var keepIps = new List<string>() { active.Host };
                // The dial address is kept only when given, next to the node host.
                if (!string.IsNullOrEmpty(dialAddress))
                {
                    keepIps.Add(dialAddress);
                }
                pipe.PrepareRun(new CoreLogRunContext()
                {
                    Variant = ClientCaps.VariantLabel(active),
                    Node = active.Host,
                    KeepHosts = keep,
                    KeepIps = keepIps,
                    Secrets = new List<string>() { active.Uuid, active.PublicKey, active.ShortId,
                        active.Seed, active.QuicKey, active.Password },
                    XrayLogLevel = XrayConfigBuilder.LogLevelOf(config)
                });
            }
            catch (Exception)
            {
                // Log preparation is optional and never connection trouble.
            }
        }

        /// <summary>Authority host of a configured URL, for the telemetry keep-list.</summary>
        private static string HostOf(string url)
        {
            // A null URL becomes an empty string, which TryCreate rejects. Relative or unparsable
            // input gives null, and an absolute URL gives its host.
            Uri uri;
            return Uri.TryCreate(url == null ? string.Empty : url, UriKind.Absolute, out uri)
                ? uri.Host
                : null;
        }

        /// <summary>Exit facts for the core crash event; the crash signature is built
        /// only when the core died.</summary>
        private static Dictionary<string, string> CoreCrashData(CoreFailKind crashKind, int? exitCode,
            bool duringConnect, string crashSite, string runTail, bool otherVpn)
        {
            // A crash signature is built from the run tail only for CoreDied. Every other failure
            // kind sends a null signature.
            string signature = crashKind == CoreFailKind.CoreDied
                ? CrashSignature.Build(runTail)
                : null;
            return CoreCrashEvent.CoreData(crashKind, exitCode, duringConnect, crashSite, signature, otherVpn);
        }

        private static Dictionary<string, string> TunCrashData(int? exitCode, bool duringConnect)
        {
            // The presence of another VPN is detected at the time of the call, not taken from when
            // the tunnel started.
            return CoreCrashEvent.TunData(exitCode, duringConnect, OtherVpnPresent());
        }

        private static bool OtherVpnPresent()
        {
            return ForeignVpnPresence.Detect();
        }

        /// <summary>Runs one drained chat action. Proxy/Full switches drive the
        /// normal state machine and complete on the next settled state; send_logs
        /// rides a worker thread so send/report I/O stays off the UI thread.</summary>
        private void HandleChatAction(ChatActionRequest request)
        {
            // A request without a completion callback is ignored without even being logged, since
            // no outcome could be delivered.
            if (request is null || request.Complete is null)
            {
                return;
            }
            AppLog.Write("chat_action start kind=" + ChatActions.KindSlug(request.Kind) + " id=" + request.Id);
            if (_demo)
            {
                // In demo mode every action reports Done at once with empty detail.
                FinishChatAction(request, ChatActionOutcome.Done(request.Kind, string.Empty));
                return;
            }
            switch (request.Kind)
            {
                case ChatActionKind.SwitchFull:
                    StartChatModeSwitch(request, ConnectionMode.FullVpn);
                    break;
                case ChatActionKind.SwitchProxy:
                    StartChatModeSwitch(request, ConnectionMode.Proxy);
                    break;
                // Every kind other than the two mode switches is handled as sending logs.
                default:
                    StartChatSendLogs(request);
                    break;
            }
        }

        private void StartChatModeSwitch(ChatActionRequest request, ConnectionMode target)
        {
            ChatActionKind kind = request.Kind;
            // Only one mode switch can be pending. A second one gets "busy" and leaves the first
            // untouched.
            if (_chatActionPending != null)
            {
                FinishChatAction(request, ChatActionOutcome.Failed(kind, "busy", null));
                return;
            }
            // A switch to full VPN is refused when a tunnel session block is active or when the
            // gate says the tunnel is unavailable. A null gate does not block.
            if (target == ConnectionMode.FullVpn)
            {
                TunnelSessionBlock block = TunnelGate.SessionBlock;
                if (block.IsActive)
                {
                    string codes = block.Codes;
                    AppLog.Write("chat_action mode_full refused: session block code=" + (codes ?? "none"));
                    FinishChatAction(request, ChatActionOutcome.Unavailable(kind, "driver_install_failed",
                        TunnelSessionBlock.ShortText(codes), TunnelSessionBlock.HonestText(codes)));
                    return;
                }
                TunnelDiagnosis gate = TunnelGate.Current;
                if (gate != null && !gate.Available)
                {
                    AppLog.Write("chat_action mode_full refused: gate " + gate.Code);
                    FinishChatAction(request, ChatActionOutcome.Unavailable(kind,
                        ChatActions.DetailFor(gate.Reason), gate.Short, Capitalize(gate.Short) + ". " + gate.Action));
                    return;
                }
            }
            // While connecting or disconnecting, the switch is refused as "busy" before any mode
            // is written.
            if (_state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting)
            {
                FinishChatAction(request, ChatActionOutcome.Failed(kind, "busy", null));
                return;
            }
            // The mode is stored and shown before the reconnect, so the chosen mode sticks even if
            // the reconnect fails later.
            _selectedMode = target;
            WriteTrafficMode(target);
            _errorFix = null;
            UpdateModeLine();
            UpdateModeSwitch();
            if (target == ConnectionMode.Proxy)
            {
                StopIdleTunnelForBrowserOnly();
            }
            // When already connected in the target mode, the action reports Done without
            // reconnecting.
            if (_state == ConnectionState.Connected && _activeMode == target)
            {
                FinishChatAction(request, ChatActionOutcome.Done(kind, string.Empty));
                return;
            }
            var pending = new ChatActionPending() { Request = request, Target = target };
            pending.Watchdog = new System.Windows.Forms.Timer() { Interval = ChatActionWatchdogMs };
            // The watchdog fails the action with "reconnect_failed" if no settled state arrives in
            // time. The identity check makes it a no-op once ResolveChatActionOnState has taken
            // the pending entry.
            pending.Watchdog.Tick += delegate
            {
                if (_chatActionPending != pending)
                {
                    return;
                }
                AppLog.Write("chat_action watchdog: no outcome in " + (ChatActionWatchdogMs / 1000).ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + " s");
                _chatActionPending = null;
                pending.Watchdog.Dispose();
                FinishChatAction(request, ChatActionOutcome.Failed(kind, "reconnect_failed", null));
            };
            _chatActionPending = pending;
            pending.Watchdog.Start();
            AppLog.Write("chat_action mode=" + AppSettings.ModeTitle(target) + ", reconnecting");
            // Completion depends on ResolveChatActionOnState seeing the next settled state, or on
            // the watchdog.
            BeginConnect();
        }

        /// <summary>Settles the pending mode switch once the connection state has
        /// settled.</summary>
        private void ResolveChatActionOnState(ConnectionState state)
        {
            ChatActionPending pending = _chatActionPending;
            // Connecting and Disconnecting do not settle a switch. Only Connected and the other
            // states finish it.
            if (pending == null || state == ConnectionState.Connecting)
            {
                return;
            }
            ChatActionOutcome outcome;
            ChatActionKind kind = pending.Request.Kind;
            if (state == ConnectionState.Connected)
            {
                // If the connection came up in another mode, the reason comes from
                // _modeFallbackDiagnosis. A session block maps to the driver text, another
                // diagnosis to its reason, and no diagnosis to "reconnect_failed".
                if (_activeMode == pending.Target)
                {
                    outcome = ChatActionOutcome.Done(kind, string.Empty);
                }
                else
                {
                    TunnelDiagnosis diag = _modeFallbackDiagnosis;
                    if (diag != null && diag.Reason == TunnelBlockReason.TunSessionBlocked)
                    {
                        string codes = TunnelGate.SessionBlock.Codes;
                        outcome = ChatActionOutcome.Unavailable(kind, "driver_install_failed",
                            TunnelSessionBlock.ShortText(codes), TunnelSessionBlock.HonestText(codes));
                    }
                    else if (diag != null)
                    {
                        outcome = ChatActionOutcome.Unavailable(kind,
                            ChatActions.DetailFor(diag.Reason), diag.Short,
                            Capitalize(diag.Short) + ". " + diag.Action);
                    }
                    else
                    {
                        outcome = ChatActionOutcome.Failed(kind, "reconnect_failed", null);
                    }
                }
            }
            else if (state == ConnectionState.Disconnecting)
            {
                return;
            }
            else
            {
                outcome = ChatActionOutcome.Failed(kind, "reconnect_failed", null);
            }
            // The pending entry is cleared before finishing, so a watchdog tick already queued
            // finds a different entry and does nothing.
            _chatActionPending = null;
            if (pending.Watchdog != null)
            {
                pending.Watchdog.Dispose();
            }
            FinishChatAction(pending.Request, outcome);
        }

        private void StartChatSendLogs(ChatActionRequest request)
        {
            ChatActionKind kind = request.Kind;
            // With telemetry missing or disabled, the request is refused as Unavailable at once,
            // with text that tells the user to turn reports on.
            TelemetryClient telemetry = _telemetry;
            if (telemetry == null || !telemetry.Enabled)
            {
                AppLog.Write("chat_action send_logs refused: telemetry off");
                FinishChatAction(request, ChatActionOutcome.Unavailable(kind, "telemetry_off",
                    "отчёты об ошибках выключены в настройках",
                    "Логи не отправлены: «Отчёты об ошибках» выключены в настройках. Включите их и нажмите кнопку снова."));
                return;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                ChatActionOutcome outcome;
                try
                {
                    // The report is sent synchronously on a pool thread. When it fails, the
                    // trimmed retry text from the server is used, or a default when that text is
                    // blank.
                    ReportResult result = telemetry.SendReportNow(ReportKinds.Logs, null, null);
                    if (result.Ok)
                    {
                        outcome = ChatActionOutcome.Done(kind, string.Empty);
                    }
                    else
                    {
                        string retry = string.IsNullOrWhiteSpace(result.RetryText)
                            ? "Повторите отправку позже"
                            : result.RetryText.Trim();
                        outcome = ChatActionOutcome.Failed(kind, ChatActionResults.Failed, retry);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("chat_action send_logs_fail " + ex.GetType().Name + ": " + ex.Message);
                    outcome = ChatActionOutcome.Failed(kind, ChatActionResults.Failed,
                        "Повторите отправку позже");
                }
                try
                {
                    // The outcome is delivered through OnUi. If marshalling throws, the exception
                    // is only logged.
                    OnUi(delegate { FinishChatAction(request, outcome); });
                }
                catch (Exception ex)
                {
                    AppLog.Write("chat_action marshal_fail " + ex.GetType().Name);
                }
            });
        }

        /// <summary>Records the typed outcome to the local log and telemetry, then
        /// completes the request; a failing completion is only logged.</summary>
        private void FinishChatAction(ChatActionRequest request, ChatActionOutcome outcome)
        {
            // The local line always carries kind, result, detail (or "-") and id. Telemetry is
            // skipped in demo mode and without a client.
            AppLog.Write("chat_action " + ChatActions.KindSlug(request.Kind) + " result="
                + ChatActions.ResultSlug(outcome.Result)
                + " detail=" + (string.IsNullOrEmpty(outcome.Detail) ? "-" : outcome.Detail)
                + " id=" + request.Id);
            if (_telemetry != null && !_demo)
            {
                // Done is tracked at info level. Every other result is tracked as a warning.
                _telemetry.Track("chat_action",
                    outcome.Result == ChatActionResult.Done ? "info" : "warning",
                    ChatActions.KindSlug(request.Kind),
                    ChatActions.TelemetryData(request.Kind, outcome.Result, outcome.Detail));
            }
            try
            {
                // Exceptions from the completion callback are logged and do not reach the caller.
                request.Complete(outcome);
            }
            catch (Exception ex)
            {
                AppLog.Write("chat_action complete_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A factor of zero or less counts as 1. The width minus 8 is divided by the factor and
        /// floored, then clamped to the range from MinClientWidth to DefaultClientWidth; for
        /// example, 1288 at 1.5 gives 853 before clamping.
        /// </summary>
        internal static int HomeClientWidth(int workWidth, float factor)
        {
            float scale = factor <= 0f ? 1f : factor;
            int fitted = (int)Math.Floor((workWidth - 8) / scale);
            return Math.Max(MinClientWidth, Math.Min(DefaultClientWidth, fitted));
        }

        internal static int StageWidthFor(int clientWidth)
        {
            // Subtracts the 2-pixel frame, the side navigation width for this client width and
            // RetryButtonHeight, then clamps to the range from StageMinWidth to StageMaxWidth.
            int available = clientWidth - 2 - SideNavPolicy.WidthFor(clientWidth);
            return Math.Max(StageMinWidth, Math.Min(StageMaxWidth, available - RetryButtonHeight));
        }

        /// <summary>
        /// The tile grid uses an 8-pixel bottom pad and the single strip uses 16. AirFor counts the
        /// difference as extra room.
        /// </summary>
        internal static int BottomPadFor(bool tileGrid)
        {
            if (!tileGrid)
            {
                return 16;
            }
            return 8;
        }

        private int HeroCardWidth
        {
            get { return _grid.StageWidth; }
        }

        private int HeroTextWidth
        {
            get { return _grid.StageWidth - 24; }
        }

        /// <summary>
        /// Spare height starts at 44, loses whatever the tiles add over PlanStripHeight and gains
        /// the smaller bottom pad, with a floor of 0. With equal heights and no grid it gives 44;
        /// with the grid and its 8-pixel pad it gives 52.
        /// </summary>
        internal static int AirFor(int stageWidth)
        {
            bool tileGrid = PlanStrip.UsesGrid(TileRoomFor(stageWidth));
            int tileHeight = PlanStrip.HeightFor(tileGrid);
            return Math.Max(0, 44 - (tileHeight - PlanStripHeight) + (16 - BottomPadFor(tileGrid)));
        }

        internal static int MainShrinkCeilingFor(int stageWidth)
        {
            // Shrink beyond this ceiling is cut off in GridFor. It is the spare air plus 80 pixels
            // of dial shrink plus DeepShrinkMax.
            return AirFor(stageWidth) + 80 + DeepShrinkMax;
        }

        /// <summary>
        /// The tile area uses the full stage width. AirFor and GridFor both go through this method,
        /// so their grid choice matches.
        /// </summary>
        internal static int TileRoomFor(int stageWidth)
        {
            return stageWidth;
        }

        internal static Grid GridFor(int shrink)
        {
            return GridFor(shrink, DefaultStageWidth);
        }

        /// <summary>
        /// Shrink is clamped to the range from 0 to the ceiling, and the whole shrink is taken from
        /// the surface height. The dial shrinks only by the part above the air, capped at 80: with
        /// air 44, a shrink of 30 leaves the dial alone, 100 takes 56 off it and 200 takes 80.
        /// </summary>
        internal static Grid GridFor(int shrink, int stageWidth)
        {
            Grid grid = default(Grid);
            int air = AirFor(stageWidth);
            shrink = Math.Max(0, Math.Min(shrink, MainShrinkCeilingFor(stageWidth)));
            grid.Shrink = shrink;
            grid.StageWidth = stageWidth;
            grid.TrafficBarWidth = TileRoomFor(stageWidth);
            grid.TileGrid = PlanStrip.UsesGrid(grid.TrafficBarWidth);
            grid.TileHeight = PlanStrip.HeightFor(grid.TileGrid);
            grid.DialSize = BaseDialSize - Math.Max(0, Math.Min(shrink - air, 80));
            grid.SurfaceHeight = BaseSurfaceHeight - shrink;
            // Vertical positions run top-down from the dial: status, then text 40 pixels lower.
            // The plan strip sits above the bottom pad, and Air is the leftover height, which can
            // be negative.
            grid.StatusTop = HeroDialTop + grid.DialSize - 3 + 12;
            grid.TextTop = grid.StatusTop + 36 + 4;
            grid.TextBottom = grid.SurfaceHeight - BottomPadFor(grid.TileGrid);
            grid.PlanStripTop = grid.TextBottom - grid.TileHeight;
            grid.Air = grid.PlanStripTop - 8 - grid.TextTop - HeroTextNeed;
            // The window height is 44 plus the surface height plus 2.
            grid.WindowHeight = 44 + grid.SurfaceHeight + 2;
            return grid;
        }

        private void AttachBackendEndpoints()
        {
            // The callbacks are attached before Restore, so logging and persistence during the
            // restore already go through them.
            BackendEndpoints endpoints = BackendEndpoints.Instance;
            endpoints.Log = AppLog.Write;
            endpoints.Persist = delegate(string host)
            {
                AppSettings.BackendHost = host;
            };
            endpoints.Telemetry = delegate(string type, Dictionary<string, string> data)
            {
                if (_telemetry != null)
                {
                    // Endpoint events are tracked as warnings and dropped while no telemetry
                    // client exists.
                    _telemetry.Track(type, "warning", null, data);
                }
            };
            // If the saved host cannot be read, Restore receives null.
            string saved = null;
            try
            {
                saved = AppSettings.BackendHost;
            }
            catch (Exception)
            {
            }
            endpoints.Restore(saved);
        }

        private void EndpointTick()
        {
            // At most one probe runs at a time, and only when the endpoint state asks for a probe
            // of the primary.
            if (_endpointProbing || !BackendEndpoints.Instance.ShouldProbePrimary())
            {
                return;
            }
            _endpointProbing = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    ApiHttp.ProbePrimaryEndpoint();
                }
                finally
                {
                    // The flag is cleared on the UI thread in finally, so the next tick can probe
                    // again even after a failed probe.
                    OnUi(delegate { _endpointProbing = false; });
                }
            });
        }

        private void NoteStartupUpdateCheckFailed()
        {
            NoteStartupUpdateCheckFailed(true);
        }

        private void NoteStartupUpdateCheckFailed(bool requestLeftMachine)
        {
            // Whether the failed request actually left the machine is stored first.
            // NudgeUpdateCheckOnUplink uses it to judge whether the startup budget is spent.
            _updateLastRequestLeftMachine = requestLeftMachine;
            if (!UpdateCheckSchedule.ShouldRetrySoon(_updateFirstCheckDone, _updateStartupRetries, requestLeftMachine))
            {
                return;
            }
            _updateStartupRetries++;
            // An armed uplink nudge keeps its short interval. The retry interval is set only when
            // no nudge is waiting.
            if (!_updateUplinkNudgeArmed)
            {
                _updateTimer.Interval = UpdateCheckSchedule.StartupRetryIntervalMs;
            }
            if (UpdateCheckSchedule.ShouldLogRetry(_updateStartupRetries))
            {
                AppLog.Write("update_check: стартовая проверка не дошла, повтор " + _updateStartupRetries.ToString()
                    + "/6 через 5 минут");
            }
        }

        private void NudgeUpdateCheckOnUplink()
        {
            if (_demo || _updateTimer == null)
            {
                return;
            }
            // CompareExchange with 0 and 0 is an atomic read of the busy flag. While a check is
            // running, no nudge is made.
            if (System.Threading.Interlocked.CompareExchange(ref _updateCheckBusy, 0, 0) != 0)
            {
                return;
            }
            // -1 stands for "never nudged" when the policy is given the elapsed time.
            int sinceNudge = _updateUplinkNudgeTick.HasValue
                ? Environment.TickCount - _updateUplinkNudgeTick.Value
                : -1;
            if (!UpdateCheckSchedule.ShouldNudgeOnUplink(_updateFirstCheckDone, _updateUplinkNudgeArmed,
                UpdateCheckSchedule.StartupBudgetSpent(_updateStartupRetries, _updateLastRequestLeftMachine), sinceNudge))
            {
                return;
            }
            _updateUplinkNudgeArmed = true;
            _updateUplinkNudgeTick = Environment.TickCount;
            // The next update tick comes about 4 s later. The tick handler then restores the
            // regular interval and disarms the nudge.
            _updateTimer.Interval = 4000;
            AppLog.Write("update_check: сеть сменилась — проверяем, не дожидаясь шага");
        }

        private string LastConnectFailureText()
        {
            // Callers get an empty string instead of null when no failure text has been recorded.
            return _lastConnectFailureText ?? string.Empty;
        }

        private bool SessionEndingNow()
        {
            if (!_sessionEnding)
            {
                return false;
            }
            // Only after the session-ending flag is set does the policy decide, based on the
            // milliseconds elapsed since it was set.
            return SessionEndPolicy.IsEndingNow(true, Environment.TickCount - _sessionEndingTick);
        }

        internal UriCommand PendingCommand { get; set; }

        internal bool LaunchedByWindows { get; set; }

        /// <summary>
        /// Read from the connection operations object, not stored on the form.
        /// </summary>
        private int ConnectEpoch
        {
            get { return _connectionOperations.Epoch; }
        }

        private int OwnerEpoch
        {
            get { return _connectionOperations.Owner; }
        }

        /// <summary>
        /// Chains to the three-argument constructor with false as the last argument.
        /// </summary>
        public MainForm(TelemetryClient telemetry, string deviceId)
            : this(telemetry, deviceId, false)
        {
        }
    }
}
