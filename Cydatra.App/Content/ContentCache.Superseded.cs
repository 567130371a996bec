/*
 * Stores one content snapshot as a JSON wrapper file, using the same temp-file swap as the bypass
 * cache but with schema 2, a 128 KiB body ceiling and body validation. Read rejects and deletes
 * oversized, unparsable or wrong-schema files. It also deletes files whose body fails
 * ContentValidator, unless the failure reason is a build mismatch. Such a file is kept and
 * reported through the foreign flag. Save refuses bodies that do not validate, and the path
 * overloads let callers work with files other than FilePath.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App.Content
{
    public sealed class ContentSnapshot
    {
        public string Body;
        public string ETag;
        public int Rev;
        /// <summary>
        /// UTC milliseconds. This is 0 when the stored value was missing or not positive.
        /// </summary>
        public long FetchedAtMs;
        public string Bucket;
    }

    public static class ContentCache
    {
        public const int Schema = 2;
        public const string DirectoryName = "content";
        public const string FileName = "content.json";
        public const int MaxFileBytes = 131072 + 4096; // потолок тела ContentApi + запас на обёртку

        public static string Dir
        {
            get
            {
                string path = Path.Combine(AppPaths.DataDir, DirectoryName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string FilePath { get { return Path.Combine(Dir, FileName); } }

        public static ContentSnapshot Load()
        {
            return Load(FilePath);
        }

        public static ContentSnapshot Load(string path)
        {
            // This overload discards the foreign flag.
            bool foreign = false;
            return Read(path, ref foreign);
        }

        /// <summary>Как Load, но сообщает, что файл записан чужой сборкой.</summary>
        public static ContentSnapshot Load(string path, ref bool foreign)
        {
            // The flag is reset first so a caller's earlier value does not survive an early
            // return.
            foreign = false;
            return Read(path, ref foreign);
        }

        private static ContentSnapshot Read(string path, ref bool foreign)
        {
            if (path == null) return null;
            try
            {
                if (!File.Exists(path)) return null;
                FileInfo info = new FileInfo(path);
                // Oversized files are deleted before they are read.
                if (info.Length > MaxFileBytes) { Delete(path); return null; }
                byte[] bytes = File.ReadAllBytes(path);
                // Decoding goes through Utf8.Strict. Any exception from reading, decoding or
                // validation returns null and leaves the file on disk.
                string text = Utf8.Strict.GetString(bytes);
                ContentSnapshot snapshot = Deserialize(text);
                if (snapshot == null || snapshot.Body == null) { Delete(path); return null; }
                string keep;
                // The else belongs to the inner if. A body that fails validation is deleted unless
                // its reason code is BuildMismatchReason; in that case the snapshot is still
                // returned with foreign set.
                if (!ContentValidator.Validate(snapshot.Body, out keep, null))
                    // Чужая сборка — не порча: файл не удаляется.
                    if (ContentValidator.ReasonCode(snapshot.Body) != ContentValidator.BuildMismatchReason) { Delete(path); return null; }
                    else foreign = true;
                return snapshot;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string RepairEtag(string body, string etag)
        {
            // The ETag is returned only for a body that validates. For an invalid body the result
            // is null, so the next ContentApi.Fetch sends no If-None-Match and receives the full
            // content.
            return ContentValidator.Validate(body) ? etag : null;
        }

        public static bool Save(ContentSnapshot snapshot)
        {
            return Save(FilePath, snapshot);
        }

        public static bool Save(string path, ContentSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Body == null || path == null) return false;
            // Validation runs before serialization, so an invalid body never reaches disk through
            // Save.
            if (!ContentValidator.Validate(snapshot.Body)) return false;
            string text = Serialize(snapshot);
            // The size is counted in UTF-8 bytes of the whole wrapper, the unit Read compares with
            // the file length.
            if (Encoding.UTF8.GetByteCount(text) > MaxFileBytes) return false;
            string tmp = path + ".tmp";
            try
            {
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // The text is written to .tmp first, then swapped in with Replace, or with Move on
                // a first save. On failure the temp file is removed and false is returned.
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

        public static void Delete() { Delete(FilePath); }

        public static void Delete(string path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        public static string Serialize(ContentSnapshot snapshot)
        {
            // Keys go out in a fixed order with invariant number formatting; the capacity is body
            // length plus 512.
            return new StringBuilder(512 + (snapshot.Body ?? string.Empty).Length)
                .Append('{')
                .Append("\"schema\":").Append(Schema.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"etag\":").Append(Json.Quote(snapshot.ETag ?? string.Empty)).Append(',')
                .Append("\"rev\":").Append(snapshot.Rev.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"fetchedAtMs\":").Append(snapshot.FetchedAtMs.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"bucket\":").Append(Json.Quote(snapshot.Bucket ?? string.Empty)).Append(',')
                .Append("\"body\":").Append(Json.Quote(snapshot.Body ?? string.Empty))
                .Append('}')
                .ToString();
        }

        public static ContentSnapshot Deserialize(string text)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, object> root = Json.ParseObject(text);
                // Files from another schema value, or with no schema at all, are rejected.
                if (Json.GetInt(root, "schema", 0) != Schema) return null;
                string body = Json.GetString(root, "body");
                if (body == null) return null;
                long? at = Json.GetNullableLong(root, "fetchedAtMs");
                return new ContentSnapshot
                {
                    Body = body,
                    ETag = Json.GetString(root, "etag"),
                    Rev = Json.GetInt(root, "rev", 0),
                    FetchedAtMs = at.HasValue && at.Value > 0 ? at.Value : 0,
                    Bucket = Json.GetString(root, "bucket") ?? string.Empty
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
