/*
 * Declares two delegates: one resolves a host through a list of source addresses, and the other
 * supplies that list of source addresses.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace Cydatra.Core
{
    public delegate IPAddress BypassNameResolver(string host, IList<IPAddress> sources);
    public delegate IList<IPAddress> BypassSources();
}
