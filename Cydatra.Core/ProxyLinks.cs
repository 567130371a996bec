using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cydatra.Core
{
    /// <summary>
    /// The scheme-dispatching twin of VlessLink.Parse: one parse door for every shared-link protocol the
    /// outbound generator can realize — vless://, vmess://, trojan://, ss:// — each yielding the same
    /// normalized VlessLink, so the pipeline downstream is grammar-agnostic. VlessLink.Parse stays the
    /// VLESS-specific leg underneath.
    /// </summary>
    public static class ProxyLinks
    {
        /// <summary>Protocols the outbound generator can realize.</summary>
        public static readonly ICollection<string> SupportedProtocols = new ReadOnlyCollection<string>(new[]
        {
            VlessLink.ProtocolVless, VlessLink.ProtocolVmess, VlessLink.ProtocolTrojan, VlessLink.ProtocolShadowsocks,
        });

        private static readonly Dictionary<string, string> SchemeProtocols =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "vless", VlessLink.ProtocolVless }, { "vmess", VlessLink.ProtocolVmess },
                { "trojan", VlessLink.ProtocolTrojan }, { "ss", VlessLink.ProtocolShadowsocks },
            };

        // Schemes the grammar knows but the runner does NOT carry: they are REJECTED at the door with
        // their protocol name.
        public const string UnsupportedOnLegacy = "unsupported_on_legacy";
        /// <summary>
        /// Both spellings of hysteria2 report the same name, hy2, so callers see one protocol
        /// however the link is written.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyUnsupported =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "hysteria2", "hy2" }, { "hy2", "hy2" }, { "tuic", "tuic" }, { "anytls", "anytls" },
            };

        /// <summary>The protocol a line's scheme names, or null when it is not a scheme we dispatch.</summary>
        public static string ProtocolOf(string raw)
        {
            string protocol;
            var scheme = VlessLink.SchemeOf(raw);
            return scheme != null && SchemeProtocols.TryGetValue(scheme, out protocol) ? protocol : null;
        }

        /// <summary>The known protocol a line's scheme names when this runner does not serve it, or null.</summary>
        public static string UnsupportedOnLegacyProtocol(string raw)
        {
            string name;
            var scheme = VlessLink.SchemeOf(raw);
            return scheme != null && LegacyUnsupported.TryGetValue(scheme, out name) ? name : null;
        }

        public static VlessLink Parse(string link)
        {
            if (string.IsNullOrEmpty(link)) throw new FormatException("Empty link");
            // Checked before dispatch so a known but unserved scheme reports its protocol name and
            // the unsupported_on_legacy reason instead of the generic "Not a supported proxy
            // link".
            var legacyProtocol = UnsupportedOnLegacyProtocol(link);
            if (legacyProtocol != null)
                throw new UnsupportedTransportException(legacyProtocol, string.Empty, string.Empty, UnsupportedOnLegacy);
            switch (ProtocolOf(link))
            {
                case VlessLink.ProtocolVless: return VlessLink.Parse(link);
                case VlessLink.ProtocolVmess: return VlessLink.ParseVmess(link);
                case VlessLink.ProtocolTrojan: return VlessLink.ParseTrojan(link);
                case VlessLink.ProtocolShadowsocks: return VlessLink.ParseShadowsocks(link);
                default: throw new FormatException("Not a supported proxy link");
            }
        }

        public static bool TryParse(string link, out VlessLink result)
        {
            // Only FormatException and its subclasses become false; any other exception type
            // raised by Parse reaches the caller.
            try { result = Parse(link); return true; }
            catch (FormatException) { result = null; return false; }
        }
    }
}
