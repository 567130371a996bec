/*
 * Switches the machine between a system-proxy mode and a full tunnel mode. It owns the tunnel
 * process, the system proxy, the per-site bypass routes and the route backups. Activate,
 * Deactivate and RestoreLeftovers run under one lock and share TearDownTunnel, which stops the
 * tunnel, deletes the /32 routes listed in a snapshot file and restores routes from backup.
 * Raising the tunnel is a fixed sequence: wait for the core's SOCKS port, turn the proxy off,
 * prepare routes, add bypass routes, start the tunnel, wait for its adapter and attach routes. A
 * failed step or an unexpected tunnel exit falls back to proxy mode with a reason, and static
 * helpers poll loopback ports with timed TCP connects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Переключатель режимов «в браузере» и «весь ПК через VPN».
    /// Владеет туннелем, системным прокси и локальными маршрутами: включает, выключает и
    /// возвращает оставшееся после аварийного завершения.
    /// </summary>
    public sealed class ConnectionModeController : IDisposable
    {
        /// <summary>Сколько ждём, пока ядро не станет слушать локальный порт.</summary>
        public const int CoreReadyTimeoutMs = 30000;
        /// <summary>Сколько ждём адаптер туннеля.</summary>
        public const int AdapterTimeoutMs = 15000;
        /// <summary>Общий бюджет на добавление маршрутов «в обход VPN».</summary>
        public const int BypassStepBudgetMs = 8000;
        /// <summary>Сколько маршрутов «в обход VPN» добавляем за раз.</summary>
        public const int MaxBypassRoutes = 128;
        /// <summary>Тайм-аут одной попытки подключения к локальному порту.</summary>
        public const int LocalPortProbeTimeoutMs = 5000;
        /// <summary>Запас сверх бюджета ожидания, после которого ожидание считается зависшим.</summary>
        public const int LocalPortWaitHungGraceMs = 30000;

        public const string WintunDllName = "wintun.dll";
        /// <summary>
        /// File name of the default bypass snapshot, placed under the local application data folder
        /// by the constructor.
        /// </summary>
        public const string BypassSnapshotName = "tunnel-bypass.txt";

        /// <summary>
        /// Guards every mode change, teardown and orphan cleanup, so Activate, Deactivate,
        /// RestoreLeftovers and the unexpected-exit handler never interleave.
        /// </summary>
        private readonly object _sync = new object();
        private readonly TunProcess _tun = new TunProcess();
        private readonly string _tunExePath;
        private readonly string _tunLogPath;
        private readonly string _bypassSnapshotPath;
        private readonly SystemProxy _proxy;
        private readonly NetworkRoutes _routes;
        /// <summary>
        /// Read by Effective and IsTunnelUp without the lock, hence volatile; every write happens
        /// while _sync is held.
        /// </summary>
        private volatile ConnectionMode _effective;
        private volatile bool _tunnelUp;
        private volatile bool _disposed;
        /// <summary>
        /// Set by RestoreLeftovers when orphans were killed and cleared by the next
        /// WaitForOrphanRelease, so one kill causes at most one pause.
        /// </summary>
        private DateTime? _orphanKilledAt;

        /// <summary>Пара локальных портов ядра.</summary>
        private LocalPortPair _ports = LocalPortPicker.Default;

        /// <summary>Сообщения для журнала. Исключения обработчика глушатся.</summary>
        public Action<string> Log { get; set; }

        /// <summary>Локальные порты ядра. null заменяется портами по умолчанию.</summary>
        public LocalPortPair Ports
        {
            get { return _ports; }
            set { _ports = value ?? LocalPortPicker.Default; }
        }

        /// <summary>
        /// Жив ли собственный процесс ядра. Когда задан, ожидание порта прекращается
        /// сразу после его падения, а не упирается в набранный таймаут (CoreReadyTimeoutMs).
        /// Провайдер не задан — только порт, и таймаут покрывает глухое зависание.
        /// </summary>
        public Func<bool> CoreIsAlive { get; set; }

        /// <summary>
        /// Туннель неожиданно завершился; режим уже переведён в «в браузере».
        /// Вызывается вне нашей блокировки.
        /// </summary>
        public event Action<string> TunnelLost;

        public ConnectionMode Effective { get { return _effective; } }
        public bool IsTunnelUp { get { return _tunnelUp; } }

        public ConnectionModeController(string tunExePath, string tunLogPath,
            SystemProxy systemProxy = null, NetworkRoutes routes = null, string bypassSnapshotPath = null)
        {
            // An empty string is rejected as well, with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(tunExePath)) throw new ArgumentNullException("tunExePath");
            if (string.IsNullOrEmpty(tunLogPath)) throw new ArgumentNullException("tunLogPath");
            _tunExePath = tunExePath;
            _tunLogPath = tunLogPath;
            _proxy = systemProxy ?? new SystemProxy();
            _routes = routes ?? new NetworkRoutes();
            // Without an explicit path, the snapshot lives in
            // LocalApplicationData/Cydatra/tunnel-bypass.txt.
            _bypassSnapshotPath = bypassSnapshotPath
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydatra", BypassSnapshotName);
            // Subscribed for the controller's lifetime; Dispose removes the handler before
            // disposing the process wrapper.
            _tun.Exited += OnTunExited;
        }

        /// <summary>
        /// Полная смена: поднять запрошенный режим и убрать другой.
        /// Ошибка туннеля — не тихий провал: режим падает в «в браузере» явно, с причиной.
        /// </summary>
        public ModeActivation Activate(ConnectionMode requested, string serverHost, BypassRules rules)
        {
            // Collects non-fatal problems from every step and is returned whichever mode ends up
            // active.
            var warnings = new List<string>();
            lock (_sync)
            {
                if (requested == ConnectionMode.FullTunnel)
                {
                    // TryActivateTunnel returns a user-facing reason or null, and it does not undo
                    // its own partial work.
                    var error = TryActivateTunnel(serverHost, rules, warnings);
                    if (error == null)
                    {
                        _effective = ConnectionMode.FullTunnel;
                        // _tunnelUp becomes true only here, after every step succeeded;
                        // OnTunExited checks it to decide whether an exit needs a teardown.
                        _tunnelUp = true;
                        Write("mode_active full_tunnel");
                        return new ModeActivation(requested, ConnectionMode.FullTunnel, null, warnings);
                    }
                    Write("mode_fallback " + error);
                    // Fallback example: if the adapter never appears, error holds the adapter
                    // message, the partial tunnel and routes are torn down, the proxy is enabled,
                    // and the result reports BrowserOnly with that reason appended to the mode
                    // title.
                    TearDownTunnel(warnings);
                    ActivateProxy(rules, warnings);
                    _effective = ConnectionMode.BrowserOnly;
                    return new ModeActivation(requested, ConnectionMode.BrowserOnly,
                        "Включён режим «" + ConnectionModes.Title(ConnectionMode.BrowserOnly) + "»: " + error, warnings);
                }

                // On a BrowserOnly request, any tunnel left from an earlier FullTunnel is torn
                // down before the proxy goes on.
                TearDownTunnel(warnings);
                ActivateProxy(rules, warnings);
                _effective = ConnectionMode.BrowserOnly;
                Write("mode_active browser_only");
                return new ModeActivation(requested, ConnectionMode.BrowserOnly, null, warnings);
            }
        }

        /// <summary>
        /// Ошибка шага поднятия (null при успехе). Любой частичный результат вызывающий код
        /// убирает через TearDownTunnel.
        /// </summary>
        private string TryActivateTunnel(string serverHost, BypassRules rules, IList<string> warnings)
        {
            // Cheap checks come first, so a missing host, executable or driver file fails before
            // the proxy or routes are touched.
            if (string.IsNullOrEmpty(serverHost)) return "не известен адрес сервера";
            if (!File.Exists(_tunExePath)) return "рядом с приложением не хватает файлов";
            var tunDir = Path.GetDirectoryName(_tunExePath) ?? string.Empty;
            if (!File.Exists(Path.Combine(tunDir, "wintun.dll"))) return "не установлен драйвер сетевого адаптера";
            // The tunnel connects to the core's SOCKS port, so the core must be listening first;
            // with CoreIsAlive set, a dead core ends the wait early.
            if (!WaitForLocalPort(Ports.Socks, CoreReadyTimeoutMs, CoreIsAlive)) return "ядро не успело запуститься";

            try
            {
                // До поднятия туннеля системный прокси выключается.
                if (_proxy.EnsureOff()) Write("proxy_off_before_tunnel");
                else
                {
                    // Failing to turn the proxy off is only a warning, and the tunnel is still
                    // raised.
                    Write("proxy_off_before_tunnel_failed");
                    warnings.Add("Не удалось выключить системный прокси — страницы в браузере могут не открываться.");
                }
            }
            catch (Exception ex) { warnings.Add("Не удалось выключить системный прокси: " + ex.Message); }

            // started times the whole sequence for the final log line, while phaseStarted is reset
            // before each phase.
            int started = Environment.TickCount;
            int phaseStarted = started;
            TunnelPlan plan;
            // Prepare yields the plan that later steps use: the server addresses, the physical
            // default gateway and interface for bypass routes, and the epoch passed to Attach.
            try { plan = _routes.Prepare(serverHost); }
            catch (NetworkRoutesException ex) { Write("routes_prepare_fail " + ex.Message); return "не удалось настроить маршруты"; }
            // Collected right after Prepare, so its warnings reach the caller even if a later step
            // fails.
            CollectWarnings(warnings);
            // Bypass routes are added before the tunnel process starts, and they point at the
            // physical gateway from the plan.
            AddBypassRoutes(rules, plan, warnings);
            Write("tun_timing prepare+bypass " + (Environment.TickCount - phaseStarted) + " мс");

            // Если при запуске были убиты осиротевшие процессы туннеля, даём им освободить адаптер.
            phaseStarted = Environment.TickCount;
            // Runs right before the tunnel start, because the pause only matters when a new
            // process is about to claim the adapter.
            WaitForOrphanRelease();

            try { _tun.Start(_tunExePath, _tunLogPath, Ports.Socks); }
            catch (Exception ex)
            {
                Write("tun_start_fail " + ex.GetType().Name + ": " + ex.Message);
                return "не удалось включить этот режим";
            }
            Write("tun_timing core_start " + (Environment.TickCount - phaseStarted) + " мс");
            phaseStarted = Environment.TickCount;

            int ifIndex;
            // ifIndex is the adapter's interface index, which Attach needs to point routes at the
            // tunnel.
            if (!_tun.WaitForAdapter(AdapterTimeoutMs, out ifIndex))
            {
                // On adapter failure, up to 2048 characters from the end of the tunnel log are
                // read and then cut down by Shorten for the log line.
                Write("tun_adapter_fail " + Shorten(TunProcess.ReadLogTail(_tunLogPath, 2048)));
                return "не удалось поднять сетевой адаптер";
            }
            Write("tun_timing adapter_ready " + (Environment.TickCount - phaseStarted) + " мс (if=" + ifIndex + ")");
            phaseStarted = Environment.TickCount;
            // Attach receives the epoch that Prepare returned, so it works on the plan prepared
            // above.
            try { _routes.Attach(ifIndex, plan.Epoch); }
            catch (NetworkRoutesException ex)
            {
                Write("routes_attach_fail " + ex.Message);
                return "не удалось направить в VPN весь трафик";
            }
            Write("tun_timing attach " + (Environment.TickCount - phaseStarted) + " мс [" + _routes.LastAttachTimings
                + "]; всего " + (Environment.TickCount - started) + " мс");
            // This second collection picks up warnings raised by Attach, and CollectWarnings skips
            // any that were already copied.
            CollectWarnings(warnings);
            return null;
        }

        /// <summary>
        /// Ждём до 2,5 с с момента, когда был убит осиротевший процесс туннеля,
        /// чтобы он успел освободить адаптер.
        /// </summary>
        private void WaitForOrphanRelease()
        {
            // There is nothing to wait for unless RestoreLeftovers killed an orphan since the last
            // tunnel start.
            if (_orphanKilledAt == null) return;
            // Remaining wait is 2500 minus the time since the kill; a kill 900 ms ago gives 1600
            // ms of sleep, and a kill 3 s ago gives a negative value and no sleep.
            var waitMs = 2500 - (int)(DateTime.UtcNow - _orphanKilledAt.Value).TotalMilliseconds;
            // Cleared before sleeping, so the pause is used up even if a later step fails.
            _orphanKilledAt = null;
            // The upper bound skips the sleep when the clock went backwards, which would push
            // waitMs above 2500.
            if (waitMs > 0 && waitMs <= 2500) Thread.Sleep(waitMs);
        }

        private void ActivateProxy(BypassRules rules, IList<string> warnings)
        {
            // The proxy is still enabled if the HTTP port never opened; only a warning records it.
            if (!WaitForLocalPort(Ports.Http, CoreReadyTimeoutMs, CoreIsAlive)) warnings.Add("Ядро не открыло локальный порт за отведённое время.");
            try
            {
                // HttpPort is assigned before Enable on every activation, so a changed Ports value
                // takes effect.
                _proxy.HttpPort = Ports.Http;
                _proxy.Enable(rules);
            }
            catch (Exception ex)
            {
                warnings.Add("Не удалось включить системный прокси: " + ex.Message);
                Write("proxy_enable_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Выключить туннель и системный прокси, вернуть сетевые настройки.</summary>
        public IList<string> Deactivate()
        {
            var warnings = new List<string>();
            lock (_sync)
            {
                // Teardown comes first and the proxy is disabled after it; a failure to disable
                // the proxy becomes a warning.
                TearDownTunnel(warnings);
                try { _proxy.Disable(); }
                catch (Exception ex) { warnings.Add("Не удалось вернуть системный прокси: " + ex.Message); }
                _effective = ConnectionMode.BrowserOnly;
            }
            return warnings;
        }

        /// <summary>
        /// Вернуть оставшееся после аварийного завершения: осиротевший процесс туннеля,
        /// маршруты и системный прокси из резервной копии.
        /// </summary>
        public IList<string> RestoreLeftovers()
        {
            var warnings = new List<string>();
            lock (_sync)
            {
                // Orphans are killed before teardown, so a leftover tunnel process is gone before
                // its routes are restored.
                if (TunProcess.KillOrphans())
                {
                    // The UTC time of the kill lets the next tunnel start wait out the rest of 2.5
                    // s.
                    _orphanKilledAt = DateTime.UtcNow;
                    Write("tun_orphan_killed");
                }
                TearDownTunnel(warnings);
                // Proxy settings are restored only from a backup, if one exists.
                try { _proxy.RestoreFromBackupIfAny(); }
                catch (Exception ex) { warnings.Add("Не удалось вернуть системный прокси: " + ex.Message); }
            }
            return warnings;
        }

        private void TearDownTunnel(IList<string> warnings)
        {
            // Cleared first, so an exit caused by the stop below finds the flag false in
            // OnTunExited and is not treated as a lost tunnel.
            _tunnelUp = false;
            // Stop and route removal are attempted on every call, whether or not a tunnel was
            // started, which makes this the cleanup after a partial activation too.
            try { _tun.Stop(LocalPortProbeTimeoutMs, 4500); }
            catch (Exception ex) { warnings.Add("Не удалось остановить туннель: " + ex.Message); }
            // The bypass /32 routes from the snapshot are deleted before the backed-up routes are
            // restored.
            RemoveBypassRoutes(warnings);
            var restored = _routes.RestoreFromBackupIfAny();
            CollectWarnings(warnings);
            // An incomplete restore does not throw; its error summary goes to the warnings and the
            // log.
            if (!restored.Success)
            {
                warnings.Add("Сетевые настройки восстановлены не полностью: " + restored.ErrorSummary);
                Write("routes_restore_incomplete " + restored.ErrorSummary);
            }
        }

        private void OnTunExited(bool requested)
        {
            // Exits reported as requested come from our own stops and need no handling.
            if (requested) return;
            var notice = new List<string>();
            lock (_sync)
            {
                // If teardown has already cleared the flag, the exit is dropped.
                if (!_tunnelUp) return;
                Write("tun_exited_unexpectedly");
                TearDownTunnel(notice);
                _effective = ConnectionMode.BrowserOnly;
            }
            // Teardown warnings are only logged, since no caller is waiting for a result.
            foreach (var line in notice) Write("teardown_warning " + line);
            // The handler is copied and raised after the lock is released, so subscribers run
            // without _sync held.
            var handler = TunnelLost;
            if (handler != null) handler("Соединение разорвано.");
        }

        /// <summary>
        /// Вывести сайты «в обход VPN» из туннеля напрямую.
        /// Каждый такой маршрут — /32 на физический шлюз. Адреса пишутся в файл-снимок,
        /// чтобы потом их снять.
        /// </summary>
        private void AddBypassRoutes(BypassRules rules, TunnelPlan plan, IList<string> warnings)
        {
            // With no rules, no sites or no plan, the method returns at once and no snapshot file
            // is written.
            var sites = rules == null ? null : rules.ActiveSitesExceptKept;
            if (sites == null || sites.Count == 0 || plan == null) return;

            // A single deadline covers name resolution and route.exe calls for all sites together.
            var deadline = DateTime.UtcNow.AddMilliseconds(BypassStepBudgetMs);
            var added = new List<string>();
            var partial = false;
            try
            {
                var dir = Path.GetDirectoryName(_bypassSnapshotPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // FileMode.Create replaces any earlier snapshot, and FileShare.Read lets others
                // read the file while it is open.
                using (var file = new StreamWriter(new FileStream(
                    _bypassSnapshotPath, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.ASCII))
                {
                    // AutoFlush puts each address on disk at once, so after a crash the snapshot
                    // still lists the routes added so far.
                    file.AutoFlush = true;
                    foreach (var site in sites)
                    {
                        // The limit and the deadline are checked once per site, so every address
                        // of the site in progress is still handled; hitting either one marks the
                        // list as partial.
                        if (added.Count >= MaxBypassRoutes || DateTime.UtcNow >= deadline) { partial = true; break; }
                        IList<string> ips;
                        // One name may resolve to several addresses, and each one gets its own
                        // route.
                        try { ips = NetworkRoutes.ResolveServerAddresses(site); }
                        catch (NetworkRoutesException) { continue; } // Имя не разрешилось — пропускаем.
                        foreach (var ip in ips)
                        {
                            // Addresses already added for an earlier site and the VPN server's own
                            // addresses are skipped.
                            if (added.Contains(ip) || plan.ServerIps.Contains(ip)) continue;
                            // Private and special ranges are skipped; see IsRoutableBypassAddress.
                            if (!IsRoutableBypassAddress(ip)) continue;
                            // The address is written before route.exe runs, so every added route
                            // is in the snapshot, and it stays recorded even if the add then
                            // fails.
                            file.WriteLine(ip);
                            try
                            {
                                NetworkRoutes.RunTool("route.exe",
                                    NetworkRoutes.BuildRouteAddArguments(ip, "255.255.255.255", plan.DefaultRoute.Gateway,
                                        1, plan.PhysicalInterfaceIndex), AdapterTimeoutMs);
                                added.Add(ip);
                            }
                            catch (NetworkRoutesException ex)
                            {
                                // A failed add gives a warning for that site but does not stop the
                                // loop.
                                warnings.Add("Сайт «" + site + "» не выведен из туннеля: " + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (IOException ex) { warnings.Add("Не удалось сохранить список исключений маршрутизации: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { warnings.Add("Не удалось сохранить список исключений маршрутизации: " + ex.Message); }

            if (partial) warnings.Add("Список «в обход VPN» слишком велик: часть сайтов пойдёт через VPN.");
            // Logs how many routes were actually added, not how many sites were given.
            Write("bypass_routes " + added.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Снять маршруты /32, перечисленные в снимке, и удалить снимок.</summary>
        private void RemoveBypassRoutes(IList<string> warnings)
        {
            string[] ips;
            try
            {
                // No snapshot file means no bypass routes were recorded.
                if (!File.Exists(_bypassSnapshotPath)) return;
                // On an IOException the method returns early and leaves the file in place.
                ips = File.ReadAllLines(_bypassSnapshotPath);
            }
            catch (IOException ex) { warnings.Add("Не удалось прочитать список исключений маршрутизации: " + ex.Message); return; }

            foreach (var line in ips)
            {
                var ip = line.Trim();
                // Blank or malformed lines are skipped.
                if (!NetworkRoutes.IsIpv4Literal(ip)) continue;

                try
                {
                    // Deletes by address and mask only, without gateway or interface.
                    NetworkRoutes.RunTool("route.exe",
                        NetworkRoutes.BuildRouteDeleteArguments(ip, "255.255.255.255"), AdapterTimeoutMs);
                }
                catch (NetworkRoutesException ex)
                {
                    warnings.Add("Маршрут-исключение " + ip + " не удалён: " + ex.Message);
                }
            }
            // The snapshot is deleted after the loop, whatever the results of the individual
            // deletes were.
            try { File.Delete(_bypassSnapshotPath); }
            catch (IOException ex) { warnings.Add("Не удалось удалить список исключений маршрутизации: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { warnings.Add("Не удалось удалить список исключений маршрутизации: " + ex.Message); }
        }

        /// <summary>
        /// Нужен ли адресу маршрут в обход VPN. Для пустых, loopback, multicast/reserved,
        /// RFC1918, link-local и CGNAT адресов такой маршрут не добавляется.
        /// </summary>
        public static bool IsRoutableBypassAddress(string ip)
        {
            // Anything IsIpv4Literal rejects returns false before the octets are parsed.
            if (!NetworkRoutes.IsIpv4Literal(ip)) return false;
            var parts = ip.Split('.');
            int first = int.Parse(parts[0], CultureInfo.InvariantCulture);
            int second = int.Parse(parts[1], CultureInfo.InvariantCulture);

            if (first == 0 || first == 127 || first >= 224) return false;         // Пустое, loopback, multicast/reserved.
            if (first == 10 || first == 172 && second >= 16 && second <= 31) return false;
            if (first == 192 && second == 168) return false;                       // RFC1918.
            if (first == 169 && second == 254) return false;                       // Link-local.
            if (first == 100 && second >= 64 && second <= 127) return false;       // CGNAT.
            return true;
        }

        /// <summary>Через сколько ожидание порта считается зависшим: бюджет плюс запас.</summary>
        public static int HungAfterMs(int timeoutMs)
        {
            // With the 30000 ms budget, an ongoing wait is marked hung once 60000 ms have passed.
            return timeoutMs + LocalPortWaitHungGraceMs;
        }

        /// <summary>
        /// Ждать, пока порт начнёт принимать подключения. Прерывается, когда keepWaiting
        /// вернул false — то есть когда наш процесс ядра погиб.
        /// </summary>
        public static bool WaitForLocalPort(int port, int timeoutMs, Func<bool> keepWaiting = null)
        {
            // ProcessGone and Timeout both become false.
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting) == LocalPortWait.Open;
        }

        /// <summary>
        /// То же ожидание, но с исходом: порт открыт, процесс ядра погиб или истёк таймаут.
        /// </summary>
        public static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs, Func<bool> keepWaiting = null)
        {
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting, null);
        }

        public static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs, Func<bool> keepWaiting,
            LocalPortWaitReport report)
        {
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting, report,
                LocalPortProbeTimeoutMs, LocalPortWaitHungGraceMs);
        }

        /// <summary>
        /// <paramref name="timeoutMs"/> — обычный бюджет ожидания; по истечении
        /// <paramref name="hungGraceMs"/> сверх него ожидание помечается зависшим.
        /// </summary>
        internal static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs, Func<bool> keepWaiting,
            LocalPortWaitReport report, int probeTimeoutMs, int hungGraceMs)
        {
            int started = Environment.TickCount;
            // With the defaults, timeoutMs 30000 and a grace of 30000 give a hard deadline of
            // 60000 ms.
            int hardDeadlineMs = timeoutMs + hungGraceMs;
            int probes = 0;
            int probeTimeouts = 0;
            while (true)
            {
                // At least one probe always runs, even with a zero or negative timeout.
                var outcome = ProbeLoopbackPort(port, probeTimeoutMs);
                probes++;
                if (outcome == LoopbackProbeOutcome.TimedOut) probeTimeouts++;
                int elapsed = Environment.TickCount - started;

                // An open port wins even if the budget ran out during this probe.
                if (outcome == LoopbackProbeOutcome.Open)
                    return Finish(report, LocalPortWait.Open, elapsed, probes, probeTimeouts, false);

                // keepWaiting is asked after each failed probe, and false from it ends the wait as
                // ProcessGone.
                if (keepWaiting != null && !keepWaiting())
                    return Finish(report, LocalPortWait.ProcessGone, elapsed, probes, probeTimeouts, false);

                // The hard deadline is tested first, so Hung is set only when an iteration ran
                // long enough to cross both deadlines.
                if (elapsed >= hardDeadlineMs)
                    return Finish(report, LocalPortWait.Timeout, elapsed, probes, probeTimeouts, true);
                // Normal timeout: elapsed passes the budget, usually late by at most about one
                // probe timeout plus 150 ms.
                if (elapsed >= timeoutMs)
                    return Finish(report, LocalPortWait.Timeout, elapsed, probes, probeTimeouts, false);

                // Pause between probes; a refused connect returns at once, so without this the
                // loop would spin.
                Thread.Sleep(150);
            }
        }

        private static LocalPortWait Finish(LocalPortWaitReport report, LocalPortWait outcome,
            int elapsedMs, int probes, int probeTimeouts, bool hung)
        {
            // The report is optional, and the outcome is returned either way.
            if (report != null)
            {
                report.Outcome = outcome;
                report.ElapsedMs = elapsedMs;
                report.Probes = probes;
                report.ProbeTimeouts = probeTimeouts;
                report.Hung = hung;
            }
            return outcome;
        }

        /// <summary>
        /// Зонд 127.0.0.1:<paramref name="port"/>. TimedOut отличается от Closed: закрытый
        /// порт отвечает отказом сразу, а молчащий — нет.
        /// </summary>
        internal static LoopbackProbeOutcome ProbeLoopbackPort(int port, int timeoutMs)
        {
            return ProbeTcpPort(IPAddress.Loopback, port, timeoutMs);
        }

        /// <summary>
        /// Зонд TCP-адреса: открыт, закрыт или не ответил за <paramref name="timeoutMs"/>.
        /// </summary>
        internal static LoopbackProbeOutcome ProbeTcpPort(IPAddress address, int port, int timeoutMs)
        {
            // The probe object carries the client and a wait handle into the connect callback.
            LoopbackProbe probe = new LoopbackProbe();
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                // Client is set before BeginConnect because the callback can run as soon as the
                // connect starts, and it calls EndConnect on this client.
                probe.Client = client;
                client.BeginConnect(address, port, LoopbackProbe.OnConnected, probe);
            }
            catch (SocketException)
            {
                // A synchronous failure to start the connect counts as Closed.
                CloseQuietly(client);
                return LoopbackProbeOutcome.Closed;
            }
            catch (ObjectDisposedException)
            {
                CloseQuietly(client);
                return LoopbackProbeOutcome.Closed;
            }

            // No callback within timeoutMs means TimedOut; closing the client makes the pending
            // connect complete, so the callback still finishes.
            if (!probe.WaitDone(timeoutMs))
            {
                CloseQuietly(client);
                // The event is not closed here because the callback may still call Set on it
                // later.
                return LoopbackProbeOutcome.TimedOut;
            }
            CloseQuietly(client);
            // The event is closed only after the callback has signalled, so from this path its Set
            // has already happened.
            probe.Close();
            return probe.Connected ? LoopbackProbeOutcome.Open : LoopbackProbeOutcome.Closed;
        }

        private static void CloseQuietly(TcpClient client)
        {
            if (client == null) return;
            try { client.Close(); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        internal enum LoopbackProbeOutcome
        {
            /// <summary>Порт открыт — есть слушатель.</summary>
            Open,
            /// <summary>Порт закрыт, и ОС ответила отказом — слушателя нет.</summary>
            Closed,
            /// <summary>Подключение не завершилось за отведённое время.</summary>
            TimedOut
        }

        /// <summary>
        /// Одна попытка асинхронного подключения: коллбэк отмечает успех и будит ожидающего.
        /// </summary>
        private sealed class LoopbackProbe
        {
            /// <summary>
            /// Signalled once by OnConnected, whether the connect succeeded or not.
            /// </summary>
            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            /// <summary>
            /// Volatile because it is written on the callback thread and read by the waiting
            /// thread.
            /// </summary>
            private volatile bool _connected;

            public TcpClient Client { get; set; }

            public bool Connected { get { return _connected; } }

            public bool WaitDone(int timeoutMs)
            {
                return _done.WaitOne(timeoutMs);
            }

            public void Close()
            {
                _done.Close();
            }

            public static void OnConnected(IAsyncResult ar)
            {
                LoopbackProbe probe = ar.AsyncState as LoopbackProbe;
                if (probe == null) return;
                try
                {
                    // EndConnect throws for refused or closed connects, which leaves _connected
                    // false.
                    probe.Client.EndConnect(ar);
                    probe._connected = true;
                }
                catch (Exception)
                {
                    // Отказ или сокет закрыт — Connected остаётся false.
                }
                // Set is always attempted, so a failed connect wakes the waiter instead of letting
                // it sleep out its timeout; ObjectDisposedException is ignored in case the event
                // was already closed.
                try { probe._done.Set(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>Хвост журнала туннеля для диагностики.</summary>
        public string ReadTunLogTail(int maxChars = 16384)
        {
            // By default reads up to 16384 characters from the end of the tunnel log.
            return TunProcess.ReadLogTail(_tunLogPath, maxChars);
        }

        private void CollectWarnings(IList<string> warnings)
        {
            // _routes.Warnings is copied without being cleared, so repeated calls filter
            // duplicates by plain string comparison.
            foreach (var warning in _routes.Warnings)
                if (!warnings.Contains(warning)) warnings.Add(warning);
        }

        private void Write(string message)
        {
            // Log is read once, so a concurrent change cannot set it to null between the check and
            // the call.
            var log = Log;
            if (log != null)
            {
                // Handler exceptions are swallowed, so logging can never break a mode switch.
                try { log(message); } catch (Exception) { }
            }
        }

        private static string Shorten(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // Line breaks become spaces so the text fits on one log line; a 2048-character tail is
            // cut to its last 300 characters, which keeps the newest output.
            var flat = text.Replace("\r", string.Empty).Replace('\n', ' ').Trim();
            return flat.Length > 300 ? flat.Substring(flat.Length - 300) : flat;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Only the first call proceeds, which makes Dispose idempotent.
                if (_disposed) return;
                _disposed = true;
            }

            // Unsubscribes and disposes outside the lock; routes and proxy are not touched here
            // and are left to Deactivate or RestoreLeftovers.
            _tun.Exited -= OnTunExited;
            _tun.Dispose();
        }
    }
}
