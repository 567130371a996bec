/*
 * Chooses one launch path from the command-line switches: a headless network restore, two runner
 * modes that only set an exit code, a UI preview of a single form, or the normal interactive
 * start. On a normal start the process takes a machine-wide named mutex so that only one instance
 * runs. If another instance holds it, the URI command is forwarded to that instance. Otherwise the
 * process repairs a leftover system proxy, builds the telemetry client, logs diagnostics and runs
 * MainForm until it closes. Static fields carry results between steps. The proxy repair outcome is
 * recorded before telemetry exists and is sent right after it is created, and the startup trace is
 * handed to the form. Crash handlers from the UI thread and from other threads lead into one
 * report routine, which cleans up network state and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cydatra.App.Ui;

namespace Cydatra.App {
    /// <summary>
    /// Точка входа Cydatra.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// Matched either bare, which opens the gallery, or as "--ui-preview=mode" by
        /// ReadPreviewMode.
        /// </summary>
        private const string PreviewArgument = "--ui-preview";
        private const string RestoreNetworkArgument = "--restore-network";
        internal const string AfterInstallArgument = "--after-install";
        /// <summary>
        /// The Global\ prefix makes the mutex visible across all sessions, so instances started by
        /// different Windows users collide. Restore mode waits on the same name, so it cannot run
        /// while a live instance owns it.
        /// </summary>
        internal const string SingleInstanceMutexName = @"Global\Cydatra.Legacy.SingleInstance";
        /// <summary>
        /// Restore mode waits only this long for the instance lock and then skips the whole
        /// restore.
        /// </summary>
        private const int RestoreNetworkMutexWaitMs = 250;
        // Watchdog гарантирует выход из режима восстановления в любом случае.
        private const int RestoreNetworkHardLimitMs = 20000;
        /// <summary>
        /// Exit code of the process when the watchdog, not a normal return from Main, ends restore
        /// mode.
        /// </summary>
        private const int RestoreNetworkWatchdogExitCode = 3;
        // Запись в лог — только доп. информация: ждать её бесконечно нельзя — при залипшем файле процесс не завершился бы.
        private const int RestoreNetworkWatchdogLogWaitMs = 1000;
        /// <summary>
        /// Grace period after the watchdog calls Environment.Exit: if the process is still alive
        /// after 2000 ms, a background thread kills it.
        /// </summary>
        private const int RestoreNetworkWatchdogKillAfterMs = 2000;
        /// <summary>
        /// Owned for the whole normal run. GC.KeepAlive at the end of Main keeps it reachable while
        /// the form runs.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        /// <summary>
        /// Assigned only on the normal start path, so it is null in the other modes and during
        /// early startup. Background and crash code copy it to a local and check for null.
        /// </summary>
        private static Cydatra.Core.TelemetryClient _telemetry;
        /// <summary>
        /// Filled by RepairSystemProxyAtStart only when a dead proxy had to be turned off.
        /// ReportProxyRepair sends it once telemetry exists.
        /// </summary>
        private static Dictionary<string, string> _proxyRepair;

        internal const string PreviewAreaArgument = "--ui-preview-area";

        /// <summary>
        /// A 0/1 flag switched atomically by ReportCrashAsync, so only the first crash produces a
        /// report, cleanup and dialog.
        /// </summary>
        private static int _reportingCrash;

        /// <summary>
        /// Windows Forms and MessageBox need the main thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            // Registered before anything else, so that a failure anywhere during startup still
            // goes through ReportCrashAsync.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Application.ThreadException += OnThreadException;

            // Журнал Core идёт в журнал приложения.
            Cydatra.Core.CoreLog.SetSink(AppLog.Write, AppLog.Write);
            // Runs after the Core sink is set, so a version mismatch lands in the same application
            // log.
            LogBuildPair();
            // If the override cannot be read, the default API base stays in place.
            try { Cydatra.Core.ApiHttp.BaseOverride = AppSettings.ApiBaseOverride; } catch (Exception) { }

            // Special modes are checked before the single-instance mutex is created. Restore mode
            // takes that mutex itself with a short wait. The runner modes set
            // Environment.ExitCode, which becomes the process exit code when Main returns.
            if (HasArgument(args, RestoreNetworkArgument)) {
                RunNetworkRestore(HasArgument(args, AfterInstallArgument));
                return;
            }
            if (HasArgument(args, "--prepare-adapter")) {
                Environment.ExitCode = AdapterWarmupRunner.Run();
                return;
            }
            if (HasArgument(args, "--retention-offer")) {
                Environment.ExitCode = RetentionRunner.Run();
                return;
            }

            // ReadPreviewMode returns null when there is no preview switch and an empty string for
            // the bare switch, so only null continues to a normal start.
            var previewMode = ReadPreviewMode(args);
            if (previewMode != null) {
                RunUiPreview(previewMode, args);
                return;
            }

            // Marks a launch made by Windows at logon. The value is written to the start log line
            // and passed to the form.
            var startedWithCredentials = HasArgument(args, "--autostart");
            var initialCommand = UriScheme.ParseCommand(args);

            bool createdNew;
            // With initiallyOwned true, createdNew reports whether this process created and now
            // owns the mutex. An existing mutex is opened without being owned.
            try { _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew); }
            catch (UnauthorizedAccessException) {
                // Окажись объект унаследован от чужого процесса другого владельца,
                // создать Global-мьютекс нельзя даже с тем же именем: не роняем
                // весь запуск и сообщаем про уже запущенный экземпляр.
                createdNew = false;
            }
            catch (IOException) { createdNew = false; }
            catch (Exception ex) {
                AppLog.Write("single_instance_mutex_fail " + ex.GetType().Name + ": " + ex.Message);
                createdNew = false;
            }
            // A plain launch with no URI command is forwarded as Show, so the running window comes
            // forward. The message box appears only when forwarding fails, for example because the
            // other instance belongs to a different user.
            if (!createdNew) {
                // Если запуск пришёл по схеме, уже запущенный экземпляр получает эту же команду.
                if (!UriScheme.ForwardToRunningInstance(initialCommand == UriCommand.None
                        ? UriCommand.Show : initialCommand)) {
                    MessageBox.Show(
                        "Cydatra уже запущена — возможно, под другим пользователем Windows.\r\n\r\n"
                        + "Одновременно работать может только один экземпляр: программа меняет сетевые настройки "
                        + "всего компьютера, и два экземпляра сломали бы их друг другу.",
                        "Cydatra",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            // Первым делом — от предыдущего сбоя: выдранный кабель или убитый экземпляр
            // могли оставить «мёртвый» WinINET-прокси, а без интернета нельзя ни войти,
            // ни восстановить что-то ещё.
            try { RepairSystemProxyAtStart(); } catch (Exception) { }

            // An empty device id when nothing is cached. The app_start event then reports
            // hwid_cached=false.
            string deviceId = Cydatra.Core.DeviceIdCache.Load() ?? string.Empty;

            bool telemetryEnabled;
            // If the setting cannot be read, telemetry stays enabled.
            try { telemetryEnabled = AppSettings.TelemetryEnabled; }
            catch (Exception ex) { AppLog.Write("telemetry_setting_read_fail " + ex.GetType().Name + ": " + ex.Message); telemetryEnabled = true; }
            _telemetry = new Cydatra.Core.TelemetryClient(
                "https://cydatra.example", deviceId, AppSettings.AppTag) {
                Enabled = telemetryEnabled
            };
            // Строки журнала уходят в телеметрию как события app_log.
            Cydatra.Core.AppLogStream.Configure(
                line => _telemetry.Track("app_log", "info", line),
                () => true, () => _telemetry.Flush());
            // The repair ran before _telemetry was created, so its result can only be sent now.
            ReportProxyRepair();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Registration is attempted on every normal start, and failures are ignored.
            try { UriScheme.EnsureRegistered(); } catch (Exception) { }

            int launchCount = 0;
            // launchCount stays 0 if the counter cannot be updated.
            try { launchCount = AppSettings.BumpLaunchCount(); } catch (Exception) { }

            AppLog.Write("app_start Cydatra 1.4.119"
                + " (legacy, " + AppSettings.ProcessArch + " на " + AppSettings.OsDescription + "), "
                + "запуск: " + (startedWithCredentials ? "Windows при входе" : "вручную")
                + ", since_boot_s=" + (Cydatra.Core.SystemUptime.Milliseconds() / 1000L).ToString(CultureInfo.InvariantCulture));
            // Header() returns an empty string when the Windows version is unknown. That case is
            // logged and reported as "?".
            string osHeader = Cydatra.Core.OsVersion.Header();
            AppLog.Write(osHeader.Length == 0
                ? "windows version unknown, X-Ion-OS not sent"
                : "X-Ion-OS: " + osHeader);
            ReportAdapterWarmup();
            // The os field keeps the text before the first space. A header "A B" gives "A", a
            // header with no space is kept whole, and a space at index 0 also keeps the whole
            // header.
            int osSpace = osHeader.IndexOf(' ');
            _telemetry.Track("app_start", "info", null, new Dictionary<string, string> {
                { "version", "1.4.119" },
                { "build", "legacy" },
                { "os", osHeader.Length == 0 ? "?" : (osSpace > 0 ? osHeader.Substring(0, osSpace) : osHeader) },
                { "os_arch", AppSettings.Arch },
                { "arch", AppSettings.Arch },
                { "process_arch", AppSettings.ProcessArch },
                { "launch_count", AppSettings.FormatInt(launchCount) },
                { "hwid_cached", deviceId.Length > 0 ? "true" : "false" }
            });
            // The app_start event is flushed before ReportEnvironment queues its background work.
            _telemetry.Flush();
            ReportEnvironment();

            var form = new MainForm(_telemetry, deviceId);
            // The field is null only when the startup trace found nothing. Otherwise it holds the
            // trace, "read_fail" or the initial "unknown", and the form is asked to keep watching
            // the proxy.
            if (_proxyTraceAtStart != null) {
                form.WatchProxyFromStart(_proxyTraceAtStart);
            }
            form.PendingCommand = initialCommand;
            form.LaunchedByWindows = startedWithCredentials;
            // Blocks until the main form closes. The shutdown steps below run only after that.
            Application.Run(form);

            AppLog.Write("app_stop");
            _telemetry.Track("app_stop", "info");
            // Waits up to 3000 ms so that app_stop can be delivered before the client is disposed.
            _telemetry.FlushBlocking(3000);
            _telemetry.Dispose();
            // Keeps the owned mutex reachable until this point, so it is not collected while the
            // message loop runs.
            GC.KeepAlive(_singleInstanceMutex);
        }

        /// <summary>В фоне пишет в журнал и телеметрию сведения о сети и состоянии тоннеля.</summary>
        private static void ReportEnvironment() {
            // Runs on the thread pool, so tunnel and network probing do not delay the UI.
            // Everything is caught inside, because an unhandled exception on a pool thread would
            // reach OnUnhandledException and end the process.
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    Cydatra.Core.TunnelDiagnosis tunnel = TunnelGate.Refresh(false);
                    // Uses the report that TunnelGate already holds when it has one, and otherwise
                    // collects a fresh one.
                    Cydatra.Core.EnvironmentReport env = TunnelGate.Environment
                        ?? Cydatra.Core.EnvironmentReport.Collect(null);
                    foreach (string line in env.LogLines()) {
                        AppLog.Write(line);
                    }
                    // "ok" when the tunnel is available, otherwise the name of the reason value.
                    string tunnelState = tunnel.Available ? "ok" : tunnel.Reason.ToString();
                    AppLog.Write("env tunnel=" + tunnelState);
                    // Local copy of the shared field, so the null check and the calls use the same
                    // reference.
                    Cydatra.Core.TelemetryClient report = _telemetry;
                    if (report != null) {
                        Dictionary<string, string> data = env.TelemetryData();
                        data["tunnel"] = tunnelState;
                        report.Track("app_start", "info", "env", data);
                        report.Flush();
                    }
                }
                catch (Exception ex) {
                    // A failure to log is swallowed as well, so the pool thread never throws.
                    try { AppLog.Write("env_report_fail " + ex.GetType().Name + ": " + ex.Message); }
                    catch (Exception) { }
                }
            });
        }

        private static void ReportAdapterWarmup() {
            try {
                bool resultRemains;
                // A null state means there is nothing to report. When resultRemains is false, a
                // second log line, adapter_warmup_result_file_kept, is written as well.
                string warmupState = Cydatra.Core.AdapterWarmup.TryTakeOnce(null, out resultRemains);
                if (warmupState == null) {
                    return; // Прогрева не было или результат ещё не записан.
                }
                AppLog.Write("adapter_warmup_result=" + warmupState);
                if (!resultRemains) {
                    AppLog.Write("adapter_warmup_result_file_kept");
                }
            }
            catch (Exception ex) { AppLog.Write("adapter_warmup_result_fail " + ex.GetType().Name); }
        }

        /// <summary>Проверяет системный прокси при запуске и выключает «мёртвый», на котором никто не слушает.</summary>
        private static void RepairSystemProxyAtStart() {
            // A 3000 ms ListenerConfirmDelayMs is set here and in restore mode.
            var proxy = new Cydatra.Core.SystemProxy(null);
            proxy.ListenerConfirmDelayMs = 3000;

            string repairTrace;
            Cydatra.Core.SystemProxyState priorState = null;
            try {
                // The trace depends on whether the config file exists and also returns the prior
                // state. A null trace means nothing needs repair.
                repairTrace = proxy.StartupTrace(File.Exists(AppPaths.ConfigPath), out priorState);
            }
            catch (Exception ex) {
                AppLog.Write("proxy_trace_read_fail " + ex.GetType().Name + ": " + ex.Message);
                repairTrace = "read_fail";
            }
            // With no trace, the form is not asked to watch the proxy, and no restore or repair is
            // attempted.
            if (repairTrace == null) {
                _proxyTraceAtStart = null;
                AppLog.Write("env " + priorState.Describe() + " listener=? trace=none");
                return;
            }
            _proxyTraceAtStart = repairTrace;

            Cydatra.Core.SystemProxyState state = null;
            try { state = proxy.ReadState(); }
            catch (Exception ex) { AppLog.Write("proxy_state_read_fail " + ex.GetType().Name + ": " + ex.Message); }
            // The listener probe runs only for a proxy marked Ours with a positive port. Otherwise
            // port stays 0 and the listener column is logged as "?".
            int port = (state != null && state.Ours) ? state.Port : 0;
            bool someoneListens = port > 0 && proxy.SomeoneListensOn(state.Server);
            if (state != null) {
                AppLog.Write("env " + state.Describe() + " listener="
                    + (port <= 0 ? "?" : (someoneListens ? "да" : "нет")) + " trace=" + repairTrace);
            }

            // The decision uses the state read before the restore. The listener result feeds into
            // it, so a proxy that nobody listens on can be judged dead.
            bool shouldTurnOff = state != null
                && Cydatra.Core.ProxyRepairPolicy.ShouldTurnOff(
                    state.Enable, state.Server, someoneListens, false);
            if (shouldTurnOff) {
                AppLog.Write("proxy_repair_start " + state.Describe());
            }
            bool restoreRan;
            // The backup restore runs whether or not the proxy is judged dead. Its outcome is
            // reported only when a repair was needed.
            try { restoreRan = proxy.RestoreFromBackupIfAny(); }
            catch (Exception ex) {
                AppLog.Write("proxy_repair_fail " + ex.GetType().Name + ": " + ex.Message);
                restoreRan = false;
            }
            if (!shouldTurnOff) {
                return;
            }
            Cydatra.Core.SystemProxyState afterRepair = null;
            try { afterRepair = proxy.ReadState(); } catch (Exception) { }
            // The repair counts as fixed only if the proxy reads back as disabled, with Enable
            // equal to 0. A failed read counts as failed.
            bool fixed_ = afterRepair != null && afterRepair.Enable == 0;
            AppLog.Write(fixed_
                ? "proxy_repair_done: мёртвый системный прокси выключен, интернет вернулся"
                : "proxy_repair_failed: выключить системный прокси не удалось");
            // Kept in a static field, because telemetry does not exist yet. ReportProxyRepair
            // sends it later.
            _proxyRepair = new Dictionary<string, string> {
                { "proxyRepair", fixed_ ? "fixed" : "failed" },
                { "proxyPort", state.Port.ToString(CultureInfo.InvariantCulture) },
                { "proxyFromConnections", state.ConnectionsProxyOn ? "true" : "false" },
                { "proxyRestore", restoreRan ? "ok" : "blocked" }
            };
        }

        /// <summary>
        /// Does nothing when no repair was needed. Otherwise it sends one warning event and clears
        /// nothing, so it relies on being called once.
        /// </summary>
        private static void ReportProxyRepair() {
            Dictionary<string, string> data = _proxyRepair;
            if (data == null) {
                return;
            }
            try {
                _telemetry.Track("app_start", "warning",
                    "dead system proxy found at start", data);
                _telemetry.Flush();
            }
            catch (Exception) {
                // Телеметрия не должна ронять запуск.
            }
        }

        /// <summary>Проверяет, передан ли аргумент командной строки без учета регистра и лишних пробелов.</summary>
        internal static bool HasArgument(string[] args, string name) {
            // The whole argument is compared after trimming, ignoring case: " --AUTOSTART "
            // matches "--autostart", but "--autostart=1" does not.
            if (args == null) {
                return false;
            }
            foreach (string argument in args) {
                if (argument != null && string.Equals(argument.Trim(), name, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        private static void RunNetworkRestore(bool afterInstall) {
            // Started first, so even a hanging mutex wait or restore step ends the process within
            // the hard limit of 20000 ms.
            StartRestoreNetworkWatchdog();
            Mutex restoreMutex = null;
            bool restoreAbandoned;
            try {
                restoreMutex = TryAcquireNamedMutex(
                    SingleInstanceMutexName, RestoreNetworkMutexWaitMs, out restoreAbandoned);
            } catch (Exception ex) {
                AppLog.Write("rollback_phase phase=instance_lock status=fail error=" + ex.GetType().Name);
                return;
            }
            // A null result means another process held the instance lock for the whole 250 ms
            // wait, so restore is skipped entirely.
            if (restoreMutex == null) {
                AppLog.Write("rollback_phase phase=instance_lock status=busy action=skip");
                return;
            }
            try {
                AppLog.Write("rollback_phase phase=instance_lock status=acquired abandoned="
                    + (restoreAbandoned ? "yes" : "no"));
                // An abandoned lock is still treated as owned, so restore proceeds after a crashed
                // instance.
                RunNetworkRestoreOwned(afterInstall);
            } finally {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex. That exception is ignored so the handle is still closed.
                try { restoreMutex.ReleaseMutex(); } catch (ApplicationException) { }
                restoreMutex.Close();
            }
        }

        /// <summary>
        /// Фоновый watchdog режима восстановления: по истечении лимита процесс завершается в любом случае.
        /// </summary>
        private static void StartRestoreNetworkWatchdog() {
            try {
                // A background thread, so it does not keep the process alive after restore
                // finishes normally and Main returns.
                var watchdog = new Thread(delegate() {
                    Thread.Sleep(RestoreNetworkHardLimitMs);
                    try {
                        // The timeout line is written on its own thread and joined for at most
                        // 1000 ms, so a stuck log write cannot block the exit below.
                        var logger = new Thread(delegate() {
                            AppLog.Write("rollback_phase phase=watchdog status=timeout limit_ms="
                                + RestoreNetworkHardLimitMs.ToString(CultureInfo.InvariantCulture));
                        });
                        logger.IsBackground = true;
                        logger.Name = "restore-network-watchdog-log";
                        logger.Start();
                        logger.Join(RestoreNetworkWatchdogLogWaitMs);
                    } catch {
                    }
                    try {
                        int killAfterMs = RestoreNetworkWatchdogKillAfterMs;
                        // Started before Environment.Exit, because Exit itself may not return
                        // promptly. About 2000 ms later this thread kills the process outright.
                        var killer = new Thread(delegate() {
                            Thread.Sleep(killAfterMs);
                            try { Process.GetCurrentProcess().Kill(); } catch { }
                        });
                        killer.IsBackground = true;
                        killer.Name = "restore-network-watchdog-kill";
                        killer.Start();
                    } catch { }
                    // Ends the whole process with exit code 3, even while the restore thread is
                    // still inside a step.
                    Environment.Exit(RestoreNetworkWatchdogExitCode);
                });
                watchdog.IsBackground = true;
                watchdog.Name = "restore-network-watchdog";
                watchdog.Start();
            } catch (Exception ex) {
                AppLog.Write("rollback_phase phase=watchdog status=fail error=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Именованный мьютекс с таймаутом ожидания; брошенный мьютекс считается захваченным.
        /// </summary>
        internal static Mutex TryAcquireNamedMutex(string name, int waitMs, out bool abandoned) {
            // The name must be non-empty and the wait non-negative. A wait of 0 only tests the
            // mutex without waiting.
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }
            if (waitMs < 0) {
                throw new ArgumentOutOfRangeException("waitMs");
            }
            abandoned = false;
            // Opens the mutex, or creates it unowned, then competes for it with the caller's
            // timeout. The caller owns the returned mutex and must release and close it.
            var mutex = new Mutex(false, name);
            try {
                try {
                    // On timeout the handle is closed right away, and null tells the caller that
                    // the lock is busy.
                    if (!mutex.WaitOne(waitMs, false)) {
                        mutex.Close();
                        return null;
                    }
                } catch (AbandonedMutexException) {
                    abandoned = true;
                }
                return mutex;
            } catch {
                mutex.Close();
                throw;
            }
        }

        /// <summary>
        /// The same trace as the normal startup check, with the prior state discarded. A read
        /// failure returns "read_fail" rather than null, so the proxy restore still runs.
        /// </summary>
        private static string AfterInstallProxyTrace(Cydatra.Core.SystemProxy proxy) {
            try {
                Cydatra.Core.SystemProxyState ignored;
                return proxy.StartupTrace(File.Exists(AppPaths.ConfigPath), out ignored);
            } catch (Exception ex) {
                AppLog.Write("proxy_trace_read_fail " + ex.GetType().Name + ": " + ex.Message);
                return "read_fail";
            }
        }

        /// <summary>
        /// Восстановление сети без интерфейса: останавливает тоннель и ядро, восстанавливает
        /// маршруты и DNS, затем системный прокси. Каждый шаг пишется в журнал.
        /// </summary>
        private static void RunNetworkRestoreOwned(bool afterInstall) {
            // Elapsed times are computed as TickCount differences in int. In the default unchecked
            // context the subtraction stays correct across a TickCount wrap for intervals under
            // about 24.8 days.
            int overallStarted = Environment.TickCount;
            AppLog.Write("rollback_phase phase=begin source=service");
            // Each phase has its own try, so a failure only logs that phase and the later phases
            // still run. The order is tunnel, core, routes and DNS, then system proxy.
            try {
                int phaseStarted = Environment.TickCount;
                // Targets the tunnel executable that sits next to the application, resolved from
                // the base directory.
                Cydatra.Core.TunOrphanStopResult tunStop = Cydatra.Core.TunProcess.StopOwnedOrphans(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cydatra-tun.exe"));
                AppLog.Write("rollback_phase phase=tun_stop status=done elapsed_ms="
                    + (Environment.TickCount - phaseStarted).ToString(CultureInfo.InvariantCulture)
                    + " detail={" + tunStop.Summary() + "}");
            } catch (Exception ex) {
                AppLog.Write("rollback_phase phase=tun_stop status=fail error=" + ex.GetType().Name);
            }
            try {
                int phaseStarted = Environment.TickCount;
                bool coreKilled = Cydatra.Core.XrayProcess.KillOrphans();
                AppLog.Write("rollback_phase phase=core_stop status=done killed="
                    + (coreKilled ? "yes" : "no") + " elapsed_ms="
                    + (Environment.TickCount - phaseStarted).ToString(CultureInfo.InvariantCulture));
            } catch (Exception ex) {
                AppLog.Write("rollback_phase phase=core_stop status=fail error=" + ex.GetType().Name);
            }
            try {
                int phaseStarted = Environment.TickCount;
                var routes = new Cydatra.Core.NetworkRoutes(null);
                // Routes are restored only when a snapshot is pending. Otherwise the phase is
                // logged as nothing.
                if (routes.HasPendingSnapshot) {
                    var restored = routes.RestoreFromBackupIfAny(2500);
                    foreach (string warning in routes.Warnings) {
                        AppLog.Write("route_restore_warning " + warning);
                    }
                    if (!restored.Success) {
                        AppLog.Write("route_restore_fail " + restored.ErrorSummary);
                    }
                    // A restore without Success is logged as partial after its warnings and error
                    // summary.
                    AppLog.Write("rollback_phase phase=routes_dns status=" + (restored.Success ? "ok" : "partial")
                        + " elapsed_ms=" + (Environment.TickCount - phaseStarted).ToString(CultureInfo.InvariantCulture));
                } else {
                    AppLog.Write("rollback_phase phase=routes_dns status=nothing elapsed_ms="
                        + (Environment.TickCount - phaseStarted).ToString(CultureInfo.InvariantCulture));
                }
            } catch (Exception ex) {
                AppLog.Write("route_restore_fail " + ex.GetType().Name + ": " + ex.Message);
                AppLog.Write("rollback_phase phase=routes_dns status=fail error=" + ex.GetType().Name);
            }
            try {
                int phaseStarted = Environment.TickCount;
                var proxy = new Cydatra.Core.SystemProxy(null);
                proxy.ListenerConfirmDelayMs = 3000;
                // The trace is computed only after an install. A null trace then skips the
                // restore. A plain restore always restores the proxy from backup.
                string repairTrace = afterInstall ? AfterInstallProxyTrace(proxy) : null;
                if (afterInstall && repairTrace == null) {
                    AppLog.Write("rollback_phase phase=system_proxy status=nothing trace=none elapsed_ms="
                        + (Environment.TickCount - phaseStarted).ToString(CultureInfo.InvariantCulture));
                } else {
                    proxy.RestoreFromBackupIfAny();
                    AppLog.Write("rollback_phase phase=system_proxy status=done"
                        + (afterInstall ? " trace=" + repairTrace : string.Empty)
                        + " elapsed_ms="
                        + (Environment.TickCount - phaseStarted).ToString(CultureInfo.InvariantCulture));
                }
            } catch (Exception ex) {
                AppLog.Write("rollback_phase phase=system_proxy status=fail error=" + ex.GetType().Name);
            }
            AppLog.Write("rollback_phase phase=complete elapsed_ms="
                + (Environment.TickCount - overallStarted).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the result for the first argument that matches. "--ui-preview" gives "", and "
        /// --ui-preview= Main:Dark " gives "main:dark". "--ui-preview-area=..." is not equal to the
        /// switch and does not start with "--ui-preview=", so it is ignored here.
        /// </summary>
        internal static string ReadPreviewMode(string[] args) {
            if (args == null) {
                return null;
            }
            foreach (string argument in args) {
                if (string.IsNullOrEmpty(argument)) {
                    continue;
                }
                string trimmed = argument.Trim();
                if (string.Equals(trimmed, PreviewArgument, StringComparison.OrdinalIgnoreCase)) {
                    return string.Empty;
                }
                if (trimmed.StartsWith(PreviewArgument + "=", StringComparison.OrdinalIgnoreCase)) {
                    return trimmed.Substring(PreviewArgument.Length + 1).Trim().ToLowerInvariant();
                }
            }
            return null;
        }

        /// <summary>
        /// Разбирает рабочую площадь окна предпросмотра в виде ширинаxвысота[@dpi].
        /// </summary>
        internal static Size? ReadPreviewArea(string[] args, out int dpi) {
            // The default of 96 dpi is returned when no area is given, when the area is invalid,
            // and when the value has no "@" part.
            dpi = 96;
            if (args == null) {
                return null;
            }
            foreach (string argument in args) {
                if (string.IsNullOrEmpty(argument)) {
                    continue;
                }
                string trimmed = argument.Trim();
                if (!trimmed.StartsWith(PreviewAreaArgument + "=", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // Lowercasing lets an upper-case "X" separator work too.
                string value = trimmed.Substring(PreviewAreaArgument.Length + 1).Trim().ToLowerInvariant();
                int at = value.IndexOf('@');
                int scale = 96;
                if (at >= 0) {
                    // NumberStyles.None rejects signs, spaces and separators in every number. For
                    // example, "@+144" makes the whole area invalid.
                    if (!int.TryParse(value.Substring(at + 1), NumberStyles.None,
                            CultureInfo.InvariantCulture, out scale)) {
                        return null;
                    }
                    value = value.Substring(0, at);
                }
                int cross = value.IndexOf('x');
                int width;
                int height;
                // A separator at index 0 or missing means there is no width, so the value is
                // invalid. The first argument with the area prefix decides the result, even when
                // it is invalid.
                if (cross <= 0 || !int.TryParse(value.Substring(0, cross), NumberStyles.None,
                        CultureInfo.InvariantCulture, out width)
                    || !int.TryParse(value.Substring(cross + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out height)) {
                    return null;
                }
                // Trace of "1280x800@144": "@" is at index 8, so scale is 144 and value becomes
                // "1280x800". "x" is at index 4, so width is 1280 and height is 800. Both are in
                // range, so the result is Size(1280, 800) with dpi 144.
                if (width < 640 || width > 3840 || height < 480 || height > 2160
                    || (scale != 96 && scale != 120 && scale != 144 && scale != 168 && scale != 192)) {
                    return null;
                }
                dpi = scale;
                return new Size(width, height);
            }
            return null;
        }

        private static void RunUiPreview(string mode, string[] args) {
            // Visual styles are enabled here as well, because preview mode returns from Main
            // before the normal setup, without the mutex or telemetry.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppLog.Write("ui_preview mode=" + (string.IsNullOrEmpty(mode) ? "gallery" : mode));

            int previewDpi;
            Size? previewArea = ReadPreviewArea(args, out previewDpi);
            if (previewArea != null) {
                // Static settings on MainForm, assigned before any form is created so that the
                // preview picks them up.
                MainForm.PreviewArea = previewArea;
                MainForm.PreviewDpi = previewDpi;
                AppLog.Write("ui_preview area=" + previewArea.Value.Width.ToString(CultureInfo.InvariantCulture)
                    + "x" + previewArea.Value.Height.ToString(CultureInfo.InvariantCulture)
                    + "@" + previewDpi.ToString(CultureInfo.InvariantCulture));
            }

            // The mode splits at the first colon into kind and tier. For example, "pc:arm" gives
            // kind "pc" and tier "arm", which opens the install form with "pc-arm". A mode with no
            // colon has an empty tier.
            int colon = mode.IndexOf(':');
            string kind = colon < 0 ? mode : mode.Substring(0, colon);
            string tier = colon < 0 ? string.Empty : mode.Substring(colon + 1);

            switch (kind) {
                case "main":
                    Application.Run(MainForm.CreateForPreview(tier));
                    break;
                case "auth":
                case "login":
                    Application.Run(AuthForm.CreateForPreview(tier));
                    break;
                case "payment":
                case "plans":
                    Application.Run(PaymentForm.CreateForPreview(tier));
                    break;
                case "chat":
                case "support":
                    Application.Run(ChatForm.CreateForPreview(tier));
                    break;
                case "history":
                case "payments":
                    Application.Run(PaymentsHistoryForm.CreateForPreview(tier));
                    break;
                case "phone":
                case "mobile":
                    Application.Run(PhoneForm.CreateForPreview(tier));
                    break;
                case "pc": {
                    string os = "pc" + (tier.Length > 0 ? "-" + tier : string.Empty);
                    Application.Run(InstallPartForm.CreateForPreview(os));
                    break;
                }
                case "tv":
                    Application.Run(InstallPartForm.CreateForPreview("tv"));
                    break;
                case "tg":
                case "telegram":
                    Application.Run(TelegramProxyForm.CreateForPreview(tier));
                    break;
                case "site":
                case "device2":
                    // Both aliases go to the same form, and kind is passed along with the tier.
                    Application.Run(ServerDocForm.CreateForPreview(kind, tier));
                    break;
                case "bell":
                case "notices":
                    Application.Run(NoticesForm.CreateForPreview(tier));
                    break;
                case "bypass":
                case "whitelist":
                    Application.Run(BypassForm.CreateForPreview(tier));
                    break;
                case "clock":
                    Application.Run(ClockForm.CreateForPreview(tier));
                    break;
                case "offer":
                    Application.Run(OfferForm.CreateForPreview(tier));
                    break;
                case "adddevice":
                    Application.Run(AddDeviceForm.CreateForPreview(tier));
                    break;
                case "broadcast":
                    Application.Run(BroadcastForm.CreateForPreview(tier));
                    break;
                case "devices":
                    Application.Run(DevicesForm.CreateForPreview(tier));
                    break;
                case "profile":
                    Application.Run(ProfileForm.CreateForPreview(tier));
                    break;
                case "logs":
                    Application.Run(new LogsForm());
                    break;
                case "settings":
                    Application.Run(SettingsForm.CreateForPreview(tier));
                    break;
                case "browser":
                    Application.Run(TunnelFixForm.CreateBrowserPreview(tier));
                    break;
                case "tunnel":
                case "fix":
                    Application.Run(TunnelFixForm.CreateForPreview(tier));
                    break;
                case "proxy":
                    Application.Run(TunnelFixForm.CreateProxyPreview(tier));
                    break;
                case "section":
                    Application.Run(MainForm.CreateForSectionPreview(tier));
                    break;
                case "extensions":
                    Application.Run(TunnelFixForm.CreateExtensionsPreview(tier));
                    break;
                case "quest":
                    Application.Run(QuestForm.CreateForPreview(tier));
                    break;
                case "retention":
                    Application.Run(RetentionForm.CreateForPreview(tier));
                    break;
                case "docs":
                case "legal":
                    Application.Run(LegalForm.CreateForPreview(tier));
                    break;
                default:
                    // Unknown kinds, and the bare switch with its empty mode, open PreviewForm
                    // with the full mode string.
                    Application.Run(new PreviewForm(mode));
                    return;
            }
        }

        /// <summary>
        /// An async void handler for exceptions on the UI thread. ReportCrashAsync ends in
        /// Environment.Exit, so control does not return to the message loop after a crash report.
        /// </summary>
        private static async void OnThreadException(object sender, ThreadExceptionEventArgs e) {
            await Program.ReportCrashAsync(e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // Waits synchronously, because the runtime ends the process once this handler returns.
            Program.ReportCrashAsync(e.ExceptionObject as Exception).GetAwaiter().GetResult();
        }

        /// <summary>Пишет в журнал, если версии оболочки и Core не совпадают.</summary>
        private static void LogBuildPair() {
            try {
                // Compares the version of this assembly with the version of the assembly that
                // contains AppLog. Only a mismatch is logged.
                Version app = typeof(Program).Assembly.GetName().Version;
                Version core = typeof(AppLog).Assembly.GetName().Version;
                if (Cydatra.Core.InstallIntegrity.Mismatched(app, core)) {
                    AppLog.Write("build_mismatch app=" + app + " core=" + core);
                }
            } catch (Exception) {
                // Опознание сборок не обязано ронять запуск.
            }
        }

        private static async Task ReportCrashAsync(Exception ex) {
            // The first caller swaps 0 for 1 and continues. Any crash on another thread sees 1 and
            // returns, so there is only one report, one cleanup and one dialog.
            if (Interlocked.Exchange(ref _reportingCrash, 1) != 0) {
                return;
            }

            string crashReport = CrashReportFormatter.Format(ex);
            string crashHeadline = "uncaught_exception " + CrashReportFormatter.Summary(crashReport);
            try {
                AppLog.Write(crashHeadline);
                // The report is split into non-empty lines. WireLines.PrepareTail selects and
                // clips them, and each result is logged with the crash_detail prefix.
                string[] detailLines = crashReport.Split(new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (string clippedLine in Cydatra.Core.WireLines.PrepareTail(detailLines, 450, 64)) {
                    AppLog.Write("crash_detail " + clippedLine);
                }
                Cydatra.Core.TelemetryClient crashTelemetry = _telemetry;
                if (crashTelemetry != null) {
                    // Only the sanitized headline goes to telemetry. The full details stay in the
                    // local log.
                    crashTelemetry.Track("uncaught_exception", "error",
                        Cydatra.Core.AppLogStream.SanitizeForWire(crashHeadline));
                }
            } catch (Exception) { }
            try {
                // ConfigureAwait(false) resumes without the captured UI context. The remaining
                // steps therefore do not need the message loop, which is blocked while
                // OnUnhandledException waits for this task.
                await MainForm.EmergencyCleanupAsync().ConfigureAwait(false);
            } catch (Exception) { }
            // The system proxy is restored from backup in its own try, so it still runs when the
            // form cleanup failed.
            try { new Cydatra.Core.SystemProxy(null).RestoreFromBackupIfAny(); } catch (Exception) { }
            try {
                if (_telemetry != null) {
                    // Up to 3000 ms each for telemetry and the log, so that the report reaches
                    // disk and the network before the process exits.
                    _telemetry.FlushBlocking(3000);
                }
                AppLog.Flush(3000);
            }
            catch (Exception) { }

            // InstallIntegrity decides from the exception whether to offer a reinstall instead of
            // the generic crash text.
            string crashMessage = Cydatra.Core.InstallIntegrity.ShouldOfferReinstall(ex)
                ? "Обновление установилось не полностью, поэтому программа не запускается.\n\n"
                    + "Скачайте Cydatra с сайта cydatra.example и установите поверх — подписка и настройки сохранятся."
                : "Произошла непредвиденная ошибка, приложение будет закрыто.\n\nПодробности записаны в журнал.";
            MessageBox.Show(crashMessage, "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Exit code 1 ends the process on every crash path, including those that start on the
            // UI thread.
            Environment.Exit(1);
        }

        /// <summary>
        /// Starts as "unknown" and stays that way if RepairSystemProxyAtStart throws before it
        /// assigns the field. MainForm then still receives a trace to watch.
        /// </summary>
        private static string _proxyTraceAtStart = "unknown";
    }
}
