using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    partial class MainForm
    {
        // Disconnect awaits its cleanup so the window never freezes.
        private async void Disconnect(bool userRequested)
        {
            int accountEpoch = CurrentAccountEpoch();
            string token = _clientToken;
            int epochAtRequest = ConnectEpoch;
            ConnectionMode disconnectMode = _activeMode;
            // Advancing the epoch here makes any work still queued under the connect epoch stale.
            // The token, mode and epoch above are read first, because after this call ConnectEpoch
            // no longer names the session being closed.
            int disconnectEpoch = AdvanceConnectEpoch(false);
            if (userRequested)
            {
                CloseSelfHealWithoutSeries("cancelled", epochAtRequest, disconnectMode, "disconnect requested before a decision");
            }
            else if (_selfHeal != null && !_selfHeal.Decided)
            {
                DropSelfHeal("disconnect before a decision");
            }
            CancelAutoReconnect();
            // Read before SetState below, which drops the Connected state this duration depends
            // on; in any other state the reported length is zero.
            var elapsed = _state == ConnectionState.Connected ? DateTime.UtcNow - _sessionStartUtc : TimeSpan.Zero;
            SetState(ConnectionState.Disconnecting, "Отключение…");
            if (userRequested)
            {
                // The currency check and the telemetry call share one lock, so an account switch
                // cannot slip in between them.
                lock (_accountSessionLock)
                {
                    if (MayPublishDisconnect(disconnectEpoch, accountEpoch, token))
                    {
                        AppLog.Write("disconnect");
                        _telemetry.Track("disconnect", "info", null,
                            new Dictionary<string, string> { { "sessionSeconds", ((long)elapsed.TotalSeconds).ToString(CultureInfo.InvariantCulture) } }, null);
                    }
                }
            }
            try
            {
                await QueueSessionCleanup("disconnect", false, false, 0);
            }
            catch (Exception ex)
            {
                AppLog.Write("core_stop_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            // After the await the form may be gone, a newer connect may have advanced the epoch,
            // or the state may have moved on; the reset below belongs only to this disconnect.
            if (IsDisposed || Disposing || IsStale(disconnectEpoch) || _state != ConnectionState.Disconnecting) return;
            SetState(ConnectionState.Disconnected, "Отключено");
            _nodeName = null;
            _sessionDialAddress = null;
            _sessionOwnedProbeAllowed = true;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            // With the session gone, the shown mode falls back to the user's selection.
            _activeMode = _selectedMode;
            UpdateCounters();
            UpdateModeLine();
        }

        // A late reply stays out of UI and telemetry after the account (or the session) changed hands.
        private bool MayPublishDisconnect(int disconnectEpoch, int accountEpoch, string token)
        {
            return !IsDisposed && !Disposing && IsAccountSessionCurrent(accountEpoch, token) && !IsStale(disconnectEpoch);
        }

        private void OnCoreExited(ProcessExitSnapshot exit)
        {
            EndCoreLogRun(exit.RunId);
            // Inside its operation: the foreground flips use the surviving epoch, so the exit cannot silently invalidate itself.
            ObserveCleanup(_connectionOperations.RunAsync(exit.OwnerEpoch, delegate
            {
                // A snapshot from an earlier core run is dropped, so a restarted core is not torn
                // down by its predecessor's exit.
                if (exit.RunId != _core.RunId) return;
                OnCoreExitedOwned(exit);
            }, false));
        }

        private void OnCoreExitedOwned(ProcessExitSnapshot exit)
        {
            int? exitCode = exit.ExitCode;
            // Exits that were asked for, or that happen while a session is ending or being torn
            // down, only get a log line.
            ProcessExitKind requestedExit = ProcessExitClassifier.Classify(exit.Requested, _sessionEnding || _teardownActive, exitCode);
            if (requestedExit != ProcessExitKind.Unexpected)
            {
                AppLog.Write("core_exit outcome=" + ProcessExitClassifier.Name(requestedExit) + " code=" + FormatExitCode(exitCode));
                return;
            }
            // A worker may have bumped the connection epoch between the watcher noticing the exit and this line running; the same
            // address may also have escaped through the log preview, so the tail is redacted again before it is shown and sent.
            int exitEpoch = AdvanceConnectEpoch(false);
            OnCurrentUi(exitEpoch, delegate { OnCoreCrashOnUi(exitCode, CoreLogTailRedactor.Redact(exit.Tail)); });
        }

        private static string FormatExitCode(int? exitCode)
        {
            // Eight hex digits, so 1 prints as 00000001 and -1 as FFFFFFFF.
            return exitCode.HasValue ? exitCode.Value.ToString("X8", CultureInfo.InvariantCulture) : "unknown";
        }

        private void OnCoreCrashOnUi(int? exitCode, string runTail)
        {
            AppLog.Write("core_crash: core exited unexpectedly code=" + FormatExitCode(exitCode));
            _lastConnectVerdict = "core_exit";
            CoreFailKind failKind = CoreFailureClassifier.Classify(runTail);
            // Both flags are read before any SetState below, which would erase the state that the
            // crash interrupted.
            bool wasConnecting = _state == ConnectionState.Connecting;
            bool wasConnected = _state == ConnectionState.Connected;
            // Only a panic has a crash site worth extracting.
            string crashSite = failKind == CoreFailKind.Panic ? CoreFailureClassifier.CrashSite(runTail) : null;
            bool otherVpn = OtherVpnPresent();
            _telemetry.Track("core_crash", "error", "core exited unexpectedly", CoreCrashData(failKind, exitCode, wasConnecting, crashSite, runTail, otherVpn), CoreLogTailRedactor.Redact(runTail));
            WriteCoreTailLines(CoreLogTailRedactor.Redact(runTail));
            // The owner question runs before the core is stopped: once the process is gone its port can look free.
            PortHolderReport holder = null;
            int busyPort = 0;
            if (failKind == CoreFailKind.PortBusy)
            {
                int? busyCandidate = CoreFailureClassifier.BusyPort(runTail);
                // When the tail names no port, the session's SOCKS port is assumed to be the busy
                // one.
                busyPort = busyCandidate.HasValue ? busyCandidate.Value : _sessionPorts.Socks;
                holder = PortHolder.Find(busyPort);
            }
            AppLog.Write("core_crash_kind core_fail_kind=" + CoreFailureClassifier.Name(failKind) + " code=" + FormatExitCode(exitCode) + " during_connect=" + (wasConnecting ? "1" : "0") + (crashSite == null ? string.Empty : " crash_at=" + crashSite) + PortHolder.LogSuffix(holder) + (holder != null && holder.TimedOut ? " holder_timeout=1" : string.Empty) + " other_vpn=" + ForeignVpnPresence.Wire(otherVpn));
            // The core crashed with the proxy still set — put it back so the browser is not left pointing at a dead 127.0.0.1 port.
            RestoreSystemProxy("core-crash");
            DetachTunnel();
            // Our own core from an earlier capture-failed attempt keeps the port: evict that orphan instead of sending the user to restart.
            if ((holder != null && holder.IsOurCore) && wasConnecting && !_portBusySelfRetryUsed)
            {
                // One-shot flag: a second orphan hit falls through to the repick and the usual
                // crash handling instead of looping through BeginConnect.
                _portBusySelfRetryUsed = true;
                bool killed = XrayProcess.KillOrphans();
                AppLog.Write("core_port_busy_self: our orphan core held port " + busyPort.ToString(CultureInfo.InvariantCulture) + " killed=" + (killed ? "1" : "0") + ", restarting the attempt");
                // The attempt restarts from Disconnected rather than from Connecting.
                SetState(ConnectionState.Disconnected, "Отключено");
                BeginConnect("auto");
                return;
            }
            // The local port is busy (a Hyper-V reservation or another program): pick the pair's other port once, then fall through to the usual crash handling.
            if (failKind == CoreFailKind.PortBusy && wasConnecting)
            {
                // The busy port is recorded first so that NextFree skips it.
                _busyLocalPorts = LocalPortPicker.WithBusy(_busyLocalPorts, busyPort);
                LocalPorts before = _sessionPorts;
                LocalPortPair next = LocalPortPicker.NextFree(LocalPortPicker.Candidates, _busyLocalPorts);
                if (LocalPortPicker.ShouldRepick(true, _portBusyRepickUsed, before, next))
                {
                    // The repick is also one-shot; a second busy port goes to the normal error
                    // path.
                    _portBusyRepickUsed = true;
                    AppLog.Write("core_port_busy_repick from=" + busyPort.ToString(CultureInfo.InvariantCulture) + " to=" + LocalPortPicker.CounterpartPort(before.Pair, busyPort, next).ToString(CultureInfo.InvariantCulture) + " holder=" + (holder == null ? "?" : holder.Name));
                    SetState(ConnectionState.Disconnected, "Отключено");
                    BeginConnect("auto");
                    return;
                }
            }
            if (wasConnecting)
            {
                // The connect attempt reads these to report why it failed.
                _crashedDuringConnect = true;
                _crashKind = failKind;
            }
            bool restoreSession = CoreCrashRecoveryPolicy.ShouldRestoreSession(wasConnected, wasConnecting, failKind);
            bool panicRestartOnly = false;
            if (restoreSession && failKind == CoreFailKind.Panic)
            {
                // Restart only; a repeating panic runs out the bounded budget and lands on a manual error instead of a loop.
                DateTime nowCrash = DateTime.UtcNow;
                panicRestartOnly = _panicRestarts.RegisterAndAllow(nowCrash);
                // n is the count of panics inside the restart window, out of the budget of 6.
                if (panicRestartOnly) AppLog.Write("core_restart_only kind=" + CoreFailureClassifier.Name(failKind) + (crashSite == null ? string.Empty : " crash_at=" + crashSite) + " n=" + _panicRestarts.CountInWindow(nowCrash).ToString(CultureInfo.InvariantCulture) + "/" + 6.ToString(CultureInfo.InvariantCulture));
                else
                {
                    AppLog.Write("core_panic_stop: " + 6.ToString(CultureInfo.InvariantCulture) + " перезапусков за " + 600.ToString(CultureInfo.InvariantCulture) + " с — серию не заводим" + (crashSite == null ? string.Empty : " crash_at=" + crashSite));
                    // A spent budget turns the restore off, which in turn closes any open
                    // self-heal series below.
                    restoreSession = false;
                }
            }
            // No absorbed core exit may leave a series open just because the state machine refused to drive one.
            if (!panicRestartOnly && !restoreSession) CloseSelfHealWithoutSeries("failed", ConnectEpoch, _activeMode, "core crash without a recovery series");
            // This sets the Error state and clears session fields before either reconnect path
            // starts.
            ShowConnectionLost(CoreFailureDiagnosis.Describe(failKind, busyPort, holder == null ? null : holder.Name, restoreSession));
            if (panicRestartOnly)
            {
                BeginAutoReconnect(false);
                return;
            }
            if (restoreSession)
            {
                AppLog.Write("core_crash_restore kind=" + CoreFailureClassifier.Name(failKind) + (crashSite == null ? string.Empty : " crash_at=" + crashSite));
                BeginAutoReconnect(true);
            }
        }

        private string ReadCoreRunTail()
        {
            // When the run has no tail of its own, the shared core log file is read; any read
            // failure returns null.
            try { return CoreLogTailRedactor.Redact(_core.ReadRunLogTail(CoreRunTailScanChars) ?? XrayProcess.ReadLogTail(AppPaths.CoreLogPath, CoreRunTailScanChars)); }
            catch (Exception) { return null; }
        }

        // Masked panic frames and the service's own failure lines, for the crash wire. Empty never ends up in the event at all.
        private string ReadCoreRunTailForWire()
        {
            try
            {
                string tail = _core.ReadRunLogTail(CoreCircleMaxChars) ?? XrayProcess.ReadLogTail(AppPaths.CoreLogPath, CoreCircleMaxChars);
                return string.IsNullOrEmpty(tail) ? null : CoreLogTailRedactor.Redact(tail);
            }
            catch (Exception) { return null; }
        }

        private void OnTunExited(ProcessExitSnapshot exit)
        {
            // These fields are snapshotted on the watcher thread, because the queued operation
            // runs later and they may change meanwhile.
            TunSessionState stateAtExit = _tunState;
            bool upAtExit = _tunnelUp;
            // The attach counter is written from another thread; nonzero means an attach is in
            // flight.
            bool attachingAtExit = Thread.VolatileRead(ref _tunAttachSeq) != 0;
            bool reusedAtExit = _tunReusedThisAttempt;
            string phaseAtExit = _connectPhaseForDiag;
            ObserveCleanup(_connectionOperations.RunAsync(exit.OwnerEpoch, delegate
            {
                // An exit from an earlier TUN run is ignored.
                if (exit.RunId != _tun.RunId) return;
                OnTunExitedOwned(exit, stateAtExit, upAtExit, attachingAtExit, reusedAtExit, phaseAtExit);
            }, true));
        }

        private void OnTunExitedOwned(ProcessExitSnapshot exit, TunSessionState stateAtExit, bool upAtExit, bool attachingAtExit, bool reusedAtExit, string phaseAtExit)
        {
            // An exit that was asked for needs nothing, whether or not the tunnel was up.
            if (exit.Requested) return;
            if (!upAtExit)
            {
                // Idle TUN: never Unexpected — classify by attach snapshot.
                if (stateAtExit == TunSessionState.Starting)
                {
                    AppLog.Write("tun_exit_while_starting: handled by the connect attempt");
                    return; // the connect attempt owns it and will report the failure
                }
                OnIdleTunExited(stateAtExit, reusedAtExit, phaseAtExit, attachingAtExit, exit.ExitCode);
                return;
            }
            int? tunExitCode = exit.ExitCode;
            ProcessExitKind tunExit = ProcessExitClassifier.Classify(exit.Requested, _sessionEnding || _teardownActive, tunExitCode);
            if (tunExit != ProcessExitKind.Unexpected)
            {
                // Planned stop.
                AppLog.Write("tun_exit outcome=" + ProcessExitClassifier.Name(tunExit) + " code=" + FormatExitCode(tunExitCode));
                return;
            }
            // A newer connection owns the operation now, so this exit is not its business.
            if (!_connectionOperations.IsCurrent(exit.OwnerEpoch)) return;
            int ourTunEpoch = AdvanceConnectEpoch(false);
            OnCurrentUi(ourTunEpoch, delegate { OnTunCrashOnUi(tunExitCode, exit.Tail); });
        }

        private void OnTunCrashOnUi(int? exitCode, string runTail)
        {
            AppLog.Write("tun_crash: tunnel component exited unexpectedly");
            _lastConnectVerdict = "core_exit";
            bool was = _state == ConnectionState.Connected;
            bool wasConnecting = _state == ConnectionState.Connecting;
            // A TUN crash has no core failure kind, so None marks the attempt as crashed without a
            // core cause.
            if (wasConnecting) { _crashedDuringConnect = true; _crashKind = CoreFailKind.None; }
            // One redaction for the tail block, the event and the capability preflight, so all three see the same text.
            string tunCrashTail = CoreLogTailRedactor.Redact(runTail);
            _telemetry.Track("core_crash", "error", "tun exited unexpectedly", TunCrashData(exitCode, wasConnecting), tunCrashTail);
            StopTunnel(TunStopReasonCrash);
            // A failure to stop the core must not block the diagnosis and reconnect that follow.
            try { StopCore(); } catch (Exception) { }
            TunnelDiagnosis tunCrashFault = TunnelCapability.Describe(TunnelGate.Explain(tunCrashTail));
            // Restore only when the tail shows no tunnel fault the user has to fix; a fixable
            // fault goes to the error card instead.
            bool restore = CoreCrashRecoveryPolicy.ShouldRestoreTunSession(was, wasConnecting, tunCrashFault == null || tunCrashFault.Fix == TunnelFixKind.None);
            if (!restore) CloseSelfHealWithoutSeries("failed", ConnectEpoch, _activeMode, "tun crash without a recovery series");
            ShowConnectionLost(tunCrashFault);
            if (restore) { AppLog.Write("tun_crash_restore"); BeginAutoReconnect(true); }
        }

        // A private TUN the user never connected with just died. The tunnel was never up and nothing was surfaced, so
        // the honest response is to let go and hand the adapter back.
        private void OnIdleTunExited(TunSessionState state, bool reused, string phase, bool attaching, int? code)
        {
            AppLog.Write("tun_idle_exit code=" + (code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : "?")
                + " state=" + TunStateName(state) + " phase=" + phase
                + (reused ? " reuse=1" : string.Empty) + (attaching ? " attaching=1" : string.Empty));
            // The session returns to Idle so the next connect starts fresh.
            _tunState = TunSessionState.Idle;
            _tunReusedThisAttempt = false;
            // The watchdog may be armed for an attach that never ran: cancel it here.
            OnUi(delegate { StopTunIdleTimer(); });
            try
            {
                // Hand the adapter back: clean up an orphaned legacy tunnel before the next connect.
                LegacyTunCleanupResult cleanup = LegacyTunOwnership.CleanupOrphaned(TunProcess.AnyTunProcessAlive());
                AppLog.Write("tun_idle_exit_cleanup " + cleanup.Summary());
            }
            catch (Exception ex) { AppLog.Write("tun_idle_exit_cleanup_fail " + ex.GetType().Name + ": " + ex.Message); }
            // A reused adapter can die in the window between the liveness check and attach, despite only just being alive:
            // retry the attempt once on the fresh path instead of reporting a failure for something the user never asked for.
            if (!attaching || !reused || !_connectionOperations.IsCurrent(_connectionOperations.Owner)) return;
            // The epoch is advanced before the UI hop, and the check below compares against it so
            // a later action wins.
            int bumped = AdvanceConnectEpoch(false);
            AppLog.Write("tun_idle_exit_restart: reused adapter died during attach, restarting the attempt");
            OnUi(delegate
            {
                if (ConnectEpoch != bumped || _state != ConnectionState.Connecting) return; // the user already moved on
                SetState(ConnectionState.Disconnected, "Отключено");
                BeginConnect("auto");
            });
        }

        private void ShowConnectionLost() { ShowConnectionLost(null); }

        // Any path back to the unguarded internet (a crash, a tunnel component that stopped) carries the likely culprit from the log tail,
        // so the user is told which protection is doing it and what can be turned off — not left with a bare "things stopped" banner.
        private void ShowConnectionLost(TunnelDiagnosis diagnosis)
        {
            ResetErrorCardButtons();
            // The card keeps the diagnosis for its fix button; null gives the generic banner.
            _errorFix = diagnosis;
            _errorHeadline = diagnosis == null ? "Соединение прервано" : diagnosis.Headline;
            SetState(ConnectionState.Error, diagnosis == null ? "Фоновая часть Cydatra остановилась — обычно помогает повтор." : diagnosis.Short + ".");
            _nodeName = null;
            _sessionDialAddress = null;
            _sessionOwnedProbeAllowed = true;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            _activeMode = _selectedMode;
            UpdateModeLine();
            // A crash while the window is hidden should be visible without hunting in the tray.
            if (_trayIcon != null && (!Visible || WindowState == FormWindowState.Minimized))
            {
                _trayServiceBalloonTick = Environment.TickCount;
                _trayIcon.ShowBalloonTip(5000, _errorHeadline, diagnosis == null ? "Фоновая часть Cydatra остановилась — обычно помогает повтор." : diagnosis.Short + ".", ToolTipIcon.Warning);
            }
        }

        // The watcher gave up reconnecting while the app is in the tray: say so there, because the error card may never be seen.
        private void ShowReconnectGiveUpBalloon()
        {
            // Only while hidden or minimized; a visible window already shows the error card.
            if (_trayIcon == null || (Visible && WindowState != FormWindowState.Minimized)) return;
            string headline = string.IsNullOrEmpty(_errorHeadline) ? "Соединение прервано" : _errorHeadline;
            // The label's text is preferred, and the headline stands in when the label is missing
            // or empty.
            string text = _errorLabel != null && _errorLabel.Text.Length > 0 ? _errorLabel.Text : headline;
            _trayServiceBalloonTick = Environment.TickCount;
            _trayIcon.ShowBalloonTip(5000, headline, text, ToolTipIcon.Warning);
        }

        private void CheckUpdateWorker(string source, bool userAsked)
        {
            try
            {
                // Production never falls back to the legacy API: a missing signed manifest is a failed check.
                bool signedLeftMachine;
                UpdateManifest manifest = CheckSignedUpdate(out signedLeftMachine);
                if (ReleaseTrust.Production.IsConfigured)
                {
                    if (manifest == null)
                    {
                        OnUi(delegate { NoteStartupUpdateCheckFailed(signedLeftMachine); });
                        if (userAsked) ShowUpdateCheckFailed();
                        return;
                    }
                }
                else
                    manifest = _api.GetUpdateManifest("legacy", AppSettings.Arch, "stable");
                // Only a newer, known build counts; an unparsable version is not a discovered update.
                UpdateCheckOutcome outcome = UpdateNoticePolicy.Classify("1.4.119", manifest == null ? null : manifest.Version);
                // This is computed before the flag below is set, so it still sees whether this was
                // the first check.
                string effectiveSource = UpdateCheckSchedule.EffectiveSource(source, _updateFirstCheckDone, userAsked);
                // Only a check that produced a manifest counts as the first check, so a failed one
                // leaves the next check treated as first.
                if (outcome != UpdateCheckOutcome.NoManifest) _updateFirstCheckDone = true;
                if (outcome == UpdateCheckOutcome.NoManifest)
                {
                    AppLog.Write("update_check: no manifest (source=" + source + ")");
                    OnUi(delegate { NoteStartupUpdateCheckFailed(); });
                    if (userAsked) ShowUpdateCheckFailed();
                    return;
                }
                if (outcome == UpdateCheckOutcome.UpToDate)
                {
                    // Up to date: an earlier notice must not stay visible.
                    OnUi(delegate
                    {
                        ClearUpdateNotice();
                        if (userAsked) MessageBox.Show("У вас уже последняя версия — 1.4.119.", "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                    return;
                }
                AppLog.Write("update available: " + manifest.Version + " (source=" + source + " effective=" + effectiveSource + ")");
                // Showing the offer is skipped only for the version the user skipped, and never
                // when the update is mandatory or the user asked.
                bool offer = userAsked || manifest.Mandatory || manifest.Version != AppSettings.SkippedUpdateVersion;
                OnUi(delegate { RegisterUpdateNotice(manifest, effectiveSource); if (offer) OfferUpdate(manifest, effectiveSource, userAsked); });
            }
            catch (ApiException ex) { ReportUpdateCheckFailure(ex); if (userAsked) ShowUpdateCheckFailed(); }
            catch (Exception ex) { ReportUpdateCheckFailure(ex); if (userAsked) ShowUpdateCheckFailed(); }
        }

        // The failure is read once, before the count window runs out: later reports then describe it rather than recount it.
        private void ReportUpdateCheckFailure(Exception error)
        {
            bool leftMachine = TrackUpdateCheckFailure(error);
            OnUi(delegate { NoteStartupUpdateCheckFailed(leftMachine); });
        }

        private bool TrackUpdateCheckFailure(Exception error)
        {
            // The wire string is computed outside the lock, so the uplink probe does not hold it.
            string where = UpdateCheckFailure.Wire(error, SafeUplinkUp());
            lock (_updateCheckFailReported)
            {
                // At most 16 distinct failure strings are ever sent; a duplicate fails Add and is
                // not sent again.
                if (_updateCheckFailReported.Count < 16 && _updateCheckFailReported.Add(where))
                    _telemetry.Track("update_check_fail", "warning", where, null, null);
            }
            return UpdateCheckFailure.RequestLeftMachine(error);
        }

        private static bool SafeUplinkUp()
        {
            // A failing probe counts as no uplink.
            try { return UplinkAvailability.IsRealUplinkUp(); }
            catch (Exception) { return false; }
        }

        private void ShowUpdateCheckFailed()
        {
            OnUi(delegate { MessageBox.Show("Не удалось связаться с сервером Cydatra — проверьте интернет и повторите.", "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
        }

        private void LoadUpdateNotice()
        {
            string seenVersion = null;
            try { seenVersion = AppSettings.UpdateNoticeSeenVersion; }
            catch (Exception ex) { AppLog.Write("update_notice_read_fail " + ex.GetType().Name + ": " + ex.Message); return; }
            // The stored candidate is kept trimmed, and showing the notice at startup is reported
            // with source "startup".
            if (UpdateNoticePolicy.ShouldShow("1.4.119", seenVersion)) { _updateNoticeVersion = seenVersion.Trim(); UpdateNoticeBadge(); ReportUpdatePromptShown(_updateNoticeVersion, false, "startup"); return; }
            // Our own version no longer beats the stored candidate (OTA moved us past it): the note describes nothing and would sit on the badge forever.
            if (!string.IsNullOrEmpty(seenVersion)) ClearUpdateNotice();
        }

        private void ClearUpdateNotice()
        {
            _pendingUpdate = null;
            _updateNoticeVersion = null;
            // The shown count is reset together with the version, so a later notice starts
            // counting from zero.
            try { AppSettings.UpdateNoticeSeenVersion = null; AppSettings.UpdateNoticeShownCount = 0; }
            catch (Exception ex) { AppLog.Write("update_notice_clear_fail " + ex.GetType().Name + ": " + ex.Message); }
            UpdateNoticeBadge();
        }

        private void RegisterUpdateNotice(UpdateManifest manifest, string source)
        {
            _pendingUpdate = manifest;
            string merged = UpdateNoticePolicy.Merge("1.4.119", _updateNoticeVersion, manifest.Version);
            // Settings are written only when the merged candidate changes, so the shown count is
            // not reset for a version already noted.
            if (!string.Equals(merged, _updateNoticeVersion, StringComparison.Ordinal))
            {
                _updateNoticeVersion = merged;
                try { AppSettings.UpdateNoticeSeenVersion = merged; AppSettings.UpdateNoticeShownCount = 0; }
                catch (Exception ex) { AppLog.Write("update_notice_save_fail " + ex.GetType().Name + ": " + ex.Message); }
            }
            UpdateNoticeBadge();
            ReportUpdatePromptShown(manifest.Version, manifest.Mandatory, source);
        }

        private void UpdateNoticeBadge()
        {
            // Called before the title bar exists; the badge is set once it does.
            if (_titleBar == null) return;
            _titleBar.BadgeText = UpdateMenuPolicy.BadgeText(_updateNoticeVersion, UpdateDownloading());
            LayoutBroadcastBar();
            RefreshSettingsUpdateRow();
        }
    }
}
