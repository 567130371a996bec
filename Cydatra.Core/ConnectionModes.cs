using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cydatra.Core
{
    /// <summary>
    /// How traffic reaches the tunnel. FullTunnel carries every program, not just
    /// the browser that the system HTTP proxy reaches.
    /// </summary>
    public enum ConnectionMode
    {
        /// <summary>The system HTTP proxy only.</summary>
        BrowserOnly = 0,

        /// <summary>All Windows traffic over the local SOCKS proxy.</summary>
        FullTunnel = 1,

        // Other names of the same two modes.
        Full = FullTunnel,
        /// <summary>
        /// Aliases share the numeric values of the two modes, so Enum.ToString may print any name
        /// with that value. Persist with Serialize, not ToString.
        /// </summary>
        FullVpn = FullTunnel,
        Tunnel = FullTunnel,
        Tun = FullTunnel,
        Browser = BrowserOnly,
        Browsers = BrowserOnly,
        Proxy = BrowserOnly,
        SystemProxy = BrowserOnly,
        OnDemand = BrowserOnly
    }

    /// <summary>
    /// Pure mode vocabulary + rules: stable serialisation, which local port is
    /// "ready" for each mode, and the Russian titles and hints the UI/tray show.
    /// </summary>
    public static class ConnectionModes
    {
        /// <summary>The default: used for no stored value and for unreadable/empty/unknown
        /// values.</summary>
        public const ConnectionMode Default = ConnectionMode.FullTunnel;

        // Wire/file keys — NEVER alter; clients persist the raw word so an
        // upgrade keeps the choice.
        private const string FullTunnelKey = "full";
        /// <summary>
        /// Parse takes these keys in any case and with surrounding whitespace, so " FULL " reads as
        /// FullTunnel.
        /// </summary>
        private const string BrowserOnlyKey = "browser";

        /// <summary>Russian UI title (a human-readable choice).</summary>
        public static string Title(ConnectionMode mode)
        {
            return mode == ConnectionMode.FullTunnel ? "Весь трафик" : "Только браузер";
        }

        /// <summary>Russian one-line hint for the UI/tray tooltip.</summary>
        public static string Hint(ConnectionMode mode)
        {
            if (mode == ConnectionMode.FullTunnel)
            {
                return "Через VPN пойдут все программы: Telegram, игры, почта. Нужны права администратора. "
                    + "На время подключения меняются сетевые настройки компьютера — при отключении они возвращаются.";
            }
            return "Через VPN пойдут браузеры. Остальные программы — Telegram, игры, почта — пойдут напрямую.";
        }

        /// <summary>Raw key for store/registry ("full" for FullTunnel, "browser" otherwise).</summary>
        public static string Serialize(ConnectionMode mode)
        {
            // Any value other than FullTunnel, including an undefined cast, is stored as
            // "browser". It therefore reads back as BrowserOnly, not as Default.
            return mode == ConnectionMode.FullTunnel ? FullTunnelKey : BrowserOnlyKey;
        }

        /// <summary>
        /// Inverse of Serialize, case-insensitive and trimmed: empty or unknown input
        /// resolves to the default (FullTunnel).
        /// </summary>
        public static ConnectionMode Parse(string raw)
        {
            // Null and empty give Default. Whitespace-only input trims to empty and also reaches
            // Default through the unknown branch.
            if (string.IsNullOrEmpty(raw)) return Default;
            string v = raw.Trim();
            if (string.Equals(v, FullTunnelKey, StringComparison.OrdinalIgnoreCase)) return ConnectionMode.FullTunnel;
            if (string.Equals(v, BrowserOnlyKey, StringComparison.OrdinalIgnoreCase)) return ConnectionMode.BrowserOnly;
            return Default;
        }

        public static int ReadyPort(ConnectionMode mode)
        {
            return ReadyPort(mode, null);
        }

        /// <summary>
        /// The port a mode's readiness means: FullTunnel reads the SOCKS port,
        /// BrowserOnly the HTTP port. Null ports fall back to LocalPortPicker.Default.
        /// </summary>
        public static int ReadyPort(ConnectionMode mode, LocalPortPair ports)
        {
            // Null ports use LocalPortPicker.Default, so the one-argument overload reads the
            // default pair.
            var p = ports ?? LocalPortPicker.Default;
            return mode == ConnectionMode.FullTunnel ? p.Socks : p.Http;
        }
    }

    /// <summary>
    /// The outcome of activating a mode: what was requested, what actually runs,
    /// one message and non-fatal warnings.
    /// </summary>
    public sealed class ModeActivation
    {
        public ModeActivation(
            ConnectionMode requested,
            ConnectionMode effective,
            string message,
            IList<string> warnings)
        {
            Requested = requested;
            Effective = effective;
            Message = message;
            // Warnings are copied, so later changes to the caller's list do not show here. Null
            // gives an empty list.
            Warnings = new ReadOnlyCollection<string>(new List<string>(
                warnings ?? new List<string>()));
        }

        /// <summary>What the user selected.</summary>
        public ConnectionMode Requested { get; private set; }

        /// <summary>What the client actually runs.</summary>
        public ConnectionMode Effective { get; private set; }

        /// <summary>True when the effective mode differs from the requested one.</summary>
        public bool FellBack { get { return Requested != Effective; } }

        /// <summary>
        /// The message for the UI/tray.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>Non-fatal detail.</summary>
        public ReadOnlyCollection<string> Warnings { get; private set; }
    }
}
