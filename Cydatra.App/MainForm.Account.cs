using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cydatra.Core;

namespace Cydatra.App
{
    // The account session: who the window works for, the epoch that keeps a late answer from a previous
    // account out of the current one, the signed-out barrier, /me refreshes, the stored account snapshot,
    // and the attribution pilot that rides on sign-ins.
    partial class MainForm
    {
        // One /me refresh runs at a time; a request during a run asks for one more pass.
        private int _accountRefreshBusy;
        /// <summary>
        /// Set to 1 by every refresh request and cleared by the worker before each pass.
        /// </summary>
        private int _accountRefreshAgain;

        // ---------- epoch and barrier ----------

        // The epoch an asynchronous piece of work starts under. Sign-out and sign-in move it on.
        private int CurrentAccountEpoch()
        {
            // Read without the lock: this is only the starting point, and later checks compare it
            // under the lock.
            return Volatile.Read(ref _accountEpoch);
        }

        // True while the account the work started under is still the window's account.
        private bool IsAccountEpochCurrent(int accountEpoch)
        {
            lock (_accountSessionLock)
            {
                return !_accountSignOutInProgress && accountEpoch == _accountEpoch;
            }
        }

        // The same, and the session token the work used is still the window's token.
        private bool IsAccountSessionCurrent(int accountEpoch, string token)
        {
            lock (_accountSessionLock)
            {
                return !_accountSignOutInProgress && accountEpoch == _accountEpoch
                    && string.Equals(_clientToken, token, StringComparison.Ordinal);
            }
        }

        // The user signed out (or is signing out): nothing may quietly start a session for them —
        // no silent /trial, no account calls; the way back is the sign-in screen.
        private bool IsSignedOutBarrierUp()
        {
            lock (_accountSessionLock)
            {
                return _accountSignedOut || _accountSignOutInProgress;
            }
        }

        // A server session for this token has just become the window's (sign-in, a token renewed by a screen):
        // the barrier comes down, the epoch moves on so older answers stay out, the heartbeat speaks for it.
        private void MarkServerSessionActive(string token)
        {
            if (_demo || string.IsNullOrEmpty(token)) return;
            bool wasSignedOut;
            lock (_accountSessionLock)
            {
                wasSignedOut = _accountSignedOut;
                _accountSignedOut = false;
                // The epoch moves on even when the account is unchanged. Work that started before
                // this point is no longer current.
                _accountEpoch++;
                AccountState account = _account;
                // The snapshot is saved only when the known account belongs to this token.
                // Otherwise AdoptAccount saves it once /me answers.
                if (account != null && string.Equals(account.ClientToken, token, StringComparison.Ordinal))
                    SaveAccountSnapshot(account);
            }
            // The setting is written outside the lock. A failure is only logged, because the
            // in-memory state has already changed.
            try
            {
                AppSettings.AccountSignedOut = false;
            }
            catch (Exception ex)
            {
                AppLog.Write("account_signed_out_save_fail " + ex.GetType().Name);
            }
            HeartbeatClient pulse = _pulse;
            if (pulse != null) pulse.SetClientToken(token);
            AppLog.Write("account: session active" + (wasSignedOut ? " (after sign-out)" : string.Empty));
            CheckLocationsSession();
        }

