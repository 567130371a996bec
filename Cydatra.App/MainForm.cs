/*
 * Hosts each secondary screen (bypass rules, sign-in, profile, payments and others) as a
 * borderless child form docked into a section panel that replaces the home content. It resizes the
 * main window around that form and walks back through `_nav` history when the form closes. Each
 * screen passes an "after" callback to `AttachSection`; `OnSectionFormClosed` runs it, which can
 * open the next screen, reopen the previous one or collapse to home. The file also reconnects when
 * bypass rules or the server bypass list change, caches whether a trial offer is available, and
 * routes mouse-wheel messages to the scroll host under the cursor.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;
namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Reads the checking and downloading flags once, so the title, hint and enabled state all
        /// come from the same snapshot. A null or disposed form is ignored.
        /// </summary>
        private void RefreshSettingsUpdateRow(SettingsForm form)
        {
            if (form == null || form.IsDisposed) return;
            bool checking = UpdateCheckInFlight();
            bool downloading = UpdateDownloading();
            form.SetUpdateRow(
                UpdateMenuPolicy.Title(_updateNoticeVersion, checking, downloading),
                UpdateMenuPolicy.Hint(_updateNoticeVersion, checking, downloading),
                UpdateMenuPolicy.Enabled(_updateNoticeVersion, checking, downloading));
        }
        /// <summary>
        /// Applies only when the current section is a `SettingsForm`; for any other section the
        /// `as` cast yields null and the call returns at once.
        /// </summary>
        private void RefreshSettingsUpdateRow() { RefreshSettingsUpdateRow(_sectionForm as SettingsForm); }
        /// <summary>
        /// Gated entry used by menus; `ReopenSection` calls `AttachBypass` directly and skips
        /// `NavEnter`.
        /// </summary>
        private void OpenBypass()
        {
            if (_demo) return;
            if (!NavEnter("bypass")) return;
            AttachBypass();
        }
        private void AttachBypass()
        {
            // This snapshot serves two purposes: it seeds the toggle tracking below, and on close
            // `Equals` compares it with the stored rules to decide whether to reconnect.
            var before = BypassStore.Load();
            bool vpn = _state == ConnectionState.Connected;
            // The tunnel counts as full and unbound only when connected in FullTunnel with
            // `_sessionUplinkIndex` at 0 or below.
            bool full = vpn && _activeMode == ConnectionMode.FullTunnel && _sessionUplinkIndex <= 0;
            var form = new BypassForm(_bypassListStore);
            form.VpnConnected = vpn;
            form.FullTunnelUnbound = full;
            // These two captured flags let `RulesChanged` report telemetry only when one of the
            // two master switches flips. For example, Enabled going from false to true reports,
            // while edits that leave both switches unchanged return early.
            bool lastServerOn = before.ServerEnabled;
            bool lastOwnOn = before.Enabled;
            form.RulesChanged = delegate (BypassRules rules)
            {
                if (rules.ServerEnabled == lastServerOn && rules.Enabled == lastOwnOn) return;
                lastServerOn = rules.ServerEnabled;
                lastOwnOn = rules.Enabled;
                var composed = _bypassListStore.Compose(rules);
                bool connected = _state == ConnectionState.Connected;
                // While connected the context is built from the mode in use, otherwise from the
                // mode the user has selected.
                ReportBypassState(composed, "toggle",
                    BypassStateContextFor(composed, connected ? _activeMode : _selectedMode, connected));
            };
            // Runs when the section closes. A reconnect happens only if the saved rules differ
            // from the snapshot and the connection is still up.
            AttachSection(form, delegate
            {
                if (!BypassStore.Load().Equals(before) && _state == ConnectionState.Connected)
                {
                    AppLog.Write("bypass_changed, reconnecting");
                    BeginConnect();
                }
            });
            _bypassListStore.RefreshAsync(false);
        }
        private BypassRules LoadBypassRules()
        {
            return _bypassListStore.Compose(BypassStore.Load());
        }
        /// <summary>
        /// Blocks the calling thread for up to 3000 ms while the first list is still pending. The
        /// logged result is "list" if it arrived, "timeout" if it is still pending, otherwise
        /// "failed". Subtracting two `TickCount` values stays correct across its wraparound for
        /// short waits.
        /// </summary>
        private void WaitForFirstBypassList(string source)
        {
            if (_demo || !_bypassListStore.FirstListPending) return;
            int started = Environment.TickCount;
            bool gotList = _bypassListStore.WaitForFirstList(3000);
            int elapsed = Environment.TickCount - started;
            string result = gotList ? "list" : _bypassListStore.FirstListPending ? "timeout" : "failed";
            AppLog.Write("bypass_wait source=" + source + " result=" + result
                + " ms=" + elapsed.ToString(CultureInfo.InvariantCulture));
        }
        private void OnPulseBypassRev(string rev)
        {
            _bypassListStore.OnServerRevision(rev);
        }
        /// <summary>
        /// May be called off the UI thread, so the work is marshalled via `OnUi`; it is skipped
        /// once the form is disposing.
        /// </summary>
        private void OnPulseTrialOffer(bool offer)
        {
            OnUi(delegate
            {
                if (IsDisposed || Disposing) return;
                RememberTrialOffer(offer);
                var form = _sectionForm as ProfileForm;
                if (form != null && !form.IsDisposed) form.TrialOffer = offer;
                // The payment form gets `TrialOfferAvailable()` rather than `offer`; a value
                // already heard on the pulse takes precedence over the one just remembered.
                if (_paymentForm != null && !_paymentForm.IsDisposed) _paymentForm.SetTrialOffer(TrialOfferAvailable());
                UpdatePlanStrip();
            });
        }
        /// <summary>
        /// An unknown offer (null) is treated as available.
        /// </summary>
        private bool TrialOfferAvailable()
        {
            return TrialOfferKnown() ?? true;
        }
        /// <summary>
        /// Resolution order: a value heard on the pulse wins; demo mode then answers true;
        /// otherwise the persisted setting is used. That setting is read lazily once, and a read
        /// failure caches null without retrying.
        /// </summary>
        private bool? TrialOfferKnown()
        {
            var pulse = _pulse;
            if (pulse != null && pulse.TrialOfferHeard) return pulse.TrialOffer;
            if (_demo) return true;
            if (!_trialOfferStoredRead)
            {
                _trialOfferStoredRead = true;
                try { _trialOfferStored = AppSettings.LastTrialOffer; }
                catch (Exception) { _trialOfferStored = null; }
            }
            return _trialOfferStored;
        }
        /// <summary>
        /// Sets the read flag first so a later lazy read cannot overwrite this value. Settings are
        /// written only when the value actually changes outside demo mode; a write failure is
        /// logged and the in-memory value is kept.
        /// </summary>
        private void RememberTrialOffer(bool offer)
        {
            _trialOfferStoredRead = true;
            if (_demo || _trialOfferStored == offer) { _trialOfferStored = offer; return; }
            _trialOfferStored = offer;
            try { AppSettings.LastTrialOffer = offer; }
            catch (Exception ex) { AppLog.Write("trial_offer_store_fail " + ex.GetType().Name); }
        }
        private void OnBypassListChanged(object sender, EventArgs e)
        {
            // Marshals to the UI thread before touching connection state; the "server" tag ends up
            // in the log line.
            OnUi(delegate { ReconnectForServerBypass("server"); });
        }
        /// <summary>
        /// Reconnects at most once per distinct `ListVersion` while connected. The ordinal
        /// comparison treats null as equal to null, so two null versions in a row do not reconnect.
        /// The remembered version changes only on the connected path.
        /// </summary>
        private void ReconnectForServerBypass(string source)
        {
            if (_demo || _state != ConnectionState.Connected) return;
            string version = _bypassListStore.ListVersion;
            if (string.Equals(version, _bypassReapplyVersion, StringComparison.Ordinal)) return;
            _bypassReapplyVersion = version;
            AppLog.Write("bypass_changed source=" + source + " version="
                + BypassList.TelemetryVersion(version) + ", reconnecting");
            BeginConnect("auto");
        }
        private void ReportBypassState(BypassRules rules, string trigger, BypassStateContext context)
        {
            // Without a telemetry sink nothing is logged either.
            if (_telemetry == null) return;
            string listVersion = _bypassListStore.ListVersion;
            string signature = BypassStateEvent.Signature(rules, listVersion, context);
            // Only "core_start" reports are deduplicated by signature; every other trigger always
            // reports, and each report still updates the stored signature.
            if (trigger == "core_start" && string.Equals(signature, _bypassStateSignature, StringComparison.Ordinal)) return;
            _bypassStateSignature = signature;
            AppLog.Write(BypassStateEvent.LogLine(rules, listVersion, trigger, context));
            _telemetry.Track("bypass_state", "info", null, BypassStateEvent.Data(rules, listVersion, context), null);
        }
        private BypassStateContext BypassStateContextFor(BypassRules rules, ConnectionMode mode, bool connected)
        {
            // `marksRefused` can be true only when connected in FullTunnel with
            // `_attemptDirectRules` active. Cuts are counted only in SystemProxy mode and are 0
            // otherwise.
            bool marksRefused = connected && mode == ConnectionMode.FullTunnel && _attemptDirectRules.Active;
            int cuts = mode == ConnectionMode.SystemProxy ? SystemProxy.OverrideCutCount(rules) : 0;
            return new BypassStateContext(marksRefused, cuts);
        }
        /// <summary>
        /// Returns `None` unless the mode is FullTunnel, a plan exists and a positive direct
        /// interface index is found. The app list is the torrent process rule names followed by the
        /// bypass rules' active server apps.
        /// </summary>
        private static TunDirectRules BuildDirectRules(ConnectionMode mode, TunnelPlan plan, BypassRules bypass)
        {
            if (mode != ConnectionMode.FullTunnel || plan == null) return TunDirectRules.None;
            int directIf = TorrentBypassPolicy.DirectInterfaceIndex(
                mode,
                plan.DefaultRoute == null ? null : plan.DefaultRoute.InterfaceAddress,
                plan.PhysicalInterfaceIndex);
            if (directIf <= 0) return TunDirectRules.None;
            var apps = new System.Collections.Generic.List<string>(TorrentPortScan.ProcessRuleNames());
            if (bypass != null) apps.AddRange(bypass.ActiveServerApps);
            return new TunDirectRules(directIf, apps);
        }
        private void OnSignInLinkClick()
        {
            OpenAuth();
        }
        private void OnPlanStripCta()
        {
            // Plans and MyPlan both open the plans screen in default mode; Renew and Topup first
            // set `_plansOpenMode`. Actions not listed do nothing.
            switch (_planStrip.Model.CtaAction)
            {
                case PlanCtaAction.Plans:
                case PlanCtaAction.MyPlan:
                    OpenAccountScreen(AccountScreen.Plans);
                    break;
                case PlanCtaAction.Renew:
                    OpenPlans(PlansMode.Renew);
                    break;
                case PlanCtaAction.Topup:
                    OpenPlans(PlansMode.Upgrade);
                    break;
                case PlanCtaAction.Auth:
                    OpenAuth(null, SignedOutSignInText);
                    break;
                case PlanCtaAction.Support:
                    OpenAccountScreen(AccountScreen.Support);
                    break;
            }
        }
        private void OpenPlans(PlansMode mode)
        {
            // The mode is stashed in a field because `OpenAccountScreen` may first resolve the
            // device id or a token asynchronously. `OpenPayment` reads it and resets it to
            // Default.
            _plansOpenMode = mode;
            OpenAccountScreen(AccountScreen.Plans);
        }
        /// <summary>
        /// Renew is offered only to accounts not flagged as trial whose `Status` is exactly
        /// "active" or "expired". The comparison is case-sensitive, so "Expired" falls back to
        /// Default.
        /// </summary>
        private PlansMode PlansModeForRenew(AccountState account)
        {
            if (account == null || TrialNoticeWasTrial()) return PlansMode.Default;
            bool renewable = string.Equals(account.Status, "active", StringComparison.Ordinal)
                          || string.Equals(account.Status, "expired", StringComparison.Ordinal);
            return renewable ? PlansMode.Renew : PlansMode.Default;
        }
        private void OpenAuth()
        {
            OpenAuth(null);
        }
        private void OpenAuth(Action onSignedIn)
        {
            OpenAuth(onSignedIn, null);
        }
        private void OpenAuth(Action onSignedIn, string signInNotice)
        {
            // The register flag is consumed before the early return, so a blocked open does not
            // carry "start on register" into a later one.
            bool startOnRegister = _authStartOnRegister;
            _authStartOnRegister = false;
            if (_demo || !NavEnter("auth")) return;
            // The token and error-card revision are captured before the form opens. They are
            // compared on close to detect a new token and passed to `ShowTrialBadge`.
            var before = CachedToken();
            int errorRevision = Volatile.Read(ref _errorCardRevision);
            var form = new AuthForm(_auth, _api, before);
            form.TrialOffer = TrialOfferAvailable();
            if (startOnRegister) form.StartOnRegister();
            if (!string.IsNullOrEmpty(signInNotice)) form.ShowSignInNotice(signInNotice);
            AttachSection(form, delegate
            {
                var token = form.ClientToken;
                // A new non-empty token is adopted even if sign-in did not complete. Broadcasts
                // are sealed only when the resulting account differs from the current one.
                if (!string.IsNullOrEmpty(token) && token != before)
                {
                    _clientToken = token;
                    SuspendTelemetryOwner();
                    QueueAttributionBind(token);
                    if (!SameBroadcastAccount(_account, form.Result))
                        SealBroadcasts("вход");
                }
                bool signedIn = form.Result != null;
                if (signedIn)
                {
                    _account = form.Result;
                    MarkServerSessionActive(token);
                    BindTelemetryAccount(token, _account);
                    ShowTrialBadge(form.Result, errorRevision);
                }
                _accountEmail = ReadAccountEmail();
                UpdateSignInLink();
                // The continuation runs only on a successful sign-in; closing the form without
                // signing in drops it.
                if (signedIn && onSignedIn != null) onSignedIn();
            });
        }
        private void OpenAuthThenConnect(string source, bool byHand)
        {
            string connectSource = source;
            bool connectByHand = byHand;
            // On successful sign-in, resumes the connect with the original source and by-hand
            // flag.
            OpenAuth(delegate { BeginConnect(connectSource, connectByHand); }, SignedOutConnectText);
        }
        private void OpenAuthRegister()
        {
            _authStartOnRegister = true;
            OpenAuth();
        }
        private void HideToTray()
        {
            // In demo mode the window closes instead of hiding to the tray.
            if (_demo) { Close(); return; }
            Hide();
        }
        private bool NavEnter(string id)
        {
            return _nav.Enter(id);
        }
        /// <summary>
        /// Searches only the form's direct child controls and returns the first `TitleBar` found,
        /// or null.
        /// </summary>
        private static TitleBar FindTitleBar(Form form)
        {
            foreach (Control c in form.Controls)
            {
                var bar = c as TitleBar;
                if (bar != null) return bar;
            }
            return null;
        }
        private void AttachSection(Form form, Action after)
        {
            // The current section is closed with `_sectionCloseIsBack` false, so its close handler
            // runs its after callback without popping `_nav`. The `finally` restores true even if
            // `Close` throws.
            if (_sectionForm != null)
            {
                _sectionCloseIsBack = false;
                try { _sectionForm.Close(); }
                finally { _sectionCloseIsBack = true; }
            }
            var bar = FindTitleBar(form);
            if (bar != null)
            {
                bar.ShowBack = true;
                bar.ShowClose = false;
                bar.ShowMinimize = false;
                bar.ShowLogo = false;
                bar.ShowDivider = false;
                bar.BackColor = Brand.Bg;
            }
            Size desired = form.ClientSize;
            // Before its handle exists, the form's client size is still at design scale, so it is
            // scaled for this window's DPI.
            if (!form.IsHandleCreated)
                desired = new Size(Dpi.Scale(this, desired.Width), Dpi.Scale(this, desired.Height));
            // Home bounds are saved only when moving from home into the first section, so chained
            // sections keep the original home size.
            if (!_sectionPanel.Visible)
            {
                _restoreBounds = Bounds;
                _homeClientHeight = ClientSize.Height;
                _homeClientWidth = ClientSize.Width;
            }
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            _sectionForm = form;
            _sectionDesired = desired;
            _sectionAfterClose = after;
            form.FormClosed += OnSectionFormClosed;
            _sectionPanel.Controls.Add(form);
            _content.Visible = false;
            _sectionPanel.Visible = true;
            UpdateBroadcastBar();
            ResizeToSection();
            SyncSideNavHighlight();
            // If the handle already exists, size tracking starts now. Otherwise it waits for
            // `Load`, so sizing during handle creation is not taken as a resize request.
            if (form.IsHandleCreated) form.ClientSizeChanged += OnSectionSizeChanged;
            else form.Load += OnSectionLoad;
            form.Show();
        }
        private void OnSectionLoad(object sender, EventArgs e)
        {
            Form form = sender as Form;
            if (form == null) return;
            // Unsubscribes itself and attaches the size handler only if this form is still the
            // current section.
            form.Load -= OnSectionLoad;
            if (!ReferenceEquals(form, _sectionForm)) return;
            form.ClientSizeChanged += OnSectionSizeChanged;
        }
        private void ResizeToSection()
        {
            Rectangle wa = EffectiveWorkArea();
            int navWidth = SideNavWidthNow();
            // The side nav is shown only if the section plus nav fits the work area less 8 px
            // margin and the window padding.
            bool showsSideNav = SideNavPolicy.ShowsBesideSection(wa.Width - 8 - Padding.Horizontal, _sectionDesired.Width, navWidth);
            SetSideNavShown(showsSideNav);
            Size formSize = new Size(
                _sectionDesired.Width + Padding.Horizontal + (showsSideNav ? navWidth : 0),
                _titleBar.Height + _sectionDesired.Height + Padding.Vertical);
            // Example: desired width 400, horizontal padding 20 and a shown nav of 60 give 480; if
            // the home width was 520, the width is raised to 520.
            formSize.Height = SectionFit.WindowHeight(formSize.Height, _homeClientHeight);
            if (_homeClientWidth > 0 && formSize.Width < _homeClientWidth) formSize.Width = _homeClientWidth;
            // Setting this flag stops `OnSectionSizeChanged` from re-entering while `ClientSize`
            // and `Location` change.
            _sectionLayoutBusy = true;
            try
            {
                ClientSize = WindowFit.Fit(formSize, wa, 8);
                Location = WindowFit.ClampLocation(Location, Size, wa);
                _sectionAnchor = Location;
                CenterSectionPanel();
                FitSectionForm();
            }
            finally
            {
                _sectionLayoutBusy = false;
            }
        }
        private void CenterSectionPanel()
        {
            if (_sectionPanel == null || _sectionDesired.Width <= 0) return;
            // Splits the spare width into left and right padding. With extra 130 each side gets
            // 65; with 131 the split is 65 and 66. Extra of 1 or less gives 0 on the left. Padding
            // is reassigned only when it differs.
            int extra = _sectionPanel.Width - _sectionDesired.Width;
            int left = extra > 1 ? extra / 2 : 0;
            if (_sectionPanel.Padding.Left != left || _sectionPanel.Padding.Right != left)
                _sectionPanel.Padding = new Padding(left, 0, Math.Max(0, extra - left), 0);
        }
        private void FitSectionForm()
        {
            SectionFit.Apply(_sectionPanel, _sectionForm);
        }
        private void OnSectionSizeChanged(object sender, EventArgs e)
        {
            // Ignores changes during layout and from stale senders. It also ignores sizes that
            // merely echo the dock fill to the panel's display rectangle; any other change becomes
            // the new desired size.
            if (_sectionLayoutBusy || _sectionForm == null || sender != _sectionForm) return;
            if (WindowFit.IsDockEcho(_sectionForm.ClientSize, _sectionPanel.DisplayRectangle.Size)) return;
            _sectionDesired = _sectionForm.ClientSize;
            ResizeToSection();
        }
        private void OnSectionFormClosed(object sender, FormClosedEventArgs e)
        {
            Form form = sender as Form;
            if (form == null) return;
            // All three handlers are removed whichever path follows, so a disposed form cannot
            // call back.
            form.FormClosed -= OnSectionFormClosed;
            form.ClientSizeChanged -= OnSectionSizeChanged;
            form.Load -= OnSectionLoad;
            // A form that is no longer the current section is just disposed.
            if (!ReferenceEquals(form, _sectionForm))
            {
                form.Dispose();
                return;
            }
            _sectionForm = null;
            Action after = _sectionAfterClose;
            _sectionAfterClose = null;
            _sectionPanel.Controls.Remove(form);
            // On a back close, history is popped. With no previous entry the window collapses to
            // home before the callback runs. The callback runs before the previous section is
            // reopened, so it can open its own screen; the `_sectionForm == null` check then stops
            // the reopen from replacing it.
            if (_sectionCloseIsBack)
            {
                string previous = _nav.Back();
                if (previous == null) CollapseToMain();
                if (after != null) after();
                form.Dispose();
                if (previous != null && _sectionForm == null) ReopenSection(previous);
            }
            else
            {
                if (after != null) after();
                form.Dispose();
            }
        }
        private void CollapseToMain()
        {
            _sectionPanel.Visible = false;
            SetSideNavShown(true);
            _content.Visible = true;
            Rectangle restore = _restoreBounds;
            // If the user moved the window while a section was shown, it keeps its current
            // position rather than jumping back. The saved size is refit and clamped to the
            // current work area.
            if (restore.Width > 0)
            {
                if (Location != _sectionAnchor) restore.Location = Location;
                Rectangle wa = EffectiveWorkArea();
                restore.Size = WindowFit.Fit(restore.Size, wa, 8);
                restore.Location = WindowFit.ClampLocation(restore.Location, restore.Size, wa);
                _sectionLayoutBusy = true;
                try { Bounds = restore; }
                finally { _sectionLayoutBusy = false; }
            }
            CenterStage();
            UpdateModeLine();
            SyncSideNavHighlight();
            UpdateBroadcastBar();
            MaybePromptBroadcast();
        }
        /// <summary>
        /// Maps a history id back to its attach method without calling `NavEnter`. "device2" and
        /// "site" share `AttachServerDoc`. An unknown id clears history and returns home.
        /// </summary>
        private void ReopenSection(string id)
        {
            switch (id)
            {
                case "notices": AttachNotices(); break;
                case "add_device": AttachAddDevice(); break;
                case "phone": AttachPhone(); break;
                case "tv": AttachInstallPart(InstallPartForm.Part.Tv); break;
                case "pc": AttachInstallPart(InstallPartForm.Part.SecondPc); break;
                case "support": AttachChat(); break;
                case "logs": AttachLogs(); break;
                case "settings": AttachSettings(); break;
                case "bypass": AttachBypass(); break;
                case "tg": AttachTelegram(); break;
                case "device2":
                case "site": AttachServerDoc(id); break;
                case "location": AttachLocationPicker(); break;
                default: _nav.Reset(); CollapseToMain(); break;
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes the section, which `OnSectionFormClosed` treats as a back step.
            // `SuppressKeyPress` keeps the key from reaching other handlers.
            if (e.KeyCode == Keys.Escape && _sectionForm != null)
            {
                e.SuppressKeyPress = true;
                _sectionForm.Close();
            }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The flag prevents registering the filter twice if the handle is recreated.
            if (!_wheelFilterAdded)
            {
                Application.AddMessageFilter(this);
                _wheelFilterAdded = true;
            }
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Removal happens both here and in `Dispose`; the flag makes the second call a no-op.
            RemoveWheelFilter();
            base.OnHandleDestroyed(e);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) RemoveWheelFilter();
            base.Dispose(disposing);
        }
        private void RemoveWheelFilter()
        {
            if (!_wheelFilterAdded) return;
            _wheelFilterAdded = false;
            Application.RemoveMessageFilter(this);
        }
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            // Handles the wheel only while this window is visible and focused and the cursor is
            // inside its client area; everything else passes through.
            if (m.Msg != WmMouseWheel || IsDisposed || !IsHandleCreated || !Visible) return false;
            if (!ContainsFocus) return false;
            Point point = PointToClient(Cursor.Position);
            if (!ClientRectangle.Contains(point)) return false;
            ScrollHost host = ScrollHost.HostAt(this, point);
            if (host == null) return false;
            // The signed wheel delta is the high word of `WParam`. For example, 0x00780000 gives
            // +120 and 0xFF880000 gives -120.
            short delta = (short)((long)m.WParam >> 16);
            // Walks outward from the innermost host until one scrolls. Returning true swallows the
            // message; false lets normal dispatch run.
            for (; host != null; host = ScrollHost.NextHostAbove(host))
            {
                if (host.ScrollByWheel(delta)) return true;
            }
            return false;
        }
        private void OpenAccountScreen(AccountScreen screen, bool openAutoRenew = false, bool fromMenu = false)
        {
            if (_demo) return;
            if (_screenBusy) return;
            // The support screen opens the chat directly, before any device or token checks.
            if (screen == AccountScreen.Support) { OpenChat(); return; }
            // Without a device id, it resolves one asynchronously and retries with the same
            // arguments. A menu-originated call arms the nav root first.
            if (!HasDeviceId)
            {
                ResolveDeviceIdAsync(delegate
                {
                    if (fromMenu) _nav.ArmRoot();
                    OpenAccountScreen(screen, openAutoRenew, fromMenu);
                });
                return;
            }
            // Plans open with the cached token as it stands, which may be empty; `PaymentForm`
            // also gets `EnsureClientToken` to fetch one itself.
            if (screen == AccountScreen.Plans) { OpenPayment(CachedToken()); return; }
            string token = CachedToken();
            if (!string.IsNullOrEmpty(token))
            {
                ShowAccountScreen(screen, token, openAutoRenew);
                return;
            }
            // `_screenBusy` and disabled navigation block re-entry while a token is fetched on the
            // thread pool; both are restored on the UI thread whatever the outcome.
            _screenBusy = true;
            SetNavigationEnabled(false);
            Cursor = Cursors.AppStarting;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string acquired = null;
                string error = null;
                bool authRequired = false;
                try { acquired = EnsureClientToken(); }
                catch (ApiException ex)
                {
                    AppLog.Write("account_token_fail " + ex.Code + ": " + ex.Message);
                    // Only the auth-required code leads to sign-in; any other API error shows its
                    // described message, and any other exception shows the network error text.
                    authRequired = string.Equals(ex.Code, AuthRequiredCode, StringComparison.Ordinal);
                    error = DescribeApiError(ex);
                }
                catch (Exception ex)
                {
                    AppLog.Write("account_token_fail " + ex.GetType().Name + ": " + ex.Message);
                    error = NetworkErrorText();
                }
                OnUi(delegate
                {
                    _screenBusy = false;
                    SetNavigationEnabled(true);
                    Cursor = Cursors.Default;
                    if (authRequired)
                    {
                        // After sign-in, the same screen is retried with `fromMenu` false so the
                        // nav root is not armed again.
                        OpenAuth(delegate { OpenAccountScreen(screen, openAutoRenew, false); }, SignedOutSignInText);
                        return;
                    }
                    if (error != null)
                    {
                        _nav.Disarm();
                        MessageBox.Show(this, error, "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    ShowAccountScreen(screen, acquired, openAutoRenew);
                });
            });
        }
        private void ShowAccountScreen(AccountScreen screen, string token, bool openAutoRenew)
        {
            // Plans, Support and Devices are sent to their own screens; every other screen value
            // opens the profile.
            switch (screen)
            {
                case AccountScreen.Plans: OpenPayment(token); return;
                case AccountScreen.Support: OpenChat(); return;
                case AccountScreen.Devices: AttachDevices(token); return;
            }
            if (!NavEnter("profile")) return;
            bool openPlans = false;
            bool openAuth = false;
            bool openRegister = false;
            bool openDevices = false;
            bool openPayments = false;
            bool openAddDevice = false;
            bool signOut = false;
            var form = new ProfileForm(_api, _billing, token);
            form.TrialOffer = TrialOfferAvailable();
            // Each request only sets a flag and closes the form; the after callback acts on the
            // flags once the section has been torn down.
            form.RenewRequested += delegate { openPlans = true; form.Close(); };
            form.BindEmailRequested += delegate { openAuth = true; form.Close(); };
            form.RegisterRequested += delegate { openRegister = true; form.Close(); };
            form.AddDeviceRequested += delegate { openAddDevice = true; form.Close(); };
            form.DevicesRequested += delegate { openDevices = true; form.Close(); };
            form.PaymentsRequested += delegate { openPayments = true; form.Close(); };
            form.SignOutRequested += delegate
            {
                // Yes/No confirmation whose default button is the second one (No); only Yes sets
                // the sign-out flag.
                if (MessageBox.Show(form, "Выйти из аккаунта на этом компьютере?\r\n"
                        + "Текущее VPN-соединение будет отключено.", "Cydatra",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                    == DialogResult.Yes)
                {
                    signOut = true;
                    form.Close();
                }
            };
            AttachSection(form, delegate
            {
                // Sign-out takes precedence and skips the refresh. Otherwise one follow-up screen
                // opens, in the fixed order: plans, auth, register, devices, payments, add device.
                if (signOut) { SignOutAccount(); return; }
                _accountEmail = ReadAccountEmail();
                UpdateSignInLink();
                RefreshAccountAsync();
                if (openPlans) OpenPlans(PlansModeForRenew(_account));
                else if (openAuth) OpenAuth();
                else if (openRegister) OpenAuthRegister();
                else if (openDevices) AttachDevices(token);
                else if (openPayments) AttachPaymentsHistory(token);
                else if (openAddDevice) OpenAddDevice();
            });
            if (openAutoRenew)
                BeginInvoke((MethodInvoker)delegate { if (!form.IsDisposed && form.Visible) form.ShowAutoRenew(); });
        }
        private void OpenPayment(string token)
        {
            // Consumes the mode stashed by `OpenPlans`; "renew", "topup" or "plans" is recorded as
            // the funnel label.
            var mode = _plansOpenMode;
            _plansOpenMode = PlansMode.Default;
            if (!NavEnter("plans")) return;
            SafeMarkPlansViewed();
            QueueAttributionAppEvent("plans_viewed");
            NoteFunnelPriceShown(mode == PlansMode.Renew ? "renew" : (mode == PlansMode.Upgrade ? "topup" : "plans"));
            var form = new PaymentForm(_api, _billing, _auth, token, EnsureClientToken);
            form.Track = QueueAttributionAppEvent;
            form.TrackOffer = TrackOfferEvent;
            form.Content = _contentStore;
            // A plan code saved before a login detour is reselected once and then cleared.
            if (!string.IsNullOrEmpty(_paymentReturnCode))
            {
                form.SelectedCode = _paymentReturnCode;
                _paymentReturnCode = null;
            }
            bool openAuth = false;
            // Password help and login requests set flags without closing the form; they take
            // effect only when the user closes it.
            form.PasswordHelpRequested += delegate { openAuth = true; };
            bool openLogin = false;
            string returnCode = null;
            form.LoginRequested += delegate { openLogin = true; returnCode = form.SelectedCode; };
            form.WasTrial = TrialNoticeWasTrial();
            form.Paywall = _paywallBlocked;
            form.TrialOffer = TrialOfferAvailable();
            form.InitialAccount = _account;
            if (mode == PlansMode.Renew) form.OpenRenew();
            else if (mode == PlansMode.Upgrade) form.OpenUpgrade();
            bool openProfile = false;
            form.ProfileRequested += delegate { openProfile = true; form.Close(); };
            bool openDevices = false;
            form.DevicesRequested += delegate { openDevices = true; form.Close(); };
            form.PaymentSucceeded += delegate { OnScreenPaymentSucceeded(); };
            // `_paymentForm` lets `OnPulseTrialOffer` push updates while open; it and the billing
            // flag are cleared on close.
            _paymentForm = form;
            _billingScreenOpen = true;
            KickHeartbeatWait();
            PushShowcaseOffer();
            AttachSection(form, delegate
            {
                _paymentForm = null;
                _billingScreenOpen = false;
                NoteOutstandingPayment(form);
                var refreshed = form.ClientToken;
                // A token refreshed inside the payment form replaces the current one and triggers
                // the same rebinding as a sign-in.
                if (!string.IsNullOrEmpty(refreshed) && refreshed != token)
                {
                    _clientToken = refreshed;
                    SuspendTelemetryOwner();
                    QueueAttributionBind(refreshed);
                    MarkServerSessionActive(refreshed);
                    RefreshAccountAsync();
                }
                if (form.Paid) RefreshAccountAfterPaymentAsync();
                _accountEmail = ReadAccountEmail();
                UpdateSignInLink();
                // After a successful login, the saved plan code is stored in `_paymentReturnCode`
                // and plans reopen, so `OpenPayment` reselects it. The profile follow-up opens
                // with auto-renew shown.
                if (openLogin) OpenAuth(delegate { _paymentReturnCode = returnCode; OpenAccountScreen(AccountScreen.Plans, false, false); });
                else if (openAuth) OpenAuth();
                else if (openProfile) OpenAccountScreen(AccountScreen.Profile, true, false);
                else if (openDevices) OpenAccountScreen(AccountScreen.Devices, false, false);
            });
        }
        private void MaybeShowOfferPromoAsync()
        {
            if (_demo) return;
            // `CompareExchange` lets only the first call start the worker; the flag is never reset
            // here. In demo mode the method returns before the flag is set.
            if (Interlocked.CompareExchange(ref _offerPromoChecked, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate { OfferPromoWorker(); });
        }
        private void WaitForNonZeroSubRev(int timeoutMs, Func<bool> cancelled)
        {
            // Convenience overload that passes the fixed tag "subrev0".
            WaitForNonZeroSubRev(timeoutMs, cancelled, "subrev0");
        }
    }
}
