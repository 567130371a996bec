/*
 * Turns raw log lines into a bounded list of output lines. Split cuts a long line into pieces no
 * longer than maxChars, marking each continuation with "+ " and never separating a surrogate pair.
 * PrepareTail first caps very large input by keeping up to 1M characters from each end, then
 * merges repeated lines through CollapseRepeats, splits them, and keeps the first chunks plus a
 * rolling window of the last ones. When anything is dropped it inserts a "core_tail_truncated"
 * marker between the two parts. CollapseRepeats compares lines by RepeatKey, which ignores a
 * leading timestamp and the bracketed counter after a level word.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    public static class WireLines
    {
        public const string ContinuationPrefix = "+ ";
        public const string RepeatMark = " [ещё ×";
        public const int MaxTailLines = 4000;

        public static List<string> Split(string line, int maxChars)
        {
            var chunks = new List<string>();
            if (string.IsNullOrEmpty(line))
                return chunks;
            // Continuation chunks carry the 2-character prefix, so each holds maxChars-2
            // characters of the line. When that leaves no room, the line is returned whole.
            var restRoom = maxChars - ContinuationPrefix.Length;
            if (restRoom < 1 || line.Length <= maxChars)
            {
                chunks.Add(line);
                return chunks;
            }
            // Example: maxChars 10 and a 25-character line give 10 characters, then "+ " plus 8,
            // then "+ " plus 7.
            var at = SafeEnd(line, 0, maxChars);
            chunks.Add(line.Substring(0, at));
            while (at < line.Length)
            {
                var size = SafeEnd(line, at, Math.Min(line.Length, at + restRoom)) - at;
                chunks.Add(ContinuationPrefix + line.Substring(at, size));
                at += size;
            }
            return chunks;
        }

        private static int SafeEnd(string line, int at, int end)
        {
            // Moves the cut back one character when it would fall between a high and a low
            // surrogate. The end > at+1 guard keeps every chunk at least one character long, so
            // the loop in Split always advances.
            if (end < line.Length && end > at + 1 && char.IsHighSurrogate(line[end - 1])
                && char.IsLowSurrogate(line[end]))
                return end - 1;
            return end;
        }

        public static List<string> SplitAll(string text, int maxChars)
        {
            var chunks = new List<string>();
            if (string.IsNullOrEmpty(text))
                return chunks;
            // CRLF pairs and blank lines yield no empty chunks, because empty entries are removed.
            foreach (var line in text.Split(new[] { '\r', '\n' },
                         StringSplitOptions.RemoveEmptyEntries))
                chunks.AddRange(Split(line, maxChars));
            return chunks;
        }

        public static List<string> PrepareTail(
            IList<string> lines, int maxChars, int maxChunks = MaxTailLines)
        {
            // The chunk budget is held between 2 and MaxTailLines.
            maxChunks = Math.Max(2, Math.Min(MaxTailLines, maxChunks));
            const int maxInputLines = 65536;
            const int maxInputChars = 2 * 1024 * 1024;
            const int headChars = 1024 * 1024;
            var capped = new List<string>();
            var capBudget = 0;
            var minimized = false;
            if (lines != null)
                foreach (var raw in lines)
                {
                    if (raw == null)
                        continue;
                    // Input is cut off once it passes 65536 lines or 2M characters in total. The
                    // kept lines are then discarded and rebuilt from the two ends.
                    if (capped.Count >= maxInputLines || raw.Length > maxInputChars - capBudget)
                    {
                        minimized = true;
                        break;
                    }
                    capped.Add(raw);
                    capBudget += raw.Length;
                }
            if (minimized)
            {
                capped.Clear();
                var headRoom = headChars;
                var headEnd = 0;
                // Head pass: up to 1M characters from the start. The last line taken may be
                // truncated, keeping its beginning.
                for (var i = 0; i < lines.Count && i < maxInputLines && headRoom > 0; i++)
                {
                    var line = lines[i];
                    if (string.IsNullOrEmpty(line))
                        continue;
                    var take = Math.Min(headRoom, line.Length);
                    capped.Add(take == line.Length ? line : line.Substring(0, take));
                    headRoom -= take;
                    headEnd = i + 1;
                }
                var tail = new List<string>();
                var tailRoom = headChars;
                // Tail pass: walks backwards and stops at headEnd, so no line is taken twice. It
                // covers at most the last 65536 lines and 1M characters, and a cut line keeps its
                // end.
                for (var i = lines.Count - 1; i >= 0
                         && i >= Math.Max(headEnd, lines.Count - maxInputLines) && tailRoom > 0; i--)
                {
                    var line = lines[i];
                    if (string.IsNullOrEmpty(line))
                        continue;
                    var take = Math.Min(tailRoom, line.Length);
                    tail.Add(take == line.Length ? line : line.Substring(line.Length - take));
                    tailRoom -= take;
                }
                tail.Reverse();
                capped.AddRange(tail);
            }

            var head = new List<string>();
            var keep = new Queue<string>();
            // Example: maxChunks 10 keeps the first 4 chunks in head and, in the queue, the latest
            // 6 of the rest.
            var headRoomChunks = Math.Max(1, (maxChunks - 1) / 2);
            var total = 0;
            foreach (var repeated in CollapseRepeats(capped))
                foreach (var chunk in Split(repeated, maxChars))
                {
                    total++;
                    if (head.Count < headRoomChunks)
                        head.Add(chunk);
                    else
                    {
                        keep.Enqueue(chunk);
                        while (keep.Count > maxChunks - headRoomChunks)
                            keep.Dequeue();
                    }
                }

            if (total > maxChunks || minimized)
            {
                // Frees one place for the marker, so the output stays within maxChunks. Example:
                // 25 chunks with budget 10 gives 4 head chunks, the marker reporting kept=9 of=25,
                // and the last 5 chunks.
                if (head.Count + keep.Count >= maxChunks && keep.Count > 0)
                    keep.Dequeue();
                head.Add("core_tail_truncated kept=" + (head.Count + keep.Count)
                         + " of=" + total + (minimized ? " input_cap=1" : string.Empty));
            }
            head.AddRange(keep);
            return head;
        }

        public static List<string> CollapseRepeats(IList<string> lines)
        {
            var collapsed = new List<string>();
            if (lines == null || lines.Count == 0)
                return collapsed;

            // Repeats are merged across the whole list, not just between neighbours. The first
            // occurrence keeps its position and original text.
            var slots = new Dictionary<string, int>(StringComparer.Ordinal);
            var counts = new List<int>();
            var firstClocks = new List<string>();
            for (var i = 0; i < lines.Count; i++)
            {
                var key = RepeatKey(lines[i]);
                if (slots.TryGetValue(key, out int at))
                {
                    counts[at]++;
                    var clock = ClockOf(lines[i]);
                    if (clock != null)
                        firstClocks[at] = clock;
                }
                else
                {
                    slots[key] = collapsed.Count;
                    collapsed.Add(lines[i]);
                    counts.Add(1);
                    firstClocks.Add(null);
                }
            }
            for (var i = 0; i < collapsed.Count; i++)
                if (counts[i] >= 2)
                {
                    var since = firstClocks[i] == null ? string.Empty : " до " + firstClocks[i];
                    // Example: a line seen 3 times, whose latest repeat is stamped 12:00:05, gets
                    // RepeatMark, then "2", then " до 12:00:05", then "]" appended.
                    collapsed[i] = collapsed[i] + RepeatMark
                        + (counts[i] - 1).ToString(
                             System.Globalization.CultureInfo.InvariantCulture)
                        + since + "]";
                }
            return collapsed;
        }

        private static readonly Regex LineClock = new Regex(
            @"^\s*(?:[+-]\d{4}\s+)?\d{4}[-/]\d{2}[-/]\d{2}[ T](\d{2}:\d{2}:\d{2})",
            RegexOptions.Compiled);

        private static string ClockOf(string line)
        {
            if (string.IsNullOrEmpty(line))
                return null;
            var m = LineClock.Match(line);
            // Group 1 is the HH:mm:ss part of a leading timestamp, which may follow a +hhmm or
            // -hhmm offset.
            return m.Success ? m.Groups[1].Value : null;
        }

        private static readonly Regex LineStamp = new Regex(
            @"^\s*(?:[+-]\d{4}\s+)?\d{4}[-/]\d{2}[-/]\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?\s*",
            RegexOptions.Compiled);

        private static readonly Regex Bracketed = new Regex(
            @"^((?:TRACE|DEBUG|INFO|WARN|WARNING|ERROR|FATAL|PANIC|\[(?:Debug|Info|Warning|Error)\])\s+)"
            + @"\[\d+(?:\s+\d+(?:\.\d+)?(?:ns|µs|ms|s|m|h))?\]\s*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static string RepeatKey(string line)
        {
            if (string.IsNullOrEmpty(line))
                return string.Empty;
            // Removes a leading date and time, with optional offset and fraction, so identical
            // messages logged at different times share a key.
            var key = LineStamp.Replace(line, string.Empty);
            // Empties the bracketed number, and any duration after it, that follows a level word.
            // "INFO [12 3ms] x" and "INFO [40] x" both become "INFO [] x".
            key = Bracketed.Replace(key, "$1[] ");
            return key.Trim();
        }
    }
}
