using System;

namespace Cydatra.Core
{
    /// <summary>
    /// The client's transport-capability advertisement: the header value sent on
    /// subscription fetches so the server returns links for the supported transports.
    /// </summary>
    public static class ClientCaps
    {
        /// <summary>The advertisement header the subscription import attaches.</summary>
        public const string HeaderName = "X-Ion-Caps";

        /// <summary>
        /// The single shared value: the supported transport/security tokens plus the
        /// additive "sub202" marker.
        /// </summary>
        public const string SubscriptionCaps = "tcp,grpc,ws,h2,reality,tls,vision,vmess,trojan,ss,sub202";

        /// <summary>
        /// The additive sub202 opt-in token; an absent token means the pre-sub202
        /// subscription format.
        /// </summary>
        public const string Sub202 = "sub202";

        /// <summary>The token count cap.</summary>
        public const int MaxTokens = 16;

        /// <summary>Hard cap on the encoded value byte length.</summary>
        public const int MaxBytes = 128;

        /// <summary>
        /// The wire token one profile's network type counts as: "http" maps to "h2",
        /// null to empty, anything else passes through unchanged.
        /// </summary>
        public static string TokenOfNetwork(string network)
        {
            // "http" is advertised as "h2", matching SubscriptionCaps, which lists h2 but not
            // http.
            if (network == "http") return "h2";
            if (network == null) return string.Empty;
            return network; // tcp / ws / grpc
        }

        /// <summary>
        /// Diagnostics-only profile variant label (tcp/reality+vision, ws/tls, …);
        /// no URIs, UUIDs or secrets by contract.
        /// </summary>
        public static string VariantLabel(VlessLink link)
        {
            // A null link gives an empty label rather than a partial one.
            if (link == null) return string.Empty;
            // ss profiles have no network/security/flow and return the bare protocol.
            if (string.Equals(link.Protocol, "ss", StringComparison.Ordinal)) return link.Protocol;
            // Non-VLESS labels are prefixed with the protocol; VLESS labels are unprefixed.
            string p = link.IsVless ? string.Empty : link.Protocol + ":";
            // Only the exact flow "xtls-rprx-vision" adds "+vision". For example, VLESS
            // tcp/reality with vision gives "tcp/reality+vision", and vmess ws/tls gives
            // "vmess:ws/tls". A null security leaves the part after the slash empty, as in "tcp/".
            bool vision = XrayTransport.FlowFor(link) == "xtls-rprx-vision";
            return p + TokenOfNetwork(link.NetworkType) + "/"
                + (link.Security ?? string.Empty) + (vision ? "+vision" : string.Empty);
        }
    }
}
