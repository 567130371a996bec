using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Finds leftover processes of one of our executables (left running by a crashed or killed
    /// app instance) and stops exactly those: same image name AND, when a path is expected, the
    /// same executable file. A process with our name elsewhere on disk is somebody else's.
    /// </summary>
    public static class OwnedProcessSweep
    {
        private const uint ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(
            IntPtr process, uint flags, StringBuilder exeName, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Stops the owned processes named <paramref name="imageName"/> and records what it saw
        /// into <paramref name="result"/>.
        /// </summary>
        /// <param name="expectedExecutablePath">Our copy of the executable; null accepts any path.</param>
        /// <param name="sessionScope">Logon session to sweep; null sweeps every session.</param>
        /// <param name="forceWaitMs">How long to wait for a terminated process to be gone.</param>
        /// <param name="gracefulMs">Budget of the polite stop; 0 skips it.</param>
        /// <param name="gracefulStop">Polite stop (process, budget) that returns true once the
        /// process has left; null terminates straight away.</param>
        public static void StopInto(OwnedProcessStopResult result, string imageName,
            string expectedExecutablePath, int? sessionScope, int forceWaitMs,
            int gracefulMs = 0, Func<Process, int, bool> gracefulStop = null)
        {
            // Only a null result throws; a bad name or path is recorded in the result instead.
            // Counters are added with ++, so a reused result adds up over several sweeps.
            if (result == null) throw new ArgumentNullException("result");
            // Ownership of every returned Process passes to this loop, which disposes each one
            // after stopping it.
            List<Process> owned = FindOwned(result, imageName, expectedExecutablePath, sessionScope);
            foreach (Process process in owned)
            {
                using (process)
                {
                    Stop(result, process, forceWaitMs, gracefulMs, gracefulStop);
                }
            }
        }

        /// <summary>True when at least one process with this image name runs (any path, any
        /// session). A failed inventory answers true: callers use this to decide whether a
        /// resource may be removed, and uncertainty must not remove it.</summary>
        internal static bool AnyAlive(string imageName)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(ProcessName(imageName));
            }
            catch (InvalidOperationException) { return true; }
            catch (Win32Exception) { return true; }
            catch (NotSupportedException) { return true; }

            bool any = false;
            foreach (Process process in processes)
            {
                try
                {
                    // A process that denies the HasExited query counts as alive; one that is
                    // already gone does not.
                    if (!process.HasExited) any = true;
                }
                catch (Win32Exception) { any = true; }
                catch (InvalidOperationException) { }
                finally { process.Dispose(); }
            }
            return any;
        }

        private static List<Process> FindOwned(OwnedProcessStopResult result, string imageName,
            string expectedExecutablePath, int? sessionScope)
        {
            List<Process> owned = new List<Process>();
            string name = ProcessName(imageName);
            // An empty or whitespace name marks the inventory failed rather than listing processes
            // under an empty name.
            if (name.Length == 0)
            {
                result.InventoryFailed = true;
                return owned;
            }

            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(name);
            }
            catch (InvalidOperationException) { result.InventoryFailed = true; return owned; }
            catch (Win32Exception) { result.InventoryFailed = true; return owned; }
            catch (NotSupportedException) { result.InventoryFailed = true; return owned; }

            // The current process is never counted or stopped, even when it runs the same
            // executable.
            int self = SelfId();
            string expected = NormalizePath(expectedExecutablePath);
            foreach (Process process in processes)
            {
                bool keep = false;
                try
                {
                    if (process.Id == self) continue;
                    // Session is checked before path, so a foreign process in another session
                    // counts only as OtherSession. An unreadable session counts as Unverified.
                    if (sessionScope.HasValue)
                    {
                        int session;
                        if (!TryGetSession(process, out session)) { result.Unverified++; continue; }
                        if (session != sessionScope.Value) { result.OtherSession++; continue; }
                    }
                    if (expectedExecutablePath != null)
                    {
                        string path = NormalizePath(ImagePath(process));
                        // expected is null when the given path would not normalize; then every
                        // candidate is Unverified and nothing is stopped.
                        if (path == null || expected == null) { result.Unverified++; continue; }
                        // The paths are compared as text: the same file reached through another
                        // path counts as Foreign.
                        if (!string.Equals(path, expected, StringComparison.OrdinalIgnoreCase))
                        {
                            result.Foreign++;
                            continue;
                        }
                    }
                    result.OwnedCount++;
                    owned.Add(process);
                    keep = true;
                }
                catch (InvalidOperationException) { }
                finally
                {
                    // Runs on continue too, so every Process not handed to the caller is disposed
                    // here.
                    if (!keep) process.Dispose();
                }
            }
            return owned;
        }

        private static void Stop(OwnedProcessStopResult result, Process process, int forceWaitMs,
            int gracefulMs, Func<Process, int, bool> gracefulStop)
        {
            try
            {
                // A process already gone stays only in OwnedCount. OwnedCount can therefore exceed
                // StoppedGracefully + Killed + Failed.
                if (process.HasExited) return;
                if (gracefulStop != null && gracefulMs > 0)
                {
                    bool gone;
                    // A throwing gracefulStop is treated as not gone, and the process is killed.
                    try { gone = gracefulStop(process, gracefulMs); }
                    catch (Exception) { gone = false; }
                    if (gone || process.HasExited)
                    {
                        result.StoppedGracefully++;
                        return;
                    }
                }
                // Kill does not wait for the exit; WaitForExit confirms it. A negative forceWaitMs
                // becomes 0, a single check, because -1 would wait forever.
                process.Kill();
                if (process.WaitForExit(Math.Max(0, forceWaitMs))) result.Killed++;
                else result.Failed++;
            }
            catch (Win32Exception) { result.Failed++; }
            catch (NotSupportedException) { result.Failed++; }
            catch (InvalidOperationException)
            {
                // Left on its own between the inventory and the stop.
            }
        }

        /// <summary>Full path of the process image; null when it cannot be read.</summary>
        internal static string ImagePath(Process process)
        {
            try
            {
                // Limited query rights are enough for the image name. size goes in as the buffer
                // length in characters and comes back as the name length.
                IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                if (handle != IntPtr.Zero)
                {
                    try
                    {
                        StringBuilder buffer = new StringBuilder(1024);
                        uint size = (uint)buffer.Capacity;
                        if (QueryFullProcessImageNameW(handle, 0, buffer, ref size) && size > 0)
                        {
                            return buffer.ToString(0, (int)size);
                        }
                    }
                    finally
                    {
                        CloseHandle(handle);
                    }
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            catch (InvalidOperationException) { return null; }

            // Without the Windows call (or without access to it) the module list is the only source.
            try
            {
                // MainModule throws when access is denied or the bitness differs; both give null.
                ProcessModule module = process.MainModule;
                return module == null ? null : module.FileName;
            }
            catch (Win32Exception) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        private static bool TryGetSession(Process process, out int session)
        {
            // -1 is only a placeholder; callers use the return value.
            session = -1;
            try
            {
                session = process.SessionId;
                return true;
            }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return false; }
            catch (NotSupportedException) { return false; }
        }

        private static int SelfId()
        {
            using (Process self = Process.GetCurrentProcess())
            {
                return self.Id;
            }
        }

        private static string ProcessName(string imageName)
        {
            if (string.IsNullOrEmpty(imageName)) return string.Empty;
            // Takes a bare name or a full path. "tool.exe" becomes "tool", the form
            // GetProcessesByName expects.
            string name = Path.GetFileName(imageName.Trim());
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 4)
                : name;
        }

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                // Whitespace is trimmed before quotes, so a quoted path with trailing spaces still
                // normalizes. A relative path resolves against the current directory, and a
                // malformed path gives null.
                return Path.GetFullPath(path.Trim().Trim('"'));
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
            catch (System.Security.SecurityException) { return null; }
        }
    }
}
