/*
 * Arms a single reconnect retry at failure time, but only when the subscription revision was
 * missing or zero. The retry is granted once if a later non-zero revision arrives for the same
 * card revision while an error is shown. One lock guards all state.
 */
namespace Cydatra.Core
{
    /// <summary>
    /// Один повтор подключения, когда после ошибки пришла ненулевая ревизия подписки.
    /// </summary>
    public sealed class SubscriptionRevisionRetry
    {
        private readonly object _sync = new object();
        private bool _armed;
        private int _cardRevision;

        public bool Arm(int cardRevision, int? subRevAtFailure)
        {
            lock (_sync)
            {
                _armed = !subRevAtFailure.HasValue || subRevAtFailure.Value == 0;
                _cardRevision = cardRevision;
                return _armed;
            }
        }

        public void Disarm()
        {
            lock (_sync)
            {
                _armed = false;
            }
        }

        public bool ShouldRetry(bool errorShown, int cardRevision, int newSubRev)
        {
            lock (_sync)
            {
                if (!_armed || !errorShown || cardRevision != _cardRevision || newSubRev == 0) return false;
                // Disarming before returning true makes the retry one-shot.
                _armed = false;
                return true;
            }
        }
    }
}
