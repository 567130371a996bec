using System.Net;
using System.Net.Sockets;

namespace Cydatra.Core
{
    /// <summary>
    /// Whether torrent traffic can leave past the tunnel: only in full-tunnel mode, and only
    /// when the real uplink is known — its IPv4 address and the adapter's interface index.
    /// </summary>
    public static class TorrentBypassPolicy
    {
        /// <summary>
        /// The uplink address direct traffic is sent from, or null when there is none to use:
        /// not full tunnel, no address, not IPv4, or an address that is no real uplink
        /// (unspecified, loopback, link-local).
        /// </summary>
        public static string SendThroughAddress(ConnectionMode mode, string interfaceAddress)
        {
            if (mode != ConnectionMode.FullTunnel || string.IsNullOrEmpty(interfaceAddress)) return null;
            IPAddress ip;
            if (!IPAddress.TryParse(interfaceAddress.Trim(), out ip)) return null;
            if (ip.AddressFamily != AddressFamily.InterNetwork) return null;
            if (IPAddress.Any.Equals(ip) || IPAddress.Broadcast.Equals(ip) || IPAddress.IsLoopback(ip)) return null;
            byte[] bytes = ip.GetAddressBytes();
            if (bytes[0] == 169 && bytes[1] == 254) return null;
            return ip.ToString();
        }

        /// <summary>
        /// Interface index the core's direct outbound is bound to, or 0 when direct traffic
        /// cannot be pinned to the real adapter (then torrent traffic is blocked instead).
        /// </summary>
        public static int DirectInterfaceIndex(ConnectionMode mode, string interfaceAddress, int physicalInterfaceIndex)
        {
            if (physicalInterfaceIndex <= 0) return 0;
            return SendThroughAddress(mode, interfaceAddress) != null ? physicalInterfaceIndex : 0;
        }
    }
}
