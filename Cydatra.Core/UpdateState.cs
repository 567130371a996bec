/*
 * Keeps the update state in a line-per-key text file (Key=value) under a "state" folder beside the
 * executable, including the anti-rollback counters MinSeq and KeyEpoch. Save writes a temporary
 * file, flushes it to disk, then swaps it in and keeps the previous file as ".bak". Load tries the
 * main file, then the backup, and otherwise returns defaults. A file counts as trusted only if it
 * contains "End=1" and no negative counter. Format writes End=1 as the last line, so a file cut
 * short before its end parses as untrusted. Callers raise counters with RaiseMinSeq and
 * RaiseKeyEpoch and then call Save.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Durable update anti-rollback state, stored under the executable directory.
    /// </summary>
    public sealed class UpdateState
    {
        public const string DirectoryName = "state";
        public const string FileName = "update-state.txt";
        public const string EndMarker = "End=1";

        public const int CurrentVersion = 1;

        public int Version = CurrentVersion;
        public long MinSeq;
        public int KeyEpoch;
        public string Branch = string.Empty;
        public string Channel = string.Empty;
        public string BaseVersion = string.Empty;
        public string InstalledVersion = string.Empty;
        public string HealthyVersion = string.Empty;
        public long PendingCommitSeq;
        public int FailCount;
        public DateTime UpdatedUtc;
        /// <summary>
        /// After Load this is true only for a parsed file that passed the checks, or for a fresh
        /// install with neither file present.
        /// </summary>
        public bool IsTrusted = true;
        /// <summary>
        /// Set by Load whenever a main or backup file was found, even if neither could be trusted.
        /// </summary>
        public bool Existed;

        public static string ProgramDirectory
        {
            get
            {
                try
                {
                    // Location can be empty, or throw NotSupportedException for a dynamic
                    // assembly. Both cases fall back to the application base directory.
                    var location = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(location))
                    {
                        var dir = System.IO.Path.GetDirectoryName(location);
                        if (!string.IsNullOrEmpty(dir))
                            return dir;
                    }
                }
                catch (NotSupportedException) { }
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static string DefaultPath
        {
            get
            {
                return System.IO.Path.Combine(
                    System.IO.Path.Combine(ProgramDirectory, DirectoryName), FileName);
            }
        }

        public static string BackupPathFor(string path)
        {
            return path + ".bak";
        }

        public static UpdateState Load(string path = null)
        {
            var file = path ?? DefaultPath;

            // A trusted main file wins. An untrusted or unreadable one falls through to the
            // backup.
            var state = TryRead(file);
            if (state != null)
            {
                state.Existed = true;
                return state;
            }
            var backup = TryRead(BackupPathFor(file));
            if (backup != null)
            {
                backup.Existed = true;
                return backup;
            }

            // Files exist but none could be trusted, so the defaults are returned untrusted and
            // marked as Existed. Only a true first run yields trusted defaults.
            var freshInstall = !File.Exists(file) && !File.Exists(BackupPathFor(file));
            return new UpdateState { IsTrusted = freshInstall, Existed = !freshInstall };
        }

        private static UpdateState TryRead(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                var state = Parse(File.ReadAllLines(path));
                // Untrusted content is reported as null, so Load can move on to the backup.
                return state.IsTrusted ? state : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static UpdateState Parse(string[] lines)
        {
            // Starts untrusted and becomes trusted only through an End line with value "1". The
            // last End line read decides.
            var state = new UpdateState { IsTrusted = false };
            if (lines == null)
                return state;
            foreach (var raw in lines)
            {
                var eq = raw.IndexOf('=');
                // Lines without '=' or starting with '=' are skipped, and unknown keys fall
                // through the switch. Values keep everything after the first '=', including
                // further '=' characters.
                if (eq <= 0)
                    continue;
                var key = raw.Substring(0, eq);
                var value = raw.Substring(eq + 1);
                switch (key)
                {
                    case "Version": state.Version = ParseInt(value); break;
                    case "MinSeq": state.MinSeq = ParseLong(value); break;
                    case "KeyEpoch": state.KeyEpoch = ParseInt(value); break;
                    case "Branch": state.Branch = value; break;
                    case "Channel": state.Channel = value; break;
                    case "BaseVersion": state.BaseVersion = value; break;
                    case "InstalledVersion": state.InstalledVersion = value; break;
                    case "HealthyVersion": state.HealthyVersion = value; break;
                    case "PendingCommitSeq": state.PendingCommitSeq = ParseLong(value); break;
                    case "FailCount": state.FailCount = ParseInt(value); break;
                    case "UpdatedUtc": state.UpdatedUtc = ParseUtc(value); break;
                    case "End": state.IsTrusted = value == "1"; break;
                }
            }
            // Any negative counter withdraws trust, even when End=1 was present.
            if (state.MinSeq < 0 || state.KeyEpoch < 0 || state.PendingCommitSeq < 0 || state.FailCount < 0)
                state.IsTrusted = false;
            return state;
        }

        public string[] Format()
        {
            var u = CultureInfo.InvariantCulture;
            return new System.Collections.Generic.List<string>
            {
                "Version=" + Version.ToString(u),
                "MinSeq=" + MinSeq.ToString(u),
                "KeyEpoch=" + KeyEpoch.ToString(u),
                "Branch=" + OneLine(Branch),
                "Channel=" + OneLine(Channel),
                "BaseVersion=" + OneLine(BaseVersion),
                "InstalledVersion=" + OneLine(InstalledVersion),
                "HealthyVersion=" + OneLine(HealthyVersion),
                "PendingCommitSeq=" + PendingCommitSeq.ToString(u),
                "FailCount=" + FailCount.ToString(u),
                "UpdatedUtc=" + (UpdatedUtc == DateTime.MinValue ? string.Empty
                    : UpdatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", u)),
                EndMarker,
            }.ToArray();
        }

        public void Save(string path = null)
        {
            var file = path ?? DefaultPath;
            var dir = System.IO.Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Saving stamps the object itself, so UpdatedUtc changes on the caller's instance.
            UpdatedUtc = DateTime.UtcNow;

            var temp = file + ".tmp";
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                foreach (var line in Format())
                    writer.WriteLine(line);
                writer.Flush();
                // Flush(true) pushes the bytes to disk before the swap, so the renamed file is
                // complete.
                fs.Flush(true);
            }

            if (File.Exists(file))
            {
                var backup = BackupPathFor(file);
                try
                {
                    // File.Replace swaps the new file in and keeps the previous file as the backup
                    // that Load falls back to.
                    File.Replace(temp, file, backup, ignoreMetadataErrors: true);
                }
                catch (IOException)
                {
                    // The fallback deletes the old file and then moves the new one into place. No
                    // backup is made on this path.
                    File.Delete(file);
                    File.Move(temp, file);
                }
                catch (PlatformNotSupportedException)
                {
                    File.Delete(file);
                    File.Move(temp, file);
                }
            }
            else
            {
                File.Move(temp, file);
            }
        }

        public bool RaiseMinSeq(long seq)
        {
            // Only a strictly higher value is accepted. Equal or lower returns false and leaves
            // MinSeq unchanged.
            if (seq <= MinSeq)
                return false;
            MinSeq = seq;
            return true;
        }

        public bool RaiseKeyEpoch(int epoch)
        {
            // Unlike RaiseMinSeq, an equal epoch is accepted and reports true.
            if (epoch < KeyEpoch)
                return false;
            KeyEpoch = epoch;
            return true;
        }

        private static int ParseInt(string value)
        {
            int parsed;
            // A failed parse leaves 0, so a garbled number reads as zero rather than failing the
            // whole file.
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
            return parsed;
        }

        private static long ParseLong(string value)
        {
            long parsed;
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
            return parsed;
        }

        private static DateTime ParseUtc(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return DateTime.MinValue;
            return parsed;
        }

        private static string OneLine(string value)
        {
            // Stripping CR and LF keeps a value on its own line, so it cannot add lines that Parse
            // would read as other keys.
            return value == null ? string.Empty : value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }
}
