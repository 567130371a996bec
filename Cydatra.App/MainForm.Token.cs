using System;
using Cydatra.Core;

namespace Cydatra.App
{
    // The account's client token for this session. It lives in memory (_clientToken) and,
    // between launches, in the DPAPI store; the store is read once, on first use.
    partial class MainForm
    {
        // The stored token has been read (or deliberately skipped) for this session.
        private bool _tokenStoreRead;

        /// <summary>
        /// The session's client token, or null when there is none. On first use it is read
        /// from the DPAPI store, unless this session is signed out. No network.
        /// </summary>
        private string CachedToken()
        {
            bool readStore;
            lock (_accountSessionLock)
            {
                if (!string.IsNullOrEmpty(_clientToken))
                {
                    return _clientToken;
                }
                // The store is not read in demo mode, after it was read once, or while signed out
                // or signing out.
                readStore = !_demo && !_tokenStoreRead && !_accountSignedOut && !_accountSignOutInProgress;
                if (!readStore)
                {
                    return null;
                }
            }

            // The store is read outside _accountSessionLock, so file I/O never holds it; the
            // session state is checked again afterward.
            string stored = null;
            bool readOk = true;
            try
            {
                stored = _tokenStore.Load();
            }
            catch (Exception ex)
            {
                // A locked or unreadable file is tried again on the next use.
                readOk = false;
                AppLog.Write("token_store_read_fail " + ex.GetType().Name + ": " + ex.Message);
            }

            lock (_accountSessionLock)
            {
                if (readOk)
                {
                    // A successful read marks the store as read even when it was empty, so an
                    // empty store is not read again.
                    _tokenStoreRead = true;
                }
                // A sign-in or sign-out that happened meanwhile wins over the file.
                if (string.IsNullOrEmpty(_clientToken) && !string.IsNullOrEmpty(stored)
                    && !_accountSignedOut && !_accountSignOutInProgress)
                {
                    _clientToken = stored;
                }
                // An empty token is reported as null.
                return string.IsNullOrEmpty(_clientToken) ? null : _clientToken;
            }
        }

        /// <summary>
        /// The session's client token, creating the anonymous account on first need (the buy,
        /// chat and account flows). Blocking network call: never on the UI thread.
        /// A signed-out session gets no silent account: it throws <see cref="ApiException"/>
        /// with <c>AuthRequiredCode</c>, and the caller opens sign-in.
        /// </summary>
        private string EnsureClientToken()
        {
            // Fast path without _tokenLock when a token is already known.
            string token = CachedToken();
            if (!string.IsNullOrEmpty(token))
            {
                return token;
            }
            // One account per machine: concurrent callers wait for the first request.
            lock (_tokenLock)
            {
                // Checked again under _tokenLock: a caller that waited here gets the token the
                // first caller created.
                token = CachedToken();
                if (!string.IsNullOrEmpty(token))
                {
                    return token;
                }

                int epoch;
                lock (_accountSessionLock)
                {
                    if (_accountSignedOut || _accountSignOutInProgress)
                    {
                        throw new ApiException(401, AuthRequiredCode, "signed out: sign in to continue");
                    }
                    // Captured before the network call, so a sign-in, sign-out or account switch
                    // during the request is detected afterward.
                    epoch = _accountEpoch;
                }

                AccountState created = _api.RequestTrial(Environment.MachineName,
                    AppSettings.OsDescription, AppSettings.AppVersion);
                string fresh = created == null ? null : created.ClientToken;
                if (string.IsNullOrEmpty(fresh))
                {
                    AppLog.Write("client_token_acquire: server returned no token");
                    // No token from the server yields null, not an exception; callers must handle
                    // null.
                    return null;
                }

                lock (_accountSessionLock)
                {
                    if (_accountSignOutInProgress || epoch != _accountEpoch)
                    {
                        AppLog.Write("client_token_acquire: session changed during the request, token dropped");
                        throw new ApiException(401, AuthRequiredCode, "session changed: sign in to continue");
                    }
                    if (!string.IsNullOrEmpty(_clientToken))
                    {
                        // Someone signed in meanwhile: that session stays.
                        return _clientToken;
                    }
                    _clientToken = fresh;
                    // The store is not read after this; the in-memory token wins.
                    _tokenStoreRead = true;
                    if (_account == null)
                    {
                        // An account already loaded is kept; only a missing one takes the trial
                        // response.
                        _account = created;
                    }
                }

                // Saved outside _accountSessionLock, so the file write never blocks session state.
                try
                {
                    _tokenStore.Save(fresh);
                }
                catch (Exception ex)
                {
                    // The session keeps the token in memory; the next launch asks again.
                    AppLog.Write("token_store_save_fail " + ex.GetType().Name + ": " + ex.Message);
                }
                AppLog.Write("client_token_acquire: new session token"
                    + (created.TrialGranted == false ? " (no trial: " + (created.TrialReason ?? "-") + ")" : string.Empty));
                // The new token goes where one read at start goes: the /me refresh hands it to the
                // heartbeat and the telemetry owner; attribution and the quest list follow.
                SuspendTelemetryOwner();
                QueueAttributionBind(fresh);
                RefreshAccountAsync();
                OnUi(delegate { QueueQuestFetch("token", true); });
                return fresh;
            }
        }

        /// <summary>
        /// The server refused <paramref name="token"/> (HTTP 401): drop it from memory and from
        /// the store, unless the session moved on since the call was made (other epoch or token).
        /// An account with an email then has to sign in again rather than get a silent new one.
        /// </summary>
        private void ForgetClientToken(string token, int accountEpoch)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            bool hadEmail;
            lock (_accountSessionLock)
            {
                // A refusal of an old request is ignored once the epoch or token has moved on, or
                // a sign-out is under way.
                if (accountEpoch != _accountEpoch || _accountSignOutInProgress
                    || !string.Equals(_clientToken, token, StringComparison.Ordinal))
                {
                    AppLog.Write("client_token_forget skip: session changed");
                    return;
                }
                _clientToken = null;
                // The file holds the same refused token: do not read it back.
                _tokenStoreRead = true;
                // Only an account with an email is marked signed out. An anonymous one can get a
                // new account from EnsureClientToken on next need.
                hadEmail = !string.IsNullOrEmpty(_accountEmail);
                if (hadEmail)
                {
                    _accountSignedOut = true;
                }
            }

            try
            {
                string stored = _tokenStore.Load();
                // The store is cleared only while it still holds the refused token, so a newer
                // token saved meanwhile survives.
                if (string.Equals(stored, token, StringComparison.Ordinal))
                {
                    _tokenStore.Save(null);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("token_store_clear_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            if (hadEmail)
            {
                try
                {
                    AppSettings.AccountSignedOut = true;
                }
                catch (Exception ex)
                {
                    AppLog.Write("signed_out_mark_fail " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            AppLog.Write("client_token_forget: server refused the session token"
                + (hadEmail ? ", sign-in required" : string.Empty));
        }
    }
}
