/*
 * Declares the DohFetch delegate, which takes a provider, a source address and a name and returns
 * a string.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace Cydatra.Core
{
    public delegate string DohFetch(DohProvider provider, IPAddress source, string name);
}
