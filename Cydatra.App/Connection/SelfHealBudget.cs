using System;
using System.Collections.Generic;

namespace Cydatra.App
{
    /// <summary>
    /// At most <see cref="MaxPerWindow"/> self_heal events go out per hour; the rest are only
    /// written to the local log.
    /// </summary>
    public sealed class SelfHealBudget
    {
        public const int MaxPerWindow = 12;
        public static readonly TimeSpan Window = TimeSpan.FromHours(1);

        private readonly object _sync = new object();
        /// <summary>
        /// Send times, oldest first. The queue never holds more than MaxPerWindow.
        /// </summary>
        private readonly Queue<DateTime> _sent = new Queue<DateTime>();

        /// <summary>True, and counted, when one more event fits into the last hour.</summary>
        public bool Allow(DateTime nowUtc)
        {
            lock (_sync)
            {
                DateTime floor = nowUtc - Window;
                // An entry exactly one hour old counts as expired (<= floor).
                while (_sent.Count > 0 && (_sent.Peek() <= floor || _sent.Peek() > nowUtc))
                {
                    // Expired, or stamped ahead of a clock that was set back.
                    _sent.Dequeue();
                }
                // Refused events are not enqueued, so a burst of refusals does not extend the
                // block.
                if (_sent.Count >= MaxPerWindow)
                {
                    return false;
                }
                _sent.Enqueue(nowUtc);
                return true;
            }
        }
    }
}
