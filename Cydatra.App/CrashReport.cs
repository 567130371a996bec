/*
 * Turns an exception and its causes into a size-bounded text report with a one-line summary for
 * telemetry, and opens content links with a clipboard fallback. Format walks the cause chain
 * breadth-first and routes every piece of text through Append, which is the only place the size
 * budget is enforced. Summary is meant to read a report produced by Format, whose first line names
 * the outermost exception. OpenOrCopy returns an empty string when a browser launch succeeds;
 * otherwise it returns a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    internal static class CrashReportFormatter
    {
        // Bounds the size of a formatted exception chain and marks a suffix
        // when the complete chain does not fit.
        internal const int MaxChars = 16384;
        /// <summary>
        /// At most this many distinct exceptions are printed, and an AggregateException queues no
        /// more children once the queue reaches this count.
        /// </summary>
        internal const int MaxCauses = 8;
        private const string Truncated = "[crash details truncated]";

        /// <summary>
        /// Breadth-first walk: the outer exception comes first, then its causes in queue order. An
        /// AggregateException contributes all of its InnerExceptions; any other exception
        /// contributes only its InnerException. Null input yields "unknown".
        /// </summary>
        public static string Format(Exception error)
        {
            if (error == null) return "unknown";
            var sb = new StringBuilder();
            // Reference-based set that skips an exception reached twice, so a cause chain that
            // repeats or loops cannot print forever.
            var seen = new System.Collections.Generic.HashSet<Exception>();
            var queue = new Queue<Exception>();
            queue.Enqueue(error);
            int count = 0;
            bool truncated = false;
            // Keeping 128 characters in reserve below MaxChars leaves room for the newline and the
            // truncation marker appended after the loop, so the result stays within MaxChars.
            while (queue.Count > 0 && count < MaxCauses && sb.Length < MaxChars - 128)
            {
                Exception current = queue.Dequeue();
                if (current == null || !seen.Add(current)) continue;
                count++;
                // Only the first printed exception has no prefix, which keeps the outermost type
                // and message on the report's first line for Summary.
                Append(sb, count == 1 ? "" : "InnerException: ", ref truncated);
                Append(sb, current.GetType().FullName, ref truncated);
                Append(sb, ": ", ref truncated);
                // Message and StackTrace are virtual and may throw in a derived type, so each read
                // is guarded and replaced by a placeholder instead of losing the report.
                try { Append(sb, current.Message, ref truncated); }
                catch (Exception) { Append(sb, "[message unavailable]", ref truncated); }
                Append(sb, Environment.NewLine, ref truncated);
                try { Append(sb, current.StackTrace, ref truncated); }
                catch (Exception) { Append(sb, "[stack unavailable]", ref truncated); }
                Append(sb, Environment.NewLine, ref truncated);

                var aggregate = current as AggregateException;
                if (aggregate != null)
                {
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        if (queue.Count >= MaxCauses)
                        {
                            truncated = true;
                            break;
                        }
                        queue.Enqueue(inner);
                    }
                }
                else if (current.InnerException != null)
                {
                    queue.Enqueue(current.InnerException);
                }
            }
            // Anything still queued when the loop stops was not printed, so the marker is added.
            if (queue.Count > 0) truncated = true;
            if (truncated) sb.AppendLine().Append(Truncated);
            return sb.ToString();
        }


        /// <summary>
        /// Appends within the budget MaxChars - 128 - current length. An over-long value is cut
        /// back to the last whitespace. For example, with 100 characters remaining and a
        /// 150-character value whose last space before position 100 is at index 89, cut becomes 90
        /// and the first 90 characters are kept. A value with no whitespace in range shrinks to
        /// nothing.
        /// </summary>
        private static void Append(StringBuilder target, string value, ref bool truncated)
        {
            if (string.IsNullOrEmpty(value)) return;
            int remaining = MaxChars - 128 - target.Length;
            if (remaining <= 0)
            {
                truncated = true;
                return;
            }
            if (value.Length > remaining)
            {
                int cut = remaining;
                while (cut > 0 && !char.IsWhiteSpace(value[cut - 1])) cut--;
                value = value.Substring(0, cut);
                truncated = true;
            }
            // Sanitize for the wire, then trim again if sanitizing grew the text.
            string wire = Cydatra.Core.AppLogStream.SanitizeForWire(value);
            // Sanitizing may lengthen the text, so a hard cut is applied here and ignores word
            // boundaries.
            if (wire.Length > remaining)
            {
                wire = wire.Substring(0, remaining);
                truncated = true;
            }
            target.Append(wire);
        }

        /// <summary>
        /// Returns the report's first line, or "unknown" for null or empty input. Lines over 430
        /// characters keep 430 and gain an ellipsis. For example, a 500-character first line
        /// becomes 431 characters.
        /// </summary>
        public static string Summary(string report)
        {
            if (string.IsNullOrEmpty(report)) return "unknown";
            int line = report.IndexOfAny(new[] { '\r', '\n' });
            string first = line < 0 ? report : report.Substring(0, line);
            // Telemetry keeps a compact summary, not the complete chain. The
            // first line remains the highest-level (outermost) exception.
            if (first.Length > 430) return first.Substring(0, 430) + "…";
            return first;
        }
    }

    internal static class ContentLinkOpen
    {
        /// <summary>
        /// Tries each launch attempt in order and stops at the first Process.Start that does not
        /// throw. Only when every attempt fails is the URL copied to the clipboard.
        /// </summary>
        public static string OpenOrCopy(string url)
        {
            var attempts = Cydatra.Core.PaymentPageOpen.AttemptsForContentLink(url);
            if (attempts.Count == 0)
            {
                AppLog.Write("content_open_fail no_url");
                return "Не удалось открыть ссылку. Напишите нам в поддержку.";
            }
            for (int i = 0; i < attempts.Count; i++)
            {
                var launch = attempts[i];
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = launch.FileName,
                        Arguments = launch.Arguments ?? string.Empty,
                        UseShellExecute = launch.UseShellExecute
                    });
                    // A success is logged only when an earlier attempt failed; attempt numbers
                    // start at 1.
                    if (i > 0) AppLog.Write("content_open_shell attempt=" + (i + 1));
                    return string.Empty;
                }
                catch (Exception ex)
                {
                    AppLog.Write("content_open_fail attempt=" + (i + 1) + " " + ex.GetType().Name);
                }
            }
            try
            {
                // Clipboard.SetText needs an STA thread and throws on null or empty text; the
                // catch turns either case into the support message.
                Clipboard.SetText(url);
                AppLog.Write("content_copy_ok");
                return "Браузер не открылся. Ссылка скопирована — вставьте её в адресную строку браузера.";
            }
            catch (Exception ex)
            {
                AppLog.Write("content_copy_fail " + ex.GetType().Name);
                return "Браузер не открылся, и скопировать ссылку не вышло. Напишите нам в поддержку.";
            }
        }
    }
}