        // "Выйти": the connection goes first (its last report still belongs to the leaving account), then
        // everything bound to the account — token, snapshot, key cache, offers, broadcasts — and the barrier goes up.
        private void SignOutAccount()
        {
            if (_demo) return;
            lock (_accountSessionLock)
            {
                // Re-entry guard. A second sign-out while one is running returns at once.
                if (_accountSignOutInProgress) return;
            }
            AppLog.Write("account: sign-out requested");
            if (_state == ConnectionState.Connected || _state == ConnectionState.Connecting)
                Disconnect(true);

            lock (_accountSessionLock)
            {
                _accountSignOutInProgress = true;
                // The epoch moves on here and again in the finally block. Work that started in
                // between is dropped too.
                _accountEpoch++;
                _accountSignedOut = true;
                _account = null;
                SaveAccountSnapshot(null);
            }
            try
            {
                try
                {
                    _tokenStore.Save(null);
                }
                catch (Exception ex)
                {
                    AppLog.Write("sign_out_token_delete_fail " + ex.GetType().Name + ": " + ex.Message);
                }
                lock (_accountSessionLock)
                {
                    // The token is cleared even if deleting it from the store failed.
                    _clientToken = null;
                }
                try
                {
                    AppSettings.AccountSignedOut = true;
                    AppSettings.AccountEmail = null;
                }
                catch (Exception ex)
                {
                    AppLog.Write("sign_out_settings_fail " + ex.GetType().Name);
                }
                HeartbeatClient pulse = _pulse;
                if (pulse != null) pulse.SetClientToken(null);
                // Signed out, telemetry goes on as nobody's — the same binding a signed-out start gets.
                BindTelemetry(null, null);
                SubscriptionCacheStore.Clear();
                lock (_offerGate)
                {
                    _liveOffer = null;
                    _offerPolicy = OfferPolicy.Defaults();
                }
                _outstandingPaymentUtc = null;
            }
            finally
            {
                // Always cleared, even if a step above throws. While the flag stays set, every
                // epoch and session check fails.
                lock (_accountSessionLock)
                {
                    _accountSignOutInProgress = false;
                    // Work that started while the sign-out ran belongs to nobody either.
                    _accountEpoch++;
                }
            }

            _accountEmail = null;
            ForgetReferralIfOtherAccount(null);
            SealBroadcasts("выход");
            // An error card from the leaving account is replaced by the plain disconnected state.
            if (_state == ConnectionState.Error)
            {
                ResetErrorCardButtons();
                _errorHeadline = null;
                _errorFix = null;
                SetState(ConnectionState.Disconnected, "Отключено");
            }
            UpdatePlanStrip();
            UpdateSignInLink();
            QueueQuestFetch("sign_out", true);
            CheckLocationsSession();
            AppLog.Write("account: signed out");
        }

        // ---------- /me ----------

