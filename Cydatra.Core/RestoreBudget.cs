/*
 * Tracks an overall time budget for a restore sequence and hands out per-command timeouts that
 * shrink as the budget runs out. The caller supplies the elapsed-time clock; a total of zero or
 * less means no overall limit, which Unlimited uses together with a clock that always reads zero.
 */
using System;

namespace Cydatra.Core {
    /// <summary>
    /// Общий бюджет времени на восстановление: таймаут каждой команды с учётом остатка.
    /// </summary>
    public sealed class RestoreBudget {
        public const int MinCommandTimeoutMs = 1500;

        private readonly int _commandTimeoutMs;
        private readonly int _totalMs;
        private readonly Func<int> _elapsedMs;

        public RestoreBudget(int commandTimeoutMs, int totalMs, Func<int> elapsedMs) {
            if (elapsedMs == null) {
                // The clock is read on every RemainingMs access, so it must be present.
                throw new ArgumentNullException("elapsedMs");
            }

            _commandTimeoutMs = commandTimeoutMs;
            _totalMs = totalMs;
            _elapsedMs = elapsedMs;
        }

        public static RestoreBudget Unlimited(int commandTimeoutMs) {
            return new RestoreBudget(commandTimeoutMs, 0, ZeroElapsed);
        }

        private static int ZeroElapsed() {
            return 0;
        }

        public bool HasTotal {
            get { return _totalMs > 0; }
        }

        public int RemainingMs {
            get {
                if (_totalMs <= 0) {
                    // int.MaxValue stands for "no limit"; HasTotal tells this case apart.
                    return int.MaxValue;
                }

                int remaining = _totalMs - _elapsedMs();
                // Overspending clamps to 0 rather than going negative.
                return remaining <= 0 ? 0 : remaining;
            }
        }

        public bool Exhausted {
            get { return _totalMs > 0 && RemainingMs <= 0; }
        }

        /// <summary>
        /// Таймаут следующей команды: полный, пока остатка хватает; иначе остаток, но не меньше
        /// минимального. При исчерпанном бюджете только критичные команды получают минимум.
        /// </summary>
        public int TimeoutFor(bool critical) {
            if (_totalMs <= 0) {
                return _commandTimeoutMs;
            }

            // The floor never exceeds the per-command timeout itself: with a 1000 ms command
            // timeout the floor is 1000.
            int floor = Math.Min(MinCommandTimeoutMs, _commandTimeoutMs);
            int remaining = RemainingMs;
            if (remaining <= 0) {
                // Example with 5000 ms per command and 20000 ms total: at 18000 ms elapsed the
                // result is 2000, at 19500 ms it is 1500, and past 20000 ms critical commands
                // still get 1500 while the others get 0.
                return critical ? floor : 0;
            }
            if (remaining >= _commandTimeoutMs) {
                return _commandTimeoutMs;
            }
            return Math.Max(remaining, floor);
        }
    }
}
