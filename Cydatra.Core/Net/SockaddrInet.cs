using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Cydatra.Core
{
    /// <summary>
    /// SOCKADDR_INET of the IP Helper API: one 28-byte union of sockaddr_in and sockaddr_in6
    /// with the address family first. Laid out sequentially with 4-byte fields only, so it keeps
    /// the 4-byte alignment that MIB_IPFORWARD_ROW2 and MIB_UNICASTIPADDRESS_ROW expect
    /// (IP_ADDRESS_PREFIX pads to 32 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SockaddrInet
    {
        /// <summary>
        /// Winsock values as the Windows headers define them; AF_INET6 is 23 on Windows, so these
        /// cannot be taken from another platform.
        /// </summary>
        public const ushort AfInet = 2;
        public const ushort AfInet6 = 23;

        /// <summary>si_family: AF_INET or AF_INET6.</summary>
        public ushort Family;

        /// <summary>sin_port / sin6_port, network byte order.</summary>
        public ushort Port;

        /// <summary>sin_addr for IPv4 (the four octets in memory order), sin6_flowinfo for IPv6.</summary>
        public uint Ipv4;

        /// <summary>sin6_addr, four octets per field in memory order (sin_zero for IPv4).</summary>
        public uint Ipv6Part0;
        public uint Ipv6Part1;
        public uint Ipv6Part2;
        public uint Ipv6Part3;

        /// <summary>sin6_scope_id.</summary>
        public uint ScopeId;

        /// <summary>
        /// Only the address fields, family and scope are filled; Port stays zero. Null throws, and
        /// any family other than IPv4 or IPv6 throws ArgumentException.
        /// </summary>
        public static SockaddrInet From(IPAddress address)
        {
            if (address == null) throw new ArgumentNullException("address");
            SockaddrInet value = new SockaddrInet();
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                value.Family = AfInet;
                value.Ipv4 = ReadPart(bytes, 0);
                return value;
            }
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                value.Family = AfInet6;
                value.Ipv6Part0 = ReadPart(bytes, 0);
                value.Ipv6Part1 = ReadPart(bytes, 4);
                value.Ipv6Part2 = ReadPart(bytes, 8);
                value.Ipv6Part3 = ReadPart(bytes, 12);
                // ScopeId is a long in IPAddress and is cut to the 32 bits of sin6_scope_id.
                value.ScopeId = (uint)address.ScopeId;
                return value;
            }
            throw new ArgumentException("unsupported address family " + address.AddressFamily, "address");
        }

        /// <summary>
        /// Null, empty and unparsable text all throw ArgumentException, not ArgumentNullException.
        /// </summary>
        public static SockaddrInet From(string address)
        {
            IPAddress parsed;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out parsed))
            {
                throw new ArgumentException("not an IP address: " + address, "address");
            }
            return From(parsed);
        }

        /// <summary>The address, or null for an unknown family.</summary>
        public IPAddress ToAddress()
        {
            // Port is not carried back into the address. A zeroed struct has family 0 and yields
            // null.
            if (Family == AfInet)
            {
                return new IPAddress(PartBytes(Ipv4));
            }
            if (Family == AfInet6)
            {
                byte[] bytes = new byte[16];
                Array.Copy(PartBytes(Ipv6Part0), 0, bytes, 0, 4);
                Array.Copy(PartBytes(Ipv6Part1), 0, bytes, 4, 4);
                Array.Copy(PartBytes(Ipv6Part2), 0, bytes, 8, 4);
                Array.Copy(PartBytes(Ipv6Part3), 0, bytes, 12, 4);
                return new IPAddress(bytes, ScopeId);
            }
            return null;
        }

        public override string ToString()
        {
            IPAddress address = ToAddress();
            return address == null ? string.Empty : address.ToString();
        }

        // Memory order is kept as is: the uint is only a 4-byte carrier for the octets.
        private static uint ReadPart(byte[] bytes, int offset)
        {
            // The byte at offset goes to the low bits, so on a little-endian machine the uint's
            // memory holds the octets in their original order.
            return (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
        }

        private static byte[] PartBytes(uint part)
        {
            return new byte[] { (byte)part, (byte)(part >> 8), (byte)(part >> 16), (byte)(part >> 24) };
        }
    }
}
