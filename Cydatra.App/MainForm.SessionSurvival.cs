/*
 * Applies the result of a background session refresh on the UI side and pushes fresh account state
 * into the window. ApplySessionRefresh turns the refresh outcome into one action, keeps the
 * fetched profiles only if they still match the current location choice, re-arms the refresh
 * timer, then reconnects or tears the session down. ShowTrialBadge records the account expiry and,
 * on the UI thread, clears stale subscription errors and paywall blocks before refreshing the
 * account views.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    partial class MainForm
    {
        // One verdict for the whole refresh.
        private void ApplySessionRefresh(SessionRefreshOutcome outcome, bool hostListed, List<VlessLink> profiles, SubscriptionResult fetched)
        {
            // Cleared before any early return, so the busy flag never outlives this call.
            _refreshBusy = false;
            if (_state != ConnectionState.Connected) return;
            var action = SessionRefreshPolicy.Decide(outcome, hostListed);
            AppLog.Write("session_refresh " + outcome + " -> " + action);
            // The profiles were fetched before the refresh consulted the account — make sure they are still under the selection we hold.
            string listKey;
            // When KeyFor fails, the list belongs to an older location choice, so it is dropped
            // and a Reconnect becomes KeepSession.
            if (profiles != null && fetched != null
                && !SubscriptionCacheStore.KeyFor(fetched.RequestedLocation, fetched.Served, _loc.Choice, out listKey))
            {
                AppLog.Write("session_refresh: список под прежний выбор страны — не беру");
                profiles = null;
                if (action == SessionRefreshAction.Reconnect) action = SessionRefreshAction.KeepSession;
            }
            if (profiles != null)
            {
                _profiles = profiles;
                // Pinned to what was actually adopted: a pick during the fetch already re-ranked the list under the new pin.
                _profilesLocation = LinksLocationOf(fetched);
            }
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                // Stop then Start restarts the countdown: RetrySoon waits 900000 ms (15 minutes),
                // any other action waits 43200000 ms (12 hours).
                _refreshTimer.Interval = action == SessionRefreshAction.RetrySoon ? 900000 : 43200000;
                _refreshTimer.Start();
            }
            switch (action)
            {
                case SessionRefreshAction.Reconnect: BeginConnect("auto"); break;
                case SessionRefreshAction.TearDown: AppLog.Write("session_refresh_teardown: subscription ended"); FailOnUi(SubscriptionEndedNote(), true); NoteTrialBlock("session_refresh", false); break;
            }
        }

        /// <summary>
        /// A revision of -1 always fails the revision check, so this overload never clears the
        /// error card.
        /// </summary>
        private void ShowTrialBadge() { ShowTrialBadge(null, -1); }

        private void ShowTrialBadge(AccountState refreshedAccount, int subscriptionErrorRevision)
        {
            NoteSubscriptionExpiryForWait(AccountExpiresAtUtc());
            OnUi(delegate
            {
                // The activation barrier may have consumed this same probe a moment ago — the error card is then already dead.
                if (subscriptionErrorRevision >= 0 && subscriptionErrorRevision == _errorCardRevision
                    && refreshedAccount == _account
                    && _state == ConnectionState.Error && _errorNeedsSubscription && _account != null
                    && string.Equals(_account.Status, "active", StringComparison.Ordinal)
                    && !IsSignedOutBarrierUp())
                {
                    // Reached only while the shown card still carries the caller's revision and
                    // account, demands a subscription, and the account is active.
                    ResetErrorCardButtons();
                    _errorHeadline = null; _errorFix = null;
                    SetState(ConnectionState.Disconnected, "Отключено");
                }
                if (_paywallBlocked && _account != null
                    && SubscriptionAccessPolicy.ServerHealsPaywall(_account.Status))
                {
                    // The gate and any open payment form learn of the lifted block.
                    _paywallBlocked = false;
                    _autoTrialGate.NoteGranted();
                    AppLog.Write("stale trialDisabled block dropped — account is " + _account.Status);
                    if (_paymentForm != null && !_paymentForm.IsDisposed) _paymentForm.SetPaywall(false);
                }
                // These run on every call, whatever the branches above decided.
                NoteAccountForTrialNotices();
                UpdatePlanStrip();
                AdoptBroadcasts();
                if (_phoneForm != null && !_phoneForm.IsDisposed) _phoneForm.Account = _account;
            });
        }
    }
}
