/*
 * Holds the outcome of checking one key as public fields that the checker fills in.
 */
using System.Net.Sockets;

namespace Cydatra.Core
{
    // Результат проверки одного ключа: «ключ работает / не работает + причина».
    public sealed class VerifyResult
    {
        public bool Cancelled;
        public bool P1Ok;
        public bool P2Ok;
        public bool P2Non204;
        public bool P2FallbackUsed;
        public string P2Primary;
        public string P2Fallback;
        public string Stage;
        public string Error;
        public int ElapsedMs;
        /// <summary>
        /// Verdict starts at NodeUnreachable, and both probe timings start at -1 until they are
        /// set.
        /// </summary>
        public VerifyVerdict Verdict = VerifyVerdict.NodeUnreachable;
        public string DirectOk = "skip";
        public int ProbeTcpMs = -1;
        public int ProbeTunnelMs = -1;
        public bool ProbeUnavailable;
        public int HttpStatus;
        public string RespServer;
        public string RespHead;
    }
}
