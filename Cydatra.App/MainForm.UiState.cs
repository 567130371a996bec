/*
 * Drives the connect window's visible state from one place. SetState maps a ConnectionState onto
 * the status text, dial, retry button, labels, tray menu and health timer, and it also resets
 * per-state bookkeeping such as hints, budgets and reconnect progress. The FailOnUi overloads all
 * end in one routine that tears down the tunnel, core and system proxy. That routine stores the
 * error card's flags and headline, and only then calls SetState with Error, because SetState reads
 * those fields to choose the card's text and button. ApplyDemoState seeds fake accounts and states
 * for preview renders. OnShown runs the startup sequence and decides on auto-connect, and WndProc
 * handles forwarded commands, power resume and a cancelled shutdown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Native WinForms shell for the connect workflow.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Ждём фоновое обновление только в двух состояниях: установщик уже бежит, или он ещё не стартовал — тогда
        /// ждём внешнего знака.
        /// </summary>
        private UpdateFilesWaitOutcome WaitForInstallFilesIfSetupRunning(int epoch)
        {
            // The completeness check looks for the installed files in the core executable's
            // directory, so the folder is taken from AppPaths.CoreExePath rather than from the
            // UI's own location.
            string installDir = Path.GetDirectoryName(AppPaths.CoreExePath);
            // The waiter gets every dependency as a delegate: the file check, installer detection,
            // staleness of this connect epoch, the delay and the tick clock. Thread.Sleep is the
            // delay, so any waiting blocks whichever thread calls this method.
            var waiter = new UpdateFilesWaiter(
                () => UpdateFilesWaitPolicy.AllPresent(installDir),
                InstallerPresence.IsRunning,
                () => IsStale(epoch),
                ms => Thread.Sleep(ms),
                () => Environment.TickCount);
            // Begin gives the first verdict. Only InstallerRunning leads on to the longer Wait;
            // any other first verdict is final.
            UpdateFilesWaitOutcome outcome = waiter.Begin();
            if (outcome == UpdateFilesWaitOutcome.InstallerRunning)
            {
                // The hint is set before the blocking wait so the connecting row can explain the
                // pause. SetState clears _statusHint on any state other than Connecting.
                SetStatusHint("Ждём, пока завершится обновление");
                outcome = waiter.Wait();
            }
            // Ready is the only outcome that is not logged. WaitedMs is read after the wait, so
            // the log line carries the full time spent waiting.
            if (outcome != UpdateFilesWaitOutcome.Ready)
            {
                // каждый не-Ready исход — строка в журнал.
                AppLog.Write(UpdateFilesWaitPolicy.LogLine(outcome, waiter.WaitedMs));
            }
            // The outcome goes back unchanged, and the caller decides what a non-Ready result
            // means for the connect attempt.
            return outcome;
        }

        /// <summary>Сообщение об ошибке обновления — на экран. Из сеанса выхода из системы
        /// не показываем: пользователь сам просил закрыть, и диалог из фоновой ошибки проверки ему не нужен.</summary>
        private void ShowUpdateError(string message)
        {
            // The session-ending check runs before any marshalling, so a call from a background
            // thread during sign-out returns at once and never queues a dialog.
            if (SessionEndingNow())
            {
                AppLog.Write("update_error_suppressed reason=session_ending");
                return;
            }
            if (InvokeRequired)
            {
                // Re-enters this method on the UI thread, where the session check runs again
                // before the box is shown.
                OnUi(delegate
                {
                    ShowUpdateError(message);
                });
                return;
            }
            // A modal warning box with no owner window passed, shown only on the UI thread because
            // of the check above.
            MessageBox.Show(message, "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Shortest overload: a plain failure with no subscription denial, no diagnosis and no
        /// device-limit class.
        /// </summary>
        private void FailOnUi(string message)
        {
            FailOnUi(message, false);
        }

        /// <summary>
        /// Adds only the subscription flag; every overload ends up in the seven-argument routine.
        /// </summary>
        private void FailOnUi(string message, bool needsSubscription)
        {
            FailOnUi(message, needsSubscription, null, false);
        }

        /// <summary>Error entry point carrying a classified cause.</summary>
        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix)
        {
            // Carries a classified TunnelDiagnosis. Its Headline later takes priority over every
            // other headline source.
            FailOnUi(message, needsSubscription, fix, false);
        }

        /// <summary>
        /// Классифицированный конец подключения. <paramref name="deviceLimit"/> — не текст, а КЛАСС отказа:
        /// отказ по лимиту устройств.
        /// </summary>
        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix, bool deviceLimit)
        {
            // Passes no explicit headline and no support request, and passes
            // SubscriptionDeniedCard.None. With None, whether a tariff choice is offered on a
            // denial falls back to the stored trial snapshot.
            FailOnUi(message, needsSubscription, fix, deviceLimit, null, false, SubscriptionDeniedCard.None);
        }

        private void FailOnUi(string message, bool needsSubscription, bool deviceLimit, string headline, bool supportInstead, SubscriptionDeniedCard denialCard)
        {
            // Variant without a diagnosis, so the headline argument or the subscription text
            // decides what the card says.
            FailOnUi(message, needsSubscription, null, deviceLimit, headline, supportInstead, denialCard);
        }

        // support: the error card offers contacting support instead of a retry.
        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix, bool deviceLimit, string headline, bool support, SubscriptionDeniedCard card)
        {
            // Every field write below and the SetState call must happen on the UI thread, so an
            // off-thread call re-posts the same arguments.
            if (InvokeRequired)
            {
                // A resource attempt carries its generation, so a stale one is dropped.
                int? attempt = _resourceAttempt;
                // _resourceAttempt is read once, on the calling thread, at call time. When it has
                // a value, OnCurrentUi receives that generation; otherwise the call is re-posted
                // through plain OnUi.
                if (attempt.HasValue)
                {
                    OnCurrentUi(attempt.Value, delegate
                    {
                        FailOnUi(message, needsSubscription, fix, deviceLimit, headline, support, card);
                    });
                    return;
                }
                OnUi(delegate
                {
                    FailOnUi(message, needsSubscription, fix, deviceLimit, headline, support, card);
                });
                return;
            }
            // Teardown comes first: detach the tunnel, stop the core if it runs, then restore the
            // system proxy, before any error state is shown.
            DetachTunnel();
            // A failure while stopping the core is swallowed, so the proxy restore and the error
            // card still happen.
            try
            {
                if (_core.IsRunning)
                {
                    StopCore();
                }
            }
            catch (Exception)
            {
            }
            // The reason tag passed here marks this proxy restore as coming from a failed connect.
            RestoreSystemProxy("connect-fail");
            // These fields are written before SetState(Error) because SetState reads them to pick
            // the headline, the retry button label and its visibility.
            _lastConnectFailureText = message;
            _errorNeedsSubscription = needsSubscription;
            _errorDeviceLimit = deviceLimit;
            _errorSupport = support;
            _errorFix = fix;
            // The denial headline depends on trial history: an account whose snapshot says it had
            // a trial gets the trial-ended title, any other gets the expired-subscription text.
            string _denied = needsSubscription
                ? (TrialNoticeWasTrial() ? TrialEndedNoticeTitle : "Подписка закончилась")
                : null;
            // Headline order is diagnosis, then explicit headline, then denial text, then the
            // generic failure text. Example: fix null, headline empty, needsSubscription true,
            // trial snapshot set gives TrialEndedNoticeTitle. The next step offers a tariff choice
            // only on a denial: with no classified card it follows the trial snapshot, otherwise
            // SubscriptionAccessPolicy decides.
            _errorHeadline = fix != null ? fix.Headline
                : !string.IsNullOrEmpty(headline) ? headline
                : needsSubscription ? _denied
                : "Не удалось подключиться";
            // the classified card decides whether a tariff choice is offered.
            _errorChoosePlan = needsSubscription && (card == SubscriptionDeniedCard.None
                ? TrialNoticeWasTrial() : SubscriptionAccessPolicy.ChoosePlan(card));
            // A failed connect routes through Error, not Disconnected.
            SetState(ConnectionState.Error, message);
            // After the Error state is rendered, the session's node, dial address and mode
            // fallback details are cleared. The active mode returns to the user's selected mode so
            // the mode line no longer describes the failed session.
            _nodeName = null;
            _sessionDialAddress = null;
            // Probing owned by a session is re-allowed for the next attempt.
            _sessionOwnedProbeAllowed = true;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            _activeMode = _selectedMode;
            UpdateModeLine();
            // Telemetry is flushed last, after the failure has been recorded and rendered.
            _telemetry.Flush();
        }

        /// <summary>
        /// This is the one renderer of connection state. Every caller, including FailOnUi and the
        /// demo states, passes through here, so visual rules and per-state resets live in one
        /// place.
        /// </summary>
        private void SetState(ConnectionState state, string statusText)
        {
            // Marshals to the UI thread because the body writes controls and unsynchronised
            // fields.
            if (InvokeRequired)
            {
                OnUi(delegate
                {
                    SetState(state, statusText);
                });
                return;
            }
            // Инвалидирует отложенные переходы карточки ошибки — новый сеанс
            // состояния делает их устаревшими.
            if (state == ConnectionState.Error)
            {
                // Each entry into Error bumps the revision with Interlocked, so deferred
                // error-card transitions that captured an older revision can see they are stale.
                Interlocked.Increment(ref _errorCardRevision);
            }
            if (state == ConnectionState.Connected)
            {
                // A granted tunnel lifts the paywall block and tells the auto-trial gate that
                // access was granted.
                _paywallBlocked = false;
                // a granted tunnel resets the automation gate.
                _autoTrialGate.NoteGranted();
            }
            // Any state other than Connecting drops the hint. Example: a fallback hint set during
            // Connecting disappears on Connected or Error.
            if (state != ConnectionState.Connecting)
            {
                // a hint only decorates a pending connect; once it resolves
                // (success or failure) clear it so a stale "пробуем запасной
                // способ" never lingers into the next idle/connected render.
                _statusHint = null;
            }
            // _stateSince moves only on a real change, so repeated calls with the same state keep
            // the original timestamp.
            if (_state != state)
            {
                _stateSince = DateTime.UtcNow;
            }
            // The loop detector hears only about transitions out of Connected, stamped with the
            // current UTC time.
            if (_state == ConnectionState.Connected && state != ConnectionState.Connected)
            {
                _loopDetector.OnConnectionLost(DateTime.UtcNow);
            }
            // _state is assigned before the rest of the body, because UpdateCounters and the other
            // refresh calls at the end read _state, not the parameter.
            _state = state;
            // An answer chip that outlives its prompt would otherwise ride the next reply.
            ResolveChatActionOnState(state);
            // The location view learns of the state after it has been stored.
            OnLocationStateChanged(state);
            // When the health timer exists, its failure count resets on every call, even when the
            // state repeats. The timer runs every 30 seconds only while Connected outside demo
            // mode and stops in all other states.
            if (_healthTimer != null)
            {
                // Fresh epoch for every observed state change.
                _healthFailures = 0;
                if (state == ConnectionState.Connected && !_demo)
                {
                    _healthTimer.Interval = 30000;
                    _healthTimer.Start();
                }
                else
                {
                    _healthTimer.Stop();
                }
            }
            // A live connection turns off the log loop throttle and restores both one-shot
            // port-busy recoveries.
            if (state == ConnectionState.Connected)
            {
                // A live tunnel lifts the log loop throttle.
                AppLogStream.SetLoopThrottle(false);
                // Per-connection budgets: a fresh tunnel is a fresh chance.
                _portBusySelfRetryUsed = false;
                _portBusyRepickUsed = false;
            }
            // Episode end only when this tunnel actually connected.
            if (state == ConnectionState.Connected && _selfHeal != null)
            {
                // The self-heal episode is finished with the host of the active profile, or null
                // if none is set, plus the current connect epoch and mode.
                string _healedTo = _activeProfile == null ? null : _activeProfile.Host;
                FinishSelfHeal(_selfHeal.OutcomeFor(_healedTo), ConnectEpoch, _activeMode);
            }
            // An auto-reconnect run ends on Connected, which logs the attempt number and resets
            // the counter. On Error, the next attempt is queued through OnUi; other states leave
            // the run untouched.
            if (_reconnecting)
            {
                if (state == ConnectionState.Connected)
                {
                    AppLog.Write("auto_reconnect_success attempt=" + _reconnectAttempt);
                    _reconnecting = false;
                    _reconnectAttempt = 0;
                }
                else if (state == ConnectionState.Error)
                {
                    // Each failed connect schedules the next attempt.
                    OnUi(delegate { ContinueAutoReconnect(); });
                }
            }
            // In Error the big status line shows the headline, or the generic text when it is
            // empty. The statusText goes to the error label below it instead.
            string displayStatus = state == ConnectionState.Error
                ? (string.IsNullOrEmpty(_errorHeadline) ? "Не удалось подключиться" : _errorHeadline)
                : statusText;
            _statusLabel.Text = displayStatus;
            // The font is chosen to fit the chosen text, so a long headline can get a smaller
            // size.
            _statusLabel.Font = FitHeadline(displayStatus);
            _statusLabel.ForeColor = StatusColor(state);
            _dial.State = ToUiState(state);
            // The dial stays clickable in every state except Disconnecting.
            _dial.Enabled = state != ConnectionState.Disconnecting;
            if (_modeSwitch != null)
            {
                // The mode switch is locked during both transitions and usable in settled states.
                _modeSwitch.Enabled = state != ConnectionState.Connecting
                    && state != ConnectionState.Disconnecting;
            }
            // The error label and _errorCardText carry statusText only in Error; a null statusText
            // becomes an empty string.
            _errorLabel.Text = state == ConnectionState.Error ? (statusText ?? string.Empty) : string.Empty;
            _errorCardText = state == ConnectionState.Error ? _errorLabel.Text : null;
            // An Error with an empty message hides the label but still shows the retry button.
            _errorLabel.Visible = state == ConnectionState.Error && _errorLabel.Text.Length > 0;
            _retryButton.Visible = state == ConnectionState.Error;
            // A subscription denial outranks a diagnosis: hasFix is false whenever isDenied is
            // true, and it also needs a fix kind other than None.
            bool isDenied = state == ConnectionState.Error && _errorNeedsSubscription;
            bool hasFix = state == ConnectionState.Error && !isDenied
                && _errorFix != null && _errorFix.Fix != TunnelFixKind.None;
            // device-limit: фиксированный текст кнопки.
            bool isDeviceLimit = state == ConnectionState.Error && _errorDeviceLimit;
            // A device-limit failure suppresses the support variant, so the two labels never
            // compete.
            bool isSupport = state == ConnectionState.Error && !isDeviceLimit && _errorSupport;
            bool denialChoosePlan = isDenied && _errorChoosePlan;
            // Label precedence: device limit, support, choose plan, renew, how-to-fix, then retry.
            // Example: a denial with _errorChoosePlan false and a fix present shows the renew
            // label, because the denial already hid the fix.
            _retryButton.Text = isDeviceLimit ? "Освободить устройство"
                : isSupport ? "Написать в поддержку"
                : denialChoosePlan ? "Выбрать тариф"
                : isDenied ? "Продлить"
                : hasFix ? "Как исправить"
                : "Повторить";
            // Only Error sets the button to Primary and the label colour to Danger; other states
            // keep whatever Kind was last set.
            if (state == ConnectionState.Error)
            {
                // The error card's only way out always gets primary emphasis.
                _retryButton.Kind = Cydatra.App.Ui.FlatButtonKind.Primary;
                _errorLabel.ForeColor = Brand.Danger;
            }
            // The button is resized after its text is set, since the label lengths differ.
            SizeRetryButton();
            // The notices win the timer's slot while they are shown.
            _timerLabel.Visible = state != ConnectionState.Error
                && !_extNoticeShown && !_locNoticeShown;
            // The mode label stays hidden in Error and whenever it has no text.
            _modeLabel.Visible = state != ConnectionState.Error && _modeLabel.Text.Length > 0;
            _countersLabel.Visible = state != ConnectionState.Error;
            // Leaving Connected hides the browser-extension notice and re-arms its fixed
            // confirmation, so a later session shows both again. SyncBrowserExtWatch then updates
            // the watch to match.
            if (state != ConnectionState.Connected && _extNotice != null)
            {
                // The notice belongs to the session that showed it.
                _extNoticeShown = false;
                _extNotice.Visible = false;
                // Новый сеанс показывает предупреждение расширения заново (как пилюлю).
                _browserExtFixedShown = false;
                SyncBrowserExtWatch();
            }
            // Tray items follow the busy state: Connect is enabled only when neither connected nor
            // connecting, and Disconnect is enabled only then.
            bool busy = state == ConnectionState.Connected || state == ConnectionState.Connecting;
            if (_trayConnectItem != null)
            {
                _trayConnectItem.Enabled = !busy;
                _trayDisconnectItem.Enabled = busy;
            }
            if (_trayIcon != null)
            {
                string tip = "Cydatra — " + statusText;
                // The tooltip is kept within 63 characters. Example: a 70-character tip becomes
                // its first 60 characters plus an ellipsis, 61 in all.
                _trayIcon.Text = tip.Length <= 63 ? tip : tip.Substring(0, 60) + "…";
            }
            // UpdateCounters recomputes _timerLabel.Visible with a Connected-only rule, which
            // overrides the broader non-Error rule set a few lines above.
            UpdatePlanStrip();
            UpdateCounters();
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Maps the core state to the dial's state. Disconnected, and any value not listed, falls
        /// to UiConnectionState.Disconnected.
        /// </summary>
        private static UiConnectionState ToUiState(ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Connecting:
                    return UiConnectionState.Connecting;
                case ConnectionState.Connected:
                    return UiConnectionState.Connected;
                case ConnectionState.Disconnecting:
                    return UiConnectionState.Disconnecting;
                case ConnectionState.Error:
                    return UiConnectionState.Error;
                default:
                    return UiConnectionState.Disconnected;
            }
        }

        /// <summary>
        /// Status text colour per state. Disconnected and any other state use the normal text
        /// colour.
        /// </summary>
        private static Color StatusColor(ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Connected:
                    return Brand.Success;
                case ConnectionState.Error:
                    return Brand.Danger;
                case ConnectionState.Connecting:
                    return Brand.Accent;
                case ConnectionState.Disconnecting:
                    return Brand.TextMuted;
                default:
                    return Brand.Text;
            }
        }

        /// <summary>
        /// Rendered from SetState and from elsewhere. Everything here reads _state, so it reflects
        /// the last stored state.
        /// </summary>
        private void UpdateCounters()
        {
            // The timer shows elapsed time since _sessionStartUtc only while Connected. Example: a
            // start 767 seconds ago renders 00:12:47.
            _timerLabel.Text = _state == ConnectionState.Connected
                ? (DateTime.UtcNow - _sessionStartUtc).ToString(@"hh\:mm\:ss")
                : string.Empty;
            _timerLabel.Visible = _state == ConnectionState.Connected
                && !_extNoticeShown && !_locNoticeShown;
            // While connecting, a pending hint takes the counters row in muted colour.
            if (_state == ConnectionState.Connecting && !string.IsNullOrEmpty(_statusHint))
            {
                // Connecting outranks the idle dial-target hint: the user has pressed
                // Connect, so the row should narrate *that* attempt, not the next one.
                _countersLabel.Text = _statusHint;
                _countersLabel.ForeColor = Brand.TextMuted;
            }
            else if (_state == ConnectionState.Disconnected)
            {
                // When disconnected, the row shows the plan model's dial hint, or nothing if there
                // is no model or hint.
                string dialHint = _planModel == null ? null : _planModel.DialHint;
                _countersLabel.Text = dialHint ?? string.Empty;
                _countersLabel.ForeColor = Brand.TextMuted;
            }
            else
            {
                // Connected, Disconnecting and Error clear the row. The text colour is left as it
                // was.
                _countersLabel.Text = string.Empty;
            }
            // The counters row stays hidden behind the error card and the closed-account hero.
            _countersLabel.Visible = _state != ConnectionState.Error
                && !_accountClosedHero && _countersLabel.Text.Length > 0;
            // Hero layout and the trial and service notice ticks follow every counters update, so
            // they see the fresh labels.
            LayoutHeroText();
            TickTrialNotices();
            TickServiceNotices();
        }

        /// <summary>
        /// Name order: the link's remark, then a numbered name when number is positive, then a bare
        /// generic name. Example: no remark and number 3 gives the generic name followed by 3 in
        /// invariant digits; a null link gives an empty string.
        /// </summary>
        private static string NodeDisplayName(VlessLink link, int number)
        {
            if (link == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(link.Remark))
            {
                return link.Remark;
            }
            return number > 0 ? "Сервер " + number.ToString(CultureInfo.InvariantCulture) : "Сервер";
        }

        /// <summary>
        /// Passes 0, so a link without a remark gets the unnumbered generic name.
        /// </summary>
        private static string NodeDisplayName(VlessLink link)
        {
            return NodeDisplayName(link, 0);
        }

        /// <summary>
        /// Builds one preview state. It first resets the account, profiles, mode and error-card
        /// fields to a fixed baseline, then the switch overrides only what that state needs.
        /// Because of the reset, one preview's leftovers do not carry into the next, apart from
        /// fields the baseline does not touch.
        /// </summary>
        private void ApplyDemoState(string demoState)
        {
            // Legacy alias: disconnected=anon. Everything else holds its own name.
            string state = string.IsNullOrEmpty(demoState) ? "anon" : demoState.Trim().ToLowerInvariant();
            // An empty or missing name and the legacy disconnected alias both become anon. Names
            // are trimmed and lower-cased before matching.
            if (state == "disconnected")
            {
                state = "anon";
            }

            // The baseline is a three-day trial account. Cases needing no account set it to null
            // explicitly.
            _account = DemoTrial(3);
            // The signed-out flag is collected in a local and published under _accountSessionLock
            // only after the switch.
            bool accountSignedOut = false;
            _profiles = DemoProfiles();
            _profilesLocation = "auto";
            _activeProfile = null;
            _nodeName = null;
            _selectedMode = ConnectionMode.Full;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            _browserExt = null;
            _browserExtFixedShown = false;
            _trialWasTrialSnapshot = false;
            // The error card's buttons, diagnosis and headline are cleared before any Error case
            // sets them.
            ResetErrorCardButtons();
            _errorFix = null;
            _errorHeadline = null;
            // Four names count as signed out: anon, none, signedout and paywall. They get no
            // e-mail and a zero bell badge; all others get a demo address and a badge of 2.
            bool signedOut = state == "anon" || state == "none" || state == "signedout" || state == "paywall";
            _accountEmail = signedOut ? null : "ivan@example.com";
            if (_bellButton != null)
            {
                // Bell badge for preview shots: the row paints the state directly.
                // Signed-out mocks show the grey ring like the real anonymous state.
                _bellButton.Count = signedOut ? 0 : 2;
            }

            switch (state)
            {
                case "none":
                    _account = null;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "signedout":
                    // A paid account exists on the machine but THIS session has not signed in
                    // (_accountSignedOut).
                    _account = null;
                    accountSignedOut = true;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "lastday":
                    // Zero days left makes DemoTrial set expiry six hours ahead instead of zero
                    // days.
                    _account = DemoTrial(0);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "active":
                    // Paid, auto-renewing, 143 days left, 37,000,000,000 bytes used.
                    _account = DemoPaid(143, true, 37000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "active-autorenew":
                    _account = DemoPaid(2, true, 37000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "active-ending":
                    _account = DemoPaid(2, false, 37000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "notice-autorenew":
                case "notice-expiring":
                    // Eve-of-expiry preview: the plan hero shows its bell banner.
                    _account = DemoPaid(1, state == "notice-autorenew", 37000000000L);
                    _account.ExpireAt = DateTime.UtcNow.AddHours(3).ToString("o", CultureInfo.InvariantCulture);
                    _stripNotice = new ServiceNotice
                    {
                        Id = "n_preview",
                        Kind = ServiceNoticeKind.Expiry,
                        Category = "service",
                        CreatedAtUtc = DateTime.UtcNow.AddMinutes(-2),
                        AccessUntilUtc = ServiceNotices.ParseUtc(_account.ExpireAt),
                        Autorenew = state == "notice-autorenew"
                    };
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "traffic-out":
                    // Usage of 100,000,000,000 bytes against the demo TrafficLimitGb of 100.
                    _account = DemoPaid(143, true, 100000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "family":
                    _account = DemoPaid(143, true, 212000000000L);
                    // The family preview overrides the plan code, title and device counts: 3 used
                    // of 10.
                    _account.PlanCode = "family";
                    _account.PlanTitle = "Семейная";
                    _account.DeviceLimit = 10;
                    _account.DevicesUsed = 3;
                    _account.TrafficLimitGb = NetworkDebounceMs;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "devices-over":
                    // Оверсчёт устройств: занято 5 при лимите тарифа.
                    _account = DemoPaid(81, true, 4400000000L);
                    // Five devices used against the DeviceLimit of 2 that DemoPaid sets.
                    _account.DevicesUsed = 5;
                    _account.TrafficLimitGb = 500;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "trial-traffic-out":
                    _account = DemoTrial(2);
                    // A trial whose usage is raised to 100,000,000,000 bytes, against its
                    // TrafficLimitGb of 100.
                    _account.TrafficUsedBytes = 100000000000L;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "suspended":
                    _account = DemoPaid(QuestMenuTitleMaxChars, false, 37000000000L);
                    // A non-renewing paid account whose Status is overwritten to disabled.
                    _account.Status = "disabled";
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "paywall":
                    // Only Status and DeviceLimit are set, so every other field keeps its default.
                    _account = new AccountState { Status = "expired", DeviceLimit = 2 };
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "trial-ended":
                    // An expired account with expiry one day ago. The snapshot flag set next makes
                    // the trial-ended wording apply.
                    _account = new AccountState
                    {
                        Status = "expired",
                        DaysLeft = 0,
                        DeviceLimit = 3,
                        DevicesUsed = 1,
                        ExpireAt = DateTime.UtcNow.AddDays(-1).ToString("o", CultureInfo.InvariantCulture)
                    };
                    // A returning visitor whose stored snapshot says this account had a trial.
                    _trialWasTrialSnapshot = true;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "expired":
                    _account = new AccountState
                    {
                        Status = "expired", DaysLeft = 0, DeviceLimit = 2, DevicesUsed = 1,
                        PlanTitle = "Личная", PlanCode = "personal",
                        ExpireAt = DateTime.UtcNow.AddDays(-2).ToString("o", CultureInfo.InvariantCulture)
                    };
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "denied-expired":
                case "denied-trial-ended":
                    // A connect was denied on exactly this account: the Error arm stamps the
                    // subscription headline; denied-trial-ended also arms the trial snapshot.
                    _account = new AccountState
                    {
                        Status = "expired", DaysLeft = 0, DeviceLimit = 2, DevicesUsed = 1,
                        PlanTitle = state == "denied-expired" ? "Личная" : null,
                        PlanCode = state == "denied-expired" ? "personal" : null,
                        ExpireAt = DateTime.UtcNow.AddDays(-2).ToString("o", CultureInfo.InvariantCulture)
                    };
                    // These cases write the error-card fields directly and call SetState(Error).
                    // No FailOnUi call is made, so there is no tunnel teardown or proxy restore.
                    _trialWasTrialSnapshot = state == "denied-trial-ended";
                    _errorNeedsSubscription = true;
                    _errorChoosePlan = _trialWasTrialSnapshot;
                    // The choose-plan option and the trial-ended title follow the trial snapshot,
                    // matching the rule FailOnUi uses when no card class is given.
                    _errorHeadline = _trialWasTrialSnapshot ? TrialEndedNoticeTitle : "Подписка закончилась";
                    SetState(ConnectionState.Error, _trialWasTrialSnapshot
                        ? "Выберите тариф — доступ вернётся сразу"
                        : "Продление вернёт доступ сразу");
                    break;
                case "connecting":
                    SetState(ConnectionState.Connecting, "Подключение…");
                    break;
                case "disconnecting":
                    SetState(ConnectionState.Disconnecting, "Отключение…");
                    break;
                case "connected":
                    // Back-dating the start by 767 seconds makes the timer read 00:12:47 in the
                    // connected previews.
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "browser":
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    _selectedMode = ConnectionMode.Browser;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "full":
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    _selectedMode = ConnectionMode.Full;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "leak":
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    _selectedMode = ConnectionMode.Full;
                    _modeCaveat = "часть сайтов может открываться в обход VPN";
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "fallback":
                    // Full requested, TUN unavailable → the core settled on browser mode; the UI
                    // shows the active mode plus the reason (not the requested full).
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    // The fallback preview stores a diagnosis and its short reason. Because the
                    // reason is non-null, the final step sets the active mode to Browser even
                    // though Full is selected.
                    _modeFallbackDiagnosis = TunnelCapability.Describe(TunnelBlockReason.WintunMissing);
                    _modeFallbackReason = _modeFallbackDiagnosis.Short;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext":
                    // Preview of the browser-proxy-extension banner.
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    // The default demo verdict names a chrome profile; the cases below swap in
                    // other browser names or a policy holder.
                    _browserExt = DemoBrowserExtension();
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-policy":
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    _browserExt = DemoBrowserPolicy();
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-unknown":
                    // Same proof, unidentified browser name.
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    _browserExt = DemoBrowserExtension("kolibri");
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-yandex":
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    _browserExt = DemoBrowserExtension("yandex");
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-fixed":
                    // Already-fixed rendering: the positive confirmation line.
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    // Only the fixed flag is set, with no verdict, so the confirmation line
                    // renders without a culprit.
                    _browserExtFixedShown = true;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "proxy":
                    // A proxy bind-denied diagnosis built on top of a tunnel diagnosis. Its
                    // headline and capitalised short text fill the card, and the set _errorFix
                    // lets the button offer the fix.
                    TunnelDiagnosis pfix = ProxyCapability.Describe(ProxyBlockReason.BindDenied,
                        TunnelCapability.Describe(TunnelBlockReason.Assigned));
                    _errorFix = pfix;
                    _errorHeadline = pfix.Headline;
                    SetState(ConnectionState.Error, Capitalize(pfix.Short) + ".");
                    break;
                case "devices":
                    // Device limit WITHOUT a tariff denial: the plan-denial flags stay false.
                    _errorDeviceLimit = true;
                    _errorHeadline = "Не удалось подключиться";
                    SetState(ConnectionState.Error, FirstSentence(
                        "Достигнут лимит устройств — освободите слот, и доступ вернётся"));
                    break;
                case "error":
                    _errorHeadline = "Не удалось подключиться";
                    SetState(ConnectionState.Error, "Соединение не установилось за отведённое время. Попробуйте ещё раз.");
                    break;
                case TunStopReasonUpdate:
                    // The update cases set the notice version before refreshing the badge, so the
                    // badge sees it.
                    _updateNoticeVersion = "1.5.0";
                    UpdateNoticeBadge();
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "update-downloading":
                    // A self-update downloading while the tunnel is up.
                    _sessionStartUtc = DateTime.UtcNow.AddSeconds(-767);
                    // The downloading variant also sets the downloading version and keeps the
                    // tunnel shown as connected.
                    _updateNoticeVersion = "1.5.0";
                    _updateDownloadingVersion = "1.5.0";
                    UpdateNoticeBadge();
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "broadcast":
                case "broadcast-offer":
                case "broadcast-update":
                    // Preview state for the broadcast notice. The broadcast-update flavour
                    // adds the update notice as well.
                    _account = DemoPaid(143, true, 37000000000L);
                    // Only the update flavour adds the update notice; all three broadcast names
                    // use the same paid account.
                    if (state == "broadcast-update")
                    {
                        _updateNoticeVersion = "1.5.0";
                        UpdateNoticeBadge();
                    }
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                default:
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
            }

            // The broadcast preview is applied for every state name, not only the broadcast ones.
            ApplyBroadcastPreview(state);
            // The signed-out flag is written under the same lock the account session code uses,
            // after the switch has finished.
            lock (_accountSessionLock)
            {
                _accountSignedOut = accountSignedOut;
            }

            // The active mode is Browser whenever a fallback reason was set, otherwise the
            // selected mode. The plan strip, counters and mode line are then redrawn with the
            // final values.
            _activeMode = _modeFallbackReason != null ? ConnectionMode.Browser : _selectedMode;
            UpdatePlanStrip();
            UpdateCounters();
            UpdateModeLine();
        }

        /// <summary>
        /// Default extension verdict for the chrome browser name.
        /// </summary>
        private static BrowserExtensionVerdict DemoBrowserExtension()
        {
            return DemoBrowserExtension("chrome");
        }

        /// <summary>
        /// A verdict where policy, not an extension, holds the proxy, so it has no culprit.
        /// </summary>
        private static BrowserExtensionVerdict DemoBrowserPolicy()
        {
            return new BrowserExtensionVerdict
            {
                Holder = BrowserProxyHolder.Policy,
                ProfilesSeen = 2,
                Browsers = 1,
                ElapsedMs = 180
            };
        }

        /// <summary>
        /// Builds an enabled culprit extension that declares and holds the proxy in the Default
        /// profile, for the given browser name. The verdict reports two profiles seen in one
        /// browser and 180 ms elapsed.
        /// </summary>
        private static BrowserExtensionVerdict DemoBrowserExtension(string browser)
        {
            BrowserExtensionFinding culprit = new BrowserExtensionFinding();
            culprit.Browser = browser;
            culprit.Id = "omghfjlpggmjjaagoclmmobgdodcjboh";
            culprit.Name = "Browsec VPN";
            culprit.Enabled = true;
            culprit.DeclaresProxy = true;
            culprit.HoldsProxy = true;
            culprit.Popup = "popup.html";
            culprit.Profile = "Default";
            return new BrowserExtensionVerdict
            {
                Holder = BrowserProxyHolder.Extension,
                Culprit = culprit,
                ProfilesSeen = 2,
                Browsers = 1,
                ElapsedMs = 180
            };
        }

        /// <summary>
        /// Demo trial with 3 devices allowed and 1 used, 100 GB limit and a reset in 12 days.
        /// Expiry is daysLeft times 24 hours ahead; zero or negative days give 6 hours. Example: 3
        /// gives 72 hours.
        /// </summary>
        private static AccountState DemoTrial(int daysLeft)
        {
            return new AccountState
            {
                Status = "trial",
                IsTrial = true,
                DaysLeft = daysLeft,
                DeviceLimit = 3,
                DevicesUsed = 1,
                TrafficLimitGb = 100,
                TrafficUsedBytes = 37000000000L,
                ExpireAt = DateTime.UtcNow.AddHours(daysLeft > 0 ? daysLeft * 24 : 6).ToString("o", CultureInfo.InvariantCulture),
                TrafficResetAt = DateTime.UtcNow.AddDays(12).ToString("o", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Demo paid personal plan with 2 devices allowed and 1 used, a 100 GB limit, expiry
        /// daysLeft days ahead and a traffic reset in 12 days.
        /// </summary>
        private static AccountState DemoPaid(int daysLeft, bool autoRenew, long usedBytes)
        {
            return new AccountState
            {
                Status = "active",
                IsTrial = false,
                PlanCode = "personal",
                PlanTitle = "Личная",
                DaysLeft = daysLeft,
                DeviceLimit = 2,
                DevicesUsed = 1,
                AutoRenew = autoRenew,
                TrafficLimitGb = 100,
                TrafficUsedBytes = usedBytes,
                ExpireAt = DateTime.UtcNow.AddDays(daysLeft).ToString("o", CultureInfo.InvariantCulture),
                TrafficResetAt = DateTime.UtcNow.AddDays(12).ToString("o", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Parses the fixed demo link list. Entries that fail TryParse are skipped, so the list can
        /// come back empty rather than throwing.
        /// </summary>
        private static List<VlessLink> DemoProfiles()
        {
            string[] links =
            {
                "vless://11111111-1111-1111-1111-111111111111@n1.demo-node.example:443?security=reality&sni=www.microsoft.com&pbk=demo&fp=chrome#Основной%20сервер",
            };
            List<VlessLink> result = new List<VlessLink>();
            VlessLink link;
            foreach (string raw in links)
            {
                if (VlessLink.TryParse(raw, out link))
                {
                    result.Add(link);
                }
            }
            return result;
        }

        /// <summary>
        /// Steps the preview through Disconnected, Connecting, Connected, Error and back. Any other
        /// state, including Error and Disconnecting, goes to the disconnected alias, which is anon.
        /// Each step re-runs the full ApplyDemoState baseline.
        /// </summary>
        private void CycleDemoState()
        {
            switch (_state)
            {
                case ConnectionState.Disconnected:
                    ApplyDemoState("connecting");
                    break;
                case ConnectionState.Connecting:
                    ApplyDemoState("connected");
                    break;
                case ConnectionState.Connected:
                    ApplyDemoState("error");
                    break;
                default:
                    ApplyDemoState("disconnected");
                    break;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Demo renders with an explicit preview area keep their literal size; every other case
            // is fitted to the work area with a margin of 8.
            if (!_demo || !PreviewArea.HasValue)
            {
                // Fit the window to the work area; demo previews with an explicit
                // preview area keep their literal size.
                Cydatra.App.Ui.WindowFit.FitToWorkArea(this, 8);
            }
            // Relayout the plan strip and the side nav AFTER the window is sized.
            if (_planStrip != null)
            {
                // The plan strip and side nav are laid out again only after the window size is
                // final.
                _planStrip.Relayout();
            }
            UpdateSideNav();
            if (_sideNav != null)
            {
                _sideNav.Relayout();
            }
            CenterStage();
            OnLocationsShown();
            // Demo mode embeds the requested sections and returns. The content fetch, system
            // signals, auto-connect and background work below never run in previews.
            if (_demo)
            {
                if (!string.IsNullOrEmpty(_demoSection))
                {
                    // Comma list: several sections in one headless render, embedded in order.
                    foreach (string part in _demoSection.Split(','))
                    {
                        // Blank entries from stray commas are skipped after trimming.
                        string name = part.Trim();
                        if (name.Length > 0)
                        {
                            EmbedDemoSection(name);
                        }
                    }
                }
                return;
            }
            FetchContentIfCacheEmpty();
            SubscribeSystemSignals();
            ShowClockWarningOnce();
            // The first-show dialogs below gate on this flag.
            _windowShown = true;
            // The network-restore dialog runs after _windowShown is set, since first-show dialogs
            // check that flag.
            ShowNetworkRestoreFailureOnce();
            StartAttribution();
            // The pulse is started here only if it is not already armed.
            if (_pulse != null && !_pulse.IsArmed) _pulse.Start();
            // A command delivered with this launch is consumed once here.
            UriCommand launchCommand = PendingCommand;
            // The pending command is cleared before it is handled, so it is used once even if
            // handling re-enters this path.
            PendingCommand = UriCommand.None;
            if (launchCommand != UriCommand.None)
            {
                HandleUriCommand(launchCommand);
            }
            RefreshAccountAsync();
            // Стартовая подгрузка квестов.
            QueueQuestFetch("startup");
            MaybeShowOfferPromoAsync();
            ResolveDeviceIdAsync(null);
            // Apply the autostart default and refresh the autostart task on a
            // background thread on every launch.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Runs on a pool thread: it applies the autostart default, then refreshes the
                // scheduled task. Only a non-null summary is logged.
                if (AppSettings.ApplyAutostartDefault())
                {
                    AppLog.Write("autostart_default_applied");
                }
                string autostartTaskError;
                string refreshSummary = AutostartTask.DescribeRefresh(
                    AppSettings.RefreshAutostartTask(out autostartTaskError), autostartTaskError);
                if (refreshSummary != null)
                {
                    AppLog.Write(refreshSummary);
                }
            });
            // The update-resume mark is consumed on every non-demo launch, whichever branch runs,
            // so it can trigger at most one reconnect.
            bool updateResume = ConsumeUpdateResumeMark();
            bool connectOnStart = SafeAutoConnectEnabled();
            bool launchedByUri = launchCommand != UriCommand.None;
            bool disconnected = _state == ConnectionState.Disconnected;
            // Precedence: resume after a self-update, then Windows-logon autostart as judged by
            // StartupConnectPolicy, otherwise skip. A launch by link or an already raised
            // connection blocks the resume branch.
            if (updateResume && !launchedByUri && disconnected)
            {
                // A self-update stopped the running tunnel: reconnect now.
                AppLog.Write("autoconnect on start: возвращаем подключение, снятое обновлением");
                BeginConnect("auto");
            }
            else if (StartupConnectPolicy.ShouldConnectOnStart(LaunchedByWindows, connectOnStart, launchedByUri, disconnected))
            {
                AppLog.Write("autoconnect on start: программу открыла Windows при входе в систему");
                BeginConnect("autostart");
            }
            else
            {
                // The skip reason is checked in a fixed order: link launch, already connected,
                // setting off, then manual start as the leftover case.
                string autoSkipReason;
                if (launchedByUri)
                {
                    autoSkipReason = "пришли по ссылке из браузера";
                }
                else if (!disconnected)
                {
                    autoSkipReason = "соединение уже поднято";
                }
                else if (!connectOnStart)
                {
                    autoSkipReason = "настройка выключена";
                }
                else
                {
                    autoSkipReason = "запуск вручную";
                }
                AppLog.Write("autoconnect skipped: " + autoSkipReason);
            }
            // The browser-extension check starts on every non-demo launch, after the auto-connect
            // decision.
            StartBrowserExtensionCheck();
        }

        /// <summary>
        /// Receives commands forwarded by a second launch over the registered IPC message,
        /// plus power-resume and session-end signals.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // All custom message handling is skipped in demo mode, and base.WndProc is always
            // called so normal processing continues.
            if (!_demo)
            {
                // A zero IpcMessage is never matched, and only Connect or Disconnect codes in
                // WParam are acted on; other values are ignored.
                if (UriScheme.IpcMessage != 0 && m.Msg == UriScheme.IpcMessage)
                {
                    int cmdCode = m.WParam.ToInt32();
                    if (cmdCode == (int)UriCommand.Connect || cmdCode == (int)UriCommand.Disconnect)
                    {
                        HandleUriCommand((UriCommand)cmdCode);
                    }
                }
                // Resume from sleep: let the app re-check the tunnel.
                if (!_demo && m.Msg == WmPowerBroadcast)
                {
                    long powerEventCode = m.WParam.ToInt64();
                    // Both resume power events, automatic and user-initiated, lead to the same
                    // re-check.
                    if (powerEventCode == 18 /* PBT_APMRESUMEAUTOMATIC */ || powerEventCode == 7 /* PBT_APMRESUMESUSPEND */)
                    {
                        OnPowerResumeSignal();
                    }
                }
                // A cancelled shutdown arrives as WM_ENDSESSION with wParam 0: the session
                // is not ending after all.
                if (!_demo && m.Msg == 0x0016 /* WM_ENDSESSION */ && m.WParam == IntPtr.Zero && _sessionEnding)
                {
                    // A WM_ENDSESSION with wParam zero clears the ending flag, so ShowUpdateError
                    // and other session-end checks behave normally again.
                    _sessionEnding = false;
                    AppLog.Write("session_ending cancelled");
                }
            }
            base.WndProc(ref m);
        }
    }
}
