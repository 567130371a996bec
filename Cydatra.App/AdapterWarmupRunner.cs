/*
 * Runs a one-shot check of whether the tunnel helper can bring up its network adapter, and turns
 * the result into a process exit code. Run starts a background watchdog first. RunCore then probes
 * a named mutex, checks the helper files and the environment through a preflight, starts the
 * helper, waits for the adapter, records the outcome and stops the helper. The watchdog and the
 * main path both report through Record, which keeps only the first outcome, so whichever finishes
 * first decides the saved value and the exit code. The watchdog also reads the helper path that
 * RunCore stores, and uses it to stop leftover helper processes when the hard limit ends the run.
 */
namespace Cydatra.App {
    using Cydatra.Core;
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    internal static class AdapterWarmupRunner {
        /// <summary>
        /// Milliseconds RunCore waits for the named mutex during its probe.
        /// </summary>
        const int MutexProbeMs = 250;
        /// <summary>
        /// Sync guards _recorded and _exitCode, which Record shares between the main thread and the
        /// watchdog; once _recorded is set, later calls only return the stored code.
        /// </summary>
        static readonly object Sync = new object();
        static bool _recorded;
        static int _exitCode = 4;
        /// <summary>
        /// Written by RunCore before the helper starts, and read by the watchdog to find helper
        /// processes to stop.
        /// </summary>
        static string _tunExePath;

        public static int Run() {
            // The entry TickCount goes to the watchdog, so its 75000 ms limit covers the whole
            // run, preflight included.
            int started = Environment.TickCount;
            try {
                var watchdog = new Thread(WatchdogMain) {
                    IsBackground = true,
                    Name = "cydatra-warmup-watchdog",
                };
                watchdog.Start(started);
            } catch (Exception ex) {
                // Without a watchdog the run would have no hard limit, so the run stops here and
                // records an application error.
                return Record(AdapterWarmupOutcome.AppError, 0, null, "watchdog " + ex.GetType().Name);
            }
            AppLog.Write("adapter_warmup start wait_ms=" + 60000.ToString(CultureInfo.InvariantCulture)
                + " limit_ms=" + 75000.ToString(CultureInfo.InvariantCulture));
            try {
                return RunCore();
            } catch (Exception ex) {
                AppLog.Write("adapter_warmup_fail " + ex.GetType().Name + ": " + ex.Message);
                // Any exception escaping RunCore is recorded as an application error; if an
                // outcome was already recorded, Record returns that earlier code instead.
                return Record(AdapterWarmupOutcome.AppError, 0, null, ex.GetType().Name);
            }
        }

        static int RunCore() {
            // idle stays true unless the mutex is acquired within the probe time; a mutex that is
            // acquired is released at once, and a probe that throws before acquiring leaves idle
            // true.
            bool idle = true;
            try {
                using (var mutex = Program.TryAcquireNamedMutex("Global\\Cydatra.Legacy.SingleInstance",
                        MutexProbeMs, out _)) {
                    if (mutex != null) {
                        idle = false;
                        try { mutex.ReleaseMutex(); }
                        catch (ApplicationException) { }
                    }
                }
            } catch (Exception ex) {
                AppLog.Write("adapter_warmup mutex_probe_fail " + ex.GetType().Name);
            }
            string dir = Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
            string tunExe = Path.Combine(dir, "cydatra-tun.exe");
            string wintun = Path.Combine(dir, "wintun.dll");
            // Stored before the helper starts, so a watchdog firing later in the run can find
            // processes started from this path.
            _tunExePath = tunExe;
            bool tunExists = File.Exists(tunExe);
            bool wintunExists = File.Exists(wintun);
            EnvironmentReport env = null;
            try {
                env = EnvironmentReport.Collect(dir);
            } catch (Exception ex) {
                AppLog.Write("adapter_warmup env_fail " + ex.GetType().Name);
            }
            // The driver flag is passed only from a complete snapshot, while the Windows 7 flag is
            // passed from any snapshot that was collected; missing values reach Preflight as null
            // and are logged as ?.
            bool envComplete = env != null && env.Complete;
            TunnelBlockReason gate = TunnelCapability.Evaluate(env, TunnelBlockReason.None).Reason;
            AdapterWarmupOutcome pre = AdapterWarmup.Preflight(idle, tunExists, wintunExists,
                envComplete ? env.DriverInstalled : null, env == null ? null : env.IsWindows7, gate,
                out string preflightDetail);
            AppLog.Write("adapter_warmup preflight"
                + " busy=" + (idle ? "yes" : "no")
                + " tun=" + (tunExists ? "yes" : "no")
                + " wintun=" + (wintunExists ? "yes" : "no")
                + " driver=" + (envComplete ? Tri(env.DriverInstalled) : "?")
                + " win7=" + (env == null ? "?" : Tri(env.IsWindows7))
                + " gate=" + gate.ToString()
                + " snapshot=" + (envComplete ? "ok" : "partial"));
            // A failed preflight is recorded with zero elapsed time and no helper exit code, and
            // the helper is never started.
            if (pre != AdapterWarmupOutcome.Ok) {
                return Record(pre, 0, null, preflightDetail);
            }

            string logPath = AppPaths.TunLogPath;
            using (var process = new TunProcess()) {
                int sinceTun = Environment.TickCount;
                process.Start(tunExe, logPath);
                AppLog.Write("adapter_warmup tun_process status=ok"
                    + " elapsed_ms=" + unchecked(Environment.TickCount - sinceTun).ToString(CultureInfo.InvariantCulture));
                int waitStart = Environment.TickCount;
                // Waits up to 60000 ms; ifIndex is only meaningful, and only logged, when the
                // adapter came up.
                bool up = process.WaitForAdapter(60000, out int ifIndex);
                int elapsed = Environment.TickCount - waitStart;
                bool alive = process.IsRunning;
                AdapterWarmupOutcome outcome = AdapterWarmup.ClassifyWait(up, alive);
                int? code = null;
                string failure = null;
                // Only a dead helper gets its exit code read and a failure code extracted from the
                // tail of its log; an error while reading the log leaves failure null.
                if (outcome == AdapterWarmupOutcome.ProcessDied) {
                    code = process.LastExitCode;
                    try {
                        failure = TunnelFailureCode.Extract(TunProcess.ReadLogTail(logPath, 4096));
                    } catch (Exception) { }
                }
                AppLog.Write("adapter_warmup tun_adapter status=" + (up ? "ok" : "fail")
                    + " elapsed_ms=" + elapsed.ToString(CultureInfo.InvariantCulture)
                    + " process=" + (alive ? "alive" : "dead")
                    + (up ? " if=" + ifIndex.ToString(CultureInfo.InvariantCulture) : string.Empty));
                // Recording before Stop means a watchdog that fires during the stop finds the
                // outcome already recorded and exits with this same code.
                int exit = Record(outcome, elapsed, code, failure);
                int sinceStop = Environment.TickCount;
                process.Stop(3000, 5000);
                AppLog.Write("adapter_warmup tun_stop elapsed_ms=" + unchecked(Environment.TickCount - sinceStop).ToString(CultureInfo.InvariantCulture)
                    + " process=" + (process.IsRunning ? "alive" : "dead"));
                return exit;
            }
        }

        /// <summary>
        /// Saves and logs only the first outcome: the exit code comes from ExitCodeFor, the stored
        /// text from FormatValue, and whether TrySave succeeded is only logged. Later calls, from
        /// either thread, return that first code and change nothing.
        /// </summary>
        static int Record(AdapterWarmupOutcome outcome, int elapsedMs, int? exitCode, string detail) {
            lock (Sync) {
                if (_recorded) {
                    return _exitCode;
                }
                _recorded = true;
                _exitCode = AdapterWarmup.ExitCodeFor(outcome);
                string value = AdapterWarmup.FormatValue(outcome, elapsedMs, exitCode, detail);
                bool saved = AdapterWarmup.TrySave(value, null);
                AppLog.Write("adapter_warmup " + value
                    + " exit=" + _exitCode.ToString(CultureInfo.InvariantCulture)
                    + " saved=" + (saved ? "yes" : "no"));
                return _exitCode;
            }
        }

        static void WatchdogMain(object state) {
            int started = (int)state;
            try {
                // Sleeps only for what is left of the 75000 ms since Run began; if the limit has
                // already passed, it records at once.
                int remaining = 75000 - unchecked(Environment.TickCount - started);
                if (remaining > 0) {
                    Thread.Sleep(remaining);
                }
                // If the main path has already recorded, this returns that code and the hard-limit
                // outcome is dropped.
                int code = Record(AdapterWarmupOutcome.HardLimit,
                    unchecked(Environment.TickCount - started), null, "hard_limit");
                try {
                    // A failure while stopping leftover helpers is logged, and the exit below
                    // still happens.
                    TunOrphanStopResult orphan = TunProcess.StopOwnedOrphans(_tunExePath, 1000, 1000);
                    AppLog.Write("adapter_warmup hard_limit tun_stop {" + orphan.Summary() + "}");
                } catch (Exception ex) {
                    AppLog.Write("adapter_warmup hard_limit tun_stop_fail " + ex.GetType().Name);
                }
                AppLog.Write("adapter_warmup hard_limit exit=" + code.ToString(CultureInfo.InvariantCulture));
                // Exit ends the whole process from this thread, including a main path still
                // waiting on the helper.
                Environment.Exit(code);
            } catch (ThreadAbortException) {
                // Mono aborts background threads at exit: not a failure, the outcome's code stands.
            } catch (Exception) {
                // Any other failure inside the watchdog still ends the process, with code 2, so
                // the run cannot outlive its limit silently.
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Maps a nullable flag to ? for unknown, and to yes or no otherwise.
        /// </summary>
        static string Tri(bool? value) {
            return value == null ? "?" : (value.Value ? "yes" : "no");
        }
    }
}
