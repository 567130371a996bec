using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Pure rules of the connect verification: which probes a plan runs, how a probe reply is
    /// read, which verdict the probes add up to and how verdicts are named on the wire.
    /// </summary>
    public static class VerifyPolicy
    {
        /// <summary>Port of the direct baseline probes (P3) and of the no-internet probes.</summary>
        public const int DirectProbePort = 443;

        /// <summary>A subscription key first seen this many seconds ago or less counts as fresh.</summary>
        public const int FreshKeyWindowS = 300;

        private const string TunnelStage = "tunnel";
        private const int ReplyTextMaxChars = 64;

        /// <summary>P2 timeouts of one verification, one entry per try.</summary>
        public static int[] P2SeriesTimeoutsMs
        {
            // A new array on every read, so a caller that edits it cannot change the series for
            // others. Three tries, at most 25 s in total.
            get { return new int[] { 5000, 8000, 12000 }; }
        }

        /// <summary>
        /// Shorter P2 series for the rest of a circle in which nodes keep failing the same way:
        /// the cause is most likely shared, so each node is given less time.
        /// </summary>
        public static int[] P2SeriesHurriedMs
        {
            // Two tries, at most 10 s in total, against 25 s for the full series.
            get { return new int[] { 4000, 6000 }; }
        }

        // ---- plans ----

        /// <summary>
        /// Full tunnel: P1 dials the pinned node address (routed past the tunnel), P2 goes into
        /// the tunnel, P3 dials the API addresses that are routed past the tunnel as well.
        /// </summary>
        public static VerifyPlan ForFullTunnel(string host, int port, string dialAddress,
            IList<string> apiBypassIps, bool ownedProbeAllowed)
        {
            // A non-empty dial address wins over the host name. Null or empty falls back to host.
            string p1 = string.IsNullOrEmpty(dialAddress) ? host : dialAddress;
            return new VerifyPlan(p1, port, false, 0, ownedProbeAllowed, DirectTargets(apiBypassIps));
        }

        /// <summary>
        /// Browser only: P1 dials the node, P2 goes through the core's local HTTP proxy, P3
        /// dials the probe hosts directly (nothing else is captured in this mode).
        /// </summary>
        public static VerifyPlan ForBrowserOnly(string host, int port, IList<string> probeHosts, int localHttpPort)
        {
            // The owned probe is always allowed in this mode, and P2 uses localHttpPort.
            return new VerifyPlan(host, port, true, localHttpPort, true, DirectTargets(probeHosts));
        }

        /// <summary>
        /// Hosts are trimmed, nulls and blanks are skipped, and duplicates are dropped ignoring
        /// case. Each host becomes a target on port 443. Example: "a.example" and " A.EXAMPLE "
        /// give one target, a.example:443.
        /// </summary>
        private static List<ProbeTarget> DirectTargets(IList<string> hosts)
        {
            var targets = new List<ProbeTarget>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (hosts == null) return targets;
            foreach (string raw in hosts)
            {
                string host = raw == null ? string.Empty : raw.Trim();
                if (host.Length == 0 || !seen.Add(host)) continue;
                targets.Add(new ProbeTarget(host, DirectProbePort));
            }
            return targets;
        }

        /// <summary>
        /// Hosts of the API and of the subscription URL, for probes that must reach the internet
        /// without the tunnel. The node itself is left out: P1 already asks it.
        /// </summary>
        public static string[] BuildProbeHosts(string apiBaseUrl, string subscriptionUrl, string nodeHost)
        {
            var hosts = new List<string>();
            AddHost(hosts, apiBaseUrl, nodeHost);
            AddHost(hosts, subscriptionUrl, nodeHost);
            return hosts.ToArray();
        }

        private static void AddHost(List<string> hosts, string url, string nodeHost)
        {
            if (string.IsNullOrEmpty(url)) return;
            Uri parsed;
            // Only absolute http or https URLs count. Anything else adds no host.
            if (!Uri.TryCreate(ApiHttp.Redirect(url.Trim()), UriKind.Absolute, out parsed)) return;
            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return;
            string host = parsed.Host;
            if (string.IsNullOrEmpty(host)) return;
            // The node host is compared trimmed and ignoring case.
            if (!string.IsNullOrEmpty(nodeHost) && string.Equals(host, nodeHost.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            foreach (string known in hosts)
            {
                if (string.Equals(known, host, StringComparison.OrdinalIgnoreCase)) return;
            }
            hosts.Add(host);
        }

        /// <summary>
        /// The own probe proves the tunnel only when its addresses are known and none of them is
        /// a node address: a node address is routed past the tunnel, so the probe would too.
        /// </summary>
        public static bool OwnedProbeCanTraverseTunnel(IList<string> ownedProbeIps, IList<string> serverIps)
        {
            // Unknown owned addresses cannot prove the tunnel, so an empty list gives false.
            if (ownedProbeIps == null || ownedProbeIps.Count == 0) return false;
            var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (serverIps != null)
            {
                foreach (string ip in serverIps)
                {
                    // Both sides are normalised through IPAddress, so two spellings of one address
                    // match: "2001:DB8:0::1" and "2001:db8::1" compare equal. Unparseable entries
                    // are skipped.
                    string normal = NormalIp(ip);
                    if (normal != null) servers.Add(normal);
                }
            }
            bool any = false;
            foreach (string ip in ownedProbeIps)
            {
                string normal = NormalIp(ip);
                if (normal == null) continue;
                if (servers.Contains(normal)) return false;
                any = true;
            }
            // Also false when no owned entry parsed as an address.
            return any;
        }

        private static string NormalIp(string value)
        {
            IPAddress ip;
            if (string.IsNullOrEmpty(value) || !IPAddress.TryParse(value.Trim(), out ip)) return null;
            return ip.ToString();
        }

        // ---- verdicts ----

        public static VerifyVerdict Decide(bool p1Ok, bool p2Ok, bool? directOk)
        {
            // Without a P1 error, only the baseline can prove the network.
            return Decide(p1Ok, null, p2Ok, directOk);
        }

        /// <summary>
        /// P1 and P2 fine: verified. The node answered but nothing came through: the exit is
        /// dead. The node did not answer: no internet when the direct baseline failed too and
        /// nothing else proves the network, otherwise the node is unreachable. An error that
        /// came back from the far side (refused, reset, TLS) proves the network by itself.
        /// </summary>
        public static VerifyVerdict Decide(bool p1Ok, string p1Error, bool p2Ok, bool? directOk)
        {
            // Order matters: a working baseline is checked first, then a far-side error, and only
            // then a failed baseline. So refused, reset or TLS on P1 never yields NoInternet.
            if (p1Ok && p2Ok) return VerifyVerdict.Verified;
            if (p1Ok) return VerifyVerdict.ExitDead;
            if (directOk == true) return VerifyVerdict.NodeUnreachable;
            if (ErrorProvesNetwork(p1Error)) return VerifyVerdict.NodeUnreachable;
            if (directOk == false) return VerifyVerdict.NoInternet;
            // No baseline to compare with: keep looking at the other nodes.
            return VerifyVerdict.NodeUnreachable;
        }

        private static bool ErrorProvesNetwork(string error)
        {
            // Ordinal match against ProbeErrors values. Any other error, including null, proves
            // nothing.
            return string.Equals(error, ProbeErrors.Refused, StringComparison.Ordinal)
                || string.Equals(error, ProbeErrors.Reset, StringComparison.Ordinal)
                || string.Equals(error, ProbeErrors.Tls, StringComparison.Ordinal);
        }

        /// <summary>Wire name of a verdict (telemetry and log vocabulary).</summary>
        public static string VerdictName(VerifyVerdict verdict)
        {
            switch (verdict)
            {
                case VerifyVerdict.Verified: return "verified";
                case VerifyVerdict.NodeUnreachable: return "node_unreachable";
                case VerifyVerdict.ExitDead: return "exit_dead";
                case VerifyVerdict.NoInternet: return "no_internet";
                // Values outside the four known verdicts get the unknown cause name.
                default: return ConnectivityEvents.CauseUnknown;
            }
        }

        /// <summary>
        /// Why the tunnel of a node that answered P1 carried nothing, or null when the failure
        /// was not on the tunnel stage. The core's own dial error wins over the probe's error.
        /// </summary>
        public static string TunnelCause(ConnectionMode mode, string stage, string error,
            VerifyVerdict verdict, CoreDialKind dialKind)
        {
            // Only an ExitDead verdict on the exact, case-sensitive "tunnel" stage gets a cause.
            if (verdict != VerifyVerdict.ExitDead || !string.Equals(stage, TunnelStage, StringComparison.Ordinal))
                return null;

            // Dial kinds not listed here fall through to the probe error.
            switch (dialKind)
            {
                case CoreDialKind.Reset: return ConnectivityEvents.CauseReset;
                case CoreDialKind.Refused:
                case CoreDialKind.Tls: return ConnectivityEvents.CauseClosed;
                case CoreDialKind.Timeout: return ConnectivityEvents.CauseSilent;
            }

            // A string switch needs ProbeErrors members to stay compile-time constants.
            switch (error)
            {
                case ProbeErrors.Reset: return ConnectivityEvents.CauseReset;
                case ProbeErrors.Refused: return ConnectivityEvents.CauseClosed;
                case ProbeErrors.ConnectTimeout: return ConnectivityEvents.CauseSilent;
                case ProbeErrors.Http5xx:
                    // Through the local proxy a 5xx of its own means the core lost the upstream.
                    return mode == ConnectionMode.BrowserOnly ? ConnectivityEvents.CauseClosed : ConnectivityEvents.CauseUnknown;
                default: return ConnectivityEvents.CauseUnknown;
            }
        }

        /// <summary>
        /// All nodes closed or reset the tunnel, and the key was seen for the first time only
        /// minutes ago: the nodes most likely do not know the key yet.
        /// </summary>
        public static bool LooksLikeFreshKey(VerdictTally causes, int keySeenS)
        {
            // An empty tally never counts as fresh.
            if (causes == null || causes.Total == 0) return false;
            // Only ages from 0 to 300 seconds inclusive count. A negative age never does.
            if (keySeenS < 0 || keySeenS > FreshKeyWindowS) return false;
            // A single kind other than closed or reset rules out a fresh key.
            foreach (string kind in causes.Kinds)
            {
                if (!string.Equals(kind, ConnectivityEvents.CauseClosed, StringComparison.Ordinal)
                    && !string.Equals(kind, ConnectivityEvents.CauseReset, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        // ---- probe replies ----

        /// <summary>
        /// A 2xx with an empty body passes (a non-204 one is marked); anything else, such as a
        /// captive portal's page or redirect, is no_204.
        /// </summary>
        public static ProbeOutcome ClassifyTunnelHttpProbe(int status, bool ok, int elapsedMs)
        {
            // ok alone decides, and status only marks the success. Example: 200 with ok passes
            // marked, while 204 without ok still fails.
            if (ok) return ProbeOutcome.Success(elapsedMs, status != 204);
            return ProbeOutcome.Failure(ProbeErrors.No204, elapsedMs);
        }

        /// <summary>
        /// The own probe host marks each reply with whether the request came in through a node.
        /// An explicit "no" means the request went around the tunnel and proves nothing, so it
        /// fails with the least informative error and the fallback target decides.
        /// </summary>
        public static ProbeOutcome ClassifyOwnedTunnelHttpProbe(int status, bool ok, string mark, int elapsedMs)
        {
            // The mark is read only for a passing reply. Null or any unlisted value counts as
            // coming through a node.
            if (ok && MarkSaysDirect(mark)) return ProbeOutcome.Failure(ProbeErrors.Other, elapsedMs);
            return ClassifyTunnelHttpProbe(status, ok, elapsedMs);
        }

        private static bool MarkSaysDirect(string mark)
        {
            if (mark == null) return false;
            string value = mark.Trim();
            // "0" must match exactly. The words match ignoring case, after trimming.
            return string.Equals(value, "0", StringComparison.Ordinal)
                || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "direct", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Where a 5xx reply came from. No Server header through the local proxy: the core's own
        /// inbound answered (http_5xx). The own probe is HTTPS, so its 5xx did come from the
        /// probe host: the path works and only the host is down (probe_5xx). Anything else was
        /// answered by someone on the way; its Server and first bytes are kept.
        /// </summary>
        public static ProbeOutcome Classify5xxReply(int status, string respServer, string respHead,
            bool viaLocalProxy, bool ownedTarget, int elapsedMs)
        {
            string server = CleanText(respServer);
            string head = CleanText(respHead);
            // This is checked before ownedTarget, so an owned probe through the local proxy with
            // no usable Server header is blamed on the proxy. A header that cleans to nothing
            // counts as absent.
            if (viaLocalProxy && server == null)
                return ProbeOutcome.Failure5xx(ProbeErrors.Http5xx, elapsedMs, status, null, head, Http5xxOrigin.LocalProxy);
            if (ownedTarget)
                return ProbeOutcome.Failure5xx(ProbeErrors.Probe5xx, elapsedMs, status, server, head, Http5xxOrigin.ProbeHost);
            return ProbeOutcome.Failure5xx(ProbeErrors.Http5xx, elapsedMs, status, server, head, Http5xxOrigin.Remote);
        }

        /// <summary>First bytes of a reply as one printable line; null when there is nothing.</summary>
        public static string SanitizeReplyBytes(byte[] buffer, int read)
        {
            if (buffer == null || read <= 0) return null;
            // Bounded by read, by the buffer length and by 64. Each byte becomes one char, so
            // every byte of a multi-byte UTF-8 sequence later shows as '.'.
            int count = Math.Min(Math.Min(read, buffer.Length), ReplyTextMaxChars);
            var chars = new char[count];
            for (int i = 0; i < count; i++) chars[i] = (char)buffer[i];
            return CleanText(new string(chars));
        }

        /// <summary>
        /// Runs of space, tab, CR and LF become one space, and leading ones are dropped. Double
        /// quotes become single ones, control and non-ASCII chars become '.', and the text stops at
        /// 64 chars. Example: two spaces, Bad, CR LF, then Gateway in double quotes gives Bad
        /// 'Gateway'. Empty output is null.
        /// </summary>
        private static string CleanText(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var sb = new StringBuilder(Math.Min(value.Length, ReplyTextMaxChars));
            bool space = false;
            foreach (char c in value)
            {
                if (sb.Length >= ReplyTextMaxChars) break;
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                {
                    space = sb.Length > 0;
                    continue;
                }
                if (space) { sb.Append(' '); space = false; }
                if (c == '"') sb.Append('\'');
                else if (c < 0x20 || c >= 0x7F) sb.Append('.');
                else sb.Append(c);
            }
            string text = sb.ToString().Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Of two failed probes, the one that says more: a reply beats a broken connection, a
        /// broken connection beats silence. Null stands for "did not finish"; ties keep the first.
        /// </summary>
        public static ProbeOutcome SelectInformativeProbeFailure(ProbeOutcome first, ProbeOutcome second)
        {
            if (first == null) return second;
            if (second == null) return first;
            // The comparison is strictly greater, so equal ranks keep the first.
            return FailureRank(second) > FailureRank(first) ? second : first;
        }

        private static int FailureRank(ProbeOutcome outcome)
        {
            // A success ranks lowest, so any failure wins over it.
            if (outcome.Ok) return 0;
            switch (outcome.Error)
            {
                // Higher means more informative. A new ProbeErrors value falls to 10 until it is
                // ranked here.
                case ProbeErrors.Probe5xx: return 90;
                case ProbeErrors.Http5xx: return 80;
                case ProbeErrors.Tls: return 70;
                case ProbeErrors.Reset: return 60;
                case ProbeErrors.Refused: return 50;
                case ProbeErrors.No204: return 40;
                case ProbeErrors.Dns: return 30;
                case ProbeErrors.ConnectTimeout: return 20;
                default: return 10;
            }
        }
    }
}
