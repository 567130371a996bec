using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Runs the tunnel component (<c>cydatra-tun.exe</c>, tun2socks over the Wintun adapter,
    /// next to the program): it creates the "Cydatra" adapter and hands everything that enters
    /// it to the core's local SOCKS port. Its output goes to the tunnel log and, line by line,
    /// to <see cref="OutputLine"/>. Addresses and routes of the adapter belong to
    /// <see cref="NetworkRoutes"/>.
    /// </summary>
    public sealed class TunProcess : IDisposable
    {
        public const string TunExeName = "cydatra-tun.exe";

        /// <summary>Name the tunnel component gives the adapter (Windows numbers a second one "Cydatra 2").</summary>
        public const string AdapterName = "Cydatra";

        /// <summary>Orphan tunnel (left by a killed app instance) keeps the adapter: it is asked
        /// to leave first, then terminated.</summary>
        public const int OrphanGracefulMs = 2000;
        public const int OrphanForceWaitMs = 1500;

        private const long MaxLogBytes = 2621440L;
        private const int RunTailChars = 16000;
        private const int AdapterPollMs = 200;
        private const int DrainWaitMs = 250;
        private const int DisposeGracefulMs = 2000;
        private const int DisposeWaitMs = 5000;
        private const uint CtrlBreakEvent = 1;

        /// <summary>
        /// No byte order mark, and invalid bytes are replaced instead of throwing; the same
        /// encoding decodes the child's output and writes the log.
        /// </summary>
        private static readonly Encoding LogEncoding = new UTF8Encoding(false, false);
        private static readonly object ConsoleSync = new object();
        /// <summary>
        /// Held in a static field so the delegate passed to SetConsoleCtrlHandler is never
        /// collected while Windows may still call it; returning true swallows Ctrl+Break in this
        /// process.
        /// </summary>
        private static readonly ConsoleCtrlHandler IgnoreConsoleCtrl = delegate { return true; };
        private static bool _consoleHandlerInstalled;

        private readonly object _sync = new object();
        private Process _process;
        private RunOutput _run;
        private long _runId;
        private int _ownerEpoch;
        private int _socksPort;
        private bool _stopRequested;
        private int? _lastExitCode;

        private delegate bool ConsoleCtrlHandler(uint ctrlType);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlHandler handler, bool add);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

        /// <summary>Raised on a background thread at any exit; true — we asked for the stop.</summary>
        public event Action<bool> Exited;

        /// <summary>The exit with its run, owner epoch, exit code and this run's output tail.</summary>
        public event Action<ProcessExitSnapshot> ExitedDetailed;

        /// <summary>One output line of the running tunnel component (stdout and stderr alike).</summary>
        public event Action<string> OutputLine;

        /// <summary>Run counter: every Start begins a new run.</summary>
        public long RunId
        {
            get { lock (_sync) return _runId; }
        }

        public bool IsRunning
        {
            get
            {
                lock (_sync) return IsAlive(_process);
            }
        }

        /// <summary>Exit code of the last finished run; null while running or when unknown.</summary>
        public int? LastExitCode
        {
            get { lock (_sync) return _lastExitCode; }
        }

        /// <summary>Connect epoch the current (or last) run was started for.</summary>
        internal int OwnerEpoch
        {
            get { lock (_sync) return _ownerEpoch; }
        }

        /// <summary>Core SOCKS port the current (or last) run forwards to.</summary>
        internal int SocksPort
        {
            get { lock (_sync) return _socksPort; }
        }

        /// <summary>PID of the running process, or null.</summary>
        internal int? Pid
        {
            get
            {
                lock (_sync)
                {
                    if (_process == null) return null;
                    // Id throws once the object has no process behind it; that reads as no PID.
                    try { return _process.Id; }
                    catch (InvalidOperationException) { return null; }
                }
            }
        }

        /// <summary>
        /// Starts the tunnel component. <paramref name="socksPort"/> 0 means the default core port.
        /// Leftovers of ours with the same executable are stopped first: a second copy would
        /// find the adapter taken.
        /// </summary>
        public void Start(string tunExePath, string logPath, int socksPort = 0, int ownerEpoch = 0)
        {
            if (string.IsNullOrEmpty(tunExePath)) throw new ArgumentNullException("tunExePath");
            if (string.IsNullOrEmpty(logPath)) throw new ArgumentNullException("logPath");
            // Zero or a negative port means the default core SOCKS port.
            int port = socksPort > 0 ? socksPort : LocalPortPicker.Default.Socks;

            lock (_sync)
            {
                if (IsAlive(_process)) throw new InvalidOperationException("Tunnel is already running");
            }
            if (!File.Exists(tunExePath)) throw new FileNotFoundException("tunnel component is missing", tunExePath);

            // Outside the lock: the sweep may wait for a polite exit.
            StopOwnedOrphans(tunExePath, OrphanGracefulMs, OrphanForceWaitMs);

            lock (_sync)
            {
                // Checked again because the lock was released during the sweep and another Start
                // may have run.
                if (IsAlive(_process)) throw new InvalidOperationException("Tunnel is already running");
                if (_run != null)
                {
                    // Closes the previous run's output if its exit handler has not; Close does
                    // nothing the second time.
                    _run.Close();
                    _run = null;
                }
                _stopRequested = false;
                _lastExitCode = null;
                // The run id grows even if the start below fails, so every attempt has its own id.
                _runId++;
                _ownerEpoch = ownerEpoch;
                _socksPort = port;

                RunOutput run = new RunOutput(_runId, OpenLog(logPath), RaiseOutputLine);
                Process process = new Process
                {
                    StartInfo = StartInfo(tunExePath, Arguments(port)),
                    EnableRaisingEvents = true
                };
                // Handlers are attached before Start so no exit or output is missed.
                process.OutputDataReceived += run.OnStdout;
                process.ErrorDataReceived += run.OnStderr;
                process.Exited += OnProcessExited;
                try
                {
                    process.Start();
                    // Written before the reads begin, so the header always precedes the run's
                    // output in the log.
                    run.Header("tun_run " + _runId.ToString(CultureInfo.InvariantCulture) +
                        " pid=" + process.Id.ToString(CultureInfo.InvariantCulture) +
                        " socks=" + port.ToString(CultureInfo.InvariantCulture));
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                catch
                {
                    // On failure no process and no run are kept, and the exception reaches the
                    // caller.
                    run.Close();
                    process.Dispose();
                    throw;
                }
                // Published only after a successful start, so IsRunning never sees a half-started
                // process.
                _process = process;
                _run = run;
            }
        }

        /// <summary>
        /// Waits until our adapter is up with an IPv4 binding. False when the process died
        /// first or the time ran out; <paramref name="interfaceIndex"/> is the IPv4 index on success.
        /// </summary>
        public bool WaitForAdapter(int timeoutMs, out int interfaceIndex)
        {
            interfaceIndex = 0;
            Process process;
            lock (_sync) process = _process;
            if (process == null) return false;

            int started = Environment.TickCount;
            while (true)
            {
                string adapterId;
                int found = FindOurAdapter(out adapterId);
                // Liveness is checked after the adapter is found, so an adapter left by a dead
                // process is not taken as this run's.
                if (found > 0 && IsAlive(process))
                {
                    interfaceIndex = found;
                    // Proof of ownership for the cleanup after a crash.
                    LegacyTunOwnership.Remember(adapterId);
                    return true;
                }
                if (!IsAlive(process)) return false;
                // The unchecked difference stays correct when TickCount wraps past int.MaxValue.
                int elapsed = unchecked(Environment.TickCount - started);
                if (elapsed >= timeoutMs) return false;
                // Sleeps at most the time left and at least 1 ms. Example: timeout 1000 with 950
                // elapsed sleeps 50.
                Thread.Sleep(Math.Max(1, Math.Min(AdapterPollMs, timeoutMs - elapsed)));
            }
        }

        /// <summary>The coming exit is ours: it is reported as requested.</summary>
        public void MarkStopping()
        {
            lock (_sync) _stopRequested = true;
        }

        /// <summary>
        /// Asks the tunnel component to leave (it then removes its adapter itself) and waits
        /// <paramref name="gracefulMs"/>; terminates it if it is still there and waits up to
        /// <paramref name="waitMs"/> for the exit.
        /// </summary>
        public void Stop(int gracefulMs, int waitMs)
        {
            Process process;
            lock (_sync)
            {
                process = _process;
                // Set even when there is no process, so a later exit is reported as requested.
                _stopRequested = true;
            }
            if (process == null) return;

            try
            {
                if (process.HasExited) return;
                // A polite exit ends the stop here; the child has then removed its adapter itself.
                if (gracefulMs > 0 && RequestConsoleStop(process, gracefulMs)) return;
                if (!process.HasExited)
                {
                    // Kill gives the child no chance to remove its adapter.
                    process.Kill();
                    process.WaitForExit(Math.Max(0, waitMs));
                }
            }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }

        public void Dispose()
        {
            Stop(DisposeGracefulMs, DisposeWaitMs);
            lock (_sync)
            {
                // A run whose process is still alive keeps its output open for the exit handler.
                if (_run != null && !IsAlive(_process))
                {
                    _run.Close();
                    _run = null;
                }
            }
        }

        /// <summary>Tail of the tunnel log, at most <paramref name="maxChars"/> characters; an
        /// unreadable log gives an empty string.</summary>
        public static string ReadLogTail(string logPath, int maxChars = 16384)
        {
            if (string.IsNullOrEmpty(logPath)) return string.Empty;
            return XrayProcess.ReadLogTail(logPath, maxChars);
        }

        /// <summary>Stops leftover tunnel processes of any copy and cleans up an adapter they
        /// left behind. True when anything changed.</summary>
        public static bool KillOrphans()
        {
            return StopOwnedOrphans((string)null).Changed;
        }

        /// <summary>
        /// Stops leftover tunnel processes of <paramref name="expectedExecutablePath"/> (null —
        /// any copy), then hands back an adapter a dead one left (see
        /// <see cref="LegacyTunOwnership.CleanupOrphaned"/>).
        /// </summary>
        public static TunOrphanStopResult StopOwnedOrphans(string expectedExecutablePath)
        {
            return Sweep(expectedExecutablePath, OrphanGracefulMs, OrphanForceWaitMs, true);
        }

        /// <summary>Stops leftover tunnel processes only, within the given budgets; the adapter
        /// cleanup is not run (<see cref="TunOrphanStopResult.AdapterCleanup"/> stays null).</summary>
        public static TunOrphanStopResult StopOwnedOrphans(string expectedExecutablePath, int gracefulMs, int forceWaitMs)
        {
            return Sweep(expectedExecutablePath, gracefulMs, forceWaitMs, false);
        }

        /// <summary>True when any tunnel process runs, ours or not. An unreadable process list
        /// answers true: the adapter must not be removed under a live process.</summary>
        public static bool AnyTunProcessAlive()
        {
            return OwnedProcessSweep.AnyAlive(TunExeName);
        }

        /// <summary>Every network adapter Windows lists; empty when the listing failed.</summary>
        public static IList<AdapterCandidate> CollectCandidates()
        {
            List<AdapterCandidate> list = new List<AdapterCandidate>();
            NetworkInterface[] nics;
            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException) { return list; }
            catch (PlatformNotSupportedException) { return list; }
            catch (NotSupportedException) { return list; }

            foreach (NetworkInterface nic in nics)
            {
                // One adapter that cannot be read is skipped without losing the rest.
                try
                {
                    list.Add(new AdapterCandidate(nic.Name, nic.Description,
                        nic.NetworkInterfaceType, nic.OperationalStatus));
                }
                catch (NetworkInformationException) { }
                catch (PlatformNotSupportedException) { }
                catch (NotSupportedException) { }
            }
            return list;
        }

        /// <summary>Our adapter's shape: the brand name (or its Windows-numbered copy) on a
        /// Wintun adapter or one that the tunnel component described with our brand.</summary>
        public static bool LooksLikeOurAdapter(string name, string description, string brand)
        {
            // The name is required first; a Wintun description alone never makes an adapter ours.
            if (!IsOwnedAdapterName(name, brand)) return false;
            if (IsWintunDescription(description)) return true;
            string text = (description ?? string.Empty).Trim();
            // A non-Wintun adapter counts only when described with our brand or as tun2socks.
            return text.StartsWith(brand, StringComparison.OrdinalIgnoreCase)
                || text.IndexOf("tun2socks", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>"Cydatra", or Windows' numbered copy of it: "Cydatra 2", "Cydatra #2".</summary>
        public static bool IsOwnedAdapterName(string name, string brand)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(brand)) return false;
            string text = name.Trim();
            if (string.Equals(text, brand, StringComparison.OrdinalIgnoreCase)) return true;
            if (!text.StartsWith(brand, StringComparison.OrdinalIgnoreCase)) return false;

            string rest = text.Substring(brand.Length);
            // " #" is tested before " " because both begin with a space.
            if (rest.StartsWith(" #", StringComparison.Ordinal)) rest = rest.Substring(2);
            else if (rest.StartsWith(" ", StringComparison.Ordinal)) rest = rest.Substring(1);
            else return false;
            // One to three digits after the separator. Example: "Cydatra 2" and "Cydatra #12"
            // match; "Cydatra2", "Cydatra #" and "Cydatra 1234" do not.
            if (rest.Length == 0 || rest.Length > 3) return false;
            foreach (char c in rest)
            {
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>Whether Windows describes the adapter as a Wintun one.</summary>
        public static bool IsWintunDescription(string description)
        {
            return !string.IsNullOrEmpty(description)
                && description.IndexOf("wintun", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>One adapter of the Windows inventory.</summary>
        public sealed class AdapterCandidate
        {
            public AdapterCandidate(string name, string description, NetworkInterfaceType type, OperationalStatus status)
            {
                Name = name ?? string.Empty;
                Description = description ?? string.Empty;
                Type = type;
                Status = status;
            }

            public string Name { get; private set; }
            public string Description { get; private set; }
            public NetworkInterfaceType Type { get; private set; }
            public OperationalStatus Status { get; private set; }
        }

        private static TunOrphanStopResult Sweep(string expectedExecutablePath, int gracefulMs,
            int forceWaitMs, bool cleanupAdapter)
        {
            TunOrphanStopResult result = new TunOrphanStopResult();
            OwnedProcessSweep.StopInto(result, TunExeName, expectedExecutablePath, null,
                forceWaitMs, gracefulMs, RequestConsoleStop);
            string fallback = string.Empty;
            if (result.InventoryFailed)
            {
                // Without an inventory only the image name is left to go by.
                result.NameFallbackKilled = XrayProcess.KillByImageName(TunExeName);
                fallback = " fallback=name killed=" + (result.NameFallbackKilled ? "yes" : "no");
            }

            if (cleanupAdapter)
            {
                try
                {
                    // Current liveness is passed so an adapter is not removed under a live tunnel
                    // process; an unreadable process list counts as alive.
                    result.AdapterCleanup = LegacyTunOwnership.CleanupOrphaned(AnyTunProcessAlive());
                }
                catch (Exception ex)
                {
                    // A failed cleanup is logged and leaves AdapterCleanup null; the sweep still
                    // returns its result.
                    CoreLog.Write("tun_adapter_cleanup_fail " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            CoreLog.Write("tun_orphan_cleanup " + result.Summary() + fallback);
            return result;
        }

        /// <summary>
        /// Polite stop of a console child: attach to its (hidden) console and send Ctrl+Break,
        /// which the tunnel component takes as an interrupt and answers by removing its adapter
        /// and leaving. Our own process ignores the event through a handler that stays
        /// installed. True when the process left within <paramref name="waitMs"/>.
        /// </summary>
        private static bool RequestConsoleStop(Process process, int waitMs)
        {
            // A process can be attached to only one console at a time, so attach, signal and free
            // are serialized across all callers.
            lock (ConsoleSync)
            {
                try
                {
                    if (process.HasExited) return true;
                    if (!_consoleHandlerInstalled)
                    {
                        // Without the handler the Ctrl+Break would reach this process too, so no
                        // event is sent if it cannot be installed.
                        if (!SetConsoleCtrlHandler(IgnoreConsoleCtrl, true)) return false;
                        _consoleHandlerInstalled = true;
                    }
                    if (!AttachConsole((uint)process.Id)) return false;
                    try
                    {
                        // Process group 0 sends the event to every process on the attached
                        // console, this one included; the ignoring handler installed above keeps
                        // it from ending us.
                        if (!GenerateConsoleCtrlEvent(CtrlBreakEvent, 0)) return false;
                        // The wait happens while attached and under the lock, so concurrent polite
                        // stops queue behind each other for up to waitMs each.
                        return process.WaitForExit(Math.Max(0, waitMs));
                    }
                    finally
                    {
                        // Detach even when signalling fails, or the next AttachConsole would fail
                        // because this process is still attached.
                        FreeConsole();
                    }
                }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
                catch (InvalidOperationException) { return false; }
                catch (Win32Exception) { return false; }
            }
        }

        private static int FindOurAdapter(out string adapterId)
        {
            adapterId = null;
            NetworkInterface[] nics;
            try
            {
                nics = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException) { return 0; }
            catch (PlatformNotSupportedException) { return 0; }

            foreach (NetworkInterface nic in nics)
            {
                try
                {
                    if (!LooksLikeOurAdapter(nic.Name, nic.Description, AdapterName)) continue;
                    // Only an adapter that is up and has an IPv4 index counts; the first match
                    // wins.
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    int index = NetworkRoutes.GetIpv4Index(nic);
                    if (index <= 0) continue;
                    // This Id is what WaitForAdapter remembers as proof of ownership.
                    adapterId = nic.Id;
                    return index;
                }
                catch (NetworkInformationException) { }
                catch (PlatformNotSupportedException) { }
            }
            return 0;
        }

        private static string Arguments(int socksPort)
        {
            return "-device tun://" + AdapterName +
                " -proxy socks5://127.0.0.1:" + socksPort.ToString(CultureInfo.InvariantCulture) +
                " -loglevel info";
        }

        private static ProcessStartInfo StartInfo(string exePath, string arguments)
        {
            return new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = LogEncoding,
                StandardErrorEncoding = LogEncoding
            };
        }

        /// <summary>Opens the log for appending; a log over the bound is moved aside to
        /// <c>.1</c> first. A log that cannot be opened leaves the run without one.</summary>
        private static StreamWriter OpenLog(string logPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                FileInfo info = new FileInfo(logPath);
                // Rotation happens only when a run opens the log; an earlier .1 is replaced, so at
                // most one old log is kept. MaxLogBytes 2621440 is 2.5 MiB.
                if (info.Exists && info.Length > MaxLogBytes)
                {
                    string previous = logPath + ".1";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(logPath, previous);
                }
                // Shared for read, write and delete so the log tail can be read, and the file
                // moved, while a run writes; AutoFlush keeps the file current for those readers.
                FileStream stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                return new StreamWriter(stream, LogEncoding) { AutoFlush = true };
            }
            catch (IOException ex) { CoreLog.Write("tun_log_open_fail " + ex.GetType().Name + ": " + ex.Message); }
            catch (UnauthorizedAccessException ex) { CoreLog.Write("tun_log_open_fail " + ex.GetType().Name + ": " + ex.Message); }
            catch (System.Security.SecurityException ex) { CoreLog.Write("tun_log_open_fail " + ex.GetType().Name + ": " + ex.Message); }
            // A null writer is allowed: the run then keeps only the tail and the sink.
            return null;
        }

        private static bool IsAlive(Process process)
        {
            if (process == null) return false;
            try
            {
                // A state that cannot be read counts as alive, so Start refuses instead of
                // launching a second copy; a Process with no process behind it counts as dead.
                return !process.HasExited;
            }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return true; }
        }

        private void RaiseOutputLine(string line)
        {
            Action<string> handler = OutputLine;
            if (handler == null) return;
            // A throwing subscriber must not stop the output reader.
            try { handler(line); }
            catch (Exception) { }
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            RunOutput run;
            ProcessExitSnapshot snapshot;
            bool requested;
            lock (_sync)
            {
                // A late exit of an earlier run is not this run's business.
                if (!ReferenceEquals(sender, _process)) return;
                // ExitCode throws when it is not available; the code is then unknown.
                try { _lastExitCode = ((Process)sender).ExitCode; }
                catch (InvalidOperationException) { _lastExitCode = null; }
                requested = _stopRequested;
                run = _run;
                // Built under the lock so run id, epoch and stop flag belong to this run even if
                // Start changes them right after; the tail is added once the output is drained.
                snapshot = new ProcessExitSnapshot(_runId, _ownerEpoch, requested, _lastExitCode, null);
                // Cleared before the drain so IsRunning turns false at once and a new Start may
                // begin while this run's output is still finishing.
                _process = null;
            }

            string tail = string.Empty;
            if (run != null)
            {
                // Output events can still arrive after the exit; waiting lets the last lines reach
                // the tail and the log before the footer.
                bool drained = run.WaitDrained(DrainWaitMs);
                run.Footer("tun_exit run=" + snapshot.RunId.ToString(CultureInfo.InvariantCulture) +
                    " code=" + (snapshot.ExitCode.HasValue ? snapshot.ExitCode.Value.ToString(CultureInfo.InvariantCulture) : "?") +
                    " requested=" + (requested ? "yes" : "no"));
                // A drain that did not finish in time leaves a marker at the end of the tail, so a
                // reader knows lines may be missing.
                tail = run.Tail(RunTailChars) + (drained ? string.Empty : "\ntun_tail_truncated drain_pending=1\n");
                run.Close();
                lock (_sync)
                {
                    // A new Start may already have put its own run here; only ours is cleared.
                    if (ReferenceEquals(_run, run)) _run = null;
                }
            }
            try { ((Process)sender).Dispose(); }
            catch (InvalidOperationException) { }

            snapshot = new ProcessExitSnapshot(snapshot.RunId, snapshot.OwnerEpoch, snapshot.Requested, snapshot.ExitCode, tail);
            Action<ProcessExitSnapshot> detailed = ExitedDetailed;
            // ExitedDetailed is raised before Exited, both on this background thread.
            if (detailed != null) detailed(snapshot);
            Action<bool> handler = Exited;
            if (handler != null) handler(requested);
        }

        /// <summary>Output of one run: the log file, a bounded in-memory tail and the line sink.</summary>
        private sealed class RunOutput
        {
            private readonly object _sync = new object();
            private readonly long _runId;
            private readonly Action<string> _sink;
            private readonly ManualResetEvent _stdoutDone = new ManualResetEvent(false);
            private readonly ManualResetEvent _stderrDone = new ManualResetEvent(false);
            private readonly StringBuilder _tail = new StringBuilder();
            private StreamWriter _log;
            private long _written;
            private bool _truncated;
            private bool _closed;

            public RunOutput(long runId, StreamWriter log, Action<string> sink)
            {
                _runId = runId;
                _log = log;
                _sink = sink;
            }

            public void OnStdout(object sender, DataReceivedEventArgs e)
            {
                Receive(e.Data, _stdoutDone);
            }

            public void OnStderr(object sender, DataReceivedEventArgs e)
            {
                Receive(e.Data, _stderrDone);
            }

            public void Header(string text)
            {
                WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text);
            }

            public void Footer(string text)
            {
                Header(text);
            }

            public bool WaitDrained(int waitMs)
            {
                try
                {
                    // The waits run one after the other, so the drain can take up to twice waitMs:
                    // 500 ms with DrainWaitMs.
                    bool stdout = _stdoutDone.WaitOne(waitMs);
                    bool stderr = _stderrDone.WaitOne(waitMs);
                    return stdout && stderr;
                }
                catch (ObjectDisposedException) { return true; }
            }

            public string Tail(int maxChars)
            {
                lock (_sync)
                {
                    string text = _tail.ToString();
                    return text.Length <= maxChars ? text : text.Substring(text.Length - maxChars);
                }
            }

            public void Close()
            {
                lock (_sync)
                {
                    if (_closed) return;
                    _closed = true;
                    if (_log != null)
                    {
                        try { _log.Dispose(); }
                        catch (IOException) { }
                        _log = null;
                    }
                }
            }

            private void Receive(string line, ManualResetEvent done)
            {
                // Null data marks the end of that stream and releases WaitDrained.
                if (line == null)
                {
                    try { done.Set(); }
                    catch (ObjectDisposedException) { }
                    return;
                }
                lock (_sync)
                {
                    // After Close a line is dropped from the tail, the log and the sink alike.
                    if (_closed) return;
                    _tail.Append(line).Append('\n');
                    // Keep twice the snapshot size so trimming happens rarely.
                    if (_tail.Length > RunTailChars * 2) _tail.Remove(0, _tail.Length - RunTailChars);
                }
                WriteLog(line);
                // The sink runs outside the lock, so a slow subscriber does not hold up the other
                // stream's lines at the lock.
                if (_sink != null) _sink(line);
            }

            private void WriteLog(string line)
            {
                lock (_sync)
                {
                    if (_closed || _log == null || _truncated) return;
                    try
                    {
                        // The bound is checked before each line, so the last line written may pass
                        // MaxLogBytes; after that one truncation marker is written and the log
                        // stays silent for the rest of the run.
                        if (_written > MaxLogBytes)
                        {
                            _truncated = true;
                            _log.WriteLine("tun_log_truncated run=" + _runId.ToString(CultureInfo.InvariantCulture));
                            return;
                        }
                        _log.WriteLine(line);
                        // Counts the UTF-8 bytes of the line plus two for the CRLF line end.
                        _written += LogEncoding.GetByteCount(line) + 2;
                    }
                    catch (IOException) { _truncated = true; }
                    catch (ObjectDisposedException) { _truncated = true; }
                }
            }
        }
    }
}
