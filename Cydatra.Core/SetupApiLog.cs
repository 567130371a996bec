/*
 * Finds the Windows device setup log, reads a bounded tail of it that starts on a whole line, and
 * decodes it. Extract splits the text into sections at header lines and keeps sections that
 * mention "wintun" or "cydatra" and started no earlier than a given time. It keeps the newest few
 * of those, then reduces them to significant, length-capped lines under a line budget. Stats
 * records how many sections survived each filter for a diagnostic line. Reads report failure
 * through ReadResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Reads the tail of the Windows device setup log and keeps the recent sections that mention our
    /// tunnel adapter, cut down to the lines worth reporting.
    /// </summary>
    public static class SetupApiLog
    {
        public const string FileName = "setupapi.dev.log";

        /// <summary>
        /// 262144 bytes is 256 KiB.
        /// </summary>
        public const int TailBytes = 262144;

        public const int MaxSections = 3;

        public const int MaxLines = 60;

        public const int MaxLineChars = 400;

        public const int FreshMinutes = 5;

        /// <summary>
        /// The two spaces after "&gt;&gt;&gt;" are part of the match. Every line starting with this
        /// opens a new section in Extract.
        /// </summary>
        private const string SectionHeader = ">>>  [";

        /// <summary>
        /// This line also starts with "&gt;&gt;&gt;  " but not "&gt;&gt;&gt;  [", so it stays
        /// inside the section its header opened. IsFresh reads the start stamp from it.
        /// </summary>
        private const string SectionStart = ">>>  Section start ";

        /// <returns>The log's path under the Windows folder, or an empty string when it is unknown.</returns>
        public static string DefaultPath()
        {
            // Any exception while looking up the folder yields an empty path, the same result as
            // an unknown folder.
            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (string.IsNullOrEmpty(windows))
                {
                    return string.Empty;
                }

                // A Windows folder of C:\Windows gives C:\Windows\inf\setupapi.dev.log.
                return Path.Combine(Path.Combine(windows, "inf"), FileName);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads at most <paramref name="maxBytes"/> from the end of the file, starting at a whole line.
        /// </summary>
        public static ReadResult ReadTail(string path, int maxBytes)
        {
            ReadResult result = new ReadResult();

            try
            {
                // A missing file yields empty Text, zero Bytes and an empty Error. A read failure
                // instead leaves Text null.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    result.Text = string.Empty;
                    return result;
                }

                byte[] buffer;
                // Sharing read/write and delete lets the log be opened while the setup service is
                // still writing to it.
                using (FileStream stream = new FileStream(
                           path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long length = stream.Length;
                    // The read size is the smaller of the file length and maxBytes, with maxBytes
                    // raised to at least 1. For a 1,000,000-byte file with maxBytes 262144, the
                    // read seeks to 737856 and reads 262144 bytes.
                    int wanted = (int)Math.Min(length, (long)Math.Max(1, maxBytes));
                    stream.Seek(length - wanted, SeekOrigin.Begin);

                    buffer = new byte[wanted];
                    int filled = 0;
                    // A read can return fewer bytes than asked, so the loop repeats until the
                    // buffer is full or a read returns nothing.
                    while (filled < wanted)
                    {
                        int count = stream.Read(buffer, filled, wanted - filled);
                        if (count <= 0)
                        {
                            break;
                        }

                        filled += count;
                    }

                    // If the stream ended early, the buffer is shrunk to the bytes actually read.
                    if (filled < wanted)
                    {
                        Array.Resize(ref buffer, filled);
                    }

                    // A tail taken from the middle of the file begins mid-line: skip to the next one.
                    if (wanted < length)
                    {
                        int newline = Array.IndexOf(buffer, (byte)'\n');
                        // If no newline is found, or it is the final byte, the buffer is kept
                        // whole.
                        if (newline >= 0 && newline + 1 < buffer.Length)
                        {
                            byte[] rest = new byte[buffer.Length - newline - 1];
                            Array.Copy(buffer, newline + 1, rest, 0, rest.Length);
                            buffer = rest;
                        }
                    }
                }

                // Bytes counts what remains after the partial first line was dropped.
                result.Bytes = buffer.Length;
                result.Text = Decode(buffer);
                return result;
            }
            catch (Exception ex)
            {
                result.Text = null;
                // Only the exception's type name is kept.
                result.Error = ex.GetType().Name;
                return result;
            }
        }

        /// <summary>Decodes strict UTF-8, falling back to the system code page.</summary>
        public static string Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                // Passing true for the second argument makes invalid UTF-8 throw, which is what
                // sends decoding to the fallback below.
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                try
                {
                    // If the fallback decoder also throws, the text becomes empty.
                    return Encoding.Default.GetString(bytes);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Convenience overload that discards the statistics.
        /// </summary>
        public static IList<string> Extract(string text, DateTime notBefore, int maxSections, int maxLines)
        {
            Stats ignored;
            return Extract(text, notBefore, maxSections, maxLines, out ignored);
        }

        /// <summary>
        /// The significant lines of the newest sections that mention us and started no earlier than
        /// <paramref name="notBefore"/>, oldest first.
        /// </summary>
        public static IList<string> Extract(string text, DateTime notBefore, int maxSections, int maxLines, out Stats stats)
        {
            stats = new Stats();
            List<string> output = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return output;
            }

            List<List<string>> sections = new List<List<string>>();
            List<string> current = null;

            // Splitting on both '\r' and '\n' with empty entries removed drops blank lines and
            // avoids empty entries from CRLF pairs.
            foreach (string raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.TrimEnd();
                if (line.StartsWith(SectionHeader, StringComparison.Ordinal))
                {
                    current = new List<string>();
                    sections.Add(current);
                }

                // Lines before the first section header are discarded because no section is open
                // yet.
                if (current != null)
                {
                    current.Add(line);
                }
            }

            stats.Sections = sections.Count;

            List<List<string>> chosen = new List<List<string>>();
            // Walks from newest to oldest. Ours and Fresh keep counting after maxSections is
            // reached, so Stats describes the whole tail.
            for (int i = sections.Count - 1; i >= 0; i--)
            {
                List<string> section = sections[i];
                if (!MentionsUs(section))
                {
                    continue;
                }

                stats.Ours++;
                if (!IsFresh(section, notBefore))
                {
                    continue;
                }

                stats.Fresh++;
                if (chosen.Count < maxSections)
                {
                    // Inserting at the front restores oldest-first order. For example, with fresh
                    // matching sections A, B, C and D and maxSections 3, the loop visits D, C, B
                    // and ends with B, C, D; A is counted but not kept.
                    chosen.Insert(0, section);
                }
            }

            List<string> kept = new List<string>();
            foreach (List<string> section in chosen)
            {
                foreach (string line in section)
                {
                    if (IsSignificant(line))
                    {
                        kept.Add(Shorten(line));
                    }
                }
            }

            if (kept.Count <= maxLines)
            {
                output.AddRange(kept);
                return output;
            }

            int skipped = kept.Count - (maxLines - 1);
            output.Add("… (" + skipped.ToString(CultureInfo.InvariantCulture) + " строк пропущено)");
            for (int i = skipped; i < kept.Count; i++)
            {
                output.Add(kept[i]);
            }

            return output;
        }

        private static bool MentionsUs(IList<string> section)
        {
            foreach (string line in section)
            {
                foreach (string needle in Needles)
                {
                    // The match is case-insensitive anywhere in any line of the section, the
                    // header included.
                    if (line.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>A section whose start time cannot be read counts as fresh.</summary>
        private static bool IsFresh(IList<string> section, DateTime notBefore)
        {
            foreach (string line in section)
            {
                // Only the first Section start line decides. An unreadable stamp and a missing
                // start line both count as fresh.
                if (!line.StartsWith(SectionStart, StringComparison.Ordinal))
                {
                    continue;
                }

                DateTime started;
                if (TryParseStamp(line.Substring(SectionStart.Length).Trim(), out started))
                {
                    // The stamps are compared without any time-zone conversion, so notBefore must
                    // be on the same clock as the log's stamps.
                    return started >= notBefore;
                }

                return true;
            }

            return true;
        }

        public static bool TryParseStamp(string stamp, out DateTime value)
        {
            // Accepts the stamp with or without milliseconds, and tolerates extra white space.
            return DateTime.TryParseExact(
                stamp,
                new[] { "yyyy/MM/dd HH:mm:ss.fff", "yyyy/MM/dd HH:mm:ss" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out value);
        }

        /// <summary>Section markers, errors, failures, commands and driver-install steps.</summary>
        public static bool IsSignificant(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            // Lines starting with a section marker or a "!" flag count whole, before any other
            // test.
            if (line.StartsWith(">>>", StringComparison.Ordinal)
                || line.StartsWith("<<<", StringComparison.Ordinal)
                || line.StartsWith("!!!", StringComparison.Ordinal)
                || line.StartsWith("!  ", StringComparison.Ordinal))
            {
                return true;
            }

            string body = line.TrimStart();
            // "Error" must match case exactly, while "failed" matches in any case. The "cmd:" test
            // allows leading indentation.
            return body.StartsWith("cmd:", StringComparison.Ordinal)
                   || body.IndexOf("{DIF_", StringComparison.Ordinal) >= 0
                   || body.IndexOf("Error", StringComparison.Ordinal) >= 0
                   || body.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Shorten(string line)
        {
            if (line.Length <= MaxLineChars)
            {
                return line;
            }

            // The result is exactly MaxLineChars long: 399 characters plus the ellipsis.
            return line.Substring(0, MaxLineChars - 1) + "…";
        }

        private static readonly string[] Needles = { "wintun", "cydatra" };

        public sealed class ReadResult
        {
            /// <summary>
            /// Null after a failed read, empty when the file is absent.
            /// </summary>
            public string Text;

            public int Bytes;

            /// <summary>
            /// Stays empty unless an exception occurred.
            /// </summary>
            public string Error = string.Empty;
        }

        /// <summary>
        /// Fresh never exceeds Ours, and Ours never exceeds Sections, because each count is taken
        /// only after the previous filter passes.
        /// </summary>
        public sealed class Stats
        {
            public int Sections;

            public int Ours;

            public int Fresh;

            public string Describe()
            {
                // For example, "sections=7 ours=2 fresh=1".
                return "sections=" + Sections.ToString(CultureInfo.InvariantCulture)
                       + " ours=" + Ours.ToString(CultureInfo.InvariantCulture)
                       + " fresh=" + Fresh.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
