/*
 * RegisterAndAllow first drops timestamps older than WindowSeconds and then refuses once
 * MaxRestarts remain; only allowed restarts are recorded, so refusals never extend the block.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    // Ограничивает перезапуски после паники: не больше MaxRestarts за скользящее окно
    // в WindowSeconds секунд.
    public sealed class CorePanicRestartPolicy
    {
        public const int WindowSeconds = 600;
        public const int MaxRestarts = 6;
        private readonly List<DateTime> _restarts = new List<DateTime>();

        public bool RegisterAndAllow(DateTime nowUtc)
        {
            Prune(nowUtc);
            if (_restarts.Count >= MaxRestarts) return false;
            _restarts.Add(nowUtc);
            return true;
        }
        public int CountInWindow(DateTime nowUtc) { Prune(nowUtc); return _restarts.Count; }
        public void Reset() { _restarts.Clear(); }
        private void Prune(DateTime nowUtc)
        {
            // A restart recorded at time t stops counting once now reaches t plus 600 seconds.
            // Pruning from the front expects timestamps added in rising order.
            DateTime floor = nowUtc.AddSeconds(-WindowSeconds);
            while (_restarts.Count > 0 && _restarts[0] <= floor) _restarts.RemoveAt(0);
        }
    }
}
