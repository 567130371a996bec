using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Where a self-heal episode began: the health check that failed, or the core's exit.
    /// </summary>
    public static class SelfHealStage
    {
        /// <summary>The server did not answer a TCP connect.</summary>
        public const string Tcp = "tcp";

        /// <summary>The server answered, but no traffic came back through the tunnel.</summary>
        public const string Tunnel = "tunnel";

        /// <summary>The core process exited.</summary>
        public const string CoreExit = "core_exit";

        public static string FromVerdict(HealthTickVerdict verdict)
        {
            // Only TunnelFail maps to tunnel. Every other verdict, including ones that are not
            // failures, reads as tcp.
            return verdict == HealthTickVerdict.TunnelFail ? Tunnel : Tcp;
        }
    }
}
