/*
 * Declares the interface for network configuration calls that cover IPv4 addresses, routes,
 * per-interface DNS servers and the resolver cache. Every method returns an int status. The Get
 * methods report whether an item is present through an out flag, and ListRoutes fills an out list
 * for the given address family. The DNS and cache calls each take a timeout in milliseconds.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Cydatra.Core
{
    interface INetConfigApi
    {
        int DisableIpv4Dad(int interfaceIndex);
        int AddIpv4Address(int interfaceIndex, string address, int prefixLength);
        int DeleteIpv4Address(int interfaceIndex, string address);
        int GetIpv4Address(int interfaceIndex, string address, out bool present);
        int AddRoute(NetRoute route);
        int DeleteRoute(NetRoute route);
        int GetRoute(NetRoute route, out bool present);
        int ListRoutes(int family, out IList<NetRoute> routes);
        int SetInterfaceDns(int interfaceIndex, string interfaceGuid, IList<string> servers, int timeoutMs);
        int FlushResolverCache(int timeoutMs);
    }
}
