/*
 * Declares internal value types for a routing-table row, a unicast-address row and an address
 * prefix. Each one is a plain struct of public fields with no behaviour, and the two row types
 * embed the prefix and socket-address types as fields.
 */
namespace Cydatra.Core
{
    /// <summary>
    /// Because this is a struct, assignment copies it, so changing a field of a copy leaves the
    /// original row untouched. C# structs use sequential layout by default, so reordering fields
    /// changes the memory layout.
    /// </summary>
    struct MibIpForwardRow2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public IpAddressPrefix DestinationPrefix;
        public SockaddrInet NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public int Protocol;
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public int Origin;
    }

    struct MibUnicastIpAddressRow
    {
        public SockaddrInet Address;
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public int PrefixOrigin;
        public int SuffixOrigin;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public byte OnLinkPrefixLength;
        public byte SkipAsSource;
        public int DadState;
        public uint ScopeId;
        public long CreationTimeStamp;
    }

    struct IpAddressPrefix { public SockaddrInet Prefix; public byte PrefixLength; }
}
