/*
 * Sorts recent core log text into one dial-failure kind. Classify turns CRLF into LF, lowercases
 * each line and hands it to ClassifyLine. ClassifyLine ignores any line without an outbound or
 * transport marker, then tries the needle lists in a fixed order. Rank keeps the heaviest kind
 * found across all lines, so one TLS line outweighs any number of timeout lines. Name turns a kind
 * into a short token for logs.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    public static class CoreDialDiagnosis
    {
        /// <summary>
        /// A line is considered only if it contains one of these substrings, so refusals or
        /// timeouts on other lines are ignored.
        /// </summary>
        private static readonly string[] OutboundNeedles = { "proxy/vless/outbound", "transport/internet/" };

        /// <summary>
        /// Generic dial phrases, tried last in ClassifyLine and reported as Timeout when no more
        /// specific needle matched.
        /// </summary>
        private static readonly string[] DialNeedles = { "failed to dial", "cannot dial", "error while dialing", "dial tcp", "dial udp" };

        private static readonly string[] TlsNeedles =
        {
            "reality: processed invalid connection",
            "tls: handshake",
            "handshake failure",
            "remote error: tls",
            "x509:"
        };

        private static readonly string[] RefusedNeedles =
        {
            "actively refused",
            "connection refused",
            "отверг запрос на подключение",
            "отклонил запрос на подключение",
            "wsaeconnrefused"
        };

        private static readonly string[] ResetNeedles =
        {
            "connection reset",
            "forcibly closed",
            "принудительно разорва",
            "wsaeconnreset"
        };

        /// <summary>
        /// Unreachable-host and no-route phrases are grouped here, so they are reported as Timeout,
        /// not as a separate kind.
        /// </summary>
        private static readonly string[] TimeoutNeedles =
        {
            "deadline exceeded",
            "i/o timeout",
            "timed out",
            "timeout",
            "unreachable",
            "no route to host",
            "за требуемое время не получен",
            "истекло время ожидания"
        };

        /// <summary>
        /// Разбирает свежий хвост лога ядра. В каждой строке outbound-а ищет сбой TLS, отказ,
        /// сброс или тайм-аут; фраза провала дозвона без уточнения считается тайм-аутом.
        /// Возвращает самый весомый найденный вид; если ничего не нашлось — None
        /// </summary>
        public static CoreDialKind Classify(string freshTail)
        {
            // A null or empty tail returns None without splitting.
            if (string.IsNullOrEmpty(freshTail)) return CoreDialKind.None;

            CoreDialKind best = CoreDialKind.None;
            // After CRLF becomes LF, splitting on '\n' leaves no trailing '\r' on a line.
            // Lowercasing with the invariant culture lets the ordinal search in ContainsAny match
            // the all-lowercase needles.
            foreach (string raw in freshTail.Replace("\r\n", "\n").Split('\n'))
            {
                CoreDialKind k = ClassifyLine(raw.ToLowerInvariant());
                // Strict greater-than keeps the first line of the top rank. Lines giving Timeout
                // (20), Refused (65) and Tls (70) end as Tls.
                if (Rank(k) > Rank(best)) best = k;
            }

            return best;
        }

        public static string Name(CoreDialKind kind)
        {
            switch (kind)
            {
                case CoreDialKind.Timeout: return "timeout";
                case CoreDialKind.Refused: return "refused";
                case CoreDialKind.Reset: return "reset";
                case CoreDialKind.Tls: return "tls";
                // None, and any value not listed above, become "none".
                default: return "none";
            }
        }

        private static CoreDialKind ClassifyLine(string lowerLine)
        {
            if (!ContainsAny(lowerLine, OutboundNeedles)) return CoreDialKind.None;

            // Within one line the checks follow the rank order, so a line with both "handshake
            // failure" and "i/o timeout" is Tls.
            if (ContainsAny(lowerLine, TlsNeedles)) return CoreDialKind.Tls;
            if (ContainsAny(lowerLine, RefusedNeedles)) return CoreDialKind.Refused;
            if (ContainsAny(lowerLine, ResetNeedles)) return CoreDialKind.Reset;
            if (ContainsAny(lowerLine, TimeoutNeedles)) return CoreDialKind.Timeout;
            // A line such as "proxy/vless/outbound ... failed to dial" with no other needle counts
            // as Timeout.
            return ContainsAny(lowerLine, DialNeedles) ? CoreDialKind.Timeout : CoreDialKind.None;
        }

        private static int Rank(CoreDialKind kind)
        {
            switch (kind)
            {
                // Only the relative order of these numbers matters. None ranks 0, so it never
                // replaces a kind already found.
                case CoreDialKind.Tls: return 70;
                case CoreDialKind.Refused: return 65;
                case CoreDialKind.Reset: return 60;
                case CoreDialKind.Timeout: return 20;
                default: return 0;
            }
        }

        private static bool ContainsAny(string lowerLine, IList<string> needles)
        {
            foreach (string needle in needles)
            {
                // The search is ordinal and case-sensitive, so callers must pass a lowercased
                // line.
                if (lowerLine.IndexOf(needle, StringComparison.Ordinal) >= 0) return true;
            }

            return false;
        }
    }
}
