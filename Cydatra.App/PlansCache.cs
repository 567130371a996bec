using System;
using System.Globalization;
using System.IO;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>The last plans answer kept on disk, with when it was fetched.</summary>
    public sealed class PlansSnapshot
    {
        public string Body;
        public long FetchedAtMs;
    }

    /// <summary>
    /// Keeps the last plans answer on disk so the window can open with the tariffs in it.
    /// </summary>
    public static class PlansCache
    {
        /// <summary>Stored with the body so a stale file is never parsed.</summary>
        public const int Schema = 1;
        public const string FileName = "plans.json";
        /// <summary>Upper bound for the stored file.</summary>
        public const int MaxCacheBytes = 64 * 1024;
        /// <summary>How old a full answer may be before the window throws it away.</summary>
        public const int MaxAgeDays = 30;

        /// <summary>A copy older than this gets the year in its "checked" line.</summary>
        public const int StampYearAfterDays = 180;

        public static bool StampNeedsYear(DateTime snapshotLocal, DateTime nowLocal)
        {
            // A different calendar year always shows the year. Within one year, a copy from 2
            // January seen on 1 August is more than 180 days old, so it shows the year too.
            if (snapshotLocal.Year != nowLocal.Year) return true;
            return (nowLocal - snapshotLocal).TotalDays > StampYearAfterDays;
        }

        public static string FilePath { get { return Path.Combine(AppPaths.DataDir, FileName); } }

        /// <summary>The last successful answer, or null when there is none worth showing.</summary>
        public static PlansSnapshot Load()
        {
            var path = SafePath();
            if (path == null) return null;
            string text;
            try
            {
                if (!File.Exists(path)) return null;
                // A file over 64 KiB is removed rather than read. Save never writes one that
                // large.
                if (new FileInfo(path).Length > MaxCacheBytes) { Delete(); return null; }
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception) { return null; }
            var snapshot = Deserialize(text);
            if (snapshot == null) { Delete(); return null; }
            // A copy that is too old or dated in the future is removed, so it is not kept and
            // retried on every start.
            if (IsExpired(snapshot.FetchedAtMs, NowMs())) { Delete(); return null; }
            return snapshot;
        }

        /// <summary>False when the answer could not be written out; the in-memory copy still serves the run.</summary>
        public static bool Save(string body, long fetchedAtMs)
        {
            // Load would reject either of these anyway: an empty body fails Deserialize and a
            // non-positive time counts as expired.
            if (string.IsNullOrEmpty(body) || fetchedAtMs <= 0) return false;
            var text = Serialize(new PlansSnapshot { Body = body, FetchedAtMs = fetchedAtMs });
            // This is the same byte limit Load checks against the file length, so a file Save has
            // written is never thrown away for its size.
            if (Encoding.UTF8.GetByteCount(text) > MaxCacheBytes) return false;
            var path = SafePath();
            if (path == null) return false;
            // Same volume as the target, so File.Move/Replace is one rename and a killed
            // update can never leave half a file behind.
            var tmp = path + ".tmp";
            try
            {
                // No BOM is written, so the file length equals the byte count checked above.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // File.Replace needs an existing target and File.Move needs none, hence the two
                // branches.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception)
            {
                try { File.Delete(tmp); } catch (Exception) { }
                return false;
            }
        }

        public static void Delete()
        {
            try
            {
                var path = SafePath();
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        /// <summary>True when the copy is too old to trust or cannot be a real fetch time (future).</summary>
        public static bool IsExpired(long fetchedAtMs, long nowMs)
        {
            if (fetchedAtMs <= 0) return true;
            if (fetchedAtMs > nowMs) return true;
            // The long arithmetic matters because 30 days is 2,592,000,000 ms, which is past
            // int.MaxValue. Exactly 30 days old already counts as expired.
            return nowMs - fetchedAtMs >= (long)MaxAgeDays * 24L * 60L * 60L * 1000L;
        }

        public static long NowMs() { return ToUnixMs(DateTime.UtcNow); }

        public static long ToUnixMs(DateTime utc)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Kind Unspecified is taken as local time here. The cast to long drops fractions of a
            // millisecond.
            return (long)(utc.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        /// <summary>Local time of day for "checked" lines; the instant itself is UTC.</summary>
        public static DateTime ToLocal(long unixMs)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMilliseconds(unixMs).ToLocalTime();
        }

        public static string Serialize(PlansSnapshot snapshot)
        {
            var inv = CultureInfo.InvariantCulture;
            return new StringBuilder((snapshot.Body ?? string.Empty).Length + 128)
                .Append('{')
                .Append("\"schema\":").Append(Schema.ToString(inv)).Append(',')
                .Append("\"fetchedAtMs\":").Append(snapshot.FetchedAtMs.ToString(inv)).Append(',')
                .Append("\"body\":").Append(Json.Quote(snapshot.Body ?? string.Empty))
                .Append('}').ToString();
        }

        public static PlansSnapshot Deserialize(string text)
        {
            try
            {
                var root = Json.ParseObject(text);
                // A missing schema reads as 0 and never matches, so the copy is dropped.
                if (Json.GetInt(root, "schema", 0) != Schema) return null;
                var body = Json.GetString(root, "body");
                if (string.IsNullOrEmpty(body)) return null;
                // A missing or bad fetchedAtMs becomes 0, which IsExpired then rejects.
                return new PlansSnapshot { Body = body, FetchedAtMs = ReadLong(root, "fetchedAtMs") };
            }
            catch (Exception) { return null; }
        }

        private static long ReadLong(System.Collections.Generic.Dictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value)) return 0;
            var d = value as double?;
            if (d == null) return 0;
            // 9.2E18 stays just under long.MaxValue, so the cast cannot overflow. NaN must be
            // tested on its own because every comparison with it is false.
            if (double.IsNaN(d.Value) || d.Value < 0 || d.Value > 9.2E18) return 0;
            return (long)d.Value;
        }

        private static string SafePath()
        {
            // Any failure while building the path becomes null, and every caller treats null as
            // "no cache".
            try { return FilePath; }
            catch (Exception) { return null; }
        }
    }
}
