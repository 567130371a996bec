namespace Cydatra.App
{
    /// <summary>
    /// What the periodic status refresh of a running session does with its answer.
    /// </summary>
    internal static class SessionRefreshPolicy
    {
        /// <summary>
        /// An ended subscription tears the session down; a failure that says nothing about the
        /// subscription retries soon. A good answer keeps the session while its server is still
        /// in the list and reconnects when the server was dropped from it.
        /// </summary>
        public static SessionRefreshAction Decide(SessionRefreshOutcome outcome, bool hostListed)
        {
            switch (outcome)
            {
                case SessionRefreshOutcome.SubscriptionEnded:
                    return SessionRefreshAction.TearDown;
                case SessionRefreshOutcome.TransientFailure:
                    return SessionRefreshAction.RetrySoon;
                // Any outcome other than the two above is treated as a good answer. hostListed
                // then decides between keeping the session and reconnecting.
                default:
                    return hostListed ? SessionRefreshAction.KeepSession : SessionRefreshAction.Reconnect;
            }
        }
    }
}
