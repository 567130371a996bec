namespace Cydatra.Core
{
    /// <summary>
    /// Hosts the connect verification asks through the tunnel. The core always sends them to
    /// the proxy, whatever the bypass list says, or a bypassed probe would prove nothing.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>The own probe host.</summary>
        public const string ProbeFqdn = ConnectVerifier.PrimaryTunnelProbeHost;

        /// <summary>The third-party control probe host.</summary>
        public const string ControlProbeFqdn = ConnectVerifier.FallbackTunnelProbeHost;
    }
}
