/*
 * Holds the immutable result of one probe and the host/port pair that a TCP probe aims at.
 * ProbeOutcome exposes public constructors only for the basic ok/error/elapsed forms. Richer
 * variants come from the static factories and the With methods, which copy every field into a new
 * instance through the full private constructor.
 */
namespace Cydatra.Core
{
    public sealed class ProbeOutcome
    {
        /// <summary>
        /// Chains down to the full constructor with fallbackUsed false, no target codes, status 0
        /// and origin Remote.
        /// </summary>
        public ProbeOutcome(bool ok, string error, int elapsedMs)
            : this(ok, error, elapsedMs, false, false)
        {
        }

        public ProbeOutcome(bool ok, string error, int elapsedMs, bool non204)
            : this(ok, error, elapsedMs, non204, false)
        {
        }

        private ProbeOutcome(bool ok, string error, int elapsedMs, bool non204, bool fallbackUsed)
            : this(ok, error, elapsedMs, non204, fallbackUsed, null, null)
        {
        }

        private ProbeOutcome(bool ok, string error, int elapsedMs, bool non204, bool fallbackUsed,
            string primaryError, string fallbackError)
            : this(ok, error, elapsedMs, non204, fallbackUsed, primaryError, fallbackError, 0, null, null,
                Http5xxOrigin.Remote)
        {
        }

        private ProbeOutcome(bool ok, string error, int elapsedMs, bool non204, bool fallbackUsed,
            string primaryError, string fallbackError, int statusCode, string respServer, string respHead,
            Http5xxOrigin origin)
        {
            Ok = ok;
            Error = error;
            // Negative elapsed values, such as a TickCount difference across wrap-around, are
            // stored as 0.
            ElapsedMs = elapsedMs < 0 ? 0 : elapsedMs;
            Non204 = non204;
            FallbackUsed = fallbackUsed;
            PrimaryError = primaryError;
            FallbackError = fallbackError;
            StatusCode = statusCode;
            RespServer = respServer;
            RespHead = respHead;
            Http5xxOrigin = origin;
        }

        public bool Ok { get; private set; }
        public int StatusCode { get; private set; }
        public string RespServer { get; private set; }
        public string RespHead { get; private set; }
        /// <summary>
        /// Remote for every outcome not built through Failure5xx.
        /// </summary>
        public Http5xxOrigin Http5xxOrigin { get; private set; }
        public string Error { get; private set; }
        public int ElapsedMs { get; private set; }
        public bool Non204 { get; private set; }
        public bool FallbackUsed { get; private set; }
        /// <summary>
        /// In hedged probes these hold per-target codes from NetProbes.TargetCode, such as ok,
        /// pending, idle or skip, not only errors.
        /// </summary>
        public string PrimaryError { get; private set; }
        public string FallbackError { get; private set; }

        /// <summary>
        /// Returns a copy with new target codes and leaves the original unchanged.
        /// </summary>
        public ProbeOutcome WithTargets(string primaryError, string fallbackError)
        {
            return new ProbeOutcome(Ok, Error, ElapsedMs, Non204, FallbackUsed, primaryError, fallbackError,
                StatusCode, RespServer, RespHead, Http5xxOrigin);
        }

        /// <summary>
        /// Copy with a new elapsed time, clamped to 0 as in the constructor.
        /// </summary>
        public ProbeOutcome WithElapsed(int elapsedMs)
        {
            return new ProbeOutcome(Ok, Error, elapsedMs, Non204, FallbackUsed, PrimaryError, FallbackError,
                StatusCode, RespServer, RespHead, Http5xxOrigin);
        }

        /// <summary>
        /// Failure carrying a 5xx reply's status, Server header, body head and origin; a null error
        /// becomes other.
        /// </summary>
        public static ProbeOutcome Failure5xx(string error, int elapsedMs, int statusCode,
            string respServer, string respHead, Http5xxOrigin origin)
        {
            return new ProbeOutcome(false, error ?? "other", elapsedMs, false, false, null, null,
                statusCode, respServer, respHead, origin);
        }

        public static ProbeOutcome Success(int elapsedMs)
        {
            return new ProbeOutcome(true, null, elapsedMs);
        }

        public static ProbeOutcome Success(int elapsedMs, bool non204)
        {
            return new ProbeOutcome(true, null, elapsedMs, non204);
        }

        /// <summary>
        /// Success with FallbackUsed set; Non204 is always false here.
        /// </summary>
        public static ProbeOutcome SuccessViaFallback(int elapsedMs)
        {
            return new ProbeOutcome(true, null, elapsedMs, false, true);
        }

        public static ProbeOutcome Failure(string error, int elapsedMs)
        {
            // A null error becomes other, so failures built here never have a null Error.
            return new ProbeOutcome(false, error ?? "other", elapsedMs);
        }
    }

    public sealed class ProbeTarget
    {
        public ProbeTarget(string host, int port)
        {
            // A null host is stored as an empty string, so Host is never null.
            Host = host ?? string.Empty;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
    }
}
