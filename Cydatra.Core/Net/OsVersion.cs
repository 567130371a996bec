/*
 * Builds two cached strings for the running Windows version: a header value made of the dotted
 * version number plus the product name, and a longer log description that adds the release label.
 * Either accessor triggers Load, which runs under a lock. Load first seeds the description from
 * Environment.OSVersion, then reads the build from RtlGetVersion and the update revision, product
 * and release from the registry. Registry text goes through Ascii. Any exception leaves the header
 * empty and keeps the seeded description.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Cydatra.Core
{
    /// <summary>
    /// Настоящая версия Windows. Environment.OSVersion без манифеста совместимости
    /// показывает 6.2 на Windows 10 и 11, поэтому номер берётся из RtlGetVersion,
    /// а выпуск и номер обновления (UBR) — из реестра.
    /// </summary>
    public static class OsVersion
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Ascii checks this cap before each append, so its output is at most 64 characters before
        /// trimming.
        /// </summary>
        private const int MaxPartLength = 64;

        private static readonly object Sync = new object();
        /// <summary>
        /// This flag is never cleared, so the first Load result is what every later call returns,
        /// even when that result is a failure.
        /// </summary>
        private static bool _loaded;
        private static string _header;
        private static string _description;

        /// <summary>
        /// Sequential Unicode layout mirrors the native version record. OSVersionInfoSize must hold
        /// this struct's marshalled size before RtlGetVersion is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfoEx
        {
            public int OSVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref OsVersionInfoEx versionInfo);

        /// <summary>Значение X-Ion-OS: «10.0.22631.4317 Windows 11 Pro»; пустая строка,
        /// если версию Windows узнать не удалось.</summary>
        public static string Header()
        {
            Load();
            return _header;
        }

        /// <summary>Описание для журнала: «Windows 11 Pro 23H2 (10.0.22631.4317)».</summary>
        public static string Description()
        {
            Load();
            return _description;
        }

        private static void Load()
        {
            lock (Sync)
            {
                if (_loaded) return;
                // The flag is set before the work, so an exception or early return still counts as
                // loaded and is not retried.
                _loaded = true;
                _header = string.Empty;
                _description = SafeOsString();
                try
                {
                    Version version = ReadVersion();
                    if (version == null) return;
                    int ubr = ReadUbr();
                    // For example, 10.0.22631 with UBR 4317 gives "10.0.22631.4317". A UBR of 0
                    // (missing or unparsable) drops the fourth part. Invariant culture keeps the
                    // digits free of locale formatting.
                    string number = version.Major.ToString(CultureInfo.InvariantCulture) + "."
                        + version.Minor.ToString(CultureInfo.InvariantCulture) + "."
                        + version.Build.ToString(CultureInfo.InvariantCulture)
                        + (ubr > 0 ? "." + ubr.ToString(CultureInfo.InvariantCulture) : string.Empty);
                    string product = ProductName(version);
                    // ReleaseId is consulted only when DisplayVersion is absent or is not a
                    // string.
                    string release = Ascii(ReadString("DisplayVersion") ?? ReadString("ReleaseId"));
                    _header = product.Length > 0 ? number + " " + product : number;
                    // With no product name the description still opens with "Windows", for example
                    // "Windows 23H2 (10.0.22631.4317)".
                    var text = new StringBuilder(product.Length > 0 ? product : "Windows");
                    if (release.Length > 0) text.Append(' ').Append(release);
                    text.Append(" (").Append(number).Append(')');
                    _description = text.ToString();
                }
                catch (Exception)
                {
                    // Версия не читается — заголовок не отправляется.
                    _header = string.Empty;
                }
            }
        }

        private static Version ReadVersion()
        {
            // Non-NT platforms return null, which stops Load with an empty header.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            try
            {
                var info = new OsVersionInfoEx();
                info.OSVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfoEx));
                // A zero status together with a positive major number counts as success. Anything
                // else falls through to Environment.OSVersion.
                if (RtlGetVersion(ref info) == 0 && info.MajorVersion > 0)
                {
                    return new Version(info.MajorVersion, info.MinorVersion, info.BuildNumber);
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            Version fallback = Environment.OSVersion.Version;
            // Build is clamped to 0 because an undefined Build reads as -1, which the Version
            // constructor rejects.
            return fallback.Major > 0 ? new Version(fallback.Major, fallback.Minor, Math.Max(0, fallback.Build)) : null;
        }

        // ProductName Windows 11 до сих пор пишет как «Windows 10 …»; сборка 22000+ — это 11.
        private static string ProductName(Version version)
        {
            string name = Ascii(ReadString("ProductName"));
            // For example, build 22631 reported as "Windows 10 Pro" becomes "Windows 11 Pro".
            if (version.Major == 10 && version.Build >= 22000 && name.StartsWith("Windows 10", StringComparison.Ordinal))
            {
                name = "Windows 11" + name.Substring("Windows 10".Length);
            }
            return name;
        }

        private static int ReadUbr()
        {
            object value = ReadValue("UBR");
            // DWORD values arrive as int. Any other value is converted to text and parsed as plain
            // digits only, with no sign or spaces, and yields 0 when parsing fails.
            if (value is int) return (int)value;
            int parsed;
            return value != null && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        private static string ReadString(string name)
        {
            return ReadValue(name) as string;
        }

        private static object ReadValue(string name)
        {
            try
            {
                // On a 64-bit OS the 64-bit registry view is requested explicitly, whatever the
                // bitness of this process.
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = root.OpenSubKey(CurrentVersionKey))
                {
                    return key == null ? null : key.GetValue(name);
                }
            }
            catch (Exception)
            {
                // Any registry error is treated as a missing value.
                return null;
            }
        }

        private static string SafeOsString()
        {
            try
            {
                return Environment.OSVersion.VersionString;
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        // Значение уходит в заголовок HTTP: только печатный ASCII, без лишней длины.
        private static string Ascii(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var text = new StringBuilder(Math.Min(value.Length, MaxPartLength));
            foreach (char c in value)
            {
                if (text.Length >= MaxPartLength) break;
                // Control and non-ASCII characters are dropped, not replaced.
                if (c >= 0x20 && c < 0x7f) text.Append(c);
            }
            return text.ToString().Trim();
        }
    }
}
