using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Cydatra.App
{
    /// <summary>
    /// The last lines of a log file that another writer may be holding open. Only the end of the file
    /// is read, so a large log costs no more than its tail.
    /// </summary>
    internal static class LogTail
    {
        /// <summary>Bytes read from the end per requested line (a generous bound for one log record).</summary>
        private const int BytesPerLine = 1024;

        /// <summary>Upper bound of bytes read at all.</summary>
        private const int MaxBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Up to <paramref name="maxLines"/> last non-empty lines, oldest first; an empty list for a
        /// missing or empty file, null when the file exists but cannot be read.
        /// </summary>
        public static List<string> ReadLastLines(string path, int maxLines)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(path) || maxLines <= 0) return lines;
            try
            {
                if (!File.Exists(path)) return lines;
                // ReadWrite and Delete sharing let the writer keep appending, or remove the file,
                // while this read is open.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // 50 lines ask for 51,200 bytes. The total is capped at 4 MiB however many
                    // lines are requested.
                    long want = Math.Min(MaxBytes, (long)maxLines * BytesPerLine);
                    long start = Math.Max(0L, stream.Length - want);
                    stream.Seek(start, SeekOrigin.Begin);
                    // The buffer is sized from the length at this moment. Bytes appended later are
                    // not read, and a short read ends the loop early.
                    byte[] buffer = new byte[stream.Length - start];
                    int read = 0;
                    while (read < buffer.Length)
                    {
                        int n = stream.Read(buffer, read, buffer.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // Invalid bytes, such as a multi-byte character cut off at the start, decode
                    // to replacement characters instead of throwing.
                    string text = new UTF8Encoding(false, false).GetString(buffer, 0, read);
                    string[] all = text.Split(new[] { '\n' });
                    // A read that starts mid-file starts mid-line: that first piece is not a whole line.
                    int first = start > 0 ? 1 : 0;
                    for (int i = first; i < all.Length; i++)
                    {
                        string line = all[i].TrimEnd('\r');
                        if (line.Length > 0) lines.Add(line);
                    }
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (System.Security.SecurityException) { return null; }
            // The tail may hold more lines than asked for. Only the newest maxLines are kept,
            // oldest first.
            if (lines.Count > maxLines) lines.RemoveRange(0, lines.Count - maxLines);
            return lines;
        }
    }
}
