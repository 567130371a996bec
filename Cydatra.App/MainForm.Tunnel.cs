using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Cydatra.Core;

namespace Cydatra.App
{
    // The tunnel component's life: started or reused for a full-tunnel attempt, attached to the routes,
    // detached to idle between sessions, stopped when idle too long, suspected, or handed back.
    // Everything that touches the process or the routes runs inside a connection operation.
    partial class MainForm
    {
        private const string FreezeOriginTunnelWitness = "tunnel_witness";
        private const string FreezeOutcomeContinued = "continued";
        private const int TunAdapterSliceMs = 1000;
        private const int TunSlowAdapterHintMs = 15000;
        private const int TunRearmWaitMs = 3000;
        private const int TunFastRestoreBudgetMs = 1500;
        private const int TunFastRestoreHardMs = 2500;

        // How often the tunnel witness had to re-attach a reused capture, and to recreate it from scratch,
        // since the last report.
        private int _tunWitnessReArmCount;
        private int _tunWitnessFullRecreateCount;

        // The core SOCKS port the running tunnel component forwards to.
        private int _tunSocksPort;

        // The tunnel process of the session being confirmed; null when no capture is attached.
        private TunProcess TunPipe
        {
            // Null in every state but Attached, even while a process is running idle.
            get { return _tunState == TunSessionState.Attached ? _tun : null; }
        }

        private bool StartTunnelAdapter(TunnelPlan plan, int epoch, bool allowReuse)
        {
            // A missing plan is an error, not an abandoned attempt.
            if (plan == null) throw new NetworkRoutesException("Маршруты не подготовлены.");
            if (IsStale(epoch)) return false;
            string seq = epoch.ToString(CultureInfo.InvariantCulture);
            int started = Environment.TickCount;
            bool firstTime = TunDriverNotYetInstalled();
            SetStatusHint(firstTime ? StageFirstTimeText : StageTunnelText);
            AppLog.Write("connect_phase seq=" + seq + " phase=tun_start status=start" + (firstTime ? " first_time=1" : string.Empty));

            int reusedIf = 0;
            if (!RunConnectOperation(epoch, delegate { reusedIf = OpenTunCapture(epoch, allowReuse); })) return false;
            // OpenTunCapture answers a positive index only when it reused a capture, and 0 when it
            // started a fresh process.
            bool reused = reusedIf > 0;
            int ifIndex = reusedIf;
            if (!reused)
            {
                // A fresh process has no adapter yet. A first-time driver install gets the longer
                // budget.
                ifIndex = WaitForTunAdapter(epoch, firstTime ? TunAdapterFirstTimeoutMs : TunAdapterTimeoutMs, firstTime);
                if (ifIndex <= 0) return false;
            }
            if (!AttachTunCapture(plan, epoch, ifIndex, reused)) return false;

            AppLog.Write("connect_phase seq=" + seq + " phase=tun_start status=ok reuse=" + (reused ? "1" : "0")
                + " if=" + ifIndex.ToString(CultureInfo.InvariantCulture)
                + " elapsed_ms=" + (Environment.TickCount - started).ToString(CultureInfo.InvariantCulture)
                + " attach=[" + _routes.LastAttachTimings + "]");
            foreach (string warning in TunnelRouteWarnings()) AppLog.Write("route_warning " + warning);
            return true;
        }

