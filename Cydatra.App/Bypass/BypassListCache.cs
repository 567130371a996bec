/*
 * Persists one bypass list snapshot as a small JSON wrapper file under the application's data
 * directory, apart from the content cache. Save serializes the snapshot, refuses anything over
 * MaxFileBytes and swaps the file in through a temporary copy. Load reverses this and deletes a
 * file that is oversized or fails Deserialize, while plain IO errors just return null. IsStale and
 * NowMs give the store a shared millisecond Unix clock for TTL checks. SafePath turns any failure
 * to resolve or create the directory into a null path, which the public methods treat as nothing
 * stored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Cydatra.App.Content;
using Cydatra.Core;

namespace Cydatra.App.Bypass
{
    /// <summary>
    /// Plain data carried between the store and the file. Body is the raw server JSON, kept so the
    /// list can be parsed again on the next start.
    /// </summary>
    public sealed class BypassListSnapshot
    {
        public string Body;
        public string ETag;
        public string ListVersion;
        /// <summary>UTC, мс. 0 — время получения неизвестно.</summary>
        public long FetchedAtMs;
        /// <summary>
        /// Seconds taken from the parsed list. Deserialize clamps this through BypassList.ClampTtl
        /// and defaults a missing value to 21600.
        /// </summary>
        public int TtlS;
    }

    /// <summary>
    /// Кеш списка — отдельный файл рядом с ContentCache, отдельной схемы и тела: смешивать в
    /// один файл значило бы, что правка формата одного роняет уже записанное другого.
    /// </summary>
    public static class BypassListCache
    {
        public const int Schema = 1;
        public const string DirectoryName = "bypass";
        public const string FileName = "bypass.json";
        /// <summary>
        /// The 256 KiB body ceiling from BypassListApi plus 4 KiB for the wrapper fields. JSON
        /// escaping can make a stored body longer than the received one, and Save then declines to
        /// write it.
        /// </summary>
        public const int MaxFileBytes = 262144 + 4096;

        public static string Dir
        {
            get
            {
                string path = Path.Combine(AppPaths.DataDir, DirectoryName);
                // The directory is created on every access, so callers can write into the returned
                // path without checking it first. A failure here reaches callers through SafePath
                // as null.
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string FilePath { get { return Path.Combine(Dir, FileName); } }

        public static BypassListSnapshot Load()
        {
            string path = SafePath();
            if (path == null) return null;
            try
            {
                if (!File.Exists(path)) return null;
                FileInfo info = new FileInfo(path);
                // An oversized file is removed rather than read, so the same file is not rejected
                // again on every start.
                if (info.Length > MaxFileBytes) { Delete(); return null; }
                string text = File.ReadAllText(path, Encoding.UTF8);
                BypassListSnapshot snapshot = Deserialize(text);
                // Wrong schema, broken JSON and a missing body all end here as null and remove the
                // file. Filesystem exceptions are caught below instead and leave the file in
                // place.
                if (snapshot == null || snapshot.Body == null) { Delete(); return null; }
                return snapshot;
            }
            catch (Exception) { return null; }
        }

        public static bool Save(BypassListSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Body == null) return false;
            string text = Serialize(snapshot);
            // The size check runs on the serialized text in UTF-8 bytes, the same unit Load
            // compares with the file length. Nothing is written that Load would later delete as
            // oversized.
            if (Encoding.UTF8.GetByteCount(text) > MaxFileBytes) return false;
            string path = SafePath();
            if (path == null) return false;
            string tmp = path + ".tmp";
            try
            {
                // Writing a side file first and then swapping it in means an interrupted write
                // leaves either the old file or a stray .tmp, not a half-written bypass.json. The
                // text is written without a BOM.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save uses Move instead.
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
                string path = SafePath();
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        /// <summary>Устарел ли список: время неизвестно, из будущего или старше TTL.</summary>
        public static bool IsStale(long fetchedAtMs, long nowMs, int ttlS)
        {
            // Zero means the fetch time is unknown, and a time later than now means the clock
            // moved back. Both count as stale, so the list is fetched again.
            if (fetchedAtMs <= 0 || fetchedAtMs > nowMs) return true;
            // Example with a TTL that ClampTtl leaves at 600 s: a list fetched at 1,000,000 ms is
            // still fresh at 1,500,000 ms (500,000 < 600,000) and stale from 1,600,000 ms on.
            return nowMs - fetchedAtMs >= BypassList.ClampTtl(ttlS) * 1000L;
        }

        public static long NowMs()
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Milliseconds since the Unix epoch in UTC, truncated toward zero. The store and the
            // snapshot file both use this unit.
            return (long)(DateTime.UtcNow - epoch).TotalMilliseconds;
        }

        public static string Serialize(BypassListSnapshot snapshot)
        {
            // Keys go out in a fixed order and numbers are formatted invariantly, so the file does
            // not depend on the current culture. The capacity of body length plus 256 covers the
            // other fields.
            return new StringBuilder((snapshot.Body ?? string.Empty).Length + 256)
                .Append('{')
                .Append("\"schema\":").Append(Schema.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"etag\":").Append(Json.Quote(snapshot.ETag ?? string.Empty)).Append(',')
                .Append("\"listVersion\":").Append(Json.Quote(snapshot.ListVersion ?? string.Empty)).Append(',')
                .Append("\"fetchedAtMs\":").Append(snapshot.FetchedAtMs.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"ttlS\":").Append(snapshot.TtlS.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"body\":").Append(Json.Quote(snapshot.Body ?? string.Empty))
                .Append('}')
                .ToString();
        }

        public static BypassListSnapshot Deserialize(string text)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, object> root = Json.ParseObject(text);
                // A file written under another Schema value, or without one (read as 0), is
                // rejected rather than interpreted.
                if (Json.GetInt(root, "schema", 0) != Schema) return null;
                string body = Json.GetString(root, "body");
                if (body == null) return null;
                long? at = Json.GetNullableLong(root, "fetchedAtMs");
                return new BypassListSnapshot
                {
                    Body = body,
                    ETag = Json.GetString(root, "etag"),
                    ListVersion = Json.GetString(root, "listVersion") ?? string.Empty,
                    FetchedAtMs = at.HasValue && at.Value > 0 ? at.Value : 0,
                    TtlS = BypassList.ClampTtl(Json.GetInt(root, "ttlS", 21600))
                };
            }
            catch (Exception) { return null; }
        }

        private static string SafePath()
        {
            try { return FilePath; }
            catch (Exception) { return null; }
        }
    }
}
