/*
 * Runs the core executable as a child process with redirected output. It pumps stdout and stderr
 * into a shared bounded log file and into a per-run memory buffer, and tags each output line and
 * exit report with a run id so callers can tell runs apart. Start increments the run id, makes
 * sure the previous run's pumps have finished, sweeps orphaned core processes, records the current
 * log length and then launches. OnProcessExited publishes a snapshot only for the process that is
 * still current. Static helpers read log tails within a character limit, repair lines written in
 * the legacy code page, and kill leftovers by image name. Mutable instance fields are read and
 * written under one lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Cydatra.Core
{
    /// <summary>Управляет жизненным циклом xray и дописывает его вывод в лог прокси.
    /// Новый процесс не стартует, пока предыдущий не выйдет и все его трубы не сольются.</summary>
    public sealed class XrayProcess : IDisposable
    {
        public const string CoreExeName = "cydatra-core7.exe";
        /// <summary>
        /// Upper bound on UTF-8 bytes per character, used to turn a character limit into a byte
        /// window; for example, 16384 characters become a seek of 65536 bytes back from the end in
        /// ReadLogTail.
        /// </summary>
        private const int MaxBytesPerChar = 4;

        /// <summary>
        /// The current child process. It is published before the process starts so that the exit
        /// handler can match its sender by reference, and it is cleared once that exit is handled.
        /// </summary>
        private Process _process;
        private BoundedLogWriter _log;
        /// <summary>
        /// Stdout and stderr copiers of the latest run. Start must see both finish, or dispose them
        /// and then see them finish, before it launches another process.
        /// </summary>
        private NativeLogPump _stdoutPump, _stderrPump;
        /// <summary>
        /// Memory copy of the latest run's output. It is only replaced by the next Start, so it
        /// stays readable after exit for ReadRunLogTail and the exit snapshot.
        /// </summary>
        private BoundedRunLogBuffer _runBuffer;
        /// <summary>
        /// Set by Stop or MarkStopping and reset by Start; the exit handler copies it into the
        /// snapshot and passes it to Exited.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Incremented at the start of every Start call, including one that later throws; the
        /// pumps' output lines and the exit snapshot carry this value.
        /// </summary>
        private long _runId;
        /// <summary>
        /// Caller-supplied value stored by Start and returned unchanged in the exit snapshot.
        /// </summary>
        private int _ownerEpoch;
        /// <summary>
        /// Cleared by Start and set when the exit is handled; it stays null when the exit code
        /// cannot be read.
        /// </summary>
        private int? _lastExitCode;
        private string _runLogPath;
        /// <summary>
        /// Log length in bytes when the current run started, so reads can skip earlier runs. It is
        /// -1 before any start or when the length could not be read.
        /// </summary>
        private long _runLogOffset = -1;
        private readonly object _sync = new object();
        /// <summary>
        /// UTF-8 without a byte-order mark that substitutes invalid bytes instead of throwing; it
        /// decodes the child's streams and is used to read the log.
        /// </summary>
        public static readonly Encoding LogEncoding =
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);
        /// <summary>
        /// When this code page equals UTF-8's, RepairLegacyLog returns its input unchanged.
        /// </summary>
        private static readonly Encoding LegacyOutputEncoding = Encoding.Default;

        /// <summary>Вызывается в фоновой нити при любом выходе; true — останов попросили мы сами.</summary>
        public event Action<bool> Exited;
        /// <summary>Явная причина выхода. RunId нужен оболочке, чтобы не спутать старый вскрытый pipe с новым.</summary>
        public event Action<ProcessExitSnapshot> ExitedDetailed;

        /// <summary>Вызывается из непрерывного приёмника, запущенного вместе с конкретным процессом.</summary>
        public event Action<long, string> OutputLine;

        public long RunId
        { get { lock (_sync) return _runId; } }

        public bool IsRunning
        { get { lock (_sync) return _process != null && !_process.HasExited; } }

        public int? LastExitCode
        { get { lock (_sync) return _lastExitCode; } }

        /// <summary>PID текущего процесса или null.</summary>
        public int? Pid
        {
            // Reading Id can throw InvalidOperationException; that case is reported as null, like
            // having no process.
            get
            {
                lock (_sync)
                {
                    if (_process == null) return null;
                    try { return _process.Id; }
                    catch (InvalidOperationException) { return null; }
                }
            }
        }

        /// <summary>
        /// Launches the core with run -c and the quoted config path, and throws if the previous
        /// process is still alive. A process that has exited but whose exit is not yet handled does
        /// not block a new start. On a launch failure the new pumps are disposed and _process is
        /// cleared before the exception is rethrown.
        /// </summary>
        public void Start(string coreExePath, string configPath, string coreLogPath, int ownerEpoch = 0)
        {
            lock (_sync)
            {
                if (_process != null && !_process.HasExited)
                    throw new InvalidOperationException("Core is already running");
                _stopRequested = false;
                _lastExitCode = null;
                // The run id is incremented before the pump checks, so a start that throws still
                // consumes an id and late output from the old run keeps its older id.
                _runId++;
                _ownerEpoch = ownerEpoch;
                // Each old pump gets 250 ms; if it has not finished, it is disposed and given
                // another 250 ms. If it still has not finished, the start fails with IOException
                // so the old pump is not left writing next to the new one.
                if (_stdoutPump != null)
                { if (!_stdoutPump.Wait(250)) _stdoutPump.Dispose(); if (!_stdoutPump.Wait(250)) throw new IOException("Previous core stdout pipe has not stopped"); _stdoutPump = null; }
                if (_stderrPump != null)
                { if (!_stderrPump.Wait(250)) _stderrPump.Dispose(); if (!_stderrPump.Wait(250)) throw new IOException("Previous core stderr pipe has not stopped"); _stderrPump = null; }

                // Orphaned core holds the TUN adapter and routes; new start would leak and fight it.
                StopOwnedOrphans(coreExePath);

                // Recorded before launch so that ReadRunLogTail and ReadLogFrom callers can start
                // at this run's first byte.
                _runLogOffset = LogLength(coreLogPath);
                _runLogPath = coreLogPath;
                // 2621440 bytes is 2.5 MiB.
                _log = BoundedLogWriter.Shared(coreLogPath, 2621440L, 3);
                // A new buffer per run, also kept in a local so the observers keep writing to this
                // run's buffer after a later Start replaces the field.
                BoundedRunLogBuffer runBuffer = _runBuffer = new BoundedRunLogBuffer();
                try
                {
                    // The quotes keep a config path that contains spaces as a single argument.
                    var process = new Process { StartInfo = RedirectedStartInfo(coreExePath, $"run -c \"{configPath}\""), EnableRaisingEvents = true };
                    // With EnableRaisingEvents set, the exit is delivered to OnProcessExited on a
                    // thread-pool thread.
                    process.Exited += OnProcessExited;
                    // Assigned before Start so an immediate exit finds its sender equal to
                    // _process. The handler waits for the lock, so it sees the assignment.
                    _process = process;
                    process.Start();
                    // Captured once so every line from these pumps carries this run's id even
                    // after _runId moves on.
                    long currentRun = _runId;
                    // Each stream gets its own line splitter so partial lines from stdout and
                    // stderr are not joined, while both streams feed the same run buffer and log.
                    _stdoutPump = new NativeLogPump(
                        process.StandardOutput.BaseStream,
                        _log,
                        OutputObserver(runBuffer, new CoreOutputLineSplitter(), currentRun, RaiseOutputLine));
                    _stderrPump = new NativeLogPump(
                        process.StandardError.BaseStream,
                        _log,
                        OutputObserver(runBuffer, new CoreOutputLineSplitter(), currentRun, RaiseOutputLine));
                    _stdoutPump.Start();
                    _stderrPump.Start();
                }
                catch
                {
                    // Cleanup on failure: pumps created before the error are disposed, and
                    // _process is cleared so IsRunning, Pid and Stop see no process; the
                    // incremented run id is kept.
                    _stdoutPump?.Dispose();
                    _stderrPump?.Dispose();
                    _process = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Lets a caller mark an upcoming exit as requested without killing the process, so that
        /// exit reports Requested as true.
        /// </summary>
        public void MarkStopping()
        {
            lock (_sync) _stopRequested = true;
        }

        /// <summary>
        /// Takes the process under the lock but kills it and waits outside the lock, because
        /// OnProcessExited needs the same lock to handle the exit. It returns at once when no
        /// process is current, the wait is bounded by waitMs and its result is ignored, and
        /// InvalidOperationException from a process that is already gone is swallowed.
        /// </summary>
        public void Stop(int waitMs = 5000)
        {
            Process process;

            lock (_sync)
            {
                process = _process;
                // Set even when there is no process; the next Start resets it.
                _stopRequested = true;
            }

            if (process == null) return;

            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(waitMs);
                }
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>Orphan xray (left by a killed app instance) would hold the port/TUN for a new start.</summary>
        public const int OrphanForceWaitMs = 1500;

        /// <summary>
        /// Sweeps with no expected path and reports only whether anything changed.
        /// </summary>
        public static bool KillOrphans()
        {
            return StopOwnedOrphans((string)null).Changed;
        }

        /// <summary>Stops leftover processes with our image name through the owned-process sweep for
        /// <paramref name="expectedExecutablePath"/>; kills by image name only when the inventory failed.</summary>
        public static OwnedProcessStopResult StopOwnedOrphans(string expectedExecutablePath)
        {
            return StopOwnedOrphans(expectedExecutablePath, OrphanForceWaitMs);
        }

        /// <summary>
        /// Runs the owned-process sweep for the core image name. It kills by name through taskkill
        /// only when the inventory failed, and writes one core_orphan_cleanup log line with the
        /// sweep summary and, after a fallback, whether the name kill succeeded.
        /// </summary>
        public static OwnedProcessStopResult StopOwnedOrphans(string expectedExecutablePath, int forceWaitMs)
        {
            OwnedProcessStopResult result = new OwnedProcessStopResult();
            OwnedProcessSweep.StopInto(result, CoreExeName, expectedExecutablePath, sessionScope: null, forceWaitMs);
            string fallback = string.Empty;
            if (result.InventoryFailed)
            {
                // Fallback only when the process inventory failed.
                result.NameFallbackKilled = KillByImageName(CoreExeName);
                fallback = " fallback=name killed=" + (result.NameFallbackKilled ? "yes" : "no");
            }

            CoreLog.Write("core_orphan_cleanup " + result.Summary() + fallback);
            return result;
        }

        /// <summary>
        /// Runs taskkill /F /IM for the image name and returns true only when it exits with code 0
        /// within 5000 ms. Null or empty names, and names containing a quote or backslash that
        /// would break the quoted argument, return false without running anything. A failure to
        /// start taskkill also gives false.
        /// </summary>
        public static bool KillByImageName(string imageName)
        {
            if (string.IsNullOrEmpty(imageName) || imageName.IndexOfAny(new[] { '"', '\\' }) >= 0) return false;
            try
            {
                using (var process = new Process())
                {
                    // Prefer the system directory over PATH to resolve taskkill.
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = SystemTool("taskkill.exe"),
                        Arguments = "/F /IM \"" + imageName + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    // Both redirected streams are read asynchronously and discarded so a full pipe
                    // cannot hold taskkill back from exiting.
                    process.OutputDataReceived += DiscardLine;
                    process.ErrorDataReceived += DiscardLine;
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // On timeout taskkill itself is killed and the result is false.
                    if (!process.WaitForExit(5000))
                    {
                        try { process.Kill(); }
                        catch (InvalidOperationException) { }

                        return false;
                    }

                    return process.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (IOException) { return false; }
        }

        private static void DiscardLine(object sender, DataReceivedEventArgs e) { }

        /// <summary>
        /// Returns the full path under the system directory when the tool exists there; otherwise,
        /// or on any exception, it returns the bare name for the usual lookup.
        /// </summary>
        private static string SystemTool(string executable)
        {
            try
            {
                string path = Path.Combine(Environment.SystemDirectory, executable);
                return File.Exists(path) ? path : executable;
            }
            catch (Exception) { return executable; }
        }

        /// <summary>Хвост журнала xray для экрана отладки, не больше maxChars символов. Битый журнал
        /// не должен ломать открытие страницы, поэтому любой сбой чтения даёт пустую строку.</summary>
        public static string ReadLogTail(string coreLogPath, int maxChars = 16384)
        {
            try
            {
                if (maxChars <= 0) return string.Empty;
                if (!File.Exists(coreLogPath)) return string.Empty;
                // The multiplication is done in long so a large maxChars cannot overflow.
                long maxBytes = maxChars * (long)MaxBytesPerChar;
                using (var stream = new FileStream(coreLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bool tail = stream.Length > maxBytes;
                    // A seek into the middle of the file can land inside a line or a multi-byte
                    // character, so the first partial line is dropped below.
                    if (tail) stream.Seek(-maxBytes, SeekOrigin.End);
                    using (var reader = new StreamReader(stream, LogEncoding))
                    {
                        string text = ReadTextBounded(reader, maxChars);
                        if (tail)
                        {
                            int newline = text.IndexOf('\n');
                            if (newline >= 0 && newline + 1 < text.Length)
                                text = text.Substring(newline + 1);
                        }

                        // Legacy lines are converted before the final cut, because conversion
                        // shortens text; the result is then cut to its last maxChars characters.
                        text = RepairLegacyLog(text);
                        return text.Length <= maxChars ? text : text.Substring(text.Length - maxChars);
                    }
                }
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
            catch (System.Security.SecurityException) { return string.Empty; }
        }

        /// <summary>Хвост журнала текущего запуска. Истории старых запусков здесь быть не должно.
        /// null — с этим процессом запуска журнала не нашлось; тогда вызывающий берёт журнал прокси.</summary>
        public string ReadRunLogTail(int maxChars = 16384)
        {
            BoundedRunLogBuffer memory; long offset; string path;
            lock (_sync)
            { memory = _runBuffer; offset = _runLogOffset; path = _runLogPath; }
            // Whenever a run buffer exists, even after the process has exited, its contents are
            // returned instead of the file.
            if (memory != null) return memory.Snapshot(maxChars);
            lock (_sync)
            { offset = _runLogOffset; path = _runLogPath; }
            // Returns null when no run offset or path is known, so the caller falls back; a path
            // that exists in the fields but not on disk gives an empty string instead.
            if (offset < 0 || string.IsNullOrEmpty(path) || maxChars <= 0) return null;
            try
            {
                if (!File.Exists(path)) return string.Empty;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // An offset beyond the current length means the file is now shorter than when
                    // the run started, so reading starts from byte 0.
                    if (offset > stream.Length) offset = 0;
                    stream.Seek(offset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, LogEncoding))
                    {
                        string text = ReadTextBounded(reader, maxChars);
                        // Keeps the last maxChars characters; no legacy repair or partial-line
                        // trim is applied here.
                        return text.Length <= maxChars ? text : text.Substring(text.Length - maxChars);
                    }
                }
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
            catch (System.Security.SecurityException) { return string.Empty; }
        }

        /// <summary>Текущий конец журнала, -1 если его нельзя прочитать.</summary>
        public static long LogLength(string coreLogPath)
        {
            try
            {
                // A null or empty path gives -1, and a missing file counts as length 0.
                if (string.IsNullOrEmpty(coreLogPath)) return -1;
                var info = new FileInfo(coreLogPath);
                return info.Exists ? info.Length : 0;
            }
            catch (IOException) { return -1; }
            catch (UnauthorizedAccessException) { return -1; }
            catch (System.Security.SecurityException) { return -1; }
        }

        /// <summary>Текст с байта offset до конца, не больше maxChars символов, последние. NoTunnel
        /// смотрит только на свежий вывод xray: хвост прошлой сессии не должен считаться правдой.
        /// offset -1 — отчёта нет, берётся полный хвост.</summary>
        public static string ReadLogFrom(string coreLogPath, long offset, int maxChars)
        {
            // Offset -1 delegates to ReadLogTail, which also applies legacy repair and drops the
            // first partial line.
            if (offset < 0) return ReadLogTail(coreLogPath, maxChars);
            if (string.IsNullOrEmpty(coreLogPath) || maxChars <= 0) return string.Empty;
            try
            {
                if (!File.Exists(coreLogPath)) return string.Empty;
                using (var stream = new FileStream(coreLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // An offset past the end restarts at 0.
                    if (offset > stream.Length) offset = 0;
                    // The byte window is 4 bytes per character, capped at 2097152 (2 MiB); for
                    // example, 1000 characters give 4000 bytes, and the cap applies from 524289
                    // characters on.
                    long byteLimit = Math.Min(2097152L, maxChars * 4L);
                    // When more than the window follows the offset, only the final window is read
                    // and a truncation marker is added at the end.
                    bool tail = stream.Length - offset > byteLimit;
                    stream.Seek(tail ? stream.Length - byteLimit : offset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, LogEncoding))
                    {
                        string text = ReadTextBounded(reader, maxChars);
                        // The marker is 32 characters and is counted inside maxChars: with 100, at
                        // most 68 log characters come before it. Below 32, the log part is empty
                        // and the marker itself is cut to maxChars.
                        int reserve = Math.Max(0, maxChars - (tail ? "\ncore_tail_truncated read_cap=1\n".Length : 0));
                        return (text.Length <= reserve ? text : text.Substring(text.Length - reserve))
                            + (tail ? "\ncore_tail_truncated read_cap=1\n".Substring(0, Math.Min("\ncore_tail_truncated read_cap=1\n".Length, maxChars)) : string.Empty);
                    }
                }
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
            catch (System.Security.SecurityException) { return string.Empty; }
        }

        /// <summary>UTF-8 reader bounded by decoded characters; it never decodes an arbitrary whole line.</summary>
        private static string ReadTextBounded(StreamReader reader, int maxChars)
        {
            // The loop limit is maxChars times 4 characters, at least 1 and at most 2097152, read
            // in chunks of at most 8192; callers cut the result down to maxChars themselves.
            int maxBytes = (int)Math.Min(2097152L, Math.Max(1L, maxChars * 4L));
            var buffer = new char[Math.Min(8192, maxBytes)]; var text = new StringBuilder();
            while (text.Length < maxBytes)
            { int read = reader.Read(buffer, 0, Math.Min(buffer.Length, maxBytes - text.Length)); if (read == 0) break; text.Append(buffer, 0, read); }
            return text.ToString();
        }

        /// <summary>
        /// Start settings for a hidden child, run from its own directory, with both output streams
        /// redirected and decoded as LogEncoding. Redirection requires UseShellExecute to be false.
        /// </summary>
        public static ProcessStartInfo RedirectedStartInfo(string exePath, string arguments)
        {
            return new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = LogEncoding,
                StandardErrorEncoding = LogEncoding
            };
        }

        /// <summary>
        /// Splits the text on newline characters and handles each line on its own, so a line that
        /// cannot be converted does not keep the others from converting; the newlines are put back
        /// unchanged. Null, empty or pure-ASCII text, or a legacy encoding equal to UTF-8, returns
        /// the input as is.
        /// </summary>
        public static string RepairLegacyLog(string text)
        {
            if (string.IsNullOrEmpty(text) || LegacyOutputEncoding.CodePage == LogEncoding.CodePage)
                return text;
            if (IsPlainAscii(text)) return text;
            var result = new StringBuilder(text.Length);
            int start = 0;
            while (true)
            {
                int newline = text.IndexOf('\n', start);
                int end = newline < 0 ? text.Length : newline;
                result.Append(RepairLine(text.Substring(start, end - start)));
                if (newline < 0) break;
                result.Append('\n');
                start = newline + 1;
            }
            return result.ToString();
        }

        /// <summary>
        /// Re-reads a line that was decoded through the legacy code page as the UTF-8 it really
        /// holds, by converting it back to legacy bytes and decoding those bytes as UTF-8. Any
        /// check that fails returns the line exactly as read.
        /// </summary>
        private static string RepairLine(string line)
        {
            if (line.Length == 0 || IsPlainAscii(line)) return line;
            byte[] bytes;
            try
            {
                // Only lines that round-trip through the ANSI code page and decode as valid UTF-8 are repaired.
                bytes = LegacyOutputEncoding.GetBytes(line);
                if (!string.Equals(LegacyOutputEncoding.GetString(bytes), line, StringComparison.Ordinal))
                    return line;
            }
            catch (ArgumentException) { return line; }
            if (!IsValidUtf8(bytes)) return line;

            string repaired = LogEncoding.GetString(bytes);
            // The repair must remove at least 2 characters. For example, two 2-byte UTF-8
            // characters shown as 4 legacy characters become 2, a drop of 2, so the line is
            // repaired; a single such character drops by only 1 and the line is left as read.
            if (line.Length - repaired.Length < 2) return line;
            for (int i = 0; i < repaired.Length; i++)
            {
                char ch = repaired[i];
                // A replacement character or a C1 control (U+0080 to U+009F) in the result is
                // taken as a sign the bytes were not UTF-8 text, so the original line is kept.
                if (ch == '\uFFFD' || (ch >= '\u0080' && ch <= '\u009F')) return line;
            }
            return repaired;
        }

        private static bool IsPlainAscii(string text)
        {
            for (int i = 0; i < text.Length; i++) if (text[i] > 127) return false;
            return true;
        }

        /// <summary>
        /// Strict UTF-8 check. Lead bytes C2–DF, E0–EF and F0–F4 start 2-, 3- and 4-byte sequences,
        /// while C0, C1, F5–FF and stray continuation bytes fail. Overlong forms, values above
        /// U+10FFFF and surrogates D800–DFFF are rejected; for example, E2 82 AC decodes to 0x20AC,
        /// which is at least 0x800, so it passes.
        /// </summary>
        private static bool IsValidUtf8(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length;)
            {
                int first = bytes[i]; int extra, value, minimum;
                if (first < 0x80) { i++; continue; }
                if (first >= 0xC2 && first <= 0xDF) { extra = 1; value = first & 31; minimum = 0x80; }
                else if (first >= 0xE0 && first <= 0xEF) { extra = 2; value = first & 15; minimum = 0x800; }
                else if (first >= 0xF0 && first <= 0xF4) { extra = 3; value = first & 7; minimum = 0x10000; }
                else return false;
                // The last byte a sequence needs is at i+extra, so a sequence cut off by the end
                // of the array fails.
                if (i + extra >= bytes.Length) return false;
                for (int offset = 1; offset <= extra; offset++)
                {
                    int continuation = bytes[i + offset];
                    if ((continuation & 0xC0) != 0x80) return false;
                    value = (value << 6) | (continuation & 63);
                }
                if (value < minimum || value > 0x10FFFF || (value >= 0xD800 && value <= 0xDFFF)) return false;
                i += extra + 1;
            }
            return true;
        }

        /// <summary>Feeds the run buffer and passes split output lines to the sink; sink failures are swallowed.</summary>
        internal static Action<byte[], int> OutputObserver(BoundedRunLogBuffer runBuffer, CoreOutputLineSplitter splitter, long runId, Action<long, string> sink)
        {
            return (bytes, count) =>
            {
                if (runBuffer != null) runBuffer.Add(bytes, count);
                if (sink == null) return;
                // Each line is delivered separately, so a throwing sink call loses only that line
                // and the exception does not reach the pump.
                foreach (string line in splitter.Add(bytes, count))
                    try { sink(runId, line); } catch (Exception) { }
            };
        }

        /// <summary>
        /// The event is read once into a local so that a concurrent unsubscribe cannot empty it
        /// between the null check and the call.
        /// </summary>
        private void RaiseOutputLine(long runId, string line)
        {
            var handler = OutputLine;
            if (handler != null) handler(runId, line);
        }

        /// <summary>
        /// Under the lock the handler ignores senders other than the current process, records the
        /// exit code, snapshots the run id, epoch and stop flag, and clears _process. Outside the
        /// lock it waits for the pumps to drain, attaches up to 16000 characters of the run buffer,
        /// and adds a drain_pending marker if either pump is still busy. It raises ExitedDetailed
        /// before Exited.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            bool requested;
            ProcessExitSnapshot snapshot;
            NativeLogPump stdoutPump;
            NativeLogPump stderrPump;
            BoundedRunLogBuffer runBuffer;
            lock (_sync)
            {
                // Cancel-restart can publish a new process before an old pipe EOF arrives.
                // Identity is the ownership key.
                if (!ReferenceEquals(sender, _process)) return;
                try { _lastExitCode = ((Process)sender).ExitCode; }
                catch (InvalidOperationException) { _lastExitCode = null; }
                requested = _stopRequested;
                snapshot = new ProcessExitSnapshot(_runId, _ownerEpoch, requested, _lastExitCode, null);
                stdoutPump = _stdoutPump;
                stderrPump = _stderrPump;
                runBuffer = _runBuffer;
                _process = null;
            }
            // The non-short-circuit & makes both pumps get their 250 ms wait even when the first
            // one times out, so this step can take about 500 ms.
            bool drained = (stdoutPump == null || stdoutPump.Wait(250)) & (stderrPump == null || stderrPump.Wait(250));
            snapshot = new ProcessExitSnapshot(
                snapshot.RunId,
                snapshot.OwnerEpoch,
                snapshot.Requested,
                snapshot.ExitCode,
                (runBuffer == null ? string.Empty : runBuffer.Snapshot(16000))
                + (drained ? string.Empty : "\ncore_tail_truncated drain_pending=1\n"));
            // The events are raised outside the lock, so a handler can take the lock again, for
            // example by calling Start.
            var detailed = ExitedDetailed;
            if (detailed != null) detailed(snapshot);
            var handler = Exited;
            if (handler != null) handler(requested);
        }

        /// <summary>
        /// Kills any current process with the default 5000 ms wait, then, under the lock, flushes
        /// the shared log writer and disposes both pumps of the latest run.
        /// </summary>
        public void Dispose()
        {
            Stop();
            lock (_sync)
            {
                if (_log != null) _log.Flush(250);
                if (_stdoutPump != null) _stdoutPump.Dispose();
                if (_stderrPump != null) _stderrPump.Dispose();
            }
        }
    }

    /// <summary>
    /// Unexpected shares the value of Crash.
    /// </summary>
    public enum ProcessExitKind { Crash, Planned, SessionEnd, Unexpected = Crash }
}
