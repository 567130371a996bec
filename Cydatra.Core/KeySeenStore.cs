/*
 * Remembers, in one small file under the roaming application-data folder, when a subscription URL
 * was first seen, and reports how many seconds have passed since then. The file holds a single
 * record: a 16-hex-character hash of the URL and a Unix-seconds timestamp joined by '|'. Noting a
 * different URL therefore replaces the previous record. Note, SecondsSince and Clear share one
 * lock inside this process, and each catches every exception, so file trouble shows up as Unknown
 * or as a skipped write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cydatra.Core
{
    public static class KeySeenStore
    {
        /// <summary>
        /// Upper bound for reported ages. Clamp keeps larger differences at this value, so they
        /// still fit an int.
        /// </summary>
        public const int MaxSeconds = 10000000;
        public const int Unknown = -1;

        /// <summary>
        /// Serialises the read-check-write in Note against SecondsSince and Clear within this
        /// process.
        /// </summary>
        private static readonly object Sync = new object();

        private static string PathFor()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Cydatra", "key.seen.txt");
        }

        public static void Note(string subUrl, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(subUrl))
                return;
            lock (Sync)
            {
                try
                {
                    var path = PathFor();
                    // A missing file is passed on as null, which AgeFromRecord treats as no
                    // record.
                    var stored = File.Exists(path) ? File.ReadAllText(path) : null;
                    // A record that already matches this URL keeps its original first-seen time.
                    // Rewriting it would reset the age to zero on every call.
                    if (AgeFromRecord(stored, subUrl, nowUtc) != Unknown)
                        return;
                    var dir = System.IO.Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    // Overwrites the whole file, so the record of any other URL is dropped.
                    File.WriteAllText(path, Encode(subUrl, nowUtc));
                }
                catch (Exception) { }
            }
        }

        public static int SecondsSince(string subUrl, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(subUrl))
                return Unknown;
            lock (Sync)
            {
                try
                {
                    var path = PathFor();
                    // A missing file, a malformed record or a record for another URL all give
                    // Unknown.
                    return File.Exists(path)
                        ? AgeFromRecord(File.ReadAllText(path), subUrl, nowUtc) : Unknown;
                }
                catch (Exception) { return Unknown; }
            }
        }

        public static void Clear()
        {
            lock (Sync)
            {
                try
                {
                    var path = PathFor();
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception) { }
            }
        }

        public static string Encode(string subUrl, DateTime firstSeenUtc)
        {
            // Example: a URL whose key is K, seen at Unix second 1700, encodes as "K|1700", which
            // TryDecode accepts back.
            return KeyOf(subUrl) + "|" + UnixSeconds(firstSeenUtc)
                .ToString(CultureInfo.InvariantCulture);
        }

        public static int AgeFromRecord(string stored, string subUrl, DateTime nowUtc)
        {
            string key;
            long firstSeenUnix;
            if (!TryDecode(stored, out key, out firstSeenUnix)
                || !string.Equals(key, KeyOf(subUrl), StringComparison.Ordinal))
                return Unknown;
            // Example: first seen at 1000 and now 1090 gives 90. A clock set back below 1000 gives
            // 0 through Clamp.
            return Clamp(UnixSeconds(nowUtc) - firstSeenUnix);
        }

        public static bool TryDecode(string stored, out string key, out long firstSeenUnix)
        {
            key = null;
            firstSeenUnix = 0;
            if (string.IsNullOrEmpty(stored))
                return false;
            var parts = stored.Trim().Split('|');
            // Accepts only two '|'-separated parts, a 16-character key as KeyOf produces and an
            // integer timestamp. Surrounding whitespace, such as a trailing newline, was trimmed
            // off the whole string first.
            if (parts.Length != 2 || parts[0].Length != 16
                || !long.TryParse(parts[1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out firstSeenUnix))
                return false;
            key = parts[0];
            return true;
        }

        public static int Clamp(long seconds)
        {
            if (seconds < 0) return 0;
            return seconds > MaxSeconds ? MaxSeconds : (int)seconds;
        }

        public static string KeyOf(string subUrl)
        {
            using (var sha = SHA256.Create())
            {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(subUrl ?? string.Empty));
                var sb = new StringBuilder(16);
                // Keeps only the first 8 bytes of the SHA-256 digest, written as 16 lowercase hex
                // characters. Null hashes the same as an empty string.
                for (var i = 0; i < 8; i++)
                    sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private static long UnixSeconds(DateTime utc)
        {
            // A DateTime of Unspecified kind is treated as local time by ToUniversalTime. The cast
            // drops fractional seconds.
            return (long)(utc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                .TotalSeconds;
        }
    }
}
