using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Drains one output pipe of a child process on its own thread: every chunk goes to the
    /// observer as raw bytes, and the chunks, split into bounded lines, go to the log. The
    /// pipe must be read without pause, or a chatty child blocks on a full pipe.
    /// </summary>
    public sealed class NativeLogPump : IDisposable
    {
        private const int ChunkBytes = 4096;
        /// <summary>
        /// CancelSynchronousIo needs a thread handle opened with this access right.
        /// </summary>
        private const uint ThreadTerminate = 0x0001;

        private readonly Stream _source;
        private readonly BoundedLogWriter _log;
        private readonly Action<byte[], int> _observer;
        private readonly object _sync = new object();
        private Thread _thread;
        private IntPtr _nativeThread = IntPtr.Zero;
        private volatile bool _stopping;

        public NativeLogPump(Stream source, BoundedLogWriter log, Action<byte[], int> observer)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            _source = source;
            _log = log;
            _observer = observer;
        }

        public void Start()
        {
            lock (_sync)
            {
                // Single use: a second Start, or a Start after Dispose, throws.
                if (_thread != null)
                {
                    throw new InvalidOperationException("The pump is already started");
                }
                if (_stopping)
                {
                    throw new ObjectDisposedException("NativeLogPump");
                }
                // Background, so a read stuck in the kernel never keeps the process alive.
                _thread = new Thread(Pump) { IsBackground = true, Name = "native-log-pump" };
                _thread.Start();
            }
        }

        /// <summary>True once the pipe reached its end (or was abandoned) and every line was handed on.</summary>
        public bool Wait(int timeoutMs)
        {
            Thread thread;
            lock (_sync)
            {
                thread = _thread;
            }
            if (thread == null)
            {
                // Never started, so there is nothing to wait for.
                return true;
            }
            return thread.Join(Math.Max(0, timeoutMs));
        }

        /// <summary>
        /// Abandons the pipe. Closing a pipe does not end a read already blocked in the
        /// kernel (another process may still hold the write end), so that read is cancelled
        /// as well. The caller checks Wait afterwards.
        /// </summary>
        public void Dispose()
        {
            Thread thread;
            lock (_sync)
            {
                // Set first, so the loop stops after the read in progress even when that read
                // returns data.
                _stopping = true;
                thread = _thread;
            }
            try
            {
                _source.Dispose();
            }
            catch (Exception)
            {
            }
            // Does nothing when no handle was captured, as when OpenThread failed or kernel32 is
            // not there.
            CancelBlockedRead();
            if (thread != null && !thread.Join(50))
            {
                // The read may have started just after the first cancel.
                CancelBlockedRead();
            }
        }

        private void Pump()
        {
            // Must run on the pump thread itself, because the handle names the thread that blocks
            // in Read. Until the handle is stored Dispose has nothing to cancel, hence its second
            // attempt.
            CaptureNativeThread();
            var splitter = new CoreOutputLineSplitter();
            var buffer = new byte[ChunkBytes];
            try
            {
                while (!_stopping)
                {
                    int read;
                    try
                    {
                        read = _source.Read(buffer, 0, buffer.Length);
                    }
                    catch (Exception)
                    {
                        // Broken, closed or cancelled pipe: this run's output is over.
                        break;
                    }
                    if (read <= 0)
                    {
                        break;
                    }
                    if (_observer != null)
                    {
                        try
                        {
                            // The observer gets the pump's own buffer, which the next read reuses.
                            // Only the first read bytes are valid, and only during the call.
                            _observer(buffer, read);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    WriteLines(splitter.Add(buffer, read));
                }
                // Runs after a broken pipe or Dispose as well, not only at the end of the stream.
                WriteLines(splitter.Close());
            }
            finally
            {
                // The handle is closed under _sync, the lock CancelBlockedRead holds while using
                // it, so a cancel never uses a closed handle.
                ReleaseNativeThread();
            }
        }

        private void WriteLines(System.Collections.Generic.IList<string> lines)
        {
            if (_log == null)
            {
                return;
            }
            foreach (string line in lines)
            {
                // The result is ignored: a full log queue drops lines but never stalls the pipe.
                _log.TryWriteLine(line);
            }
        }

        private void CaptureNativeThread()
        {
            IntPtr handle = IntPtr.Zero;
            try
            {
                handle = OpenThread(ThreadTerminate, false, GetCurrentThreadId());
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            lock (_sync)
            {
                _nativeThread = handle;
            }
        }

        private void ReleaseNativeThread()
        {
            lock (_sync)
            {
                if (_nativeThread == IntPtr.Zero)
                {
                    return;
                }
                try
                {
                    CloseHandle(_nativeThread);
                }
                catch (Exception)
                {
                }
                _nativeThread = IntPtr.Zero;
            }
        }

        private void CancelBlockedRead()
        {
            lock (_sync)
            {
                if (_nativeThread == IntPtr.Zero)
                {
                    return;
                }
                try
                {
                    CancelSynchronousIo(_nativeThread);
                }
                catch (DllNotFoundException)
                {
                }
                catch (EntryPointNotFoundException)
                {
                }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenThread(uint desiredAccess, bool inheritHandle, uint threadId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CancelSynchronousIo(IntPtr thread);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