        // Inside the operation: keeps an idle capture the reuse policy trusts, otherwise starts a fresh
        // one. Answers the reused adapter's interface index, or 0 when a new process was started.
        private int OpenTunCapture(int epoch, bool allowReuse)
        {
            if (_tunState == TunSessionState.Attached)
            {
                // This attempt's route preparation already took back the routes of the previous attach:
                // the capture itself is idle now.
                _tunnelUp = false;
                _tunState = TunSessionState.IdleProven;
                _tunDetachedTick = Environment.TickCount;
            }
            bool alive = _tun.IsRunning;
            int provenIf = 0;
            if (alive && _tunState == TunSessionState.IdleProven)
            {
                int found;
                // Asked with a zero wait budget: the probe only reports an adapter that is already
                // there.
                if (_tun.WaitForAdapter(0, out found)) provenIf = found;
            }
            TunReuseVerdict verdict = null;
            if (allowReuse)
            {
                verdict = TunReusePolicy.Decide(new TunReuseInput
                {
                    State = _tunState,
                    ProcessAlive = alive,
                    ProvenInterfaceIndex = provenIf,
                    AdapterUp = provenIf > 0,
                    Suspect = _tunSuspect,
                    IdleMs = _tunState == TunSessionState.IdleProven ? unchecked(Environment.TickCount - _tunDetachedTick) : 0,
                    ResumedSinceDetach = _tunResumedSinceDetach,
                    ProcessSocksPort = _tunSocksPort,
                    WantedSocksPort = SessionSocksPort()
                });
                AppLog.Write("tun_reuse seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " " + verdict.Summary()
                    + " state=" + TunStateName(_tunState) + (provenIf > 0 ? " if=" + provenIf.ToString(CultureInfo.InvariantCulture) : string.Empty));
                if (verdict.Reuse)
                {
                    _tunReusedThisAttempt = true;
                    return provenIf;
                }
            }
            if (_tun.IsRunning)
            {
                // The verdict is null when reuse was not allowed. Only a suspect verdict stops the
                // process with the suspect reason; every other refusal counts as a recreate.
                bool distrusted = verdict != null && string.Equals(verdict.Reason, TunReusePolicy.ReasonSuspect, StringComparison.Ordinal);
                // The old process is stopped before the fresh one starts, so at most one runs.
                StopTunProcessCore(distrusted ? TunStopReasonSuspect : TunStopReasonRecreate, false, 0);
            }
            StartFreshTun(epoch);
            return 0;
        }

