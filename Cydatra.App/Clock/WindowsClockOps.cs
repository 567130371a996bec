/*
 * Carries out the clock operations on Windows. It drives the w32time service through sc and w32tm
 * and reads the Date header from a HEAD request. It sets the clock with SetSystemTime after
 * enabling the system-time privilege on the process token. Each operation catches exceptions and
 * reports failure as false, -1 or DateTime.MinValue instead of throwing, so ClockRepair can log
 * the failure and move to the next step.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using Cydatra.Core;

namespace Cydatra.App.Clock {

    /// <summary>
    /// Операции с часами Windows: служба времени, заголовок Date по http и системный вызов
    /// установки времени.
    /// </summary>
    public sealed class WindowsClockOps : ISystemClockOps {

        /// <summary>
        /// Tried in order; the first response carrying a parsable Date wins.
        /// </summary>
        private static readonly string[] PlainHttpTimeUrls = new string[] {
            "http://service.example/"
        };

        /// <summary>
        /// Token access and privilege-attribute values used with the token calls below.
        /// </summary>
        const uint TokenAdjustPrivileges = 0x20;
        const uint TokenQuery = 0x08;
        const uint SePrivilegeEnabled = 0x2;
        const int ErrorNotAllAssigned = 1300;

        /// <summary>
        /// Must match the Win32 LUID layout, because it is marshaled into AdjustTokenPrivileges.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Luid { public uint LowPart; public int HighPart; }

        /// <summary>
        /// Field order and ushort widths must match Win32 SYSTEMTIME, since the struct is passed by
        /// reference to SetSystemTime.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        /// <summary>
        /// Holds a single privilege entry inline, so PrivilegeCount must stay 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TokenPrivileges {
            public uint PrivilegeCount;
            public Luid Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SystemTime time);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);

        /// <summary>
        /// SetLastError is required here because success is judged afterwards through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(
            IntPtr token,
            bool disableAll,
            ref TokenPrivileges newState,
            uint bufferLength,
            IntPtr previousState,
            IntPtr returnLength);

        public System.DateTime NowUtc() {
            return System.DateTime.UtcNow;
        }

        /// <summary>
        /// The start type is set to demand first, with its result ignored, so a disabled service
        /// can still be started. Each sc call is given 20 seconds.
        /// </summary>
        public bool EnableTimeService() {
            Run("sc", "config w32time start= demand", 20000);
            int start = Run("sc", "start w32time", 20000);
            // 0 — поднялась, 1056 — уже была запущена.
            if (start == 0 || start == 1056) return true;
            // If start returns any other code, a zero exit from query is treated as the service
            // running.
            int query = Run("sc", "query w32time", 20000);
            return query == 0;
        }

        public bool ResyncWithTimeService() {
            // Only exit code 0 counts as a resync; a timeout or a launch failure yields -1 and
            // therefore false.
            return Run("w32tm", "/resync /force", 60000) == 0;
        }

        public System.DateTime FetchNetworkTimeUtc() {
            foreach (string candidate in PlainHttpTimeUrls) {
                try {
                    HttpWebRequest request = ApiHttp.CreateRequest(candidate);
                    // HEAD fetches headers only. Redirects are off, so the Date comes from the
                    // first server that answers.
                    request.Method = "HEAD";
                    request.Timeout = 8000;
                    request.ReadWriteTimeout = 8000;
                    request.AllowAutoRedirect = false;
                    request.UserAgent = AppSettings.AppTag;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        // A missing or unparsable Date yields MinValue, and the loop moves on to
                        // the next candidate.
                        System.DateTime value = ParseHttpDate(response.Headers["Date"]);
                        if (value != System.DateTime.MinValue) return value;
                    }
                } catch (WebException httpError) {
                    // 304/4xx тоже несут Date, и оно годится так же.
                    HttpWebResponse response = httpError.Response as HttpWebResponse;
                    // The error response is disposed by the using block whether or not its Date
                    // parses.
                    if (response != null) {
                        using (response) {
                            System.DateTime value = ParseHttpDate(response.Headers["Date"]);
                            if (value != System.DateTime.MinValue) return value;
                        }
                    }
                } catch (System.Exception) {
                    // next candidate
                }
            }
            return System.DateTime.MinValue;
        }

        /// <summary>
        /// A header with no zone is taken as UTC. AdjustToUniversal converts a zoned value, and
        /// SpecifyKind marks the result Utc so later ToUniversalTime calls do not shift it. An
        /// empty or unparsable value gives MinValue.
        /// </summary>
        public static System.DateTime ParseHttpDate(string raw) {
            System.DateTime value;
            if (!string.IsNullOrEmpty(raw)
                && System.DateTime.TryParse(
                       raw,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                       out value)) {
                return System.DateTime.SpecifyKind(value, System.DateTimeKind.Utc);
            }
            return System.DateTime.MinValue;
        }

        public bool SetSystemTimeUtc(System.DateTime utc) {
            // A Utc value passes unchanged; Local or Unspecified values are converted from local
            // time.
            return SetSystemTimeCore(utc.ToUniversalTime());
        }

        /// <summary>
        /// Returns the child's exit code, or -1 when the start fails, no process is returned, the
        /// wait times out or anything throws. Output is redirected and discarded so no console
        /// window appears; only the exit code matters.
        /// </summary>
        private static int Run(string exe, string arguments, int timeoutMs) {
            try {
                ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info)) {
                    if (process == null) return -1;
                    process.StandardOutput.ReadToEnd();
                    process.StandardError.ReadToEnd();
                    if (!process.WaitForExit(timeoutMs)) {
                        return -1;
                    }
                    return process.ExitCode;
                }
            } catch (System.Exception) {
                return -1;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: open the token, look up the privilege, enable it, then set
        /// the time. The first failing step returns false.
        /// </summary>
        private static bool SetSystemTimeCore(System.DateTime utc) {
            IntPtr token = IntPtr.Zero;
            try {
                if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token)) {
                    return false;
                }
                Luid luid;
                if (!LookupPrivilegeValue(null, "SeSystemtimePrivilege", out luid)) {
                    return false;
                }
                TokenPrivileges privileges = new TokenPrivileges {
                    PrivilegeCount = 1,
                    Luid = luid,
                    Attributes = SePrivilegeEnabled
                };
                if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)) {
                    return false;
                }
                // AdjustTokenPrivileges can report success without granting the privilege, for
                // example in a process that does not hold it. That case shows up only as this
                // last-error value.
                if (Marshal.GetLastWin32Error() == ErrorNotAllAssigned) {
                    return false;
                }
                // SetSystemTime takes UTC components, so no zone conversion happens here. .NET
                // numbers DayOfWeek from Sunday as 0, which matches the SYSTEMTIME numbering.
                SystemTime st = new SystemTime {
                    Year = (ushort)utc.Year,
                    Month = (ushort)utc.Month,
                    DayOfWeek = (ushort)((int)utc.DayOfWeek % 7),
                    Day = (ushort)utc.Day,
                    Hour = (ushort)utc.Hour,
                    Minute = (ushort)utc.Minute,
                    Second = (ushort)utc.Second,
                    Milliseconds = (ushort)utc.Millisecond
                };
                return SetSystemTime(ref st);
            } catch (System.Exception) {
                return false;
            } finally {
                // Runs on every exit path, including early returns and exceptions, once a token
                // has been opened.
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }
}