        // Re-reads the account in the background and shows it. Needs the device id (the id's
        // resolution refreshes on its own once known) and a session; without a token there is
        // nothing to read yet — the first connect asks for the trial.
        private void RefreshAccountAsync()
        {
            if (_demo || !HasDeviceId) return;
            // The flag is set before the busy check, so a worker that is already running sees it
            // and makes one more pass.
            Interlocked.Exchange(ref _accountRefreshAgain, 1);
            // Only the caller that takes the busy slot queues a worker.
            if (Interlocked.CompareExchange(ref _accountRefreshBusy, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate { AccountRefreshWorker(); });
        }

        private void AccountRefreshWorker()
        {
            try
            {
                // The flag is cleared before each pass. A request during the pass sets it again
                // and causes another loop.
                while (Interlocked.Exchange(ref _accountRefreshAgain, 0) != 0)
                {
                    try
                    {
                        RefreshAccountOnce();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("account_refresh_fail " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _accountRefreshBusy, 0);
            }
            // A request that came between the last pass and the release gets its own pass.
            if (Volatile.Read(ref _accountRefreshAgain) != 0
                && Interlocked.CompareExchange(ref _accountRefreshBusy, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(delegate { AccountRefreshWorker(); });
            }
        }

        private void RefreshAccountOnce()
        {
            // The epoch is read before the barrier and token checks. A sign-out between them then
            // fails IsAccountSessionCurrent.
            int accountEpoch = CurrentAccountEpoch();
            if (IsSignedOutBarrierUp()) return;
            string token = CachedToken();
            if (string.IsNullOrEmpty(token) || !IsAccountSessionCurrent(accountEpoch, token)) return;
            int errorRevision = Volatile.Read(ref _errorCardRevision);
            MeRefresh me = _api.TryGetMe(token);
            if (me.Kind == MeRefreshKind.Unauthorized)
            {
                AppLog.Write("account_refresh: /me 401, session dropped");
                // A 401 drops this token, but only for the epoch it was read under.
                ForgetClientToken(token, accountEpoch);
                return;
            }
            // Any other failure keeps the current account as it is.
            if (me.Kind != MeRefreshKind.Ok || me.Account == null)
            {
                AppLog.Write("account_refresh: /me " + me.Kind
                    + (me.Error != null ? " " + me.Error.Code : string.Empty));
                return;
            }
            if (!AdoptAccount(me.Account, token, accountEpoch))
            {
                AppLog.Write("account_refresh: answer for a previous session dropped");
                return;
            }
            ShowTrialBadge(me.Account, errorRevision);
        }

        // Takes a fresh /me answer as the window's account unless the session changed hands meanwhile.
        private bool AdoptAccount(AccountState fresh, string token, int accountEpoch)
        {
            lock (_accountSessionLock)
            {
                // The check takes the same lock again, which C# allows on the same thread. The
                // check and the assignment therefore happen as one step.
                if (!IsAccountSessionCurrent(accountEpoch, token)) return false;
                _account = fresh;
                SaveAccountSnapshot(fresh);
            }
            // Heartbeat, telemetry and an open payment form are updated outside the lock.
            HeartbeatClient pulse = _pulse;
            if (pulse != null && !string.IsNullOrEmpty(token)) pulse.SetClientToken(token);
            BindTelemetryIfOwnerChanged(token, fresh);
            PaymentForm openForm = _paymentForm;
            if (openForm != null && !openForm.IsDisposed) openForm.ApplyAccount(fresh);
            return true;
        }

        // A late-bound telemetry owner (token known, identity not yet) is bound as soon as /me names the account;
        // an owner already bound to this account is left as it is.
        private void BindTelemetryIfOwnerChanged(string token, AccountState account)
        {
            if (_telemetry == null || string.IsNullOrEmpty(token) || account == null) return;
            string scope = TelemetryOwnerCache.AccountScope(account.AccountId);
            if (scope == null) return;
            lock (_accountSessionLock)
            {
                // Nothing is rebound when the live binding already has this token and account
                // scope and is not suspended.
                if (_hasDesiredTelemetryBinding && !_desiredTelemetrySuspended
                    && string.Equals(_desiredTelemetryToken, token, StringComparison.Ordinal)
                    && string.Equals(_desiredTelemetryScope, scope, StringComparison.Ordinal))
                {
                    return;
                }
            }
            BindTelemetryAccount(token, account);
        }

        // ---------- the key for a connect ----------

        // The subscription link to connect with, on a worker thread. A manual key wins; otherwise the account's
        // link from a fresh /me, or — with no session yet — from the trial this device gets. Throws ApiException
        // for a bad manual key (bad_sub_url), a required sign-in (auth_required) and /me failures, so the caller's
        // fallbacks (cache, error card) apply. Null: no link (the account says why) or the account changed hands.
        private string EnsureAccountAndSubUrl(TrialAsk ask, int accountEpoch)
        {
            if (ask == null) ask = new TrialAsk();
            string manual = SafeManualSubUrl();
            // A valid manual key is returned before any session check, so it is used even while
            // signed out. An empty one falls through to the account.
            if (!string.IsNullOrEmpty(manual))
            {
                string normalized;
                SubUrlProblem problem = SubscriptionKey.Inspect(manual, out normalized);
                if (problem == SubUrlProblem.None) return normalized;
                if (problem != SubUrlProblem.Empty)
                {
                    AppLog.Write(SubscriptionKey.LogLine(true, problem));
                    throw new ApiException(400, BadSubUrlCode, SubscriptionKey.Message(problem) ?? SubscriptionKey.NotAKeyText);
                }
            }

            // With no manual key, a signed-out window refuses to connect instead of asking for a
            // trial.
            if (IsSignedOutBarrierUp())
                throw new ApiException(401, AuthRequiredCode, SignedOutConnectText);
            string token = CachedToken();
            // The epoch is checked after the token is read, so a token from a newer account is not
            // used.
            if (!IsAccountEpochCurrent(accountEpoch)) return null;
            if (string.IsNullOrEmpty(token)) return RequestTrialAccount(ask, accountEpoch);

            int errorRevision = Volatile.Read(ref _errorCardRevision);
            MeRefresh me = _api.TryGetMe(token);
            if (me.Kind == MeRefreshKind.Unauthorized)
            {
                AppLog.Write("account: /me 401, session dropped — sign-in needed");
                ForgetClientToken(token, accountEpoch);
                throw new ApiException(401, AuthRequiredCode, SignedOutSignInText, me.Error);
            }
            if (me.Kind != MeRefreshKind.Ok || me.Account == null)
            {
                AccountState known = _account;
                string knownUrl = known == null ? null : ServerSubUrlOrNull(known.SubUrl);
                // Only a transient /me failure falls back to the last known key, and only while
                // the session is still current. A 401 never falls back.
                if (me.Kind == MeRefreshKind.Transient && knownUrl != null && IsAccountSessionCurrent(accountEpoch, token))
                {
                    AppLog.Write("account: /me " + me.Kind + " — connecting with the known key");
                    return knownUrl;
                }
                if (me.Error != null) throw me.Error;
                // An answer that is neither an error nor an account becomes a network_error with
                // code 0.
                throw new ApiException(0, "network_error", "/me: unreadable server reply");
            }

            AccountState fresh = me.Account;
            // Null when the session changed hands during the /me call.
            if (!AdoptAccount(fresh, token, accountEpoch)) return null;
            ShowTrialBadge(fresh, errorRevision);
            return ServerSubUrlOrNull(fresh.SubUrl);
        }

        // No session yet: the device asks for its trial. An automatic ask is held back after the server switched
        // trials off; a press always goes through.
        private string RequestTrialAccount(TrialAsk ask, int accountEpoch)
        {
            // An automatic ask is held while the gate says trials are off. A press always passes.
            if (!_autoTrialGate.Allows(ask.ByHand))
            {
                ask.DeniedByLever = true;
                AppLog.Write("trial: automatic request held — trials are off, waiting for a press");
                return null;
            }
            ask.Requested = true;
            AccountState account;
            try
            {
                account = _api.RequestTrial(Environment.MachineName, AppSettings.OsDescription, AppSettings.AppVersion);
            }
            catch (ApiException ex) when (string.Equals(ex.Code, SubscriptionAccess.ReasonTrialDisabled, StringComparison.Ordinal))
            {
                if (_autoTrialGate.NoteLeverRefusal())
                    AppLog.Write("trial: trials are off — automatic requests held");
                // The refusal is noted, then rethrown so the caller's fallbacks apply.
                throw;
            }
            if (account == null) return null;

            TrialGrantAnswer answer = TrialGrantPolicy.Read(account);
            AppLog.Write("trial: " + answer + " status=" + (account.Status ?? "-"));
            if (TrialGrantPolicy.DeniedByLever(account))
            {
                ask.DeniedByLever = true;
                if (_autoTrialGate.NoteLeverRefusal())
                    AppLog.Write("trial: trials are off — automatic requests held");
            }
            else if (answer == TrialGrantAnswer.Granted && _autoTrialGate.NoteGranted())
            {
                AppLog.Write("trial: granted again — automatic requests allowed");
            }

            string token = account.ClientToken;
            lock (_accountSessionLock)
            {
                // Signed out, signed in elsewhere or handed a token by another screen meanwhile: theirs stands.
                if (_accountSignOutInProgress || _accountSignedOut || accountEpoch != _accountEpoch
                    || !string.IsNullOrEmpty(_clientToken))
                {
                    return null;
                }
                // An answer without a token still becomes the window's account. Only the token
                // store, heartbeat and binds are skipped.
                if (!string.IsNullOrEmpty(token)) _clientToken = token;
                _account = account;
                SaveAccountSnapshot(account);
            }
            // Saving the token happens outside the lock. If it fails, the session lives only in
            // memory for this run.
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    _tokenStore.Save(token);
                }
                catch (Exception ex)
                {
                    AppLog.Write("trial: token save failed " + ex.GetType().Name + ": " + ex.Message);
                }
                HeartbeatClient pulse = _pulse;
                if (pulse != null) pulse.SetClientToken(token);
                BindTelemetryAccount(token, account);
                QueueAttributionBind(token);
                // The quest fetch is posted to the UI thread.
                OnUi(delegate { QueueQuestFetch("trial", true); });
            }
            ShowTrialBadge(account, -1);
            return ServerSubUrlOrNull(account.SubUrl);
        }

        // The server's link, checked like a typed one; a malformed one is logged and treated as no link.
        private static string ServerSubUrlOrNull(string subUrl)
        {
            string normalized;
            SubUrlProblem problem = SubscriptionKey.Inspect(subUrl, out normalized);
            if (problem == SubUrlProblem.None) return normalized;
            if (problem != SubUrlProblem.Empty) AppLog.Write(SubscriptionKey.LogLine(false, problem));
            return null;
        }

        // ---------- session refresh ----------

        // The twice-a-day look at a running session: is the subscription still on, is our node still listed.
        // Off a session it only refreshes the account. The verdict lands in ApplySessionRefresh.
        private void BeginSessionRefresh()
        {
            if (_demo || _shutdownStarted) return;
            if (_state != ConnectionState.Connected)
            {
                RefreshAccountAsync();
                return;
            }
            // _refreshBusy is set here and not cleared in this method.
            if (_refreshBusy) return;
            _refreshBusy = true;
            // The epoch and the active profile are taken on the calling thread, before the worker
            // starts.
            int accountEpoch = CurrentAccountEpoch();
            VlessLink active = _activeProfile;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Any exception, or an answer with nothing usable, leaves the verdict at
                // TransientFailure.
                SessionRefreshOutcome outcome = SessionRefreshOutcome.TransientFailure;
                bool hostListed = false;
                List<VlessLink> profiles = null;
                SubscriptionResult fetched = null;
                try
                {
                    string subUrl = EnsureAccountAndSubUrl(new TrialAsk(), accountEpoch);
                    // With a manual key the account status is not checked, so an ended account
                    // does not end a session on a manual key.
                    bool manual = !string.IsNullOrEmpty(SafeManualSubUrl());
                    AccountState account = _account;
                    if (!IsAccountEpochCurrent(accountEpoch))
                    {
                        AppLog.Write("session_refresh: account changed hands — no verdict");
                    }
                    else if (!manual && account != null && ExpiredSubscriptionPolicy.IsEnded(account.Status))
                    {
                        outcome = SessionRefreshOutcome.SubscriptionEnded;
                    }
                    else if (!string.IsNullOrEmpty(subUrl))
                    {
                        fetched = _subscription.Fetch(subUrl);
                        if (fetched.Expired || fetched.Suspended)
                        {
                            outcome = SessionRefreshOutcome.SubscriptionEnded;
                        }
                        else if (!fetched.Activating && fetched.Profiles.Count > 0)
                        {
                            profiles = fetched.Profiles;
                            hostListed = HostListed(profiles, active);
                            outcome = SessionRefreshOutcome.Refreshed;
                            SubscriptionCacheStore.Save(subUrl, profiles, account, fetched);
                        }
                        else
                        {
                            AppLog.Write("session_refresh: no servers in the answer (activating="
                                + (fetched.Activating ? "1" : "0") + " stub=" + (fetched.IsStub ? "1" : "0") + ")");
                        }
                    }
                    else
                    {
                        AppLog.Write("session_refresh: no key from the account");
                    }
                }
                catch (ApiException ex)
                {
                    AppLog.Write("session_refresh_fail api " + ex.Code + ": " + ex.Message);
                }
                catch (Exception ex)
                {
                    AppLog.Write("session_refresh_fail " + ex.GetType().Name + ": " + ex.Message);
                }
                SessionRefreshOutcome verdict = outcome;
                bool listed = hostListed;
                // Profiles are handed over only with a Refreshed verdict.
                List<VlessLink> adopted = verdict == SessionRefreshOutcome.Refreshed ? profiles : null;
                SubscriptionResult answer = fetched;
                OnUi(delegate { ApplySessionRefresh(verdict, listed, adopted, answer); });
            });
        }

