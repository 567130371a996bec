/*
 * Turns a failed update-check exception into short cause strings for reporting. Cause maps the
 * WebException status found by ApiRetry.WebStatusOf to one of six fixed tokens, and Wire builds
 * the outgoing line, preferring an API error with an HTTP status, then a transient network cause
 * with the uplink state, then the exception's type name.
 */
using System;
using System.Net;

namespace Cydatra.Core {
    /// <summary>
    /// Чем именно сорвалась проверка обновлений.
    /// </summary>
    public static class UpdateCheckFailure {
        public const string CauseDns = "dns";
        public const string CauseTimeout = "timeout";
        public const string CauseTls = "tls";
        public const string CauseConnect = "connect";
        public const string CauseClosed = "closed";
        public const string CauseNetwork = "network";

        /// <summary>
        /// Причина провала по статусу WebException: dns/timeout/tls/connect/closed/network.
        /// </summary>
        public static string Cause(Exception error) {
            WebExceptionStatus? status = ApiRetry.WebStatusOf(error);
            if (!status.HasValue) {
                // No recognizable status falls back to the generic "network".
                return CauseNetwork;
            }

            switch (status.Value) {
                case WebExceptionStatus.NameResolutionFailure:
                // A proxy name resolution failure also counts as DNS.
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return CauseDns;
                case WebExceptionStatus.Timeout:
                    return CauseTimeout;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return CauseTls;
                case WebExceptionStatus.ConnectFailure:
                    return CauseConnect;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    return CauseClosed;
                // Any other status, such as ProtocolError, is reported as "network".
                default:
                    return CauseNetwork;
            }
        }

        /// <summary>Запрос покинул машину, если сбой не в разрешении имени.</summary>
        public static bool RequestLeftMachine(Exception error) {
            return !ApiRetry.IsNameResolutionFailure(error);
        }

        /// <summary>
        /// Строка причины для отправки: код и HTTP-статус, сетевая причина с состоянием
        /// канала или имя типа исключения.
        /// </summary>
        public static string Wire(Exception error, bool uplinkUp) {
            if (error == null) {
                // A null exception gives "unknown" rather than throwing.
                return "unknown";
            }

            ApiException http = error as ApiException;
            // A StatusCode of 0 means no HTTP status, so such ApiExceptions fall through to the
            // network or type-name branches.
            if (http != null && http.StatusCode != 0) {
                // Example: Code "quota" with status 429 gives "quota http=429"; an empty Code
                // gives "http_error http=429".
                return (String.IsNullOrEmpty(http.Code) ? "http_error" : http.Code) + " http=" + http.StatusCode
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (IsNetwork(error)) {
                // Example: a timeout while the uplink is up gives "network_error: timeout
                // uplink=yes".
                return "network_error: " + Cause(error) + " uplink=" + (uplinkUp ? "yes" : "no");
            }

            // Short type name without namespace, e.g. "InvalidOperationException".
            return error.GetType().Name;
        }

        /// <summary>Транзиентный сбой канала.</summary>
        public static bool IsNetwork(Exception error) {
                // Whatever ApiRetry.IsTransient accepts decides whether Wire uses the network
                // form.
                return ApiRetry.IsTransient(error);
        }
    }
}
