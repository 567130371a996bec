using System;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Where a payment stands between the payment screen and the account: the screen saw
    /// it succeed, then the account refresh settles it once and opens the subscription
    /// activation window (the keys may lag the payment by a few minutes).
    /// Ticks are <see cref="Environment.TickCount"/> values. Thread-safe.
    /// </summary>
    internal sealed class PaymentSettleState
    {
        /// <summary>How long a success seen on the payment screen waits for the account refresh.</summary>
        public const int ScreenConfirmWindowMs = 10 * 60 * 1000;

        /// <summary>A payment counts as just settled for as long as its keys may still be activating.</summary>
        public const int JustSettledWindowMs = SubscriptionActivation.WindowMs;

        /// <summary>
        /// A screen signal this soon after a settle belongs to the payment already settled;
        /// a second payment cannot be made that fast.
        /// </summary>
        public const int SameSignalWindowMs = 2 * 60 * 1000;

        private readonly object _sync = new object();
        private readonly SubscriptionActivationWindow _activation;

        private bool _screenConfirmed;
        private int _screenConfirmedTick;
        private bool _settled;
        private int _settledTick;

        public PaymentSettleState(SubscriptionActivationWindow activation)
        {
            // A null activation gets its own window, so Settle can always call Open.
            _activation = activation ?? new SubscriptionActivationWindow();
        }

        /// <summary>The window in which the subscription endpoints may still be activating.</summary>
        public SubscriptionActivationWindow Activation
        {
            get { return _activation; }
        }

        /// <summary>When the last payment settled; null before any.</summary>
        public int? SettledTick
        {
            get { lock (_sync) { return _settled ? _settledTick : (int?)null; } }
        }

        /// <summary>
        /// The payment screen reports a success. Returns the log line, or null when this
        /// payment has already settled (the signal came after the refresh).
        /// </summary>
        public string NoteScreenConfirmed(int nowTick)
        {
            lock (_sync)
            {
                // Only while no screen signal is pending. A signal within two minutes of the
                // settle is dropped unrecorded, so it cannot settle the same payment twice.
                if (_settled && !_screenConfirmed && Within(_settledTick, nowTick, SameSignalWindowMs))
                {
                    return null;
                }
                // True when an earlier signal is still unconsumed and under ScreenConfirmWindowMs
                // old.
                bool repeated = ScreenConfirmedLocked(nowTick);
                _screenConfirmed = true;
                _screenConfirmedTick = nowTick;
                return "pay_succeeded_signal screen_confirmed" + (repeated ? " repeat" : string.Empty);
            }
        }

        /// <summary>The screen saw a success that the account has not settled yet.</summary>
        public bool ScreenConfirmed(int nowTick)
        {
            lock (_sync)
            {
                return ScreenConfirmedLocked(nowTick);
            }
        }

        /// <summary>
        /// The end of an account refresh after a payment. It settles when the account shows the
        /// payment (<paramref name="settled"/>) or the screen confirmed it; then it opens the
        /// activation window, records the time and consumes the screen signal. A payment that
        /// is only outstanding keeps waiting. <paramref name="why"/> is the log line.
        /// </summary>
        public bool Settle(bool settled, bool hadOutstanding, AccountState account, int nowTick, out string why)
        {
            why = null;
            lock (_sync)
            {
                // Read before the reset below. A screen signal older than ten minutes no longer
                // settles anything.
                bool confirmed = ScreenConfirmedLocked(nowTick);
                if (!settled && !confirmed)
                {
                    if (hadOutstanding)
                    {
                        why = "pay_settle wait: account does not show the payment yet";
                    }
                    // Nothing changes here, so a pending screen signal survives for the next
                    // refresh.
                    return false;
                }
                _settled = true;
                _settledTick = nowTick;
                // Consuming the signal keeps the next refresh from settling again on the same
                // screen success. It also lets NoteScreenConfirmed drop a late duplicate.
                _screenConfirmed = false;
                string evidence = settled ? (confirmed ? "account+screen" : "account") : "screen";
                why = "pay_settled by=" + evidence
                    + " outstanding=" + (hadOutstanding ? "1" : "0")
                    + " status=" + (account == null || string.IsNullOrEmpty(account.Status) ? "?" : account.Status)
                    + "; " + _activation.Open(nowTick, SubscriptionActivation.ReasonPayment);
                return true;
            }
        }

        /// <summary>A payment settled within <see cref="JustSettledWindowMs"/>.</summary>
        public bool JustSettled(int nowTick)
        {
            lock (_sync)
            {
                return JustSettledLocked(nowTick);
            }
        }

        private bool JustSettledLocked(int nowTick)
        {
            return _settled && Within(_settledTick, nowTick, JustSettledWindowMs);
        }

        private bool ScreenConfirmedLocked(int nowTick)
        {
            return _screenConfirmed && Within(_screenConfirmedTick, nowTick, ScreenConfirmWindowMs);
        }

        // Tick arithmetic wraps every 49.7 days; the difference stays right.
        private static bool Within(int sinceTick, int nowTick, int windowMs)
        {
            // Example: sinceTick int.MaxValue - 1000 and nowTick int.MinValue + 1000 give elapsed
            // 2001.
            int elapsed = unchecked(nowTick - sinceTick);
            // A sinceTick ahead of nowTick (negative elapsed) is outside every window.
            return elapsed >= 0 && elapsed < windowMs;
        }
    }
}
