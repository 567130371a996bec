using System;
using System.Collections.Generic;

namespace Cydatra.App
{
    /// <summary>
    /// Keeps periodic log lines from flooding the wire: under one gate a line goes out when it
    /// says something new (another repeat key) or when the same one was last sent long enough
    /// ago. The local log always gets it.
    /// </summary>
    internal static class WireRepeatLogGate
    {
        /// <summary>The same line is sent again no sooner than this.</summary>
        public const int RepeatIntervalMs = 30 * 60 * 1000;

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Entry> Last = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public static bool ShouldSendToWire(string gateKey, string repeatKey, int nowTick)
        {
            // Null keys fold to the empty string, so a null key and "" share one gate and one
            // repeat key.
            string gate = gateKey ?? string.Empty;
            string repeat = repeatKey ?? string.Empty;
            lock (Sync)
            {
                Entry entry;
                if (Last.TryGetValue(gate, out entry) && string.Equals(entry.RepeatKey, repeat, StringComparison.Ordinal))
                {
                    // Taken unchecked so a tick counter that wraps past int.MaxValue still yields
                    // the right small age. A negative age lets the line through and restarts the
                    // window.
                    int age = unchecked(nowTick - entry.SentTick);
                    if (age >= 0 && age < RepeatIntervalMs)
                    {
                        return false;
                    }
                }
                // The entry changes only when a line is sent, so the 30-minute window runs from
                // the last send, not the last suppressed attempt.
                Last[gate] = new Entry(repeat, nowTick);
                return true;
            }
        }

        private sealed class Entry
        {
            public Entry(string repeatKey, int sentTick)
            {
                RepeatKey = repeatKey;
                SentTick = sentTick;
            }

            public string RepeatKey { get; private set; }
            public int SentTick { get; private set; }
        }
    }
}
