/*
 * Turns raw log lines from an Xray core lane and a tun2socks lane into rate-limited, masked wire
 * messages, plus per-window connection statistics. CoreLogPipeline is the entry point: each raw
 * line is parsed by CoreLogLine.Parse, counted by CoreConnStat, then handed to CoreLogForwarder.
 * The forwarder filters the line, asks CoreLogRateLimiter for a slot and rewrites the text with
 * CoreDestinationMasker before emitting "core LEVEL text". Xray runs are numbered: a line from a
 * newer run closes the previous run and starts the new one, and EndRun closes the current one. All
 * shared state changes under one lock, and the wire callback is invoked only after that lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    /// <summary>
    /// Parsed form of one log line: Level is upper-cased, Text is the message without the timestamp
    /// or level prefix, and Raw is the original with trailing whitespace removed. Instances come
    /// only from Parse.
    /// </summary>
    public sealed class CoreLogLine
    {
        /// <summary>
        /// Anchored at the start, so only a leading "date time[.fraction]" stamp (space or T
        /// between them) and the whitespace after it are removed.
        /// </summary>
        private static readonly Regex XrayStamp = new Regex(
            @"^\s*\d{4}/\d{2}/\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?\s*", RegexOptions.Compiled);
        /// <summary>
        /// Case-sensitive and anchored at the start of the text left after the stamp, so a
        /// lowercase "[info]" does not match and the line becomes RAW.
        /// </summary>
        private static readonly Regex XrayLevel = new Regex(
            @"^\[(Debug|Info|Warning|Error)\]\s*", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the level word and group 2 is everything after "msg=" to the end of the line,
        /// still quoted and escaped.
        /// </summary>
        private static readonly Regex Logrus = new Regex(
            @"^\s*time=""[^""]*""\s+level=([A-Za-z]+)\s+msg=(.*)$", RegexOptions.Compiled);

        private CoreLogLine(string level, string text, string raw, CoreLogSource source)
        {
            Level = level;
            Text = text;
            Raw = raw;
            Source = source;
        }

        public string Level { get; private set; }
        public string Text { get; private set; }
        public string Raw { get; private set; }
        public CoreLogSource Source { get; private set; }

        /// <summary>
        /// RAW counts as severe, so unparseable lines pass the Stats-mode gate in the forwarder and
        /// use the limiter's severe path. Xray's "[Warning]" upper-cases to WARNING; logrus can
        /// give WARN or WARNING.
        /// </summary>
        public bool IsWarnOrWorse
        {
            get
            {
                switch (Level)
                {
                    case "WARN":
                    case "WARNING":
                    case "ERROR":
                    case "FATAL":
                    case "PANIC":
                    case "RAW":
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Returns null for null or whitespace-only input, and callers treat null as nothing to
        /// process. Trailing whitespace is removed first, so neither Raw nor Text ends with a
        /// newline.
        /// </summary>
        public static CoreLogLine Parse(string raw, CoreLogSource source)
        {
            if (raw == null)
            {
                return null;
            }
            var line = raw.TrimEnd();
            if (line.Trim().Length == 0)
            {
                return null;
            }

            // Tun lines are either logrus lines or RAW. For example `time="…" level=info msg="dial
            // ok"` gives Level INFO and Text `dial ok`.
            if (source == CoreLogSource.Tun)
            {
                var m = Logrus.Match(line);
                if (m.Success)
                {
                    var msg = m.Groups[2].Value;
                    return new CoreLogLine(
                        m.Groups[1].Value.ToUpperInvariant(),
                        LogrusValue(msg),
                        line,
                        source);
                }
                return new CoreLogLine("RAW", line.TrimStart(), line, source);
            }

            // The count of 1 plus the anchor means only a leading stamp is removed. A line
            // "<stamp> [Info] accepted tcp:x" becomes "[Info] accepted tcp:x" here, and then Level
            // INFO with Text "accepted tcp:x".
            var rest = XrayStamp.Replace(line, string.Empty, 1);
            var level = XrayLevel.Match(rest);
            if (!level.Success)
            {
                return new CoreLogLine("RAW", rest.TrimStart(), line, source);
            }
            // The level match starts at index 0, so its length covers the bracket and the spaces
            // after it.
            return new CoreLogLine(
                level.Groups[1].Value.ToUpperInvariant(),
                rest.Substring(level.Length),
                line,
                source);
        }

        /// <summary>
        /// Unquoted values come back trimmed. Quoted values are decoded up to the first unescaped
        /// closing quote, and anything after that quote is discarded. Without a closing quote,
        /// decoding runs to the end of the string.
        /// </summary>
        private static string LogrusValue(string value)
        {
            var t = value.Trim();
            if (t.Length == 0 || t[0] != '"')
            {
                return t;
            }

            var sb = new System.Text.StringBuilder(t.Length);
            for (var i = 1; i < t.Length; i++)
            {
                var c = t[i];
                if (c == '"')
                {
                    break;
                }
                // A backslash that is the last character has nothing after it to escape, so it is
                // kept literally.
                if (c != '\\' || i + 1 >= t.Length)
                {
                    sb.Append(c);
                    continue;
                }

                // The pre-increment consumes the escape letter, so the loop resumes after it.
                var e = t[++i];
                switch (e)
                {
                    case 'n':
                        sb.Append('\n');
                        continue;
                    case 't':
                        sb.Append('\t');
                        continue;
                    case 'r':
                        sb.Append('\r');
                        continue;
                    case '\\':
                        sb.Append('\\');
                        continue;
                    case '"':
                        sb.Append('"');
                        continue;
                    case 'U':
                    case 'u':
                    case 'x':
                        var digits = e == 'x' ? 2 : e == 'u' ? 4 : 8;
                        int cp;
                        // All digits must be present. Eight digits such as FFFFFFFF parse to a
                        // negative int, hence cp >= 0. On any failure the backslash and letter are
                        // emitted literally, and the digits are copied on the following
                        // iterations.
                        if (
                            i + digits < t.Length
                            && int.TryParse(
                                t.Substring(i + 1, digits),
                                NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture,
                                out cp)
                            && cp >= 0
                            && cp <= 0x10FFFF)
                        {
                            // char.ConvertFromUtf32 throws for surrogate code points, so those
                            // become U+FFFD instead.
                            sb.Append(cp >= 0xD800 && cp <= 0xDFFF
                                ? "\uFFFD"
                                : char.ConvertFromUtf32(cp));
                            i += digits;
                            continue;
                        }
                        sb.Append('\\').Append(e);
                        continue;
                }

                // Unrecognised escapes keep both characters, so `\q` stays `\q`.
                sb.Append('\\').Append(e);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Rewrites text so destinations are hidden: URL userinfo and paths, Windows profile folder
    /// names, IPv4 and IPv6 literals, and host-like tokens become placeholders unless a keep rule
    /// matches. The patterns are static and shared, while the keep sets belong to each instance.
    /// </summary>
    public sealed class CoreDestinationMasker
    {
        /// <summary>
        /// Added to the keep set of every instance, whatever the constructor receives.
        /// </summary>
        private static readonly string[] AlwaysKeptIps = { "1.1.1.1", "8.8.8.8" };
        /// <summary>
        /// Group 1 keeps "X:\Users\" (either slash, repeated), and the next segment is replaced.
        /// That segment runs up to a separator or a character not allowed in Windows file names.
        /// </summary>
        private static readonly Regex UserProfilePath = new Regex(
            @"([A-Za-z]:[\\/]+Users[\\/]+)[^\\/:*?""<>|\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Four dot-separated groups of 1–3 digits between word boundaries. Octet values are not
        /// range-checked.
        /// </summary>
        private static readonly Regex Ipv4 = new Regex(
            @"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
        /// <summary>
        /// Two to seven colon-separated groups of up to four hex digits, not touching letters or
        /// digits. This also matches clock times, which Mask filters out afterwards.
        /// </summary>
        private static readonly Regex Ipv6Candidate = new Regex(
            @"(?<![0-9A-Za-z])(?:[0-9a-fA-F]{0,4}:){2,7}[0-9a-fA-F]{0,4}(?![0-9A-Za-z])",
            RegexOptions.Compiled);
        /// <summary>
        /// Dot-joined runs of letters, digits and hyphens that do not touch a letter, digit,
        /// underscore or hyphen on either side. LooksLikeHost decides which matches are treated as
        /// hosts.
        /// </summary>
        private static readonly Regex HostLike = new Regex(
            @"(?<![\p{L}\p{N}_-])[\p{L}\p{N}-]+(?:\.[\p{L}\p{N}-]+)+(?![\p{L}\p{N}_-])",
            RegexOptions.Compiled);
        /// <summary>
        /// The last label must be two or more letters, or a punycode "xn--" label.
        /// </summary>
        private static readonly Regex TldLike = new Regex(@"^(?:\p{L}{2,}|xn--[a-z0-9-]+)$", RegexOptions.Compiled);
        /// <summary>
        /// Last labels that mark a token as a file name rather than a host.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> FileExtensions =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
            {
                "go", "dll", "exe", "sys", "json", "log", "txt", "dat", "cpp", "ps1", "yaml", "toml"
            };
        private static readonly System.Collections.Generic.HashSet<string> GoIdentifiers =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
            {
                "ClientConn.Close"
            };
        /// <summary>
        /// Compared against lowercased tokens, so a scheme-less import path such as
        /// "github.com/x/y" is left alone.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> GoModuleHosts =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
            {
                "github.com", "golang.org", "google.golang.org", "gvisor.dev", "go.uber.org", "gopkg.in"
            };
        /// <summary>
        /// Optional scheme followed by "//", optional userinfo before "@", a host (bracketed IPv6
        /// or a run free of delimiters), an optional port, and an optional rest that starts with /,
        /// ? or #. Scheme-less "//host/..." also matches.
        /// </summary>
        private static readonly Regex UrlWithRest = new Regex(
            @"(?<scheme>(?:[A-Za-z][A-Za-z0-9+.\-]*:)?//)(?:(?<user>[^/?#\s\[\]@<>""]*)@)?(?<host>\[[0-9A-Fa-f:.%]*\]|[^/?#\s\[\]:@<>""]+)(?<port>:\d{1,5})?(?<rest>[/?#][^\s\[\]<>""]*)?",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches a path that starts with a single slash directly after "URL [" and runs to "]" or
        /// whitespace.
        /// </summary>
        private static readonly Regex OriginFormUrl = new Regex(
            @"(?<=URL \[)/(?!/)[^\]\s]*",
            RegexOptions.Compiled);

        /// <summary>
        /// Ordinal sets, so entries are stored trimmed and lowercased, and lookups must use lowered
        /// values.
        /// </summary>
        private readonly HashSet<string> _keepHosts = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _keepIps = new HashSet<string>(StringComparer.Ordinal);

        public CoreDestinationMasker()
            : this(null, null)
        {
        }

        /// <summary>
        /// Null and whitespace entries are skipped. Hosts are normalised (trimmed, lowercased,
        /// trailing dots removed), and IPs are trimmed and lowercased so IPv6 entries compare
        /// against lowered text.
        /// </summary>
        public CoreDestinationMasker(IEnumerable<string> keepHosts, IEnumerable<string> keepIps)
        {
            foreach (var ip in AlwaysKeptIps)
            {
                _keepIps.Add(ip);
            }
            if (keepHosts != null)
            {
                foreach (var host in keepHosts)
                {
                    if (!string.IsNullOrWhiteSpace(host))
                    {
                        _keepHosts.Add(NormalizeHost(host));
                    }
                }
            }
            if (keepIps != null)
            {
                foreach (var ip in keepIps)
                {
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        _keepIps.Add(ip.Trim().ToLowerInvariant());
                    }
                }
            }
        }

        /// <summary>
        /// The quick pre-check returns the text unchanged when neither "//" nor "URL [/" occurs.
        /// Debug mode uses this method alone, so hosts and IPs stay visible there.
        /// </summary>
        public string StripUrlPaths(string text)
        {
            if (string.IsNullOrEmpty(text)
                || (text.IndexOf("//", StringComparison.Ordinal) < 0
                    && text.IndexOf("URL [/", StringComparison.Ordinal) < 0))
            {
                return text;
            }
            // Kept hosts keep their path; userinfo is always masked.
            var stripped = UrlWithRest.Replace(text, m =>
            {
                // Userinfo is replaced whether or not the host is kept.
                var user = m.Groups["user"].Success ? "<user>@" : string.Empty;
                var host = m.Groups["host"].Value;
                var rest = m.Groups["rest"].Value;
                if (rest.Length > 0 && !IsKeptAuthority(host))
                {
                    rest = "/<path>";
                }
                return m.Groups["scheme"].Value + user + host + m.Groups["port"].Value + rest;
            });
            // Requests to our own listeners are origin-form: `URL [/dns-query?dns=...]`.
            return OriginFormUrl.Replace(stripped, "/<path>");
        }

        /// <summary>
        /// A bracketed host is unbracketed and lowercased, with ::1 always kept. A host that is
        /// wholly an IPv4 literal goes through KeepIp. Any other host goes through the hostname
        /// rules.
        /// </summary>
        private bool IsKeptAuthority(string host)
        {
            if (host.StartsWith("[", StringComparison.Ordinal))
            {
                var ipv6 = host.Trim('[', ']').ToLowerInvariant();
                return ipv6 == "::1" || _keepIps.Contains(ipv6);
            }
            var ip = Ipv4.Match(host);
            if (ip.Success && ip.Length == host.Length)
            {
                return KeepIp(host);
            }
            return KeepHost(host);
        }

        /// <summary>
        /// The order matters. URL paths are stripped first, so path segments are gone before IP and
        /// host scanning. IPv4 runs before IPv6 and host scanning, so dotted numbers are already
        /// "&lt;ip&gt;" by the time hosts are examined.
        /// </summary>
        public string Mask(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var value = MaskUserProfilePath(StripUrlPaths(text));
            value = Ipv4.Replace(value, m => KeepIp(m.Value) ? m.Value : "<ip>");
            value = Ipv6Candidate.Replace(value, m =>
            {
                var raw = m.Value;
                var colons = 0;
                foreach (var ch in raw)
                {
                    if (ch == ':')
                    {
                        colons++;
                    }
                }
                // Without "::", fewer than 4 colons is treated as not an address. "12:30:45" has 2
                // colons and stays, while "fe80::1" is compressed and becomes "<ip>" unless kept.
                var compressed = raw.IndexOf("::", StringComparison.Ordinal) >= 0;
                if (!compressed && colons < 4)
                {
                    return raw;
                }
                var lower = raw.ToLowerInvariant();
                // Compared lowercased, and the original casing is returned when kept.
                return lower == "::1" || _keepIps.Contains(lower) ? raw : "<ip>";
            });
            // Captures the exact string the HostLike match indices refer to, so LooksLikeHost
            // reads neighbouring characters from the same text.
            var scanned = value;
            return HostLike.Replace(scanned, m =>
                LooksLikeHost(scanned, m.Index, m.Index + m.Length, m.Value)
                    ? (KeepHost(m.Value) ? m.Value : "<host>")
                    : m.Value);
        }

        /// <summary>
        /// For example "C:\Users\someone\AppData" becomes "C:\Users\&lt;user&gt;\AppData". The
        /// method is static, so it needs no keep lists.
        /// </summary>
        public static string MaskUserProfilePath(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return UserProfilePath.Replace(text, m => m.Groups[1].Value + "<user>");
        }

        /// <summary>
        /// Kept when the IP is on the exact keep list, starts with "127.", or starts with
        /// OwnTunPrefix. The comparison is ordinal and receives IPv4 text only.
        /// </summary>
        private bool KeepIp(string ip)
        {
            return _keepIps.Contains(ip)
                   || ip.StartsWith("127.", StringComparison.Ordinal)
                   || ip.StartsWith(OwnTunPrefix, StringComparison.Ordinal);
        }

        private const string OwnTunPrefix = "172.19.7.";
        private const string AuthorityDomain = "service-provider.example";
        private const string LabSentinel = "cydatra";

        /// <summary>
        /// A host is kept when it is AuthorityDomain or one of its subdomains, has any label equal
        /// to LabSentinel, or is a kept host or one of its subdomains. With "example.org" kept,
        /// "api.example.org" is kept but "badexample.org" is not, because the suffix check requires
        /// a leading dot.
        /// </summary>
        private bool KeepHost(string host)
        {
            var dotted = NormalizeHost(host);
            if (dotted == AuthorityDomain || dotted.EndsWith("." + AuthorityDomain, StringComparison.Ordinal))
            {
                return true;
            }
            if (Array.IndexOf(dotted.Split('.'), LabSentinel) >= 0)
            {
                return true;
            }
            foreach (var kept in _keepHosts)
            {
                if (dotted == kept || dotted.EndsWith("." + kept, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// "Example.ORG." becomes "example.org", so case and trailing dots do not affect keep
        /// matching.
        /// </summary>
        private static string NormalizeHost(string host)
        {
            var trimmed = host.Trim().ToLowerInvariant();
            while (trimmed.EndsWith(".", StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            }
            return trimmed;
        }

        /// <summary>
        /// Rejects host-like tokens that read as code or file names. Examples: "main.go" has a file
        /// extension, "fmt.Println(" is a call, "*net.OpError" is preceded by '*', "a/b.c" is a
        /// path segment, and "github.com/x" without a scheme is a module path. "//github.com/x"
        /// still counts as a host.
        /// </summary>
        private static bool LooksLikeHost(string text, int start, int end, string s)
        {
            var tld = s.Substring(s.LastIndexOf('.') + 1).ToLowerInvariant();
            if (!TldLike.IsMatch(tld))
            {
                return false;
            }
            if (FileExtensions.Contains(tld) || GoIdentifiers.Contains(s))
            {
                return false;
            }
            // A token directly followed by '(' is a call, not a host.
            if (end < text.Length && text[end] == '(')
            {
                return false;
            }
            // `Close.)` is a Go value, not a hostname followed by a sentence dot.
            if (end + 1 < text.Length && text[end] == '.' && text[end + 1] == '(')
            {
                return false;
            }
            // `//github.com/...` is scheme-authored, not a code identifier.
            var schemeAuthored = start > 1 && text[start - 1] == '/' && text[start - 2] == '/';
            // A token after '*' reads as a Go pointer type, and one after a single '/' reads as a
            // path segment.
            if (start > 0)
            {
                var before = text[start - 1];
                if (before == '*')
                {
                    return false;
                }
                if (before == '/' && !schemeAuthored)
                {
                    return false;
                }
            }
            // Scheme-less Go import paths (github.com/xtls/xray-core/app/log)
            // carry a real TLD and would survive the pipe.
            if (
                !schemeAuthored
                && end < text.Length
                && text[end] == '/'
                && GoModuleHosts.Contains(s.ToLowerInvariant()))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive substring tests the forwarder uses to drop whole lines before rate
    /// limiting. Null or empty text never matches.
    /// </summary>
    public static class CoreLogLineFilters
    {
        /// <summary>
        /// Matches a drive-letter path up to the nearest ".exe" that ends a word.
        /// </summary>
        private static readonly Regex ExecutablePath = new Regex(
            @"[A-Za-z]:[\\/][^\r\n""<>|]*?\.exe\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// Xray's process-routing probe. It carries a foreign path and account
        /// and identifies no failing destination.
        public static bool IsProgramInventoryText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            return text.Contains("found process path: ")
                || text.Contains("failed to search process: ")
                || text.Contains("found package name: ")
                || text.Contains("found user: ")
                || text.Contains("found user id: ")
                || ExecutablePath.IsMatch(text);
        }

        /// Xray TCP and dokodemo source notices. The following route and
        /// tunnel lines carry the safe access evidence.
        public static bool IsSourceOnlyConnectionText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            return text.Contains("client UDP connection from ")
                || text.Contains("inbound connection from ")
                || text.Contains("inbound packet connection from ");
        }

        /// <summary>
        /// Matches Xray HTTP proxy request notices. Outside Debug mode the forwarder drops these
        /// lines.
        /// </summary>
        public static bool IsHttpProxyRequestText(string text)
        {
            return !string.IsNullOrEmpty(text)
                   && text.Contains("proxy/http: request to Method [");
        }
    }

    /// <summary>
    /// Fixed windows of WindowMs. Each window sends at most PerMinute lines, and of those at most
    /// PerMinute − Reserve may be non-severe, so Reserve slots stay free for severe lines. Drops
    /// move into pending counts only when a window closes, unless a report is flushed.
    /// </summary>
    public sealed class CoreLogRateLimiter
    {
        public const int WindowMs = 60000;

        private int _perMinute;
        private bool _windowOpen;
        private int _windowStart;
        private int _sent;
        private int _sentBelowWarn;
        private int _dropped;
        private int _heldBack;
        private int _pendingDropped;
        private int _pendingHeldBack;

        public CoreLogRateLimiter()
            : this(CoreLogLevers.RateDefault)
        {
        }

        public CoreLogRateLimiter(int perMinute)
        {
            PerMinute = perMinute;
        }

        public int PerMinute
        {
            get { return _perMinute; }
            set
            {
                // Clamped to the range 10–600, so 0 becomes 10 and 1000 becomes 600.
                _perMinute = value < 10
                    ? 10
                    : value > 600 ? 600 : value;
            }
        }

        /// <summary>
        /// For example PerMinute 60 gives Reserve 15, so non-severe lines stop after 45. PerMinute
        /// 10 gives Reserve 2 and a limit of 8.
        /// </summary>
        public int Reserve
        {
            get { return Math.Max(1, _perMinute / 4); }
        }

        /// <summary>
        /// Roll runs first, so a newly opened window resets the counters before the check. A severe
        /// line needs only total room. A non-severe line also needs room under the non-severe
        /// limit.
        /// </summary>
        public bool Admit(int now, bool severe)
        {
            Roll(now);
            var belowFloor = _sentBelowWarn < _perMinute - Reserve;
            if (_sent < _perMinute && (severe || belowFloor))
            {
                _sent++;
                if (!severe)
                {
                    _sentBelowWarn++;
                }
                return true;
            }
            _dropped++;
            return false;
        }

        /// <summary>
        /// Counts a line skipped while the wire is backlogged. It uses no send slot and appears as
        /// "backlog=" in the next report.
        /// </summary>
        public void HoldBack(int now)
        {
            Roll(now);
            _dropped++;
            _heldBack++;
        }

        /// <summary>
        /// Returns null when nothing is pending. Without flush, only drops from closed windows are
        /// reported; with flush, the open window's drops are folded in first. Example output:
        /// "core_log_dropped n=12 win_s=60 backlog=3". win_s is always the literal 60.
        /// </summary>
        public string TakeDropReport(int now, bool flush)
        {
            Roll(now);
            if (flush)
            {
                CloseWindowCounts();
            }
            if (_pendingDropped == 0)
            {
                return null;
            }
            var n = _pendingDropped;
            var held = _pendingHeldBack;
            _pendingDropped = 0;
            _pendingHeldBack = 0;
            return "core_log_dropped"
                   + " n=" + n.ToString(CultureInfo.InvariantCulture)
                   + " win_s=" + 60.ToString(CultureInfo.InvariantCulture)
                   + (held > 0 ? " backlog=" + held.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        private void CloseWindowCounts()
        {
            _pendingDropped += _dropped;
            _pendingHeldBack += _heldBack;
            _dropped = 0;
            _heldBack = 0;
        }

        /// <summary>
        /// The first call only opens a window. Later calls close it once elapsed reaches WindowMs
        /// in either direction. For example a start of 1000 and now of 61000 gives elapsed 60000,
        /// which closes the window: drops move to pending, send counts reset and the new window
        /// starts at now.
        /// </summary>
        private void Roll(int now)
        {
            if (!_windowOpen)
            {
                _windowOpen = true;
                _windowStart = now;
                return;
            }
            // Unsigned-wrap safe: an ancient window start reads negative,
            // which closes it on the first call.
            var elapsed = now - _windowStart;
            if (elapsed > -WindowMs && elapsed < WindowMs)
            {
                return;
            }
            CloseWindowCounts();
            _sent = 0;
            _sentBelowWarn = 0;
            _windowStart = now;
        }
    }

    /// <summary>
    /// Per-line gatekeeper. It returns the wire strings to send, which may be nothing, a drop
    /// report, the line itself, or a report followed by the line.
    /// </summary>
    public sealed class CoreLogForwarder
    {
        public Cydatra.Core.CoreLogMode Mode { get; set; }
        public int RatePerMinute
        {
            get { return _limiter.PerMinute; }
            set { _limiter.PerMinute = value; }
        }
        private readonly CoreLogRateLimiter _limiter = new CoreLogRateLimiter();
        private CoreDestinationMasker _masker = new CoreDestinationMasker();
        /// <summary>
        /// Stored trimmed and lowercased, and only entries of 6 or more characters are kept.
        /// </summary>
        private List<string> _secrets = new List<string>();

        public const int MaxTextChars = 480;
        public const string TunPrefix = "tun2socks: ";

        public CoreLogForwarder()
        {
            Mode = Cydatra.Core.CoreLogMode.Redacted;
        }

        public void SetMasker(CoreDestinationMasker masker)
        {
            _masker = masker ?? new CoreDestinationMasker();
        }

        public void SetSecrets(IEnumerable<string> secrets)
        {
            var list = new List<string>();
            if (secrets != null)
            {
                foreach (var s in secrets)
                {
                    var t = s == null ? string.Empty : s.Trim();
                    if (t.Length >= 6)
                    {
                        list.Add(t.ToLowerInvariant());
                    }
                }
            }
            _secrets = list;
        }

        /// <summary>
        /// Mode and content filters run before the limiter, so filtered lines neither use a slot
        /// nor count as drops. The secret check reads Raw, which includes the prefix. The drop
        /// report is taken after Admit, so a report for a window that just closed comes ahead of
        /// this line.
        /// </summary>
        public IList<string> OnLine(CoreLogLine line, int now, bool backlogged)
        {
            var outbox = new List<string>();
            if (line == null || Mode == Cydatra.Core.CoreLogMode.Off)
            {
                return outbox;
            }
            // Stats mode forwards only WARN-or-worse lines, and RAW lines count as such.
            if (Mode == Cydatra.Core.CoreLogMode.Stats && !line.IsWarnOrWorse)
            {
                return outbox;
            }
            // Inventory lines are dropped in every mode. Source-only and proxy-request lines are
            // kept only in Debug.
            if (CoreLogLineFilters.IsProgramInventoryText(line.Text))
            {
                return outbox;
            }
            if (Mode != Cydatra.Core.CoreLogMode.Debug
                && CoreLogLineFilters.IsSourceOnlyConnectionText(line.Text))
            {
                return outbox;
            }
            if (Mode != Cydatra.Core.CoreLogMode.Debug
                && CoreLogLineFilters.IsHttpProxyRequestText(line.Text))
            {
                return outbox;
            }
            if (ContainsSecret(line.Raw))
            {
                return outbox;
            }
            if (backlogged)
            {
                _limiter.HoldBack(now);
                return outbox;
            }

            var admitted = _limiter.Admit(now, line.IsWarnOrWorse);
            var report = _limiter.TakeDropReport(now, false);
            if (report != null)
            {
                outbox.Add(report);
            }
            if (!admitted)
            {
                return outbox;
            }

            // Debug mode removes only URL paths and userinfo. Every other mode applies full
            // masking.
            var text = Mode == Cydatra.Core.CoreLogMode.Debug
                ? _masker.StripUrlPaths(line.Text)
                : _masker.Mask(line.Text);
            var wire = (line.Source == CoreLogSource.Tun ? TunPrefix : string.Empty) + text;
            // Runs after the tun prefix is added. Text longer than 480 characters is cut to 479
            // plus an ellipsis, giving exactly 480.
            if (wire.Length > MaxTextChars)
            {
                wire = wire.Substring(0, MaxTextChars - 1) + "…";
            }
            // For example "core WARNING tun2socks: dial failed".
            outbox.Add("core " + line.Level + " " + wire);
            return outbox;
        }

        /// <summary>
        /// Returns null when Off or backlogged, and the pending counts stay for a later call.
        /// </summary>
        public string TakeDropReport(int now, bool backlogged)
        {
            if (Mode == Cydatra.Core.CoreLogMode.Off || backlogged)
            {
                return null;
            }
            return _limiter.TakeDropReport(now, false);
        }

        /// <summary>
        /// Like TakeDropReport, but also folds in the drops of the open window.
        /// </summary>
        public string Flush(int now, bool backlogged)
        {
            if (Mode == Cydatra.Core.CoreLogMode.Off || backlogged)
            {
                return null;
            }
            return _limiter.TakeDropReport(now, true);
        }

        /// <summary>
        /// Case-insensitive because both the secrets and the haystack are lowercased.
        /// </summary>
        private bool ContainsSecret(string raw)
        {
            if (_secrets.Count == 0 || string.IsNullOrEmpty(raw))
            {
                return false;
            }
            var hay = raw.ToLowerInvariant();
            foreach (var secret in _secrets)
            {
                if (hay.Contains(secret))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Counts for one closed window. A null ConnOk means success lines were not visible and is
    /// written as "na".
    /// </summary>
    public sealed class CoreStatWindow
    {
        public CoreStatWindow(int winS, int? connOk, int connFail)
        {
            // WinS is at least 1, so a forced close within the first second still reports 1.
            WinS = winS < 1 ? 1 : winS;
            ConnOk = connOk;
            ConnFail = connFail;
        }

        public int WinS { get; private set; }
        public int? ConnOk { get; private set; }
        public int ConnFail { get; private set; }

        /// <summary>
        /// A null ConnOk counts as zero here, and AddStat suppresses empty windows.
        /// </summary>
        public bool IsEmpty
        {
            get { return ConnOk.GetValueOrDefault() == 0 && ConnFail == 0; }
        }

        /// <summary>
        /// Fixed key order, and the dns fields are always "na". Example: "core_stat v=1 win_s=60
        /// variant=- node=- dns_ok=na … conn_ok=na conn_fail=2".
        /// </summary>
        public string ToWire(string variant, string node)
        {
            return "core_stat v=1"
                   + " win_s=" + WinS.ToString(CultureInfo.InvariantCulture)
                   + " variant=" + (string.IsNullOrEmpty(variant) ? "-" : variant)
                   + " node=" + (string.IsNullOrEmpty(node) ? "-" : node)
                   + " dns_ok=na dns_fail=na dns_pipe=na dns_cancel=na dns_timeout=na dns_other=na"
                   + " conn_ok=" + (ConnOk != null ? ConnOk.Value.ToString(CultureInfo.InvariantCulture) : "na")
                   + " conn_fail=" + ConnFail.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Counts connection successes and failures from Xray lines over a window and ignores Tun
    /// lines. CloseIfDue emits the window after WindowMs, or at once when forced.
    /// </summary>
    public sealed class CoreConnStat
    {
        private static readonly Regex AccessAccepted = new Regex(
            @" accepted (?:tcp|udp):", RegexOptions.Compiled);
        public const int WindowMs = 60000;

        private bool _open;
        private int _start;
        private int _ok;
        private int _fail;
        private bool _okVisible = true;

        /// <summary>
        /// Only the exact lowercase values "info" and "debug" qualify. For any other value the
        /// window reports conn_ok as na.
        /// </summary>
        public static bool SeesSuccessLines(string xrayLogLevel)
        {
            return string.Equals(xrayLogLevel, "info", StringComparison.Ordinal)
                   || string.Equals(xrayLogLevel, "debug", StringComparison.Ordinal);
        }

        public void Reset(int now)
        {
            Reset(now, true);
        }

        public void Reset(int now, bool okVisible)
        {
            _open = true;
            _start = now;
            _ok = 0;
            _fail = 0;
            _okVisible = okVisible;
        }

        /// <summary>
        /// "connection ends" is checked first, so those lines are never counted. The failure phrase
        /// is checked before the success phrases, so a line containing both counts only as a
        /// failure.
        /// </summary>
        public void Count(CoreLogLine line)
        {
            if (line == null || line.Source != CoreLogSource.Xray)
            {
                return;
            }
            var text = line.Text;
            if (text.Contains("connection ends"))
            {
                return;
            }
            if (text.Contains("failed to find an available destination"))
            {
                _fail++;
                return;
            }
            if (text.Contains("tunneling request") || AccessAccepted.IsMatch(text))
            {
                _ok++;
            }
        }

        /// Closes and returns the window when it is due.
        public CoreStatWindow CloseIfDue(int now, bool force)
        {
            // A closed counter returns null until Reset reopens it.
            if (!_open)
            {
                return null;
            }
            var elapsed = now - _start;
            // Clamped at zero when now precedes the start, for example after a tick-count wrap.
            if (elapsed < 0)
            {
                elapsed = 0;
            }
            if (!force && elapsed < WindowMs)
            {
                return null;
            }
            // Seconds are truncated, so 61500 ms gives 61.
            var seconds = elapsed / 1000;
            var window = new CoreStatWindow(seconds, _okVisible ? (int?)_ok : null, _fail);
            _ok = 0;
            _fail = 0;
            // After a close that is not forced, counting restarts at now. A forced close also
            // marks the counter closed.
            _start = now;
            if (force)
            {
                _open = false;
            }
            return window;
        }
    }

    /// <summary>
    /// Plain field bag. The pipeline adopts it when a run starts and reads Variant and Node when
    /// writing stat lines.
    /// </summary>
    public sealed class CoreLogRunContext
    {
        public string Variant;
        public string Node;
        public IList<string> KeepHosts;
        public IList<string> KeepIps;
        public IList<string> Secrets;
        /// The exact xray log level the run was prepared with, for the
        /// stats success-metric guard; null = ambient lever.
        public string XrayLogLevel;
    }

    /// Core-owned processing lane. The host only marshals raw lines and
    /// consent into it; parsing, masking and window arrangement are
    /// all done here.
    public sealed class CoreLogPipeline
    {
        /// <summary>
        /// Guards every mutable field below, including the forwarder and the stats counter.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Action<string> _wire;
        private readonly Func<bool> _debugAllowed;
        private readonly Func<bool> _backlogged;
        private readonly Func<int> _clock;
        private readonly CoreLogForwarder _forwarder = new CoreLogForwarder();
        private readonly CoreConnStat _stats = new CoreConnStat();
        /// <summary>
        /// _context is the current run's context. _pending is armed by PrepareRun and consumed by
        /// the next run start; without one, the previous context is reused.
        /// </summary>
        private CoreLogRunContext _context = new CoreLogRunContext();
        private CoreLogRunContext _pending;
        /// <summary>
        /// _runId is the last started run, and _active tells whether that run is still open.
        /// </summary>
        private long _runId;
        private bool _active;

        public CoreLogPipeline(Action<string> wire, Func<bool> debugAllowed, Func<bool> backlogged, Func<int> clockMs)
        {
            if (wire == null)
            {
                throw new ArgumentNullException("wire");
            }
            _wire = wire;
            _debugAllowed = debugAllowed;
            _backlogged = backlogged;
            // Defaults to Environment.TickCount milliseconds, which wrap. The limiter and the
            // stats counter both work in int milliseconds.
            _clock = clockMs ?? (Func<int>)(() => Environment.TickCount);
        }

        /// Arms the context stamped into the next run's stat line.
        public void PrepareRun(CoreLogRunContext context)
        {
            // Callable from another thread. A later call before the next run starts replaces the
            // earlier context.
            lock (_sync)
            {
                _pending = context;
            }
        }

        /// Xray lane entry. Callbacks of an abandoned run are dropped.
        public void OnXrayLine(long runId, string raw)
        {
            // Parsing and the probes run outside the lock. The backlog probe is asked only when
            // forwarding is allowed.
            var line = CoreLogLine.Parse(raw, CoreLogSource.Xray);
            if (line == null)
            {
                return;
            }
            var allowed = Ask(_debugAllowed, false);
            var backlogged = allowed && Ask(_backlogged, false);
            var now = _clock();
            var outbox = new List<string>();
            lock (_sync)
            {
                // Lines from an older run, or from the current run after it ended, are discarded.
                if (runId < _runId || (runId == _runId && !_active))
                {
                    return;
                }
                SyncLevers();
                if (runId > _runId)
                {
                    // A new run's first line closes an unclosed previous run.
                    FinishRunLocked(now, allowed, backlogged, outbox);
                    // FinishRunLocked runs before StartRunLocked, so the previous run's final stat
                    // line still carries the previous context.
                    StartRunLocked(runId, now);
                }
                // Lines are counted even when forwarding is not allowed, but AddStat then emits
                // nothing.
                _stats.Count(line);
                AddStat(_stats.CloseIfDue(now, false), allowed, outbox);
                if (allowed)
                {
                    outbox.AddRange(_forwarder.OnLine(line, now, backlogged));
                }
            }
            // Sending happens after the lock is released, and each entry's failures are swallowed
            // in Send.
            Send(outbox);
        }

        /// TUN lane entry.
        public void OnTunLine(string raw)
        {
            // Tun lines skip run checks and statistics, and are forwarded only when the debug
            // probe allows it.
            var line = CoreLogLine.Parse(raw, CoreLogSource.Tun);
            if (line == null || !Ask(_debugAllowed, false))
            {
                return;
            }
            var backlogged = Ask(_backlogged, false);
            var now = _clock();
            IList<string> outbox;
            lock (_sync)
            {
                SyncLevers();
                outbox = _forwarder.OnLine(line, now, backlogged);
            }
            Send(outbox);
        }

        /// Drop-report and stat-window heartbeat.
        public void Tick()
        {
            var allowed = Ask(_debugAllowed, false);
            var backlogged = allowed && Ask(_backlogged, false);
            var now = _clock();
            var outbox = new List<string>();
            lock (_sync)
            {
                SyncLevers();
                // A stat window is checked only while a run is active. Drop reports depend only on
                // the allowed probe.
                if (_active)
                {
                    AddStat(_stats.CloseIfDue(now, false), allowed, outbox);
                }
                if (allowed)
                {
                    var report = _forwarder.TakeDropReport(now, backlogged);
                    if (report != null)
                    {
                        outbox.Add(report);
                    }
                }
            }
            Send(outbox);
        }

        /// Exit callback. Idempotent: a second call for the same run is a no-op.
        public void EndRun(long runId)
        {
            var allowed = Ask(_debugAllowed, false);
            var backlogged = allowed && Ask(_backlogged, false);
            var now = _clock();
            var outbox = new List<string>();
            lock (_sync)
            {
                // A mismatched id, or a run that already ended, makes the call a no-op.
                if (runId != _runId || !_active)
                {
                    return;
                }
                SyncLevers();
                FinishRunLocked(now, allowed, backlogged, outbox);
            }
            Send(outbox);
        }

        private void StartRunLocked(long runId, int now)
        {
            _runId = runId;
            _active = true;
            if (_pending != null)
            {
                _context = _pending;
                _pending = null;
            }
            // The masker and the secrets are rebuilt from the context at every run start.
            _forwarder.SetMasker(new CoreDestinationMasker(_context.KeepHosts, _context.KeepIps));
            _forwarder.SetSecrets(_context.Secrets);
            // The run's own Xray level is preferred, and the ambient lever is used only when it is
            // null.
            _stats.Reset(now, CoreConnStat.SeesSuccessLines(
                _context.XrayLogLevel ?? CoreLogLevers.XrayLogLevel()));
        }

        /// <summary>
        /// Forces the stat window closed and flushes the drop report, with the stat line emitted
        /// ahead of the report.
        /// </summary>
        private void FinishRunLocked(int now, bool allowed, bool backlogged, List<string> outbox)
        {
            if (!_active)
            {
                return;
            }
            _active = false;
            AddStat(_stats.CloseIfDue(now, true), allowed, outbox);
            if (allowed)
            {
                var report = _forwarder.Flush(now, backlogged);
                if (report != null)
                {
                    outbox.Add(report);
                }
            }
        }

        private void AddStat(CoreStatWindow window, bool allowed, List<string> outbox)
        {
            // Nothing is emitted for a null or empty window, when forwarding is not allowed, or
            // when CoreLogLevers.SendsStats rejects the current mode.
            if (window == null || window.IsEmpty || !allowed || !CoreLogLevers.SendsStats(_forwarder.Mode))
            {
                return;
            }
            outbox.Add(window.ToWire(_context.Variant, _context.Node));
        }

        private void SyncLevers()
        {
            // The levers are re-read on every entry, so a change takes effect with the next line
            // or tick.
            _forwarder.Mode = CoreLogLevers.Mode;
            _forwarder.RatePerMinute = CoreLogLevers.RatePerMinute;
        }

        private void Send(IList<string> outbox)
        {
            // Each entry is sent separately, and an exception from the callback is swallowed so
            // the remaining entries still go out.
            foreach (var entry in outbox)
            {
                try
                {
                    _wire(entry);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A null or throwing probe yields the fallback, which is false at every call site.
        /// </summary>
        private static bool Ask(Func<bool> probe, bool fallback)
        {
            if (probe == null)
            {
                return fallback;
            }
            try
            {
                return probe();
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
