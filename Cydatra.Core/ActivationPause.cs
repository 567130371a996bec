/*
 * Blocks the caller for up to the given milliseconds on a private monitor, and returns early when
 * another thread calls Wake.
 */
using System;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Пауза ожидания, которую можно прервать досрочно (<see cref="Wake"/>).
    /// </summary>
    public sealed class ActivationPause
    {
        private readonly object _gate = new object();

        public void Sleep(int ms, Func<bool> cancelled)
        {
            if (ms <= 0) return;
            lock (_gate)
            {
                // Cancellation is checked under the lock before waiting, because a pulse sent
                // before Wait starts is not remembered.
                if (cancelled != null && cancelled()) return;
                Monitor.Wait(_gate, ms);
            }
        }

        public void Wake()
        {
            lock (_gate)
            {
                Monitor.PulseAll(_gate);
            }
        }
    }
}
