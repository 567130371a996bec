/*
 * Watches a live connection and restores it when it drops. A health probe runs on a pool thread
 * and checks both a TCP connect to the node and an HTTP-204 check. Repeated failures hand off to
 * auto-reconnect, which runs a series of backoff-timed attempts on a single timer and stops on
 * loops or on errors the user must resolve. From the first failed check until it is finished or
 * dropped, a self-heal track records the outage, and its summary is logged and, within a budget,
 * queued as telemetry. Form closing, shutdown and timer teardown, payment-driven account refresh,
 * subscription activation waits and trial notice state also live here, with ConnectEpoch and
 * account epochs letting late worker results be discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        private void TorrentPortWatchWorker()
        {
            // Port collection runs on the calling thread, and only the result is carried into the
            // OnUi delegate. A failed scan yields null, which is passed to Observe unchanged.
            IList<int> ports = CollectTorrentPorts();
            OnUi(delegate
            {
                // The busy flag is cleared before the state check, so the next watch tick can
                // start even when this result is thrown away.
                _torrentWatchBusy = false;
                // Results count only while connected in full-tunnel mode. In any other state the
                // collected ports are discarded without touching the watch.
                if (_state != ConnectionState.Connected || _activeMode != ConnectionMode.Tun) return;
                int fresh = _torrentWatch.Observe(ports);
                // Logging and telemetry need both newly seen ports and TakeReport returning true,
                // so Observe can keep counting while reports stay gated.
                if (fresh > 0 && _torrentWatch.TakeReport())
                {
                    AppLog.Write("torrent_ports_uncovered fresh=" + fresh.ToString(CultureInfo.InvariantCulture)
                        + " known=" + _torrentWatch.KnownCount.ToString(CultureInfo.InvariantCulture));
                    _telemetry.Enqueue(TorrentPortWatch.UncoveredEvent(fresh, _torrentWatch.KnownCount));
                }
            });
        }

        private static IList<int> CollectTorrentPorts()
        {
            try
            {
                // An exception from reading the listening TCP or UDP tables or the process names
                // is logged by type name only and becomes null, so the worker itself does not
                // throw here.
                return TorrentPortScan.CollectPorts(TcpTable.ListeningTcp(), TcpTable.ListeningUdp(), TcpTable.ProcessNames());
            }
            catch (Exception ex)
            {
                AppLog.Write("torrent_ports_fail " + ex.GetType().Name);
                return null;
            }
        }

        // ---- Пульс: ответ наружу «туннель жив?» ----

        /// <summary>
        /// health-тик: TCP-connect до узла и HTTP-204 через туннель или через локальный прокси.
        /// </summary>
        private void StartHealthProbe()
        {
            // Only one probe is in flight at a time, and none starts unless the state is
            // Connected.
            if (_healthProbes.Busy || _state != ConnectionState.Connected) return;
            var profile = _activeProfile;
            if (profile == null) return;
            bool fullTunnel = _activeMode == ConnectionMode.Tun;
            // In full-tunnel mode the probe dials the session's dial address when one is set, else
            // the profile host. In browser mode it always uses the profile host.
            string dialHost = fullTunnel && !string.IsNullOrEmpty(_sessionDialAddress)
                ? _sessionDialAddress
                : profile.Host;
            int port = profile.Port;

            // Begin captures the current epoch together with the dial and proxy details. A null
            // result means no probe was started, so nothing is timed or queued.
            SessionHealthProbe probe = _healthProbes.Begin(
                ConnectEpoch,
                dialHost,
                port,
                fullTunnel,
                _sessionPorts.Http,
                _sessionOwnedProbeAllowed);
            if (probe == null) return;
            // The start tick is read later by NewSelfHeal to exclude the probe's own duration from
            // the reported uptime.
            _healthProbeStartedTick = Environment.TickCount;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { HealthProbeWorker(probe); });
        }

        /// <summary>Один пульс.</summary>
        private void HealthProbeWorker(SessionHealthProbe probe)
        {
            string host = probe.Host;
            int port = probe.Port;
            bool fullTunnel = probe.FullTunnel;

            // HealthTick gets two probes: a TCP connect with a 5000 ms timeout, and an HTTP-204
            // check whose timeout HealthTick supplies. Browser mode sends the HTTP check through
            // the local proxy port; full-tunnel mode sends it through the tunnel.
            HealthTickVerdict verdict = ConnectVerifier.HealthTick(
                delegate { return NetProbes.Tcp(host, port, 5000); },
                delegate(int timeoutMs)
                {
                    if (!fullTunnel)
                        return NetProbes.Http204ViaProxy("127.0.0.1:" + probe.ProxyPort, timeoutMs, ownedProbeAllowed: true);
                    return NetProbes.Http204ViaTunnel(timeoutMs, probe.OwnedProbeAllowed);
                });

            OnUi(delegate
            {
                // Complete rejects a result whose epoch no longer matches or that arrives after
                // the state left Connected. Such a result changes no counter, timer or self-heal
                // track.
                if (!_healthProbes.Complete(probe, ConnectEpoch, _state == ConnectionState.Connected)) return;

                if (verdict == HealthTickVerdict.Healthy)
                {
                    // The timer is only reset to 30000 ms when earlier failures had shortened it.
                    // The Stop/Start pair makes the new interval take effect at once.
                    if (_healthFailures > 0 && _healthTimer != null)
                    {
                        _healthTimer.Stop();
                        _healthTimer.Interval = 30000; // нормальная частота
                        _healthTimer.Start();
                    }
                    _healthFailures = 0;
                    _tunTunnelHealthFails = 0;
                    // Recovery before a decision was reached discards the track unreported; a
                    // decided track is left for whoever finishes it.
                    if (_selfHeal != null && !_selfHeal.Decided) DropSelfHeal("path answered again after " + _selfHeal.Checks + " failed check(s)");
                    return;
                }

                _healthFailures++;
                // The first failure opens the track, stamped with the stage from this verdict and
                // the probe's start tick. Every failure, including the first, then counts one
                // failed check.
                bool firstFailure = _selfHeal == null;
                if (firstFailure)
                    _selfHeal = NewSelfHeal(SelfHealStage.FromVerdict(verdict), _healthProbeStartedTick, _activeProfile);
                _selfHeal.NoteFailedCheck(SelfHealStage.FromVerdict(verdict));

                // The threshold depends on the verdict. If it were 3, failures 1 and 2 would
                // re-arm the timer at 5000 ms and return, and the third would reset the count to 0
                // and trigger a resume.
                int need = ResumePolicy.FailuresBeforeReconnect(verdict);
                AppLog.Write("health_check_fail " + _healthFailures + "/" + need
                    + " stage=" + (verdict == HealthTickVerdict.TunnelBroken ? "tunnel" : "tcp") + " node=" + host);
                if (_healthFailures < need)
                {
                    if (_healthTimer != null)
                    {
                        _healthTimer.Stop();
                        _healthTimer.Interval = 5000;
                        _healthTimer.Start();
                    }
                    return;
                }
                // Reset here so that after the resume the failure count starts again from zero.
                _healthFailures = 0;
                if (verdict == HealthTickVerdict.TunnelBroken && _activeMode == ConnectionMode.Tun)
                {
                    // This counter is cleared only by a healthy tick, so the suspect policy sees
                    // tunnel-broken series that repeat across resumes.
                    _tunTunnelHealthFails++;
                    if (TunSuspectPolicy.HealthCheckMakesSuspect(verdict, _tunTunnelHealthFails))
                        MarkTunSuspect("health_check_tunnel");
                }

                // The track is marked decided before the resume, so a later recovery reports it
                // instead of dropping it.
                if (_selfHeal != null) _selfHeal.Decide();
                HandleResumeTrigger(ResumeTrigger.Background);
            });
        }

        // ---- Авто-переподключение ----

        private void BeginAutoReconnect(bool countsAsLoop)
        {
            // The guard keeps a second series from starting while one runs. It also makes the call
            // a no-op after StopTimers has nulled the reconnect timer.
            if (_reconnecting || _reconnectTimer == null) return;
            AppLog.Write("auto_reconnect_start mode=" + _activeMode);
            // Profile, mode, epoch and verdict are captured before Disconnect(false) runs. The
            // loop report and FinishSelfHeal below therefore describe the session that was lost.
            VlessLink resumeProfile = _activeProfile;
            ConnectionMode resumeMode = _activeMode;
            int oldEpoch = ConnectEpoch;
            string oldVerdict = _lastConnectVerdict;
            // A resume after sleep or a panic restart discards any track. A loop-counting exit
            // makes sure a decided track with stage core_exit exists, either by creating one or by
            // relabelling an undecided one. An already decided track is kept as it is.
            if (!countsAsLoop)
            {
                DropSelfHeal("resume after sleep or panic restart");
            }
            else if (_selfHeal == null)
            {
                _selfHeal = NewSelfHeal("core_exit", Environment.TickCount, resumeProfile);
                _selfHeal.Decide();
            }
            else if (!_selfHeal.Decided)
            {
                _selfHeal.SetStage("core_exit");
                _selfHeal.Decide();
            }
            Disconnect(false);
            int delaySec;
            if (countsAsLoop)
            {
                // A non-null report is logged, queued and flushed at once rather than waiting for
                // the normal telemetry send.
                ReconnectLoopDetector.LoopReport report = _loopDetector.RegisterAutoReconnect(DateTime.UtcNow);
                if (report != null)
                {
                    AppLog.Write("reconnect_loop count=" + report.Count + " avg_uptime_s=" + report.AvgUptimeS);
                    _telemetry.Enqueue(ConnectivityEvents.ReconnectLoop(WithLocation(new ConnectContext
                    {
                        LaunchSeq = _launchSeq,
                        ConnectSeq = oldEpoch,
                        Attempt = 1,
                        Mode = resumeMode == ConnectionMode.Browser ? "browser" : "full",
                        ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack,
                    }), resumeProfile?.Host ?? string.Empty, oldVerdict, report));
                    _telemetry.Flush();
                }
                // An active loop both throttles log output and marks the tunnel suspect. When the
                // detector does not prefer switching nodes, the series is abandoned: the track
                // closes as failed and the error card is shown instead of scheduling an attempt.
                bool loop = _loopDetector.LoopActive(DateTime.UtcNow);
                AppLogStream.SetLoopThrottle(loop);
                if (loop) MarkTunSuspectFrom(TunSuspectSource.Reconnect, "reconnect_loop");
                if (loop && !_loopDetector.PreferDifferentNode)
                {
                    AppLog.Write("auto_reconnect_stop: reconnect loop");
                    FinishSelfHeal("failed", oldEpoch, resumeMode);
                    ResetErrorCardButtons();
                    _errorFix = null;
                    _errorHeadline = "Соединение прервано";
                    SetState(ConnectionState.Error, "Подключение не удерживается. Нажмите «Повторить».");
                    ShowReconnectGiveUpBalloon();
                    return;
                }
            }
            // The series always starts at attempt 1, and its delay comes from the backoff
            // schedule.
            _reconnecting = true;
            _reconnectAttempt = 1;
            ReconnectBackoff.TryDelayBefore(_reconnectAttempt, out delaySec);
            SetState(ConnectionState.Connecting, RestoreStatusText);
            _reconnectTimer.Interval = delaySec * StartupRestoreNoticeMs;
            _reconnectTimer.Start();
        }

        private void OnReconnectTimer()
        {
            if (_reconnectTimer == null) return;
            // The timer is stopped on every tick and re-armed explicitly, so it acts as a one-shot
            // per attempt.
            _reconnectTimer.Stop();
            if (!_reconnecting) return;
            // Without a real uplink no connect is tried. The attempt number still advances to the
            // next backoff step, and once the schedule has no further delay the series gives up
            // with the network error text.
            if (!UplinkAvailability.IsRealUplinkUp())
            {
                AppLog.Write("auto_reconnect_no_network attempt=" + _reconnectAttempt);
                int nextDelay;
                if (!ReconnectBackoff.TryDelayBefore(_reconnectAttempt + 1, out nextDelay))
                {
                    AppLog.Write("auto_reconnect_giveup: network never came back");
                    CancelAutoReconnect();
                    FailOnUi(NetworkErrorText());
                    ShowReconnectGiveUpBalloon();
                    return;
                }
                _reconnectAttempt++;
                _reconnectTimer.Interval = nextDelay * StartupRestoreNoticeMs;
                _reconnectTimer.Start();
                return;
            }
            AppLog.Write("auto_reconnect_attempt " + _reconnectAttempt + "/" + 6);
            // The attempt starts from the Disconnected state, and BeginConnect is tagged
            // "reconnect".
            SetState(ConnectionState.Disconnected, "Отключено");
            BeginConnect("reconnect");
        }

        private void ContinueAutoReconnect()
        {
            // Runs only while a series is active and the last attempt ended in the Error state.
            // Anything else returns without touching the timer.
            if (!_reconnecting || _state != ConnectionState.Error || _reconnectTimer == null) return;
            // Ошибки, которые ждут пользователя, авто-переподключение не лечит.
            if (_errorNeedsSubscription || _errorDeviceLimit || _errorSupport || (_errorFix != null && _errorFix.Fix != TunnelFixKind.None))
            {
                AppLog.Write("auto_reconnect_stop: error needs the user");
                CancelAutoReconnect();
                return;
            }
            // Once every node has failed, no further attempt is scheduled.
            if (_allNodesFailedStop)
            {
                AppLog.Write("auto_reconnect_stop: all nodes failed");
                CancelAutoReconnect();
                ShowReconnectGiveUpBalloon();
                return;
            }
            // Each failed attempt is registered with the loop detector. A non-null cycle report is
            // logged, queued and flushed immediately.
            ReconnectLoopDetector.LoopReport cycle = _loopDetector.RegisterFailedAttempt(DateTime.UtcNow);
            if (cycle != null)
            {
                AppLog.Write("reconnect_loop count=" + cycle.Count + " avg_uptime_s=" + cycle.AvgUptimeS);
                _telemetry.Enqueue(ConnectivityEvents.ReconnectLoop(WithLocation(new ConnectContext
                {
                    LaunchSeq = _launchSeq,
                    ConnectSeq = ConnectEpoch,
                    Attempt = 1,
                    Mode = _activeMode == ConnectionMode.Browser ? "browser" : "full",
                    ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack,
                }), _activeProfile?.Host ?? string.Empty, _lastConnectVerdict, cycle));
                _telemetry.Flush();
            }
            // Loop handling mirrors BeginAutoReconnect, except that stopping goes through
            // CancelAutoReconnect, which also closes the track as failed.
            bool changeNode = _loopDetector.LoopActive(DateTime.UtcNow);
            AppLogStream.SetLoopThrottle(changeNode);
            if (changeNode) MarkTunSuspectFrom(TunSuspectSource.Reconnect, "reconnect_loop");
            if (changeNode && !_loopDetector.PreferDifferentNode)
            {
                AppLog.Write("auto_reconnect_stop: reconnect loop");
                CancelAutoReconnect();
                ShowReconnectGiveUpBalloon();
                return;
            }
            int delaySec;
            // A false result means the backoff schedule has no delay for the next attempt. For
            // example, if the schedule ends after the current attempt, the series gives up here
            // instead of incrementing.
            if (!ReconnectBackoff.TryDelayBefore(_reconnectAttempt + 1, out delaySec))
            {
                AppLog.Write("auto_reconnect_giveup");
                CancelAutoReconnect();
                ShowReconnectGiveUpBalloon();
                return;
            }
            _reconnectAttempt++;
            AppLog.Write("auto_reconnect_retry_in " + delaySec + "s attempt=" + _reconnectAttempt);
            SetState(ConnectionState.Connecting, RestoreStatusText);
            _reconnectTimer.Interval = delaySec * StartupRestoreNoticeMs;
            _reconnectTimer.Start();
        }

        private void CancelAutoReconnect()
        {
            // The track closes as failed only when a series was actually running. The attempt
            // number resets to 0 so the next series starts again at 1.
            if (_reconnecting) FinishSelfHeal("failed", ConnectEpoch, _activeMode);
            if (_reconnectTimer != null) _reconnectTimer.Stop();
            _reconnecting = false;
            _reconnectAttempt = 0;
        }

        private void CloseSelfHealWithoutSeries(string decidedOutcome, int connectSeq, ConnectionMode mode, string why)
        {
            // A decided track is reported with the given outcome. An undecided one is dropped with
            // only the reason logged.
            if (_selfHeal == null) return;
            if (_selfHeal.Decided) FinishSelfHeal(decidedOutcome, connectSeq, mode);
            else DropSelfHeal(why);
        }

        private SelfHealTrack NewSelfHeal(string stage, int startedTick, VlessLink lostNode)
        {
            // Uptime is the session age at the moment the first failing probe started. For
            // example, a session started 600 s ago with a probe started 8000 ms ago gives 592.
            int uptime = 0;
            if (_sessionStartUtc != default(DateTime))
            {
                TimeSpan span = DateTime.UtcNow - _sessionStartUtc;
                // Math.Max clamps a negative tick difference to zero, and a negative result is
                // reported as 0. A session start still at its default value also gives 0.
                span -= TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount - startedTick));
                uptime = span.TotalSeconds < 0 ? 0 : (int)span.TotalSeconds;
            }
            return new SelfHealTrack(
                startedTick,
                stage,
                lostNode == null ? string.Empty : lostNode.Host,
                lostNode == null ? null : ClientCaps.VariantLabel(lostNode),
                uptime);
        }

        private void DropSelfHeal(string why)
        {
            // Dropping only logs the reason; nothing is queued as telemetry.
            if (_selfHeal == null) return;
            _selfHeal = null;
            AppLog.Write("self_heal_dropped " + why);
        }

        private void FinishSelfHeal(string outcome, int connectSeq, ConnectionMode mode)
        {
            // _selfHeal is cleared before anything is reported, so a track can be finished at most
            // once.
            SelfHealTrack track = _selfHeal;
            if (track == null) return;
            _selfHeal = null;
            DateTime now = DateTime.UtcNow;
            int offlineMs = track.OfflineMs(Environment.TickCount);
            // The cycle value is the number of reconnects the loop detector still counts in its
            // window at this moment.
            int cycle = _loopDetector.CountInWindow(now);
            string line = "self_heal stage=" + track.Stage + " checks=" + track.Checks
                + " offline_ms=" + offlineMs + " node=" + track.Node
                + (string.IsNullOrEmpty(track.Variant) ? string.Empty : " variant=" + track.Variant)
                + " uptime_s=" + track.UptimeS + " outcome=" + outcome
                + " attempts=" + track.Attempts + " cycle=" + cycle;
            // When the budget refuses, the line is written to the log only and no event is queued.
            if (!_selfHealBudget.Allow(now))
            {
                AppLog.Write(line + " (не отправлено: потолок 12/ч)");
                return;
            }
            AppLog.Write(line);
            _telemetry.Enqueue(ConnectivityEvents.SelfHeal(WithLocation(new ConnectContext
            {
                LaunchSeq = _launchSeq,
                ConnectSeq = connectSeq,
                Attempt = 1,
                Mode = mode == ConnectionMode.Browser ? "browser" : "full",
                ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack,
            }), track, outcome, offlineMs, cycle));
            // Bad outcomes are flushed at once; other outcomes are sent with the normal telemetry
            // queue.
            if (SelfHealOutcome.IsBad(outcome)) _telemetry.Flush();
        }

        // ---- Закрытие / выход ----

        private async void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // A second pass that comes after cleanup has completed lets the close go ahead.
            if (_shutdownComplete) return;

            // A user close outside demo mode and without an explicit exit only hides the window,
            // and the application keeps running.
            if (!_demo && !_exitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            // On a Windows shutdown the close is not cancelled. Cleanup starts if needed, and the
            // UI thread waits for it up to 3000 ms before letting the close proceed.
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                if (!_shutdownStarted)
                {
                    _shutdownStarted = true;
                    _shutdownTask = ShutdownAsync();
                }
                try
                {
                    // A fault in the task surfaces from Wait as an exception and is caught below.
                    // A timeout only logs and does not stop the close.
                    if (_shutdownTask != null && !_shutdownTask.Wait(3000))
                        AppLog.Write("shutdown_cleanup_pending reason=os_budget");
                }
                catch (Exception ex)
                {
                    AppLog.Write("shutdown_fail " + ex.GetType().Name);
                }
                _shutdownComplete = true;
                return;
            }

            // Every other close is cancelled, cleanup is awaited, and Close is called again. On
            // that second pass _shutdownComplete is set, so it goes straight through.
            // _shutdownStarted keeps cleanup from starting twice.
            e.Cancel = true;
            if (_shutdownStarted) return;

            _shutdownStarted = true;
            _shutdownTask = ShutdownAsync();
            try
            {
                await _shutdownTask;
            }
            catch (Exception ex)
            {
                AppLog.Write("shutdown_fail " + ex.GetType().Name);
            }
            _shutdownComplete = true;
            Close();
        }

        private void ExitApp()
        {
            // The flag makes the next UserClosing close run the full shutdown instead of hiding
            // the window.
            _exitRequested = true;
            Close();
        }

        private async Task ShutdownAsync()
        {
            // The steps run in order: mark teardown, close any self-heal track as cancelled, then
            // advance the epoch as terminal. Epoch-checked results, such as health probes passed
            // to Complete with ConnectEpoch, then no longer match.
            _teardownActive = true;
            CloseSelfHealWithoutSeries("cancelled", ConnectEpoch, _activeMode, TunStopReasonShutdown);
            AdvanceConnectEpoch(terminal: true);
            UnsubscribeSystemSignals();
            // Timers are stopped before any await, so no tick fires while the tunnel is being torn
            // down.
            StopTimers();
            DisposeTelegramForwarder();
            if (_modeLineTip != null) { _modeLineTip.Dispose(); _modeLineTip = null; }

            // Demo mode ends here, so the tray icon, tunnel cleanup and final flushes are skipped.
            if (_demo) return;
            _liveInstance = null;
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            // A graceful wait of 4500 ms is given only when the tunnel session is already
            // disconnecting; otherwise it is 0. ConfigureAwait(false) lets the rest of the method
            // continue without returning to the UI context.
            await QueueSessionCleanup(TunStopReasonShutdown, stopTunnel: true,
                fast: false, gracefulMs: _tunState == TunSessionState.Disconnecting ? 4500 : 0).ConfigureAwait(false);
            // Any failure while killing leftover tunnel processes is ignored, so the shutdown
            // continues.
            try { TunProcess.KillOrphans(); } catch (Exception) { }
            if (_pulse != null) _pulse.Stop();
            // The final flushes block for up to 3000 ms each, so they run on a pool thread rather
            // than the calling thread.
            await System.Threading.Tasks.Task.Run(delegate
            {
                _telemetry.FlushBlocking(3000);
                AppLog.Flush(3000);
            });
        }

        private void StopTimers()
        {
            // Each timer is stopped and disposed, then its field is set to null. Handlers that
            // null-check their timer, such as OnReconnectTimer and BeginAutoReconnect, then return
            // without acting.
            StopTimer(_uiTimer);
            StopTimer(_refreshTimer);
            StopTimer(_updateTimer);
            StopTimer(_contentTimer);
            StopTimer(_bypassTimer);
            StopTimer(_questTimer);
            StopTimer(_endpointTimer);
            StopTimer(_healthTimer);
            StopTimer(_proxyGuardTimer);
            StopTimer(_reconnectTimer);
            StopTimer(_networkDebounceTimer);
            StopTimer(_noInternetRetryTimer);
            StopTimer(_tunIdleTimer);
            StopTimer(_browserExtTimer);
            StopTimer(_browserExtDoneTimer);
            _browserExtTimer = null;
            _browserExtDoneTimer = null;
            _browserExtWatching = false;
            StopLocationTimers();
            _tunIdleTimer = null;
            _uiTimer = null;
            _refreshTimer = null;
            _updateTimer = null;
            _contentTimer = null;
            _bypassTimer = null;
            _questTimer = null;
            _endpointTimer = null;
            _healthTimer = null;
            _proxyGuardTimer = null;
            _reconnectTimer = null;
            _networkDebounceTimer = null;
            _noInternetRetryTimer = null;
        }

        private static void StopTimer(System.Windows.Forms.Timer timer)
        {
            // A timer that was never created is skipped, so StopTimers can run in any state.
            if (timer == null) return;
            timer.Stop();
            timer.Dispose();
        }

        private void OnScreenPaymentSucceeded()
        {
            if (_demo) return;
            // Only the first confirmation triggers a refresh. NoteScreenConfirmed returns null
            // when the payment was already settled.
            if (NoteScreenPaymentConfirmed()) RefreshAccountAfterPaymentAsync();
        }

        private bool NoteScreenPaymentConfirmed()
        {
            string why = _paymentSettle.NoteScreenConfirmed(Environment.TickCount);
            if (why == null)
            {
                AppLog.Write("pay_succeeded_signal already_settled");
                return false;
            }
            AppLog.Write(why);
            return true;
        }

        /// <summary>
        /// True while an open payment form reports a pending payment. Otherwise the policy judges
        /// the recorded start time against the current time.
        /// </summary>
        private bool HasOutstandingPayment
        {
            get
            {
                PaymentForm f = _paymentForm;
                if (f != null && !f.IsDisposed && f.HasOutstandingPayment) return true;
                return PaymentRefreshPolicy.IsOutstanding(_outstandingPaymentUtc, DateTime.UtcNow);
            }
        }

        private void RefreshAccountAfterPaymentAsync()
        {
            if (_demo) return;
            // Одна попытка за раз.
            if (System.Threading.Interlocked.CompareExchange(ref _paymentRefreshBusy, 1, 0) != 0) return;
            // The prior account, the outstanding flag and the account epoch are read on the
            // calling thread, before the worker runs.
            Cydatra.Core.AccountState before = _account;
            bool hadOutstanding = HasOutstandingPayment;
            int accountEpoch = CurrentAccountEpoch();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string token = CachedToken();
                    if (string.IsNullOrEmpty(token)) return;
                    // Each step re-checks the epoch and the token, so a sign-out or an account
                    // switch during the loop ends the worker.
                    if (!IsAccountSessionCurrent(accountEpoch, token)) return;
                    int attempt = 0;
                    bool settled = false;
                    Cydatra.Core.AccountState endpointsFrom = null;
                    while (PaymentRefreshPolicy.ShouldRetry(attempt, settled))
                    {
                        // The policy pause is slept only between attempts, never before the first
                        // one.
                        if (attempt > 0) System.Threading.Thread.Sleep(PaymentRefreshPolicy.Pause);
                        if (!IsAccountSessionCurrent(accountEpoch, token)) return;
                        attempt++;
                        int refreshRevision = System.Threading.Volatile.Read(ref _errorCardRevision);
                        MeRefresh me = _api.TryGetMe(token);
                        // A 401 forgets the token for this epoch and ends the loop at once. Any
                        // other non-refreshed result just counts as an attempt and retries.
                        if (me.Kind == MeRefreshKind.Unauthorized)
                        {
                            AppLog.Write("payment_refresh: /me 401, session dropped");
                            ForgetClientToken(token, accountEpoch);
                            return;
                        }
                        if (me.Kind != MeRefreshKind.Refreshed || me.Account == null)
                        {
                            AppLog.Write("payment_refresh: /me attempt " + attempt.ToString(CultureInfo.InvariantCulture) + " " + me.Kind);
                            continue;
                        }
                        Cydatra.Core.AccountState fresh = me.Account;
                        lock (_accountSessionLock)
                        {
                            // The check and the write happen under the session lock, so a fresh
                            // account is never saved over a session that changed while /me was
                            // running.
                            if (_accountSignOutInProgress || accountEpoch != _accountEpoch
                                || !string.Equals(_clientToken, token, StringComparison.Ordinal)) return;
                            _account = fresh;
                            SaveAccountSnapshot(fresh);
                        }
                        // Settlement compares the account before the refresh with the fresh one. A
                        // settled account is kept as the source for the subscription fetch.
                        settled = PaymentRefreshPolicy.IsSettled(before, fresh);
                        if (settled) endpointsFrom = fresh;
                        AppLog.Write("payment_refresh: /me attempt " + attempt.ToString(CultureInfo.InvariantCulture) + " -> " + fresh.Status + (settled ? " (settled)" : string.Empty));
                        _lastStatusRefreshUtc = DateTime.MinValue;
                        ShowTrialBadge(fresh, refreshRevision);
                        PaymentForm openForm = _paymentForm;
                        if (openForm != null && !openForm.IsDisposed) openForm.ApplyAccount(fresh);
                    }
                    string settleWhy;
                    // Settle uses the outcome of the loop, whether a payment was outstanding at
                    // the start, and the current account. Only when it returns true is the
                    // outstanding stamp cleared and the subscription fetched.
                    if (_paymentSettle.Settle(settled, hadOutstanding, _account, Environment.TickCount, out settleWhy))
                    {
                        _outstandingPaymentUtc = null;
                        if (settleWhy != null) AppLog.Write(settleWhy);
                        AppLog.Write("funnel step=paid");
                        FetchSubscriptionAfterPayment(endpointsFrom ?? _account, accountEpoch, token);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("payment_refresh_fail " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // The gate is released on every path, including the early returns and
                    // exceptions above.
                    System.Threading.Interlocked.Exchange(ref _paymentRefreshBusy, 0);
                }
            });
        }

        private void FetchSubscriptionAfterPayment(AccountState account, int accountEpoch, string token)
        {
            try
            {
                string subUrl = ServerSubUrlOrNull(account == null ? null : account.SubUrl);
                // Without a server subscription URL nothing is fetched and only the skip is
                // logged.
                if (string.IsNullOrEmpty(subUrl))
                {
                    AppLog.Write("payment_links skip reason=no_key");
                    return;
                }
                // The wait ends early when the session stops being current. The session is checked
                // again before and after the blocking fetch, so a result from a previous session
                // is never saved.
                WaitForNonZeroSubRev(SubRevWaitForFetchMs, () => !IsAccountSessionCurrent(accountEpoch, token), "payment");
                if (!IsAccountSessionCurrent(accountEpoch, token)) return;
                Cydatra.Core.SubscriptionResult result = _subscription.Fetch(subUrl);
                if (!IsAccountSessionCurrent(accountEpoch, token)) return;
                // An activating result and an empty list are only logged. Only a non-empty list is
                // saved to the subscription cache.
                if (result.Activating) AppLog.Write("payment_links activating " + SubscriptionActivation.OutcomeWord(result.HttpStatus));
                else if (result.Profiles.Count == 0) AppLog.Write("payment_links empty stub=" + (result.IsStub ? "1" : "0"));
                else
                {
                    SubscriptionCacheStore.Save(subUrl, result.Profiles, account, result);
                    AppLog.Write("payment_links ok nodes=" + result.Profiles.Count.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (System.Net.WebException actEx) when (SubscriptionActivation.IsActivatingStatus(ApiRetry.HttpStatusOf(actEx)))
            {
                // The activating status read from the WebException is logged, and the response is
                // closed, with any error from closing ignored.
                AppLog.Write("payment_links activating " + SubscriptionActivation.OutcomeWord(ApiRetry.HttpStatusOf(actEx)));
                try { if (actEx.Response != null) actEx.Response.Close(); } catch (Exception) { }
            }
            catch (Exception ex)
            {
                AppLog.Write("payment_links_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void NoteOutstandingPayment(PaymentForm form)
        {
            // A missing or paid form clears the stamp. An unpaid form without a start time leaves
            // the earlier stamp unchanged.
            if (form == null || form.Paid)
            {
                _outstandingPaymentUtc = null;
                return;
            }
            DateTime? pendingSince = form.PaymentStartedUtc;
            if (pendingSince.HasValue)
            {
                _outstandingPaymentUtc = pendingSince;
                NotePaymentStartedForWait();
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // These checks run on every activation, before any of the payment checks below.
            TryBrowserExtRecheck(BrowserRecheckSource.WindowActivated);
            MaybePromptBroadcast();
            RecheckTelegramPresence();
            // Payment handling needs either an outstanding payment or a current screen
            // confirmation, and never runs in demo mode.
            if (_demo || (!HasOutstandingPayment && !_paymentSettle.ScreenConfirmed(Environment.TickCount))) return;
            DateTime now = DateTime.UtcNow;
            // Activations are throttled to one check per 3 seconds. Two activations 1 s apart lead
            // to only one refresh.
            if (now - _lastActivationCheckUtc < TimeSpan.FromSeconds(3)) return;
            _lastActivationCheckUtc = now;
            AppLog.Write("window activated with outstanding payment");
            PaymentForm form = _paymentForm;
            if (form != null && !form.IsDisposed) form.OnPaymentReturn();
            RefreshAccountAfterPaymentAsync();
        }

        /// <summary>
        /// The activation window is held by _paymentSettle and shared by every activation loop
        /// built below.
        /// </summary>
        private SubscriptionActivationWindow SubActivation { get { return _paymentSettle.Activation; } }

        private void OpenTrialActivationWindow(Cydatra.Core.AccountState fresh)
        {
            // Trial accounts that the policy rejects open no window and start no key poll.
            if (!TrialGrantPolicy.OpensActivationWindow(fresh)) return;
            AppLog.Write(SubActivation.Open(Environment.TickCount, "trial"));
            StartKeyPoll("trial");
        }

        private void StartKeyPoll(string reason)
        {
            // _pulse is read once, so the null check and the call use the same instance.
            HeartbeatClient beat = _pulse;
            if (_demo || beat == null) return;
            beat.StartKeyPoll(reason);
        }

        /// <summary>
        /// Download with a bounded wait for activation.
        /// </summary>
        private Cydatra.Core.SubscriptionResult FetchSubscriptionWithPayRetry(string subUrl, int epoch)
        {
            // The loop stops waiting once the epoch goes stale.
            return ActivationLoop(epoch).Run(delegate { return _subscription.Fetch(subUrl); });
        }

        /// <summary>
        /// One refetch after a stale copy. Blocking – call only off the UI thread.
        /// </summary>
        private Cydatra.Core.SubscriptionResult RefetchSubscriptionAfterStaleCopy(string subUrl, int epoch, Cydatra.Core.SubscriptionResult first)
        {
            return ActivationLoop(epoch).Refetch(delegate { return _subscription.Fetch(subUrl); }, first);
        }

        private SubscriptionActivationLoop ActivationLoop(int epoch)
        {
            // Each call builds a new loop around the shared window. Its sleeps go through
            // _activationPause, so WakeActivation can cut them short, and they also end once the
            // epoch is stale.
            Func<bool> cancelled = delegate { return IsStale(epoch); };
            return new SubscriptionActivationLoop(SubActivation)
            {
                Sleep = delegate(int ms) { _activationPause.Sleep(ms, cancelled); },
                Cancelled = cancelled,
                HasFallback = HasConnectableCache,
                Log = delegate(string line) { AppLog.Write(line); },
                Activating = delegate { SetStatusHint(StageActivatingText); },
            };
        }

        private bool HasConnectableCache()
        {
            SubscriptionSnapshot ignored;
            // A cache counts as a fallback only when LoadConnectableCache returns non-null. The
            // snapshot it outputs is ignored.
            return LoadConnectableCache(out ignored) != null;
        }

        private void WakeActivation()
        {
            // This ends any current activation sleep early, so the loop re-checks right away.
            _activationPause.Wake();
        }

        private void FailSubscriptionActivating(int epoch, SubscriptionActivatingException ex)
        {
            AppLog.Write("sub_fetch_fail activating http=" + ex.HttpStatus.ToString(CultureInfo.InvariantCulture)
                + " attempts=" + ex.Attempts.ToString(CultureInfo.InvariantCulture) + " stop=" + ex.Stop);
            _telemetry.Track("sub_fetch_fail", "error", ex.Message);
            FailUnlessStale(epoch, SubscriptionNotReadyText);
            HeartbeatClient beat = _pulse;
            // SubRev is sampled on the calling thread at failure time. With no heartbeat client it
            // is null.
            int? revAtFailure = beat == null ? (int?)null : beat.SubRev;
            OnUi(delegate
            {
                // The retry is armed only if this epoch is still current and the error card is
                // still showing.
                if (IsStale(epoch) || _state != ConnectionState.Error) return;
                // Arm is keyed by the error-card revision and the failing SubRev. When it accepts,
                // a key poll starts so that a new revision can reach MaybeRetryOnSubRev.
                if (_subRevRetry.Arm(System.Threading.Volatile.Read(ref _errorCardRevision), revAtFailure))
                {
                    AppLog.Write("sub_rev_retry armed rev=" + (revAtFailure.HasValue ? revAtFailure.Value.ToString(CultureInfo.InvariantCulture) : "-"));
                    StartKeyPoll("card");
                }
            });
        }

        private void MaybeRetryOnSubRev(int subRev)
        {
            // ShouldRetry gets the Error state, the current error-card revision and the new
            // revision. A reconnect starts only when it agrees.
            if (!_subRevRetry.ShouldRetry(_state == ConnectionState.Error,
                System.Threading.Volatile.Read(ref _errorCardRevision), subRev)) return;
            AppLog.Write("sub_rev_retry start rev=" + subRev.ToString(CultureInfo.InvariantCulture) + " — подписку выпустили, подключаемся сами");
            BeginConnect("auto");
        }

        private void InitTrialNotices()
        {
            // The stored notice state is loaded before the trial snapshot is refreshed.
            LoadTrialNoticeState();
            RefreshWasTrialSnapshot();
        }

        private void LoadTrialNoticeState()
        {
            if (_trialNoticeLoaded) return;
            // The flag is set before reading, so a failed read is not retried. The stored state is
            // read at most once per process.
            _trialNoticeLoaded = true;
            try
            {
                string key = AppSettings.TrialNoticeKey;
                long parsedKey;
                // The key is accepted only when it is a positive invariant-culture integer;
                // otherwise the current value is kept. Any exception resets both the key and the
                // marks.
                if (!string.IsNullOrEmpty(key) && long.TryParse(key, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedKey) && parsedKey > 0) _trialNoticeKey = parsedKey;
                _trialNoticeMarks = AppSettings.TrialNoticeMarks;
            }
            catch (Exception) { _trialNoticeKey = null; _trialNoticeMarks = 0; }
        }

        /// <summary>
        /// Both accessors load the stored state lazily, so they can be called before
        /// InitTrialNotices.
        /// </summary>
        private long? TrialNoticeKey() { LoadTrialNoticeState(); return _trialNoticeKey; }
        private TrialNoticeMarks TrialMarks() { LoadTrialNoticeState(); return (TrialNoticeMarks)_trialNoticeMarks; }
    }
}
