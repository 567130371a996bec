/*
 * Declares ping quality and error values, fixed probe error and target code strings, origins of
 * HTTP 5xx responses, core dial kinds, and browser check sources, reasons and verdicts. It also
 * declares proxy holders and a delegate that resolves a node host to an address. Many enum members
 * are aliases that share an earlier member's value.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace Cydatra.Core
{
    public enum PingQuality { Good, Ok, Poor, Fair = Ok }
    public enum PingError { Timeout, Refused, Unreach, Reset, Dns, Other, Intercepted, NoReply = Timeout }
    /// <summary>
    /// These are string constants rather than an enum, so callers compare and exchange the exact
    /// lower-case text, such as http_5xx.
    /// </summary>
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
    /// <summary>
    /// Unknown shares the value 0 with None, so a field left at its default reads as both.
    /// </summary>
    public enum CoreDialKind { None, Timeout, Refused, Reset, Tls, Unknown = None }
    public enum BrowserCheckSource { Session, Recheck, Startup, Connect = Session }
    /// <summary>
    /// Error and ScanFailed are both aliases of Crashed, so a stored value cannot show which of the
    /// three names was used.
    /// </summary>
    public enum BrowserCheckWhy { Ok, NoBrowsers, NoProfiles, ReadFailed, Crashed, Error = Crashed, ScanFailed = Crashed }
    public enum BrowserProxyVerdict { Unknown, Fine, Bypassing, Confirmed = Fine, Bypass = Bypassing }
    public enum BrowserProxyHolder { None, Extension, Policy, Unknown, BrowserPolicy = Policy }

    public delegate IPAddress NodeAddressResolver(string host);
}
