/*
 * Polls a supplied revision source every 250 ms until it returns non-zero or null, the timeout
 * passes, or cancellation is seen. The clock and the sleep can both be replaced. Run needs SubRev
 * to be set. A value that is already non-zero or null returns NotNeeded without calling Waiting.
 */
using System;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Ожидание, пока ревизия подписки перестанет быть нулевой.
    /// </summary>
    public sealed class SubscriptionRevisionWait
    {
        public const int PollMs = 250;

        public Func<int?> SubRev;
        public Func<bool> Cancelled;
        public Action Waiting;
        public Func<int> Ticks;
        public Action<int> Sleep;

        public SubscriptionRevisionWait()
        {
            Ticks = delegate { return Environment.TickCount; };
            Sleep = Thread.Sleep;
        }

        public SubscriptionRevisionWaitOutcome Run(int timeoutMs)
        {
            if (SubRev == null) throw new InvalidOperationException("SubRev");

            int? subRev = SubRev();
            if (!subRev.HasValue || subRev.Value != 0) return SubscriptionRevisionWaitOutcome.NotNeeded;

            Action waiting = Waiting;
            if (waiting != null) waiting();

            int started = Ticks();
            // Subtracting ticks keeps elapsed time correct when TickCount wraps. A timeout of zero
            // or less skips polling and gives TimedOut unless cancelled.
            while (Ticks() - started < timeoutMs)
            {
                if (IsCancelled()) return SubscriptionRevisionWaitOutcome.Cancelled;
                Sleep(PollMs);
                subRev = SubRev();
                if (!subRev.HasValue || subRev.Value != 0) return SubscriptionRevisionWaitOutcome.Arrived;
            }
            return IsCancelled() ? SubscriptionRevisionWaitOutcome.Cancelled : SubscriptionRevisionWaitOutcome.TimedOut;
        }

        private bool IsCancelled()
        {
            Func<bool> check = Cancelled;
            return check != null && check();
        }
    }
}
