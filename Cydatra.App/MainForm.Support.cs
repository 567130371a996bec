using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Adopt the supplier-unread count from a heartbeat answer: pulse the «Поддержка» button
        /// while the count is above the seen baseline and the chat is not open, and flash the
        /// taskbar at most once per message.
        /// </summary>
        private void UpdateSupportBlink(HeartbeatNotices notices)
        {
            int? unread = notices.SupportUnread;
            // A null count means the heartbeat carried no support count, and the current pulse
            // state stays as it is.
            if (!unread.HasValue) return; // old node: nothing to say

            // Cached so MarkSupportSeen can commit this count when the chat opens.
            _supportUnread = unread.Value;
            // A heartbeat arriving while the support section is open marks everything read instead
            // of pulsing.
            if (string.Equals(_nav.Current, "support", StringComparison.Ordinal))
            {
                // Reading it is the same thing as having read it.
                MarkSupportSeen();
                return;
            }
            int seen = SupportSeenBaseline();
            int adjusted = TrayNoticePolicy.SupportBaselineWithoutShow(unread, seen);
            // Persisted only when the policy changed it, so a steady count does not rewrite
            // settings on every heartbeat.
            if (adjusted != seen)
            {
                WriteSupportSeenBaseline(adjusted);
                seen = adjusted;
            }
            // The flash baseline gets the same adjustment but is kept apart from the button
            // baseline.
            _supportFlashBaseline = TrayNoticePolicy.SupportBaselineWithoutShow(unread, _supportFlashBaseline);
            if (!TrayNoticePolicy.ShouldBlinkSupport(unread, seen))
            {
                SetSupportBlink(false);
                if (unread.Value > 0)
                    WriteGated("pulse_support_blink", "notices: пульсации кнопки нет — счётчик не вырос сверх прочитанного (база "
                        + NoticeNum(seen) + ", счётчик " + NoticeNum(unread) + ")");
                return;
            }
            SetSupportBlink(true);
            WriteGated("pulse_support_blink", "notices: пульсация кнопки «Поддержка» включена ("
                + NoticeNum(unread) + " > " + NoticeNum(seen) + ")");

            // When the node reports the last message id, repeats are suppressed by id. Otherwise
            // they are suppressed by comparing the count against the flash baseline.
            bool byId = notices.SupportLastMessageId.HasValue;
            bool notify = byId
                ? TrayNoticePolicy.ShouldShowSupportById(notices.SupportLastMessageId, unread, _supportFlashId)
                : TrayNoticePolicy.ShouldFlashSupportTaskbar(unread, _supportFlashBaseline);
            if (!notify)
            {
                WriteGated("pulse_taskbar_flash", byId
                    ? "notices: мигания панели задач нет — про ответ #" + NoticeNum(notices.SupportLastMessageId)
                        + " уже мигали"
                    : "notices: мигания панели задач нет — счётчик не вырос сверх отмигавшего ("
                        + NoticeNum(_supportFlashBaseline) + " → " + NoticeNum(unread) + ")");
                return;
            }

            // The baselines advance only when a flash was actually requested. A flash skipped for
            // a hidden or active window can still fire on a later heartbeat.
            if (FlashTaskbarAttention())
            {
                // Remember the notification base separately from the button base, so one
                // message does not notify twice.
                if (byId)
                {
                    _supportFlashId = TrayNoticePolicy.SupportNotifiedIdAfter(
                        notices.SupportLastMessageId, _supportFlashId);
                    return;
                }
                _supportFlashBaseline = TrayNoticePolicy.SupportFlashBaselineAfterFlash(unread);
            }
        }

        /// <summary>
        /// The moment everything unread becomes read — the chat opened. Commits the seen count
        /// and stops the pulse.
        /// </summary>
        private void MarkSupportSeen()
        {
            int seenCount = TrayNoticePolicy.SupportSeenAfterOpen(_supportUnread);
            // Logged only when the seen count actually changes.
            if (seenCount != SupportSeenBaseline())
                AppLog.Write("notices: чат открыт — мигание погашено, прочитано " + NoticeNum(seenCount));
            WriteSupportSeenBaseline(seenCount);
            // Aligning the flash baseline with the seen count keeps already-read messages from
            // flashing the taskbar later.
            _supportFlashBaseline = seenCount;
            SetSupportBlink(false);
        }

        /// <summary>Turn «Поддержка» pulse on/off.</summary>
        private void SetSupportBlink(bool on)
        {
            // The side navigation may not exist yet; the taskbar flash is still stopped.
            if (_sideNav != null)
                _sideNav.SetAttention(Cydatra.App.Ui.SideNavItem.Support, on);
            // Turning the pulse off also stops a taskbar flash still running.
            if (!on) StopTaskbarAttention();
        }

        /// <summary>
        /// Flash the taskbar button (FlashWindowEx) instead of stealing focus. Skipped, and
        /// logged, when the window is hidden, not created yet or already active.
        /// </summary>
        private bool FlashTaskbarAttention()
        {
            // Form.ActiveForm is non-null whenever any form of this application has focus, so the
            // flash is requested only while the user is in another application.
            if (!Visible || !IsHandleCreated || ActiveForm != null)
            {
                WriteGated("pulse_taskbar_flash", !Visible
                    ? "notices: мигания панели задач нет — окно скрыто в трее"
                    : !IsHandleCreated ? "notices: мигания панели задач нет — окно ещё не создано"
                    : "notices: мигания панели задач нет — окно уже активно");
                return false;
            }
            // Set before the call so StopTaskbarAttention knows there is a flash of ours to stop.
            _supportFlashRequested = true;
            // FLASHW_TRAY | FLASHW_TIMERNOFG
            CallFlashWindow(14u);
            AppLog.Write("notices: мигание панели задач запрошено (FlashWindowEx)");
            return true;
        }

        /// <summary>
        /// Stop the taskbar flash we requested.
        /// </summary>
        private void StopTaskbarAttention()
        {
            // Reading Handle would create the window handle, so an uncreated window is left alone.
            // The flag makes this stop only a flash this form requested.
            if (!_supportFlashRequested || !IsHandleCreated) return;
            _supportFlashRequested = false;
            CallFlashWindow(0u);
        }

        private void CallFlashWindow(uint flags)
        {
            FlashInfo info = new FlashInfo();
            // FlashWindowEx requires cbSize to hold the structure size.
            info.CbSize = (uint)Marshal.SizeOf(typeof(FlashInfo));
            info.Hwnd = Handle;
            info.Flags = flags; // 0 = FLASHW_STOP
            // Without the FlashWindowEx entry point there is simply no flash; the notice state has
            // already been updated.
            try { FlashWindowEx(ref info); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// The persisted seen count of supplier messages, loaded once; 0 when it cannot be read.
        /// </summary>
        private int SupportSeenBaseline()
        {
            if (!_supportSeenBaseline.HasValue)
            {
                // A failed read caches 0, so the store is not retried during this run.
                try { _supportSeenBaseline = AppSettings.SupportUnreadSeen; }
                catch (Exception) { _supportSeenBaseline = 0; }
            }
            return _supportSeenBaseline.Value;
        }

        /// <summary>
        /// The only place the seen-count setting is written. The in-memory value is updated
        /// even if the settings write throws.
        /// </summary>
        private void WriteSupportSeenBaseline(int value)
        {
            // Memory first: a failing settings write still changes what this run sees.
            _supportSeenBaseline = value;
            try { AppSettings.SupportUnreadSeen = value; }
            catch (Exception) { }
        }

        /// <summary>
        /// The campaign id of the last shown offer notice, loaded once. Null when absent or
        /// unreadable.
        /// </summary>
        private string OfferNoticeCampaign()
        {
            if (!_offerNoticeCampaignLoaded)
            {
                // Marked loaded before reading, so a throwing read is not retried.
                _offerNoticeCampaignLoaded = true;
                try { _offerNoticeCampaign = AppSettings.OfferNoticeCampaign; }
                catch (Exception) { _offerNoticeCampaign = null; }
            }
            return _offerNoticeCampaign;
        }

        /// <summary>
        /// The only place the offer-notice campaign setting is written: in memory first, so a
        /// read-only or locked settings store does not change what this run sees.
        /// </summary>
        private void WriteOfferNoticeCampaign(string campaignId)
        {
            _offerNoticeCampaignLoaded = true;
            _offerNoticeCampaign = campaignId;
            _offerNoticeShownAt = DateTime.UtcNow;
            try
            {
                AppSettings.OfferNoticeCampaign = campaignId;
                // The "o" round-trip format in the invariant culture is what the RoundtripKind
                // parse in OfferNoticeCooldownPassed reads back.
                AppSettings.OfferNoticeShownAt = _offerNoticeShownAt.Value.ToString("o", CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cooldown for offer notifications: the last shown instant is loaded once; a clock that
        /// is behind the stored instant holds the cooldown.
        /// </summary>
        private bool OfferNoticeCooldownPassed(int cooldownS)
        {
            if (!_offerNoticeShownAtLoaded)
            {
                _offerNoticeShownAtLoaded = true;
                try
                {
                    string raw = AppSettings.OfferNoticeShownAt;
                    DateTime parsed;
                    // A missing or unparseable value leaves the instant null, and the cooldown
                    // then counts as passed.
                    if (!string.IsNullOrEmpty(raw) && DateTime.TryParse(raw,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out parsed))
                        _offerNoticeShownAt = parsed.ToUniversalTime();
                }
                catch (Exception) { _offerNoticeShownAt = null; }
            }
            if (!_offerNoticeShownAt.HasValue) return true;
            DateTime now = DateTime.UtcNow;
            // Stored 12:00 with the clock at 11:50 returns false until the clock passes 12:00 and
            // the cooldown then elapses.
            if (_offerNoticeShownAt.Value > now) return false; // clock behind the floor: hold
            // With cooldownS 3600 and shown at 10:00, 10:59:59 gives false and 11:00:00 gives
            // true.
            return (now - _offerNoticeShownAt.Value).TotalSeconds >= cooldownS;
        }

        /// <summary>
        /// Enable/disable the nav column's account items.
        /// </summary>
        private void SetNavigationEnabled(bool enabled)
        {
            SetSideNavAccountItemsEnabled(enabled);
        }

        // ---- chat ----

        private void OpenChat()
        {
            // opening the chat is the read
            MarkSupportSeen();
            if (!NavEnter("support")) return;
            AttachChat();
        }

        private void AttachChat()
        {
            ChatForm form = new ChatForm(_chat, CachedToken(), EnsureClientToken);
            _chatForm = form;
            form.ActionHandler = HandleChatAction;
            form.ApplySupportGate(_supportGate);
            // The flag is set before the heartbeat wait is kicked, so the woken heartbeat sees the
            // chat open.
            _supportChatOpen = true;
            KickHeartbeatWait();
            AttachSection(form, delegate
            {
                _supportChatOpen = false;
                string fromChat = form.ClientToken;
                // Only a new non-empty token from the chat is adopted. An unchanged one skips the
                // bind and refresh.
                if (!string.IsNullOrEmpty(fromChat) && fromChat != _clientToken)
                {
                    // Guest только что обзавёлся токеном в чате: удерживаем его и для инвойсов/статуса
                    _clientToken = fromChat;
                    if (_telemetry != null)
                        SuspendTelemetryOwner();
                    QueueAttributionBind(fromChat);
                    RefreshAccountAsync();
                }
                _chatForm = null;
            });
        }

        // ---- logs ----

        private void OpenLogs()
        {
            if (!NavEnter("logs")) return;
            AttachLogs();
        }

        private void AttachLogs()
        {
            if (_telemetry != null)
                AppLog.Write("diagnostics_status " + _telemetry.DiagnosticsStatus, null);
            LogsForm form = new LogsForm();
            _logsForm = form;
            // Cleared only if still this form, since OpenLogsWindow may already have replaced
            // _logsForm.
            AttachSection(form, delegate { if (_logsForm == form) _logsForm = null; });
        }

        // ---- manage devices & history (same pattern as AttachChat/AttachLogs) ----

        private void AttachDevices(string token)
        {
            if (_demo || !NavEnter("devices")) return;
            AttachSection(new DevicesForm(_api, token, !string.IsNullOrEmpty(_accountEmail)), null);
        }

        private void AttachPaymentsHistory(string token)
        {
            if (_demo || !NavEnter("payments")) return;
            AttachSection(new PaymentsHistoryForm(_api, token), null);
        }

        private void OpenLogsWindow()
        {
            // An existing logs window is restored and activated instead of opening a second one.
            if (_logsForm != null && !_logsForm.IsDisposed)
            {
                if (_logsForm.WindowState == FormWindowState.Minimized) _logsForm.WindowState = FormWindowState.Normal;
                _logsForm.Activate();
                return;
            }
            LogsForm form = new LogsForm();
            _logsForm = form;
            // Same ownership check: only the window that is still current clears the field.
            form.FormClosed += delegate { if (_logsForm == form) _logsForm = null; };
            form.Show(this);
        }

        // ---- connection ----

        private void ToggleConnection()
        {
            // Connecting counts as connected here, so pressing during a connect cancels it.
            if (_state == ConnectionState.Connected || _state == ConnectionState.Connecting)
                Disconnect(true);
            else
                ConnectByHand();
        }

        /// <summary>
        /// The "Подключиться" the user pressed.
        /// </summary>
        private void ConnectByHand()
        {
            BeginConnect("manual", true);
        }

        private void BeginConnect()
        {
            BeginConnect("manual", false);
        }

        /// <summary>Log a skipped connect; unattended sources also get the second log line.</summary>
        private void NoteConnectSkipped(string source, string reason)
        {
            string unattendedLine = ConnectSourcePolicy.IsUnattended(source)
                ? "connect_skipped source=" + source + " reason=" + reason
                : null;
            // Manual sources write one line; unattended sources also pass the same text as the
            // second line.
            AppLog.Write("connect_skipped source=" + source + " reason=" + reason, unattendedLine);
        }

        private void BeginConnect(string source)
        {
            BeginConnect(source, false);
        }

        private void BeginConnect(string source, bool byHand)
        {
            // During teardown or shutdown no attempt starts; the reason names which of the two.
            if (_teardownActive || _shutdownStarted)
            {
                NoteConnectSkipped(source, _shutdownStarted ? TunStopReasonShutdown : "teardown");
                return;
            }
            if (_state == ConnectionState.Connecting)
            {
                NoteConnectSkipped(source, "already_connecting");
                return;
            }
            // An undecided self-heal series is dropped so it does not absorb this new attempt.
            if (_selfHeal != null && !_selfHeal.Decided)
                DropSelfHeal("new attempt before a decision");
            if (!_demo && !HasDeviceId)
            {
                // resolve the device id first, then come back with the same request
                int intentEpoch = AdvanceConnectEpoch(false);
                _hwidConnectIntentEpoch = intentEpoch;
                SetState(ConnectionState.Connecting, "Подключение…");
                SetStatusHint("Определяем устройство");
                ResolveDeviceIdAsync(delegate
                {
                    // A newer attempt or a disconnect advances the epoch while the id resolves,
                    // and that drops this continuation.
                    if (IsStale(intentEpoch) || IsDisposed || Disposing) return;
                    // Back to Disconnected before re-entering. Otherwise the Connecting state set
                    // above would make the re-entry stop as already_connecting.
                    SetState(ConnectionState.Disconnected, "Отключено");
                    BeginConnect(source, byHand);
                });
                return;
            }
            // Counted only past the device-id branch, so the re-entry after resolving is the one
            // attempt that counts.
            if (_selfHeal != null) _selfHeal.NoteAttempt();
            // A signed-out device goes through sign-in and then connects, rather than starting a
            // trial.
            if (!_demo && IsSignedOutBarrierUp())
            {
                AppLog.Write("connect_signed_out: вместо тихого /trial показываем вход");
                OpenAuthThenConnect(source, byHand);
                return;
            }
            // Only without a manual subscription URL does a cached ended status block the connect.
            if (!_demo && string.IsNullOrEmpty(SafeManualSubUrl()))
            {
                AccountState account = _account;
                if (account != null && ExpiredSubscriptionPolicy.IsEnded(account.Status))
                {
                    AppLog.Write("connect_blocked_expired: cached /me status " + account.Status);
                    SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardForAccount(account);
                    if (card != SubscriptionDeniedCard.None)
                    {
                        if (card == SubscriptionDeniedCard.TrialDisabled)
                            AppLog.Write("trial_disabled: платный вход вместо пробного");
                        ShowDeniedCardOnUi(card, null, byHand);
                    }
                    else
                    {
                        TrackSubEmptyOnce("account status (cached): " + account.Status);
                        FailOnUi(SubscriptionEndedNote(), true);
                        NoteTrialBlock("cached_me", false);
                        // The ended card follows the trial notice: a trial account sees
                        // TrialEnded.
                        SubscriptionDeniedCard ended = TrialNoticeWasTrial()
                            ? SubscriptionDeniedCard.TrialEnded : SubscriptionDeniedCard.SubscriptionEnded;
                        if (SubscriptionAccessPolicy.OpensPlans(ended, byHand))
                            OpenPaywallPlans(ended);
                    }
                    DateTime now = DateTime.UtcNow;
                    // An outstanding payment refreshes at once, bypassing the ShouldRefreshStatus
                    // throttle.
                    if (HasOutstandingPayment)
                    {
                        _lastStatusRefreshUtc = now;
                        RefreshAccountAfterPaymentAsync();
                        return;
                    }
                    if (ExpiredSubscriptionPolicy.ShouldRefreshStatus(_lastStatusRefreshUtc, now))
                    {
                        _lastStatusRefreshUtc = now;
                        RefreshAccountAsync();
                    }
                    return;
                }
            }
            // Ends the no-internet wait so its timer cannot start a second attempt alongside this
            // one.
            StopNoInternetWait();
            // The epoch advances before any state changes or the worker is queued, so every
            // earlier attempt's IsStale turns true first.
            int epoch = AdvanceConnectEpoch(false);
            _connectByHand = byHand;
            _statusHint = null;
            _errorFix = null;
            _allNodesFailedStop = false;
            SetState(ConnectionState.Connecting, "Подключение…");
            AppLog.Write("connect_attempt seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " source=" + source);
            NetworkTransition.Mark(45000);
            Dictionary<string, string> fields = new Dictionary<string, string>
            {
                { "source", source ?? "manual" },
                { "mode", _selectedMode == ConnectionMode.BrowserOnly ? "browser" : "full" },
            };
            AddLocationFields(fields);
            _telemetry.Track("connect_attempt", "info", null, fields, null);
            // Copied into locals before queueing so the worker sees this attempt's values. The
            // full-tunnel request is consumed by one attempt only.
            string attemptSource = source;
            bool fullTunnelRequested = _fullTunnelRequested;
            _fullTunnelRequested = false;
            EnsureUplinkBaseline();
            ThreadPool.QueueUserWorkItem(delegate { ConnectWorker(epoch, attemptSource, fullTunnelRequested); });
        }

        /// <summary>True when this connect attempt must not commit state any more: a
        /// later connect attempt has started or the operations gate no longer owns it.</summary>
        private bool IsStale(int epoch)
        {
            return !_connectionOperations.IsCurrent(epoch);
        }

        /// <summary>Drop the core processes of a superseded attempt with no UI state change.
        /// Waits for the cleanup when off the UI thread.</summary>
        private void AbortStaleAttempt(int epoch)
        {
            // An aborting attempt that owns the resource lease marks it retired before the
            // stop is queued.
            if (_resourceAttempt == epoch) _resourceRetired = true;
            Task<bool> done = _connectionOperations.RunAsync(epoch, delegate
            {
                AppLog.Write("connect_cancelled");
                RestoreSystemProxy("abort");
                DetachTunnel();
                try { StopCore(); }
                catch (Exception stopEx) { AppLog.Write("abort_core_stop_fail " + stopEx.GetType().Name + ": " + stopEx.Message); }
            }, true);
            // Off the UI thread this blocks until cleanup ran. On the UI thread it does not block;
            // the task goes to ObserveCleanup.
            if (InvokeRequired)
            {
                // A newer attempt may already own the processes.
                if (!done.GetAwaiter().GetResult())
                {
                    AppLog.Write("connect_cancelled: newer attempt owns the processes, leaving them alone");
                    return;
                }
            }
            else
                ObserveCleanup(done);
        }

        /// <summary>Marshal a failure to the UI thread, but only when this attempt is still current
        /// (a superseded attempt must not pop its dialog over the newer one).</summary>
        private void FailUnlessStale(int epoch, string message)
        {
            FailUnlessStale(epoch, message, false);
        }

        private void FailUnlessStale(int epoch, string message, bool needsSubscription)
        {
            FailUnlessStale(epoch, message, needsSubscription, false);
        }

        private void FailUnlessStale(int epoch, string message, bool needsSubscription, bool deviceLimit)
        {
            if (IsStale(epoch)) return;
            OnCurrentUi(epoch, () => FailOnUi(message, needsSubscription, null, deviceLimit));
        }

        /// <summary>Show the denial card for a gate denial; hops to the UI thread when called
        /// from a worker.</summary>
        private void FailWithDeniedCard(int epoch, SubscriptionDeniedCard card, string serverWords)
        {
            if (InvokeRequired)
            {
                // Re-enters itself on the UI thread. The stale check below runs after the hop,
                // because the epoch can advance in between.
                OnCurrentUi(epoch, () => FailWithDeniedCard(epoch, card, serverWords));
                return;
            }
            if (IsStale(epoch)) return;
            ShowDeniedCardOnUi(card, serverWords, _connectByHand);
        }

        private void ShowDeniedCardOnUi(SubscriptionDeniedCard card, string serverWords, bool byHand)
        {
            // An ended subscription on an account that was on trial is shown as an ended trial.
            SubscriptionDeniedCard effective = card == SubscriptionDeniedCard.SubscriptionEnded
                && TrialNoticeWasTrial() ? SubscriptionDeniedCard.TrialEnded : card;
            // The paywall is marked blocked only for TrialDisabled, and every other card clears
            // it.
            _paywallBlocked = effective == SubscriptionDeniedCard.TrialDisabled;
            string why = string.IsNullOrEmpty(serverWords) ? SubscriptionAccessPolicy.Note(effective)
                : FirstSentence(serverWords);
            FailOnUi(why, SubscriptionAccessPolicy.NeedsSubscription(effective),
                deviceLimit: SubscriptionAccessPolicy.DeviceLimit(effective),
                headline: SubscriptionAccessPolicy.Headline(effective),
                supportInstead: SubscriptionAccessPolicy.Support(effective),
                denialCard: effective);
            // This uses the card as received, not the remapped one. A SubscriptionEnded card on a
            // trial account is logged as "denied:SubscriptionEnded" with the trial flag false.
            if (SubscriptionAccessPolicy.NeedsSubscription(card))
                NoteTrialBlock("denied:" + card.ToString(), card == SubscriptionDeniedCard.TrialEnded);

            // Which money screen opens is the card's decision.
            if (!SubscriptionAccessPolicy.OpensPlans(effective, byHand)) return;
            OpenPaywallPlans(effective);
        }

        /// <summary>
        /// The paywall entry: open «Подписка и оплата» on the screen chosen for the denial
        /// <paramref name="card"/>, and log whether it was shown or why it was skipped.
        /// </summary>
        private void OpenPaywallPlans(SubscriptionDeniedCard card)
        {
            string paywallReason = SubscriptionAccessPolicy.PaywallReason(card) ?? "denied";
            RestoreWindow();
            OpenPlans(SubscriptionAccessPolicy.ChoosePlan(card) ? PlansMode.Card : PlansMode.TariffOnly);
            // Counts as shown only if the payment form became the current section in a visible
            // window; otherwise the skip cause is logged.
            if (_paymentForm != null && !_paymentForm.IsDisposed
                && ReferenceEquals(_sectionForm, _paymentForm) && Visible)
            {
                _paymentForm.SetPaywall(_paywallBlocked);
                AppLog.Write("paywall_plans reason=" + paywallReason);
            }
            else
                AppLog.Write("paywall_plans_skipped reason=" + paywallReason + " cause=" + PaywallPlansSkipCause());
        }

        private string PaywallPlansSkipCause()
        {
            // Checks in priority order, so the first matching cause is reported; "nav" is what
            // remains.
            if (_demo) return "preview";
            if (_screenBusy) return "screen_busy";
            if (!HasDeviceId) return "hwid";
            if (!Visible) return "window_hidden";
            if (_sectionForm != null) return "other_section";
            return "nav";
        }

        private void FailUnlessStale(int epoch, TunnelDiagnosis diagnosis)
        {
            if (IsStale(epoch)) return;
            OnCurrentUi(epoch, () => FailOnUi(diagnosis));
        }

        private void FailOnUi(TunnelDiagnosis diagnosis)
        {
            FailOnUi(Capitalize(diagnosis.Short) + ".", false, diagnosis);
        }

        /// <summary>On the UI thread, unless the attempt is stale: close the self-heal
        /// series, disconnect and open sign-in, then connect again.</summary>
        private void RequireSignInUnlessStale(int epoch, string source)
        {
            OnUi(() =>
            {
                // Checked on the UI thread, after the hop, so an attempt superseded meanwhile does
                // not disconnect the newer one.
                if (IsStale(epoch)) return;
                CloseSelfHealWithoutSeries("failed", ConnectEpoch, _activeMode, "sign-in required");
                Disconnect(false);
                OpenAuthThenConnect(source, _connectByHand);
            });
        }

        /// <summary>Upper-case only the leading letter (Cyrillic: use the Russian culture).</summary>
        private static string Capitalize(string text)
        {
            string value = text ?? string.Empty;
            // Null becomes empty and only the first char is upper-cased: "сервер не отвечает"
            // becomes "Сервер не отвечает".
            return value.Length == 0 ? value : char.ToUpper(value[0], RussianCulture) + value.Substring(1);
        }

        private static VerifyPlan BuildVerifyPlan(VlessLink active, ConnectionMode mode, TunnelPlan plan,
            System.Collections.Generic.IList<string> probeHosts, bool ownedProbeAllowed, int localHttpPort)
        {
            // Full tunnel verifies via the dial address and the API bypass IPs. Browser-only
            // verifies via the probe hosts and the local HTTP port.
            return mode == ConnectionMode.FullTunnel
                ? VerifyPolicy.ForFullTunnel(active.Host, active.Port, plan.DialAddress, plan.ApiBypassIps, ownedProbeAllowed)
                : VerifyPolicy.ForBrowserOnly(active.Host, active.Port, probeHosts, localHttpPort);
        }

        private static bool OwnedProbeCanTraverseTunnel(TunnelPlan plan, System.Collections.Generic.IList<string> ownedProbeIps)
        {
            // No plan, or a throwing check, means the owned probe is not used.
            if (plan == null)
                return false;
            try { return VerifyPolicy.OwnedProbeCanTraverseTunnel(ownedProbeIps, plan.ServerIps); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Log one verify failure with the full record, publish the verdict for the current
        /// attempt, and report a probe failure for dead cores or tunnels.
        /// </summary>
        private void ReportVerifyFailure(VlessLink active, ConnectionMode mode, VerifyResult verify, int epoch, int attempt,
            bool hasNext, FailoverPolicy failover, string cause, int keySeenS, bool subStale, string subStaleReason, int subStaleAge, string coreDial)
        {
            AppLog.Write("connect_verified fail verdict=" + VerifyPolicy.VerdictName(verify.Verdict)
                + " stage=" + (verify.Stage ?? "-") + " err=" + (verify.Error ?? "-")
                + " direct_ok=" + verify.DirectOk + " p1=" + verify.ProbeTcpMs + "мс p2=" + verify.ProbeTunnelMs + "мс total=" + verify.ElapsedMs + "мс"
                + " node=" + active.Host + " variant=" + ClientCaps.VariantLabel(active) + " attempt=" + attempt + (cause == null ? string.Empty : " cause=" + cause)
                + " key_seen_s=" + keySeenS.ToString(CultureInfo.InvariantCulture)
                + " sub_stale=" + (subStale ? "1" : "0") + SubStaleSuffix(subStale, subStaleReason, subStaleAge)
                + " p2_primary=" + (verify.P2Primary ?? "-") + " p2_fallback=" + (verify.P2Fallback ?? "-")
                + " core_dial=" + (coreDial ?? "-")
                + (verify.HttpStatus > 0 ? " status=" + verify.HttpStatus.ToString(CultureInfo.InvariantCulture) : string.Empty)
                + (string.IsNullOrEmpty(verify.RespServer) ? string.Empty : " resp_server=\"" + verify.RespServer + "\"")
                + (string.IsNullOrEmpty(verify.RespHead) ? string.Empty : " resp_head=\"" + verify.RespHead + "\""));
            // The verdict is published only while this epoch is current, so a superseded attempt
            // cannot overwrite it.
            _connectionOperations.PublishIfCurrent(epoch, () => _lastConnectVerdict = VerifyPolicy.VerdictName(verify.Verdict));
            // Only CoreDead and TunnelDead reach telemetry; other verdicts stop after the log
            // line.
            if (verify.Verdict != VerifyVerdict.CoreDead && verify.Verdict != VerifyVerdict.TunnelDead)
                return;
            // The failover policy limits probe-fail events per node key.
            if (!failover.ShouldEmitProbeFail(FailoverPolicy.NodeKey(active)))
                return;

            ConnectContext ctx = WithLocation(new ConnectContext
            {
                LaunchSeq = _launchSeq,
                ConnectSeq = epoch,
                Attempt = attempt,
                Mode = mode == ConnectionMode.BrowserOnly ? "browser" : "full",
                ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack,
            });
            _telemetry.Enqueue(ConnectivityEvents.NodeProbeFail(ctx, active.Host, verify, hasNext, cause, keySeenS, subStale, subStaleReason, subStaleAge, ClientCaps.VariantLabel(active)));
            _telemetry.Flush();
        }

        private static string SubStaleSuffix(bool subStale, string reason, int ageS)
        {
            if (!subStale)
                return string.Empty;
            // Example: reason "" and age 30 give " sub_stale_reason=? sub_stale_age=30". A
            // negative age drops the age part.
            return " sub_stale_reason=" + (string.IsNullOrEmpty(reason) ? "?" : reason)
                + (ageS >= 0 ? " sub_stale_age=" + ageS.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        private static string VerifyFailureText(VerifyVerdict verdict)
        {
            switch (verdict)
            {
                case VerifyVerdict.CoreDead:   return "Сервер не отвечает. Попробуйте ещё раз.";
                case VerifyVerdict.TunnelDead: return "Сервер принял подключение, но не пропускает трафик. Попробуйте ещё раз.";
                // Every verdict other than the two dead ones is shown as a missing internet
                // connection.
                default:                       return "Нет доступа к интернету. Проверьте сеть — подключимся автоматически.";
            }
        }

        // ---- no-internet wait ----

        /// <summary>ms elapsed since <paramref name="tick"/>; -1 when never set.</summary>
        private static int MsSince(int? tick)
        {
            if (!tick.HasValue) return -1;
            int elapsed = Environment.TickCount - tick.Value;
            // A negative difference is reported as int.MaxValue, that is, as long ago.
            return elapsed >= 0 ? elapsed : int.MaxValue;
        }

        /// <summary>ms remaining until the current wait tick fires.</summary>
        private int MsUntilNoInternetTick()
        {
            int left = _noInternetTickDueTick - Environment.TickCount;
            // An overdue tick reports 0, not a negative delay.
            return left >= 0 ? left : 0;
        }

        private void ScheduleNoInternetTick(int delayMs)
        {
            if (_noInternetRetryTimer == null) return;
            // Delays below 1 ms are raised to 1.
            if (delayMs < 1) delayMs = 1;
            // Stopped before the interval changes so the full new delay runs from now. The due
            // tick is recorded for the nudge comparison.
            _noInternetRetryTimer.Stop();
            _noInternetRetryTimer.Interval = delayMs;
            _noInternetTickDueTick = Environment.TickCount + delayMs;
            _noInternetRetryTimer.Start();
        }

        private void StartNoInternetWait()
        {
            if (_noInternetRetryTimer == null) return;
            _noInternetWaiting = true;
            _noInternetAttempt = 1;
            ScheduleNoInternetTick(NoInternetRetryPolicy.DelayMs(_noInternetAttempt));
        }

        private void StopNoInternetWait()
        {
            _noInternetWaiting = false;
            _noInternetAttempt = 0;
            if (_noInternetRetryTimer != null)
                _noInternetRetryTimer.Stop();
        }

        /// <summary>An uplink change may bring the next tick forward, throttled by
        /// NoInternetNudgePolicy.</summary>
        private void NudgeNoInternetWait()
        {
            if (_noInternetRetryTimer == null) return;
            int delayMs = NoInternetNudgePolicy.DelayForUplinkChange(MsSince(_noInternetFullRetryTick), MsSince(_noInternetNudgeTick));
            // An uplink change moves the tick only when the policy says the new delay is worth it
            // against the time already left.
            if (!NoInternetNudgePolicy.ShouldNudge(MsUntilNoInternetTick(), delayMs))
            {
                AppLog.Write("no_internet_nudge_skipped attempt=" + _noInternetAttempt);
                return;
            }
            _noInternetNudgeTick = Environment.TickCount;
            AppLog.Write("no_internet_nudge attempt=" + _noInternetAttempt + " in_ms=" + delayMs.ToString(CultureInfo.InvariantCulture));
            ScheduleNoInternetTick(delayMs);
        }

        private void OnNoInternetRetryTimer()
        {
            if (!_noInternetWaiting || _state != ConnectionState.Error || _noInternetRetryTimer == null)
            {
                StopNoInternetWait();
                return;
            }
            // The timer repeats with the same interval, so the next due tick is one interval from
            // this firing.
            _noInternetTickDueTick = Environment.TickCount + _noInternetRetryTimer.Interval;
            // With no real uplink this tick only waits; the attempt number does not advance.
            if (!UplinkAvailability.IsRealUplinkUp()) return;
            // A probe is still running; ticks do not stack probes.
            if (_noInternetProbeBusy) return;

            // The attempt number is at least 1 even if the wait was started without one.
            int attempt = _noInternetAttempt < 1 ? 1 : _noInternetAttempt;
            IList<string> targets = ApiBypassGuard.Session.Filter(
                VerifyPolicy.BuildProbeHosts("https://vpn-service.example", SafeManualSubUrl(), null));
            _noInternetProbeBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // first reachable host on 443 wins
                bool? probeOk = null;
                // probeOk stays null with no targets, ends false when every host fails, and
                // becomes true on the first host that answers.
                foreach (string host in targets)
                {
                    ProbeOutcome outcome = NetProbes.Tcp(host, 443, 10000);
                    if (outcome != null && outcome.Ok)
                    {
                        probeOk = true;
                        break;
                    }
                    probeOk = false;
                }
                OnUi(() => FinishNoInternetProbe(attempt, probeOk));
            });
        }

        private void FinishNoInternetProbe(int attempt, bool? probeOk)
        {
            // Cleared before the state check so a wait that ended meanwhile does not leave the
            // busy flag set.
            _noInternetProbeBusy = false;
            if (!_noInternetWaiting || _state != ConnectionState.Error) return;
            if (NoInternetRetryPolicy.ShouldReconnect(probeOk, attempt))
            {
                AppLog.Write("no_internet_retry trigger=timer probe="
                    + (!probeOk.HasValue ? "skip" : probeOk.Value ? "1" : "0") + " attempt=" + attempt);
                // Recorded for NoInternetNudgePolicy, which throttles nudges against the last full
                // retry.
                _noInternetFullRetryTick = Environment.TickCount;
                // The wait ends before BeginConnect, so it is over even if the connect is skipped.
                StopNoInternetWait();
                BeginConnect("auto");
                return;
            }
            _noInternetAttempt = attempt + 1;
            ScheduleNoInternetTick(NoInternetRetryPolicy.DelayMs(_noInternetAttempt));
        }

        private void DropApiBypass(string host)
        {
            // An empty host has nothing to roll back.
            if (string.IsNullOrEmpty(host)) return;
            AppLog.Write("api_bypass_rollback host=" + host);
            // Route removal runs on the thread pool; a failure is only logged.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    IList<string> routes = _routes.DropApiBypass(host);
                    AppLog.Write("api_bypass_rollback_done host=" + host + " routes=" + routes.Count);
                }
                catch (Exception e)
                {
                    AppLog.Write("api_bypass_rollback_fail " + e.GetType().Name + ": " + e.Message);
                }
            });
        }

        /// <summary>Whether a real uplink is up; null when the check itself failed.</summary>
        private static bool? SafeHasAnyUplink()
        {
            try
            {
                return UplinkAvailability.IsRealUplinkUp();
            }
            catch (Exception e)
            {
                AppLog.Write("uplink_probe_fail " + e.GetType().Name + ": " + e.Message,
                    NetworkReadyPolicy.UplinkProbeFailLine(e.GetType().Name));
                // null means the check itself failed, which callers can tell apart from "no
                // uplink".
                return null;
            }
        }

        private void WakeNetworkWait()
        {
            // The same lock guards replacing or clearing the wait handle, so Set never hits one
            // mid-swap.
            lock (_networkWakeSync)
            {
                if (_networkWake != null)
                    _networkWake.Set();
            }
        }

        /// <summary>Count a DNS failure for the host, unless there was no link or the wait
        /// was too short to tell.</summary>
        private static void NoteGateResolveFailure(string host, bool? hasLink, int waitedMs)
        {
            // Only hasLink == false skips; a failed uplink check (null) still counts. Example:
            // 19999 ms waited is not counted, 20000 ms is.
            if (hasLink == false || waitedMs < 20000) return;
            BackendEndpoints.Instance.NoteFailure(host, "dns");
        }
    }
}
