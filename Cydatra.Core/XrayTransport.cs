/*
 * Checks whether a parsed proxy link can be turned into an outbound and derives normalized
 * transport values from it. UnsupportedReason is the central check: it returns null for a
 * supported link, or a short reason code from the first check that fails. Supports and
 * SelectBuildable wrap it, and SelectBuildable splits a list into buildable links and unique
 * "label:reason" entries. The remaining public helpers return an empty string, an empty list or a
 * default rather than null. The only shared state is a set of static readonly lookup tables, and
 * no method writes to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cydatra.Core {
    public static class XrayTransport {
        /// <summary>
        /// The only non-empty value FlowFor can return; a link's raw flow is compared against it
        /// ignoring case and surrounding whitespace.
        /// </summary>
        public const string VisionFlow = "xtls-rprx-vision";

        /// <summary>
        /// Protocol matching is case-sensitive, so "VLESS" falls to "protocol". A null link gives
        /// "null". Shadowsocks ("ss") is judged only by ShadowsocksReason and skips every transport
        /// and security check below.
        /// </summary>
        public static string UnsupportedReason(VlessLink link) {
            if (link == null) {
                return "null";
            }
            switch (link.Protocol) {
                case "vless":
                case "vmess":
                case "trojan":
                    break;
                case "ss":
                    return ShadowsocksReason(link);
                default:
                    return "protocol";
            }
            // The ?? chain stops at the first non-null code, so this order decides which reason is
            // reported when several checks fail. For example, a vmess link with a bad id and a bad
            // reality fingerprint reports the ceiling reason if there is one, otherwise
            // "vmess_uuid".
            return VlessLink.TransportCeilingReason(link.Protocol, link.NetworkType, link.Security)
                ?? ProtocolReason(link)
                ?? SecurityReason(link)
                ?? TransportReason(link);
        }

        /// <summary>
        /// Trims and lowercases VmessSecurity before the lookup, so " AES-128-GCM " becomes
        /// "aes-128-gcm". A null link, a null field or any value outside VmessSecurities yields
        /// "auto".
        /// </summary>
        public static string VmessSecurityFor(VlessLink link) {
            string security = link == null ? string.Empty : (link.VmessSecurity ?? string.Empty).Trim().ToLowerInvariant();
            return VmessSecurities.Contains(security) ? security : "auto";
        }

        /// <summary>
        /// Only vmess needs a well-formed id and only trojan needs a password here; vless always
        /// passes this step.
        /// </summary>
        private static string ProtocolReason(VlessLink link) {
            if (string.Equals(link.Protocol, "vmess", StringComparison.Ordinal)) {
                return IsXrayUuid(link.Uuid) ? null : "vmess_uuid";
            }
            if (string.Equals(link.Protocol, "trojan", StringComparison.Ordinal)) {
                return string.IsNullOrEmpty(link.Password) ? "trojan_password" : null;
            }
            return null;
        }

        /// <summary>
        /// Accepts two shapes. Strings of 30 UTF-8 bytes or fewer pass with any content. Strings of
        /// 32 to 36 bytes must begin with hex groups of 8, 4, 4, 4 and 12 digits, each optionally
        /// preceded by one hyphen. Any other length fails.
        /// </summary>
        public static bool IsXrayUuid(string id) {
            if (string.IsNullOrEmpty(id)) {
                return false;
            }
            int byteCount = Encoding.UTF8.GetByteCount(id);
            if (byteCount < 32 || byteCount > 36) {
                // Reached for fewer than 32 or more than 36 bytes: 30 bytes gives true, while 31
                // or 40 bytes give false.
                return byteCount <= 30;
            }
            // Bounds are checked against the char length, not the byte count, so multi-byte
            // characters cannot push the index past the string. Both 32 bare hex digits and the
            // 36-char hyphenated form pass.
            int position = 0;
            foreach (int groupLength in new[] { 8, 4, 4, 4, 12 }) {
                if (position < id.Length && id[position] == '-') {
                    position++;
                }
                if (position + groupLength > id.Length) {
                    return false;
                }
                for (int i = 0; i < groupLength; i++) {
                    if (!IsHexDigit(id[position + i])) {
                        return false;
                    }
                }
                position += groupLength;
            }
            return true;
        }

        /// <summary>
        /// Needs a password first. A null method is treated as empty, which matches neither table
        /// and so gives "ss_method". For the 2022 methods, the password is split on ':' and every
        /// key must decode to at least the table's byte count. The chacha20 variant also allows
        /// only a single key. Other methods must appear in ShadowsocksAeadMethods exactly as
        /// written, with matching case.
        /// </summary>
        private static string ShadowsocksReason(VlessLink link) {
            string method = link.Method ?? string.Empty;
            if (string.IsNullOrEmpty(link.Password)) {
                return "ss_password";
            }
            int keyBytes;
            if (Shadowsocks2022KeyBytes.TryGetValue(method, out keyBytes)) {
                string[] keys = link.Password.Split(':');
                if (keys.Length > 1 && string.Equals(method, "2022-blake3-chacha20-poly1305", StringComparison.Ordinal)) {
                    return "ss_key";
                }
                foreach (string key in keys) {
                    // StrictBase64Length returns -1 on any failure, which is always below the
                    // minimum. For example, a 24-char key decoding to 16 bytes satisfies aes-128
                    // but not aes-256.
                    if (StrictBase64Length(key) < keyBytes) {
                        return "ss_key";
                    }
                }
                return null;
            }
            return ShadowsocksAeadMethods.Contains(method) ? null : "ss_method";
        }

        /// <summary>
        /// Returns the decoded byte length, or -1 for empty input, a length not divisible by 4, or
        /// any character outside the standard base64 alphabet. That alphabet excludes URL-safe '-'
        /// and '_' and any whitespace. It also returns -1 when Convert rejects the text, for
        /// example '=' in the middle. A 44-char value ending in one '=' decodes to 32 bytes.
        /// </summary>
        private static int StrictBase64Length(string value) {
            if (string.IsNullOrEmpty(value) || value.Length % 4 != 0) {
                return -1;
            }
            foreach (char c in value) {
                bool allowed = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '+' || c == '/' || c == '=';
                if (!allowed) {
                    return -1;
                }
            }
            try {
                return Convert.FromBase64String(value).Length;
            } catch (FormatException) {
                return -1;
            }
        }

        public static bool Supports(VlessLink link) {
            return UnsupportedReason(link) == null;
        }

        /// <summary>
        /// A null list gives two empty lists, and a null entry is recorded as "?/?:null". Duplicate
        /// label:reason pairs are kept once, in first-seen order, using a linear List.Contains
        /// check per entry.
        /// </summary>
        public static BuildableLinkSet SelectBuildable(IList<VlessLink> links) {
            var buildable = new List<VlessLink>();
            var skipped = new List<string>();
            if (links != null) {
                foreach (VlessLink link in links) {
                    string reason = UnsupportedReason(link);
                    if (reason == null) {
                        buildable.Add(link);
                        continue;
                    }
                    string entry = (link == null ? "?/?" : link.TransportLabel) + ":" + reason;
                    if (!skipped.Contains(entry)) {
                        skipped.Add(entry);
                    }
                }
            }
            return new BuildableLinkSet(buildable, skipped);
        }

        /// <summary>
        /// Keeps the vision flow only when all of these hold: the link is vless, the raw flow
        /// matches VisionFlow, the network is exactly "tcp", and security is "reality" or "tls". In
        /// any other case the flow is dropped to an empty string, while the link itself stays
        /// buildable.
        /// </summary>
        public static string FlowFor(VlessLink link) {
            if (link == null || !link.IsVless) {
                return string.Empty;
            }
            if (!string.Equals((link.RawFlow ?? string.Empty).Trim(), VisionFlow, StringComparison.OrdinalIgnoreCase)) {
                return string.Empty;
            }
            if (!string.Equals(link.NetworkType, "tcp", StringComparison.Ordinal)) {
                return string.Empty;
            }
            bool securedTransport = string.Equals(link.Security, "reality", StringComparison.Ordinal)
                || string.Equals(link.Security, "tls", StringComparison.Ordinal);
            return securedTransport ? VisionFlow : string.Empty;
        }

        /// <summary>
        /// Precedence is Sni, then the first HostHeader entry, then Host unless it looks like an IP
        /// literal. HttpHost uses the same sources but puts HostHeader first. With Sni "a.example"
        /// and HostHeader "b.example,c.example", WireName is "a.example" and HttpHost is
        /// "b.example".
        /// </summary>
        public static string WireName(VlessLink link) {
            if (link == null) {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(link.Sni)) {
                return link.Sni;
            }
            if (!string.IsNullOrEmpty(link.HostHeader)) {
                return FirstHost(link.HostHeader);
            }
            return IsIpLiteral(link.Host) ? string.Empty : link.Host;
        }

        public static string HttpHost(VlessLink link) {
            if (link == null) {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(link.HostHeader)) {
                return FirstHost(link.HostHeader);
            }
            if (!string.IsNullOrEmpty(link.Sni)) {
                return link.Sni;
            }
            return IsIpLiteral(link.Host) ? string.Empty : link.Host;
        }

        /// <summary>
        /// Splits HostHeader on commas, trimming entries and dropping blanks. The HttpHost fallback
        /// only adds something when HostHeader is null or empty. A header made only of commas and
        /// spaces gives an empty list, because HttpHost then returns its empty first part.
        /// </summary>
        public static IList<string> HttpHosts(VlessLink link) {
            var hosts = new List<string>();
            if (link != null && !string.IsNullOrEmpty(link.HostHeader)) {
                foreach (string part in link.HostHeader.Split(',')) {
                    string host = part.Trim();
                    if (host.Length > 0) {
                        hosts.Add(host);
                    }
                }
            }
            if (hosts.Count == 0) {
                string fallback = HttpHost(link);
                if (!string.IsNullOrEmpty(fallback)) {
                    hosts.Add(fallback);
                }
            }
            return hosts;
        }

        /// <summary>
        /// Maps "none" to an empty string, so an absent header type and "none" are treated alike by
        /// TransportReason.
        /// </summary>
        public static string HeaderType(VlessLink link) {
            string raw = link != null ? (link.HeaderType ?? string.Empty) : string.Empty;
            string headerType = raw.Trim().ToLowerInvariant();
            return headerType == "none" ? string.Empty : headerType;
        }

        /// <summary>
        /// Reality requires a fingerprint from KnownFingerprints other than hellogolang, a 43-char
        /// URL-safe public key, an optional short id, and a SpiderX that is empty or starts with
        /// '/'. The set lookup uses the untrimmed value, so " chrome" fails. TLS checks the
        /// fingerprint only when one is given, and other security values pass.
        /// </summary>
        private static string SecurityReason(VlessLink link) {
            if (string.Equals(link.Security, "reality", StringComparison.Ordinal)) {
                if (string.IsNullOrEmpty(link.Fingerprint)
                    || !KnownFingerprints.Contains(link.Fingerprint)
                    || string.Equals(link.Fingerprint.Trim(), "hellogolang", StringComparison.OrdinalIgnoreCase)) {
                    return "reality_fingerprint";
                }
                if (!IsBase64Url32(link.PublicKey)) {
                    return "reality_public_key";
                }
                if (!IsShortIdHex(link.ShortId)) {
                    return "reality_short_id";
                }
                if (!string.IsNullOrEmpty(link.SpiderX) && link.SpiderX[0] != '/') {
                    return "reality_spider_x";
                }
                return null;
            }
            if (string.Equals(link.Security, "tls", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(link.Fingerprint)
                && !KnownFingerprints.Contains(link.Fingerprint)) {
                return "tls_fingerprint";
            }
            return null;
        }

        /// <summary>
        /// Network types other than tcp, kcp, quic and http pass. Quic reuses the kcp header set
        /// and reports "header_kcp". Http is rejected only when security is exactly "none", so an
        /// empty security string passes.
        /// </summary>
        private static string TransportReason(VlessLink link) {
            string headerType = HeaderType(link);
            switch (link.NetworkType) {
                case "tcp":
                    if (headerType.Length != 0 && !TcpHeaderTypes.Contains(headerType)) {
                        return "header_tcp";
                    }
                    return null;
                case "kcp":
                    if (headerType.Length != 0 && !KcpHeaderTypes.Contains(headerType)) {
                        return "header_kcp";
                    }
                    return null;
                case "quic": {
                    if (headerType.Length != 0 && !KcpHeaderTypes.Contains(headerType)) {
                        return "header_kcp";
                    }
                    string quicSecurity = (link.QuicSecurity ?? string.Empty).Trim();
                    if (quicSecurity.Length != 0 && !QuicSecurities.Contains(quicSecurity)) {
                        return "quic_security";
                    }
                    return null;
                }
                case "http":
                    return string.Equals(link.Security, "none", StringComparison.Ordinal) ? "h2_needs_tls" : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the trimmed text before the first comma: "a, b" gives "a", and ",b" gives "".
        /// </summary>
        private static string FirstHost(string raw) {
            int comma = raw.IndexOf(',');
            return (comma < 0 ? raw : raw.Substring(0, comma)).Trim();
        }

        public static bool IsIpLiteral(string host) {
            if (string.IsNullOrEmpty(host)) {
                return false;
            }
            if (host.IndexOf(':') >= 0) {
                return true;
            }
            int dots = 0;
            foreach (char c in host) {
                if (c == '.') {
                    dots++;
                } else if (c < '0' || c > '9') {
                    return false;
                }
            }
            return dots == 3;
        }

        /// <summary>
        /// 32 bytes in unpadded base64url take ceil(256/6) = 43 characters. Only the length and
        /// alphabet are checked; the value is not decoded.
        /// </summary>
        private static bool IsBase64Url32(string value) {
            if (string.IsNullOrEmpty(value) || value.Length != 43) {
                return false;
            }
            foreach (char c in value) {
                bool allowed = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_';
                if (!allowed) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Empty is accepted. Otherwise the short id must be an even number of hex digits, at most
        /// 16, so "ab" passes while "abc" and 18 digits fail.
        /// </summary>
        private static bool IsShortIdHex(string value) {
            if (string.IsNullOrEmpty(value)) {
                return true;
            }
            if (value.Length > 16 || value.Length % 2 != 0) {
                return false;
            }
            foreach (char c in value) {
                if (!IsHexDigit(c)) {
                    return false;
                }
            }
            return true;
        }

        private static bool IsHexDigit(char c) {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        /// <summary>
        /// Compared case-insensitively. It contains hellogolang, which SecurityReason still refuses
        /// for reality but accepts for tls.
        /// </summary>
        private static readonly HashSet<string> KnownFingerprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "chrome", "firefox", "safari", "ios", "android", "edge", "360", "qq", "random", "randomized",
            "hellofirefox_99", "hellofirefox_102", "hellofirefox_105", "hellochrome_83", "hellochrome_87", "hellochrome_96",
            "hellochrome_100", "hellochrome_102", "hellochrome_106_shuffle", "helloios_13", "helloios_14", "helloedge_85",
            "helloedge_106", "hellosafari_16_0", "hello360_11_0", "helloqq_11_1", "hellogolang", "hellorandomized",
            "hellorandomizedalpn", "hellorandomizednoalpn", "hellofirefox_auto", "hellofirefox_55", "hellofirefox_56",
            "hellofirefox_63", "hellofirefox_65", "hellochrome_auto", "hellochrome_58", "hellochrome_62",
            "hellochrome_70", "hellochrome_72", "helloios_auto", "helloios_11_1", "helloios_12_1",
            "helloandroid_11_okhttp", "helloedge_auto", "hellosafari_auto", "hello360_auto", "hello360_7_5", "helloqq_auto",
        };

        private static readonly HashSet<string> TcpHeaderTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "none", "http" };
        private static readonly HashSet<string> KcpHeaderTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "none", "srtp", "utp", "wechat-video", "dtls", "wireguard", "dns",
        };
        /// <summary>
        /// Matched against the trimmed but not lowercased quic security, so the case-insensitive
        /// comparer is what lets "AES-128-GCM" pass.
        /// </summary>
        private static readonly HashSet<string> QuicSecurities = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "none", "aes-128-gcm", "chacha20-poly1305" };
        /// <summary>
        /// Ordinal and case-sensitive, unlike the header and quic sets, so "AES-128-GCM" is
        /// reported as "ss_method".
        /// </summary>
        private static readonly HashSet<string> ShadowsocksAeadMethods = new HashSet<string>(StringComparer.Ordinal) {
            "aes-128-gcm", "aead_aes_128_gcm", "aes-256-gcm", "aead_aes_256_gcm",
            "chacha20-poly1305", "aead_chacha20_poly1305", "chacha20-ietf-poly1305",
            "xchacha20-poly1305", "aead_xchacha20_poly1305", "xchacha20-ietf-poly1305",
        };
        /// <summary>
        /// Minimum decoded key length in bytes for each 2022 method, used for every colon-separated
        /// key.
        /// </summary>
        private static readonly Dictionary<string, int> Shadowsocks2022KeyBytes = new Dictionary<string, int>(StringComparer.Ordinal) {
            { "2022-blake3-aes-128-gcm", 16 },
            { "2022-blake3-aes-256-gcm", 32 },
            { "2022-blake3-chacha20-poly1305", 32 },
        };
        /// <summary>
        /// VmessSecurityFor lowercases before the lookup, so the ordinal comparer does not make
        /// case matter there.
        /// </summary>
        private static readonly HashSet<string> VmessSecurities = new HashSet<string>(StringComparer.Ordinal) {
            "aes-128-gcm", "chacha20-poly1305", "auto", "none", "zero",
        };
    }
}
