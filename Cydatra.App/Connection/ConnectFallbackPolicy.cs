using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// When a connect may go ahead with the saved copy of the server list instead of a fresh one.
    /// </summary>
    public static class ConnectFallbackPolicy
    {
        /// <summary>
        /// A failure that says nothing about the account: the request did not get through, timed
        /// out, or the server was overloaded or failing. Refusals (auth, limits, bad requests)
        /// are answers and are not papered over with the saved copy.
        /// </summary>
        public static bool IsTransientApiFailure(ApiException failure)
        {
            if (failure == null)
            {
                return false;
            }
            int status = failure.StatusCode;
            // 408 timeout, 429 too many requests and any 5xx count as transient.
            if (status == 408 || status == 429 || (status >= 500 && status <= 599))
            {
                return true;
            }
            // Any other real status, such as 400, 401 or 403, is an answer from the server.
            if (status != 0)
            {
                return false;
            }
            // Status 0 means no HTTP answer came back. The codes are compared exactly.
            if (string.Equals(failure.Code, "network_error", StringComparison.Ordinal)
                || string.Equals(failure.Code, "timeout", StringComparison.Ordinal))
            {
                return true;
            }
            // Otherwise only the inner exception's type decides. A null inner exception gives
            // false.
            Exception inner = failure.InnerException;
            return inner is WebException || inner is SocketException || inner is IOException
                || inner is TimeoutException;
        }

        /// <summary>
        /// The saved copy is used only after the fresh fetch failed, when it has servers in it
        /// and the subscription it was saved for has neither ended nor run past its end date.
        /// </summary>
        public static bool ShouldConnectFromCache(bool liveFetchFailed, bool hasServers, string status,
            DateTime? expireAtUtc, DateTime nowUtc)
        {
            if (!liveFetchFailed || !hasServers)
            {
                return false;
            }
            if (ExpiredSubscriptionPolicy.IsEnded(status))
            {
                return false;
            }
            // An end date equal to now already counts as past. Without an end date the status
            // alone decides.
            return !expireAtUtc.HasValue || expireAtUtc.Value > nowUtc;
        }
    }
}