        // Inside the operation: a new tunnel process for this attempt, forwarding to the session's SOCKS port.
        private void StartFreshTun(int epoch)
        {
            int port = SessionSocksPort();
            _tunReusedThisAttempt = false;
            // Starting is set before the process starts, so a detach during the start stops the
            // process instead of keeping it. If the start throws, the state goes back to None.
            _tunState = TunSessionState.Starting;
            try
            {
                _tun.Start(TunExePath, TunLogPath, port, epoch);
            }
            catch (Exception)
            {
                _tunState = TunSessionState.None;
                throw;
            }
            // These facts are reset only after a successful start. A failed start keeps the
            // earlier suspicion and port.
            _tunSocksPort = port;
            _tunSuspect = false;
            _tunSuspectReason = null;
            _tunResumedSinceDetach = false;
            _tunTunnelHealthFails = 0;
            AppLog.Write("tun_process_start seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " socks=" + port.ToString(CultureInfo.InvariantCulture) + " run=" + _tun.RunId.ToString(CultureInfo.InvariantCulture));
        }

        private int SessionSocksPort()
        {
            LocalPorts ports = _sessionPorts;
            // Without session ports, the default SOCKS port is used.
            return ports == null ? LocalPortPicker.Default.Socks : ports.Socks;
        }

        // Waits for the adapter of a freshly started process, in slices so a stale attempt lets go at
        // once. Answers the interface index, or 0 when the attempt was abandoned. A dead process and a
        // spent budget are failures the caller classifies.
        private int WaitForTunAdapter(int epoch, int budgetMs, bool slowHintShown)
        {
            int started = Environment.TickCount;
            bool hinted = slowHintShown;
            while (true)
            {
                if (IsStale(epoch) || ShouldStopStaleLoops()) return 0;
                int elapsed = unchecked(Environment.TickCount - started);
                // The wait slice is never longer than a second and never negative. With a 15000 ms
                // budget and 14600 ms spent, it is 400 ms. Once the budget is spent it is 0, so
                // the last call only probes before the timeout throws.
                int slice = Math.Max(0, Math.Min(TunAdapterSliceMs, budgetMs - elapsed));
                int found;
                if (_tun.WaitForAdapter(slice, out found))
                {
                    AppLog.Write("tun_adapter ready if=" + found.ToString(CultureInfo.InvariantCulture)
                        + " wait_ms=" + unchecked(Environment.TickCount - started).ToString(CultureInfo.InvariantCulture));
                    return found;
                }
                elapsed = unchecked(Environment.TickCount - started);
                if (!_tun.IsRunning)
                {
                    int? code = _tun.LastExitCode;
                    throw new IOException("tunnel component exited before its adapter came up (code "
                        + (code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : "unknown") + ", after "
                        + elapsed.ToString(CultureInfo.InvariantCulture) + " ms)");
                }
                // A spent budget and a dead process throw; only a stale attempt answers 0.
                if (elapsed >= budgetMs) throw new TunAdapterTimeoutException(elapsed, budgetMs);
                // The slow hint shows once, after 15 s, unless the first-time hint is already up.
                if (!hinted && elapsed >= TunSlowAdapterHintMs)
                {
                    hinted = true;
                    SetStatusHint(StageFirstTimeText);
                }
            }
        }

        // Attaches the routes to the adapter. A reused capture that does not take them is suspect: the
        // witness re-arms it once on the same process, then recreates it from scratch.
        private bool AttachTunCapture(TunnelPlan plan, int epoch, int ifIndex, bool reused)
        {
            string seq = epoch.ToString(CultureInfo.InvariantCulture);
            // Nonzero only while an attach is running; the finally below puts back 0. An epoch of
            // 0 is stored as 1 so that a running attach never reads as none.
            Interlocked.Exchange(ref _tunAttachSeq, epoch != 0 ? epoch : 1);
            try
            {
                try
                {
                    return RunConnectOperation(epoch, delegate { AttachTunRoutes(plan, ifIndex); });
                }
                catch (Exception attachFail) when (reused && !IsStale(epoch) && !(attachFail is OtherVpnActiveException))
                {
                    AppLog.Write("tun_reuse_attach_fail seq=" + seq + " " + attachFail.GetType().Name + ": " + attachFail.Message);
                    MarkTunSuspectFrom(TunSuspectSource.ReuseAttachFailed, "reuse_attach_failed");
                }

                // Counted before the try, so failed re-arms are reported too.
                Interlocked.Increment(ref _tunWitnessReArmCount);
                try
                {
                    bool rearmed = RunConnectOperation(epoch, delegate
                    {
                        int again;
                        // The re-armed adapter may answer a different interface index, so the
                        // routes go to the index it reports now, not the one that failed.
                        if (!_tun.WaitForAdapter(TunRearmWaitMs, out again)) throw new IOException("reused tunnel adapter is gone");
                        AttachTunRoutes(plan, again);
                    });
                    if (!rearmed) return false;
                    AppLog.Write("tun_witness seq=" + seq + " re_arm=ok");
                    return true;
                }
                catch (Exception rearmFail) when (!IsStale(epoch) && !(rearmFail is OtherVpnActiveException))
                {
                    AppLog.Write("tun_witness seq=" + seq + " re_arm=fail " + rearmFail.GetType().Name + ": " + rearmFail.Message);
                }

                Interlocked.Increment(ref _tunWitnessFullRecreateCount);
                if (!RunConnectOperation(epoch, delegate
                {
                    StopTunProcessCore(TunStopReasonRecreate, false, 0);
                    StartFreshTun(epoch);
                })) return false;
                // The normal budget applies, not the first-time one.
                int fresh = WaitForTunAdapter(epoch, TunAdapterTimeoutMs, false);
                if (fresh <= 0) return false;
                if (!RunConnectOperation(epoch, delegate { AttachTunRoutes(plan, fresh); })) return false;
                AppLog.Write("tun_witness seq=" + seq + " recreate=ok if=" + fresh.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            finally
            {
                Interlocked.Exchange(ref _tunAttachSeq, 0);
            }
        }

        // Inside the operation: the routes go into the adapter and the session records where it dials.
        private void AttachTunRoutes(TunnelPlan plan, int ifIndex)
        {
            // The routes are attached first. If Attach throws, the state, the up flag and the
            // session facts keep their previous values.
            _routes.Attach(ifIndex, plan.Epoch);
            _tunState = TunSessionState.Attached;
            _tunnelUp = true;
            _sessionDialAddress = plan.DialAddress;
            _sessionUplinkIndex = plan.PhysicalInterfaceIndex;
            _sessionUplinkAddress = plan.DefaultRoute == null ? null : plan.DefaultRoute.InterfaceAddress;
            // An attached capture is not idle, so its idle timer is stopped on the UI thread.
            OnUi(delegate { StopTunIdleTimer(); });
        }

        private static bool TunDriverNotYetInstalled()
        {
            try
            {
                EnvironmentReport environment = TunnelGate.Environment;
                // Only a report that says the driver is not installed counts as a first time. A
                // missing report, or one that throws, gives the normal hint and timeout.
                return environment != null && environment.DriverInstalled == false;
            }
            catch (Exception) { return false; }
        }

        // Stops the tunnel process and takes back every route change; the result says what came back.
        private TunnelCleanupResult StopTunnelCore(string reason, bool fast, int gracefulMs)
        {
            TunnelCleanupResult result = new TunnelCleanupResult();
            TunSessionState before = _tunState;
            bool wasUp = _tunnelUp;
            int started = Environment.TickCount;
            _tunStopping = true;
            try
            {
                _tunnelUp = false;
                // A failed process stop is logged and swallowed, so the routes are still restored.
                try { StopTunProcessCore(reason, fast, gracefulMs); }
                catch (Exception ex) { AppLog.Write("tun_process_stop_fail reason=" + reason + " " + ex.GetType().Name + ": " + ex.Message); }
                result.ProcessStopped = !_tun.IsRunning;
                RestoreResult restore = RestoreTunnelRoutes(fast);
                result.RoutesRestored = restore.Success;
                // The state drops to None only when the process is really gone; a process still
                // alive keeps its state.
                if (result.ProcessStopped) _tunState = TunSessionState.None;
                ClearTunnelSession();
                AppLog.Write("tun_stop reason=" + reason + (fast ? " fast=1" : string.Empty)
                    + " state=" + TunStateName(before) + (wasUp ? " up=1" : string.Empty)
                    + " process=" + (result.ProcessStopped ? "stopped" : "alive")
                    + " routes=" + (restore.Success ? "ok" : "partial " + restore.ErrorSummary)
                    + " elapsed_ms=" + (Environment.TickCount - started).ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                _tunStopping = false;
            }
            OnUi(delegate { StopTunIdleTimer(); });
            return result;
        }

        // Stops only the tunnel process: asked to leave first (it removes its adapter then), terminated
        // when it does not. Budgets are shorter on the shutdown path.
        private void StopTunProcessCore(string reason, bool fast, int gracefulMs)
        {
            if (!_tun.IsRunning)
            {
                _tunState = TunSessionState.None;
                return;
            }
            bool idle = _tunState == TunSessionState.IdleProven;
            // A positive gracefulMs overrides the policy; 0 takes the policy's budget for fast and
            // idle.
            int graceful = gracefulMs > 0 ? gracefulMs : TunIdlePolicy.GracefulStopMs(fast, idle);
            int forceWait = TunIdlePolicy.ForceWaitMs(fast);
            int started = Environment.TickCount;
            _tunStopping = true;
            try
            {
                _tun.MarkStopping();
                _tun.Stop(graceful, forceWait);
            }
            finally
            {
                _tunStopping = false;
            }
            bool stopped = !_tun.IsRunning;
            // The state and the reuse flag are cleared only once the process is really gone.
            if (stopped)
            {
                _tunState = TunSessionState.None;
                _tunReusedThisAttempt = false;
            }
            AppLog.Write("tun_process_stop reason=" + reason + (idle ? " idle=1" : string.Empty)
                + " graceful_ms=" + graceful.ToString(CultureInfo.InvariantCulture)
                + " elapsed_ms=" + (Environment.TickCount - started).ToString(CultureInfo.InvariantCulture)
                + " process=" + (stopped ? "stopped" : "alive"));
        }

        // Takes the routes back and keeps a healthy capture idle for the next session; a capture whose
        // routes did not come back cleanly is not kept.
        private void DetachTunnelCore()
        {
            TunSessionState state = _tunState;
            bool wasUp = _tunnelUp;
            bool pending;
            // If the snapshot cannot be queried it counts as pending, so the routes are still
            // restored.
            try { pending = _routes.HasPendingSnapshot; }
            catch (Exception) { pending = true; }
            // Nothing was attached, starting, or left to restore. Returning here also leaves the
            // idle timer as it was.
            if (!wasUp && state != TunSessionState.Attached && state != TunSessionState.Starting && !pending) return;

            int started = Environment.TickCount;
            _tunnelUp = false;
            RestoreResult restore = RestoreTunnelRoutes(false);
            ClearTunnelSession();
            bool alive = _tun.IsRunning;
            AppLog.Write("tun_detach state=" + TunStateName(state) + (wasUp ? " up=1" : string.Empty)
                + " routes=" + (restore.Success ? "ok" : "partial " + restore.ErrorSummary)
                + " process=" + (alive ? "alive" : "gone")
                + " elapsed_ms=" + (Environment.TickCount - started).ToString(CultureInfo.InvariantCulture));

            if (state == TunSessionState.Starting)
            {
                // Never proven: an adapter that did not come up for its attempt is not kept.
                if (alive) StopTunProcessCore(TunStopReasonCancelStarting, false, 0);
                _tunState = TunSessionState.None;
                OnUi(delegate { StopTunIdleTimer(); });
                return;
            }
            // The order matters. A never-proven capture is dropped first, then one whose routes
            // did not come back cleanly, and only a live, cleanly detached process is kept idle.
            if (!restore.Success)
            {
                MarkTunSuspectFrom(TunSuspectSource.DetachLeftover, "detach_unclean");
                if (alive) StopTunProcessCore(TunStopReasonDetachUnclean, false, 0);
                _tunState = TunSessionState.None;
                OnUi(delegate { StopTunIdleTimer(); });
                return;
            }
            if (!alive)
            {
                _tunState = TunSessionState.None;
                OnUi(delegate { StopTunIdleTimer(); });
                return;
            }
            _tunState = TunSessionState.IdleProven;
            // The idle timer measures idleness from this tick, and the reuse policy reads it as
            // IdleMs.
            _tunDetachedTick = Environment.TickCount;
            _tunResumedSinceDetach = false;
            _tunReusedThisAttempt = false;
            OnUi(delegate
            {
                if (_tunIdleTimer == null) return;
                _tunIdleTimer.Stop();
                _tunIdleTimer.Start();
            });
        }

        private RestoreResult RestoreTunnelRoutes(bool fast)
        {
            try
            {
                // On the fast path the restore gets a 1500 ms budget and a 2500 ms hard limit.
                return fast
                    ? _routes.RestoreFromBackupIfAny(TunFastRestoreBudgetMs, TunFastRestoreHardMs)
                    : _routes.RestoreFromBackupIfAny();
            }
            catch (Exception ex)
            {
                // A throwing restore becomes a failed result, so callers always get a result.
                return new RestoreResult(false, new List<string> { ex.GetType().Name + ": " + ex.Message });
            }
        }

        // The session facts that only hold while the routes go into the tunnel.
        private void ClearTunnelSession()
        {
            _sessionUplinkIndex = 0;
            _sessionUplinkAddress = null;
            _sessionDialAddress = null;
        }

        // A source's word on the capture counts only when the policy says that source alone is enough.
        private void MarkTunSuspectFrom(TunSuspectSource source, string reason)
        {
            // Some sources are only logged: the policy decides whether one source alone makes the
            // capture suspect.
            if (!TunSuspectPolicy.IsSuspect(source))
            {
                AppLog.Write("tun_suspect_skip source=" + source.ToString() + " reason=" + (reason ?? "-"));
                return;
            }
            NoteTunSuspect(reason, source.ToString());
        }

        // The capture is no longer trusted: the next full-tunnel start recreates it instead of reusing it.
        private void MarkTunSuspect(string reason)
        {
            NoteTunSuspect(reason, null);
        }

        private void NoteTunSuspect(string reason, string source)
        {
            // A null or empty reason is recorded as "unknown". The latest reason replaces the
            // earlier one, and again=1 marks a repeat.
            string why = string.IsNullOrEmpty(reason) ? "unknown" : reason;
            bool again = _tunSuspect;
            _tunSuspectReason = why;
            _tunSuspect = true;
            AppLog.Write("tun_suspect reason=" + why + (source == null ? string.Empty : " source=" + source)
                + " state=" + TunStateName(_tunState) + (again ? " again=1" : string.Empty));
        }

        // The user chose the browser-only mode: an idle capture has nothing left to wait for. A capture
        // that carries the session or belongs to a running attempt is left to that session.
        private void StopIdleTunnelForBrowserOnly()
        {
            // In demo mode there is no capture to stop.
            if (_demo) return;
            if (_tunnelUp || _tunState == TunSessionState.Attached || _tunState == TunSessionState.Starting) return;
            // Nothing to stop: the capture is not idle and no process is running.
            if (_tunState != TunSessionState.IdleProven && !_tun.IsRunning) return;
            AppLog.Write("tun_idle_stop reason=" + TunStopReasonBrowserOnly + " state=" + TunStateName(_tunState));
            StopTunIdleTimer();
            StopTunnel(TunStopReasonBrowserOnly);
        }

        private void OnTunIdleTimer()
        {
            // The timer stops itself once the capture is no longer idle or the tunnel is up.
            if (_tunState != TunSessionState.IdleProven || _tunnelUp)
            {
                StopTunIdleTimer();
                return;
            }
            long idleMs = unchecked(Environment.TickCount - _tunDetachedTick);
            if (!TunIdlePolicy.ShouldStopIdle(idleMs)) return;
            // An attempt may be about to take the capture over: the next tick decides.
            if (_state == ConnectionState.Connecting) return;
            // Whole seconds, e.g. 90500 ms reports idle_s=90.
            AppLog.Write("tun_idle_stop reason=" + TunStopReasonIdle + " idle_s=" + (idleMs / 1000L).ToString(CultureInfo.InvariantCulture));
            StopTunIdleTimer();
            StopTunnel(TunStopReasonIdle);
        }

        private void StopTunIdleTimer()
        {
            if (_tunIdleTimer != null) _tunIdleTimer.Stop();
        }

        private static string TunStateName(TunSessionState state)
        {
            switch (state)
            {
                case TunSessionState.None: return "none";
                case TunSessionState.Starting: return "starting";
                case TunSessionState.IdleProven: return "idle";
                case TunSessionState.Attached: return "attached";
                // Any other state is logged as its lower-case enum name.
                default: return state.ToString().ToLowerInvariant();
            }
        }

        // Every node died on its tunnel stage while the direct path answered: the capture swallows
        // traffic. It is marked suspect and, once no session holds it, released, so the next attempt
        // starts with a fresh capture rather than the same silent one.
        private void ArmNoTrafficSoftLock(string reason)
        {
            AppLog.Write("tun_soft_lock reason=" + reason + " " + TunStatusFromWatcher());
            MarkTunSuspect(reason);
            if (_tunnelUp || _tunState == TunSessionState.Attached) return;
            // Stops whatever is left, whether that is a live process or a non-None state.
            if (_tunState != TunSessionState.None || _tun.IsRunning) StopTunnelCore(TunStopReasonSuspect, false, 0);
        }

        // The connect check found the adapter broken: the capture is not kept for reuse, the process is
        // stopped with its routes, and an adapter a dead process left behind is handed back to Windows.
        private void HandBackAfterTunnelFail()
        {
            AppLog.Write("tun_hand_back " + TunStatusFromWatcher());
            MarkTunSuspect("adapter_broken");
            StopTunIdleTimer();
            // Runs as queued cleanup, not on the calling thread.
            ObserveCleanup(QueueCleanup(delegate
            {
                StopTunnelCore(TunStopReasonSuspect, false, 0);
                try
                {
                    // Passes whether any tunnel process is still alive.
                    LegacyTunCleanupResult cleanup = LegacyTunOwnership.CleanupOrphaned(TunProcess.AnyTunProcessAlive());
                    AppLog.Write("tun_hand_back_cleanup " + cleanup.Summary());
                }
                catch (Exception ex)
                {
                    AppLog.Write("tun_hand_back_cleanup_fail " + ex.GetType().Name + ": " + ex.Message);
                }
            }));
        }

        // The capture as its exit watcher sees it, for reports.
        private string TunStatusFromWatcher()
        {
            bool alive = false;
            long run = 0;
            int? code = null;
            // If reading the process throws, the report still goes out with alive=0, run=0 and
            // exit=none.
            try
            {
                alive = _tun.IsRunning;
                run = _tun.RunId;
                code = _tun.LastExitCode;
            }
            catch (Exception) { }
            string suspect = _tunSuspect ? " suspect=" + (_tunSuspectReason ?? "?") : string.Empty;
            return "tun_state=" + TunStateName(_tunState) + " alive=" + (alive ? "1" : "0")
                + " run=" + run.ToString(CultureInfo.InvariantCulture)
                + " exit=" + (code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : "none")
                + " up=" + (_tunnelUp ? "1" : "0") + suspect;
        }

        // Reports what the tunnel witness did to keep the capture going, with the Wintun devices as PnP
        // sees them. With witnessedOnly a report goes out only when the witness had to step in; the
        // counters start over once reported.
        private void PostTunnelFreezeReport(string kind, string origin, string outcome, string tunStatus, string detail, bool witnessedOnly)
        {
            int reArms = Volatile.Read(ref _tunWitnessReArmCount);
            int recreates = Volatile.Read(ref _tunWitnessFullRecreateCount);
            // With witnessedOnly and no witness steps there is nothing to report, and the counters
            // stay as they are.
            if (witnessedOnly && reArms == 0 && recreates == 0) return;
            // The counters restart as soon as they are read.
            Interlocked.Exchange(ref _tunWitnessReArmCount, 0);
            Interlocked.Exchange(ref _tunWitnessFullRecreateCount, 0);
            AppLog.Write("tun_freeze_report kind=" + kind + " origin=" + origin + " outcome=" + outcome
                + " re_arm=" + reArms.ToString(CultureInfo.InvariantCulture)
                + " recreate=" + recreates.ToString(CultureInfo.InvariantCulture) + " " + tunStatus);
            TelemetryClient telemetry = _telemetry;
            // Without telemetry, or in demo mode, the report is only logged, and the counters are
            // still reset.
            if (telemetry == null || _demo) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The PnP inspection runs on the thread pool, off the caller's thread.
                string devnodes = WintunDevnodes.Inspect();
                Dictionary<string, string> data = new Dictionary<string, string>
                {
                    { "kind", kind },
                    { "origin", origin },
                    { "outcome", outcome },
                    { "reArm", reArms.ToString(CultureInfo.InvariantCulture) },
                    { "recreate", recreates.ToString(CultureInfo.InvariantCulture) },
                    { "tun", tunStatus ?? string.Empty }
                };
                try
                {
                    telemetry.Track("tun_freeze", "warning", kind, data, (detail ?? string.Empty) + "devnodes=" + devnodes + "\n");
                }
                catch (Exception ex)
                {
                    AppLog.Write("tun_freeze_report_fail " + ex.GetType().Name);
                }
            });
        }
    }
}