        /// <summary>
        /// A match needs the same port and the same host, ignoring case. Other fields of the link
        /// are not compared.
        /// </summary>
        private static bool HostListed(List<VlessLink> profiles, VlessLink active)
        {
            if (profiles == null || active == null || string.IsNullOrEmpty(active.Host)) return false;
            foreach (VlessLink profile in profiles)
            {
                if (profile != null && profile.Port == active.Port
                    && string.Equals(profile.Host, active.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // ---------- snapshot ----------

        // The last known account, kept between launches so the window opens with it before /me answers.
        // The session token never goes in: it lives in the protected store.
        private void SaveAccountSnapshot(AccountState account)
        {
            if (_demo) return;
            try
            {
                // A null account clears the stored snapshot.
                AppSettings.AccountSnapshot = account == null ? null : Json.Serialize(SnapshotFields(account));
            }
            catch (Exception ex)
            {
                AppLog.Write("account_snapshot_save_fail " + ex.GetType().Name);
            }
        }

        // The constructor's start: the stored account becomes the window's until /me says otherwise.
        // A signed-out start has no account, and a leftover snapshot is removed.
        private void RestoreAccountSnapshot()
        {
            if (_demo) return;
            string stored;
            try
            {
                stored = AppSettings.AccountSnapshot;
            }
            catch (Exception ex)
            {
                AppLog.Write("account_snapshot_read_fail " + ex.GetType().Name);
                return;
            }
            if (string.IsNullOrEmpty(stored)) return;
            // The barrier is checked after reading, so a snapshot left from before a sign-out is
            // removed rather than restored.
            if (IsSignedOutBarrierUp())
            {
                SaveAccountSnapshot(null);
                return;
            }
            AccountState restored;
            try
            {
                restored = TrialApi.ReadAccountState(Json.ParseObject(stored));
            }
            catch (Exception ex)
            {
                AppLog.Write("account_snapshot unreadable (" + ex.GetType().Name + ") — dropped");
                SaveAccountSnapshot(null);
                return;
            }
            // Cleared in any case, so a restored account never carries a session token.
            restored.ClientToken = null;
            lock (_accountSessionLock)
            {
                // An account already set before this point wins over the snapshot.
                if (_account == null) _account = restored;
            }
            AppLog.Write("account_snapshot restored status=" + (restored.Status ?? "-"));
        }

        // The same field names /me uses, so the reader of /me reads the snapshot back.
        private static Dictionary<string, object> SnapshotFields(AccountState account)
        {
            var trial = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "granted", account.TrialGranted },
                { "reason", account.TrialReason },
            };
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "accountId", account.AccountId },
                { "subUrl", account.SubUrl },
                { "status", account.Status },
                { "expireAt", account.ExpireAt },
                { "daysLeft", account.DaysLeft },
                { "deviceLimit", account.DeviceLimit },
                { "autoRenew", account.AutoRenew },
                { "planTitle", account.PlanTitle },
                { "planCode", account.PlanCode },
                { "isTrial", account.IsTrial },
                { "trafficUsedBytes", account.TrafficUsedBytes },
                { "trafficLimitGb", account.TrafficLimitGb },
                { "trafficResetAt", account.TrafficResetAt },
                { "supportCode", account.SupportCode },
                { "devicesUsed", account.DevicesUsed },
                { "trial", trial },
            };
        }

