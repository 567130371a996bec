using System.Net;

namespace Cydatra.Core
{
    public enum ResumeAction
    {
        Nothing = 0,
        Recheck = 1,
        Reconnect = 2,
        /// <summary>
        /// None and RetestHealth are second names for Nothing and Recheck, so they compare equal
        /// and a switch cannot list both names of one value.
        /// </summary>
        None = Nothing,
        RetestHealth = Recheck,
    }

    public enum ResumeTrigger
    {
        PowerResume = 0,
        NetworkChanged = 1,
        HealthCheckFailed = 2,
        // No outside event: the session is looked at as it stands.
        None = 3,
        // The background health check gave up on the session.
        Background = HealthCheckFailed,
    }

    public enum SessionKind
    {
        NotConnected = 0,
        BrowserOnly = 1,
        FullTunnel = 2,
        None = NotConnected,
        Proxy = BrowserOnly,
        Tunnel = FullTunnel,
    }

    public enum VerifyVerdict
    {
        Verified = 0,
        NodeUnreachable = 1,
        ExitDead = 2,
        NoInternet = 3,
        // The tunnel adapter itself is broken: the session goes back to the browser mode.
        AdapterBroken = 4,
        Success = Verified,
        CoreDead = NodeUnreachable,
        /// <summary>
        /// TunnelBroken and TunnelDead both equal ExitDead (2), so once stored they cannot be told
        /// apart.
        /// </summary>
        TunnelBroken = ExitDead,
        TunnelDead = ExitDead,
        InternetUnavailable = NoInternet,
    }

    public delegate int TcpConnectTimer(IPAddress target, int port, IPAddress source, int timeoutMs);
}
