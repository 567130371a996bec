/*
 * Keeps the user's own bypass rules in one JSON file in a folder under the app data directory.
 * Load and Save share one lock, so within the process a read never overlaps a write. Save writes a
 * sibling .tmp file and then swaps it in. Any read problem (no folder, no file, an oversized or
 * unreadable file, a wrong schema) yields BypassRules.Default, and any write problem makes Save
 * return false. Serialize and Deserialize use the same four keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Свой список обхода пользователя на диске: тумблер «Свои сайты», тумблер «Список Cydatra»
    /// и сами сайты. Серверный список сюда не пишется — его держит <see cref="Bypass.BypassListStore"/>
    /// и подмешивает через Compose. Файл лежит рядом с кешем серверного списка, пишется через
    /// соседний <c>.tmp</c> с заменой.
    /// </summary>
    internal static class BypassStore
    {
        /// <summary>
        /// Deserialize rejects a file whose "schema" value is not 1, so Load falls back to
        /// defaults.
        /// </summary>
        private const int Schema = 1;
        private const string DirectoryName = "bypass";
        private const string FileName = "rules.json";
        // 500 имён по 253 символа с кавычками и запятыми — с запасом.
        private const int MaxFileBytes = 160 * 1024;

        private static readonly object Sync = new object();

        /// <summary>
        /// Сохранённые правила; нет файла — <see cref="BypassRules.Default"/> (свои сайты
        /// включены, список Cydatra включён, сайтов нет). Битый файл — тоже Default.
        /// </summary>
        public static BypassRules Load()
        {
            lock (Sync)
            {
                string path = SafePath();
                if (path == null) return BypassRules.Default;
                string text;
                try
                {
                    if (!File.Exists(path)) return BypassRules.Default;
                    // Size is checked before reading, so an oversized file is never pulled into
                    // memory; the limit is 160 × 1024 = 163840 bytes.
                    if (new FileInfo(path).Length > MaxFileBytes)
                    {
                        AppLog.Write("bypass rules file too large, using defaults");
                        return BypassRules.Default;
                    }
                    text = File.ReadAllText(path, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    AppLog.Write("bypass rules read failed: " + ex.GetType().Name);
                    return BypassRules.Default;
                }
                BypassRules rules = Deserialize(text);
                if (rules == null)
                {
                    AppLog.Write("bypass rules file unreadable, using defaults");
                    return BypassRules.Default;
                }
                return rules;
            }
        }

        /// <summary>Записать свои правила. False — записать не удалось, прежний файл цел.</summary>
        public static bool Save(BypassRules rules)
        {
            // A null argument is refused before the lock is taken, and no file is touched.
            if (rules == null) return false;
            // Building the text outside the lock keeps the lock held only for the file work.
            string text = Serialize(rules);
            lock (Sync)
            {
                string path = SafePath();
                if (path == null) return false;
                string tmp = path + ".tmp";
                try
                {
                    File.WriteAllText(tmp, text, new UTF8Encoding(false));
                    // File.Replace needs an existing destination, so the first save moves the temp
                    // file into place instead.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return true;
                }
                catch (Exception ex)
                {
                    AppLog.Write("bypass rules save failed: " + ex.GetType().Name);
                    // Leftover temp file is removed; a failed delete is ignored because the save
                    // is already reported as failed.
                    try { File.Delete(tmp); } catch (Exception) { }
                    return false;
                }
            }
        }

        private static string Serialize(BypassRules rules)
        {
            // Initial capacity is 64 for the fixed keys plus 24 per site, e.g. 10 sites start at
            // 304 characters.
            var sb = new StringBuilder(64 + rules.Sites.Count * 24);
            sb.Append('{');
            sb.Append("\"schema\":").Append(Schema.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"enabled\":").Append(rules.Enabled ? "true" : "false").Append(',');
            sb.Append("\"serverEnabled\":").Append(rules.ServerEnabled ? "true" : "false").Append(',');
            sb.Append("\"sites\":[");
            for (int i = 0; i < rules.Sites.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Json.Quote(rules.Sites[i]));
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static BypassRules Deserialize(string text)
        {
            try
            {
                Dictionary<string, object> root = Json.ParseObject(text);
                // A null root or a schema mismatch returns null, which Load logs as unreadable
                // before using defaults.
                if (root == null || Json.GetInt(root, "schema", 0) != Schema) return null;
                var sites = new List<string>();
                object raw;
                if (root.TryGetValue("sites", out raw))
                {
                    var list = raw as List<object>;
                    // A "sites" value that is not an array rejects the whole file, while single
                    // non-string entries are only skipped; a missing "sites" key gives an empty
                    // list.
                    if (list == null) return null;
                    foreach (object item in list)
                    {
                        var site = item as string;
                        if (site != null) sites.Add(site);
                    }
                }
                // Имена чистит сам BypassRules: неверные и повторы отпадают, предел — MaxSites.
                return new BypassRules(
                    Json.GetBool(root, "enabled", true),
                    sites,
                    Json.GetBool(root, "serverEnabled", true),
                    null);
            }
            catch (Exception)
            {
                // Any parse exception is treated the same as an unreadable file.
                return null;
            }
        }

        private static string SafePath()
        {
            try
            {
                string dir = Path.Combine(AppPaths.DataDir, DirectoryName);
                // Load calls this too, so even a read creates the folder; if creation fails the
                // path is null, Load returns defaults and Save returns false.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, FileName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
