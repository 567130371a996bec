using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Decisions and the one-line record of the adapter warm-up (the program started with
    /// <c>--prepare-adapter</c> by the installer): the tunnel component is started once so that
    /// Windows installs the Wintun driver and creates the adapter while the user waits for the
    /// installer anyway, not on the first connect. The record is left in a file the next
    /// normal start reads once.
    /// </summary>
    public static class AdapterWarmup
    {
        public const string ResultFileName = "adapter-warmup.txt";
        private const int MaxDetailChars = 160;
        private const int MaxRecordChars = 400;

        /// <summary>
        /// Whether the warm-up should run. <paramref name="appBusy"/> — a Cydatra instance holds
        /// the program (it owns the adapter then); missing files, a tunnel the environment rules
        /// out (<paramref name="gate"/>) and an already installed driver outside Windows 7 skip it.
        /// Windows 7 is warmed even with the driver in place: its first adapter of a boot is the
        /// slow one.
        /// </summary>
        public static AdapterWarmupOutcome Preflight(bool appBusy, bool tunExists, bool wintunExists,
            bool? driverInstalled, bool? isWindows7, TunnelBlockReason gate, out string detail)
        {
            // The checks run in this order, so a busy app takes precedence over missing files and
            // the gate.
            if (appBusy)
            {
                detail = "app_running";
                return AdapterWarmupOutcome.Busy;
            }
            if (!tunExists || !wintunExists)
            {
                detail = "tun=" + (tunExists ? "yes" : "no") + " wintun=" + (wintunExists ? "yes" : "no");
                return AdapterWarmupOutcome.NoFiles;
            }
            if (gate != TunnelBlockReason.None)
            {
                detail = "gate=" + gate.ToString();
                return AdapterWarmupOutcome.Skipped;
            }
            // The warm-up is skipped only when the driver is known to be installed and the system
            // is known not to be Windows 7. null for either value means it runs.
            if (driverInstalled == true && isWindows7 == false)
            {
                detail = "driver_installed";
                return AdapterWarmupOutcome.Skipped;
            }
            detail = null;
            return AdapterWarmupOutcome.Ok;
        }

        /// <summary>The adapter came up; otherwise a dead process or the time ran out.</summary>
        public static AdapterWarmupOutcome ClassifyWait(bool adapterUp, bool processAlive)
        {
            // An adapter that came up counts as Ok even if the process has since exited.
            if (adapterUp) return AdapterWarmupOutcome.Ok;
            return processAlive ? AdapterWarmupOutcome.Timeout : AdapterWarmupOutcome.Died;
        }

        /// <summary>Process exit code the installer sees for each outcome.</summary>
        public static int ExitCodeFor(AdapterWarmupOutcome outcome)
        {
            switch (outcome)
            {
                case AdapterWarmupOutcome.Ok: return 0;
                case AdapterWarmupOutcome.Error: return 1;
                case AdapterWarmupOutcome.HardLimit: return 3;
                case AdapterWarmupOutcome.Busy: return 10;
                case AdapterWarmupOutcome.Skipped: return 11;
                case AdapterWarmupOutcome.NoFiles: return 12;
                case AdapterWarmupOutcome.Timeout: return 20;
                case AdapterWarmupOutcome.Died: return 21;
                // Outcomes not listed above map to exit code 4.
                default: return 4;
            }
        }

        /// <summary>Wire name of an outcome.</summary>
        private static string Name(AdapterWarmupOutcome outcome)
        {
            switch (outcome)
            {
                case AdapterWarmupOutcome.Ok: return "ok";
                case AdapterWarmupOutcome.Busy: return "busy";
                case AdapterWarmupOutcome.NoFiles: return "no_files";
                case AdapterWarmupOutcome.Skipped: return "skipped";
                case AdapterWarmupOutcome.Timeout: return "timeout";
                case AdapterWarmupOutcome.Died: return "process_died";
                case AdapterWarmupOutcome.Error: return "app_error";
                case AdapterWarmupOutcome.HardLimit: return "hard_limit";
                default: return "unknown";
            }
        }

        /// <summary>The record: <c>outcome=… elapsed_ms=… [code=…] [detail=…] at=…</c>, one line.</summary>
        public static string FormatValue(AdapterWarmupOutcome outcome, int elapsedMs, int? exitCode, string detail)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("outcome=").Append(Name(outcome));
            // A negative elapsed time is written as 0.
            sb.Append(" elapsed_ms=").Append(Math.Max(0, elapsedMs).ToString(CultureInfo.InvariantCulture));
            if (exitCode.HasValue)
            {
                // The code is written as eight hex digits. A negative code appears in two's
                // complement, so -1 becomes 0xFFFFFFFF.
                sb.Append(" code=0x").Append(exitCode.Value.ToString("X8", CultureInfo.InvariantCulture));
            }
            // The detail is reduced to one token so the record stays splittable on spaces and "=".
            string clean = OneToken(detail);
            if (clean.Length > 0) sb.Append(" detail=").Append(clean);
            sb.Append(" at=").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>Writes the record for the next start; <paramref name="path"/> null — the
        /// machine-wide default. False when it could not be written.</summary>
        public static bool TrySave(string value, string path)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string file = string.IsNullOrEmpty(path) ? DefaultPath() : path;
            string temp = file + ".tmp";
            try
            {
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The record is written to a .tmp sibling first, in UTF-8 without a BOM, then
                // swapped in, so a reader never sees a half-written record.
                File.WriteAllText(temp, value + Environment.NewLine, new UTF8Encoding(false));
                // File.Replace needs an existing target and File.Move fails on one, hence the
                // branch. If a file appears in between, Move throws and the save returns false.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Reads the record once and deletes it. null when there was no warm-up (or no record
        /// yet). <paramref name="removed"/> is false when the file could not be deleted and
        /// will be read again next time.
        /// </summary>
        public static string TryTakeOnce(string path, out bool removed)
        {
            removed = false;
            string file = string.IsNullOrEmpty(path) ? DefaultPath() : path;
            string text;
            try
            {
                if (!File.Exists(file)) return null;
                text = File.ReadAllText(file, Encoding.UTF8);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (System.Security.SecurityException) { return null; }

            try
            {
                // A failed delete still returns the record with removed false, so it may be
                // reported again on the next start.
                File.Delete(file);
                removed = true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            string line = FirstLine(text);
            // A file with no non-blank line counts as no record.
            return line.Length == 0 ? null : line;
        }

        private static string DefaultPath()
        {
            // A machine-wide folder keeps the path the same whichever account runs the warm-up or
            // the later start.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Cydatra", ResultFileName);
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Only the first non-blank line counts; it is trimmed and cut to 400 characters.
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = line.Trim();
                if (trimmed.Length > 0) return trimmed.Length > MaxRecordChars ? trimmed.Substring(0, MaxRecordChars) : trimmed;
            }
            return string.Empty;
        }

        private static string OneToken(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return string.Empty;
            StringBuilder sb = new StringBuilder(Math.Min(detail.Length, MaxDetailChars));
            foreach (char c in detail)
            {
                if (sb.Length >= MaxDetailChars) break;
                // Whitespace and "=" become "_", and other control characters become "?". Output
                // stops at 160 characters, and underscores at the edges are trimmed: " disk
                // full\n" gives "disk_full".
                sb.Append(char.IsWhiteSpace(c) || c == '=' ? '_' : (char.IsControl(c) ? '?' : c));
            }
            return sb.ToString().Trim('_');
        }
    }
}
