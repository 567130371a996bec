using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace Cydatra.Core
{
    public enum PingQuality { Good, Ok, Poor }
    public enum PingError { Timeout, Refused, Unreach, Reset, Dns, Other, Intercepted }
    public static class ProbeErrors
    {
        public const string ConnectTimeout = "connect_timeout"; public const string Refused = "refused";
        public const string Reset = "reset"; public const string Dns = "dns";
        public const string Tls = "tls"; public const string Http5xx = "http_5xx";
        public const string No204 = "no_204"; public const string Other = "other";
        public const string Probe5xx = "probe_5xx";
    }

    public static class ProbeTargetCodes
    {
        public const string Ok = "ok";
        public const string Idle = "idle";
        public const string Pending = "pending";
        public const string Skip = "skip";
    }
    public enum Http5xxOrigin { Remote, LocalProxy, ProbeHost }
    public enum CoreDialKind { None, Timeout, Refused, Reset, Tls }
    public enum BrowserCheckSource { Session, Recheck, Startup }
    public enum BrowserCheckWhy { Ok, NoBrowsers, NoProfiles, ReadFailed, Crashed }
    public enum BrowserProxyVerdict { Unknown, Fine, Bypassing }
    public enum BrowserProxyHolder { None, Extension, Policy, Unknown }

    public delegate IPAddress NodeAddressResolver(string host);
}