        // ---------- attribution ----------

        // After the window is shown, once: the first open is staged and delivered, the day's app_active goes out,
        // and the install id is handed to payments. Waits for the device id the requests carry.
        private void StartAttribution()
        {
            AttributionCoordinator attribution = _attribution;
            if (_demo || attribution == null) return;
            if (!HasDeviceId)
            {
                // Retries itself once the device id resolves.
                ResolveDeviceIdAsync(StartAttribution);
                return;
            }
            // Runs once per process. The exchange comes after the device-id check, so a call that
            // only waits for the id does not use up the single run.
            if (Interlocked.CompareExchange(ref _attributionStarted, 1, 0) != 0) return;
            attribution.DeviceHwid = _deviceId;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    AttributionFirstOpenOutcome firstOpen = attribution.RunFirstOpen();
                    AppLog.Write("attribution start first_open=" + firstOpen + " identity=" + attribution.IdentityKind);
                    string installId = attribution.TryGetInstallId();
                    if (!string.IsNullOrEmpty(installId)) _billing.InstallId = installId;
                    attribution.RaiseAppEvent(AttributionEventNames.AppActive);
                }
                catch (Exception ex)
                {
                    AppLog.Write("attribution_start_fail " + ex.GetType().Name + ": " + ex.Message);
                }
            });
        }

        // Binds this install to the account a token belongs to (after a sign-in, a registration or a first token).
        // One worker at a time; a newer token queued meanwhile is bound after the current one.
        private void QueueAttributionBind(string token)
        {
            AttributionCoordinator attribution = AttributionReady();
            if (attribution == null || string.IsNullOrEmpty(token)) return;
            lock (_attributionBindLock)
            {
                // A queued token means a worker is running. The newest token replaces the queued
                // one and that worker picks it up.
                bool running = _attributionBindQueuedToken != null;
                _attributionBindQueuedToken = token;
                if (running) return;
            }
            ThreadPool.QueueUserWorkItem(delegate { AttributionBindWorker(attribution); });
        }

        private void AttributionBindWorker(AttributionCoordinator attribution)
        {
            while (true)
            {
                string token;
                lock (_attributionBindLock)
                {
                    token = _attributionBindQueuedToken;
                }
                try
                {
                    AttributionBindOutcome outcome = attribution.BindAuthenticated(token);
                    AppLog.Write("attribution bind result=" + outcome);
                }
                catch (Exception ex)
                {
                    AppLog.Write("attribution_bind_fail " + ex.GetType().Name);
                }
                lock (_attributionBindLock)
                {
                    // The worker stops only if no other token arrived during the bind. The same
                    // token queued again is not bound a second time.
                    if (string.Equals(_attributionBindQueuedToken, token, StringComparison.Ordinal))
                    {
                        _attributionBindQueuedToken = null;
                        return;
                    }
                }
            }
        }

        private void QueueAttributionAppEvent(string eventName)
        {
            QueueAttributionAppEvent(eventName, null);
        }

        // A funnel event (plans viewed, checkout, offer shown...) goes out off the UI thread; the coordinator
        // records it first and deduplicates by the event's own rules.
        private void QueueAttributionAppEvent(string eventName, string campaignId)
        {
            AttributionCoordinator attribution = AttributionReady();
            if (attribution == null || string.IsNullOrEmpty(eventName)) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    AttributionAppEventOutcome outcome = attribution.RaiseAppEvent(eventName, campaignId);
                    AppLog.Write("attribution app_event name=" + eventName + " result=" + outcome);
                }
                catch (Exception ex)
                {
                    AppLog.Write("attribution_app_event_fail " + eventName + " " + ex.GetType().Name);
                }
            });
        }

        // The coordinator, with the device id in place when it is known; null in previews.
        private AttributionCoordinator AttributionReady()
        {
            AttributionCoordinator attribution = _attribution;
            if (_demo || attribution == null) return null;
            // The device id is filled in late if it was not known when attribution started.
            if (string.IsNullOrEmpty(attribution.DeviceHwid) && HasDeviceId) attribution.DeviceHwid = _deviceId;
            return attribution;
        }

        // ---------- heartbeat update flag ----------

        // The heartbeat advertises a newer build: check the signed manifest once per advertised version
        // (the manifest decides; the flag only says "look now").
        private void OnPulseUpdateFlag(HeartbeatUpdateFlag flag)
        {
            if (_demo || flag == null) return;
            string version = flag.Version;
            // A flag for a version that is not newer than this build is ignored.
            if (!UpdateNoticePolicy.IsNewerSafe(AppSettings.AppVersion, version)) return;
            bool mandatory = flag.Mandatory;
            OnUi(delegate
            {
                // Deduplicated on the UI thread, where these fields are read and written. A
                // version already checked or already shown triggers no second check.
                if (string.Equals(_pulseUpdateFlagChecked, version, StringComparison.Ordinal)
                    || string.Equals(_updateNoticeVersion, version, StringComparison.Ordinal))
                {
                    return;
                }
                _pulseUpdateFlagChecked = version;
                AppLog.Write("update_flag: heartbeat advertises " + version + (mandatory ? " (mandatory)" : string.Empty)
                    + " — checking the manifest");
                QueueUpdateCheck(ConnectivityEvents.UpdateSourceHeartbeat, false);
            });
        }

        // ---------- device id ----------

        // The device id's shape (32 hex digits, as the id cache writes it), stable hashes of the same shape,
        // and how the last id was gathered.
        internal static class DeviceId
        {
            private const int IdLength = 32;

            /// <summary>
            /// Exactly 32 hex digits, in either case. Null or any other length is unusable.
            /// </summary>
            internal static bool IsUsable(string deviceId)
            {
                if (deviceId == null || deviceId.Length != IdLength) return false;
                foreach (char c in deviceId)
                {
                    bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                    if (!hex) return false;
                }
                return true;
            }

            // SHA-256 of the text, the first 32 hex digits: the same for the same text on every machine.
            internal static string Hash(string text)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                    var hex = new StringBuilder(IdLength);
                    // 32 hex digits are the first 16 bytes of the 32-byte digest. Null text hashes
                    // like empty text.
                    for (int i = 0; hex.Length < IdLength; i++)
                        hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                    return hex.ToString();
                }
            }

            internal static string LastGatherReport
            {
                get { return DeviceIdCache.LastGatherReport; }
            }
        }
    }
}
