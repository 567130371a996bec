using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Cydatra.Core
{
    /// <summary>
    /// What this Windows offers the "whole computer" mode: version and architecture, admin
    /// rights, the tunnel files next to the program, the Wintun driver, SHA-2 signature support
    /// (Windows 7 needs KB4474419) and the safe DLL search (Windows 7 needs KB2533623).
    /// A fact that could not be read stays null and makes the report incomplete; an incomplete
    /// report is never used to blame the computer.
    /// </summary>
    public sealed class EnvironmentReport
    {
        public const string WintunDllName = "wintun.dll";

        private const string CbsPackagesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
        private const string WintunServiceKey = @"SYSTEM\CurrentControlSet\Services\Wintun";
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string Sha2UpdateId = "KB4474419";

        private readonly List<string> _failures = new List<string>();

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            public uint Size;
            public uint Major;
            public uint Minor;
            public uint Build;
            public uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string ServicePack;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfo info);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr GetModuleHandleW(string moduleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        private EnvironmentReport()
        {
            // Until the files probe runs, both files read as missing rather than null, so LogLines
            // and TelemetryData need no checks.
            Tun = new FileFact(null);
            Wintun = new FileFact(null);
            // Taken from the OS, not the process: a 32-bit process on 64-bit Windows still reports
            // x64.
            OsArch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // Empty marks an unknown version; LogLines and TelemetryData show it as "?".
            OsHeader = string.Empty;
            Sha2 = Sha2Support.Unknown;
        }

        /// <summary>Every probe answered; only a complete report may explain a failure.</summary>
        public bool Complete { get; private set; }

        public bool Elevated { get; private set; }

        /// <summary>The tunnel component next to the program.</summary>
        public FileFact Tun { get; private set; }

        /// <summary>wintun.dll next to the program.</summary>
        public FileFact Wintun { get; private set; }

        public bool? IsWindows7 { get; private set; }

        public bool? IsWindows10OrNewer { get; private set; }

        /// <summary>Whether the safe DLL search (SetDefaultDllDirectories, KB2533623) exists;
        /// null when it could not be checked or does not apply.</summary>
        public bool? DllSearchFlags { get; private set; }

        public Sha2Support Sha2 { get; private set; }

        /// <summary>Whether the Wintun driver is installed on this computer.</summary>
        public bool? DriverInstalled { get; private set; }

        /// <summary>x64 or x86: the Windows, not this process.</summary>
        public string OsArch { get; private set; }

        /// <summary>"major.minor.build[.ubr] arch"; empty when the version is unknown.</summary>
        public string OsHeader { get; private set; }

        /// <summary>One file next to the program.</summary>
        public sealed class FileFact
        {
            internal FileFact(string path)
            {
                // A null or empty path leaves Exists false and Length 0.
                if (string.IsNullOrEmpty(path)) return;
                FileInfo info = new FileInfo(path);
                Exists = info.Exists;
                if (!Exists) return;
                Length = info.Length;
                try
                {
                    // Version stays null when the file carries no version resource; Describe then
                    // leaves it out.
                    Version = FileVersionInfo.GetVersionInfo(path).FileVersion;
                }
                catch (FileNotFoundException) { }
                catch (ArgumentException) { }
            }

            public bool Exists { get; private set; }
            internal long Length { get; private set; }
            internal string Version { get; private set; }

            internal string Describe()
            {
                if (!Exists) return "no";
                return "yes(" + Length.ToString(CultureInfo.InvariantCulture) + "b" +
                    (string.IsNullOrEmpty(Version) ? string.Empty : " v" + Version.Trim()) + ")";
            }
        }

        /// <summary>
        /// Reads the environment. <paramref name="appDirectory"/> is where the tunnel files are
        /// looked for; null — the program's own folder. Never throws: a probe that fails leaves
        /// its fact unknown and the report incomplete.
        /// </summary>
        public static EnvironmentReport Collect(string appDirectory)
        {
            EnvironmentReport report = new EnvironmentReport();
            string dir = string.IsNullOrEmpty(appDirectory) ? AppDomain.CurrentDomain.BaseDirectory : appDirectory;

            report.Probe("files", delegate
            {
                // A malformed directory makes FileInfo throw; Probe records "files" and the report
                // is incomplete.
                report.Tun = new FileFact(Path.Combine(dir, TunProcess.TunExeName));
                report.Wintun = new FileFact(Path.Combine(dir, WintunDllName));
            });
            report.Probe("elevation", delegate { report.Elevated = IsElevated(); });

            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            if (!windows)
            {
                // Not Windows at all: none of the Windows facts apply.
                report.IsWindows7 = false;
                report.IsWindows10OrNewer = false;
                report.Sha2 = Sha2Support.NotApplicable;
                report.DriverInstalled = false;
                // Outside Windows only the files and elevation probes ran, so they alone decide
                // completeness; DllSearchFlags stays null as a fact that does not apply.
                report.Complete = report._failures.Count == 0;
                return report;
            }

            Version version = null;
            report.Probe("os_version", delegate { version = ReadWindowsVersion(); });
            if (version != null)
            {
                report.IsWindows7 = version.Major == 6 && version.Minor == 1;
                // Windows 7 is 6.1; Windows 10 and 11 both report major 10.
                report.IsWindows10OrNewer = version.Major >= 10;
                report.OsHeader = FormatVersion(version) + " " + report.OsArch;
            }

            report.Probe("dll_search", delegate { report.DllSearchFlags = HasSafeDllSearch(); });
            // Runs after os_version because it needs the version; a null version yields Unknown
            // and so an incomplete report.
            report.Probe("sha2", delegate { report.Sha2 = ReadSha2Support(version); });
            report.Probe("driver", delegate { report.DriverInstalled = ReadDriverInstalled(); });

            // No exception is not enough: a probe can finish and still answer unknown (no version,
            // Sha2 Unknown without the servicing key, null DLL search without a kernel32 handle),
            // and each of those keeps the report incomplete too.
            report.Complete = report._failures.Count == 0 && version != null &&
                report.DllSearchFlags.HasValue && report.DriverInstalled.HasValue &&
                report.Sha2 != Sha2Support.Unknown;
            return report;
        }

        /// <summary>Lines for the application log.</summary>
        public IList<string> LogLines()
        {
            List<string> lines = new List<string>();
            lines.Add("env os=" + (OsHeader.Length == 0 ? "?" : OsHeader) +
                " process=" + (Environment.Is64BitProcess ? "x64" : "x86") +
                " win7=" + Tri(IsWindows7) + " win10=" + Tri(IsWindows10OrNewer));
            lines.Add("env elevated=" + (Elevated ? "yes" : "no") +
                " tun=" + Tun.Describe() + " wintun=" + Wintun.Describe() +
                " driver=" + Tri(DriverInstalled) + " sha2=" + Sha2.ToString() +
                " dll_search=" + Tri(DllSearchFlags) + " complete=" + (Complete ? "yes" : "no"));
            foreach (string failure in _failures)
            {
                lines.Add("env probe_fail " + failure);
            }
            return lines;
        }

        /// <summary>The same facts for the start event of telemetry.</summary>
        public Dictionary<string, string> TelemetryData()
        {
            return new Dictionary<string, string>
            {
                { "os", OsHeader.Length == 0 ? "?" : OsHeader },
                { "os_arch", OsArch },
                { "elevated", Elevated ? "true" : "false" },
                { "tun_exe", Tun.Exists ? "true" : "false" },
                { "wintun_dll", Wintun.Exists ? "true" : "false" },
                { "wintun_driver", Tri(DriverInstalled) },
                { "sha2", Sha2.ToString() },
                { "dll_search", Tri(DllSearchFlags) },
                { "win7", Tri(IsWindows7) },
                { "env_complete", Complete ? "true" : "false" }
            };
        }

        /// <summary>Whether this process runs with administrator rights.</summary>
        public static bool IsElevated()
        {
            // Each caught exception answers "not elevated" instead of failing, so these never mark
            // the report incomplete.
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (System.Security.SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (NotImplementedException) { return false; }
        }

        /// <summary>One line about the adapters right now: how many, Wintun ones, ours and
        /// whether they are up, the driver, a live tunnel process and the PnP view.</summary>
        public static string DescribeAdapterFacts()
        {
            IList<TunProcess.AdapterCandidate> candidates = TunProcess.CollectCandidates();
            int wintun = 0;
            int ours = 0;
            int oursUp = 0;
            foreach (TunProcess.AdapterCandidate candidate in candidates)
            {
                // Counts every Wintun adapter, ours included; ours is recognised by name and
                // description and need not be a Wintun one.
                if (TunProcess.IsWintunDescription(candidate.Description)) wintun++;
                if (!TunProcess.LooksLikeOurAdapter(candidate.Name, candidate.Description, TunProcess.AdapterName)) continue;
                ours++;
                if (candidate.Status == System.Net.NetworkInformation.OperationalStatus.Up) oursUp++;
            }

            string driver;
            // A driver probe that throws shows as "?(ExceptionType)" so the line is still
            // produced.
            try { driver = Tri(ReadDriverInstalled()); }
            catch (Exception ex) { driver = "?(" + ex.GetType().Name + ")"; }

            return "adapters=" + candidates.Count.ToString(CultureInfo.InvariantCulture) +
                " wintun=" + wintun.ToString(CultureInfo.InvariantCulture) +
                " ours=" + ours.ToString(CultureInfo.InvariantCulture) +
                " ours_up=" + oursUp.ToString(CultureInfo.InvariantCulture) +
                " driver=" + driver +
                " tun_alive=" + (TunProcess.AnyTunProcessAlive() ? "yes" : "no") +
                " " + WintunDevnodes.Inspect();
        }

        private void Probe(string name, Action probe)
        {
            try
            {
                probe();
            }
            catch (Exception ex)
            {
                // Kept in order for LogLines; any entry makes the report incomplete.
                _failures.Add(name + " " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>The real version: Environment.OSVersion stops at 6.2 for a program without a
        /// compatibility manifest, RtlGetVersion does not. UBR comes from the registry.</summary>
        private static Version ReadWindowsVersion()
        {
            int major, minor, build;
            try
            {
                OsVersionInfo info = new OsVersionInfo();
                // RtlGetVersion expects Size set to the structure's size before the call; any
                // nonzero NTSTATUS return is a failure recorded by Probe.
                info.Size = (uint)Marshal.SizeOf(typeof(OsVersionInfo));
                if (RtlGetVersion(ref info) != 0) throw new InvalidOperationException("RtlGetVersion failed");
                major = (int)info.Major;
                minor = (int)info.Minor;
                build = (int)info.Build;
            }
            catch (DllNotFoundException)
            {
                Version fallback = Environment.OSVersion.Version;
                major = fallback.Major;
                minor = fallback.Minor;
                build = fallback.Build;
            }
            catch (EntryPointNotFoundException)
            {
                Version fallback = Environment.OSVersion.Version;
                major = fallback.Major;
                minor = fallback.Minor;
                build = fallback.Build;
            }

            int ubr = -1;
            using (RegistryKey key = OpenMachineKey(CurrentVersionKey))
            {
                object value = key == null ? null : key.GetValue("UBR");
                // UBR is a DWORD, which the registry API returns as int; a missing value or any
                // other type leaves it unknown (-1).
                if (value is int) ubr = (int)value;
            }
            // Version's constructor throws on a negative part, so the build is clamped to 0.
            // Example: 10, 0, 1234 with UBR 56 give 10.0.1234.56; without a readable UBR the
            // result has three parts and Revision -1.
            return ubr >= 0 ? new Version(major, minor, Math.Max(0, build), ubr) : new Version(major, minor, Math.Max(0, build));
        }

        private static string FormatVersion(Version version)
        {
            // Revision is -1 for a three-part Version, which is how a missing UBR shows here.
            return version.Revision >= 0
                ? version.ToString(4)
                : version.ToString(3);
        }

        private static bool? HasSafeDllSearch()
        {
            IntPtr kernel = GetModuleHandleW("kernel32.dll");
            if (kernel == IntPtr.Zero) return null;
            // kernel32 is loaded in every Win32 process, so only the export decides whether the
            // safe DLL search exists.
            return GetProcAddress(kernel, "SetDefaultDllDirectories") != IntPtr.Zero;
        }

        /// <summary>Windows 8 and newer verify SHA-2 signatures out of the box; Windows 7 and
        /// Vista need KB4474419, which is looked up among the installed servicing packages.</summary>
        private static Sha2Support ReadSha2Support(Version version)
        {
            if (version == null) return Sha2Support.Unknown;
            // 6.2 is Windows 8, where the lookup does not apply; Vista, 7 and anything older go to
            // the package list.
            if (version.Major > 6 || (version.Major == 6 && version.Minor >= 2)) return Sha2Support.NotApplicable;
            using (RegistryKey packages = OpenMachineKey(CbsPackagesKey))
            {
                // No package key means unknown rather than missing, so the computer is not blamed
                // on a guess.
                if (packages == null) return Sha2Support.Unknown;
                foreach (string name in packages.GetSubKeyNames())
                {
                    // Case-insensitive substring match, since the update id sits inside a longer
                    // package name.
                    if (name.IndexOf(Sha2UpdateId, StringComparison.OrdinalIgnoreCase) >= 0) return Sha2Support.Present;
                }
                return Sha2Support.Missing;
            }
        }

        /// <summary>The driver is installed once its service is registered, or at least staged
        /// in the driver store.</summary>
        private static bool? ReadDriverInstalled()
        {
            using (RegistryKey service = OpenMachineKey(WintunServiceKey))
            {
                // Registry and file system exceptions are not caught here: Probe records them, and
                // DescribeAdapterFacts prints their type.
                if (service != null) return true;
            }
            string repository = Path.Combine(Environment.SystemDirectory, "DriverStore", "FileRepository");
            if (!Directory.Exists(repository)) return false;
            // A staged copy sits in a folder named after the INF plus a suffix, hence the
            // wildcard; any match counts as installed.
            return Directory.GetDirectories(repository, "wintun.inf_*").Length > 0;
        }

        /// <summary>HKLM in the view of the Windows itself, so a 32-bit process on 64-bit Windows
        /// does not read the redirected copy.</summary>
        private static RegistryKey OpenMachineKey(string path)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            {
                // The returned subkey has its own handle, so disposing the base key leaves it
                // open; the caller owns it, and it is null when the path is absent.
                return root.OpenSubKey(path, false);
            }
        }

        private static string Tri(bool? value)
        {
            return value == null ? "?" : (value.Value ? "yes" : "no");
        }
    }
}
