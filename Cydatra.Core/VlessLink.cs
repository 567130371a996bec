using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// A proxy outbound described by a shared-link URI: vless://, vmess://, trojan:// or ss://. One
    /// instance = one parsed candidate; parsing rejects anything the outbound generator can't realize.
    ///
    /// The fields for protocols an instance doesn't speak are left empty, so callers can read the whole
    /// surface uniformly: a vmess:// link carries Uuid (empty for shadowsocks, Password for trojan). A
    /// shadowsocks ss:// (SIP002 or legacy) link fills Method / Password, and its Protocol is ProtocolShadowsocks.
    /// </summary>
    public sealed class VlessLink
    {
        /// <summary>Outbound protocol constants — the lowercase scheme names.</summary>
        public const string ProtocolVless = "vless";
        /// <summary>
        /// These must stay const because ProxyLinks.Parse uses them as switch case labels. Each
        /// value equals the lowercase scheme that ProxyLinks.SchemeProtocols maps to it.
        /// </summary>
        public const string ProtocolVmess = "vmess";
        public const string ProtocolTrojan = "trojan";
        public const string ProtocolShadowsocks = "ss";

        public const string Scheme = "vless://";

        private string _protocol = ProtocolVless;

        /// <summary>The outbound protocol; an empty value falls back to VLESS.</summary>
        public string Protocol
        {
            get { return _protocol; }
            // A null or empty value is stored as vless, so Protocol is never empty.
            private set { _protocol = string.IsNullOrEmpty(value) ? ProtocolVless : value; }
        }

        /// <summary>True for a VLESS outbound.</summary>
        public bool IsVless => string.Equals(Protocol, ProtocolVless, StringComparison.Ordinal);

        /// <summary>Trojan / Shadowsocks password — empty for every other protocol.</summary>
        public string Password { get; private set; }

        /// <summary>Shadowsocks cipher method (e.g. aes-256-gcm) — empty for every other protocol.</summary>
        public string Method { get; private set; }

        /// <summary>VMess per-link cipher (scy=); empty = the default "auto".</summary>
        public string VmessSecurity { get; private set; }

        /// <summary>VMess alterId / aid= — 0 = the modern fixed-header protocol.</summary>
        public int AlterId { get; private set; }

        /// <summary>
        /// Stable cross-protocol identity for this node's user, disjoint across protocols. A VLESS user is
        /// its UUID; every other protocol's user is its UUID or password under a protocol-prefixed identity.
        /// </summary>
        public string NodeIdentity
        {
            get
            {
                if (IsVless) return Uuid ?? string.Empty;
                // Every parser except vmess leaves Uuid empty via Blank, so trojan and ss fall
                // back to Password. For example, trojan with password "pw" gives "trojan:pw", and
                // vless with UUID "u1" gives plain "u1".
                var material = string.IsNullOrEmpty(Uuid) ? Password : Uuid;
                return Protocol + ":" + (material ?? string.Empty);
            }
        }

        /// <summary>VLESS / VMess user id (UUID).</summary>
        public string Uuid { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        /// <summary>The #fragment the link carries — usually the source's own handle for the node.</summary>
        public string Remark { get; private set; }

        /// <summary>
        /// VLESS encryption= value, carried for round-trip fidelity; an empty value is recorded as "none".
        /// </summary>
        public string Encryption { get; private set; }

        /// <summary>Normalized stream security: "none" | "tls" | "reality". Drives outbound shape.</summary>
        public string Security { get; private set; }

        /// <summary>TLS / REALITY server name — the SNI the source configured.</summary>
        public string Sni { get; private set; }

        /// <summary>uTLS fingerprint (fp=).</summary>
        public string Fingerprint { get; private set; }

        /// <summary>REALITY server X25519 public key (pbk=).</summary>
        public string PublicKey { get; private set; }

        /// <summary>REALITY server short id (sid=).</summary>
        public string ShortId { get; private set; }

        /// <summary>
        /// Canonical transport: "tcp" | "ws" | "http" | "grpc" | "quic" | "kcp".
        /// </summary>
        public string NetworkType { get; private set; }

        /// <summary>gRPC serviceName (serviceName=) — empty for other transports.</summary>
        public string ServiceName { get; private set; }

        /// <summary>gRPC mode (mode=) — gun or multi, default gun.</summary>
        public string Mode { get; private set; }

        /// <summary>REALITY spiderX (spx=); empty = "/".</summary>
        public string SpiderX { get; private set; }

        /// <summary>Transport path (path=).</summary>
        public string Path { get; private set; }

        /// <summary>Transport host authority (host=).</summary>
        public string HostHeader { get; private set; }

        /// <summary>TLS ALPN (alpn=, comma-separated).</summary>
        public IList<string> Alpn { get; private set; }

        /// <summary>tcp camouflage type (headerType=) — "http" for the HTTP/1.1-looking TCP carrier.</summary>
        public string HeaderType { get; private set; }

        /// <summary>TLS allowInsecure= / insecure= — tolerated and recorded.</summary>
        public bool AllowInsecure { get; private set; }

        /// <summary>mKCP seed=.</summary>
        public string Seed { get; private set; }

        /// <summary>QUIC quicSecurity=.</summary>
        public string QuicSecurity { get; private set; }

        /// <summary>QUIC/mKCP key= — the shared secret on those transports.</summary>
        public string QuicKey { get; private set; }

        /// <summary>The source's own network token (type=/net=) — may be an alias like
        /// "gun"; NetworkType is canonical.</summary>
        public string RawNetworkType { get; private set; }

        /// <summary>The source's own security token (security=/tls=) — the canonical
        /// level is Security.</summary>
        public string RawSecurity { get; private set; }

        /// <summary>The source's flow= value as written (e.g. "xtls-rprx-vision").</summary>
        public string RawFlow { get; private set; }

        /// <summary>The link as supplied (trimmed).</summary>
        public string RawLink { get; private set; }

        /// <summary>"tcp/reality" for VLESS, "ss" for shadowsocks, else "protocol:network/security".</summary>
        public string TransportLabel =>
            IsVless ? NetworkType + "/" + Security :
            string.Equals(Protocol, ProtocolShadowsocks, StringComparison.Ordinal) ? Protocol :
            Protocol + ":" + NetworkType + "/" + Security;

        /// <summary>
        /// The constructor is private, so an instance comes only from a parser here, with every
        /// field set by the initializer or by Blank.
        /// </summary>
        private VlessLink()
        {
        }

        /// <summary>Transports the outbound generator can realize.</summary>
        public static readonly ICollection<string> SupportedNetworks = new ReadOnlyCollection<string>(new[]
        {
            "tcp", "ws", "http", "grpc", "quic", "kcp",
        });

        /// <summary>Security modes the outbound generator can realize.</summary>
        public static readonly ICollection<string> SupportedSecurities = new ReadOnlyCollection<string>(new[]
        {
            "none", "tls", "reality",
        });

        // REALITY rides tcp/http/grpc only — combinations outside this set are rejected at parse time,
        // not silently generated.
        private static readonly HashSet<string> RealityNetworks =
            new HashSet<string>(new[] { "tcp", "http", "grpc" }, StringComparer.Ordinal);

        /// <summary>
        /// These sets are built from the public lists so the checks and the published lists cannot
        /// drift apart.
        /// </summary>
        private static readonly HashSet<string> SupportedNetworkSet =
            new HashSet<string>(SupportedNetworks, StringComparer.Ordinal);
        private static readonly HashSet<string> SupportedSecuritySet =
            new HashSet<string>(SupportedSecurities, StringComparer.Ordinal);

        // Wire aliases folded to a canonical value before any of the sets above see them.
        private static readonly Dictionary<string, string> NetworkAliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "", "tcp" }, { "tcp", "tcp" }, { "raw", "tcp" }, { "none", "tcp" },
            { "ws", "ws" }, { "websocket", "ws" },
            { "h2", "http" }, { "h2c", "http" }, { "http", "http" },
            { "grpc", "grpc" }, { "gun", "grpc" },
            { "quic", "quic" }, { "kcp", "kcp" }, { "mkcp", "kcp" },
            { "httpupgrade", "httpupgrade" }, { "xhttp", "xhttp" }, { "splithttp", "xhttp" },
            { "ds", "domainsocket" }, { "domainsocket", "domainsocket" },
        };

        /// <summary>
        /// xtls is recognized as a token but is not in SupportedSecurities, so UnsupportedReason
        /// reports "security" for it.
        /// </summary>
        private static readonly Dictionary<string, string> SecurityAliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "", "none" }, { "none", "none" }, { "tls", "tls" }, { "reality", "reality" }, { "xtls", "xtls" },
        };

        /// <summary>Canonical network for a raw type=/net= token, or the lowercased token if unrecognized.</summary>
        public static string NormalizeNetwork(string raw)
        {
            // An absent type= means tcp through the "" alias. Recognized but unrealizable values
            // such as httpupgrade and xhttp, and unknown tokens like "foo", both fail later with
            // "network".
            var key = (raw ?? string.Empty).Trim().ToLowerInvariant();
            return NetworkAliases.TryGetValue(key, out var canonical) ? canonical : key;
        }

        /// <summary>Canonical security for a raw security=/tls= token, or the lowercased token if unrecognized.</summary>
        public static string NormalizeSecurity(string raw)
        {
            var key = (raw ?? string.Empty).Trim().ToLowerInvariant();
            return SecurityAliases.TryGetValue(key, out var canonical) ? canonical : key;
        }

        /// <summary>
        /// Why a canonical transport + security pair is outside the outbound generator's ability, or
        /// null when it can realize it — the FIRST failing axis, network then security then the
        /// REALITY-specific combination.
        /// </summary>
        public static string UnsupportedReason(string network, string security)
        {
            // The order fixes which reason is reported. ("quic", "xtls") gives "security", and
            // ("ws", "reality") gives "reality_transport". A null network or security fails its
            // own axis instead of throwing.
            if (!SupportedNetworkSet.Contains(network ?? string.Empty)) return "network";
            if (!SupportedSecuritySet.Contains(security ?? string.Empty)) return "security";
            if (string.Equals(security, "reality", StringComparison.Ordinal) && !RealityNetworks.Contains(network))
                return "reality_transport";
            return null;
        }

        /// <summary>The lowercased scheme of a link, or null when the line is malformed or carries no
        /// scheme at all.</summary>
        public static string SchemeOf(string raw)
        {
            var text = (raw ?? string.Empty).Trim();
            int schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
            // A value of -1 means there is no "://". A value of 0 means "://" with nothing before
            // it. Both give null.
            if (schemeEnd <= 0) return null;
            var scheme = text.Substring(0, schemeEnd).ToLowerInvariant();
            return IsSchemeName(scheme) ? scheme : null;
        }

        // RFC 3986 scheme syntax: a letter followed by letters, digits, '+', '-' or '.'.
        private static bool IsSchemeName(string scheme)
        {
            // Only a-z is checked because the scheme was lowercased first. Any other first
            // character, including non-ASCII letters, fails.
            if (scheme.Length == 0 || scheme[0] < 'a' || scheme[0] > 'z') return false;
            foreach (var c in scheme)
            {
                bool allowed = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '+' || c == '.' || c == '-';
                if (!allowed) return false;
            }
            return true;
        }

        /// <summary>
        /// The proxy scheme a line carries when it is one this runner does NOT serve, or null: ssr,
        /// hysteria, wireguard, warp, socks, snell, juicity, mieru. Anything else falls through to the
        /// strict parse and its exact per-protocol verdict.
        /// </summary>
        public static string ForeignSchemeOf(string raw)
        {
            var scheme = SchemeOf(raw);
            if (scheme == null || string.Equals(scheme, ProtocolVless, StringComparison.Ordinal)) return null;
            return ForeignSchemes.Contains(scheme) ? scheme : null;
        }

        /// <summary>True when the line carries the vless:// scheme at all (case-insensitive).</summary>
        public static bool HasScheme(string raw) =>
            !string.IsNullOrEmpty(raw) && raw.Trim().StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

        public static bool TryParse(string link, out VlessLink result)
        {
            try
            {
                result = Parse(link);
                return true;
            }
            catch (FormatException)
            {
                result = null;
                return false;
            }
        }

        public static VlessLink Parse(string link)
        {
            if (string.IsNullOrEmpty(link)) throw new FormatException("Empty link");
            var trimmed = link.Trim();
            if (!trimmed.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Not a vless:// link");

            var remark = string.Empty;
            // The fragment is cut at the first '#' before the Uri is built, so a '#' inside the
            // query also ends the URI there.
            int hashIndex = trimmed.IndexOf('#');
            if (hashIndex >= 0)
            {
                remark = Uri.UnescapeDataString(trimmed.Substring(hashIndex + 1));
                trimmed = trimmed.Substring(0, hashIndex);
            }

            Uri uri;
            // UriFormatException is already a FormatException. Wrapping it only adds the vless
            // context to the message, and TryParse still catches it.
            try { uri = new Uri(trimmed); }
            catch (UriFormatException ex) { throw new FormatException("Malformed vless link: " + ex.Message); }

            if (string.IsNullOrEmpty(uri.UserInfo))
                throw new FormatException("Missing UUID (userinfo) in vless link");
            if (string.IsNullOrEmpty(uri.Host))
                throw new FormatException("Missing host in vless link");
            // Uri has no default port for this scheme, so an absent port reads as -1 and is
            // rejected.
            if (uri.Port <= 0)
                throw new FormatException("Missing port in vless link");

            var query = ParseQueryString(uri.Query);
            var rawNetwork = Get(query, "type", string.Empty);
            var rawSecurity = Get(query, "security", string.Empty);

            // Normalize the wire tokens to the canonical transport/security values every downstream
            // consumer compares against. A combination outside the generator's ability is rejected
            // here, at the door, with the reason — nothing downstream sees it.
            var network = NormalizeNetwork(rawNetwork);
            var security = NormalizeSecurity(rawSecurity);
            var unsupportedReason = UnsupportedReason(network, security);
            // The transport is checked before the instance is built, so no VlessLink ever carries
            // an unrealizable network or security pair.
            if (unsupportedReason != null)
                throw new UnsupportedTransportException(network, security, unsupportedReason);

            var encryption = Get(query, "encryption", string.Empty);

            // Mode defaults to "gun" even for non-grpc transports. allowInsecure= shadows
            // insecure= whenever it is present, even when empty. AlterId stays 0 because it is a
            // VMess-only field.
            return new VlessLink
            {
                Protocol = ProtocolVless,
                Password = string.Empty,
                Method = string.Empty,
                VmessSecurity = string.Empty,
                RawLink = link.Trim(),
                Uuid = Uri.UnescapeDataString(uri.UserInfo),
                Host = uri.Host,
                Port = uri.Port,
                Remark = remark,
                Encryption = encryption.Length == 0 ? "none" : encryption,
                Security = security,
                RawSecurity = rawSecurity,
                Sni = Get(query, "sni", string.Empty),
                Fingerprint = Get(query, "fp", string.Empty),
                PublicKey = Get(query, "pbk", string.Empty),
                ShortId = Get(query, "sid", string.Empty),
                NetworkType = network,
                RawNetworkType = rawNetwork,
                ServiceName = Get(query, "serviceName", string.Empty),
                Mode = Get(query, "mode", "gun"),
                SpiderX = Get(query, "spx", string.Empty),
                Path = Get(query, "path", string.Empty),
                HostHeader = Get(query, "host", string.Empty),
                Alpn = SplitAlpn(Get(query, "alpn", string.Empty)),
                HeaderType = Get(query, "headerType", string.Empty),
                AllowInsecure = IsTruthy(Get(query, "allowInsecure", Get(query, "insecure", string.Empty))),
                Seed = Get(query, "seed", string.Empty),
                QuicSecurity = Get(query, "quicSecurity", string.Empty),
                QuicKey = Get(query, "key", string.Empty),
                RawFlow = Get(query, "flow", string.Empty),
            };
        }

        /// <summary>
        /// For example, "h2, http/1.1,," gives ["h2", "http/1.1"]. Empty input gives an empty
        /// read-only list, never null.
        /// </summary>
        private static IList<string> SplitAlpn(string raw)
        {
            var list = new List<string>();
            if (!string.IsNullOrEmpty(raw))
                foreach (var part in raw.Split(','))
                {
                    var token = part.Trim();
                    if (token.Length > 0) list.Add(token);
                }
            return new ReadOnlyCollection<string>(list);
        }

        // Shared-link encoding for the bool-ish fields: "1"/"true"/"yes" (case-insensitive) = on.
        private static bool IsTruthy(string raw)
        {
            // Null and anything not listed, such as "on" or "2", count as off.
            var v = (raw ?? string.Empty).Trim().ToLowerInvariant();
            return v == "1" || v == "true" || v == "yes";
        }

        /// <summary>
        /// Minimal query-string parser on purpose (no ASP.NET dependency): splits on the first '=', unescapes
        /// both sides, last value wins, keys are case-insensitive like HTTP query keys.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(string query)
        {
            // Case-insensitive keys mean "SNI=" and "sni=" land on the same entry.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return result;

            // uri.Query includes its leading '?'. Raw query text from the legacy ss tail does not,
            // so both shapes are accepted.
            foreach (var pair in (query[0] == '?' ? query.Substring(1) : query).Split('&'))
            {
                if (pair.Length == 0) continue;

                // The split is at the first '=' only, so values keep later '=' characters. For
                // example, "path=/a=b" gives "/a=b". A bare key gives an empty value.
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);

                // Unescaping happens after splitting, so an encoded %26 or %3D stays inside its
                // value. '+' is not turned into a space.
                key = Uri.UnescapeDataString(key);
                value = Uri.UnescapeDataString(value);

                // Pairs like "=x" are dropped. A duplicate key overwrites the earlier one, so
                // "sni=a&sni=b" gives "b".
                if (key.Length == 0) continue;
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// The fallback applies only when the key is absent. A present but empty value returns
        /// empty.
        /// </summary>
        private static string Get(Dictionary<string, string> query, string key, string fallback) =>
            query.TryGetValue(key, out var value) ? value : fallback;

        /// <summary>Schemes other engines serve that this runner's grammar does not carry.</summary>
        private static readonly HashSet<string> ForeignSchemes =
            new HashSet<string>(new[] { "ssr", "hysteria", "wireguard", "warp", "socks", "snell", "juicity", "mieru" },
                StringComparer.Ordinal);

        /// <summary>
        /// The transport ceiling per protocol: VLESS keeps its own gate; shadowsocks has no stream, so
        /// nothing is refused; VMess and trojan realize tcp/ws/http/grpc under the shared security gate.
        /// </summary>
        public static string TransportCeilingReason(string protocol, string network, string security)
        {
            // An empty protocol is treated as vless, matching the Protocol setter's fallback.
            if (string.IsNullOrEmpty(protocol) || string.Equals(protocol, ProtocolVless, StringComparison.Ordinal))
                return UnsupportedReason(network, security);
            // Shadowsocks has no stream layer, so the network and security arguments are ignored
            // entirely.
            if (string.Equals(protocol, ProtocolShadowsocks, StringComparison.Ordinal)) return null;
            // quic and kcp pass the shared gate but not this one, so vmess or trojan over them
            // reports "network". Any other protocol name also goes through this path.
            if (!V2rayProtocolNetworks.Contains(network ?? string.Empty))
                return "network";
            return UnsupportedReason(network, security);
        }

        private static readonly HashSet<string> V2rayProtocolNetworks =
            new HashSet<string>(new[] { "tcp", "ws", "http", "grpc" }, StringComparer.Ordinal);

        // The grammar-agnostic fields start blank; each protocol parser fills the ones it carries.
        private static VlessLink Blank(string protocol, string rawLink) =>
            new VlessLink
            {
                Protocol = protocol, RawLink = (rawLink ?? string.Empty).Trim(),
                Uuid = string.Empty, Password = string.Empty, Method = string.Empty, VmessSecurity = string.Empty,
                Host = string.Empty, Remark = string.Empty, Encryption = "none",
                Security = "none", RawSecurity = string.Empty, Sni = string.Empty,
                Fingerprint = string.Empty, PublicKey = string.Empty, ShortId = string.Empty,
                NetworkType = "tcp", RawNetworkType = string.Empty, ServiceName = string.Empty, Mode = "gun",
                SpiderX = string.Empty, Path = string.Empty, HostHeader = string.Empty,
                Alpn = new ReadOnlyCollection<string>(new List<string>()), HeaderType = string.Empty,
                Seed = string.Empty, QuicSecurity = string.Empty, QuicKey = string.Empty, RawFlow = string.Empty,
            };

        /// <summary>
        /// Unlike the VLESS path, the exception here carries the protocol name as well.
        /// </summary>
        private static void RequireTransport(string protocol, string network, string security)
        {
            var reason = TransportCeilingReason(protocol, network, security);
            if (reason != null)
                throw new UnsupportedTransportException(protocol, network, security, reason);
        }

        // ---- vmess:// — one base64 of a v2rayN v2 JSON object; network/TLS names map into the canonical vocabulary. ----

        internal static VlessLink ParseVmess(string link)
        {
            // This assumes a non-empty link containing "://", as ProxyLinks.Parse ensures before
            // dispatch. Without it, IndexOf returns -1 and the payload would start two characters
            // in.
            var trimmed = link.Trim();
            var payload = trimmed.Substring(trimmed.IndexOf("://", StringComparison.Ordinal) + 3);
            int hashIndex = payload.IndexOf('#');
            // The URI fragment is discarded; the remark comes from the JSON "ps" field.
            if (hashIndex >= 0) payload = payload.Substring(0, hashIndex);

            var decoded = DecodeBase64Loose(payload);
            if (decoded == null) throw new FormatException("vmess: payload is not base64");

            Dictionary<string, object> obj;
            // Any failure from the JSON parse becomes a FormatException, so TryParse reports false
            // instead of throwing.
            try { obj = Json.ParseObject(decoded.Trim()); }
            catch (Exception) { throw new FormatException("vmess: payload is not a JSON object"); }

            var host = VmessField(obj, "add");
            if (host.Length == 0) throw new FormatException("vmess: empty host");
            int port = ParsePort(VmessField(obj, "port"), ProtocolVmess);

            var id = VmessField(obj, "id");
            if (id.Length == 0) throw new FormatException("vmess: empty id");
            var aidText = VmessField(obj, "aid");
            int alterId;
            // A missing aid means 0. NumberStyles.None rejects signs, and an overflowing value
            // fails TryParse; both give "invalid aid".
            if (aidText.Length == 0) alterId = 0;
            else if (!int.TryParse(aidText, NumberStyles.None, CultureInfo.InvariantCulture, out alterId))
                throw new FormatException("vmess: invalid aid");

            var rawNetwork = VmessField(obj, "net");
            var network = NormalizeNetwork(rawNetwork);
            var rawTls = VmessField(obj, "tls");
            var security = NormalizeSecurity(rawTls);
            RequireTransport(ProtocolVmess, network, security);

            var type = VmessField(obj, "type");
            var path = VmessField(obj, "path");
            // The cipher is lowercased and an empty value is stored as "auto", so VmessSecurity is
            // never empty for vmess.
            var scy = VmessField(obj, "scy").ToLowerInvariant();

            // For grpc, "path" holds the serviceName and "type" holds the mode. For example,
            // net=grpc, path=svc, type=multi gives ServiceName "svc", Mode "multi" and an empty
            // Path.
            var grpc = string.Equals(network, "grpc", StringComparison.Ordinal);
            var r = Blank(ProtocolVmess, link);
            r.Uuid = id; r.Host = host; r.Port = port;
            r.AlterId = alterId; r.VmessSecurity = scy.Length == 0 ? "auto" : scy;
            r.Security = security; r.RawSecurity = rawTls;
            r.NetworkType = network; r.RawNetworkType = rawNetwork;
            r.Sni = VmessField(obj, "sni");
            r.Fingerprint = VmessField(obj, "fp");
            r.PublicKey = VmessField(obj, "pbk");
            r.ShortId = VmessField(obj, "sid");
            r.SpiderX = VmessField(obj, "spx");
            // v2rayN's de-facto extension: the 'type' slot of a grpc server picks gun/multi.
            r.ServiceName = grpc ? path : string.Empty;
            r.Mode = grpc && type.Length > 0 ? type : "gun";
            r.Path = grpc ? string.Empty : path;
            r.HostHeader = VmessField(obj, "host");
            r.Alpn = SplitAlpn(VmessField(obj, "alpn"));
            // Outside tcp, "type" is either the grpc mode or unused, so it is not recorded as a
            // header type.
            r.HeaderType = string.Equals(network, "tcp", StringComparison.Ordinal) ? type : string.Empty;
            // Either key being truthy turns this on. This differs from the URI forms, where
            // allowInsecure= shadows insecure=.
            r.AllowInsecure = IsTruthy(VmessField(obj, "allowInsecure")) || IsTruthy(VmessField(obj, "insecure"));
            r.Remark = VmessField(obj, "ps");
            return r;
        }

        // Absent or null fields normalize to empty text; every value is trimmed.
        private static string VmessField(Dictionary<string, object> obj, string key) =>
            (Json.GetScalarString(obj, key) ?? string.Empty).Trim();

        // -------------------------------------------------------------------- trojan:// (password@host:port)

        internal static VlessLink ParseTrojan(string link)
        {
            string remark;
            var uri = ParseAuthorityLink(link, ProtocolTrojan, out remark);
            // The whole userinfo becomes the password, so a ':' inside it is kept as part of the
            // password.
            if (string.IsNullOrEmpty(uri.UserInfo))
                throw new FormatException("trojan: missing password");

            var query = ParseQueryString(uri.Query);
            var rawNetwork = Get(query, "type", string.Empty);
            var network = NormalizeNetwork(rawNetwork);
            // TLS is the protocol's default; an explicit security= overrides it.
            var rawSecurity = Get(query, "security", string.Empty);
            // A blank or whitespace-only security= still means tls. An explicit "none" gives
            // plaintext trojan.
            var security = rawSecurity.Trim().Length == 0 ? "tls" : NormalizeSecurity(rawSecurity);
            // The check runs before the instance is built, so an unrealizable combination never
            // yields a result.
            RequireTransport(ProtocolTrojan, network, security);

            var r = Blank(ProtocolTrojan, link);
            r.Password = Uri.UnescapeDataString(uri.UserInfo);
            r.Host = uri.Host; r.Port = uri.Port; r.Remark = remark;
            r.Security = security; r.RawSecurity = rawSecurity;
            r.NetworkType = network; r.RawNetworkType = rawNetwork;
            // peer= is trojan's historical alias of sni=; sni= leads when both ride the link.
            r.Sni = Get(query, "sni", Get(query, "peer", string.Empty));
            r.Fingerprint = Get(query, "fp", string.Empty);
            r.PublicKey = Get(query, "pbk", string.Empty);
            r.ShortId = Get(query, "sid", string.Empty);
            r.SpiderX = Get(query, "spx", string.Empty);
            r.ServiceName = Get(query, "serviceName", string.Empty);
            r.Mode = Get(query, "mode", "gun");
            r.Path = Get(query, "path", string.Empty);
            r.HostHeader = Get(query, "host", string.Empty);
            r.Alpn = SplitAlpn(Get(query, "alpn", string.Empty));
            r.HeaderType = Get(query, "headerType", string.Empty);
            r.AllowInsecure = IsTruthy(Get(query, "allowInsecure", Get(query, "insecure", string.Empty)));
            r.RawFlow = Get(query, "flow", string.Empty);
            return r;
        }

        // ----------------------------------------- ss://: SIP002 (userinfo@host:port[/?#]) + legacy whole-payload base64.

        internal static VlessLink ParseShadowsocks(string link)
        {
            var trimmed = link.Trim();
            // The same precondition applies as in ParseVmess: the link must contain "://".
            var payload = trimmed.Substring(trimmed.IndexOf("://", StringComparison.Ordinal) + 3);

            int hashIndex = payload.IndexOf('#');
            // The remark is cut at the first '#'. A malformed escape keeps the raw text instead of
            // failing the link.
            var remark = hashIndex >= 0 ? UnescapeLenient(payload.Substring(hashIndex + 1)) : string.Empty;
            var body = hashIndex >= 0 ? payload.Substring(0, hashIndex) : payload;

            string credentials;
            string host;
            int port;
            Dictionary<string, string> query;
            // '@' is not in either base64 alphabet, so its presence means the SIP002 shape and its
            // absence means the legacy whole-payload shape.
            if (body.IndexOf('@') >= 0)
            {
                string ssRemark;
                // The scheme is restored because body starts after "://". The fragment was already
                // removed, so ssRemark is always empty.
                var uri = ParseAuthorityLink("ss://" + body, ProtocolShadowsocks, out ssRemark);
                if (string.IsNullOrEmpty(uri.UserInfo)) throw new FormatException("ss: missing userinfo");
                // SIP002 userinfo is either the plain "method:password" or its base64 (standard or url-safe,
                // padding optional); anything that doesn't yield method:password is rejected.
                var token = Uri.UnescapeDataString(uri.UserInfo);
                // ':' is not in the base64 alphabet either. For example, "aes-256-gcm:pw" is taken
                // as written, and anything without a ':' is decoded as base64.
                if (token.IndexOf(':') >= 0) credentials = token;
                else
                {
                    var maybeCredentials = DecodeBase64Loose(token);
                    if (maybeCredentials == null || maybeCredentials.IndexOf(':') < 0)
                        throw new FormatException("ss: userinfo is not method:password");
                    credentials = maybeCredentials;
                }
                host = uri.Host; port = uri.Port;
                query = ParseQueryString(uri.Query);
            }
            else
            {
                // Legacy whole-link base64 — method:password@host:port, with an optional query tail.
                var encoded = body; string legacyQuery = string.Empty;
                // The query tail is split at the first '?', and then trailing '/' is dropped. For
                // example, "QUJD/?plugin=x" encodes as "QUJD" with query "plugin=x".
                int queryIndex = encoded.IndexOf('?');
                if (queryIndex >= 0) { legacyQuery = encoded.Substring(queryIndex + 1); encoded = encoded.Substring(0, queryIndex); }
                encoded = encoded.TrimEnd('/');
                var decoded = DecodeBase64Loose(encoded);
                // The last '@' is used so the password may contain '@' and the host part may not.
                // A value of 0 rejects empty credentials, and a failed decode gives -1.
                int at = decoded == null ? -1 : decoded.LastIndexOf('@');
                if (at <= 0) throw new FormatException("ss: payload is not base64 of method:password@host:port");
                credentials = decoded.Substring(0, at);
                SplitHostPort(decoded.Substring(at + 1).Trim(), out host, out port);
                query = ParseQueryString(legacyQuery);
            }

            // The split is at the first ':', so an empty method is rejected. The password may
            // contain ':' or be empty.
            int colon = credentials.IndexOf(':');
            if (colon <= 0) throw new FormatException("ss: missing method");

            // Any plugin is rejected as an unsupported transport, never silently generated as a bare
            // shadowsocks line.
            if (Get(query, "plugin", string.Empty).Trim().Length > 0)
                throw new UnsupportedTransportException(ProtocolShadowsocks, string.Empty, string.Empty, "plugin");

            var r = Blank(ProtocolShadowsocks, link);
            // The method is lowercased and trimmed for matching, while the password is kept
            // byte-for-byte.
            r.Method = credentials.Substring(0, colon).Trim().ToLowerInvariant();
            r.Password = credentials.Substring(colon + 1);
            r.Host = host; r.Port = port; r.Remark = remark;
            return r;
        }

        /// <summary>The scheme-authority parse shared by trojan:// and the SIP002 shaped ss:// links.</summary>
        private static Uri ParseAuthorityLink(string link, string scheme, out string remark)
        {
            var trimmed = link.Trim();
            remark = string.Empty;
            int hashIndex = trimmed.IndexOf('#');
            // A bad escape in the remark keeps the raw text rather than rejecting the link.
            if (hashIndex >= 0) { remark = UnescapeLenient(trimmed.Substring(hashIndex + 1)); trimmed = trimmed.Substring(0, hashIndex); }

            Uri uri;
            try { uri = new Uri(trimmed); }
            catch (UriFormatException ex) { throw new FormatException("Malformed " + scheme + " link: " + ex.Message); }
            if (string.IsNullOrEmpty(uri.Host)) throw new FormatException("Missing host in " + scheme + " link");
            // Neither trojan nor ss has a default port known to Uri, so an absent port reads as -1
            // and is rejected here.
            if (uri.Port <= 0) throw new FormatException("Missing port in " + scheme + " link");
            return uri;
        }

        private static int ParsePort(string text, string scheme)
        {
            int port;
            // NumberStyles.None plus the range check rejects "+443", "443.0", "0" and "70000".
            // Whitespace is trimmed first.
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port <= 0 || port > 65535) throw new FormatException(scheme + ": invalid port");
            return port;
        }

        private static void SplitHostPort(string text, out string host, out int port)
        {
            var t = text ?? string.Empty;
            int colon;
            // A bracketed IPv6 host keeps its brackets, the same way Uri.Host returns them. For
            // example, "[::1]:8388" gives host "[::1]" and port 8388.
            if (t.StartsWith("[", StringComparison.Ordinal))
            {
                int close = t.IndexOf(']');
                if (close < 0 || close + 1 >= t.Length || t[close + 1] != ':') throw new FormatException("ss: bad address");
                colon = close + 1;
            }
            else colon = t.LastIndexOf(':');
            // Rejects both a missing colon (-1) and a leading one, as in ":8388".
            if (colon <= 0) throw new FormatException("ss: missing port");
            host = t.Substring(0, colon).Trim();
            if (host.Length == 0) throw new FormatException("ss: empty host");
            port = ParsePort(t.Substring(colon + 1), ProtocolShadowsocks);
        }

        /// <summary>Accepts both standard and url-safe base64, padded or not (strict UTF-8).</summary>
        private static string DecodeBase64Loose(string text)
        {
            // Blank input returns null, the same signal callers use for "not base64".
            var trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0) return null;
            var normalized = new StringBuilder(trimmed.Length + 3);
            foreach (var c in trimmed)
            {
                // Url-safe '-' and '_' are mapped to '+' and '/', so both alphabets decode alike.
                // Any other character, including inner whitespace, rejects the whole input.
                if (c == '-') normalized.Append('+');
                else if (c == '_') normalized.Append('/');
                else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=') normalized.Append(c);
                else return null; // foreign bytes: the link is not base64 at all
            }
            // All trailing '=' are stripped and padding is rebuilt from the length. "YQ" becomes
            // "YQ==", and "YWI" becomes "YWI=". A remainder of 1 is never valid base64.
            var body = normalized.ToString().TrimEnd('=');
            switch (body.Length % 4)
            {
                case 0: break;
                case 2: body += "=="; break;
                case 3: body += "="; break;
                default: return null;
            }
            // The decoder throws on invalid UTF-8 with an ArgumentException subclass. That, like
            // bad base64, comes back as null instead of escaping.
            try { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(body)); }
            catch (FormatException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>Lenient percent-decode for remarks a legacy link may ship raw.</summary>
        private static string UnescapeLenient(string text)
        {
            // Any failure returns the text undecoded, and null becomes empty, so a remark never
            // fails a link.
            try { return Uri.UnescapeDataString(text ?? string.Empty); }
            catch (Exception) { return text ?? string.Empty; }
        }
    }
}
