namespace Cydatra.Core
{
    /// <summary>
    /// <para>
    /// Whether a session whose core the client just lost should be brought back on the user's behalf.
    /// </para>
    /// <para>
    /// A session that died while being built is not restored: restoring it would only respawn what
    /// the user had already abandoned.
    /// </para>
    /// </summary>
    /// <remarks>Pure: no I/O and no state, so every branch is checkable with a chosen value.</remarks>
    public static class CoreCrashRecoveryPolicy
    {
        /// <param name="wasConnected">The client believed its tunnel was live.</param>
        /// <param name="duringConnect">The loss happened while a connect was in progress.</param>
        /// <param name="kind">What the core's own log recorded.</param>
        /// <returns><c>true</c> when a fresh core should be spawned on the user's behalf.</returns>
        /// <remarks>
        /// A busy port, rejected settings and denied access are not restored: a silent retry cannot
        /// fix them.
        /// </remarks>
        public static bool ShouldRestoreSession(bool wasConnected, bool duringConnect, CoreFailKind kind)
        {
            // A tunnel the client did not think was live, or a loss mid-connect, is never
            // restored, whatever the failure kind.
            if (!wasConnected || duringConnect)
            {
                return false;
            }

            // Crashed and Unknown are restored, and so is any kind not excluded here; a new kind
            // that a retry cannot cure has to be added to this list.
            return kind != CoreFailKind.PortBusy
                   && kind != CoreFailKind.ConfigRejected
                   && kind != CoreFailKind.NotElevated;
        }

        /// <param name="wasConnected">The client believed its tunnel was live.</param>
        /// <param name="duringConnect">The loss happened while a connect was in progress.</param>
        /// <param name="retryHelps">The helper's exit is one a retry can cure.</param>
        /// <returns><c>true</c> when a fresh session should be brought up on the user's behalf.</returns>
        public static bool ShouldRestoreTunSession(bool wasConnected, bool duringConnect, bool retryHelps)
        {
            // Whether the helper's exit is curable is judged by the caller; all three conditions
            // must hold.
            return wasConnected && !duringConnect && retryHelps;
        }
    }
}
