/*
 * Acknowledged mark keys are kept in insertion order as one semicolon-joined string value under
 * HKCU, oldest first. Mark loads that list, moves the key to the end, prunes it against the keys
 * still alive, and saves. Save passes through Format and Trim, which filter bad keys and cap the
 * list at Capacity. Registry failures are swallowed: reads return an empty list and writes are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

namespace Cydatra.App.Content {
    /// <summary>
    /// Shared read/"do not show again" state for server content, kept in HKCU.
    /// </summary>
    public static class ContentMarks {
        /// <summary>Most marks kept; the oldest are dropped first.</summary>
        public const int Capacity = 56;
        private const char Separator = ';';
        private const string SettingsPath = @"Software\Cydatra";
        private const string ValueName = "ContentSeen";

        /// <summary>Scope a feed card's read mark.</summary>
        public static string ReadKey(string markKey) {
            // The prefixes keep a card's read mark and hidden mark apart, even though both live in
            // the same stored set.
            return "r:" + (markKey ?? string.Empty);
        }

        /// <summary>Scope a feed card's "do not show again" mark.</summary>
        public static string HiddenKey(string markKey) {
            return "h:" + (markKey ?? string.Empty);
        }

        /// <summary>Every acknowledged mark, as a set (HKCU, absent = empty).</summary>
        public static HashSet<string> Load() {
            return new HashSet<string>(LoadOrdered(), StringComparer.Ordinal);
        }

        /// <summary>
        /// The stored order is preserved so trimming can drop the oldest keys. A missing key or a
        /// non-string value parses as null, which gives an empty list.
        /// </summary>
        public static List<string> LoadOrdered() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath)) {
                    return ParseOrdered(key == null ? null : key.GetValue(ValueName) as string);
                }
            } catch (Exception) {
                return new List<string>();
            }
        }

        /// <summary>Persist the set (HKCU). Removes the value when the set is empty.</summary>
        public static void Save(IEnumerable<string> keys) {
            string raw = Format(keys);
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath)) {
                    // Format returns an empty string once every key has been filtered out, so the
                    // value is removed instead of being left blank. The false argument avoids an
                    // exception when the value is already absent.
                    if (raw.Length == 0) {
                        key.DeleteValue(ValueName, false);
                    } else {
                        key.SetValue(ValueName, raw, RegistryValueKind.String);
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>Record one acknowledged content/card mark. Stale or unbounded ids cannot grow the setting.</summary>
        public static void Mark(string markKey, IEnumerable<string> alive) {
            if (string.IsNullOrEmpty(markKey)) return;
            List<string> ordered = LoadOrdered();
            // Removing before adding moves an existing key to the end, making it the newest, so it
            // survives Capacity trimming the longest.
            ordered.Remove(markKey);
            ordered.Add(markKey);
            Save(Prune(ordered, alive, markKey));
        }

        /// <summary>
        /// Stored keys that are not in alive are dropped, and stored order is kept; keep always
        /// counts as alive. Example: stored [a,b,c], alive [b], keep c gives [b,c].
        /// </summary>
        public static List<string> Prune(IEnumerable<string> stored, IEnumerable<string> alive, string keep) {
            var live = new HashSet<string>(StringComparer.Ordinal);
            if (alive != null) foreach (string key in alive) if (!string.IsNullOrEmpty(key)) live.Add(key);
            if (!string.IsNullOrEmpty(keep)) live.Add(keep);
            var kept = new List<string>();
            if (stored != null) {
                foreach (string key in stored) {
                    if (string.IsNullOrEmpty(key) || !live.Contains(key)) continue;
                    kept.Add(key);
                }
            }
            if (kept.Count == 0 && !string.IsNullOrEmpty(keep)) kept.Add(keep);
            return Trim(kept);
        }

        public static HashSet<string> Parse(string raw) {
            return new HashSet<string>(ParseOrdered(raw), StringComparer.Ordinal);
        }

        public static List<string> ParseOrdered(string raw) {
            var keys = new List<string>();
            if (string.IsNullOrEmpty(raw)) return keys;
            foreach (string part in raw.Split(Separator)) {
                string trimmed = part.Trim();
                // The 64-character limit matches Trim. For duplicates, the first occurrence keeps
                // its position.
                if (trimmed.Length == 0 || trimmed.Length > 64) continue;
                if (!keys.Contains(trimmed)) keys.Add(trimmed);
            }
            return keys;
        }

        public static string Format(IEnumerable<string> keys) {
            var ordered = Trim(keys);
            var sb = new StringBuilder();
            foreach (string key in ordered) {
                if (sb.Length > 0) sb.Append(Separator);
                sb.Append(key);
            }
            return sb.ToString();
        }

        private static List<string> Trim(IEnumerable<string> keys) {
            var list = new List<string>();
            if (keys == null) return list;
            foreach (string key in keys) {
                // A key containing the separator would split into several keys when read back, so
                // it is skipped rather than stored.
                if (string.IsNullOrEmpty(key) || key.Length > 64 || key.IndexOf(Separator) >= 0 || list.Contains(key)) continue;
                list.Add(key);
            }
            // Removal happens from the front, so the oldest keys go first. Example: 60 keys lose
            // the first 4, and the last 56 remain.
            if (list.Count > Capacity) list.RemoveRange(0, list.Count - Capacity);
            return list;
        }
    }
}
