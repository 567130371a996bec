/*
 * Turns a UTF-8 JSON release description into a read-only object that can only be built through
 * TryParse, since the constructor is private. The bytes go through ReleaseJson.TryReadObject into
 * a dictionary. The type tag is checked, then scalar fields are read with defaults. A missing seq
 * or version, or an unknown kind, rejects the document. Finally the optional files and delete
 * arrays are collected. Expired is never set here; its internal setter leaves it to other code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cydatra.Core;

namespace Cydatra.Core
{
    /// <summary>Документ релиза.</summary>
    public sealed class ReleaseDocument
    {
        /// <summary>
        /// Filled only inside TryParse; Files and Delete hand out read-only wrappers over these
        /// same lists, so callers can read but not change them.
        /// </summary>
        private readonly List<ReleaseFile> _files = new List<ReleaseFile>();
        private readonly List<string> _delete = new List<string>();

        /// <summary>
        /// Starts every string as empty and the kind as Installer, so a half-built instance never
        /// exposes nulls.
        /// </summary>
        private ReleaseDocument()
        {
            Build = string.Empty;
            Arch = string.Empty;
            Channel = string.Empty;
            Version = string.Empty;
            MinSupported = string.Empty;
            Notes = string.Empty;
            BlobBase = string.Empty;
            Kind = ReleaseKind.Installer;
        }

        public ReleaseKind Kind { get; private set; }

        /// <summary>
        /// Просроченный документ годится только чтобы подобрать по порядку более поздний,
        /// а к установке и к authorize не допускается.
        /// </summary>
        public bool Expired { get; internal set; }

        /// <summary>
        /// TryParse sets -1 when seq is absent or not a number, and such documents are rejected; a
        /// fractional value is truncated by the cast, e.g. 7.9 becomes 7.
        /// </summary>
        public long Seq { get; private set; }
        public string Build { get; private set; }
        public string Arch { get; private set; }
        public string Channel { get; private set; }
        public string Version { get; private set; }
        /// <summary>
        /// DateTime.MinValue when the field is missing or matches neither accepted UTC format;
        /// TryParse does not reject that.
        /// </summary>
        public DateTime IssuedAt { get; private set; }
        public DateTime NotAfter { get; private set; }
        public bool Mandatory { get; private set; }
        public string MinSupported { get; private set; }
        public string Notes { get; private set; }
        public string BlobBase { get; private set; }

        public System.Collections.ObjectModel.ReadOnlyCollection<ReleaseFile> Files
        {
            // A new wrapper is created on each read, but it still reflects the underlying list.
            get { return new System.Collections.ObjectModel.ReadOnlyCollection<ReleaseFile>(_files); }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> Delete
        {
            get { return new System.Collections.ObjectModel.ReadOnlyCollection<string>(_delete); }
        }

        /// <summary>
        /// On failure it returns false with a reason in error and release left null; on success
        /// error stays null.
        /// </summary>
        public static bool TryParse(byte[] document, out ReleaseDocument release, out string error)
        {
            release = null; error = null;
            Dictionary<string, object> root;
            if (!ReleaseJson.TryReadObject(document, out root, out error)) return false;

            // Exact, case-sensitive match, so a JSON document of another kind is refused before
            // any field is read.
            if (!string.Equals(Json.GetString(root, "type"), "cydatra.release", StringComparison.Ordinal))
            {
                error = "документ не является описанием релиза";
                return false;
            }
            // A seq given as a string, e.g. "5", is not a double and falls back to -1, which the
            // check below rejects.
            var r = new ReleaseDocument
            {
                Seq = (long)ReleaseJson.GetDouble(root, "seq", -1),
                Build = Json.GetString(root, "build") ?? string.Empty,
                Arch = Json.GetString(root, "arch") ?? string.Empty,
                Channel = Json.GetString(root, "channel") ?? string.Empty,
                Version = Json.GetString(root, "version") ?? string.Empty,
                IssuedAt = ReleaseJson.ParseUtc(Json.GetString(root, "issuedAt")),
                NotAfter = ReleaseJson.ParseUtc(Json.GetString(root, "notAfter")),
                Mandatory = Json.GetBool(root, "mandatory", false),
                MinSupported = Json.GetString(root, "minSupported") ?? string.Empty,
                Notes = Json.GetString(root, "notes") ?? string.Empty,
                BlobBase = Json.GetString(root, "blobBase") ?? string.Empty
            };
            if (r.Seq < 0) { error = "в документе релиза нет номера seq"; return false; }
            if (r.Version.Length == 0) { error = "в документе релиза нет версии"; return false; }

            // неизвестный вид релиза - отказ, а не установка по умолчанию
            string kind = Json.GetString(root, "kind");
            // An absent or empty kind means Installer; any other text fails instead of guessing.
            if (string.IsNullOrEmpty(kind) || string.Equals(kind, "installer", StringComparison.Ordinal))
                r.Kind = ReleaseKind.Installer;
            else if (string.Equals(kind, "blobs", StringComparison.Ordinal))
                r.Kind = ReleaseKind.Blobs;
            else { error = "неизвестный вид релиза: " + kind; return false; }

            object filesNode;
            // A files value that is not an array is ignored, leaving the list empty; non-object
            // entries are skipped, size defaults to 0, and path or sha256 may be null.
            if (root.TryGetValue("files", out filesNode) && filesNode is List<object> files)
            {
                foreach (var n in files)
                {
                    var o = n as Dictionary<string, object>;
                    if (o == null) continue;
                    r._files.Add(new ReleaseFile(Json.GetString(o, "path"),
                        (long)ReleaseJson.GetDouble(o, "size", 0),
                        Json.GetString(o, "sha256")));
                }
            }
            object deleteNode;
            if (root.TryGetValue("delete", out deleteNode) && deleteNode is List<object> del)
            {
                foreach (var n in del)
                {
                    var s = n as string;
                    // Empty and non-string entries are dropped; duplicates are kept.
                    if (!string.IsNullOrEmpty(s)) r._delete.Add(s);
                }
            }
            // Assigned only here, so every early return leaves release null.
            release = r;
            return true;
        }

    }
}
