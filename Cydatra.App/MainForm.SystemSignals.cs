/*
 * Reacts to operating-system signals (URI-scheme commands, sleep and wake, network address
 * changes, logoff and shutdown) and runs the periodic checks of a connected session: the Windows
 * proxy guard, the user-started network repair, the tunnel uplink watch, and the browser and
 * torrent watches. Several checks share one shape: a busy flag is set on the UI thread, the slow
 * read runs on a thread-pool worker, and the result is posted back through OnUi, where the flag is
 * cleared and the state is checked again because it may have changed in the meantime. Wake and
 * real uplink changes both end in HandleResumeTrigger, which asks ResumePolicy whether to retest
 * health or reconnect. The proxy guard and the network repair run under the _connectionOperations
 * barrier and compare ConnectEpoch so that work from a superseded connect attempt is dropped.
 * SubscribeSystemSignals stores each delegate so that UnsubscribeSystemSignals can detach the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Handles a command that arrived through the URI scheme: shows the window
        /// and, on a payment return, refreshes the account.
        /// </summary>
        private void HandleUriCommand(UriCommand command)
        {
            // In demo mode, or for an unrecognised command, nothing happens at all: no log line
            // and no window restore.
            if (_demo || command == UriCommand.Unknown) return;
            AppLog.Write("uri_command " + command);

            RestoreWindow();
            // Every other known command only restores the window; a payment return goes on to the
            // payment dialog and the account.
            if (command != UriCommand.PayReturn) return;

            var pay = _paymentForm;
            // The payment dialog is told only if it is still open; a disposed form left in the
            // field is skipped.
            if (pay != null && !pay.IsDisposed) pay.OnPaymentReturn();
            // The account refresh is started without waiting for it, and the payment-returned
            // notice is raised right after it.
            RefreshAccountAfterPaymentAsync();
            UriScheme.RaisePaymentReturned();
        }

        /// <summary>
        /// Shows and restores the window, then brings the newest open dialog
        /// (or the window itself) to the front.
        /// </summary>
        private void RestoreWindow()
        {
            // Show comes first so a hidden window becomes visible; a minimized window is then set
            // back to Normal before it is brought forward.
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Bringing the newest dialog forward instead of the owner keeps an open dialog on top,
            // where the user can reach it; with no visible dialog the main form itself is used.
            UriScheme.BringToFront(TopmostDialog() ?? (Form)this);
        }

        /// <summary>The newest visible dialog we own, if any.</summary>
        private Form TopmostDialog()
        {
            var owned = OwnedForms;
            // Walks OwnedForms from the end and treats the last entry as the newest; disposed or
            // hidden entries are passed over. Example: with [A visible, B hidden], B is skipped
            // and A is returned.
            for (int i = owned.Length - 1; i >= 0; i--)
            {
                var dialog = owned[i];
                if (dialog != null && !dialog.IsDisposed && dialog.Visible) return dialog;
            }
            return null;
        }

        /// <summary>
        /// Subscribes to sleep/wake, network address and Windows logoff/shutdown
        /// notifications.
        /// </summary>
        private void SubscribeSystemSignals()
        {
            // A non-null _powerModeHandler marks the form as already subscribed, so a second call
            // adds no duplicate handlers.
            if (_demo || _powerModeHandler != null) return;

            // Each delegate is kept in a field so the exact instance can be removed later; a
            // handler left on these process-wide events would keep a reference to the form after
            // it closes.
            _powerModeHandler = OnPowerModeChanged;
            SystemEvents.PowerModeChanged += _powerModeHandler;

            _networkChangedHandler = OnNetworkAddressChanged;
            NetworkChange.NetworkAddressChanged += _networkChangedHandler;

            _sessionEndingHandler = OnSessionEnding;
            SystemEvents.SessionEnding += _sessionEndingHandler;

            _sessionEndedHandler = OnSessionEnded;
            SystemEvents.SessionEnded += _sessionEndedHandler;
        }

        /// <summary>
        /// Records this launch's uplink before the first poll — a change seen only
        /// against that first poll would look like a stored → absent transition.
        /// Skipped while a probe is running or a network change is still settling.
        /// </summary>
        private void EnsureUplinkBaseline()
        {
            if (_demo) return;
            // Requested at most once per launch: once the flag is set or a signature exists
            // (OnNetworkSettled also stores one), no further read starts.
            if (_uplinkBaselineRequested || _uplinkSignature != null) return;
            // While a probe runs or the debounce timer is counting, that path will store a
            // signature itself, so no second reader is started.
            if (_uplinkProbeBusy || (_networkDebounceTimer != null && _networkDebounceTimer.Enabled)) return;
            // The flag is set before queuing, so repeat calls return early while the worker runs;
            // it is not cleared when the read fails, so a failed baseline is not retried from
            // here.
            _uplinkBaselineRequested = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string signature = null;
                // A failed route read is swallowed and leaves the signature null, so no baseline
                // is stored.
                try { signature = UplinkChangePolicy.Signature(_routes.ReadDefaultRoute()); } catch (Exception) { }
                if (signature == null) return;
                // Written on the UI thread and only into an empty field, so a newer signature
                // stored by OnNetworkSettled is not overwritten by this older reading.
                OnUi(() => { if (_uplinkSignature == null) _uplinkSignature = signature; });
            });
        }

        /// <summary>
        /// Each present handler is detached and its field nulled, so a second call does nothing and
        /// SubscribeSystemSignals can attach again afterwards.
        /// </summary>
        private void UnsubscribeSystemSignals()
        {
            if (_powerModeHandler != null) { SystemEvents.PowerModeChanged -= _powerModeHandler; _powerModeHandler = null; }
            if (_networkChangedHandler != null) { NetworkChange.NetworkAddressChanged -= _networkChangedHandler; _networkChangedHandler = null; }
            if (_sessionEndingHandler != null) { SystemEvents.SessionEnding -= _sessionEndingHandler; _sessionEndingHandler = null; }
            if (_sessionEndedHandler != null) { SystemEvents.SessionEnded -= _sessionEndedHandler; _sessionEndedHandler = null; }
            // Do not let a closed window receive the rollback completion.
            if (_bypassRolledBack != null) { ApiBypassMonitor.RolledBack -= _bypassRolledBack; _bypassRolledBack = null; }
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            // The tick and the flag are set before anything that can throw, so ProxyGuardTick sees
            // the session as ending even if logging fails.
            _sessionEndingTick = Environment.TickCount;
            _sessionEnding = true;
            try
            {
                AppLog.Write("session_ending " + e.Reason);
                // The same cleanup is queued from both session events, with false here and true
                // from OnSessionEnded; any exception is swallowed so none escapes into the system
                // event dispatch.
                QueueSessionEndCleanup(false);
            }
            catch (Exception) { }
        }

        private void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            // Stamped again so the tick holds the time of the later of the two notices.
            _sessionEndingTick = Environment.TickCount;
            _sessionEnding = true;
            try
            {
                QueueSessionEndCleanup(true);
            }
            catch (Exception) { }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only Resume matters; suspend and status-change notices are ignored.
            if (e.Mode != PowerModes.Resume) return;
            // Passed through OnUi so the resume logic runs on the UI thread, together with the
            // rest of the form's state.
            OnUi(() => OnPowerResumeSignal());
        }

        /// <summary>
        /// Debounces the raw resume signal through its own gate rather than the
        /// network debounce timer used by the uplink poll.
        /// </summary>
        private void OnPowerResumeSignal()
        {
            // When the gate declines this timestamp, the signal is dropped without a log line and
            // without a trigger.
            if (!_resumeGate.TryAccept(DateTime.UtcNow)) return;
            AppLog.Write("power_resume");
            HandleResumeTrigger(ResumeTrigger.PowerResume);
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            // Each address change restarts the debounce timer, so a burst of changes ends in a
            // single OnNetworkSettled after the last one; a null timer drops the event.
            OnUi(() =>
            {
                if (_networkDebounceTimer == null) return;
                // Stop followed by Start is how the Windows Forms timer is reset to a full
                // interval.
                _networkDebounceTimer.Stop();
                _networkDebounceTimer.Start();
            });
        }

        private void OnNetworkSettled()
        {
            // Stopped at once so this settle pass fires only one probe.
            _networkDebounceTimer.Stop();
            // If a probe is still running, the timer is restarted so this settle is tried again
            // after another interval instead of being lost.
            if (_uplinkProbeBusy) { _networkDebounceTimer.Start(); return; }
            _uplinkProbeBusy = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string signature = null;
                // The route is read off the UI thread; any failure leaves the signature null.
                try { signature = UplinkChangePolicy.Signature(_routes.ReadDefaultRoute()); } catch (Exception) { }
                OnUi(() =>
                {
                    // The busy flag is cleared before the teardown check, so it never stays set
                    // after the result comes back.
                    _uplinkProbeBusy = false;
                    // A null timer means the watch has been torn down; the result is thrown away.
                    if (_networkDebounceTimer == null) return;
                    // Stored whatever this pass concludes: a one-probe flap back to
                    // the original uplink must not remain compared against the other.
                    string stored = _uplinkSignature;
                    // A null reading leaves the stored signature as it was.
                    if (signature != null) _uplinkSignature = signature;
                    // When the policy sees no real change between the stored and the new
                    // signature, only a log line is written and none of the reconnect logic below
                    // runs.
                    if (!UplinkChangePolicy.IsRealChange(stored, signature))
                    {
                        AppLog.Write("network_event_ignored uplink=same");
                        return;
                    }

                    AppLog.Write("network_uplink_changed");
                    // On a real change the network waiters, the update check and the location
                    // logic are told first, and the resume decision comes last.
                    WakeNetworkWait();
                    NudgeUpdateCheckOnUplink();
                    OnLocationNetworkChanged();
                    HandleResumeTrigger(ResumeTrigger.NetworkChanged);
                });
            });
        }

        private SessionKind CurrentSessionKind()
        {
            // Only a Connected state counts as a session, and any active mode other than Tunnel
            // counts as Proxy.
            if (_state != ConnectionState.Connected) return SessionKind.None;
            return _activeMode != ConnectionMode.Tunnel ? SessionKind.Proxy : SessionKind.Tunnel;
        }

        private void HandleResumeTrigger(ResumeTrigger trigger)
        {
            // Demo mode never reconnects or retests.
            if (_demo) return;

            // While waiting for internet after an error, a network change with a
            // real uplink only nudges that wait.
            if (_noInternetWaiting && _state == ConnectionState.Error && trigger == ResumeTrigger.NetworkChanged
                && UplinkAvailability.IsRealUplinkUp())
            {
                // The return skips both the wake cleanup and ResumePolicy, so the error-state wait
                // is not turned into a reconnect.
                NudgeNoInternetWait();
                return;
            }

            // After a wake, a tunnel that stayed Connected is stopped, and a
            // Suspected one is checked again.
            if (trigger == ResumeTrigger.PowerResume) ObserveCleanup(QueueCleanup(delegate
            {
                _tunResumedSinceDetach = true;
                // A tunnel that is still connecting is left alone here; the connecting branch
                // below restarts that attempt instead.
                if (_tunState == TunSessionState.Connected && _tun.IsRunning && _state != ConnectionState.Connecting)
                {
                    AppLog.Write("tun_resume_idle_stop");
                    StopTunnel(TunStopReasonResume);
                    return;
                }
                // A tunnel already Suspected is marked again with the wake as its source, so it is
                // checked again.
                if (_tunState == TunSessionState.Suspected) MarkTunSuspectFrom(TunSuspectSource.Core, "power_resume");
            }));

            // A connect attempt in flight when the machine wakes is abandoned and
            // started over once.
            if (trigger == ResumeTrigger.PowerResume && _state == ConnectionState.Connecting)
            {
                AppLog.Write("resume_restart_connecting");
                // Advancing the epoch makes callbacks from the abandoned attempt count as stale.
                AdvanceConnectEpoch(false);
                // The reconnect timer is stopped so it cannot start a second attempt alongside the
                // new one.
                if (_reconnectTimer != null) _reconnectTimer.Stop();
                SetState(ConnectionState.Disconnected, "Отключено");
                BeginConnect("auto");
                return;
            }

            // The policy receives the session kind, the trigger, whether the core runs, whether
            // the transport the mode needs runs (always true in proxy mode) and whether a real
            // uplink is up.
            var action = ResumePolicy.Decide(CurrentSessionKind(), trigger,
                                             _core.IsRunning,
                                             _activeMode != ConnectionMode.Tunnel || _tun.IsRunning,
                                             UplinkAvailability.IsRealUplinkUp());
            if (action == ResumeAction.None) return;

            AppLog.Write("resume_policy " + trigger + " -> " + action);
            // A reconnect after a network change passes true, a reconnect after a wake passes
            // false.
            if (action == ResumeAction.RetestHealth) StartHealthProbe();
            else BeginAutoReconnect(trigger != ResumeTrigger.PowerResume);
        }

        /// <summary>
        /// Periodic watch for a Windows proxy left pointing at a dead listener.
        /// Each pass runs under the connection-operation barrier; afterwards the
        /// watch may rest once it has stayed calm.
        /// </summary>
        private async void ProxyGuardTick()
        {
            // Once the session is ending, the guard does not touch the proxy settings.
            if (_demo || _sessionEnding) return;
            // The busy flag stops passes from overlapping when one outlasts the timer interval.
            if (_proxyGuardBusy) return;
            _proxyGuardBusy = true;
            // Cleared before each pass; only ProxyGuardTickCore sets it again, so a skipped or
            // failed pass counts as not calm.
            _proxyGuardSawCalm = false;
            try
            {
                // Epoch and owner are captured before waiting for the barrier, so a connect that
                // starts during the wait makes this pass step aside.
                int epoch = ConnectEpoch;
                int owner = _connectionOperations.Owner;
                await _connectionOperations.RunAsync(owner, delegate
                {
                    // A later attempt owns the proxy settings now.
                    if (ConnectEpoch != epoch || _teardownActive) return;
                    ProxyGuardTickCore(epoch);
                }, true);
            }
            catch (Exception ex) { AppLog.Write("proxy_guard_fail " + ex.GetType().Name); }
            finally { _proxyGuardBusy = false; }
            // Runs after the busy flag is cleared, on the continuation of the pass, including when
            // the pass failed or was skipped.
            RestProxyGuardIfQuiet();
        }

        /// <summary>
        /// Switches the watch on for an episode. The timer then stops itself once
        /// the passes stay calm (RestProxyGuardIfQuiet).
        /// </summary>
        private void ArmProxyGuard(string why)
        {
            // The calm count is reset even when the timer is already running, so a new episode
            // lengthens the current watch.
            _proxyGuardCalmTicks = 0;
            if (_demo || _proxyGuardTimer == null || _proxyGuardTimer.Enabled) return;
            _proxyGuardTimer.Start();
            AppLog.Write("proxy_guard_on why=" + why);
        }

        /// <summary>
        /// Called when a start hands the listener endpoint to Windows.
        /// </summary>
        internal void WatchProxyFromStart(string trace)
        {
            ArmProxyGuard("start:" + trace);
        }

        /// <summary>
        /// Counts only passes that found the proxy off or not ours
        /// (_proxyGuardSawCalm); any other pass starts the count over.
        /// </summary>
        private void RestProxyGuardIfQuiet()
        {
            if (_proxyGuardTimer == null) return;
            // Consecutive calm passes add up: three in a row give 3, and a single non-calm pass
            // sets the count back to 0.
            _proxyGuardCalmTicks = _proxyGuardSawCalm ? _proxyGuardCalmTicks + 1 : 0;

            bool connected = _state == ConnectionState.Connected && _activeMode == ConnectionMode.Proxy;
            bool traceOn;
            // If the trace cannot be read, it is taken to be present, which keeps the watch
            // running.
            try { traceOn = _systemProxy.HasTraceOnDisk; }
            catch (Exception) { traceOn = true; }
            // The policy weighs a connected proxy session, the trace on disk and the calm count;
            // only when it says stop is the timer stopped.
            if (ProxyGuardPolicy.ShouldKeepWatching(connected, traceOn, _proxyGuardCalmTicks)) return;

            _proxyGuardTimer.Stop();
            AppLog.Write("proxy_guard_rest calm=" + _proxyGuardCalmTicks.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// One repair pass, under the connection-operation barrier: the keys are
        /// read, judged and restored together, never from a snapshot that connect
        /// or disconnect has since made stale.
        /// </summary>
        private void ProxyGuardTickCore(int epoch)
        {
            // During connect or disconnect those paths own the proxy keys, so the series is reset
            // and nothing is written.
            if (_state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting)
            {
                ResetProxyGuardSeries();
                return;
            }
            SystemProxyState st;
            // A failed read also ends the series and leaves the calm flag false.
            try { st = _systemProxy.ReadState(); }
            catch (Exception ex)
            {
                AppLog.Write("proxy_guard_read_fail " + ex.GetType().Name + ": " + ex.Message);
                ResetProxyGuardSeries();
                return;
            }
            // A proxy that is off or not ours is the calm case that lets the watch rest.
            if (st.Enable == 0 || !st.Ours)
            {
                ResetProxyGuardSeries();
                _proxyGuardSawCalm = true;
                return;
            }

            // The pass counts as hurting only when the repair policy says our enabled proxy should
            // be turned off, given whether its port is listening and whether the core runs.
            bool listening = SystemProxy.IsPortListening(st.Port);
            bool hurting = ProxyRepairPolicy.ShouldTurnOff(st.Enable, st.Server, listening, _core.IsRunning);
            if (!hurting) { ResetProxyGuardSeries(); return; }

            // stuckBefore is the number of earlier passes in this series whose repair did not
            // take; it sets the log, escalation and warning gates.
            int stuckBefore = _proxyGuardStuck;
            bool logThis = ProxyGuardPolicy.ShouldLog(stuckBefore);
            if (logThis) AppLog.Write("proxy_guard " + st.Describe() + " listener=" + (listening ? "yes" : "no")
                + (stuckBefore > 0 ? " stuck=" + stuckBefore.ToString(CultureInfo.InvariantCulture) : ""));

            // The result is judged by reading the keys again, not only by the restore return
            // value.
            bool ok = RestoreSystemProxy("guard");
            SystemProxyState after = ReadProxyStateSafely();
            // listeningAfter is true when the new read still shows our proxy enabled on a port
            // nothing listens on, that is, when the repair did not take; a null read counts as
            // repaired.
            bool listeningAfter = after != null && after.Enable != 0 && after.Ours
                && !SystemProxy.IsPortListening(after.Port);
            if (!listeningAfter)
            {
                ResetProxyGuardSeries();
                // Only a successful restore while Disconnected changes the status text; it is
                // posted for this epoch and checks Disconnected again, since the state may change
                // before it runs.
                if (ok && _state == ConnectionState.Disconnected)
                    OnCurrentUi(epoch, delegate
                    {
                        if (_state == ConnectionState.Disconnected)
                            SetState(ConnectionState.Disconnected, "Отключено. Старые настройки прокси сняты — интернет работает");
                    });
                return;
            }

            string via;
            // The policy chooses from the stuck count and the connection-level settings whether to
            // force a direct LAN connection as a harder step.
            if (ProxyGuardPolicy.ShouldForceWinInet(stuckBefore, after.ConnectionsKnown,
                    after.ConnectionsProxyOn, ProxyRepairPolicy.IsOurProxy(after.ConnectionsServer)))
            {
                bool hardOk = _systemProxy.ForceLanDirect(out via);
                AppLog.Write("proxy_guard_hard how=" + via + " ok=" + (hardOk ? "1" : "0"));
            }

            // The stuck count rises only here, on a pass that stayed broken after repair.
            _proxyGuardStuck = stuckBefore + 1;
            if (logThis)
                AppLog.Write("proxy_guard_stuck n=" + _proxyGuardStuck.ToString(CultureInfo.InvariantCulture)
                    + " restore=" + (ok ? "ok" : "blocked")
                    + " ключи=" + after.RegistryEnable.ToString(CultureInfo.InvariantCulture)
                    + " подключения=" + (after.ConnectionsKnown ? (after.ConnectionsProxyOn ? "вкл" : "выкл") : "?"));
            // ResetProxyGuardSeries clears only _proxyGuardWarned; _proxyStuckWarned is not
            // cleared by it, so a new series does not warn the user again on its own.
            if (ProxyGuardPolicy.ShouldWarnUser(stuckBefore) && !_proxyGuardWarned)
            {
                _proxyGuardWarned = true;
                if (!_proxyStuckWarned)
                {
                    _proxyStuckWarned = true;
                    WarnProxyStuck();
                }
            }
        }

        /// <summary>A quiet verdict ends the series: a later dead-proxy event is a
        /// new one and earns its log lines again.</summary>
        private void ResetProxyGuardSeries()
        {
            _proxyGuardStuck = 0;
            _proxyGuardWarned = false;
        }

        private async void RepairNetwork()
        {
            if (_demo) return;
            AppLog.Write("repair_network requested by user");
            // Any pending self-heal decision is closed as cancelled before the repair takes over
            // the connection.
            CloseSelfHealWithoutSeries("cancelled", ConnectEpoch, _activeMode, "repair network requested before a decision");
            // The repair epoch is kept so that its result is dropped if another connect starts
            // before it finishes.
            int repairEpoch = AdvanceConnectEpoch(false);
            CancelAutoReconnect();
            SetState(ConnectionState.Disconnecting, "Возвращаем сетевые настройки…");
            NetworkRepairOutcome outcome;
            try
            {
                // The three phases (stop the tunnel, stop the core, restore the proxy) are passed
                // as delegates; the core phase reports success by whether the core has really
                // stopped.
                outcome = await _connectionOperations.RunAsync(_connectionOperations.Owner, delegate
                {
                    return NetworkRepairRunner.Run(
                        () => StopTunnel(TunStopReasonRepair, false),
                        delegate { StopCore(); return !_core.IsRunning; },
                        () => RestoreSystemProxy(TunStopReasonRepair),
                        failure => AppLog.Write("repair_network_phase_fail " + failure));
                }, null, true);
            }
            catch (Exception ex)
            {
                AppLog.Write("repair_network_fail " + ex.GetType().Name);
                outcome = null;
            }
            // Nothing is shown if the form is gone or a newer attempt has taken over.
            if (IsDisposed || Disposing || IsStale(repairEpoch))
                return;

            // A null outcome, from an exception, counts as not restored.
            bool restored = outcome != null && outcome.Success;
            AppLog.Write("repair_network_result " + (outcome == null ? "unknown" : outcome.Summary()));
            // Session-specific fields are cleared and the active mode goes back to the selected
            // one, so the next connect starts clean.
            _nodeName = null;
            _sessionDialAddress = null;
            _sessionOwnedProbeAllowed = true;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            _activeMode = _selectedMode;
            SetState(ConnectionState.Disconnected, restored ? "Отключено. Сетевые настройки возвращены" : "Отключено. Сетевые настройки вернуть не удалось");
            UpdateCounters();
            UpdateModeLine();
            if (restored)
            {
                MessageBox.Show(this,
                    "Сетевые настройки возвращены в прежний вид: прокси снят, маршруты и адреса DNS восстановлены.\r\n\r\n" +
                    "Если страницы всё равно не открываются, закройте и откройте браузер заново — он мог запомнить прежние настройки.",
                    "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // The warning lists each failed part; for example, routes restored but the proxy
                // not restored gives only the proxy sentence.
                string failures = outcome == null
                    ? "Не удалось проверить результат восстановления."
                    : (((!outcome.RoutesRestored ? "Не удалось вернуть маршруты или адреса DNS. " : "") +
                        (!outcome.ProxyRestored ? "Не удалось вернуть настройки прокси. " : "")) +
                        (!outcome.CoreStopped || !outcome.TunnelStopped ? "Не удалось остановить компоненты подключения." : ""));
                MessageBox.Show(this,
                    failures + "\r\n\r\nПодробности записаны в журнал. Можно повторить «Починить сеть».",
                    "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void HealthTick()
        {
            // Checks run only for a live session whose core is running and, in tunnel mode, whose
            // tunnel is running too.
            if (_demo || _state != ConnectionState.Connected) return;
            if (!_core.IsRunning || (_activeMode == ConnectionMode.Tunnel && !_tun.IsRunning)) return;
            // Each watch guards itself against the mode and its own busy flag, so calling all of
            // them on every tick is harmless.
            StartBrowserWatch();
            StartBrowserExtensionCheck();
            StartTorrentPortWatch();
            StartUplinkWatch();
            StartHealthProbe();
        }

        /// <summary>
        /// Checks off the UI thread that the adapter this tunnel session routed
        /// through is still there with its address and gateway; if the verdict
        /// names a change, the session reconnects.
        /// </summary>
        private void StartUplinkWatch()
        {
            // An index of 0 or below means this session recorded no uplink, so there is nothing to
            // compare.
            if (_uplinkWatchBusy || _activeMode != ConnectionMode.Tunnel || _sessionUplinkIndex <= 0) return;
            _uplinkWatchBusy = true;
            // Index and address are copied so the worker checks against the uplink that was
            // current when it started.
            int index = _sessionUplinkIndex;
            string address = _sessionUplinkAddress;
            ThreadPool.QueueUserWorkItem(_ => UplinkWatchWorker(index, address));
        }

        private void UplinkWatchWorker(int index, string address)
        {
            string reason;
            // A failed check gives a null reason, which never leads to a reconnect.
            try { reason = UplinkWatch.Verdict(index, address, CollectUplinkNics()); }
            catch (Exception ex) { reason = null; AppLog.Write("uplink_watch_fail " + ex.GetType().Name); }

            OnUi(() =>
            {
                _uplinkWatchBusy = false;
                // The result is dropped if the session is no longer a connected tunnel or its
                // uplink index changed meanwhile.
                if (reason == null || _state != ConnectionState.Connected || _activeMode != ConnectionMode.Tunnel
                    || _sessionUplinkIndex != index) return;
                // At most one uplink reconnect per 60 s; for example, last at 1000 and now 31000
                // gives 30000 < 60000, so it is skipped. The subtraction stays correct across the
                // TickCount wrap.
                if (Environment.TickCount - _uplinkReconnectTick < 60000) return;
                _uplinkReconnectTick = Environment.TickCount;
                AppLog.Write("uplink_changed reason=" + reason + " if=" +
                             index.ToString(CultureInfo.InvariantCulture) + ", reconnecting");
                BeginConnect("auto");
            });
        }

        private static IList<UplinkNic> CollectUplinkNics()
        {
            var result = new List<UplinkNic>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback adapters are never uplinks.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties props;
                int index;
                try
                {
                    props = nic.GetIPProperties();
                    // Adapters whose IP or IPv4 properties cannot be read are skipped, not
                    // reported.
                    index = props.GetIPv4Properties().Index;
                }
                catch (NetworkInformationException) { continue; }
                catch (PlatformNotSupportedException) { continue; }
                var ips = new List<string>();
                foreach (var ip in props.UnicastAddresses)
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ips.Add(ip.Address.ToString());
                bool gateway = false;
                foreach (var gw in props.GatewayAddresses)
                {
                    IPAddress addr = gw.Address;
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.Any.Equals(addr))
                    { gateway = true; break; }
                }
                // The last flag marks the tunnel's own adapters by name so the verdict can tell
                // them from real uplinks.
                result.Add(new UplinkNic(index, nic.OperationalStatus == OperationalStatus.Up, ips, gateway,
                    TunProcess.IsOwnedAdapterName(nic.Name, "Cydatra")));
            }
            return result;
        }

        /// <summary>
        /// The first background browser scan of the episode; later scans are
        /// rechecks driven by the watch timer and browser events.
        /// </summary>
        private void StartBrowserExtensionCheck()
        {
            // Once _browserExtFirstDone is set, later calls do nothing; rechecks go through
            // TryBrowserExtRecheck instead.
            if (_browserExtBusy || _browserExtFirstDone) return;
            _browserExtFirstDone = true;
            // The scan is labelled Connect when it runs with a live session, otherwise Startup.
            var src = _state == ConnectionState.Connected ? BrowserCheckSource.Connect : BrowserCheckSource.Startup;
            BeginBrowserExtensionProbe(src, false, BrowserRecheckSource.Tick);
        }

        /// <summary>
        /// One recheck pass on the connected screen while the warning is being
        /// watched; the recheck policy decides whether enough time has passed.
        /// </summary>
        private void TryBrowserExtRecheck(BrowserRecheckSource source)
        {
            // Rechecks happen only while the warning is being watched on a connected screen and no
            // scan is running.
            if (_demo || _browserExtBusy || !_browserExtWatching || _state != ConnectionState.Connected) return;
            bool hurry = BrowserExtHurryOn();
            // Event storms coalesce through the recheck policy.
            if (_browserExtProbed
                && !BrowserRecheckPolicy.ShouldProbe(source, Environment.TickCount - _browserExtProbeTick,
                    _browserExtProbeMs, hurry))
                return;
            BeginBrowserExtensionProbe(BrowserCheckSource.Connect, true, source);
        }

        private void BrowserExtRecheckTick()
        {
            bool hurry = BrowserExtHurryOn();
            if (_browserExtTimer != null)
            {
                // The interval is adjusted on every tick, so when the hurry lapses the timer slows
                // down without any separate event.
                int interval = BrowserRecheckPolicy.TimerIntervalMs(hurry);
                if (_browserExtTimer.Interval != interval)
                    _browserExtTimer.Interval = interval;
            }
            TryBrowserExtRecheck(BrowserRecheckPolicy.TickSource(hurry));
        }

        private bool BrowserExtHurryOn()
        {
            // The hurry lapses by itself once its window has passed, even while the flag stays
            // true.
            return _browserExtHurry && BrowserRecheckPolicy.HurryStillOn(Environment.TickCount - _browserExtHurryTick);
        }

        /// <summary>
        /// Starts the recheck hurry; re-arms the clock on every call.
        /// </summary>
        private void StartBrowserExtHurry()
        {
            _browserExtHurry = true;
            _browserExtHurryTick = Environment.TickCount;
            SyncBrowserExtWatch();
        }

        /// <summary>
        /// Starts or stops the recheck watch to match the warning and the
        /// connection state.
        /// </summary>
        private void SyncBrowserExtWatch()
        {
            if (_browserExtTimer == null) return;
            // The watch runs only while connected, while no 'fixed' notice is showing, and while
            // the last verdict flags something.
            bool watch = !_demo && _state == ConnectionState.Connected && !_browserExtFixedShown
                         && _browserExt != null && _browserExt.Any;
            if (!watch)
            {
                if (_browserExtTimer.Enabled) _browserExtTimer.Stop();
                _browserExtWatching = false;
                _browserExtHurry = false;
                return;
            }

            // The shown tick is set only when watching starts, so ClearedLine measures from the
            // first showing of the warning.
            if (!_browserExtWatching)
            {
                _browserExtWatching = true;
                _browserExtShownTick = Environment.TickCount;
            }
            int interval = BrowserRecheckPolicy.TimerIntervalMs(BrowserExtHurryOn());
            if (_browserExtTimer.Interval != interval)
                _browserExtTimer.Interval = interval;
            if (!_browserExtTimer.Enabled) _browserExtTimer.Start();
        }

        /// <summary>
        /// New episode: the per-episode scan state starts over.
        /// </summary>
        private void ResetBrowserExtSchedule()
        {
            _browserExtProbed = false;
            _browserExtProbeMs = 0;
            _browserExtHurry = false;
            _browserExtWatching = false;
            _browserExtFixedShown = false;
            // A pending 'fixed' notice from the previous episode is cancelled.
            if (_browserExtDoneTimer != null) _browserExtDoneTimer.Stop();
            SyncBrowserExtWatch();
        }

        /// <summary>
        /// The unread bit cleared while the warning stood: it has served its
        /// purpose and ends by itself after a moment.
        /// </summary>
        private void ShowBrowserExtFixed()
        {
            _browserExtFixedShown = true;
            if (_browserExtDoneTimer == null) return;
            // Stop then Start restarts the full delay, so repeated clears push the end of the
            // notice back.
            _browserExtDoneTimer.Stop();
            _browserExtDoneTimer.Start();
        }

        private void OnBrowserExtDoneTimer()
        {
            // Stopped at once, so the notice ends after a single delay.
            if (_browserExtDoneTimer != null) _browserExtDoneTimer.Stop();
            _browserExtFixedShown = false;
            UpdateModeLine();
        }

        private void BeginBrowserExtensionProbe(BrowserCheckSource source, bool recheck, BrowserRecheckSource reason)
        {
            // The flags and the start tick are set on the calling thread before queuing, so a
            // second request in the meantime sees the scan as busy.
            _browserExtBusy = true;
            _browserExtProbed = true;
            _browserExtProbeTick = Environment.TickCount;
            ThreadPool.QueueUserWorkItem(_ => BrowserExtensionWorker(source, recheck, reason));
        }

        /// <summary>
        /// Off the UI thread: scans the browser profiles and the browser proxy
        /// policy, then posts the verdict back to the UI thread.
        /// </summary>
        private void BrowserExtensionWorker(BrowserCheckSource source, bool recheck, BrowserRecheckSource reason)
        {
            int start = Environment.TickCount;
            BrowserExtensionVerdict verdict = null;
            try
            {
                // No browser process is touched, let alone stopped.
                verdict = BrowserExtensionPolicy.Decide(BrowserExtensionScan.Read(), BrowserProxyPolicy.Read());
            }
            catch (Exception ex)
            {
                AppLog.Write("browser_ext_fail " + ex.GetType().Name);
                // A failed scan still yields a verdict, Unknown with ScanFailed, so the UI clears
                // the busy flag and logs a result.
                verdict = new BrowserExtensionVerdict { Holder = BrowserProxyHolder.Unknown, Why = BrowserCheckWhy.ScanFailed };
            }
            verdict.Source = source;
            BrowserExtensionVerdict captured = verdict;
            int elapsedMs = Environment.TickCount - start;
            OnUi(() =>
            {
                _browserExtBusy = false;
                // A negative elapsed time, from the tick counter wrapping, is recorded as 0.
                _browserExtProbeMs = elapsedMs < 0 ? 0 : elapsedMs;
                if (captured == null) return;
                var prior = _browserExt;
                // A first scan always replaces the stored verdict; a recheck keeps the old one
                // when the policy says Keep.
                var decision = recheck ? BrowserRecheckPolicy.Judge(prior, captured) : new BrowserRecheckDecision();
                bool keep = decision.Keep;
                if (!keep) _browserExt = captured;

                // The first scan always logs and reports its verdict.
                if (!recheck)
                {
                    LogBrowserExtVerdict(captured);
                    ReportBrowserExtensions(captured);
                    UpdateModeLine();
                    return;
                }

                bool cleared = decision.Cleared;
                // The recheck line goes through WriteGated under a key built from the reason, the
                // result and the unread count.
                WriteGated("browser_ext_recheck",
                           BrowserRecheckPolicy.RepeatKey(reason, cleared, captured.Unread.Count, decision.Why),
                           BrowserRecheckPolicy.WireLine(reason, cleared, _browserExtProbeMs,
                                                          captured.Unread.Count, decision.Why));
                // After a recheck the verdict is logged and reported only when it replaced the old
                // one and the holder changed.
                if (!keep && (prior == null || prior.Holder != captured.Holder))
                {
                    LogBrowserExtVerdict(captured);
                    ReportBrowserExtensions(captured);
                }
                if (cleared && _browserExtWatching)
                {
                    AppLog.Write(BrowserRecheckPolicy.ClearedLine(Environment.TickCount - _browserExtShownTick));
                    ShowBrowserExtFixed();
                }
                UpdateModeLine();
            });
        }

        private static void LogBrowserExtVerdict(BrowserExtensionVerdict verdict)
        {
            AppLog.Write(BrowserExtensionPolicy.WireLine(verdict));
            foreach (string line in BrowserExtensionPolicy.UnreadLines(verdict))
                AppLog.Write(line);
        }

        private void ReportBrowserExtensions(BrowserExtensionVerdict verdict)
        {
            try
            {
                string holder = BrowserExtensionPolicy.HolderWord(verdict == null ? BrowserProxyHolder.Unknown : verdict.Holder);
                bool changed = !string.Equals(holder, AppSettings.BrowserExtLastHolder, StringComparison.Ordinal);
                DateTime? last = AppSettings.BrowserExtReportedAtUtc;
                DateTime now = DateTime.UtcNow;
                // The report is skipped when the holder is the same and was reported less than 24
                // h ago; for example, 5 h ago gives a skip, while a clock set back (now earlier
                // than last) reports again.
                if (!changed && last != null && now - last.Value < TimeSpan.FromHours(24) && now >= last.Value)
                    return;
                _telemetry.Enqueue(BrowserExtensionPolicy.Event(verdict));
                // The time and holder are saved only after the event is queued, so a failed
                // enqueue is tried again next time.
                AppSettings.BrowserExtReportedAtUtc = now;
                AppSettings.BrowserExtLastHolder = holder;
            }
            catch (Exception ex) { AppLog.Write("browser_ext_report_fail " + ex.GetType().Name); }
        }

        /// <summary>
        /// Background half of the browser boundary watch: lists this machine's
        /// connections and hands the owning process names to the interpreter on
        /// the UI thread. Only used in proxy mode.
        /// </summary>
        private void StartBrowserWatch()
        {
            if (_browserWatchBusy || _activeMode != ConnectionMode.Proxy) return;
            _browserWatchBusy = true;
            ThreadPool.QueueUserWorkItem(_ => BrowserWatchWorker());
        }

        private void BrowserWatchWorker()
        {
            BrowserProxySample sample = null;
            try
            {
                // Established TCP connections and process names are matched against this session's
                // HTTP port.
                sample = BrowserProxyWatch.Summarize(TcpTable.Established(), TcpTable.ProcessNames(), _sessionPorts.Http);
            }
            catch (Exception ex) { AppLog.Write("browser_watch_fail " + ex.GetType().Name + ": " + ex.Message); }

            OnUi(() =>
            {
                _browserWatchBusy = false;
                // The sample is ignored if the session is no longer a connected proxy session.
                if (_state != ConnectionState.Connected || _activeMode != ConnectionMode.Proxy) return;
                BrowserProxyVerdict verdict = _browserWatch.Observe(sample);
                if (verdict == BrowserProxyVerdict.Bypass)
                {
                    // Logged and shown once per bypass episode; later Bypass verdicts leave it as
                    // it is.
                    if (_browserBypass) return;
                    AppLog.Write("browser_bypass " + BrowserProxyWatch.Describe(sample, _browserWatch.Streak));
                    _browserBypass = true;
                    UpdateModeLine();
                }
                else if (verdict == BrowserProxyVerdict.Confirmed && _browserBypass)
                {
                    AppLog.Write("browser_bypass cleared");
                    _browserBypass = false;
                    UpdateModeLine();
                }
            });
        }

        /// <summary>
        /// One bounded pass over configured torrent clients in tunnel mode. A
        /// no-op once a wrong-port warning was already announced
        /// (_torrentWatch.Announced) or a pass is already running.
        /// </summary>
        private void StartTorrentPortWatch()
        {
            if (_torrentWatchBusy || _activeMode != ConnectionMode.Tunnel) return;
            // Once a wrong-port warning is announced, no more passes run.
            if (_torrentWatch.Announced) return;
            _torrentWatchBusy = true;
            ThreadPool.QueueUserWorkItem(_ => TorrentPortWatchWorker());
        }
    }
}
