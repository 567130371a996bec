/*
 * Implements INetConfigApi by filling the native row structures that the IP Helper functions
 * expect and calling those functions directly. Each public method returns a Win32 code. Row
 * builders start from the API's Initialize* defaults and then set only the identifying fields, so
 * the create, delete and get calls for an address or a route match on the same key. Guard turns
 * load and argument failures into codes, and Bounded also runs DNS calls on a separate thread with
 * a time limit. Get methods report absence as success with present false, and ListRoutes walks the
 * unmanaged table and converts each IP row into a NetRoute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// <see cref="INetConfigApi"/> over the IP Helper API (iphlpapi.dll, Vista and newer) and the
    /// DNS client (dnsapi.dll). Every call answers a Win32 code instead of throwing: a missing
    /// library or entry point is ERROR_MOD_NOT_FOUND / ERROR_PROC_NOT_FOUND, so the caller can
    /// fall back to route.exe / netsh.exe.
    /// </summary>
    internal sealed class IpHelperNetConfig : INetConfigApi
    {
        /// <summary>
        /// The class has no instance state and a private constructor, so this single instance
        /// serves every caller.
        /// </summary>
        public static readonly IpHelperNetConfig Shared = new IpHelperNetConfig();

        private const int IpDadStatePreferred = 4;
        private const int IpPrefixOriginManual = 1;
        private const int IpSuffixOriginManual = 1;
        /// <summary>
        /// The Windows route protocol value for routes added by network management; AddRoute stamps
        /// it on every route it creates.
        /// </summary>
        private const int MibIpProtoNetMgmt = 3;
        private const uint DnsInterfaceSettingsVersion1 = 1;
        /// <summary>
        /// The flag that tells SetInterfaceDnsSettings to apply only the NameServer field and
        /// ignore the other settings fields.
        /// </summary>
        private const ulong DnsSettingNameServer = 0x0002;

        private IpHelperNetConfig()
        {
        }

        /// <summary>
        /// Mirrors the native MIB_IPINTERFACE_ROW field by field in sequential layout. The native
        /// call reads and writes this exact layout, so fields can't be reordered, resized, added or
        /// dropped. The fixed ZoneIndices array is what requires unsafe.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct MibIpInterfaceRow
        {
            public ushort Family;
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            public uint MaxReassemblySize;
            public ulong InterfaceIdentifier;
            public uint MinRouterAdvertisementInterval;
            public uint MaxRouterAdvertisementInterval;
            public byte AdvertisingEnabled;
            public byte ForwardingEnabled;
            public byte WeakHostSend;
            public byte WeakHostReceive;
            public byte UseAutomaticMetric;
            public byte UseNeighborUnreachabilityDetection;
            public byte ManagedAddressConfigurationSupported;
            public byte OtherStatefulConfigurationSupported;
            public byte AdvertiseDefaultRoute;
            public int RouterDiscoveryBehavior;
            public uint DadTransmits;
            public uint BaseReachableTime;
            public uint RetransmitTime;
            public uint PathMtuDiscoveryTimeout;
            public int LinkLocalAddressBehavior;
            public uint LinkLocalAddressTimeout;
            public fixed uint ZoneIndices[16];
            public uint SitePrefixLength;
            public uint Metric;
            public uint NlMtu;
            public byte Connected;
            public byte SupportsWakeUpPatterns;
            public byte SupportsNeighborDiscovery;
            public byte SupportsRouterDiscovery;
            public uint ReachableTime;
            public byte TransmitOffload;
            public byte ReceiveOffload;
            public byte DisableDefaultRoutes;
        }

        /// <summary>
        /// Mirrors DNS_INTERFACE_SETTINGS; the strings are marshalled as wide-character pointers,
        /// and Flags decides which fields Windows applies.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DnsInterfaceSettings
        {
            public uint Version;
            public ulong Flags;
            [MarshalAs(UnmanagedType.LPWStr)] public string Domain;
            [MarshalAs(UnmanagedType.LPWStr)] public string NameServer;
            [MarshalAs(UnmanagedType.LPWStr)] public string SearchList;
            public uint RegistrationEnabled;
            public uint RegisterAdapterName;
            public uint EnableLlmnr;
            public uint QueryAdapterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string ProfileNameServer;
        }

        /// <summary>
        /// These imports do not set SetLastError because each function's return value is the Win32
        /// code that is passed back.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern void InitializeIpInterfaceEntry(ref MibIpInterfaceRow row);

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpInterfaceEntry(ref MibIpInterfaceRow row);

        [DllImport("iphlpapi.dll")]
        private static extern int SetIpInterfaceEntry(ref MibIpInterfaceRow row);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeUnicastIpAddressEntry(ref MibUnicastIpAddressRow row);

        [DllImport("iphlpapi.dll")]
        private static extern int CreateUnicastIpAddressEntry(ref MibUnicastIpAddressRow row);

        [DllImport("iphlpapi.dll")]
        private static extern int DeleteUnicastIpAddressEntry(ref MibUnicastIpAddressRow row);

        [DllImport("iphlpapi.dll")]
        private static extern int GetUnicastIpAddressEntry(ref MibUnicastIpAddressRow row);

        [DllImport("iphlpapi.dll")]
        private static extern void InitializeIpForwardEntry(ref MibIpForwardRow2 row);

        [DllImport("iphlpapi.dll")]
        private static extern int CreateIpForwardEntry2(ref MibIpForwardRow2 row);

        [DllImport("iphlpapi.dll")]
        private static extern int DeleteIpForwardEntry2(ref MibIpForwardRow2 row);

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpForwardEntry2(ref MibIpForwardRow2 row);

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpForwardTable2(ushort family, out IntPtr table);

        [DllImport("iphlpapi.dll")]
        private static extern void FreeMibTable(IntPtr memory);

        [DllImport("iphlpapi.dll")]
        private static extern int SetInterfaceDnsSettings(Guid interfaceGuid, ref DnsInterfaceSettings settings);

        [DllImport("dnsapi.dll")]
        private static extern bool DnsFlushResolverCache();

        public int DisableIpv4Dad(int interfaceIndex)
        {
            return Guard(delegate
            {
                // This is a read-modify-write: the full row is fetched first, so the set call
                // writes back every other setting unchanged.
                MibIpInterfaceRow row = new MibIpInterfaceRow();
                InitializeIpInterfaceEntry(ref row);
                row.Family = SockaddrInet.AfInet;
                row.InterfaceIndex = (uint)interfaceIndex;
                int code = GetIpInterfaceEntry(ref row);
                if (code != NetApiError.Success) return code;
                // When DAD is already off, the method returns success without writing, so repeated
                // calls cost nothing.
                if (row.DadTransmits == 0) return NetApiError.Success;
                row.DadTransmits = 0;
                // SetIpInterfaceEntry rejects an IPv4 row that carries a site prefix length.
                row.SitePrefixLength = 0;
                return SetIpInterfaceEntry(ref row);
            });
        }

        public int AddIpv4Address(int interfaceIndex, string address, int prefixLength)
        {
            return Guard(delegate
            {
                MibUnicastIpAddressRow row = AddressRow(interfaceIndex, address);
                row.OnLinkPrefixLength = (byte)prefixLength;
                row.PrefixOrigin = IpPrefixOriginManual;
                row.SuffixOrigin = IpSuffixOriginManual;
                // Asks for the new address to be created already in the preferred state.
                row.DadState = IpDadStatePreferred;
                return CreateUnicastIpAddressEntry(ref row);
            });
        }

        public int DeleteIpv4Address(int interfaceIndex, string address)
        {
            return Guard(delegate
            {
                MibUnicastIpAddressRow row = AddressRow(interfaceIndex, address);
                return DeleteUnicastIpAddressEntry(ref row);
            });
        }

        public int GetIpv4Address(int interfaceIndex, string address, out bool present)
        {
            bool found = false;
            int result = Guard(delegate
            {
                MibUnicastIpAddressRow row = AddressRow(interfaceIndex, address);
                int code = GetUnicastIpAddressEntry(ref row);
                // NotFound and FileNotFound both mean the address is absent; they are reported as
                // Success with present false, so callers can tell absence apart from a real
                // failure.
                if (code == NetApiError.NotFound || code == NetApiError.FileNotFound) return NetApiError.Success;
                found = code == NetApiError.Success;
                return code;
            });
            // Out parameters can't be used inside an anonymous method, so the result goes through
            // the captured local found and is copied out after Guard returns.
            present = found;
            return result;
        }

        public int AddRoute(NetRoute route)
        {
            return Guard(delegate
            {
                MibIpForwardRow2 row = RouteRow(route);
                // A negative metric is clamped to 0 before the cast to uint.
                row.Metric = (uint)Math.Max(0, route.Metric);
                row.Protocol = MibIpProtoNetMgmt;
                return CreateIpForwardEntry2(ref row);
            });
        }

        public int DeleteRoute(NetRoute route)
        {
            return Guard(delegate
            {
                MibIpForwardRow2 row = RouteRow(route);
                // RouteRow fills only interface, destination prefix and next hop, so deleting a
                // route does not depend on its metric.
                return DeleteIpForwardEntry2(ref row);
            });
        }

        public int GetRoute(NetRoute route, out bool present)
        {
            bool found = false;
            int result = Guard(delegate
            {
                MibIpForwardRow2 row = RouteRow(route);
                int code = GetIpForwardEntry2(ref row);
                if (code == NetApiError.NotFound || code == NetApiError.FileNotFound) return NetApiError.Success;
                found = code == NetApiError.Success;
                return code;
            });
            present = found;
            return result;
        }

        public int ListRoutes(int family, out IList<NetRoute> routes)
        {
            List<NetRoute> list = new List<NetRoute>();
            // The list is handed out before the call, so on any failure the caller still gets an
            // empty list rather than null.
            routes = list;
            return Guard(delegate
            {
                IntPtr table;
                int code = GetIpForwardTable2(ToAddressFamily(family), out table);
                if (code != NetApiError.Success) return code;
                try
                {
                    // The first ULONG of the table holds the row count.
                    int count = Marshal.ReadInt32(table);
                    int rowSize = Marshal.SizeOf(typeof(MibIpForwardRow2));
                    // MIB_IPFORWARD_TABLE2: ULONG NumEntries, then rows aligned to 8 bytes.
                    long cursor = table.ToInt64() + 8;
                    for (int i = 0; i < count; i++)
                    {
                        // Row i is read at base + 8 + i × rowSize; for example, the third row (i =
                        // 2) starts at base + 8 + 2 × rowSize.
                        MibIpForwardRow2 row = (MibIpForwardRow2)Marshal.PtrToStructure(
                            new IntPtr(cursor + (long)i * rowSize), typeof(MibIpForwardRow2));
                        NetRoute route = FromRow(row);
                        if (route != null) list.Add(route);
                    }
                }
                finally
                {
                    // The native table is freed in finally, so it is released even if converting a
                    // row throws.
                    FreeMibTable(table);
                }
                return NetApiError.Success;
            });
        }

        public int SetInterfaceDns(int interfaceIndex, string interfaceGuid, IList<string> servers, int timeoutMs)
        {
            Guid guid;
            // A GUID that can't be parsed returns InvalidParameter without calling Windows.
            if (!Guid.TryParse(interfaceGuid ?? string.Empty, out guid)) return NetApiError.InvalidParameter;
            string joined = servers == null || servers.Count == 0
                ? string.Empty
                : string.Join(",", new List<string>(servers).ToArray());
            return Bounded(delegate
            {
                DnsInterfaceSettings settings = new DnsInterfaceSettings();
                settings.Version = DnsInterfaceSettingsVersion1;
                settings.Flags = DnsSettingNameServer;
                // An empty list clears the static servers, which hands the adapter back to DHCP.
                settings.NameServer = joined;
                return SetInterfaceDnsSettings(guid, ref settings);
            }, timeoutMs);
        }

        public int FlushResolverCache(int timeoutMs)
        {
            return Bounded(delegate
            {
                // The DNS API returns only a boolean, so false is mapped to GenFailure.
                return DnsFlushResolverCache() ? NetApiError.Success : NetApiError.GenFailure;
            }, timeoutMs);
        }

        /// <summary>Interface metric of the IPv4 binding: Windows ranks routes by route metric
        /// plus this value.</summary>
        internal static bool TryGetInterfaceMetric(int interfaceIndex, out int metric)
        {
            int found = 0;
            int code = Guard(delegate
            {
                MibIpInterfaceRow row = new MibIpInterfaceRow();
                InitializeIpInterfaceEntry(ref row);
                row.Family = SockaddrInet.AfInet;
                row.InterfaceIndex = (uint)interfaceIndex;
                int result = GetIpInterfaceEntry(ref row);
                // The uint metric is clamped to int.MaxValue so that a large value can't turn
                // negative in the cast.
                if (result == NetApiError.Success) found = (int)Math.Min(row.Metric, int.MaxValue);
                return result;
            });
            metric = found;
            // Any code other than Success gives false, with metric left at 0.
            return code == NetApiError.Success;
        }

        private static MibUnicastIpAddressRow AddressRow(int interfaceIndex, string address)
        {
            MibUnicastIpAddressRow row = new MibUnicastIpAddressRow();
            InitializeUnicastIpAddressEntry(ref row);
            // Building the row runs inside Guard at every call site, so an ArgumentException
            // raised while parsing becomes InvalidParameter.
            row.Address = SockaddrInet.From(address);
            row.InterfaceIndex = (uint)interfaceIndex;
            return row;
        }

        private static MibIpForwardRow2 RouteRow(NetRoute route)
        {
            // ArgumentNullException derives from ArgumentException, so Guard maps a null route to
            // InvalidParameter.
            if (route == null) throw new ArgumentNullException("route");
            MibIpForwardRow2 row = new MibIpForwardRow2();
            InitializeIpForwardEntry(ref row);
            row.InterfaceIndex = (uint)route.InterfaceIndex;
            row.DestinationPrefix.Prefix = SockaddrInet.From(route.Destination);
            row.DestinationPrefix.PrefixLength = (byte)route.PrefixLength;
            row.NextHop = SockaddrInet.From(route.NextHop);
            return row;
        }

        /// <summary>
        /// Returns null for families other than IPv4 and IPv6 and when the destination can't be
        /// read; ListRoutes skips those rows. A missing next hop is kept as null.
        /// </summary>
        private static NetRoute FromRow(MibIpForwardRow2 row)
        {
            int family;
            if (row.DestinationPrefix.Prefix.Family == SockaddrInet.AfInet) family = NetRoute.Ipv4;
            else if (row.DestinationPrefix.Prefix.Family == SockaddrInet.AfInet6) family = NetRoute.Ipv6;
            else return null;
            IPAddress destination = row.DestinationPrefix.Prefix.ToAddress();
            IPAddress nextHop = row.NextHop.ToAddress();
            if (destination == null) return null;
            return new NetRoute(family, (int)row.InterfaceIndex, destination.ToString(),
                row.DestinationPrefix.PrefixLength,
                nextHop == null ? null : nextHop.ToString(),
                (int)Math.Min(row.Metric, int.MaxValue));
        }

        /// <summary>
        /// Any other family throws ArgumentException, which Guard turns into InvalidParameter, so
        /// ListRoutes then returns that code with an empty list.
        /// </summary>
        private static ushort ToAddressFamily(int family)
        {
            if (family == NetRoute.Ipv4) return SockaddrInet.AfInet;
            if (family == NetRoute.Ipv6) return SockaddrInet.AfInet6;
            throw new ArgumentException("family " + family.ToString(CultureInfo.InvariantCulture), "family");
        }

        /// <summary>A call that reached Windows answers its own code; anything that did not
        /// (no iphlpapi here, a bad argument) becomes a Win32 code as well.</summary>
        private static int Guard(Func<int> call)
        {
            // Only the exception types caught below are turned into codes; any other exception
            // propagates to the caller.
            try
            {
                return call();
            }
            catch (DllNotFoundException ex) { return NetApiError.FromException(ex); }
            catch (EntryPointNotFoundException ex) { return NetApiError.FromException(ex); }
            catch (ArgumentException) { return NetApiError.InvalidParameter; }
            catch (MarshalDirectiveException) { return NetApiError.GenFailure; }
        }

        /// <summary>DNS calls can hang on a wedged DNS client service: the caller gets
        /// ERROR_TIMEOUT after <paramref name="timeoutMs"/> and the call finishes on its own
        /// background thread.</summary>
        private static int Bounded(Func<int> call, int timeoutMs)
        {
            // Starts as Timeout, so a call that never finishes leaves this value in place.
            int result = NetApiError.Timeout;
            Thread worker = new Thread(delegate()
            {
                int code = Guard(call);
                // The worker publishes its code atomically, so the waiting thread reads a complete
                // value once Join succeeds.
                Interlocked.Exchange(ref result, code);
            });
            worker.IsBackground = true;
            worker.Name = "cydatra-netcfg";
            worker.Start();
            // The wait is at least 1 ms, even when timeoutMs is zero or negative. After a timeout
            // the worker keeps running and its later result is discarded.
            if (!worker.Join(Math.Max(1, timeoutMs))) return NetApiError.Timeout;
            // CompareExchange with 0 and 0 serves as an atomic read: it changes nothing unless the
            // value is already 0.
            return Interlocked.CompareExchange(ref result, 0, 0);
        }
    }
}
