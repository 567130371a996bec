/*
 * Turns one parsed proxy link into the text of an Xray JSON configuration by appending
 * hand-indented fragments to a StringBuilder. The output has two loopback inbounds, a proxy
 * outbound shaped by protocol, security and network type, a direct outbound, an optional blackhole
 * and ordered routing rules. Every public Build overload funnels into the eight-argument Build,
 * which validates the link, decides pinning and interface binding, then calls the Append helpers
 * in document order. Nested settings are assembled through Field, Obj and Arr with the indent
 * constants, and the same predicates decide both the block outbound and its rules.
 * BuildableLinkSet separately holds buildable links and the labels of dropped ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cydatra.Core {
    public static class XrayConfigBuilder {
        public const int SocksPort = 10808;
        public const int HttpPort = 10809;

        /// <summary>
        /// Captures the first letters-only value of a "loglevel" key and tolerates whitespace
        /// around the colon; a quoted value containing digits or other characters does not match.
        /// </summary>
        private static readonly Regex LogLevelField =
            new Regex("\"loglevel\"\\s*:\\s*\"([A-Za-z]+)\"");

        /// <summary>
        /// Indentation prefixes named for their space count, from 8 to 16. Fragments built at I10
        /// sit one level inside an object opened at I8, which in turn nests in the hand-written
        /// streamSettings block at six spaces.
        /// </summary>
        private const string I8 = "        ";
        private const string I10 = "          ";
        private const string I12 = "            ";
        private const string I14 = "              ";
        private const string I16 = "                ";

        /// <summary>
        /// Returns the configured level in lower case, or null for null or empty text or when no
        /// loglevel key matches; for example, text containing "loglevel": "Warning" yields
        /// "warning".
        /// </summary>
        public static string LogLevelOf(string config) {
            if (string.IsNullOrEmpty(config)) return null;
            var m = LogLevelField.Match(config);
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
        }

        /// <summary>
        /// Each shorter overload supplies one more default and forwards to the next longer one. The
        /// chain ends at the eight-argument Build with no rules, BrowserOnly mode, no dial or
        /// interface address, no torrent ports, default ports and interface index 0.
        /// </summary>
        public static string Build(VlessLink link) { return Build(link, null); }
        public static string Build(VlessLink link, BypassRules rules) { return Build(link, rules, ConnectionMode.BrowserOnly); }
        public static string Build(VlessLink link, BypassRules rules, ConnectionMode mode) {
            return Build(link, rules, mode, null);
        }

        /// <summary>
        /// Same as the full build, but only the listen ports are chosen by the caller; dial
        /// pinning, interface binding and torrent ports are left off.
        /// </summary>
        public static string BuildOnPorts(VlessLink link, BypassRules rules, ConnectionMode mode, LocalPortPair ports) {
            return Build(link, rules, mode, null, null, null, ports);
        }

        public static string Build(VlessLink link, BypassRules rules, ConnectionMode mode, string dialAddress) {
            return Build(link, rules, mode, dialAddress, null);
        }

        public static string Build(VlessLink link, BypassRules rules, ConnectionMode mode, string dialAddress, string interfaceAddress) {
            return Build(link, rules, mode, dialAddress, interfaceAddress, null);
        }

        public static string Build(VlessLink link, BypassRules rules,
                                   ConnectionMode mode, string dialAddress, string interfaceAddress,
                                   IList<int> torrentPorts) {
            return Build(link, rules, mode, dialAddress, interfaceAddress, torrentPorts, null);
        }

        public static string Build(VlessLink link, BypassRules rules,
                                   ConnectionMode mode, string dialAddress, string interfaceAddress,
                                   IList<int> torrentPorts, LocalPortPair ports) {
            return Build(link, rules, mode, dialAddress, interfaceAddress, torrentPorts, ports, 0);
        }

        /// <summary>
        /// Validation happens before any text is produced: a null link or a transport reported as
        /// unsupported throws, so callers never receive a partial configuration. Null ports fall
        /// back to LocalPortPicker.Default.
        /// </summary>
        public static string Build(VlessLink link, BypassRules rules,
                                   ConnectionMode mode, string dialAddress, string interfaceAddress,
                                   IList<int> torrentPorts, LocalPortPair ports,
                                   int physicalInterfaceIndex) {
            if (link == null) throw new ArgumentNullException("link");
            LocalPortPair listen = ports ?? LocalPortPicker.Default;
            string reason = XrayTransport.UnsupportedReason(link);
            if (reason != null) throw new UnsupportedTransportException(link.Protocol, link.NetworkType, link.Security, reason);

            bool pinned = mode == ConnectionMode.FullTunnel && !string.IsNullOrEmpty(dialAddress)
                && !string.Equals(dialAddress, link.Host, StringComparison.OrdinalIgnoreCase);
            string address = pinned ? dialAddress : link.Host;

            // A positive interface index means direct traffic is bound to that adapter. Torrent
            // rule ports are computed only in that case; otherwise rulePorts stays null and no
            // port rule is written.
            int directInterface = TorrentBypassPolicy.DirectInterfaceIndex(
                mode, interfaceAddress, physicalInterfaceIndex);
            bool bound = directInterface > 0;
            IList<int> rulePorts = bound ? TorrentPortScan.RulePorts(torrentPorts) : null;

            var sb = new System.Text.StringBuilder(2048);
            sb.Append("{\n");
            // Access logging is turned off; only the level comes from CoreLogLevers.
            sb.Append("  \"log\": { \"loglevel\": \"").Append(CoreLogLevers.XrayLogLevel()).Append("\", \"access\": \"none\" },\n");

            // Both inbounds listen on loopback only. SOCKS allows UDP without auth and sniffs HTTP
            // and TLS, so domain rules can still match when a client connects by IP.
            sb.Append("  \"inbounds\": [\n");
            sb.Append("    {\n");
            sb.Append("      \"tag\": \"socks-in\",\n");
            sb.Append("      \"listen\": \"127.0.0.1\",\n");
            sb.Append("      \"port\": ").Append(listen.Socks.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("      \"protocol\": \"socks\",\n");
            sb.Append("      \"settings\": { \"udp\": true, \"auth\": \"noauth\" },\n");
            sb.Append("      \"sniffing\": { \"enabled\": true, \"destOverride\": [\"http\", \"tls\"] }\n");
            sb.Append("    },\n");
            sb.Append("    {\n");
            sb.Append("      \"tag\": \"http-in\",\n");
            sb.Append("      \"listen\": \"127.0.0.1\",\n");
            sb.Append("      \"port\": ").Append(listen.Http.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("      \"protocol\": \"http\",\n");
            sb.Append("      \"settings\": {}\n");
            sb.Append("    }\n");
            sb.Append("  ],\n");

            sb.Append("  \"outbounds\": [\n");
            sb.Append("    {\n");
            sb.Append("      \"tag\": \"proxy\",\n");
            AppendProxyProtocol(sb, link, address);
            sb.Append("      \"streamSettings\": {\n");
            AppendStreamSettings(sb, link, pinned);
            sb.Append("      }\n");
            sb.Append("    },\n");
            // The direct freedom outbound gains a sockopt interface only when bound; it names the
            // adapter index as a quoted string.
            sb.Append("    { \"tag\": \"direct\", \"protocol\": \"freedom\", \"settings\": {}");
            if (bound) {
                sb.Append(", \"streamSettings\": { \"sockopt\": { \"interface\": ")
                  .Append(Json.Quote(directInterface.ToString(CultureInfo.InvariantCulture)))
                  .Append(" } }");
            }
            sb.Append(" }");
            // The blackhole outbound is emitted under the same two predicates that produce rules
            // targeting "block", so routing never references a missing tag.
            if (TorrentBlockBelongsHere(mode, bound) || QuicBlockBelongsHere(mode, bound, rules)) {
                sb.Append(",\n    { \"tag\": \"block\", \"protocol\": \"blackhole\", \"settings\": {} }");
            }
            sb.Append("\n");
            sb.Append("  ],\n");

            sb.Append("  \"routing\": {\n");
            // AsIs routes on the requested or sniffed domain name without resolving it first.
            sb.Append("    \"domainStrategy\": \"AsIs\",\n");
            AppendRoutingRules(sb, rules, mode, bound, rulePorts);
            sb.Append("  }\n");

            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Trojan and ss links use the servers array, and ss adds its method. Every other protocol
        /// value uses the vnext/users shape: it is written as vmess when the protocol is exactly
        /// "vmess" and as vless otherwise. Protocol comparisons are case-sensitive. The address
        /// written is the possibly pinned one, while the port always comes from the link.
        /// </summary>
        private static void AppendProxyProtocol(System.Text.StringBuilder sb, VlessLink link, string address) {
            string portText = link.Port.ToString(CultureInfo.InvariantCulture);
            if (string.Equals(link.Protocol, "trojan", StringComparison.Ordinal) ||
                string.Equals(link.Protocol, "ss", StringComparison.Ordinal)) {
                bool trojan = string.Equals(link.Protocol, "trojan", StringComparison.Ordinal);
                sb.Append("      \"protocol\": ").Append(trojan ? "\"trojan\"" : "\"shadowsocks\"").Append(",\n");
                sb.Append("      \"settings\": {\n");
                sb.Append("        \"servers\": [\n");
                sb.Append("          {\n");
                sb.Append("            \"address\": ").Append(Json.Quote(address)).Append(",\n");
                sb.Append("            \"port\": ").Append(portText).Append(",\n");
                if (!trojan)
                    sb.Append("            \"method\": ").Append(Json.Quote(link.Method)).Append(",\n");
                sb.Append("            \"password\": ").Append(Json.Quote(link.Password)).Append("\n");
                sb.Append("          }\n");
                sb.Append("        ]\n");
                sb.Append("      },\n");
            } else {
                bool vmess = string.Equals(link.Protocol, "vmess", StringComparison.Ordinal);
                sb.Append("      \"protocol\": ").Append(vmess ? "\"vmess\"" : "\"vless\"").Append(",\n");
                sb.Append("      \"settings\": {\n");
                sb.Append("        \"vnext\": [\n");
                sb.Append("          {\n");
                sb.Append("            \"address\": ").Append(Json.Quote(address)).Append(",\n");
                sb.Append("            \"port\": ").Append(portText).Append(",\n");
                sb.Append("            \"users\": [\n");
                sb.Append("              {\n");
                sb.Append("                \"id\": ").Append(Json.Quote(link.Uuid)).Append(",\n");
                // VMess users carry a security cipher, while VLESS users instead carry encryption
                // none and a flow value. Either way the last field ends without a comma, which
                // closes the user object validly.
                if (vmess)
                    sb.Append("                \"security\": ").Append(Json.Quote(XrayTransport.VmessSecurityFor(link))).Append("\n");
                else {
                    sb.Append("                \"encryption\": \"none\",\n");
                    sb.Append("                \"flow\": ").Append(Json.Quote(XrayTransport.FlowFor(link))).Append("\n");
                }
                sb.Append("              }\n");
                sb.Append("            ]\n");
                sb.Append("          }\n");
                sb.Append("        ]\n");
                sb.Append("      },\n");
            }
        }

        /// <summary>
        /// Fragments are gathered in a list and joined with ",\n", so the last one gets no trailing
        /// comma. network is always present, so the block is never empty. security is left out when
        /// it is "none", and the security and transport sub-objects are added only when their
        /// builders return non-null.
        /// </summary>
        private static void AppendStreamSettings(System.Text.StringBuilder sb, VlessLink link, bool pinned) {
            var fields = new List<string>();

            fields.Add(Field(I8, "network", Json.Quote(link.NetworkType)));

            if (!string.Equals(link.Security, "none", StringComparison.Ordinal))
                fields.Add(Field(I8, "security", Json.Quote(link.Security)));

            string security = BuildSecuritySettings(link);
            if (security != null) fields.Add(security);

            string transport = BuildTransportSettings(link, pinned);
            if (transport != null) fields.Add(transport);

            sb.Append(String.Join(",\n", fields.ToArray())).Append("\n");
        }

        /// <summary>
        /// Reality writes all five fields even when some are empty. TLS adds serverName, alpn and
        /// fingerprint only when present and always states allowInsecure. Any other security value
        /// yields null, so no settings object appears.
        /// </summary>
        private static string BuildSecuritySettings(VlessLink link) {
            if (string.Equals(link.Security, "reality", StringComparison.Ordinal)) {
                var fields = new List<string>();
                fields.Add(Field(I10, "serverName", Json.Quote(XrayTransport.WireName(link))));
                fields.Add(Field(I10, "fingerprint", Json.Quote(link.Fingerprint)));
                fields.Add(Field(I10, "publicKey", Json.Quote(link.PublicKey)));
                fields.Add(Field(I10, "shortId", Json.Quote(link.ShortId)));
                fields.Add(Field(I10, "spiderX", Json.Quote(link.SpiderX)));
                return Obj(I8, "realitySettings", fields);
            }
            if (string.Equals(link.Security, "tls", StringComparison.Ordinal)) {
                var fields = new List<string>();
                string sni = XrayTransport.WireName(link);
                if (sni.Length > 0) fields.Add(Field(I10, "serverName", Json.Quote(sni)));
                if (link.Alpn.Count > 0) fields.Add(Field(I10, "alpn", Arr(I10, link.Alpn)));
                if (!string.IsNullOrEmpty(link.Fingerprint)) fields.Add(Field(I10, "fingerprint", Json.Quote(link.Fingerprint)));
                fields.Add(Field(I10, "allowInsecure", link.AllowInsecure ? "true" : "false"));
                return Obj(I8, "tlsSettings", fields);
            }
            return null;
        }

        /// <summary>
        /// Network types outside the six listed return null, which leaves streamSettings with only
        /// network and security.
        /// </summary>
        private static string BuildTransportSettings(VlessLink link, bool pinned) {
            switch (link.NetworkType) {
                case "grpc": return BuildGrpcSettings(link, pinned);
                case "ws":   return BuildWsSettings(link);
                case "http": return BuildHttpSettings(link);
                case "tcp":  return BuildTcpSettings(link);
                case "kcp":  return BuildKcpSettings(link);
                case "quic": return BuildQuicSettings(link);
                default:     return null;
            }
        }

        private static string BuildGrpcSettings(VlessLink link, bool pinned) {
            var fields = new List<string>();
            fields.Add(Field(I10, "serviceName", Json.Quote(link.ServiceName)));
            // TLS + gRPC sends the SNI; pin the :authority to the server name in FullTunnel.
            if (pinned) fields.Add(Field(I10, "authority", Json.Quote(link.Host)));
            // multiMode is true only for a mode of "multi" in any letter case; anything else,
            // including null, gives false.
            bool multi = string.Equals(link.Mode, "multi", StringComparison.OrdinalIgnoreCase);
            fields.Add(Field(I10, "multiMode", multi ? "true" : "false"));
            return Obj(I8, "grpcSettings", fields);
        }

        /// <summary>
        /// Returns null when the link has neither a path nor an HTTP host, so an empty wsSettings
        /// object is never written; the host goes under headers.Host.
        /// </summary>
        private static string BuildWsSettings(VlessLink link) {
            var fields = new List<string>();
            if (!string.IsNullOrEmpty(link.Path)) fields.Add(Field(I10, "path", Json.Quote(link.Path)));
            string host = XrayTransport.HttpHost(link);
            if (host.Length > 0)
                fields.Add(Obj(I10, "headers", new List<string> { Field(I12, "Host", Json.Quote(host)) }));
            return fields.Count == 0 ? null : Obj(I8, "wsSettings", fields);
        }

        /// <summary>
        /// Hosts go in an array and the path as a plain string; with neither present, the block is
        /// omitted.
        /// </summary>
        private static string BuildHttpSettings(VlessLink link) {
            var fields = new List<string>();
            IList<string> hosts = XrayTransport.HttpHosts(link);
            if (hosts.Count > 0) fields.Add(Field(I10, "host", Arr(I10, hosts)));
            if (!string.IsNullOrEmpty(link.Path)) fields.Add(Field(I10, "path", Json.Quote(link.Path)));
            return fields.Count == 0 ? null : Obj(I8, "httpSettings", fields);
        }

        /// <summary>
        /// Only a header type of exactly "http" produces tcpSettings. The path is wrapped in a
        /// one-element array and hosts go under request.headers.Host. request itself is left out
        /// when both are missing, leaving just the header type.
        /// </summary>
        private static string BuildTcpSettings(VlessLink link) {
            if (!string.Equals(XrayTransport.HeaderType(link), "http", StringComparison.Ordinal)) return null;

            var request = new List<string>();
            if (!string.IsNullOrEmpty(link.Path)) request.Add(Field(I14, "path", Arr(I14, new List<string> { link.Path })));
            IList<string> hosts = XrayTransport.HttpHosts(link);
            if (hosts.Count > 0)
                request.Add(Obj(I14, "headers", new List<string> { Field(I16, "Host", Arr(I16, hosts)) }));

            var header = new List<string>();
            header.Add(Field(I12, "type", Json.Quote("http")));
            if (request.Count > 0) header.Add(Obj(I12, "request", request));

            var settings = new List<string>();
            settings.Add(Obj(I10, "header", header));
            return Obj(I8, "tcpSettings", settings);
        }

        /// <summary>
        /// seed and header type are each optional; with neither, the method returns null and no
        /// kcpSettings appear.
        /// </summary>
        private static string BuildKcpSettings(VlessLink link) {
            var fields = new List<string>();
            if (!string.IsNullOrEmpty(link.Seed)) fields.Add(Field(I10, "seed", Json.Quote(link.Seed)));
            string headerType = XrayTransport.HeaderType(link);
            if (headerType.Length > 0)
                fields.Add(Obj(I10, "header", new List<string> { Field(I12, "type", Json.Quote(headerType)) }));
            return fields.Count == 0 ? null : Obj(I8, "kcpSettings", fields);
        }

        private static string BuildQuicSettings(VlessLink link) {
            var fields = new List<string>();
            // A null QuicSecurity counts as empty, and surrounding whitespace is trimmed before
            // the value is tested or written.
            string security = (link.QuicSecurity ?? string.Empty).Trim();
            if (security.Length > 0) fields.Add(Field(I10, "security", Json.Quote(security)));
            if (!string.IsNullOrEmpty(link.QuicKey)) fields.Add(Field(I10, "key", Json.Quote(link.QuicKey)));
            string headerType = XrayTransport.HeaderType(link);
            if (headerType.Length > 0)
                fields.Add(Obj(I10, "header", new List<string> { Field(I12, "type", Json.Quote(headerType)) }));
            return fields.Count == 0 ? null : Obj(I8, "quicSettings", fields);
        }


        /// <summary>
        /// rawValue is inserted as given, so callers pass already-quoted strings, literal
        /// true/false, or arrays built by Arr.
        /// </summary>
        private static string Field(string indent, string name, string rawValue) {
            return indent + Json.Quote(name) + ": " + rawValue;
        }

        /// <summary>
        /// Each field must already carry its own deeper indent, and the closing brace aligns with
        /// indent. For example, Obj(I8, "wsSettings", fields) opens with eight spaces plus the
        /// quoted name and closes with eight spaces and a brace.
        /// </summary>
        private static string Obj(string indent, string name, IList<string> fields) {
            string[] items = new string[fields.Count];
            fields.CopyTo(items, 0);
            return indent + Json.Quote(name) + ": {\n" +
                   String.Join(",\n", items) + "\n" +
                   indent + "}";
        }

        /// <summary>
        /// Each value is quoted and indented two spaces past indent, and the closing bracket sits
        /// at indent. The opening bracket has no indent because it follows a field name on the same
        /// line. For ["h2", "http/1.1"] at I10, the items sit at twelve spaces.
        /// </summary>
        private static string Arr(string indent, IList<string> values) {
            string[] items = new string[values.Count];
            for (int i = 0; i < values.Count; i++)
                items[i] = indent + "  " + Json.Quote(values[i]);
            return "[\n" + String.Join(",\n", items) + "\n" + indent + "]";
        }

        /// <summary>
        /// Rules are written in priority order, since Xray uses the first rule that matches. The
        /// order is: probe hosts to proxy, torrent block or torrent-to-direct, pinned torrent
        /// ports, own sites direct, keep sites proxy, server or bypass sites direct, then the QUIC
        /// block. Each rule ends with a comma only when a later rule is certain to follow, which
        /// keeps the JSON array valid.
        /// </summary>
        private static void AppendRoutingRules(System.Text.StringBuilder sb, BypassRules rules,
                                               ConnectionMode mode, bool bound, IList<int> torrentRulePorts) {
            // In FullTunnel mode the bypass and keep lists apply only when direct traffic is bound
            // to an adapter; otherwise both lists are ignored.
            bool applyBypass = mode != ConnectionMode.FullTunnel || bound;
            IList<string> sites = applyBypass && rules != null ? rules.ActiveSites : null;
            bool bypassing = sites != null && sites.Count > 0;
            IList<string> keepSites = applyBypass && rules != null ? rules.ActiveKeepSites : null;
            bool keeping = keepSites != null && keepSites.Count > 0;

            bool probeRule = ProbeHostCouldBeBypassed(sites);
            bool capturing = bound;
            bool torrentBlocking = TorrentBlockBelongsHere(mode, bound);
            bool torrentPinned = capturing && torrentRulePorts != null && torrentRulePorts.Count > 0;
            bool quicBlocking = QuicBlockBelongsHere(mode, bound, rules);

            // With no rule kind active, an empty rules array is written. quicBlocking requires
            // bound, which already sets capturing, so it cannot be skipped here.
            if (!bypassing && !keeping && !capturing && !torrentBlocking && !probeRule) {
                sb.Append("    \"rules\": []\n");
                return;
            }

            sb.Append("    \"rules\": [\n");

            // Written first so the diagnostic probe hosts keep using the proxy even when a bypass
            // site covers them. probeRule is only true when such a site exists, so bypassing is
            // then true and a comma always follows.
            if (probeRule) {
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"outboundTag\": \"proxy\",\n");
                sb.Append("        \"domain\": [\n");
                sb.Append(I10).Append(Json.Quote("full:" + Diagnostics.ProbeFqdn)).Append(",\n");
                sb.Append(I10).Append(Json.Quote("full:" + Diagnostics.ControlProbeFqdn)).Append("\n");
                sb.Append("        ]\n");
                sb.Append(capturing || torrentBlocking || keeping || bypassing ? "      },\n" : "      }\n");
            }

            // Without a bound adapter in FullTunnel, sniffed TCP BitTorrent traffic is dropped
            // rather than sent through the proxy.
            if (torrentBlocking) {
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"protocol\": [").Append(Json.Quote("bittorrent")).Append("],\n");
                sb.Append("        \"network\": ").Append(Json.Quote("tcp")).Append(",\n");
                sb.Append("        \"outboundTag\": \"block\"\n");
                sb.Append(keeping || bypassing ? "      },\n" : "      }\n");
            }

            // When bound, sniffed TCP BitTorrent goes out direct through the adapter. The port
            // rule below also sends any traffic on the scanned torrent ports direct, whatever its
            // protocol.
            if (capturing) {
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"protocol\": [").Append(Json.Quote("bittorrent")).Append("],\n");
                sb.Append("        \"network\": ").Append(Json.Quote("tcp")).Append(",\n");
                sb.Append("        \"outboundTag\": \"direct\"\n");
                sb.Append(torrentPinned || keeping || bypassing ? "      },\n" : "      }\n");
            }

            if (torrentPinned) {
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                // Ports are joined into one comma-separated string, which Xray accepts as a port
                // list.
                sb.Append("        \"port\": ").Append(Json.Quote(JoinPorts(torrentRulePorts))).Append(",\n");
                sb.Append("        \"outboundTag\": \"direct\"\n");
                sb.Append(keeping || bypassing ? "      },\n" : "      }\n");
            }

            // Own sites and server sites are consulted only when keep sites exist; otherwise the
            // bypass list itself serves as the server list.
            IList<string> own = keeping ? rules.ActiveOwnSites : null;
            bool keepingOwn = own != null && own.Count > 0;

            IList<string> server = keeping ? rules.ActiveServerSites : sites;
            bool bypassingServer = server != null && server.Count > 0;

            // own is non-empty only when keeping is true, so the keep-sites rule always follows
            // and the comma is unconditional.
            if (keepingOwn)
                AppendDomainRule(sb, "direct", own, true);

            // Above the bypass-sites rule, which only catches what the host list missed.
            if (keeping)
                AppendDomainRule(sb, "proxy", keepSites, bypassingServer || quicBlocking);

            if (bypassingServer)
                AppendDomainRule(sb, "direct", server, quicBlocking);

            // With bypass sites active on a bound FullTunnel, UDP to port 443 is dropped. This is
            // the final rule, so it never ends with a comma.
            if (quicBlocking) {
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"network\": \"udp\",\n");
                sb.Append("        \"port\": ").Append(Json.Quote(QuicBlockPort)).Append(",\n");
                sb.Append("        \"outboundTag\": \"block\"\n");
                sb.Append("      }\n");
            }

            sb.Append("    ]\n");
        }

        internal const string QuicBlockPort = "443";

        /// <summary>
        /// Writes one field rule that sends every listed name and its subdomains to outboundTag,
        /// each prefixed with "domain:"; comma says whether another rule follows. Callers check
        /// Count first, so the list is never empty here.
        /// </summary>
        private static void AppendDomainRule(System.Text.StringBuilder sb, string outboundTag,
                                             IList<string> domains, bool comma) {
            sb.Append("      {\n");
            sb.Append("        \"type\": \"field\",\n");
            sb.Append("        \"outboundTag\": ").Append(Json.Quote(outboundTag)).Append(",\n");
            sb.Append("        \"domain\": [\n");
            for (int i = 0; i < domains.Count; i++) {
                sb.Append(I10).Append(Json.Quote("domain:" + domains[i]));
                sb.Append(i == domains.Count - 1 ? "\n" : ",\n");
            }
            sb.Append("        ]\n");
            sb.Append(comma ? "      },\n" : "      }\n");
        }

        /// <summary>
        /// Shared by Build and AppendRoutingRules so the block outbound and the torrent block rule
        /// always agree.
        /// </summary>
        internal static bool TorrentBlockBelongsHere(ConnectionMode mode, bool bound) {
            // Bound to a real adapter the block is replaced by pinning BitTorrent to that adapter.
            return mode == ConnectionMode.FullTunnel && !bound;
        }

        /// <summary>
        /// True only in FullTunnel with a bound adapter and a non-null rules object whose
        /// ActiveSites is non-empty. It is shared with Build so the block outbound and the UDP 443
        /// rule appear together.
        /// </summary>
        public static bool QuicBlockBelongsHere(ConnectionMode mode, bool bound, BypassRules rules) {
            if (mode != ConnectionMode.FullTunnel || !bound || rules == null) return false;
            IList<string> sites = rules.ActiveSites;
            return sites != null && sites.Count > 0;
        }

        /// <summary>
        /// Turns [6881, 51413] into "6881,51413" using invariant digits; callers pass only
        /// non-empty lists.
        /// </summary>
        private static string JoinPorts(IList<int> ports) {
            var sb = new System.Text.StringBuilder(ports.Count * 6);
            for (int i = 0; i < ports.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append(ports[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null site list never calls for the probe rule.
        /// </summary>
        private static bool ProbeHostCouldBeBypassed(IList<string> sites) {
            if (sites == null) return false;
            foreach (string site in sites) {
                if (DomainRuleCovers(site, Diagnostics.ProbeFqdn) ||
                    DomainRuleCovers(site, Diagnostics.ControlProbeFqdn)) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches a site equal to the host or a parent domain of it, ignoring case. The leading
        /// dot stops partial labels from matching, so "example.com" covers "probe.example.com" but
        /// "ample.com" does not. Empty or null sites never match.
        /// </summary>
        private static bool DomainRuleCovers(string site, string host) {
            return !string.IsNullOrEmpty(site) && (string.Equals(site, host, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Pairs the links that can be built with the labels of those that were dropped. Both are
    /// exposed read-only, and null inputs become empty lists. ReadOnlyCollection wraps the given
    /// list rather than copying it, so later changes to that list show through.
    /// </summary>
    public sealed class BuildableLinkSet {
        public BuildableLinkSet(IList<VlessLink> links, IList<string> dropped) {
            Links = new System.Collections.ObjectModel.ReadOnlyCollection<VlessLink>(links ?? new List<VlessLink>());
            Dropped = new System.Collections.ObjectModel.ReadOnlyCollection<string>(dropped ?? new List<string>());
        }
        public IList<VlessLink> Links { get; private set; }
        public IList<string> Dropped { get; private set; }
        public bool AnyDropped { get { return Dropped.Count > 0; } }
        /// <summary>
        /// Dropped labels joined by commas with no spaces; this is an empty string when nothing was
        /// dropped.
        /// </summary>
        public string Summary {
            get {
                string[] items = new string[Dropped.Count];
                Dropped.CopyTo(items, 0);
                return String.Join(",", items);
            }
        }
    }
}
