using System;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Which telemetry event an API refusal during connect belongs to: the trial request when the
    /// attempt asked for a trial, the connect otherwise; and whether the API was never reached.
    /// </summary>
    internal static class ConnectFailureTelemetry
    {
        /// <summary>The code the API clients give a request that never reached the server.</summary>
        public const string NetworkErrorCode = "network_error";

        /// <summary>
        /// The event type follows only the trial flag, and the code only decides reachability. A
        /// null or differently cased code counts as having reached the API.
        /// </summary>
        public static ConnectFailureVerdict Classify(string code, bool trialRequested)
        {
            ConnectFailureVerdict verdict = new ConnectFailureVerdict();
            verdict.EventType = trialRequested ? TelemetryEventTypes.TrialRequestFail : TelemetryEventTypes.ConnectFail;
            verdict.ApiUnreachable = string.Equals(code, NetworkErrorCode, StringComparison.Ordinal);
            return verdict;
        }
    }
}
