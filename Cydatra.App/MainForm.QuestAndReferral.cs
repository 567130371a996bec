/*
 * Routes add-device choices to the phone and install sections, and runs the quest section with its
 * throttled background fetch, referral lookup, referral claim and automatic quest start. It also
 * covers the notices section, the tray menu, the timer set, small drawing helpers, the dial and
 * retry buttons and the settings section. Network work runs on the thread pool and comes back
 * through OnUi. The account epoch and token are captured before each request and checked
 * afterwards, so a result arriving after a sign-in change is dropped. Shared state lives in the
 * _quest*, _referral* and section form fields, which are only written on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Each of the four choices records its own click metric and then opens its section. A
        /// value that matches no case falls out of the switch, and nothing happens.
        /// </summary>
        private void OnDeviceChosen(AddDeviceForm.DeviceChoice choice)
        {
            switch (choice)
            {
                case AddDeviceForm.DeviceChoice.Iphone:
                    NoteUiClick("wizard_platform_iphone", "add_device");
                    OpenPhonePart(PhoneForm.PhonePart.Iphone);
                    return;
                case AddDeviceForm.DeviceChoice.Android:
                    NoteUiClick("wizard_platform_android", "add_device");
                    OpenPhonePart(PhoneForm.PhonePart.Android);
                    return;
                case AddDeviceForm.DeviceChoice.Tv:
                    NoteUiClick("add_device_tv", "add_device");
                    OpenInstallPart(InstallPartForm.Part.Tv);
                    return;
                case AddDeviceForm.DeviceChoice.SecondPc:
                    NoteUiClick("add_device_pc", "add_device");
                    OpenInstallPart(InstallPartForm.Part.SecondPc);
                    return;
            }
        }

        private void OpenPhonePart(PhoneForm.PhonePart part)
        {
            // The part is stored before the demo and navigation checks. AttachPhone reads this
            // field rather than taking a parameter, so the form is built for the part chosen last.
            _phonePart = part;
            // In demo mode, or when NavEnter refuses the "phone" entry, no form is built and no
            // refresh runs.
            if (_demo || !NavEnter("phone")) return;
            AttachPhone();
        }

        private void AttachPhone()
        {
            // The three request events all open account screens with both flags false, so the
            // phone section needs no account logic of its own.
            var form = new PhoneForm(_contentStore, _account, _phonePart);
            form.PlansRequested += delegate { OpenAccountScreen(AccountScreen.Plans, false, false); };
            form.SupportRequested += delegate { OpenAccountScreen(AccountScreen.Support, false, false); };
            form.ProfileRequested += delegate { OpenAccountScreen(AccountScreen.Profile, false, false); };
            _phoneForm = form;
            // The callback passed to AttachSection clears _phoneForm, so the field is reset when
            // the attached section goes away.
            AttachSection(form, delegate { _phoneForm = null; });
            NoteUiScreen("phone");
            // Each time the section is attached, the content store is refreshed with the cached
            // token (unforced) and an account refresh starts.
            _contentStore.RefreshAsync(CachedToken(), false);
            RefreshAccountAsync();
        }

        private void OpenInstallPart(InstallPartForm.Part part)
        {
            // The navigation key is "tv" for the Tv part and "pc" for every other part.
            // OpenInstallPart and AttachInstallPart must keep the same mapping.
            if (_demo || !NavEnter(part == InstallPartForm.Part.Tv ? "tv" : "pc")) return;
            AttachInstallPart(part);
        }

        private void AttachInstallPart(InstallPartForm.Part part)
        {
            // The hint is true only when account data exists but no email is known. A null account
            // gives false, as does a known email.
            bool signedOutHint = _account != null && String.IsNullOrEmpty(_accountEmail);
            var form = new InstallPartForm(part, _contentStore, signedOutHint);
            form.ProfileRequested += delegate { OpenAccountScreen(AccountScreen.Profile, false, false); };
            form.SupportRequested += delegate { OpenAccountScreen(AccountScreen.Support, false, false); };
            form.SecondDeviceRequested += delegate
            {
                NoteUiClick("second_pc", "pc");
                OpenServerDoc("device2");
            };
            _installPartForm = form;
            AttachSection(form, delegate { _installPartForm = null; });
            NoteUiScreen(part == InstallPartForm.Part.Tv ? "tv" : "pc");
            // Only the SecondPc part refreshes the content store. The Tv part is built from what
            // the store already holds.
            if (part == InstallPartForm.Part.SecondPc)
                _contentStore.RefreshAsync(CachedToken(), false);
        }

        // ---------- акция ----------

        private void OpenQuest()
        {
            // The quest section opens only while _questTab is set. ApplyQuestSnapshot sets and
            // clears that flag from the snapshot's TabVisible.
            if (_demo || !_questTab || !NavEnter("quest")) return;
            AttachQuest();
        }

        private void AttachQuest()
        {
            // CachedToken is passed as a method group, which converts to a delegate. The form can
            // therefore read the current token at any later time instead of a value captured now.
            var form = new QuestForm(_quest, CachedToken, _questSnapshot);
            form.ReloadRequested += delegate { QueueQuestFetch("open", true); };
            form.SupportRequested += delegate { OpenAccountScreen(AccountScreen.Support, false, false); };
            // After a successful sign-in, a forced fetch is queued and the section is reopened, so
            // the new account's snapshot replaces the anonymous one.
            form.SignInRequested += delegate
            {
                OpenAuth(delegate
                {
                    QueueQuestFetch("sign_in", true);
                    OpenQuest();
                });
            };
            // Quest clicks are recorded under the "quest" screen, along with whatever extra fields
            // the form supplies.
            form.MetricClick += delegate(string slug, Dictionary<string, string> extra)
            {
                NoteUiClick(slug, "quest", extra);
            };
            // When the form changes its own snapshot, the change flows back through
            // ApplyQuestSnapshot. The reference check there keeps the snapshot from being applied
            // to the form again.
            form.SnapshotChanged += snapshot => ApplyQuestSnapshot(snapshot);
            // The source word depends on whether referral data is already held. Force is true, so
            // the 30-second reuse window in RequestReferral is skipped.
            form.ReferralRefreshRequested += delegate { RequestReferral(_referralData == null ? "повтор" : "кнопка", true); };
            form.ReferralClaimRequested += ClaimReferral;
            form.ReferralShared += delegate { OnReferralShared(); };
            _questForm = form;
            // _questForm is assigned first because PushReferral and MaybeFetchReferral both return
            // early without a live form. The push shows cached referral state before any fetch
            // starts.
            PushReferral();
            MaybeFetchReferral(_questSnapshot == null ? null : _questSnapshot.Campaign);
            AttachSection(form, delegate { _questForm = null; });
            // Attaching always queues an unforced "open" fetch. If the previous fetch started less
            // than 30 seconds ago, this one is dropped and the stored snapshot stays on screen.
            NoteUiScreen("quest", QuestEventFields());
            QueueQuestFetch("open");
        }

        /// <summary>
        /// A new quest revision reported by the pulse triggers an unforced fetch. The fetch is
        /// queued through OnUi because the fetch flags are read and written on the UI thread.
        /// </summary>
        private void OnPulseQuestRev(int questRev)
        {
            AppLog.Write("quest: questRev " + questRev.ToString(System.Globalization.CultureInfo.InvariantCulture) + " — перечитываю /quest");
            OnUi(delegate { QueueQuestFetch("rev"); });
        }

        private void QueueQuestFetch(string reason) { QueueQuestFetch(reason, false); }

        /// <summary>
        /// At most one fetch runs at a time. An unforced call within 30000 ms of the last start is
        /// dropped: with the last start at tick 100000, a call at tick 120000 gives 20000 and
        /// returns, while one at tick 131000 goes ahead. A negative difference is not treated as
        /// recent.
        /// </summary>
        private void QueueQuestFetch(string reason, bool force)
        {
            if (_demo || _questFetchBusy) return;
            if (!force && _questHaveFetchTick)
            {
                int sinceFetch = Environment.TickCount - _questLastFetchTick;
                if (sinceFetch >= 0 && sinceFetch < 30000) return;
            }
            // An empty token means an anonymous fetch. That changes how a 401 reply is handled
            // below.
            string useToken = CachedToken();
            bool anonymous = String.IsNullOrEmpty(useToken);
            // The busy flag and start tick are set before queueing, so a fetch that fails still
            // counts toward the 30-second window.
            _questFetchBusy = true;
            _questLastFetchTick = Environment.TickCount;
            _questHaveFetchTick = true;
            // The account epoch is captured here. A snapshot that arrives after the epoch has
            // moved on is neither logged nor applied.
            int accountEpoch = CurrentAccountEpoch();
            // The finally block clears the busy flag on the UI thread after every outcome,
            // including the early return on a stale epoch, so the next fetch can start.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    QuestSnapshot snapshot = _quest.Fetch(useToken);
                    if (!IsAccountEpochCurrent(accountEpoch)) return;
                    AppLog.Write(QuestApi.LogLine(snapshot));
                    OnUi(delegate { ApplyQuestSnapshot(snapshot); });
                }
                catch (ApiException ex)
                {
                    // An anonymous request refused with 401 ends silently, with no log line and no
                    // failure text on the form.
                    if (anonymous && ex.StatusCode == 401) return;
                    AppLog.Write("quest_fetch_fail " + ex.Code + " why=" + reason);
                    // A 401 for a real token hands that token and the captured epoch to
                    // ForgetClientToken.
                    if (ex.StatusCode == 401) ForgetClientToken(useToken, accountEpoch);
                    OnUi(delegate { ShowQuestLoadFailure("Не получилось, попробуйте позже"); });
                }
                catch (QuestApiException qex)
                {
                    AppLog.Write("quest_fetch_fail " + qex.Code + " why=" + reason);
                    // For quest API errors the user-facing text comes from QuestApi.FailureText.
                    // It is computed on the worker and then shown through OnUi.
                    string message = QuestApi.FailureText(qex);
                    OnUi(delegate { ShowQuestLoadFailure(message); });
                }
                catch (Exception ex)
                {
                    AppLog.Write("quest_fetch_fail " + ex.GetType().Name + " why=" + reason);
                    OnUi(delegate { ShowQuestLoadFailure("Не получилось, попробуйте позже"); });
                }
                finally { OnUi(delegate { _questFetchBusy = false; }); }
            });
        }

        /// <summary>
        /// A null snapshot is ignored. Any other snapshot becomes _questSnapshot, which later reads
        /// such as OnReferralShared and the next AttachQuest rely on.
        /// </summary>
        private void ApplyQuestSnapshot(QuestSnapshot snapshot)
        {
            if (snapshot == null) return;
            _questSnapshot = snapshot;
            QuestCampaign campaign = snapshot.Campaign;
            bool tab = snapshot.TabVisible;
            // The tab title is compared ordinally with the stored one. A title change alone, with
            // visibility unchanged, still persists the settings and rebuilds the side navigation.
            string tabTitle = campaign == null ? null : campaign.TabTitle;
            // вкладка есть — показываем; нет — убираем на месте, без перезапуска
            if (tab != _questTab || !String.Equals(tabTitle, _questTabTitle, StringComparison.Ordinal))
            {
                _questTab = tab;
                _questTabTitle = tabTitle;
                // A failure to save settings is only logged. The in-memory tab state is already
                // updated, so the side navigation still changes.
                try
                {
                    AppSettings.QuestTab = tab;
                    AppSettings.QuestTabTitle = tabTitle;
                }
                catch (Exception ex)
                {
                    AppLog.Write("quest_tab_save_fail " + ex.GetType().Name);
                }
                UpdateSideNav();
            }
            if (_questForm != null && !_questForm.IsDisposed)
            {
                // When the tab becomes hidden, an open quest form is closed. Otherwise the form
                // receives the snapshot unless it already holds this same instance.
                if (!tab) _questForm.Close();
                else if (!ReferenceEquals(_questForm.Snapshot, snapshot)) _questForm.Apply(snapshot);
                // The referral lookup is retried on every applied snapshot, because the campaign
                // may only now have become the friends campaign.
                MaybeFetchReferral(campaign);
            }
        }

        private static bool IsFriendsCampaign(QuestCampaign campaign)
        {
            // The friends campaign is recognised only by an exact ordinal match on its id. A null
            // campaign never matches.
            return campaign != null && String.Equals(campaign.Id, "q_friends", StringComparison.Ordinal);
        }

        /// <summary>
        /// The referral lookup runs once per QuestForm instance, remembered in _referralAskedForm.
        /// Every newly attached form triggers its own unforced lookup.
        /// </summary>
        private void MaybeFetchReferral(QuestCampaign campaign)
        {
            if (_demo || _questForm == null || _questForm.IsDisposed) return;
            if (!IsFriendsCampaign(campaign)) return;
            if (ReferenceEquals(_referralAskedForm, _questForm)) return;
            _referralAskedForm = _questForm;
            RequestReferral("вкладка", false);
        }

        /// <summary>
        /// Cached data from a different token is dropped first. With no token, or with a fetch
        /// already running, the form just receives the current state. An unforced call within 30000
        /// ms of the last success reuses the data.
        /// </summary>
        private void RequestReferral(string source, bool force)
        {
            if (_demo) return;
            string useToken = CachedToken();
            ForgetReferralIfOtherAccount(useToken);
            if (String.IsNullOrEmpty(useToken) || _referralFetching)
            {
                PushReferral();
                return;
            }
            if (!force && _referralData != null && _referralHaveOkTick)
            {
                int sinceOk = Environment.TickCount - _referralOkTick;
                if (sinceOk >= 0 && sinceOk < 30000)
                {
                    PushReferral();
                    return;
                }
            }
            // The fetching flag is set and pushed before the work is queued, so the form gets
            // fetching as true while the request runs.
            _referralFetching = true;
            PushReferral();
            int accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ReferralState state = null;
                string why = null;
                bool unauthorized = false;
                // Exceptions are turned into a reason word. Only an ApiException with status 401
                // marks the attempt as unauthorized.
                try { state = _referral.Fetch(useToken); }
                catch (ApiException ex)
                {
                    why = ex.Code;
                    unauthorized = ex.StatusCode == 401;
                }
                catch (Exception ex) { why = ex.GetType().Name; }
                OnUi(delegate
                {
                    // The flag is cleared before the session check, so a stale result cannot leave
                    // the form stuck in the fetching state.
                    _referralFetching = false;
                    // The session must match both the captured epoch and the token. If it does
                    // not, the result is thrown away and only the current state is pushed.
                    if (!IsAccountSessionCurrent(accountEpoch, useToken))
                    {
                        PushReferral();
                        return;
                    }
                    if (state != null)
                    {
                        // Data is stored together with the token it was fetched for. PushReferral
                        // shows it only while that token is still the cached one.
                        _referralData = state;
                        _referralToken = useToken;
                        _referralLoadFailed = false;
                        _referralOkTick = Environment.TickCount;
                        _referralHaveOkTick = true;
                        AppLog.Write("referral ok invited=" + CountWord(state.Invited)
                            + " earned=" + CountWord(state.DaysEarned)
                            + " canBind=" + (state.CanBind ? "1" : "0"));
                    }
                    else
                    {
                        // A 401 wipes the cached data and its success tick. Any other failure
                        // keeps the last good data but raises the load-failed flag.
                        if (unauthorized)
                        {
                            _referralData = null;
                            _referralToken = null;
                            _referralHaveOkTick = false;
                        }
                        _referralLoadFailed = true;
                        AppLog.Write("referral fail " + (unauthorized ? "401" : why) + " src=" + source);
                    }
                    PushReferral();
                });
            });
        }

        /// <summary>
        /// Gives the invariant digits of a value, for example 3 as "3", or "-" when the value is
        /// null.
        /// </summary>
        private static string CountWord(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "-";
        }

        /// <summary>
        /// Any token different from the stored one clears the referral data and flags, including a
        /// null or empty token. It also clears the auto-start marker, so OnReferralShared can start
        /// the quest again for the new account.
        /// </summary>
        private void ForgetReferralIfOtherAccount(string useToken)
        {
            if (_referralToken != null && !String.Equals(_referralToken, useToken, StringComparison.Ordinal))
            {
                _referralData = null;
                _referralToken = null;
                _referralLoadFailed = false;
                _referralHaveOkTick = false;
            }
            if (_referralStartToken != null && !String.Equals(_referralStartToken, useToken, StringComparison.Ordinal))
                _referralStartToken = null;
        }

        /// <summary>
        /// The state sent to the form is null unless the current token is non-empty and equals the
        /// token the data was fetched with. The fetching and failed flags are always passed
        /// through.
        /// </summary>
        private void PushReferral()
        {
            if (_questForm == null || _questForm.IsDisposed) return;
            string useToken = CachedToken();
            ReferralState state = !String.IsNullOrEmpty(useToken)
                && String.Equals(useToken, _referralToken, StringComparison.Ordinal) ? _referralData : null;
            _questForm.ApplyReferral(state, _referralFetching, _referralLoadFailed);
        }

        /// <summary>
        /// The form that asked is remembered, so a result can still reach it if the session changes
        /// before the reply. Without a token, Unavailable is delivered at once.
        /// </summary>
        private void ClaimReferral(string code)
        {
            QuestForm asked = _questForm;
            string useToken = CachedToken();
            if (String.IsNullOrEmpty(useToken))
            {
                AppLog.Write("referral_claim unavailable (нет сессии) src=tab");
                DeliverClaimResult(asked, ReferralClaimResult.Unavailable(), true);
                return;
            }
            // Only one claim per token is in flight at a time. A repeat press while a claim is
            // running is logged and dropped with no reply to the form.
            if (String.Equals(_referralClaimToken, useToken, StringComparison.Ordinal))
            {
                AppLog.Write("referral_claim skipped: запрос уже идёт src=tab");
                return;
            }
            _referralClaimToken = useToken;
            int accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ReferralClaimResult result;
                try { result = _referral.Claim(useToken, code); }
                catch (Exception) { result = ReferralClaimResult.Unavailable(); }
                OnUi(delegate
                {
                    // The in-flight marker is cleared only if it still names this token. A claim
                    // started later under another token keeps its own marker.
                    if (String.Equals(_referralClaimToken, useToken, StringComparison.Ordinal))
                        _referralClaimToken = null;
                    AppLog.Write("referral_claim " + result.LogWord + " src=tab");
                    bool sessionCurrent = IsAccountSessionCurrent(accountEpoch, useToken);
                    DeliverClaimResult(asked, result, sessionCurrent);
                    // A successful claim, or one that FriendsTexts rules a final refusal, triggers
                    // a forced referral refresh. This happens only while the session that made the
                    // claim is still current.
                    if (sessionCurrent && (result.IsOk || Cydatra.App.Ui.FriendsTexts.IsFinalRefusal(result)))
                        RequestReferral("привязка", true);
                });
            });
        }

        private void DeliverClaimResult(QuestForm asked, ReferralClaimResult result, bool sessionCurrent)
        {
            // With a current session, the result goes to the live quest form. Otherwise it goes to
            // the form that made the claim, and nothing is delivered when that form is null.
            QuestForm target = sessionCurrent && _questForm != null && !_questForm.IsDisposed ? _questForm : asked;
            if (target != null) target.ApplyClaimResult(result);
        }

        /// <summary>
        /// Sharing the referral starts the friends quest automatically, once per token. This needs
        /// a token, the friends campaign in the stored snapshot and a participation still in
        /// NotStarted.
        /// </summary>
        private void OnReferralShared()
        {
            string useToken = CachedToken();
            ForgetReferralIfOtherAccount(useToken);
            QuestSnapshot snapshot = _questSnapshot;
            QuestCampaign campaign = snapshot == null ? null : snapshot.Campaign;
            if (_demo || String.IsNullOrEmpty(useToken) || !IsFriendsCampaign(campaign)) return;
            if (String.Equals(_referralStartToken, useToken, StringComparison.Ordinal)) return;
            var participation = snapshot.Participation;
            if (participation == null || participation.State != QuestState.NotStarted) return;
            // The marker is set before the request and is not reset on failure, so a failed start
            // is not retried until the token changes.
            _referralStartToken = useToken;
            string questId = campaign.Id;
            int accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Start returns a new snapshot. It is applied only if the same account session
                    // is still current, and failures are only logged.
                    QuestSnapshot fresh = _quest.Start(useToken, questId);
                    AppLog.Write("quest_start_auto ok");
                    OnUi(delegate
                    {
                        if (IsAccountSessionCurrent(accountEpoch, useToken)) ApplyQuestSnapshot(fresh);
                    });
                }
                catch (QuestApiException qex)
                {
                    AppLog.Write("quest_start_auto " + qex.Status.ToString(CultureInfo.InvariantCulture) + " " + qex.Code);
                }
                catch (ApiException ex)
                {
                    AppLog.Write("quest_start_auto " + ex.StatusCode.ToString(CultureInfo.InvariantCulture) + " " + ex.Code);
                }
                catch (Exception ex) { AppLog.Write("quest_start_auto failed: " + ex.GetType().Name); }
            });
        }

        /// <summary>
        /// The failure text reaches the form only while it is attached and not disposed. Otherwise
        /// it is dropped.
        /// </summary>
        private void ShowQuestLoadFailure(string text)
        {
            if (_questForm != null && !_questForm.IsDisposed) _questForm.ShowLoadFailure(text);
        }

        // ---------- рассылка ----------

        private void OpenNotices()
        {
            if (_demo || !NavEnter("notices")) return;
            AttachNotices();
        }

        /// <summary>
        /// When marks change, and again when the section is detached, the bell is updated, so the
        /// unread state follows the notices view.
        /// </summary>
        private void AttachNotices()
        {
            var form = new NoticesForm(_contentStore);
            form.MarksChanged += delegate { UpdateBell(); };
            form.PlansRequested += delegate { OpenAccountScreen(AccountScreen.Plans, false, false); };
            form.SupportRequested += delegate { OpenAccountScreen(AccountScreen.Support, false, false); };
            form.ProfileRequested += delegate { OpenAccountScreen(AccountScreen.Profile, false, false); };
            form.PhoneRequested += delegate { OpenPhone(); };
            form.BroadcastRequested += delegate(BroadcastNotice notice) { RunBroadcastAction(notice, "notices"); };
            _noticesForm = form;
            // The close callback clears _noticesForm before updating the bell, so the bell no
            // longer sees the detached form.
            AttachSection(form, delegate { _noticesForm = null; UpdateBell(); });
            _contentStore.RefreshAsync(CachedToken(), false);
        }

        /// <summary>
        /// No tray icon is created in demo mode. The connect and disconnect items are kept in
        /// fields because their state changes later, and disconnect starts out disabled.
        /// </summary>
        private void BuildTray()
        {
            if (_demo) return;
            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Открыть Cydatra", null, delegate { RestoreWindow(); }));
            _trayConnectItem = new ToolStripMenuItem("Подключить", null, delegate { ConnectByHand(); });
            _trayDisconnectItem = new ToolStripMenuItem("Отключить", null, delegate { Disconnect(true); }) { Enabled = false };
            menu.Items.Add(_trayConnectItem);
            menu.Items.Add(_trayDisconnectItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Починить сеть", null, delegate { RepairNetwork(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Выйти", null, delegate { ExitApp(); }));
            _trayIcon = new NotifyIcon();
            _trayIcon.Text = "Cydatra";
            _trayIcon.Icon = LoadAppIcon();
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.Visible = true;
            _trayIcon.DoubleClick += delegate { RestoreWindow(); };
            _trayIcon.BalloonTipClicked += delegate { OnTrayBalloonClicked(); };
            _trayIcon.BalloonTipShown += delegate { OnTrayBalloonShown(); };
        }

        /// <summary>
        /// Every timer is created and configured, but the demo return comes before any Start. Only
        /// the UI, refresh, update, content, bypass, quest and endpoint timers are started here;
        /// the rest are only set up.
        /// </summary>
        private void BuildTimers()
        {
            _uiTimer = new System.Windows.Forms.Timer();
            _uiTimer.Interval = 1000;
            _uiTimer.Tick += delegate { UpdateCounters(); };
            _uiTimer.Tick += delegate { CoreLogTick(); };

            _refreshTimer = new System.Windows.Forms.Timer();
            // 12 hours in milliseconds, which is 43,200,000.
            _refreshTimer.Interval = 12 * 60 * 60 * 1000;
            _refreshTimer.Tick += delegate { BeginSessionRefresh(); };

            _updateTimer = new System.Windows.Forms.Timer();
            _updateTimer.Interval = 5000;
            // The first tick fires 5 s after start. The handler then switches to the regular
            // interval and disarms the uplink nudge, so a nudge shortens only one wait.
            _updateTimer.Tick += delegate
            {
                _updateTimer.Interval = UpdateCheckSchedule.RegularIntervalMs;
                _updateUplinkNudgeArmed = false;
                QueueUpdateCheck(UpdateCheckSchedule.SourceFor(_updateFirstCheckDone), false);
            };

            _contentTimer = new System.Windows.Forms.Timer();
            // The first content refresh comes 12 s after start. After that it follows
            // EndpointProbeTickMs.
            _contentTimer.Interval = 12000;
            _contentTimer.Tick += delegate
            {
                _contentTimer.Interval = EndpointProbeTickMs;
                _contentStore.RefreshAsync(CachedToken(), false);
            };

            _bypassTimer = new System.Windows.Forms.Timer();
            _bypassTimer.Interval = 60000;
            _bypassTimer.Tick += delegate { _bypassListStore.RefreshAsync(false); };

            _questTimer = new System.Windows.Forms.Timer();
            _questTimer.Interval = QuestRefreshIntervalMs;
            _questTimer.Tick += delegate { QueueQuestFetch("timer"); };

            _endpointTimer = new System.Windows.Forms.Timer();
            _endpointTimer.Interval = EndpointProbeTickMs;
            _endpointTimer.Tick += delegate { EndpointTick(); };

            _healthTimer = new System.Windows.Forms.Timer();
            _healthTimer.Interval = 30000;
            _healthTimer.Tick += delegate { HealthTick(); };

            _proxyGuardTimer = new System.Windows.Forms.Timer();
            _proxyGuardTimer.Interval = ProxyGuardIntervalMs;
            _proxyGuardTimer.Tick += delegate { ProxyGuardTick(); };

            _reconnectTimer = new System.Windows.Forms.Timer();
            _reconnectTimer.Interval = 2000;
            _reconnectTimer.Tick += delegate { OnReconnectTimer(); };

            _networkDebounceTimer = new System.Windows.Forms.Timer();
            _networkDebounceTimer.Interval = NetworkDebounceMs;
            _networkDebounceTimer.Tick += delegate { OnNetworkSettled(); };

            _noInternetRetryTimer = new System.Windows.Forms.Timer();
            _noInternetRetryTimer.Interval = 30000;
            _noInternetRetryTimer.Tick += delegate { OnNoInternetRetryTimer(); };

            _tunIdleTimer = new System.Windows.Forms.Timer();
            _tunIdleTimer.Interval = EvidenceIntervalMs;
            _tunIdleTimer.Tick += delegate { OnTunIdleTimer(); };

            // проверка расширения в браузере: ждём, пока человек включит, потом пробуем
            _browserExtTimer = new System.Windows.Forms.Timer();
            _browserExtTimer.Interval = 20000;
            _browserExtTimer.Tick += delegate { BrowserExtRecheckTick(); };
            _browserExtDoneTimer = new System.Windows.Forms.Timer();
            _browserExtDoneTimer.Interval = 6000;
            _browserExtDoneTimer.Tick += delegate { OnBrowserExtDoneTimer(); };

            if (_demo) return;
            // The handler is kept in a field. It routes DropApiBypass through OnUi, so the
            // monitor's event can be raised from any thread.
            _bypassRolledBack = delegate(string host)
            {
                OnUi(delegate { DropApiBypass(host); });
            };
            ApiBypassMonitor.RolledBack += _bypassRolledBack;
            _uiTimer.Start();
            _refreshTimer.Start();
            _updateTimer.Start();
            _contentTimer.Start();
            _bypassTimer.Start();
            // The bypass list is refreshed once right away, instead of waiting for the first
            // 60-second tick.
            _bypassListStore.RefreshAsync(false);
            _questTimer.Start();
            _endpointTimer.Start();
        }

        // ---------- мелочи ----------

        private Font FitHeadline(string text)
        {
            // Empty text takes the first font. Otherwise the fonts are tried in order, and the
            // first whose single-line width fits within the DPI-scaled text width wins. If none
            // fits, the last font is used.
            if (String.IsNullOrEmpty(text)) return HeadlineFonts[0];
            Size free = new Size(Int32.MaxValue, Int32.MaxValue);
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            int limit = Dpi.Scale(this, HeroTextWidth);
            foreach (Font f in HeadlineFonts)
            {
                if (TextRenderer.MeasureText(text, f, free, flags).Width <= limit) return f;
            }
            return HeadlineFonts[HeadlineFonts.Length - 1];
        }

        /// <summary>
        /// UseMnemonic is false, so an ampersand in the text is shown literally. AutoSize is off,
        /// so the given bounds are kept.
        /// </summary>
        private static Label MakeLabel(string text, Rectangle bounds, Font font, Color color, ContentAlignment align, Color back)
        {
            var l = new Label();
            l.Text = text;
            l.AutoSize = false;
            l.Bounds = bounds;
            l.Font = font;
            l.ForeColor = color;
            l.BackColor = back;
            l.TextAlign = align;
            l.UseMnemonic = false;
            return l;
        }

        /// <summary>
        /// Uses the executable's own icon. If extraction throws or returns null, the stock
        /// application icon is used instead.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            try
            {
                Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (ico != null) return ico;
            }
            catch (Exception) { }
            return SystemIcons.Application;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is drawn at Width-1 and Height-1 because a 1-pixel pen covers one pixel
            // past the rectangle's width and height. This keeps the right and bottom edges inside
            // the window.
            using (Pen border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35f), 1f))
            {
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// In demo mode the dial only steps through demo states. Otherwise DialClickPolicy chooses
        /// from the UI state, account status, signed-out barrier and whether a manual subscription
        /// URL exists, and any action not listed toggles the connection.
        /// </summary>
        private void OnDialClick()
        {
            if (_demo)
            {
                CycleDemoState();
                return;
            }
            AccountState account = _account;
            switch (DialClickPolicy.Decide(ToUiState(_state), account == null ? null : account.Status,
                IsSignedOutBarrierUp(), !String.IsNullOrEmpty(SafeManualSubUrl())))
            {
                case DialClickAction.OpenRenew:
                    AppLog.Write("dial_expired: ведём в «Тарифы» на продление");
                    OpenPlans(PlansModeForRenew(account));
                    return;
                case DialClickAction.OpenAuth:
                    AppLog.Write("connect_signed_out: вместо тихого /trial показываем вход");
                    OpenAuthThenConnect("manual", true);
                    return;
                case DialClickAction.None:
                    return;
                default:
                    ToggleConnection();
                    return;
            }
        }

        /// <summary>
        /// The error flags are checked in a fixed order: device limit, then support, then
        /// subscription, then a tunnel fix. Connecting by hand is the fallback when none of them
        /// applies.
        /// </summary>
        private void OnRetryClick()
        {
            if (_demo)
            {
                CycleDemoState();
                return;
            }
            if (_errorDeviceLimit)
            {
                OpenAccountScreen(AccountScreen.Devices, false, false);
                return;
            }
            if (_errorSupport)
            {
                OpenAccountScreen(AccountScreen.Support, false, false);
                return;
            }
            if (_errorNeedsSubscription)
            {
                // With _errorChoosePlan set, the plans screen opens in the account's renew mode.
                // Otherwise it opens in plain Subscribe mode.
                OpenPlans(_errorChoosePlan ? PlansModeForRenew(_account) : PlansMode.Subscribe);
                return;
            }
            if (_errorFix != null && _errorFix.Fix != TunnelFixKind.None)
            {
                ShowTunnelFix(_errorFix, false);
                return;
            }
            ConnectByHand();
        }

        private void OpenSettings()
        {
            if (_demo || !NavEnter("settings")) return;
            AttachSettings();
        }

        private void AttachSettings()
        {
            // Requests that lead to another section only set a flag and close the settings form.
            // The close callback then opens the next section, after settings has been detached.
            var form = new SettingsForm(_telemetry, _pulse, _contentStore, ServerDocRowsInSettings);
            form.VpnConnected = _state == ConnectionState.Connected;
            // The one-slot array holds the tunnel diagnosis taken when the explanation was asked
            // for. The close callback shows it after the section is gone.
            var explain = new TunnelDiagnosis[1];
            form.ExplainTunnelRequested += delegate { explain[0] = TunnelGate.Current; };
            bool openBypass = false;
            bool openLogs = false;
            string openDoc = null;
            form.BypassRequested += delegate
            {
                openBypass = true;
                form.Close();
            };
            form.LogsRequested += delegate
            {
                openLogs = true;
                form.Close();
            };
            form.ServerDocRequested += delegate(object sender, ServerDocRowEventArgs e)
            {
                openDoc = e.Slot;
                form.Close();
            };
            form.SendLogRequested += delegate { SendLogToSupport(); };
            form.UpdateCheckRequested += delegate { OnSettingsUpdateRowClicked(); };
            form.ExitRequested += delegate { ExitApp(); };
            RefreshSettingsUpdateRow(form);
            // The mode before opening is kept so that only a switch into FullTunnel sets
            // _fullTunnelRequested. Staying in FullTunnel leaves it unchanged.
            ConnectionMode modeBefore = _selectedMode;
            AttachSection(form, delegate
            {
                bool reconnect = form.ReconnectRequested;
                if (explain[0] != null) ShowTunnelFix(explain[0], false);
                _selectedMode = ReadTrafficMode();
                if (_selectedMode == ConnectionMode.FullTunnel && modeBefore != ConnectionMode.FullTunnel)
                    _fullTunnelRequested = true;
                UpdateModeLine();
                if (_selectedMode == ConnectionMode.BrowserOnly) StopIdleTunnelForBrowserOnly();
                RefreshBroadcastViews();
                UpdateBell();
                // A reconnect requested in settings runs only while connected. Otherwise the new
                // mode takes effect on the next connect.
                if (reconnect && _state == ConnectionState.Connected)
                {
                    AppLog.Write("mode_changed, reconnecting");
                    BeginConnect();
                }
                // At most one follow-up section opens: bypass wins over logs, and logs win over a
                // server document.
                if (openBypass)
                {
                    OpenBypass();
                    return;
                }
                if (openLogs)
                {
                    OpenLogs();
                    return;
                }
                if (openDoc != null) OpenServerDocFrom(openDoc, "settings");
            });
        }

        /// <summary>
        /// While a check or download is running, the click does nothing. A pending install goes to
        /// the update badge handler, and any other state starts a new check.
        /// </summary>
        private void OnSettingsUpdateRowClicked()
        {
            UpdateMenuAction action = UpdateMenuPolicy.Resolve(_updateNoticeVersion, UpdateCheckInFlight(), UpdateDownloading());
            if (action == UpdateMenuAction.Checking || action == UpdateMenuAction.Downloading) return;
            if (action == UpdateMenuAction.Install)
            {
                OnUpdateBadgeClicked();
                return;
            }
            RequestUpdateCheck();
        }
    }
}
