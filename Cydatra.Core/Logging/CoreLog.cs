using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// The library's log. Lines go to the host's sinks; until the host sets them nothing is
    /// written. Sink failures are swallowed: logging must never break the caller.
    /// </summary>
    public static class CoreLog
    {
        /// <summary>Within this window a repeated line of one key goes to the local log only.</summary>
        public const int RepeatWindowMs = 10 * 60 * 1000;

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, RepeatState> Repeats = new Dictionary<string, RepeatState>(StringComparer.Ordinal);
        private static Action<string> _write;
        private static Action<string, string> _writeSplit;

        /// <summary>
        /// write takes a line for the local log and the wire alike; writeSplit takes the local
        /// line and the wire line separately (wire null = local only). Either may be null.
        /// </summary>
        public static void SetSink(Action<string> write, Action<string, string> writeSplit)
        {
            lock (Sync)
            {
                _write = write;
                _writeSplit = writeSplit;
                // A new sink starts with no windows, so it gets the first line of every key in
                // full.
                Repeats.Clear();
            }
        }

        public static void Write(string line)
        {
            Action<string> write;
            Action<string, string> writeSplit;
            // Sinks are called outside the lock, so a slow sink never holds up other threads that
            // log.
            lock (Sync)
            {
                write = _write;
                writeSplit = _writeSplit;
            }
            if (line == null)
            {
                return;
            }
            // When both sinks are set, write wins.
            if (write != null)
            {
                Call(write, line);
            }
            else if (writeSplit != null)
            {
                Call(writeSplit, line, line);
            }
        }

        /// <summary>
        /// A line that tends to repeat (a failing poll). The first one of a key goes out in
        /// full; further ones within RepeatWindowMs reach the local log only, and the first
        /// line after the window carries how many the wire missed: «[ещё ×N]».
        /// </summary>
        public static void WriteRepeat(string key, string line)
        {
            if (line == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(key))
            {
                Write(line);
                return;
            }
            Action<string> write;
            Action<string, string> writeSplit;
            int missed;
            bool suppress;
            lock (Sync)
            {
                write = _write;
                writeSplit = _writeSplit;
                // With no sink nothing is recorded, so no window starts for a line nobody saw.
                if (write == null && writeSplit == null)
                {
                    return;
                }
                // TickCount wraps, but the unchecked difference is still the true elapsed time for
                // gaps under about 24.8 days. The window is 600000 ms.
                int now = Environment.TickCount;
                RepeatState state;
                if (Repeats.TryGetValue(key, out state) && unchecked(now - state.WindowStartMs) < RepeatWindowMs)
                {
                    state.Missed++;
                    suppress = true;
                    missed = 0;
                }
                else
                {
                    // The count belongs to the window that just ended. Every line that goes out
                    // starts a new window.
                    missed = state == null ? 0 : state.Missed;
                    Repeats[key] = new RepeatState { WindowStartMs = now };
                    suppress = false;
                }
            }

            if (suppress)
            {
                // Without a split sink a suppressed repeat cannot stay local, so it is dropped.
                if (writeSplit != null)
                {
                    Call(writeSplit, line, null);
                }
                return;
            }
            if (missed == 0)
            {
                Write(line);
                return;
            }
            // With 3 missed, the wire line is the line, RepeatMark, "3" and the closing bracket.
            string wire = line + WireLines.RepeatMark + missed.ToString(CultureInfo.InvariantCulture) + "]";
            if (writeSplit != null)
            {
                Call(writeSplit, line, wire);
            }
            else
            {
                // With only a plain sink, the local log gets the counted line as well.
                Call(write, wire);
            }
        }

        private static void Call(Action<string> sink, string line)
        {
            try
            {
                sink(line);
            }
            catch (Exception)
            {
            }
        }

        private static void Call(Action<string, string> sink, string line, string wire)
        {
            try
            {
                sink(line, wire);
            }
            catch (Exception)
            {
            }
        }

        private sealed class RepeatState
        {
            public int WindowStartMs;
            public int Missed;
        }
    }
}
