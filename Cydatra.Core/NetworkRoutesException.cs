/*
 * Holds the shared data types for a Windows route and DNS manager. These cover tunnel plans,
 * restore and detach outcomes, DNS readback and per-interface DNS backups, a persisted route
 * snapshot, Win32 error mapping and route identity. RouteSnapshot.Format writes key=value lines
 * that end with End=1, and RouteSnapshot.Parse reads them back. Parse hands each Dns line to
 * DnsBackup.Parse and folds legacy single-interface DNS fields into one backup. DetachResult
 * gathers a RestoreResult and flags into a one-line summary. Most constructors copy incoming lists
 * into read-only collections, so later changes to the caller's lists do not show through.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core {
    /// <summary>
    /// Catching NetworkRoutesException also catches OtherVpnActiveException, which derives from it.
    /// </summary>
    public class NetworkRoutesException : Exception {
        public NetworkRoutesException(string message) : base(message) { }
        public NetworkRoutesException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class OtherVpnActiveException : NetworkRoutesException {
        /// <summary>
        /// The exception message is fixed text whatever the reason is; the reason is kept
        /// separately for callers that branch on it.
        /// </summary>
        public OtherVpnActiveException(string reason)
            : base("Другой VPN уже активен; режим «Весь трафик» не меняет его сетевые настройки.") {
            // A null or empty reason falls back to "active_other_vpn", so Reason is never empty.
            Reason = string.IsNullOrEmpty(reason) ? "active_other_vpn" : reason;
        }
        public string Reason { get; private set; }
    }

    public sealed class ToolResult {
        public ToolResult(string commandLine, int exitCode, string output) {
            CommandLine = commandLine;
            ExitCode = exitCode;
            // A null output is stored as empty, so callers can search Output without a null check.
            Output = output ?? string.Empty;
        }
        public string CommandLine { get; private set; }
        public int ExitCode { get; private set; }
        public string Output { get; private set; }
    }

    public sealed class RoutePrefix {
        public RoutePrefix(string destination, string mask) {
            Destination = destination;
            Mask = mask;
        }
        public string Destination { get; private set; }
        public string Mask { get; private set; }
        /// <summary>
        /// Joins the two strings with a slash exactly as stored; neither value is parsed or
        /// normalized.
        /// </summary>
        public override string ToString() { return Destination + "/" + Mask; }
    }

    public sealed class DefaultRoute {
        public DefaultRoute(string gateway, string interfaceAddress, int metric, bool isOnLink) {
            Gateway = gateway;
            InterfaceAddress = interfaceAddress;
            Metric = metric;
            IsOnLink = isOnLink;
        }
        public string Gateway { get; private set; }
        public string InterfaceAddress { get; private set; }
        public int Metric { get; private set; }
        public bool IsOnLink { get; private set; }
    }

    public sealed class TunnelPlan {
        public TunnelPlan(System.Collections.Generic.IList<string> serverIps, DefaultRoute defaultRoute,
            int physicalInterfaceIndex, string physicalInterfaceName, int epoch)
            : this(serverIps, defaultRoute, physicalInterfaceIndex, physicalInterfaceName, epoch, null) { }
        public TunnelPlan(System.Collections.Generic.IList<string> serverIps, DefaultRoute defaultRoute,
            int physicalInterfaceIndex, string physicalInterfaceName, int epoch,
            System.Collections.Generic.IList<string> apiBypassIps) {
            // serverIps is copied, and a null list makes the List constructor throw; apiBypassIps
            // may be null and then becomes empty.
            ServerIps = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>(serverIps));
            ApiBypassIps = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>(apiBypassIps ?? new System.Collections.Generic.List<string>()));
            DefaultRoute = defaultRoute;
            PhysicalInterfaceIndex = physicalInterfaceIndex;
            // A null interface name is stored as empty.
            PhysicalInterfaceName = physicalInterfaceName ?? string.Empty;
            Epoch = epoch;
        }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> ServerIps { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> ApiBypassIps { get; private set; }
        public DefaultRoute DefaultRoute { get; private set; }
        public int PhysicalInterfaceIndex { get; private set; }
        public string PhysicalInterfaceName { get; private set; }
        public int Epoch { get; private set; }

        /// <summary>
        /// The first server IP is the dial target, so the order of serverIps matters; with no IPs
        /// this is the empty string.
        /// </summary>
        public string DialAddress { get { return ServerIps.Count > 0 ? ServerIps[0] : string.Empty; } }
    }

    public sealed class RestoreResult {
        /// <summary>
        /// Both shorter overloads set the damage flags to false.
        /// </summary>
        public RestoreResult(bool success, System.Collections.Generic.IList<string> errors)
            : this(success, false, errors) { }

        public RestoreResult(bool success, bool snapshotDamaged, System.Collections.Generic.IList<string> errors)
            : this(success, snapshotDamaged, false, errors) { }

        public RestoreResult(bool success, bool snapshotDamaged, bool snapshotBeyondRepair,
            System.Collections.Generic.IList<string> errors) {
            Success = success;
            SnapshotDamaged = snapshotDamaged;
            SnapshotBeyondRepair = snapshotBeyondRepair;
            // errors is copied, and a null list makes the List constructor throw.
            Errors = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>(errors));
        }
        public bool Success { get; private set; }
        public bool SnapshotDamaged { get; private set; }
        /// <summary>True when no replay could ever fully repair this snapshot.</summary>
        public bool SnapshotBeyondRepair { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Errors { get; private set; }

        /// <summary>
        /// Joins the errors with "; ", so ["a","b"] gives "a; b" and an empty list gives "".
        /// </summary>
        public string ErrorSummary { get { return string.Join("; ", new System.Collections.Generic.List<string>(Errors).ToArray()); } }

        /// <summary>
        /// This is one shared instance. DetachResult.Summary compares against it by reference to
        /// print "nothing", so a new RestoreResult with the same values prints "ok" instead.
        /// </summary>
        public static readonly RestoreResult Nothing =
            new RestoreResult(true, false, new System.Collections.Generic.List<string>());
    }

    public sealed class TunnelAddressResolution {
        public readonly System.Collections.Generic.IList<string> ServerIps;
        /// <summary>
        /// Kept private because the inner lists are mutable; the public getter hands out copies.
        /// </summary>
        private readonly System.Collections.Generic.IList<
            System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>> _apiBypassByHost;
        public readonly System.Collections.Generic.IList<string> Warnings;

        public System.Collections.Generic.IList<
            System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>> ApiBypassByHost {
            get {
                // Each read builds a new outer list and copies every inner list. Changes callers
                // make to what they receive never reach the stored data, but every access costs
                // time in proportion to the entry count.
                var copy = new System.Collections.Generic.List<
                    System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>>();
                foreach (var item in _apiBypassByHost) {
                    copy.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>(
                        item.Key, new System.Collections.Generic.List<string>(item.Value)));
                }
                return copy.AsReadOnly();
            }
        }

        public TunnelAddressResolution(System.Collections.Generic.IList<string> serverIps,
            System.Collections.Generic.IList<
                System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>> apiBypassByHost,
            System.Collections.Generic.IList<string> warnings) {
            // ServerIps and Warnings wrap private copies, so the readonly fields cannot be changed
            // through the caller's original lists.
            ServerIps = new System.Collections.Generic.List<string>(serverIps).AsReadOnly();
            var bypass = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>>();
            // Each host's IP list is copied as well, so the caller's inner lists stay detached
            // after construction.
            foreach (var item in apiBypassByHost) {
                bypass.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>(
                    item.Key, new System.Collections.Generic.List<string>(item.Value)));
            }
            _apiBypassByHost = bypass.AsReadOnly();
            Warnings = new System.Collections.Generic.List<string>(warnings).AsReadOnly();
        }
    }

    public sealed class DetachResult {
        /// <summary>
        /// Sets the defaults: SnapshotState "none", the shared RestoreResult.Nothing and no
        /// warnings. Numeric fields start at 0 and flags at false.
        /// </summary>
        public DetachResult() {
            SnapshotState = "none";
            Restore = RestoreResult.Nothing;
            Warnings = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>());
        }
        /// <summary>
        /// These fields are public and writable, and the detach code fills them in after
        /// construction.
        /// </summary>
        public string SnapshotState;
        public RestoreResult Restore;
        public int TunInterfaceIndex;
        public bool DnsCleared;
        public bool Verified;
        public bool Leftover;
        public bool LeftoverRetried;
        public bool LeftoverWide;
        public string LeftoverError;
        /// <summary>Wall-clock milliseconds the detach took.</summary>
        public int ElapsedMs;
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Warnings;

        /// <summary>
        /// Clean needs a verified, leftover-free detach with a successful restore. DNS must also be
        /// cleared, but only when a tunnel interface index above zero was recorded.
        /// </summary>
        public bool Clean {
            get {
                // An index of 0 or less means there was no tunnel interface whose DNS needed
                // clearing. With TunInterfaceIndex=0, DnsCleared=false, Verified=true,
                // Leftover=false and Restore=Nothing, Clean is true.
                bool dnsCleanOrNeedless = TunInterfaceIndex <= 0 || DnsCleared;
                return Verified && !Leftover && Restore != null && Restore.Success && dnsCleanOrNeedless;
            }
        }

        public string Summary() {
            // The restore label is "none" for null, "nothing" for the shared Nothing instance, and
            // otherwise "ok" or "partial" by Success.
            string restore = Restore == null ? "none"
                : ReferenceEquals(Restore, RestoreResult.Nothing) ? "nothing"
                : (Restore.Success ? "ok" : "partial");
            // The DNS label is "skipped" when there is no tunnel index, otherwise "cleared" or
            // "failed".
            string dns = TunInterfaceIndex <= 0 ? "skipped"
                : (DnsCleared ? "cleared" : "failed");
            // A default instance gives "snapshot=none restore=nothing if=0 dns=skipped
            // leftover=unknown clean=no elapsed_ms=0". The retried, wide and err parts appear only
            // when set, and numbers use the invariant culture.
            return "snapshot=" + SnapshotState + " restore=" + restore +
                " if=" + TunInterfaceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " dns=" + dns +
                " leftover=" + (!Verified ? "unknown" : (Leftover ? "yes" : "no")) +
                (LeftoverRetried ? " retried=1" : string.Empty) +
                (LeftoverWide ? " wide=1" : string.Empty) +
                " clean=" + (Clean ? "yes" : "no") +
                " elapsed_ms=" + ElapsedMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (string.IsNullOrEmpty(LeftoverError) ? string.Empty : " err=\"" + OneLineError(LeftoverError) + "\"");
        }

        /// <summary>
        /// Squeezes an error into one quoted token. Each whitespace run becomes a single space,
        /// leading and trailing whitespace is dropped, and double quotes become single quotes. The
        /// result is then cut to 160 characters. For example, "  a\r\n  b\"c  " becomes "a b'c".
        /// </summary>
        private static string OneLineError(string text) {
            var sb = new System.Text.StringBuilder(text.Length);
            bool space = false;
            foreach (char c in text) {
                if (char.IsWhiteSpace(c)) { space = true; continue; }
                // A space is written only before a non-space character and only after some text,
                // so whitespace at either end never reaches the output.
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c == '"' ? '\'' : c);
            }
            string one = sb.ToString();
            // The cut is made after the rewrite, so the 160 characters are counted on the squeezed
            // text.
            return one.Length > 160 ? one.Substring(0, 160) : one;
        }
    }

    internal sealed class DnsAdapterIdentity {
        /// <summary>
        /// The two-argument form leaves Ipv4Index at 0.
        /// </summary>
        public DnsAdapterIdentity(string guid, string name)
            : this(guid, name, 0) { }
        public DnsAdapterIdentity(string guid, string name, int ipv4Index) {
            // Null guid or name is stored as empty.
            Guid = guid ?? string.Empty;
            Name = name ?? string.Empty;
            Ipv4Index = ipv4Index;
        }
        public string Guid { get; private set; }
        public string Name { get; private set; }
        public int Ipv4Index { get; private set; }
    }

    /// <summary>Resolved DNS readback. `unknown` is never conflated with `dhcp` or an empty
    /// static list.</summary>
    public sealed class DnsConfig {
        /// <summary>
        /// These three values are the only sources the type defines. DnsRegistryRead.Value treats
        /// SourceUnknown as unreadable.
        /// </summary>
        public const string SourceStatic = "static";
        public const string SourceDhcp = "dhcp";
        public const string SourceUnknown = "unknown";

        public DnsConfig(string source, System.Collections.Generic.IList<string> servers)
            : this(source, servers, servers != null && servers.Count > 0) { }
        /// <summary>
        /// This form stores hasServers exactly as given, without checking it against servers.
        /// </summary>
        public DnsConfig(string source, System.Collections.Generic.IList<string> servers, bool hasServers) {
            Source = source;
            Servers = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>(servers));
            HasServers = hasServers;
        }
        /// <summary>static | dhcp | unknown.</summary>
        public string Source { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Servers { get; private set; }
        public bool HasServers { get; private set; }

        /// <summary>
        /// A shared instance with source unknown, no servers and HasServers false.
        /// </summary>
        public static readonly DnsConfig Unknown = new DnsConfig(SourceUnknown,
            new System.Collections.Generic.List<string>());
    }

    /// <summary>One interface's resolved DNS source for snapshot bookkeeping.</summary>
    public sealed class DnsBackup {
        /// <summary>
        /// Nulls are replaced: guid and name with empty, source with unknown, servers with an empty
        /// list. MutationPhase starts at the enum's zero value.
        /// </summary>
        public DnsBackup(string guid, string name, string source, System.Collections.Generic.IList<string> servers) {
            Guid = guid ?? string.Empty;
            Name = name ?? string.Empty;
            Source = source ?? DnsConfig.SourceUnknown;
            Servers = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                new System.Collections.Generic.List<string>(servers ?? new System.Collections.Generic.List<string>()));
        }
        public string Guid { get; private set; }
        public string Name { get; private set; }
        public string Source { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Servers { get; private set; }
        internal DnsMutationPhase MutationPhase { get; private set; }
        /// <summary>
        /// The mutation phase is the only state that can change after construction.
        /// </summary>
        internal void SetMutationPhase(DnsMutationPhase phase) { MutationPhase = phase; }

        /// <summary>Format one line value (without the "Dns=" prefix):
        /// guid|instanceName|source|comma-separated servers|phase.</summary>
        public string Format() {
            return OneLine(Guid) + "|" + OneLine(Name) + "|" + OneLine(Source) + "|" +
                string.Join(",", new System.Collections.Generic.List<string>(Servers).ToArray()) + "|" +
                ((int)MutationPhase).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for empty input, fewer than three fields or an empty name. Servers and
        /// phase are optional, so "g|eth|dhcp" parses with no servers and the default phase.
        /// </summary>
        public static DnsBackup Parse(string value) {
            if (string.IsNullOrEmpty(value)) return null;
            var parts = value.Split('|');
            if (parts.Length < 3) return null;
            string name = parts[1];
            if (name.Length == 0) return null;
            var servers = new System.Collections.Generic.List<string>();
            if (parts.Length > 3) {
                // Server entries are trimmed and blanks are dropped, so "a, ,b" gives [a,b].
                foreach (var server in parts[3].Split(new char[] { ',' },
                    System.StringSplitOptions.RemoveEmptyEntries)) {
                    string trimmed = server.Trim();
                    if (trimmed.Length > 0) servers.Add(trimmed);
                }
            }
            var backup = new DnsBackup(parts[0], name, parts[2], servers);
            int phaseRaw;
            // The phase is applied only when it parses as an integer from 0 to 2.
            // "g|eth|static||7" keeps the default phase.
            if (parts.Length > 4 && int.TryParse(parts[4], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out phaseRaw)
                && phaseRaw >= 0 && phaseRaw <= 2) {
                backup.SetMutationPhase((DnsMutationPhase)phaseRaw);
            }
            return backup;
        }

        private static string OneLine(string value) {
            // Replacing '|' keeps one value from being split into extra fields by Parse.
            return value == null ? string.Empty : value.Replace("|", " ").Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }

    public sealed class RouteSnapshot {
        /// <summary>
        /// Format writes the Version field, not this constant, so a parsed older version is written
        /// back unchanged.
        /// </summary>
        public const int CurrentVersion = 5;
        /// <summary>DNS ownership starts at layout version 5.</summary>
        public const int DnsOwnershipVersion = 5;
        /// <summary>
        /// Written as the last line. Parse sets IsComplete only when it sees End with value "1", so
        /// a file cut off before this line reads as incomplete.
        /// </summary>
        public const string EndMarker = "End=1";

        /// <summary>
        /// This stays at CurrentVersion when the input has no Version line. A Version line that
        /// does not parse yields 0.
        /// </summary>
        public int Version = CurrentVersion;
        public IList<string> ServerIps;
        public IList<string> ApiBypassIps;
        public IList<string> OwnedServerIps;
        public IList<string> OwnedApiBypassIps;
        public string Gateway;
        public bool GatewayIsOnLink;
        public int PhysicalIfIndex;
        public string PhysicalIfName;
        public string PhysicalIfGuid;
        public int TunIfIndex;
        public string TunIfGuid;
        public bool TunnelRoutesOwned;
        public string DnsSource;
        public IList<string> DnsServers;
        public IList<DnsBackup> DnsBackups;
        /// <summary>
        /// DateTime.MinValue means unset. Format writes it as an empty value, and ParseUtc maps bad
        /// or empty text back to MinValue.
        /// </summary>
        public DateTime CreatedUtc;
        public int Ipv6BlackholeIfIndex;
        public bool IsComplete;

        /// <summary>
        /// All lists start empty, strings start empty and DnsSource starts unknown. A snapshot
        /// parsed from null or unrelated lines is therefore usable, with IsComplete false.
        /// </summary>
        public RouteSnapshot() {
            ServerIps = new System.Collections.Generic.List<string>();
            ApiBypassIps = new System.Collections.Generic.List<string>();
            OwnedServerIps = new System.Collections.Generic.List<string>();
            OwnedApiBypassIps = new System.Collections.Generic.List<string>();
            PhysicalIfName = string.Empty;
            PhysicalIfGuid = string.Empty;
            TunIfGuid = string.Empty;
            Gateway = string.Empty;
            DnsSource = DnsConfig.SourceUnknown;
            DnsServers = new System.Collections.Generic.List<string>();
            DnsBackups = new System.Collections.Generic.List<DnsBackup>();
        }

        /// <summary>
        /// List fields are comma-joined without escaping, and single-value strings only have line
        /// breaks stripped. Each backup gets its own Dns line, and the end marker comes last.
        /// </summary>
        public string[] Format() {
            var lines = new System.Collections.Generic.List<string>();
            lines.Add("Version=" + Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The date uses the same fixed pattern that ParseUtc expects.
            lines.Add("CreatedUtc=" + (CreatedUtc == DateTime.MinValue ? string.Empty : CreatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)));
            lines.Add("ServerIps=" + string.Join(",", new System.Collections.Generic.List<string>(ServerIps).ToArray()));
            lines.Add("ApiBypassIps=" + string.Join(",", new System.Collections.Generic.List<string>(ApiBypassIps).ToArray()));
            lines.Add("OwnedServerIps=" + string.Join(",", new System.Collections.Generic.List<string>(OwnedServerIps).ToArray()));
            lines.Add("OwnedApiBypassIps=" + string.Join(",", new System.Collections.Generic.List<string>(OwnedApiBypassIps).ToArray()));
            lines.Add("Gateway=" + OneLine(Gateway));
            lines.Add("GatewayOnLink=" + (GatewayIsOnLink ? "1" : "0"));
            lines.Add("PhysicalIfIndex=" + PhysicalIfIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("PhysicalIfName=" + OneLine(PhysicalIfName));
            lines.Add("PhysicalIfGuid=" + OneLine(PhysicalIfGuid));
            lines.Add("TunIfIndex=" + TunIfIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("TunIfGuid=" + OneLine(TunIfGuid));
            lines.Add("TunnelRoutesOwned=" + (TunnelRoutesOwned ? "1" : "0"));
            lines.Add("Ipv6BlackholeIfIndex=" + Ipv6BlackholeIfIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Legacy single-interface DNS lines are no longer written; each interface gets one Dns line.
            foreach (var backup in DnsBackups) lines.Add("Dns=" + backup.Format());
            lines.Add(EndMarker);
            return lines.ToArray();
        }

        /// <summary>
        /// Unknown keys are ignored. For single-value keys the last line wins, while Dns lines add
        /// up. A null array returns the default snapshot.
        /// </summary>
        public static RouteSnapshot Parse(string[] lines) {
            var snapshot = new RouteSnapshot();
            if (lines == null) return snapshot;
            foreach (string line in lines) {
                // The split is at the first '=', so values may contain further '=' characters.
                int idx = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '=', since neither has a key.
                if (idx <= 0) continue;
                string key = line.Substring(0, idx);
                string value = line.Substring(idx + 1);
                switch (key) {
                    case "Version": snapshot.Version = ParseInt(value); break;
                    case "CreatedUtc": snapshot.CreatedUtc = ParseUtc(value); break;
                    case "ServerIps": snapshot.ServerIps = SplitList(value); break;
                    case "ApiBypassIps": snapshot.ApiBypassIps = SplitList(value); break;
                    case "OwnedServerIps": snapshot.OwnedServerIps = SplitList(value); break;
                    case "OwnedApiBypassIps": snapshot.OwnedApiBypassIps = SplitList(value); break;
                    case "Gateway": snapshot.Gateway = value; break;
                    case "GatewayOnLink": snapshot.GatewayIsOnLink = value == "1"; break;
                    case "PhysicalIfIndex": snapshot.PhysicalIfIndex = ParseInt(value); break;
                    case "PhysicalIfName": snapshot.PhysicalIfName = value; break;
                    case "PhysicalIfGuid": snapshot.PhysicalIfGuid = value; break;
                    case "TunIfIndex": snapshot.TunIfIndex = ParseInt(value); break;
                    case "TunIfGuid": snapshot.TunIfGuid = value; break;
                    case "TunnelRoutesOwned": snapshot.TunnelRoutesOwned = value == "1"; break;
                    // Legacy single-interface DNS lines: accepted for parsing only, never emitted.
                    // With PhysicalIfName present and a known source they are promoted to one
                    // DnsBackup below; an `unknown` legacy source is not promoted.
                    case "DnsSource": snapshot.DnsSource = value; break;
                    case "DnsServers": snapshot.DnsServers = SplitList(value); break;
                    case "Dns":
                        var backup = DnsBackup.Parse(value);
                        // Dns lines that DnsBackup.Parse rejects are dropped silently.
                        if (backup != null) snapshot.DnsBackups.Add(backup);
                        break;
                    case "Ipv6BlackholeIfIndex": snapshot.Ipv6BlackholeIfIndex = ParseInt(value); break;
                    // Any End value other than "1" clears IsComplete, and lines after it are still
                    // parsed.
                    case "End": snapshot.IsComplete = value == "1"; break;
                }
            }
            // A legacy single-interface snapshot has no Dns lines; promote it to a single DnsBackup.
            if (snapshot.DnsBackups.Count == 0 && snapshot.PhysicalIfName.Length > 0 && snapshot.DnsSource != DnsConfig.SourceUnknown) {
                // For example, PhysicalIfName=Ethernet with DnsSource=dhcp and no Dns lines gives
                // one DnsBackup for "Ethernet" with source "dhcp".
                snapshot.DnsBackups.Add(new DnsBackup(snapshot.PhysicalIfGuid, snapshot.PhysicalIfName, snapshot.DnsSource, snapshot.DnsServers));
                // A promoted legacy snapshot counts as complete even though it has no End line.
                snapshot.IsComplete = true;
            }
            return snapshot;
        }

        /// <summary>
        /// Parses only the exact pattern and treats the text as UTC. Empty or malformed values
        /// return DateTime.MinValue.
        /// </summary>
        private static DateTime ParseUtc(string value) {
            DateTime result;
            if (!DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out result)) return DateTime.MinValue;
            return result;
        }

        /// <summary>
        /// The parse result is ignored. int.TryParse sets the output to 0 on failure, so bad text
        /// reads as 0.
        /// </summary>
        private static int ParseInt(string value) {
            int result;
            int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out result);
            return result;
        }

        /// <summary>
        /// Empty input gives an empty list. Items are trimmed and blank items dropped, so " a, ,b "
        /// gives [a,b].
        /// </summary>
        private static IList<string> SplitList(string value) {
            var result = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(value)) return result;
            foreach (var item in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                string trimmed = item.Trim();
                if (trimmed.Length > 0) result.Add(trimmed);
            }
            return result;
        }

        /// <summary>
        /// Unlike DnsBackup's helper, '|' is kept, because snapshot values sit on separate
        /// key=value lines.
        /// </summary>
        private static string OneLine(string value) {
            return value == null ? string.Empty : value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }

    /// <summary>Registry readback with an explicit decode classification, so "key gone" is told
    /// apart from "present but unreadable".</summary>
    internal sealed class DnsRegistryRead {
        internal static DnsRegistryRead Value(DnsConfig dns) {
            // A null config or an unknown source maps to the shared Unreadable instance. Anything
            // else is wrapped with the Read state.
            return dns == null || dns.Source == DnsConfig.SourceUnknown ? Unreadable : new DnsRegistryRead(DnsRegistryState.Read, dns);
        }
        private DnsRegistryRead(DnsRegistryState state, DnsConfig dns) {
            State = state;
            Dns = dns;
        }
        internal DnsRegistryState State { get; private set; }
        internal DnsConfig Dns { get; private set; }

        /// <summary>
        /// Unreadable and KeyGone both carry DnsConfig.Unknown and differ only in State, so callers
        /// must check State.
        /// </summary>
        internal static readonly DnsRegistryRead Unreadable = new DnsRegistryRead(DnsRegistryState.Unreadable, DnsConfig.Unknown);
        internal static readonly DnsRegistryRead KeyGone = new DnsRegistryRead(DnsRegistryState.KeyGone, DnsConfig.Unknown);
    }

    /// <summary>Normalized Win32 error classification shared by route and DNS mutations.</summary>
    internal static class NetApiError {
        public const int Success = 0;
        public const int FileNotFound = 2;            // ERROR_FILE_NOT_FOUND
        public const int AccessDenied = 5;            // ERROR_ACCESS_DENIED
        public const int InvalidData = 13;            // ERROR_INVALID_DATA
        public const int GenFailure = 31;             // ERROR_GEN_FAILURE
        public const int InvalidParameter = 87;       // ERROR_INVALID_PARAMETER
        public const int ModNotFound = 126;           // ERROR_MOD_NOT_FOUND
        public const int ProcNotFound = 127;          // ERROR_PROC_NOT_FOUND
        public const int NotFound = 1168;             // ERROR_NOT_FOUND
        public const int Timeout = 1460;              // ERROR_TIMEOUT
        public const int ObjectAlreadyExists = 5010;  // ERROR_OBJECT_ALREADY_EXISTS

        /// <summary>Maps an exception to a Win32 code: access exceptions to AccessDenied,
        /// missing DLL/entry point to ModNotFound/ProcNotFound, a Win32Exception to its native
        /// code, a FACILITY_WIN32 HRESULT to its code, anything else to GenFailure.</summary>
        public static int FromException(Exception ex) {
            if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException) return AccessDenied;
            if (ex is DllNotFoundException) return ModNotFound;
            if (ex is EntryPointNotFoundException) return ProcNotFound;
            // Win32Exception is checked before the HRESULT test, so its NativeErrorCode wins over
            // whatever HResult it carries.
            var win32 = ex as System.ComponentModel.Win32Exception;
            if (win32 != null) return win32.NativeErrorCode;
            // A null exception passes every type test and gets HResult 0, which ends at
            // GenFailure.
            int hr = ex == null ? 0 : ex.HResult;
            // The mask keeps the severity and facility bits; 0x8007 is a failure in
            // FACILITY_WIN32. For 0x80070005 the low word gives 5, AccessDenied, while 0x80004005
            // falls through to GenFailure.
            if ((hr & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)) return hr & 0xFFFF;
            return GenFailure;
        }
    }

    /// <summary>One route. Equality covers family + ifIndex + destination + prefix + nextHop
    /// (metric is an observed attribute).</summary>
    internal sealed class NetRoute {
        /// <summary>
        /// Any family other than Ipv6 gets the IPv4 on-link next hop when none is given.
        /// </summary>
        public const int Ipv4 = 4;
        public const int Ipv6 = 6;
        public const string OnLinkIpv4 = "0.0.0.0";
        public const string OnLinkIpv6 = "::";

        /// <summary>
        /// Destination and next hop go through IPAddress round-tripping to get a canonical text
        /// form. For example, family 6 with "2001:0db8::0001" and a null next hop stores
        /// "2001:db8::1" via "::".
        /// </summary>
        public NetRoute(int family, int interfaceIndex, string destination, int prefixLength,
                        string nextHop, int metric) {
            Family = family;
            InterfaceIndex = interfaceIndex;
            Destination = Normalize(destination);
            PrefixLength = prefixLength;
            // An empty or null next hop becomes the family's all-zero address, which IsOnLink then
            // reports as on-link.
            NextHop = Normalize(string.IsNullOrEmpty(nextHop)
                ? (family == Ipv6 ? OnLinkIpv6 : OnLinkIpv4) : nextHop);
            Metric = metric;
        }

        public int Family { get; private set; }
        public int InterfaceIndex { get; private set; }
        public string Destination { get; private set; }
        public int PrefixLength { get; private set; }
        public string NextHop { get; private set; }
        public int Metric { get; private set; }
        public bool IsOnLink { get { return NextHop == OnLinkIpv4 || NextHop == OnLinkIpv6; } }

        /// <summary>
        /// Metric is left out, so the same route seen with a new metric still matches. Address text
        /// is compared case-insensitively, and null never matches.
        /// </summary>
        public bool SameKey(NetRoute other) {
            return other != null && other.Family == Family && other.InterfaceIndex == InterfaceIndex
                && other.PrefixLength == PrefixLength
                && string.Equals(other.Destination, Destination, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.NextHop, NextHop, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() {
            return Destination + "/" + PrefixLength.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " via " + (IsOnLink ? "on-link" : NextHop)
                + " if " + InterfaceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text that is not an IP address is kept as given, and null becomes empty, so the route
        /// key still compares.
        /// </summary>
        private static string Normalize(string address) {
            System.Net.IPAddress ip;
            return address != null && System.Net.IPAddress.TryParse(address, out ip)
                ? ip.ToString() : (address ?? string.Empty);
        }
    }
}
