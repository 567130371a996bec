/*
 * Decision rules for resuming an update download into a ".part" file beside the target: whether to
 * send a ranged request, how to read the server's answer, and when to restart, finish or discard.
 * All sizes are byte counts; an expected total of zero or less means the size is unknown.
 */
using System;
using System.Globalization;

namespace Cydatra.Core {
    /// <summary>
    /// Докачка файла обновления через .part: когда продолжать, когда начинать заново.
    /// </summary>
    public static class ResumeDownloadPolicy {
        public const string PartExtension = ".part";

        public static string PartPathFor(string target) {
            if (!string.IsNullOrEmpty(target)) {
                return target + PartExtension;
            }
            // A null or empty target is returned unchanged instead of producing a bare ".part".
            return target;
        }

        public static bool ShouldResume(long have, long expectedTotal) {
            if (have <= 0L) {
                return false;
            }
            // With an unknown total any non-empty part is resumed; a part already at or past a
            // known total is not.
            if (expectedTotal > 0L && have >= expectedTotal) {
                return false;
            }
            return true;
        }

        /// <summary>Сервер ответил 200 на запрос с диапазоном: файл отдаётся целиком.</summary>
        public static bool MustRestartFile(int statusCode, long have) {
            // A 200 to a request made with existing bytes means the body starts again from byte 0,
            // so the part must be rewritten from scratch.
            return have > 0L && statusCode == 200;
        }

        public static bool MustRestartOnRangeRejected(int statusCode) {
            return statusCode == 416;
        }

        public static bool IsComplete(long have, long expectedTotal) {
            return expectedTotal > 0L && have == expectedTotal;
        }

        public static bool ShouldDiscardPart(long have, long expectedTotal) {
            return expectedTotal > 0L && have > expectedTotal;
        }

        /// <summary>Полный размер из заголовка Content-Range (0, если неизвестен).</summary>
        public static long TotalFromContentRange(string header) {
            if (string.IsNullOrEmpty(header)) {
                return 0L;
            }

            int slash = header.LastIndexOf('/');
            if (slash < 0 || slash + 1 >= header.Length) {
                return 0L;
            }

            long total;
            // NumberStyles.None rejects signs and inner spaces; surrounding spaces were trimmed
            // first.
            if (!long.TryParse(header.Substring(slash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out total)) {
                return 0L;
            }
            if (total <= 0L) {
                return 0L;
            }
            return total;
        }

        public static bool ShouldGiveUpResuming(long beforeAttempt, long afterAttempt, int idleAttempts) {
            // Any growth of the part counts as progress and keeps resuming; without growth, two or
            // more idle attempts end it.
            if (afterAttempt > beforeAttempt) {
                return false;
            }
            return idleAttempts >= 2;
        }
    }
}
