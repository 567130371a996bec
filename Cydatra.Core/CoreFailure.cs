using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    /// <summary>
    /// Reads how the core process of a client ended, so that a stop the client asked for, the end of
    /// the user's session and a crash are told apart.
    /// </summary>
    /// <remarks>Pure: no I/O. The caller reads the exit code and passes it in.</remarks>
    public static class ProcessExitClassifier
    {
        /// <summary>
        /// An exit code read as the end of the user's session rather than a crash.
        /// </summary>
        public const int SessionEndExitCode = 1073807364;

        /// <summary>
        /// <c>STATUS_CONTROL_C_EXIT</c> (0xC000013A) as a signed exit code, also read as a session end.
        /// </summary>
        public const int ControlCExitCode = -1073741510;

        /// <param name="stopRequested">The session knew it was ending.</param>
        /// <param name="teardownActive">The client is already cleaning up.</param>
        /// <param name="exitCode">The process exit code, or <c>null</c> when it could not be read.</param>
        /// <returns>The classified exit.</returns>
        public static ProcessExitKind Classify(bool stopRequested, bool teardownActive, int? exitCode)
        {
            // Checked first and alone: a stop we asked for is planned, whatever the exit code.
            if (stopRequested || teardownActive)
            {
                return ProcessExitKind.Planned;
            }

            // A missing exit code never counts as a session end; it falls through to Crash.
            if (exitCode.HasValue
                && (exitCode.Value == SessionEndExitCode || exitCode.Value == ControlCExitCode))
            {
                return ProcessExitKind.SessionEnd;
            }

            // No exit code, or any other one, reads as a crash.
            return ProcessExitKind.Crash;
        }

        /// <returns>A stable lowercase name for a wire line and a log line.</returns>
        public static string Name(ProcessExitKind kind)
        {
            switch (kind)
            {
                case ProcessExitKind.Planned:
                    return "planned";

                case ProcessExitKind.SessionEnd:
                    return "session_end";

                // Crash and any value outside the named cases both read "crash".
                default:
                    return "crash";
            }
        }
    }

    /// <summary>
    /// Names what tore a connection down from the log the core left behind — the panic in it, the
    /// port that would not bind, the access it was refused, the settings it rejected.
    /// </summary>
    /// <remarks>Pure: no I/O. The caller reads the file.</remarks>
    public static class CoreFailureClassifier
    {
        /// <summary>
        /// How many trailing lines count as the fresh run when the log shows no run marker.
        /// </summary>
        public const int FreshLinesFallback = 12;

        /// <summary>
        /// Bounds the length of a reported crash site.
        /// </summary>
        public const int MaxCrashSite = 32;

        private const string VendorRoot = "xray-core/";

        private const string Tun2SocksRoot = "tun2socks/";

        private const string GitHubRoot = "github.com/";

        /// <param name="coreLogTail">The log+error tail for the new run.</param>
        /// <returns>The fault recorded in it, or <see cref="CoreFailKind.Unknown"/>.</returns>
        public static CoreFailKind Classify(string coreLogTail)
        {
            // Only the latest run is read, so a failure an earlier run left in the log is not
            // blamed on this one.
            string fresh = FreshSegment(coreLogTail);
            if (fresh.Length == 0)
            {
                return CoreFailKind.Unknown;
            }

            CoreFailKind found = CoreFailKind.Unknown;
            bool panic = false;

            foreach (string raw in fresh.Split('\n'))
            {
                string line = raw.ToLowerInvariant();

                // A listen failure wins outright, even over a panic already seen earlier in the
                // run.
                if (ContainsAny(line, ListenNeedles))
                {
                    return CoreFailKind.PortBusy;
                }

                // A panic does not stop the scan, so a later listen failure still outranks it.
                if (IsPanicStart(line))
                {
                    panic = true;
                    continue;
                }

                // Access denial overwrites an earlier config rejection, and once it is found a
                // config rejection can no longer replace it.
                if (ContainsAny(line, AccessNeedles))
                {
                    found = CoreFailKind.NotElevated;
                    continue;
                }

                // Weakest evidence: taken only while nothing stronger was found.
                if (found == CoreFailKind.Unknown && IsConfigRejection(line))
                {
                    found = CoreFailKind.ConfigRejected;
                }
            }

            // Resulting order: PortBusy, then Crashed, then NotElevated, then ConfigRejected, else
            // Unknown.
            return panic ? CoreFailKind.Crashed : found;
        }

        /// <summary>
        /// Names the code location a core fault blamed, for the crash event's <c>crash_at</c> key.
        /// </summary>
        /// <remarks>
        /// <para>Pure: no I/O. The caller reads the log.</para>
        /// <para>Returns <c>null</c> when the run shows no stack frame at all; the caller then
        /// reports the site as absent rather than inventing one.</para>
        /// </remarks>
        public static string CrashSite(string coreLogTail)
        {
            string fresh = FreshSegment(coreLogTail);
            if (fresh.Length == 0)
            {
                return null;
            }

            // A fault in the QUIC sniffer is named as such rather than by the frame it surfaced on.
            string lower = fresh.ToLowerInvariant();
            // Searched across the whole run, not just frame lines. QUIC is checked before
            // BitTorrent, so a run naming both yields "quic_sniff".
            if (lower.IndexOf("sniffquic", StringComparison.Ordinal) >= 0
                || lower.IndexOf("protocol/quic", StringComparison.Ordinal) >= 0)
            {
                return "quic_sniff";
            }

            // The same for the BitTorrent and uTP sniffers.
            if (lower.IndexOf("sniffbittorrent", StringComparison.Ordinal) >= 0
                || lower.IndexOf("sniffutp", StringComparison.Ordinal) >= 0
                || lower.IndexOf("sniff/bittorrent", StringComparison.Ordinal) >= 0)
            {
                return "bittorrent_sniff";
            }

            // Only the first line that parses as a frame is used; later frames are ignored.
            foreach (string raw in fresh.Split('\n'))
            {
                string frame = FrameOf(raw);
                if (frame == null)
                {
                    continue;
                }

                string site = TrimVendor(frame);

                // Only the first frame counts, cut at its first dot down to the package path.
                int dot = site.IndexOf('.');
                // Example: "github.com/xtls/xray-core/app/proxyman/inbound.(*Worker).run" matches
                // up to "inbound.", loses the module path, and is cut at the dot to
                // "app/proxyman/inbound". A leading dot is left alone.
                if (dot > 0)
                {
                    site = site.Substring(0, dot);
                }

                // A stray trailing slash would split the wire value into an empty segment.
                site = site.Trim('/');

                // Same bound as CrashAtLength; CrashAtWire bounds the value again per frame and in
                // total.
                if (site.Length > MaxCrashSite)
                {
                    site = site.Substring(0, MaxCrashSite);
                }

                return site.Length == 0 ? null : site.ToLowerInvariant();
            }

            return null;
        }

        /// <summary>
        /// Pulls the qualified function out of a Go stack frame line.
        /// </summary>
        /// <remarks>
        /// A frame prints as <c>github.com/xtls/xray-core/...(...)</c> followed by an indented file
        /// line — only the first line carries a name.
        /// </remarks>
        public static string FrameOf(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }

            // Trimmed first so an indented frame still matches; the indented file line does not
            // start with "github.com/" and yields null. The character class stops at "(", so
            // receivers and arguments never reach the result.
            Match match = StackFrame.Match(line.Trim());
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Removes the core's module path, leaving the package path inside it.
        /// </summary>
        /// <remarks>
        /// A frame from any other module loses only its host prefix; anything else is returned as
        /// supplied.
        /// </remarks>
        public static string TrimVendor(string frame)
        {
            if (string.IsNullOrEmpty(frame))
            {
                return string.Empty;
            }

            string site = frame;

            // Ordinal, case-sensitive and matched anywhere in the frame, so any path containing
            // "xray-core/" is cut after it. Example: "github.com/xtls/xray-core/proxy/vless" gives
            // "proxy/vless".
            int xray = site.IndexOf(VendorRoot, StringComparison.Ordinal);
            if (xray >= 0)
            {
                return site.Substring(xray + VendorRoot.Length);
            }

            int t2s = site.IndexOf(Tun2SocksRoot, StringComparison.Ordinal);
            if (t2s >= 0)
            {
                return site.Substring(t2s + Tun2SocksRoot.Length);
            }

            // Only an exact lowercase "github.com/" prefix is stripped; "GitHub.com/" is returned
            // as it is.
            if (!site.StartsWith(GitHubRoot, StringComparison.Ordinal))
            {
                return site;
            }

            return site.Substring(GitHubRoot.Length);
        }

        /// <summary>
        /// <c>true</c> when the line opens a panic.
        /// </summary>
        public static bool IsPanicHeader(string line)
        {
            // Null reads as not a panic.
            return line != null && IsPanicStart(line.ToLowerInvariant());
        }

        /// <summary>
        /// The lowercase panic prefix the line opens with — <c>panic:</c> or <c>fatal error:</c> —
        /// or <c>null</c> when the line is not a panic header.
        /// </summary>
        public static string PanicHeaderPrefix(string line)
        {
            if (line == null)
            {
                return null;
            }

            // Leading whitespace is ignored, and the lowercase candidate is returned rather than
            // the line's own spelling.
            string lower = line.ToLowerInvariant().TrimStart();

            foreach (string candidate in PanicPrefixes)
            {
                if (lower.StartsWith(candidate, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static bool IsPanicStart(string lowerLine)
        {
            string line = lowerLine.TrimStart();

            foreach (string candidate in PanicPrefixes)
            {
                if (line.StartsWith(candidate, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <param name="coreLogTail">The log+error tail for the new run.</param>
        /// <returns>The port the log names, or <c>null</c> when it names none.</returns>
        public static int? BusyPort(string coreLogTail)
        {
            // A null or empty log gives one empty line with no listen needle, so the result is
            // null.
            foreach (string raw in FreshSegment(coreLogTail).Split('\n'))
            {
                string line = raw.ToLowerInvariant();
                if (!ContainsAny(line, ListenNeedles))
                {
                    continue;
                }

                // Matched against the raw line; ListenOnPort ignores case by itself.
                int? port = PortFrom(ListenOnPort.Match(raw));

                // Prefer the port of the failed listen; fall back to the first 127.0.0.1 port otherwise.
                if (!port.HasValue)
                {
                    port = PortFrom(AddressPort.Match(raw));
                }

                if (port.HasValue)
                {
                    return port;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns only the latest run in the log, from its last run marker on.
        /// </summary>
        /// <remarks>
        /// A log without any marker yields its last <see cref="FreshLinesFallback"/> lines.
        /// </remarks>
        public static string FreshSegment(string coreLogTail)
        {
            if (string.IsNullOrEmpty(coreLogTail))
            {
                return string.Empty;
            }

            // CRLF is normalised; a lone "\r" stays part of its line.
            string[] lines = coreLogTail.Replace("\r\n", "\n").Split('\n');
            int start = -1;

            // Walks from the end so the last marker wins; the marker line itself is kept in the
            // segment.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (IsRunMarker(lines[i]))
                {
                    start = i;
                    break;
                }
            }

            if (start < 0)
            {
                // Example: 30 lines and no marker start at index 18, keeping the last 12; a
                // trailing newline makes the final empty string one of those 12.
                start = Math.Max(0, lines.Length - FreshLinesFallback);
            }

            return string.Join("\n", lines, start, lines.Length - start);
        }

        /// <returns>A stable name for the UI and the log.</returns>
        public static string Name(CoreFailKind kind)
        {
            switch (kind)
            {
                case CoreFailKind.PortBusy:
                    return "port_busy";

                case CoreFailKind.ConfigRejected:
                    return "config_rejected";

                case CoreFailKind.NotElevated:
                    return "not_elevated";

                case CoreFailKind.Crashed:
                    return "core_panic";

                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// <c>true</c> for a cause found on this machine.
        /// </summary>
        public static bool IsLocal(CoreFailKind kind)
        {
            // Every named kind counts as local; only Unknown does not.
            return kind != CoreFailKind.Unknown;
        }

        private static bool IsRunMarker(string line)
        {
            string lower = line.ToLowerInvariant();

            if (lower.IndexOf("penetrates everything", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (lower.IndexOf("reading config", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            // Both substrings must appear on the same line, in any order.
            return lower.IndexOf("xray", StringComparison.Ordinal) >= 0
                   && lower.IndexOf(" started", StringComparison.Ordinal) >= 0;
        }

        private static bool IsConfigRejection(string lowerLine)
        {
            // Needs both "failed to start" and one of the config needles on the same line.
            return lowerLine.IndexOf("failed to start", StringComparison.Ordinal) >= 0
                   && ContainsAny(lowerLine, ConfigNeedles);
        }

        private static bool ContainsAny(string lowerLine, IList<string> needles)
        {
            foreach (string needle in needles)
            {
                if (lowerLine.IndexOf(needle, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static int? PortFrom(Match match)
        {
            int port;
            // NumberStyles.None rejects signs and spaces. The regex already caps the value at five
            // digits, so the range check only has to drop 0 and 65536 to 99999.
            return match.Success
                   && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out port)
                   && port > 0
                   && port <= 65535
                ? (int?)port
                : null;
        }

        /// <summary>
        /// Any of these on a lowercased line of the fresh run marks the port as busy.
        /// </summary>
        private static readonly string[] ListenNeedles =
        {
            "failed to listen",
            "only one usage of each socket address",
            "address already in use",
            "bind:"
        };

        /// <summary>
        /// The second needle is the Russian-language form of the same denial message.
        /// </summary>
        private static readonly string[] AccessNeedles = { "access is denied", "отказано в доступе" };

        private static readonly string[] ConfigNeedles = { "config", "parse", "decode", "json" };

        private static readonly string[] PanicPrefixes = { "panic:", "fatal error:" };

        private static readonly Regex StackFrame = new Regex(
            @"^(github\.com/[A-Za-z0-9_./-]+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex AddressPort = new Regex(
            @"127\.0\.0\.1:(\d{1,5})\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ListenOnPort = new Regex(
            @"failed to listen (?:tcp|udp) on (\d{1,5})\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
