using System;

namespace Cydatra.Core
{
    /// <summary>
    /// A normalised uri names a transport Cydatra cannot run (for example a
    /// <c>tcp/none</c> share link with security="none").
    /// </summary>
    public sealed class UnsupportedTransportException : FormatException
    {
        /// <summary>
        /// Shorthand for VLESS, whose message and label carry no scheme prefix.
        /// </summary>
        public UnsupportedTransportException(string network, string security, string reason)
            : this("vless", network, security, reason)
        {
        }

        public UnsupportedTransportException(string protocol, string network, string security,
                                             string reason)
            : base(MessageFor(protocol, network, security, reason))
        {
            // Nulls are normalised so Label and the properties never return null. An empty
            // protocol counts as VLESS.
            Protocol = string.IsNullOrEmpty(protocol) ? "vless" : protocol;
            Network = network ?? string.Empty;
            Security = security ?? string.Empty;
            Reason = reason ?? string.Empty;
        }

        // VLESS messages carry no protocol label; other protocols carry their own.
        private static string MessageFor(string protocol, string network, string security,
                                         string reason)
        {
            // For example, ("ss", "tcp", "none", "r") gives "Unsupported transport ss:tcp/none
            // (r)". VLESS omits the "ss:" part.
            var @prefix = string.IsNullOrEmpty(protocol)
                || string.Equals(protocol, "vless", StringComparison.Ordinal)
                    ? string.Empty : protocol + ":";
            return "Unsupported transport " + @prefix + network + "/" + security
                + " (" + reason + ")";
        }

        // "vless", "ss", "trojan", ... - the URI scheme a link arrived with.
        public string Protocol { get; private set; }

        public string Network { get; private set; }
        public string Security { get; private set; }

        public string Reason { get; private set; }

        /// <summary>
        /// User-visible label
        /// ("tcp/none", "ss:tcp/none", "trojan:tcp/none", ...).
        /// </summary>
        public string Label
        {
            get
            {
                // Without a network, a non-VLESS label falls back to the reason, as in "trojan:" +
                // reason.
                return string.Equals(Protocol, "vless", StringComparison.Ordinal)
                    ? Network + "/" + Security
                    : (Network.Length == 0 ? (Protocol + ":" + Reason)
                                            : (Protocol + ":" + Network + "/" + Security));
            }
        }
    }
}
