using System;
using System.Globalization;
using System.IO;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App.Content {
    /// <summary>
    /// On-disk copy of the last good content envelope. Lives next to the other
    /// app data (<see cref="AppPaths.DataDir"/>). A snapshot is only handed
    /// back for the bucket it was saved for; its age is judged from
    /// <c>fetchedAtMs</c> and the TTL.
    /// </summary>
    public static class ContentCache {
        /// <summary>Subdirectory of <see cref="AppPaths.DataDir"/>.</summary>
        public const string DirectoryName = "content";
        /// <summary>File name. Written via a sibling <c>.tmp</c> + replace.</summary>
        public const string FileName = "content.json";

        /// <summary>The cache directory, created on demand. Never null.</summary>
        public static string Dir {
            get {
                string dir = Path.Combine(AppPaths.DataDir, DirectoryName);
                // Runs on every access to Dir or FilePath, so a data directory removed while the
                // app runs is recreated instead of making later writes fail.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Full path of the cache file.</summary>
        public static string FilePath {
            get { return Path.Combine(Dir, FileName); }
        }

        /// <summary>
        /// The identity a cached envelope is valid for. Any difference
        /// (another client build, another language or slot set) makes
        /// <see cref="Load"/> refuse it.
        /// </summary>
        public static string BuildBucket(string slots) {
            // Only the slot set varies here. The fixed prefix is part of the identity, so changing
            // it makes Load refuse every file saved before the change.
            return "legacy|1.4.119|ru|" + (slots ?? string.Empty);
        }

        /// <summary>
        /// The cached snapshot, or <c>null</c> if there is none, it is
        /// corrupt, or it belongs to a different bucket.
        /// </summary>
        public static ContentSnapshot Load(string bucket) {
            string text;
            string path = SafePath();
            if (path == null) return null;
            try {
                if (!File.Exists(path)) return null;
                var info = new FileInfo(path);
                // Checked before reading, so an oversized file is never pulled into memory. Such a
                // file is deleted, since Save never writes one this large.
                if (info.Length > ContentModel.MaxCacheBytes) {
                    Delete();
                    return null;
                }
                text = File.ReadAllText(path, Encoding.UTF8);
            } catch (Exception) {
                return null;
            }

            try {
                var root = Json.ParseObject(text);
                // A schema mismatch, an empty body or a parse failure deletes the file. A bucket
                // mismatch below only returns null and leaves the file in place for the bucket it
                // was saved for.
                if (Json.GetInt(root, "schema", 0) != ContentModel.Schema) {
                    Delete();
                    return null;
                }
                var snapshot = new ContentSnapshot {
                    Body = Json.GetString(root, "body"),
                    ETag = Json.GetString(root, "etag"),
                    Rev = Json.GetInt(root, "rev", 0),
                    FetchedAtMs = ReadLong(root, "fetchedAtMs"),
                    Bucket = Json.GetString(root, "bucket"),
                };
                if (string.IsNullOrEmpty(snapshot.Body)) {
                    Delete();
                    return null;
                }
                if (!string.Equals(snapshot.Bucket, bucket, StringComparison.Ordinal)) {
                    return null;
                }
                return snapshot;
            } catch (Exception) {
                Delete();
                return null;
            }
        }

        /// <summary>
        /// Atomically replace the cache: sibling <c>.tmp</c> + File.Replace,
        /// never a direct write of the live file. False on any I/O fault;
        /// the caller keeps its in-memory snapshot regardless.
        /// </summary>
        public static bool Save(ContentSnapshot snapshot) {
            if (snapshot == null || string.IsNullOrEmpty(snapshot.Body)) return false;
            string text = Serialize(snapshot);
            // This is the same limit Load applies to the file length. The text is written without
            // a byte-order mark, so this count equals the file size and a saved file always passes
            // Load's check.
            if (Encoding.UTF8.GetByteCount(text) > ContentModel.MaxCacheBytes) return false;
            string path = SafePath();
            if (path == null) return false;
            string tmp = path + ".tmp";
            try {
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save moves the temp
                // file into place instead.
                if (File.Exists(path)) {
                    File.Replace(tmp, path, null);
                } else {
                    File.Move(tmp, path);
                }
                return true;
            } catch (Exception) {
                // Cleanup is best effort; a leftover .tmp is overwritten by the next WriteAllText
                // anyway.
                try { File.Delete(tmp); } catch (Exception) { }
                return false;
            }
        }

        /// <summary>Remove the cache file, if any.</summary>
        public static void Delete() {
            try {
                string path = SafePath();
                if (path != null && File.Exists(path)) File.Delete(path);
            } catch (Exception) { }
        }

        /// <summary>
        /// Whether content is older than its TTL. A file that claims to be
        /// from the future (negative age) is treated as stale so a skewed
        /// clock cannot pin stale content forever.
        /// </summary>
        public static bool IsStale(long fetchedAtMs, long nowMs, int ttlS) {
            // ReadLong also yields 0 for a missing, negative or non-numeric timestamp, so such a
            // snapshot always counts as stale.
            if (fetchedAtMs <= 0) return true;
            if (fetchedAtMs > nowMs) return true;
            // The TTL is clamped first. For example, ttlS 300 becomes 900, so content fetched
            // exactly 900000 ms ago is already stale.
            return (nowMs - fetchedAtMs) >= ((long)ContentModel.ClampTtl(ttlS) * 1000L);
        }

        /// <summary>Current wall time in Unix milliseconds (UTC).</summary>
        public static long NowMs() {
            return ToUnixMs(DateTime.UtcNow);
        }

        /// <summary>Format a UTC instant as Unix milliseconds (UTC).</summary>
        public static long ToUnixMs(DateTime utc) {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // ToUniversalTime treats a DateTime of Unspecified kind as local time. The cast
            // truncates, so 1.9 ms becomes 1.
            return (long)(utc.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Serialize the snapshot with its schema, bucket and timestamp.
        /// </summary>
        public static string Serialize(ContentSnapshot snapshot) {
            // Body must be non-null. Save rejects a null or empty body before calling this.
            var sb = new StringBuilder(snapshot.Body.Length + 256);
            sb.Append('{');
            sb.Append("\"schema\":").Append(ContentModel.Schema.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"etag\":").Append(Json.Quote(snapshot.ETag ?? string.Empty)).Append(',');
            sb.Append("\"rev\":").Append(snapshot.Rev.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"fetchedAtMs\":").Append(snapshot.FetchedAtMs.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"bucket\":").Append(Json.Quote(snapshot.Bucket ?? string.Empty)).Append(',');
            sb.Append("\"body\":").Append(Json.Quote(snapshot.Body));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Inverse of <see cref="Serialize"/>; null on anything malformed.</summary>
        public static ContentSnapshot Deserialize(string text) {
            try {
                var root = Json.ParseObject(text);
                // Unlike Load, this checks neither the bucket nor an empty body, and it never
                // deletes the file. Callers must apply those checks themselves.
                if (Json.GetInt(root, "schema", 0) != ContentModel.Schema) return null;
                return new ContentSnapshot {
                    Body = Json.GetString(root, "body"),
                    ETag = Json.GetString(root, "etag"),
                    Rev = Json.GetInt(root, "rev", 0),
                    FetchedAtMs = ReadLong(root, "fetchedAtMs"),
                    Bucket = Json.GetString(root, "bucket"),
                };
            } catch (Exception) {
                return null;
            }
        }

        private static long ReadLong(System.Collections.Generic.Dictionary<string, object> obj, string key) {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value) || !(value is double)) return 0L;
            double d = (double)value;
            // 9.2e18 stays below long.MaxValue, so the cast cannot overflow. NaN, negative and
            // oversized values read as 0, which IsStale treats as stale.
            if (double.IsNaN(d) || d < 0 || d > 9.2e18) return 0L;
            return (long)d;
        }

        private static string SafePath() {
            // FilePath creates the directory and can throw on I/O or access errors. Null here
            // makes Load return null, Save return false and Delete do nothing.
            try { return FilePath; } catch (Exception) { return null; }
        }
    }
}
