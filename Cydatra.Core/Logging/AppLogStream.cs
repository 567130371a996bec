using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    /// <summary>
    /// The application's log lines on their way to telemetry (app_log events). Lines leave
    /// only after SanitizeForWire, only while the host's consent check allows it, in chunks of
    /// at most MaxWireChars, and at a reduced rate while a reconnect loop is throttled.
    /// </summary>
    public static class AppLogStream
    {
        public const int MaxWireChars = 450;
        /// <summary>Lines per minute while a reconnect loop is throttled.</summary>
        public const int LoopLinesPerMinute = 30;
        /// <summary>The host's outbox is asked to send after this many lines.</summary>
        public const int FlushEveryLines = 50;

        private const int MinuteMs = 60000;

        private static readonly object Sync = new object();
        private static Action<string> _track;
        private static Func<bool> _allowed;
        private static Action _flush;
        private static int _sinceFlush;
        private static bool _loopThrottle;
        private static int _windowStartMs;
        private static int _windowLines;
        private static int _throttled;

        /// <summary>
        /// Per thread: a line logged from inside track or flush on the same thread is dropped
        /// instead of recursing.
        /// </summary>
        [ThreadStatic]
        private static bool _publishing;

        private static readonly CoreDestinationMasker UrlMasker = new CoreDestinationMasker();
        private static readonly Regex ProxyLink = new Regex(
            @"\b(vless|vmess|trojan|ss|ssr|socks5?|hysteria2?|hy2|tuic|wireguard|wg)://[^\s""'<>]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Email = new Regex(
            @"(?<![\w.%+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}\b",
            RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(
            @"\b(Bearer|Basic)\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SecretPair = new Regex(
            @"\b(password|passwd|pwd|passcode|token|access_token|refresh_token|id_token|client_token|claimToken|offerToken|secret|api_?key|authorization|otp|hwid|x-hwid)(\s*[=:]\s*)(?!(?:Bearer|Basic)\s)(""[^""]*""|[^\s,;&""]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Ipv4 = new Regex(
            @"(?<![\w.])\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(?![\w.]*\d)", RegexOptions.Compiled);
        private static readonly Regex Ipv6 = new Regex(
            @"(?<![\w:.])(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{0,4}(?:%\w+)?(?![\w:])", RegexOptions.Compiled);

        /// <summary>track sends one wire line; allowed says whether the user lets logs leave now;
        /// flush asks the outbox to send. Null track turns the stream off.</summary>
        public static void Configure(Action<string> track, Func<bool> allowed, Action flush)
        {
            // Only the flush counter restarts here; the throttle window and dropped count carry
            // over.
            lock (Sync)
            {
                _track = track;
                _allowed = allowed;
                _flush = flush;
                _sinceFlush = 0;
            }
        }

        /// <summary>One application log line; null or empty means local only.</summary>
        public static void Publish(string line)
        {
            if (string.IsNullOrEmpty(line) || _publishing)
            {
                return;
            }
            Action<string> track;
            Func<bool> allowed;
            // Snapshot under the lock; track and allowed are then called outside it, so they never
            // run while Sync is held.
            lock (Sync)
            {
                track = _track;
                allowed = _allowed;
            }
            if (track == null || !Ask(allowed))
            {
                return;
            }

            _publishing = true;
            try
            {
                var outgoing = new List<string>();
                Action flush = null;
                // Sanitizing and splitting happen before the lock, so the lock only guards the
                // counters.
                List<string> chunks = WireLines.Split(SanitizeForWire(line), MaxWireChars);
                lock (Sync)
                {
                    // TickCount is read once for all chunks of this line. It wraps about every
                    // 49.7 days; the unchecked difference stays correct across the wrap.
                    int now = Environment.TickCount;
                    foreach (string chunk in chunks)
                    {
                        if (_loopThrottle)
                        {
                            // The window restarts only when a chunk arrives after a full minute.
                            // The previous window's drop count goes out first, ahead of this
                            // chunk.
                            if (unchecked(now - _windowStartMs) >= MinuteMs)
                            {
                                AddThrottleReport(outgoing);
                                _windowStartMs = now;
                                _windowLines = 0;
                            }
                            // With 30 per minute, the 31st chunk in a window is counted as
                            // dropped, not sent.
                            if (_windowLines >= LoopLinesPerMinute)
                            {
                                _throttled++;
                                continue;
                            }
                            _windowLines++;
                        }
                        outgoing.Add(chunk);
                    }
                    // Only chunks actually queued count toward the flush. Example: 48 already
                    // counted plus 3 queued reaches 51, so flush runs and the count restarts at 0.
                    _sinceFlush += outgoing.Count;
                    if (_sinceFlush >= FlushEveryLines)
                    {
                        _sinceFlush = 0;
                        flush = _flush;
                    }
                }
                // Sending happens outside the lock, so a slow or logging track cannot block other
                // publishers.
                Send(track, outgoing);
                if (flush != null)
                {
                    // The counter is already reset, so a failed flush is retried only after
                    // another 50 lines.
                    try
                    {
                        flush();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                _publishing = false;
            }
        }

        /// <summary>
        /// The log tail the user asked to send (from the support chat): sanitized, repeats
        /// collapsed, chunked, sent through track regardless of the consent check and the loop
        /// throttle. track returns true when it took the line. Returns the number of wire lines
        /// track took.
        /// </summary>
        public static int PublishManual(IList<string> lines, Func<string, bool> track)
        {
            if (lines == null || track == null)
            {
                return 0;
            }
            var clean = new List<string>(lines.Count);
            foreach (string line in lines)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    clean.Add(SanitizeForWire(line));
                }
            }
            int sent = 0;
            // The caller's flag is restored rather than cleared, so a call made while Publish runs
            // on this thread keeps that guard on.
            bool outer = _publishing;
            _publishing = true;
            try
            {
                foreach (string wire in WireLines.PrepareTail(clean, MaxWireChars))
                {
                    try
                    {
                        // A throwing track counts as not taken.
                        if (track(wire))
                        {
                            sent++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                _publishing = outer;
            }
            return sent;
        }

        /// <summary>A reconnect loop floods the log with the same story; while on, lines are
        /// rationed per minute and the surplus is reported as a count.</summary>
        public static void SetLoopThrottle(bool on)
        {
            var outgoing = new List<string>();
            Action<string> track;
            lock (Sync)
            {
                track = _track;
                // Repeating the same state is a no-op, so a second "on" does not reset the window
                // or lose the dropped count.
                if (on == _loopThrottle)
                {
                    return;
                }
                _loopThrottle = on;
                if (on)
                {
                    _windowStartMs = Environment.TickCount;
                    _windowLines = 0;
                    _throttled = 0;
                }
                else
                {
                    // Turning off reports whatever was dropped in the last window.
                    AddThrottleReport(outgoing);
                }
            }
            // While this thread is already publishing, the report is not sent; the count was
            // zeroed above.
            if (track != null && outgoing.Count > 0 && !_publishing)
            {
                _publishing = true;
                try
                {
                    Send(track, outgoing);
                }
                finally
                {
                    _publishing = false;
                }
            }
        }

        /// <summary>
        /// A line fit for telemetry: one line, no control characters, and none of the user's
        /// personal data or secrets — proxy links, URL paths and credentials, e-mail addresses,
        /// tokens and passwords, the user's folder name, public IP addresses and reserve hosts
        /// become markers. Private, loopback and link-local addresses stay. Never null. Spaces stay
        /// (a caller's ": "); spaces and line breaks alone are a caller's separator and stay as given.
        /// </summary>
        public static string SanitizeForWire(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Line breaks and tabs become spaces to keep one wire line; other control
                // characters are removed.
                if (c == '\r' || c == '\n' || c == '\t')
                {
                    sb.Append(' ');
                }
                else if (!char.IsControl(c))
                {
                    sb.Append(c);
                }
            }
            string value = sb.ToString();
            // Input that is only whitespace is returned as given, line breaks included.
            if (value.Trim().Length == 0)
            {
                return text;
            }
            // Order matters. Proxy links go before URL paths so the scheme survives. Bearer goes
            // before SecretPair, whose lookahead then leaves "Authorization: Bearer <secret>"
            // alone.
            value = ProxyLink.Replace(value, m => m.Groups[1].Value + "://<link>");
            value = UrlMasker.StripUrlPaths(value);
            value = Bearer.Replace(value, m => m.Groups[1].Value + " <secret>");
            value = SecretPair.Replace(value, m => m.Groups[1].Value + m.Groups[2].Value + "<secret>");
            value = Email.Replace(value, "<email>");
            value = CoreDestinationMasker.MaskUserProfilePath(value);
            value = Ipv4.Replace(value, m => IsLocalAddress(m.Value, AddressFamily.InterNetwork) ? m.Value : "<ip>");
            value = Ipv6.Replace(value, m => IsLocalAddress(m.Value, AddressFamily.InterNetworkV6) ? m.Value : "<ip>");
            value = BackendEndpoints.RedactHosts(value);
            return value;
        }

        /// <summary>True for text that is no address of that family (a time of day, a MAC,
        /// a version: left as is) and for private, loopback, link-local and unspecified addresses.</summary>
        private static bool IsLocalAddress(string text, AddressFamily family)
        {
            string candidate = text;
            // A zone suffix such as %eth0 would fail parsing, so it is cut first.
            int zone = candidate.IndexOf('%');
            if (zone >= 0)
            {
                candidate = candidate.Substring(0, zone);
            }
            IPAddress address;
            // Text that merely looks like an address, such as 12:30:45, fails to parse and is
            // kept.
            if (!IPAddress.TryParse(candidate, out address) || address.AddressFamily != family)
            {
                return true;
            }
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            byte[] b = address.GetAddressBytes();
            if (family == AddressFamily.InterNetwork)
            {
                // The ranges are 10/8, 127/8, 0/8, 172.16/12, 192.168/16, 169.254/16, 100.64/10,
                // and everything from 224 up.
                return b[0] == 10 || b[0] == 127 || b[0] == 0
                       || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                       || (b[0] == 192 && b[1] == 168)
                       || (b[0] == 169 && b[1] == 254)
                       || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                       || b[0] >= 224;
            }
            // IPv6Any is ::; link-local is fe80::/10 and site-local is fec0::/10.
            if (address.Equals(IPAddress.IPv6Any) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
            {
                return true;
            }
            // Unique local fc00::/7.
            if ((b[0] & 0xFE) == 0xFC)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Caller must hold Sync; the count is zeroed once reported, so it is never reported twice.
        /// </summary>
        private static void AddThrottleReport(List<string> outgoing)
        {
            if (_throttled > 0)
            {
                outgoing.Add("app_log_throttled dropped=" + _throttled.ToString(CultureInfo.InvariantCulture)
                             + " per_min=" + LoopLinesPerMinute.ToString(CultureInfo.InvariantCulture));
                _throttled = 0;
            }
        }

        /// <summary>
        /// Each line is isolated, so one throwing call does not stop the rest.
        /// </summary>
        private static void Send(Action<string> track, List<string> outgoing)
        {
            foreach (string wire in outgoing)
            {
                try
                {
                    track(wire);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// With no check configured, lines may leave. A throwing check counts as refusal.
        /// </summary>
        private static bool Ask(Func<bool> allowed)
        {
            if (allowed == null)
            {
                return true;
            }
            try
            {
                return allowed();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
