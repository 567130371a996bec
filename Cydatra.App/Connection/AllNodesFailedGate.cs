using System;

namespace Cydatra.App
{
    /// <summary>
    /// Throttles the all_nodes_failed event. A circle the user started is always reported;
    /// circles of the auto-reconnect series repeat the same story, so one of them per window.
    /// </summary>
    public sealed class AllNodesFailedGate
    {
        public static readonly TimeSpan AutoWindow = TimeSpan.FromMinutes(30);

        private readonly object _sync = new object();
        /// <summary>
        /// MinValue means no auto circle was reported yet, so the first one always passes.
        /// </summary>
        private DateTime _lastAutoUtc = DateTime.MinValue;

        public bool MayEmit(bool autoReconnect, DateTime nowUtc)
        {
            if (!autoReconnect)
            {
                return true;
            }
            // The lock keeps two auto circles that arrive together from both passing.
            lock (_sync)
            {
                // A clock set back does not silence the series for good.
                if (_lastAutoUtc != DateTime.MinValue && nowUtc >= _lastAutoUtc && nowUtc - _lastAutoUtc < AutoWindow)
                {
                    return false;
                }
                // Reported at 10:00, a circle at 10:20 is dropped and one at 10:30 passes and
                // restarts the window. An earlier clock reading also passes.
                _lastAutoUtc = nowUtc;
                return true;
            }
        }
    }
}
