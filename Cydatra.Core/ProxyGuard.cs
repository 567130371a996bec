namespace Cydatra.Core
{
    /// <summary>
    /// Pure decisions of the system-proxy guard, kept off the system objects so each can be pinned
    /// with fixed inputs.
    /// </summary>
    public static class ProxyGuardPolicy
    {
        /// <summary>
        /// The stuck count at which the WinINET fallback is applied.
        /// </summary>
        public const int ForceWinInetAfter = 2;

        /// <summary>
        /// The stuck count at which the user is told.
        /// </summary>
        public const int WarnUserAfter = 3;

        /// <summary>
        /// After <see cref="WarnUserAfter"/>, a record is written only on every Nth recurrence.
        /// </summary>
        /// <remarks>
        /// The first occurrences are always written, so the situation is on the record; the rest only
        /// need to show it persists.
        /// </remarks>
        public const int RepeatLogEvery = 20;

        /// <summary>
        /// Consecutive calm ticks after which the guard stops watching.
        /// </summary>
        public const int CalmTicksBeforeRest = 20;

        /// <summary>
        /// Whether a detected violation is logged on this occurrence.
        /// </summary>
        /// <param name="stuckCount">The count so far.</param>
        /// <remarks>
        /// <para>The count keeps accumulating past this; only the <i>record</i> is throttled.</para>
        /// </remarks>
        public static bool ShouldLog(int stuckCount)
        {
            // Counts 0, 1 and 2 are always logged; from 3 on only multiples of 20 (20, 40, …), so
            // 3 to 19 are silent. The count is compared as passed, without the +1 the methods
            // below add.
            if (stuckCount < WarnUserAfter)
            {
                return true;
            }

            return stuckCount % RepeatLogEvery == 0;
        }

        /// <param name="stuckCount">The count so far, before this verification's own.</param>
        /// <param name="connectionsKnown">The connection settings could be read.</param>
        /// <param name="connectionsProxyOn">Any connection carried the proxy.</param>
        /// <param name="connectionsOurs">At least one of those settings was ours.</param>
        /// <returns>
        /// <c>true</c> only at the second consecutive stuck verification, when the connection
        /// settings were read and either carry no proxy or carry ours.
        /// </returns>
        public static bool ShouldForceWinInet(int stuckCount, bool connectionsKnown, bool connectionsProxyOn, bool connectionsOurs)
        {
            // True only when stuckCount is exactly 1, so within one stuck streak the fallback is
            // offered at most once.
            if (stuckCount + 1 != ForceWinInetAfter)
            {
                return false;
            }

            // Unreadable connection settings never force the fallback.
            if (!connectionsKnown)
            {
                return false;
            }

            // A proxy on the connections that is not ours blocks the fallback.
            return !connectionsProxyOn || connectionsOurs;
        }

        /// <summary>
        /// Whether the user should be told, at this count.
        /// </summary>
        /// <param name="stuckCount">The count so far, before this verification's own.</param>
        /// <remarks>
        /// <para>Independent of <see cref="ShouldForceWinInet"/>.</para>
        /// </remarks>
        public static bool ShouldWarnUser(int stuckCount)
        {
            // True at stuckCount 2 and at every count after it, so it keeps returning true while
            // the streak lasts.
            return stuckCount + 1 >= WarnUserAfter;
        }

        /// <param name="browserSession">A browser is showing our proxy for us.</param>
        /// <param name="traceOnDisk">A prior claim was left to roll back to.</param>
        /// <param name="calmTicks">Consecutive ticks without a violation.</param>
        /// <returns>
        /// <c>false</c> only once there is nothing to protect — no browser session, no trace — and
        /// the last <see cref="CalmTicksBeforeRest"/> ticks were clean.
        /// </returns>
        public static bool ShouldKeepWatching(bool browserSession, bool traceOnDisk, int calmTicks)
        {
            // Either of these keeps the guard watching regardless of calm ticks.
            if (browserSession || traceOnDisk)
            {
                return true;
            }

            // Example: 19 calm ticks keep watching; at 20 the guard may rest.
            return calmTicks < CalmTicksBeforeRest;
        }
    }
}
