namespace Cydatra.App
{
    /// <summary>
    /// What a background session status call produced.
    /// </summary>
    internal enum SessionRefreshOutcome
    {
        /// <summary>The status call answered and the caller still has access.</summary>
        Refreshed,

        /// <summary>
        /// The call failed for a reason that says nothing about the subscription;
        /// the answer is to try again later.
        /// </summary>
        TransientFailure,

        /// <summary>
        /// The subscription ended while the session was running.
        /// </summary>
        SubscriptionEnded,
    }

    /// <summary>
    /// KeepSession is value zero, so default(SessionRefreshAction) is KeepSession rather than
    /// TearDown.
    /// </summary>
    internal enum SessionRefreshAction { KeepSession, RetrySoon, Reconnect, TearDown }
}
