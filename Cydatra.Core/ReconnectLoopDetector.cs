using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Notices a connection that keeps dropping: <see cref="LoopThreshold"/> automatic
    /// reconnects (or failed reconnect attempts) within <see cref="Window"/> make a loop.
    /// The first remedy is to start from another node; once that was tried and the loop goes
    /// on, <see cref="PreferDifferentNode"/> turns false and the caller stops reconnecting.
    /// A loop is reported once, when it begins.
    /// </summary>
    public sealed class ReconnectLoopDetector
    {
        /// <summary>
        /// Three cycles within the window start a loop. For example, reconnects at 0, 4 and 9
        /// minutes make the third call return the report.
        /// </summary>
        public const int LoopThreshold = 3;

        /// <summary>Ten minutes, the window_s of the reconnect_loop event.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(600);

        private readonly object _sync = new object();
        private readonly List<Cycle> _cycles = new List<Cycle>();
        private DateTime _lastStartUtc = DateTime.MinValue;
        /// <summary>
        /// -1 means no uptime is known. The next registration consumes it, so one lost session is
        /// credited to exactly one cycle.
        /// </summary>
        private int _pendingUptimeS = -1;
        private bool _inLoop;
        /// <summary>
        /// Stays true while the count remains at or above the threshold, so a continuing loop
        /// reports once. EndLoop clears it, and a later loop reports again.
        /// </summary>
        private bool _reported;
        private bool _nodeSwitched;

        /// <summary>The connected session ended; its uptime joins the next cycle.</summary>
        public void OnConnectionLost(DateTime nowUtc)
        {
            lock (_sync)
            {
                // The detector only knows when the last reconnect began: the session's uptime
                // is counted from there. A loss long after it is no loop material anyway.
                if (_lastStartUtc != DateTime.MinValue && nowUtc >= _lastStartUtc && nowUtc - _lastStartUtc <= Window)
                    _pendingUptimeS = (int)(nowUtc - _lastStartUtc).TotalSeconds;
                else
                    _pendingUptimeS = -1;
            }
        }

        /// <summary>
        /// An automatic reconnect after a lost connection begins. Returns the report when this
        /// reconnect starts a loop, otherwise null.
        /// </summary>
        public LoopReport RegisterAutoReconnect(DateTime nowUtc)
        {
            lock (_sync)
            {
                Prune(nowUtc);
                // Example: a reconnect began at 12:00:00 and the connection was lost at 12:01:30.
                // This cycle then carries 90 s of uptime.
                _cycles.Add(new Cycle(nowUtc, _pendingUptimeS));
                _pendingUptimeS = -1;
                _lastStartUtc = nowUtc;
                return Evaluate();
            }
        }

        /// <summary>
        /// One attempt of an automatic reconnect failed; it counts as a cycle without uptime.
        /// Returns the report when this attempt starts a loop, otherwise null.
        /// </summary>
        public LoopReport RegisterFailedAttempt(DateTime nowUtc)
        {
            lock (_sync)
            {
                Prune(nowUtc);
                _cycles.Add(new Cycle(nowUtc, -1));
                // A failed attempt discards any pending uptime, so that session is not credited to
                // a later successful reconnect either.
                _pendingUptimeS = -1;
                _lastStartUtc = nowUtc;
                return Evaluate();
            }
        }

        public bool LoopActive(DateTime nowUtc)
        {
            lock (_sync)
            {
                Prune(nowUtc);
                if (_cycles.Count >= LoopThreshold) return true;
                // Falling below the threshold clears the report and node-switch flags. The next
                // loop reports anew and gets its own chance on another node.
                EndLoop();
                return false;
            }
        }

        /// <summary>Cycles within the window ending now.</summary>
        public int CountInWindow(DateTime nowUtc)
        {
            lock (_sync)
            {
                Prune(nowUtc);
                return _cycles.Count;
            }
        }

        /// <summary>True while a loop is on and the switch to another node was not tried yet.</summary>
        public bool PreferDifferentNode
        {
            get
            {
                lock (_sync)
                {
                    return _inLoop && !_nodeSwitched;
                }
            }
        }

        /// <summary>The connect started from another node because of the loop.</summary>
        public void NodeSwitched()
        {
            lock (_sync)
            {
                // Ignored outside a loop, so a switch made for another reason does not use up the
                // remedy for a later loop.
                if (_inLoop) _nodeSwitched = true;
            }
        }

        private LoopReport Evaluate()
        {
            if (_cycles.Count < LoopThreshold)
            {
                EndLoop();
                return null;
            }
            _inLoop = true;
            if (_reported) return null;
            _reported = true;
            return new LoopReport(_cycles.Count, AverageUptimeS());
        }

        private void EndLoop()
        {
            _inLoop = false;
            _reported = false;
            _nodeSwitched = false;
        }

        private int AverageUptimeS()
        {
            long sum = 0;
            int known = 0;
            foreach (Cycle cycle in _cycles)
            {
                if (cycle.UptimeS < 0) continue;
                sum += cycle.UptimeS;
                known++;
            }
            // Cycles with unknown uptime are skipped, not counted as zero. The average truncates:
            // 90 s and 45 s give 67.
            return known == 0 ? 0 : (int)(sum / known);
        }

        // Drops cycles older than the window, and any stamped after "now" (the clock went back).
        private void Prune(DateTime nowUtc)
        {
            _cycles.RemoveAll(delegate(Cycle cycle)
            {
                // A cycle exactly 600 s old is already out. Cycles dated after now are dropped, so
                // a clock set back cannot keep a loop alive.
                return cycle.AtUtc > nowUtc || nowUtc - cycle.AtUtc >= Window;
            });
        }

        private sealed class Cycle
        {
            public Cycle(DateTime atUtc, int uptimeS)
            {
                AtUtc = atUtc;
                UptimeS = uptimeS;
            }

            public DateTime AtUtc { get; private set; }

            /// <summary>Uptime of the session that ended before this cycle; -1 when unknown.</summary>
            public int UptimeS { get; private set; }
        }

        /// <summary>What the reconnect_loop event tells about a loop that just began.</summary>
        public sealed class LoopReport
        {
            public LoopReport(int count, int avgUptimeS)
            {
                Count = count;
                AvgUptimeS = avgUptimeS;
            }

            /// <summary>Cycles within the window.</summary>
            public int Count { get; private set; }

            /// <summary>Average uptime of the sessions in the window that had one; 0 when none did.</summary>
            public int AvgUptimeS { get; private set; }
        }
    }
}
