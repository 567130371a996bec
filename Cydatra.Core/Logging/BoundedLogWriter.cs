using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Appends lines to a log file from a background thread. The file is bounded: past
    /// maxBytes it is renamed to «name.1» (older ones shift up to «name.keepFiles», the oldest
    /// is deleted). The queue is bounded too: a stuck disk costs lost lines, never a blocked
    /// caller; lost lines are reported by a «log_dropped» line once writing resumes.
    /// </summary>
    public sealed class BoundedLogWriter
    {
        /// <summary>
        /// Bounds for every writer made by Shared: 1 MiB of estimated queue bytes or 1024 lines,
        /// whichever fills first.
        /// </summary>
        private const int SharedQueueBytes = 1048576;
        private const int SharedQueueLines = 1024;
        private const int ExitFlushMs = 2000;

        /// <summary>
        /// No BOM, so appending to an existing file or to a fresh one after rotation never puts
        /// marker bytes mid-log. Invalid chars are replaced rather than thrown.
        /// </summary>
        private static readonly Encoding FileEncoding = new UTF8Encoding(false, false);
        private static readonly object SharedSync = new object();
        /// <summary>
        /// Case-insensitive keys, so spellings of one path that differ only in case share one
        /// writer and one rotation.
        /// </summary>
        private static readonly Dictionary<string, BoundedLogWriter> SharedWriters =
            new Dictionary<string, BoundedLogWriter>(StringComparer.OrdinalIgnoreCase);

        private readonly string _path;
        private readonly long _maxBytes;
        private readonly int _keepFiles;
        private readonly int _maxQueueBytes;
        private readonly int _maxQueueLines;
        private readonly object _sync = new object();
        private readonly Queue<string> _queue = new Queue<string>();
        private long _queuedBytes;
        private long _dropped;
        private long _accepted;
        private long _done;
        private bool _workerRunning;

        public BoundedLogWriter(string path, long maxBytes, int keepFiles, int maxQueueBytes, int maxQueueLines)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Log path is empty", "path");
            }
            _path = path;
            // The floors keep the bounds usable: a file of at least 4096 bytes, zero kept files
            // meaning the file is cut in place, and a queue that always holds a line.
            _maxBytes = Math.Max(4096L, maxBytes);
            _keepFiles = Math.Max(0, keepFiles);
            _maxQueueBytes = Math.Max(4096, maxQueueBytes);
            _maxQueueLines = Math.Max(1, maxQueueLines);
            // The writer thread is a background one: what it still holds is written before the process ends.
            AppDomain.CurrentDomain.ProcessExit += delegate { Flush(ExitFlushMs); };
        }

        /// <summary>One writer per file for the whole process, so several runs and pipes
        /// appending to one log never race on its rotation. The first caller's bounds stay.</summary>
        public static BoundedLogWriter Shared(string path, long maxBytes, int keepFiles)
        {
            string key;
            try
            {
                key = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                // A path GetFullPath rejects is keyed as given. A null path gives an empty key,
                // then the constructor throws and nothing is cached.
                key = path ?? string.Empty;
            }
            lock (SharedSync)
            {
                BoundedLogWriter writer;
                if (!SharedWriters.TryGetValue(key, out writer))
                {
                    writer = new BoundedLogWriter(path, maxBytes, keepFiles, SharedQueueBytes, SharedQueueLines);
                    SharedWriters[key] = writer;
                }
                return writer;
            }
        }

        /// <summary>Queues the line; false when the queue is full and the line was dropped.</summary>
        public bool TryWriteLine(string line)
        {
            line = line ?? string.Empty;
            // Two bytes per char is a fair estimate for a bound; exact size is counted on write.
            long size = (long)line.Length * 2 + 2;
            bool startWorker = false;
            lock (_sync)
            {
                // The byte bound applies only to a non-empty queue, so one line larger than the
                // whole bound is still accepted. With the shared bounds, a 600000-char line
                // estimates 1200002 bytes: it is queued into an empty queue and dropped otherwise.
                if (_queue.Count >= _maxQueueLines || (_queue.Count > 0 && _queuedBytes + size > _maxQueueBytes))
                {
                    _dropped++;
                    return false;
                }
                _queue.Enqueue(line);
                _queuedBytes += size;
                _accepted++;
                // The flag is set under the lock, so at most one Drain runs per writer.
                if (!_workerRunning)
                {
                    _workerRunning = true;
                    startWorker = true;
                }
            }
            if (startWorker)
            {
                try
                {
                    var thread = new Thread(Drain) { IsBackground = true, Name = "log-writer" };
                    thread.Start();
                }
                catch (Exception)
                {
                    // The line stays queued and true is still returned. The next accepted line
                    // tries to start the worker again.
                    lock (_sync)
                    {
                        _workerRunning = false;
                    }
                }
            }
            return true;
        }

        /// <summary>Waits until every line queued before the call reached the file (or failed to);
        /// false on timeout.</summary>
        public bool Flush(int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            lock (_sync)
            {
                // Only lines accepted before the call are waited for. Later ones never extend the
                // wait.
                long target = _accepted;
                while (_done < target)
                {
                    if (!_workerRunning)
                    {
                        // The writer thread could not start; the next line retries it.
                        return false;
                    }
                    int left = (int)Math.Min(int.MaxValue, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (left <= 0 || !Monitor.Wait(_sync, left))
                    {
                        // A timed-out wait may still have been woken in time, so the counter
                        // decides.
                        return _done >= target;
                    }
                }
                return true;
            }
        }

        private void Drain()
        {
            while (true)
            {
                List<string> batch;
                long dropped;
                lock (_sync)
                {
                    // The worker quits under the same lock TryWriteLine checks. A line queued
                    // after this point sees the flag cleared and starts a new worker, so no line
                    // is left without one.
                    if (_queue.Count == 0)
                    {
                        _workerRunning = false;
                        Monitor.PulseAll(_sync);
                        return;
                    }
                    batch = new List<string>(_queue);
                    _queue.Clear();
                    _queuedBytes = 0;
                    dropped = _dropped;
                    _dropped = 0;
                }

                bool written = false;
                try
                {
                    if (dropped > 0)
                    {
                        // This report line was never counted as accepted, so the counts below
                        // leave it out.
                        batch.Insert(0, "log_dropped lines=" + dropped.ToString(CultureInfo.InvariantCulture));
                    }
                    // Every exception is swallowed so the thread always reaches the bookkeeping
                    // below. A dead thread would leave _workerRunning set, and no later line would
                    // be written.
                    WriteBatch(batch);
                    written = true;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (SecurityException)
                {
                }
                catch (Exception)
                {
                }

                lock (_sync)
                {
                    int lines = dropped > 0 ? batch.Count - 1 : batch.Count;
                    if (!written)
                    {
                        // The batch is lost; it is reported with the next one that lands.
                        _dropped += dropped + lines;
                    }
                    // Lost lines count as done too, otherwise Flush would wait on them until its
                    // timeout.
                    _done += lines;
                    Monitor.PulseAll(_sync);
                }
            }
        }

        private void WriteBatch(List<string> batch)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            byte[] newline = FileEncoding.GetBytes(Environment.NewLine);
            FileStream stream = OpenAppend();
            try
            {
                long length = stream.Length;
                var pending = new MemoryStream();
                foreach (string line in batch)
                {
                    byte[] bytes = FileEncoding.GetBytes(line);
                    long size = bytes.Length + newline.Length;
                    // A line never splits across files; an empty file takes even an oversized one.
                    if (length + pending.Length > 0 && length + pending.Length + size > _maxBytes)
                    {
                        // What was gathered belongs to the file being closed. Example: with
                        // maxBytes 4096, a file at 4000 bytes and a 120-byte line give 4120 >
                        // 4096, so the file rotates and the line opens the next one.
                        pending.WriteTo(stream);
                        pending.SetLength(0);
                        stream.Dispose();
                        // Cleared so the finally block does not dispose again if Rotate or
                        // OpenAppend throws.
                        stream = null;
                        Rotate();
                        stream = OpenAppend();
                        length = stream.Length;
                    }
                    pending.Write(bytes, 0, bytes.Length);
                    pending.Write(newline, 0, newline.Length);
                }
                pending.WriteTo(stream);
                stream.Flush();
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        private FileStream OpenAppend()
        {
            return new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>Shifts name → name.1 → … → name.keepFiles. A reader holding the file open
        /// without delete sharing blocks the rename; then the file is cut in place so the
        /// bound still holds.</summary>
        private void Rotate()
        {
            try
            {
                if (_keepFiles > 0)
                {
                    // The oldest copy goes first and the rest shift from the highest number down,
                    // so every Move finds its target name free.
                    string oldest = _path + "." + _keepFiles.ToString(CultureInfo.InvariantCulture);
                    if (File.Exists(oldest))
                    {
                        File.Delete(oldest);
                    }
                    for (int i = _keepFiles - 1; i >= 1; i--)
                    {
                        string from = _path + "." + i.ToString(CultureInfo.InvariantCulture);
                        if (File.Exists(from))
                        {
                            File.Move(from, _path + "." + (i + 1).ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    File.Move(_path, _path + ".1");
                    return;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Reached with keepFiles 0 or after a failed rename, and the current content is lost.
            // An exception here reaches Drain, which counts the batch as dropped.
            using (var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.SetLength(0);
            }
        }
    }
}
