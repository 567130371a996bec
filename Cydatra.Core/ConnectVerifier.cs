/*
 * Checks whether a connection works, in stages. First a TCP probe goes to the plan's P1 endpoint,
 * then a series of HTTP 204 probes runs through the tunnel (P2). Parallel TCP probes to the plan's
 * P3 targets show whether plain internet access works. Probes, cancellation checks and pauses are
 * injected delegates, and ForPlan wires them to NetProbes. Run gathers the stage results into a
 * VerifyResult and leaves the verdict to VerifyPolicy.Decide. HealthTick is a separate static
 * check for a running tunnel that consults the node before calling the tunnel failed.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Cydatra.Core
{
    public sealed class ConnectVerifier
    {
        /// <summary>
        /// Owned 204 endpoint that NetProbes races against the fallback URL when the plan allows
        /// owned probes.
        /// </summary>
        public const string PrimaryTunnelProbeHost = "probe.tunnelvendor.example";
        public const string PrimaryTunnelProbeUrl = "https://probe.tunnelvendor.example/app/v1/generate_204";
        /// <summary>
        /// Fallback 204 endpoint, also fetched alone when owned probes are not allowed.
        /// </summary>
        public const string FallbackTunnelProbeHost = "cp.cloudflare.com";
        public const string FallbackTunnelProbeUrl = "http://cp.cloudflare.com/generate_204";
        /// <summary>
        /// How long NetProbes.RunHedged lets the primary probe run alone before also starting the
        /// fallback, unless the primary has already finished.
        /// </summary>
        public const int P2FallbackHedgeDelayMs = 1000;
        /// <summary>
        /// Timeout of the first health-tick tunnel probe; Run also reuses it as the longest wait
        /// for the background direct probe.
        /// </summary>
        public const int HealthTickTunnelTimeoutMs = 12000;
        /// <summary>
        /// Timeout of the single health-tick retry, made only after the node has answered.
        /// </summary>
        public const int HealthTickTunnelRetryTimeoutMs = 15000;
        public const int NoInternetRetryIntervalMs = 30000;

        private readonly VerifyPlan _plan;
        /// <summary>
        /// Probe delegates return a ProbeOutcome; each call site treats a null return as
        /// Failure("other", 0).
        /// </summary>
        private readonly Func<ProbeTarget, int, ProbeOutcome> _tcpProbe;
        private readonly Func<int, ProbeOutcome> _tunnelProbe;
        private readonly Func<bool> _isCancelled;
        private readonly Action<int> _pause;

        public ConnectVerifier(VerifyPlan plan, Func<ProbeTarget, int, ProbeOutcome> tcpProbe,
            Func<int, ProbeOutcome> tunnelProbe, Func<bool> isCancelled, Action<int> pause = null)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (tcpProbe == null) throw new ArgumentNullException("tcpProbe");
            if (tunnelProbe == null) throw new ArgumentNullException("tunnelProbe");
            _plan = plan;
            _tcpProbe = tcpProbe;
            _tunnelProbe = tunnelProbe;
            // A missing cancellation check means never cancelled; a missing pause means a real
            // Thread.Sleep.
            _isCancelled = isCancelled ?? (() => false);
            _pause = pause ?? Thread.Sleep;
        }

        /// <summary>
        /// When set before Run, P2 uses VerifyPolicy.P2SeriesHurriedMs instead of the normal
        /// timeout series.
        /// </summary>
        public bool Hurried { get; set; }

        public static ConnectVerifier ForPlan(VerifyPlan plan, Func<bool> isCancelled)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return new ConnectVerifier(plan,
                delegate (ProbeTarget target, int timeoutMs)
                {
                    return NetProbes.Tcp(target.Host, target.Port, timeoutMs);
                },
                delegate (int timeoutMs)
                {
                    if (!plan.P2ViaLocalProxy)
                        return NetProbes.Http204ViaTunnel(timeoutMs, plan.OwnedProbeAllowed);
                    return NetProbes.Http204ViaProxy(
                        "127.0.0.1:" + plan.LocalHttpPort, timeoutMs, plan.OwnedProbeAllowed);
                },
                isCancelled);
        }

        /// <summary>
        /// Cancellation is checked before each stage and between P2 attempts; a cancelled run
        /// reports only Cancelled and the elapsed time. P1 gets a fixed 10000 ms TCP timeout.
        /// </summary>
        public VerifyResult Run()
        {
            int started = Environment.TickCount;
            if (_isCancelled()) return CancelledResult(started);

            ProbeOutcome p1 = _tcpProbe(new ProbeTarget(_plan.P1Host, _plan.P1Port), 10000)
                              ?? ProbeOutcome.Failure("other", 0);
            if (_isCancelled()) return CancelledResult(started);

            // With P1 down the tunnel is not probed at all: the direct probe runs inline, and its
            // result (null when the plan has no P3 targets) goes to Decide together with P1's
            // error.
            if (!p1.Ok)
            {
                ProbeOutcome direct = RunDirectProbe();
                VerifyVerdict verdict = VerifyPolicy.Decide(p1Ok: false, p1Error: p1.Error, p2Ok: false,
                    directOk: direct == null ? (bool?)null : direct.Ok);
                return new VerifyResult
                {
                    Verdict = verdict,
                    P1Ok = false,
                    P2Ok = false,
                    DirectOk = DirectMark(direct),
                    Stage = "tcp",
                    Error = p1.Error,
                    ProbeTcpMs = p1.ElapsedMs,
                    ElapsedMs = Environment.TickCount - started,
                };
            }

            int[] series = Hurried ? VerifyPolicy.P2SeriesHurriedMs : VerifyPolicy.P2SeriesTimeoutsMs;
            ProbeOutcome firstP2 = null;
            ProbeOutcome lastP2 = null;

            // A one-slot array lets the pool thread hand back its result; directDone is set in
            // finally, so the wait below ends even if RunDirectProbe throws.
            ProbeOutcome[] directBox = new ProbeOutcome[1];
            bool directSpawned = false;
            var directDone = new ManualResetEvent(false);

            for (int attempt = 0; attempt < series.Length; attempt++)
            {
                if (attempt > 0)
                {
                    _pause(500);
                    if (_isCancelled()) return CancelledResult(started);
                }

                // The direct probe starts alongside the last P2 attempt rather than after it, so
                // its roughly 10.5 s overlaps that attempt. Only the final index matches, so it
                // starts at most once.
                if (attempt == series.Length - 1 && _plan.P3Targets.Count > 0)
                {
                    directSpawned = true;
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        try { directBox[0] = RunDirectProbe(); }
                        finally { directDone.Set(); }
                    });
                }

                // Each attempt uses the next timeout from the series; a three-entry series, for
                // example, runs up to three probes with 500 ms pauses between them.
                ProbeOutcome p2 = _tunnelProbe(series[attempt]) ?? ProbeOutcome.Failure("other", 0);
                if (firstP2 == null) firstP2 = p2;
                lastP2 = p2;

                if (p2.Ok) return VerifiedResult(started, p1, p2);

                // A 5xx from the probe endpoint arrives as a failure with error probe_5xx. It
                // still ends the loop as verified, flagged ProbeUnavailable with the HTTP status,
                // instead of being retried.
                if (string.Equals(p2.Error, "probe_5xx", StringComparison.Ordinal))
                {
                    VerifyResult unavailable = VerifiedResult(started, p1, p2);
                    unavailable.ProbeUnavailable = true;
                    unavailable.HttpStatus = p2.StatusCode;
                    return unavailable;
                }

                if (_isCancelled()) return CancelledResult(started);
            }

            ProbeOutcome direct2 = null;
            if (directSpawned)
            {
                // Waits at most 12000 ms; if the direct probe is still running, direct2 stays null
                // and is reported as skip.
                directDone.WaitOne(HealthTickTunnelTimeoutMs);
                direct2 = directBox[0];
            }
            if (_isCancelled()) return CancelledResult(started);

            // Positional arguments: P1 ok, P2 failed.
            VerifyVerdict verdict2 = VerifyPolicy.Decide(true, false,
                direct2 == null ? (bool?)null : direct2.Ok);
            return new VerifyResult
            {
                Verdict = verdict2,
                P1Ok = true,
                P2Ok = false,
                DirectOk = DirectMark(direct2),
                Stage = "tunnel",
                Error = lastP2.Error ?? firstP2.Error,
                ProbeTcpMs = p1.ElapsedMs,
                ProbeTunnelMs = lastP2.ElapsedMs,
                P2Primary = lastP2.PrimaryError,
                P2Fallback = lastP2.FallbackError,
                HttpStatus = lastP2.StatusCode,
                RespServer = (lastP2.Http5xxOrigin == Http5xxOrigin.Remote) ? lastP2.RespServer : null,
                RespHead = (lastP2.Http5xxOrigin == Http5xxOrigin.Remote) ? lastP2.RespHead : null,
                ElapsedMs = Environment.TickCount - started,
            };
        }

        /// <summary>
        /// A null delegate counts as node failure. A failed tunnel probe becomes TunnelFail only
        /// after the node answers and a retry 2000 ms later also fails.
        /// </summary>
        public static HealthTickVerdict HealthTick(Func<ProbeOutcome> nodeProbe,
            Func<int, ProbeOutcome> tunnelProbe, Action<int> pause = null)
        {
            if (nodeProbe == null || tunnelProbe == null) return HealthTickVerdict.NodeFail;

            // Healthy tunnel: one 12s probe, no node probe.
            if (TickPassed(tunnelProbe(HealthTickTunnelTimeoutMs)))
                return HealthTickVerdict.Ok;

            // Tunnel probe failed. A probe endpoint hiccup must not tear down a flow that
            // is currently carrying real traffic: check the node itself before deciding.
            ProbeOutcome node = nodeProbe();
            if (node == null || !node.Ok)
                return HealthTickVerdict.NodeFail;

            // Node is alive -> real tunnel stall or transient probe-endpoint outage: retry once.
            (pause ?? Thread.Sleep)(2000);
            if (!TickPassed(tunnelProbe(HealthTickTunnelRetryTimeoutMs)))
                return HealthTickVerdict.TunnelFail;
            return HealthTickVerdict.Ok;
        }

        /// <summary>
        /// A probe_5xx reply counts as a pass because the tunnel delivered an HTTP answer; a null
        /// outcome counts as failure.
        /// </summary>
        private static bool TickPassed(ProbeOutcome p2)
        {
            return p2 != null && (p2.Ok
                || string.Equals(p2.Error, "probe_5xx", StringComparison.Ordinal));
        }

        /// <summary>
        /// Boolean form of HealthTick with the default Thread.Sleep pause, so a retry really blocks
        /// for 2 s.
        /// </summary>
        public static bool HealthTickOk(Func<ProbeOutcome> nodeProbe, Func<int, ProbeOutcome> tunnelProbe)
        {
            return HealthTick(nodeProbe, tunnelProbe) == HealthTickVerdict.Ok;
        }

        /// <summary>
        /// Fans out one TCP probe per P3 target, each with a 10000 ms timeout, and returns success
        /// as soon as any one connects. Returns null when there are no targets, which callers
        /// report as skip.
        /// </summary>
        private ProbeOutcome RunDirectProbe()
        {
            ReadOnlyCollection<ProbeTarget> targets = _plan.P3Targets;
            if (targets.Count == 0) return null;

            int started = Environment.TickCount;
            ProbeOutcome[] outcomes = new ProbeOutcome[targets.Count];
            int left = targets.Count;
            var done = new ManualResetEvent(false);
            for (int i = 0; i < targets.Count; i++)
            {
                int index = i;
                ProbeTarget target = targets[i];
                ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    ProbeOutcome value;
                    try { value = _tcpProbe(target, 10000) ?? ProbeOutcome.Failure("other", 0); }
                    catch (Exception) { value = ProbeOutcome.Failure("other", 0); }
                    bool shouldSet;
                    // The lock guards both the slots and the countdown. done is set on the first
                    // success or when the last probe finishes, whichever comes first.
                    lock (outcomes)
                    {
                        outcomes[index] = value;
                        left--;
                        shouldSet = value.Ok || left == 0;
                    }
                    if (shouldSet)
                    {
                        try { done.Set(); } catch (ObjectDisposedException) { }
                    }
                });
            }
            // Waits 500 ms beyond the per-target timeout; probes still running after that leave
            // null slots and are ignored.
            done.WaitOne(10500);

            string fallbackError = null;
            lock (outcomes)
            {
                // Any success wins, with elapsed measured from the fan-out. Otherwise the first
                // error in target order is reported, and connect_timeout only if no probe finished
                // in time.
                foreach (ProbeOutcome item in outcomes)
                {
                    if (item != null && item.Ok)
                        return ProbeOutcome.Success(Environment.TickCount - started);
                    if (item != null && fallbackError == null)
                        fallbackError = item.Error;
                }
            }
            return ProbeOutcome.Failure(fallbackError ?? "connect_timeout", Environment.TickCount - started);
        }

        /// <summary>
        /// Encodes the direct-probe state for VerifyResult: skip when it was not run or did not
        /// finish, otherwise 1 or 0.
        /// </summary>
        private static string DirectMark(ProbeOutcome direct)
        {
            if (direct == null) return "skip";
            return direct.Ok ? "1" : "0";
        }

        private static VerifyResult CancelledResult(int started)
        {
            return new VerifyResult { Cancelled = true, ElapsedMs = Environment.TickCount - started };
        }

        /// <summary>
        /// Shared by real success and the probe_5xx case. DirectOk is always skip here because Run
        /// returns before waiting for any direct probe.
        /// </summary>
        private static VerifyResult VerifiedResult(int started, ProbeOutcome p1, ProbeOutcome p2)
        {
            return new VerifyResult
            {
                Verdict = VerifyVerdict.Verified,
                P1Ok = true,
                P2Ok = true,
                P2Non204 = p2.Non204,
                P2FallbackUsed = p2.FallbackUsed,
                P2Primary = p2.PrimaryError,
                P2Fallback = p2.FallbackError,
                DirectOk = "skip",
                ProbeTcpMs = p1.ElapsedMs,
                ProbeTunnelMs = p2.ElapsedMs,
                ElapsedMs = Environment.TickCount - started,
            };
        }
    }
}
