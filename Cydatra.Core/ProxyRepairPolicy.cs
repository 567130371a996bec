/*
 * Decides whether a system proxy setting points at one of this program's own local listeners, and
 * what to do about it. A proxy string is split into ';'-separated entries. IsOurEntry and
 * TrySplitHostPort reduce each entry to a host and port, and the string counts as ours only when
 * every host is loopback and every port is in OurProxyPorts. IsOurProxy, ShouldTurnOff and
 * SanitizeSnapshot all build on that test, and ListenerMatch reuses the same parsing for listening
 * endpoints. ParseRasMark and ParseSnapshot turn stored text lines into a mark or a ProxySnapshot,
 * and StartupTrace ranks startup evidence into a short reason tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core {
    public static class ProxyRepairPolicy {
        /// <summary>
        /// Fixed set of local ports treated as ours, wrapped read-only so callers cannot change it.
        /// IsOurPort scans it linearly, so the order does not matter.
        /// </summary>
        public static readonly IList<int> OurProxyPorts = Array.AsReadOnly(new int[] {
            10808,
            10809,
            12334,
            10818,
            10819,
            10828,
            10829,
            10838,
            10839,
            10848,
            10849,
            10858,
            10859,
            10868,
            10869,
            10878,
            10879,
            10888,
            10889,
            10898,
            10899
        });

        /// <summary>
        /// Marker words that ParseRasMark compares, after trimming, without regard to case.
        /// </summary>
        internal const string RasMarkDirtyWord = "dirty";
        internal const string RasMarkCleanWord = "clean";

        public static bool IsOurProxy(string proxyServer) {
            int ignored;
            return TryGetOurPort(proxyServer, out ignored);
        }

        public static bool TryGetOurPort(string proxyServer, out int port) {
            port = 0;
            if (string.IsNullOrEmpty(proxyServer)) {
                return false;
            }
            int pieces = 0;
            string[] entries = proxyServer.Split(';');
            foreach (string raw in entries) {
                string entry = raw.Trim();
                if (entry.Length == 0) {
                    continue;
                }
                int entryPort;
                if (!IsOurEntry(entry, out entryPort)) {
                    port = 0;
                    return false;
                }
                if (pieces == 0) {
                    port = entryPort;
                }
                pieces++;
            }
            return pieces > 0;
        }

        /// <summary>
        /// True only when the proxy is enabled, its whole server string is ours, and listenerAlive
        /// is false. Any live listener makes the result false.
        /// </summary>
        public static bool ShouldTurnOff(int enable, string server, bool listenerAlive, bool coreRunning) {
            if (enable == 0) {
                return false;
            }
            if (!IsOurProxy(server)) {
                return false;
            }
            if (listenerAlive && !coreRunning) {
                return false;
            }
            if (listenerAlive) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Matches an endpoint on exactly this port whose host is loopback or an any-address, so a
        /// listener bound to all interfaces counts. Example: "[::]:10808" matches 10808. Blank or
        /// unparsable entries are skipped, and a null list or a port of 0 or less gives false.
        /// </summary>
        public static bool ListenerMatch(IList<string> endpoints, int port) {
            if (endpoints == null || port <= 0) {
                return false;
            }
            foreach (string e in endpoints) {
                if (string.IsNullOrEmpty(e)) {
                    continue;
                }
                string host;
                int endpointPort;
                if (!TrySplitHostPort(e.Trim(), out host, out endpointPort)) {
                    continue;
                }
                if (endpointPort != port) {
                    continue;
                }
                if (IsLoopbackHost(host) || IsAnyHost(host)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first matching tag in a fixed priority order, or null when nothing applies.
        /// Direct evidence (a backup, keys or blob showing our proxy, a dirty or unreadable mark)
        /// outranks "upgrade", then the doubtful "keys?" and "blob?". Example: ras Clean, keysKnown
        /// true and blobUnreadable true give "blob?".
        /// </summary>
        public static string StartupTrace(bool backupExists, RasProxyMark ras, bool usedBefore,
                                          bool keysKnown, bool keysOurs, bool blobOurs, bool blobUnreadable) {
            if (backupExists) {
                return "backup";
            }
            if (keysOurs) {
                return "keys";
            }
            if (blobOurs) {
                return "blob";
            }
            if (ras == RasProxyMark.Dirty || ras == RasProxyMark.Unreadable) {
                return "ras";
            }
            if (ras == RasProxyMark.Absent && usedBefore) {
                return "upgrade";
            }
            if (!keysKnown) {
                return "keys?";
            }
            if (blobUnreadable) {
                return "blob?";
            }
            return null;
        }

        /// <summary>
        /// Only the first non-blank line decides: "clean" or "dirty" in any case map to their
        /// marks, and any other word gives Unreadable. Null lines count as blank, and a null list
        /// or one with no content also gives Unreadable.
        /// </summary>
        public static RasProxyMark ParseRasMark(IList<string> lines) {
            if (lines == null) {
                return RasProxyMark.Unreadable;
            }
            foreach (string raw in lines) {
                string word = (raw ?? string.Empty).Trim();
                if (word.Length == 0) {
                    continue;
                }
                if (string.Equals(word, RasMarkCleanWord, StringComparison.OrdinalIgnoreCase)) {
                    return RasProxyMark.Clean;
                }
                if (string.Equals(word, RasMarkDirtyWord, StringComparison.OrdinalIgnoreCase)) {
                    return RasProxyMark.Dirty;
                }
                return RasProxyMark.Unreadable;
            }
            return RasProxyMark.Unreadable;
        }

        /// <summary>
        /// Reads key=value lines with exact, case-sensitive keys. Lines without '=' or with an
        /// empty key are skipped, and a repeated key overwrites the earlier one. The value is
        /// everything after the first '=' and is not trimmed. A non-numeric ProxyEnable becomes 0
        /// because TryParse zeroes its output.
        /// </summary>
        internal static ProxySnapshot ParseSnapshot(IList<string> lines) {
            if (lines == null) {
                return null;
            }
            ProxySnapshot snapshot = new ProxySnapshot();
            foreach (string raw in lines) {
                if (raw == null) {
                    continue;
                }
                int eq = raw.IndexOf('=');
                if (eq <= 0) {
                    continue;
                }
                string key = raw.Substring(0, eq);
                string value = raw.Substring(eq + 1);
                if (key == "ProxyEnable") {
                    int n;
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                    snapshot.Enable = n;
                } else if (key == "ProxyServer") {
                    snapshot.Server = value;
                } else if (key == "ProxyOverride") {
                    snapshot.Override = value;
                    // Lets callers tell an empty override from a missing one.
                    snapshot.HasOverride = true;
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Changes the given snapshot in place and returns that same instance. When its server is
        /// ours, Enable becomes 0 and Server is blanked, so the snapshot no longer names our
        /// listener. Override is kept.
        /// </summary>
        internal static ProxySnapshot SanitizeSnapshot(ProxySnapshot snapshot) {
            if (snapshot == null) {
                return null;
            }
            if (IsOurProxy(snapshot.Server)) {
                snapshot.Enable = 0;
                snapshot.Server = string.Empty;
            }
            return snapshot;
        }

        private static bool IsOurEntry(string entry, out int port) {
            port = 0;
            string text = entry;
            int eq = text.IndexOf('=');
            if (eq >= 0) {
                text = text.Substring(eq + 1).Trim();
            }
            int scheme = text.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) {
                text = text.Substring(scheme + 3).Trim();
            }
            int slash = text.IndexOf('/');
            if (slash >= 0) {
                text = text.Substring(0, slash).Trim();
            }

            string host;
            int parsedPort;
            if (!TrySplitHostPort(text, out host, out parsedPort)) {
                return false;
            }
            if (!IsLoopbackHost(host)) {
                return false;
            }
            if (!IsOurPort(parsedPort)) {
                return false;
            }
            port = parsedPort;
            return true;
        }

        private static bool IsOurPort(int port) {
            foreach (int p in OurProxyPorts) {
                if (p == port) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts "[v6]:port" or "host:port", splitting the unbracketed form at the last colon.
        /// The host must be non-empty and the port an integer from 1 to 65535. Example:
        /// "[::1]:10808" gives host "::1" and port 10808, while "localhost:" and ":80" fail.
        /// </summary>
        private static bool TrySplitHostPort(string text, out string host, out int port) {
            host = null;
            port = 0;
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            string portText;
            if (text[0] == '[') {
                int close = text.IndexOf(']');
                if (close < 0) {
                    return false;
                }
                host = text.Substring(1, close - 1);
                string rest = text.Substring(close + 1);
                // Needs a ':' and at least one character after the closing bracket.
                if (rest.Length < 2 || rest[0] != ':') {
                    return false;
                }
                portText = rest.Substring(1);
            } else {
                int colon = text.LastIndexOf(':');
                if (colon <= 0 || colon == text.Length - 1) {
                    return false;
                }
                host = text.Substring(0, colon);
                portText = text.Substring(colon + 1);
            }
            int parsed;
            if (!int.TryParse(portText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) {
                return false;
            }
            if (parsed <= 0 || parsed > 65535) {
                return false;
            }
            port = parsed;
            return true;
        }

        /// <summary>
        /// Accepts localhost in any case, both spellings of ::1, and any dotted address whose first
        /// part is 127.
        /// </summary>
        private static bool IsLoopbackHost(string host) {
            if (string.IsNullOrEmpty(host)) {
                return false;
            }
            string h = Unbracket(host);
            if (string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            if (h == "::1" || h == "0:0:0:0:0:0:0:1") {
                return true;
            }
            return IsIpv4InNetwork127(h);
        }

        private static bool IsAnyHost(string host) {
            if (string.IsNullOrEmpty(host)) {
                return false;
            }
            string h = Unbracket(host);
            return h == "0.0.0.0" || h == "::" || h == "0:0:0:0:0:0:0:0";
        }

        private static string Unbracket(string host) {
            string h = host.Trim();
            if (h.Length > 1 && h[0] == '[' && h[h.Length - 1] == ']') {
                h = h.Substring(1, h.Length - 2);
            }
            return h;
        }

        private static bool IsIpv4InNetwork127(string text) {
            string[] octets = text.Split('.');
            if (octets.Length != 4) {
                return false;
            }
            for (int i = 0; i < 4; i++) {
                int value;
                if (!int.TryParse(octets[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
                    return false;
                }
                if (value < 0 || value > 255) {
                    return false;
                }
                if (i == 0 && value != 127) {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Proxy settings parsed from saved lines. Enable stays 0 and Server stays null when their keys
    /// are absent.
    /// </summary>
    internal sealed class ProxySnapshot {
        public int Enable;
        public string Server;
        public string Override;
        public bool HasOverride;
    }
}
