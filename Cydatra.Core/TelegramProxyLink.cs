using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// Pure rules for the Telegram add-proxy entry: building the deep link, validating one,
    /// and the flat result payload the wizard and the confirmation toast agree on.
    ///
    /// The whole file is dependency free on purpose. Adding a proxy does not route anything
    /// and carries no server IP, so it shares no gate with the VPN connect rules.
    /// </summary>
    public static class TelegramProxyLink
    {
        /// <summary>tg:// is the scheme Telegram associates itself with.</summary>
        public const string Scheme = "tg";

        /// <summary>Loopback only: the link points at the local forwarder.</summary>
        public const string Server = "127.0.0.1";

        /// <summary>The link was handed to Telegram.</summary>
        public const string ResultOpened = "opened";

        /// <summary>Nothing on the machine reports a Telegram client installed.</summary>
        public const string ResultNoTelegram = "no_telegram";

        /// <summary>Registered, but the launch itself did not go through.</summary>
        public const string ResultOpenFailed = "open_failed";

        /// <summary>Every forwarder port is taken, so there is nothing to hand over.</summary>
        public const string ResultListenerDown = "listener_down";

        const string Prefix = "tg://";

        // A SOCKS proxy link is short; this only bounds what a caller may push in.
        const int MaxLength = 256;

        /// <summary>
        /// Bounded wait for the core to open its port before the proxy dialog fires.
        /// </summary>
        public const int ConnectWaitMs = 60000;

        /// <summary>How often the core's SOCKS port is re-read while waiting.</summary>
        public const int ConnectPollMs = 250;

        /// <summary>The link for a forwarder that is actually listening on <paramref name="port"/>.</summary>
        public static string Build(int port)
        {
            // Zero and negative ports are rejected along with anything above 65535, so Build never
            // produces a link to port 0.
            if (port <= 0 || port > 65535) throw new ArgumentOutOfRangeException("port");
            return Prefix + "socks?server=" + Server + "&port=" + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether <paramref name="url"/> is safe to hand to the OS as a URI argument.
        ///
        /// Rejects any control byte outright, plus quotes, spaces, and anything outside
        /// printable ASCII. The scheme must parse as tg.
        ///
        /// This is a format gate, not an address one - there is deliberately no loopback or
        /// private-IP check here.
        /// </summary>
        public static bool IsAccepted(string url)
        {
            // Null, empty and over-256-character input all fail before any per-character or Uri
            // parsing.
            if (string.IsNullOrEmpty(url) || url.Length > MaxLength) return false;
            if (!url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;

            // Space (0x20) is rejected here, so a malformed request can never start another token.
            foreach (char c in url)
            {
                // The upper bound also excludes DEL (0x7f) and every non-ASCII char; both quote
                // kinds are refused so the value cannot close a quoted argument.
                if (c < 0x20 || c == '"' || c == '\'' || c == ' ' || c > 0x7e) return false;
            }

            // The prefix check alone is not enough: Uri must also accept the whole string as
            // absolute with a tg scheme.
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The flat payload put on the wire for the add-proxy result. Every value is a plain string.
        /// </summary>
        public static Dictionary<string, string> EventData(string result, int port,
            bool autostart, bool autoconnect, bool autostartFailed, bool connectedFirst, bool vpnConnected)
        {
            // Keys are ordinal, a null result becomes empty and a negative port is clamped to 0,
            // so no value in the payload is ever null.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "result", result ?? string.Empty },
                { "port", (port < 0 ? 0 : port).ToString(CultureInfo.InvariantCulture) },
                { "autostart", autostart ? "1" : "0" },
                { "autoconnect", autoconnect ? "1" : "0" },
                { "autostart_failed", autostartFailed ? "1" : "0" },
                { "connected_first", connectedFirst ? "1" : "0" },
                { "vpn_connected", vpnConnected ? "1" : "0" },
            };
        }

        /// <summary>One diagnostic line for the same payload, written without a tunnel secret in it.</summary>
        public static string LogLine(string result, int port,
            bool autostart, bool autoconnect, bool autostartFailed, bool connectedFirst, bool vpnConnected)
        {
            // Same keys, order and clamping as EventData, so a log line matches its payload;
            // change both together.
            return "tg_proxy_add"
                + " result=" + (result ?? string.Empty)
                + " port=" + (port < 0 ? 0 : port).ToString(CultureInfo.InvariantCulture)
                + " autostart=" + (autostart ? "1" : "0")
                + " autoconnect=" + (autoconnect ? "1" : "0")
                + " autostart_failed=" + (autostartFailed ? "1" : "0")
                + " connected_first=" + (connectedFirst ? "1" : "0")
                + " vpn_connected=" + (vpnConnected ? "1" : "0");
        }
    }
}
