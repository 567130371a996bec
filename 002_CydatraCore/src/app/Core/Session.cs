using System.Net;

namespace Cydatra.Core
{
    public enum ResumeAction
    {
        Nothing = 0,
        Recheck = 1,
        Reconnect = 2,
    }

    public enum ResumeTrigger
    {
        PowerResume = 0,
        NetworkChanged = 1,
        HealthCheckFailed = 2,
    }

    public enum SessionKind
    {
        NotConnected = 0,
        BrowserOnly = 1,
        FullTunnel = 2,
    }

    public enum VerifyVerdict
    {
        Verified = 0,
        NodeUnreachable = 1,
        ExitDead = 2,
        NoInternet = 3,
    }

    public delegate int TcpConnectTimer(IPAddress target, int port, IPAddress source, int timeoutMs);
}
