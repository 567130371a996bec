/*
 * Keeps one click counter per slug in a single settings string and reports the running count of
 * each click. Bump parses the string into an ordered list of slug/count pairs, drops the slug's
 * old entry, increments the count and appends the pair at the end, so list order is recency order
 * with the most recent click last. It then trims the oldest entries beyond the limit and writes
 * the string back. Parse skips malformed parts, so the next Bump rewrites a hand-edited string in
 * normal form. Example: Bump on "a=2;b=5" with slug "a" writes "b=5;a=3" and returns 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cydatra.App
{
    /// <summary>
    /// Счётчики нажатий в разделе акции, по одному на вид нажатия. Хранятся одной строкой
    /// (<c>slug=n;slug=n</c>) в настройках; последним идёт вид, нажатый последним, а сверх
    /// предела отбрасываются давно не нажимавшиеся.
    /// </summary>
    internal static class QuestClickCounter
    {
        /// <summary>
        /// Trimming starts at the front, so the entries dropped are the ones not clicked for the
        /// longest time.
        /// </summary>
        private const int MaxEntries = 32;
        private const int MaxSlugLength = 40;
        /// <summary>
        /// Counts stop here: once a slug reaches this value, each further Bump returns the same
        /// number.
        /// </summary>
        private const int MaxCount = 1000000;
        private const char EntrySeparator = ';';
        private const char ValueSeparator = '=';

        /// <summary>
        /// Прибавить одно нажатие вида <paramref name="slug"/> и переписать <paramref name="list"/>.
        /// Возвращает порядковый номер этого нажатия; 0 — вид не годится для счёта, строка не меняется.
        /// </summary>
        public static int Bump(ref string list, string slug)
        {
            // On an invalid slug the ref string is left unassigned, so the caller's value stays
            // exactly as it was.
            if (!IsSlug(slug))
            {
                return 0;
            }
            List<KeyValuePair<string, int>> entries = Parse(list);
            int count = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Key, slug, StringComparison.Ordinal))
                {
                    count = entries[i].Value;
                    // Removing the entry and re-adding it below moves the slug to the end, where
                    // the most recent click belongs.
                    entries.RemoveAt(i);
                    break;
                }
            }
            if (count < MaxCount)
            {
                count++;
            }
            entries.Add(new KeyValuePair<string, int>(slug, count));
            if (entries.Count > MaxEntries)
            {
                // The new entry is always last, so it is never the one cut. Example: 33 entries
                // lose the single entry at index 0.
                entries.RemoveRange(0, entries.Count - MaxEntries);
            }
            list = Format(entries);
            return count;
        }

        private static List<KeyValuePair<string, int>> Parse(string list)
        {
            var entries = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(list))
            {
                return entries;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string part in list.Split(EntrySeparator))
            {
                int split = part.IndexOf(ValueSeparator);
                // Zero means the part starts with '=', so the key is empty; a negative value means
                // there is no '=' at all.
                if (split <= 0)
                {
                    continue;
                }
                string slug = part.Substring(0, split).Trim();
                int count;
                // NumberStyles.None accepts digits only, with no sign or separators; an
                // overflowing number fails to parse, and zero is dropped like garbage.
                if (!IsSlug(slug)
                    || !int.TryParse(part.Substring(split + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count)
                    || count <= 0)
                {
                    continue;
                }
                if (!seen.Add(slug))
                {
                    // Повтор — от ручной правки; оставляем более позднюю запись.
                    for (int i = 0; i < entries.Count; i++)
                    {
                        if (string.Equals(entries[i].Key, slug, StringComparison.Ordinal))
                        {
                            entries.RemoveAt(i);
                            break;
                        }
                    }
                }
                // Values edited by hand above the cap are clamped, so Bump never increments past
                // MaxCount.
                entries.Add(new KeyValuePair<string, int>(slug, Math.Min(count, MaxCount)));
            }
            return entries;
        }

        private static string Format(List<KeyValuePair<string, int>> entries)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, int> entry in entries)
            {
                if (sb.Length > 0)
                {
                    sb.Append(EntrySeparator);
                }
                // Invariant culture matches the invariant parse in Parse, so the string reads back
                // the same on any locale.
                sb.Append(entry.Key).Append(ValueSeparator).Append(entry.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Вид нажатия: <c>[a-z0-9_]</c>, не длиннее предела.</summary>
        private static bool IsSlug(string slug)
        {
            if (string.IsNullOrEmpty(slug) || slug.Length > MaxSlugLength)
            {
                return false;
            }
            foreach (char c in slug)
            {
                // Only lowercase ASCII is accepted, so "Promo" is not counted and Bump returns 0
                // for it.
                bool ok = c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_';
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
