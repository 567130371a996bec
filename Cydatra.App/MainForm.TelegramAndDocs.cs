/*
 * Runs the Telegram proxy hand-off, the server-supplied document rows, the side navigation and the
 * location controls on the hero card. When a Telegram proxy add finishes, the worker turns on
 * auto-connect and autostart, then passes a report back to the UI thread for logging and
 * telemetry. Document rows come from the content store. ReadServerDocs fills _docRowTitles, and
 * ServerDocShown, ServerDocTitle, DocRowLabels and UpdateSideNav all read that map, so it must run
 * before the nav is refreshed. _serverDocForm holds the open document screen until its section
 * closes. The static location helpers are pure layout arithmetic over a Grid, so they can be
 * tested without controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Cydatra.Core;
using Cydatra.App.Ui;
using Cydatra.App.Content;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// With wait false this only reports the current state. Otherwise it polls every 250 ms for
        /// up to 60 s. It returns true as soon as the state is Connected, and false early on Idle,
        /// Error, shutdown, teardown or disposal. The calling thread is blocked with Thread.Sleep
        /// for the whole wait.
        /// </summary>
        private bool WaitForTelegramVpn(bool wait)
        {
            if (!wait) return _state == ConnectionState.Connected;
            int started = Environment.TickCount;
            // The tick count wraps around, but the subtraction runs unchecked, so the elapsed
            // value stays correct across the wrap.
            while (Environment.TickCount - started < 60000)
            {
                if (_state == ConnectionState.Connected) return true;
                if (_state == ConnectionState.Idle || _state == ConnectionState.Error) return false;
                if (_shutdownStarted || _teardownActive || IsDisposed) return false;
                System.Threading.Thread.Sleep(250);
            }
            // A last check after the timeout catches a connection that landed during the final
            // sleep.
            return _state == ConnectionState.Connected;
        }

        // Background-thread entry; the report is handed back to the UI thread.
        private void FinishTelegramAdd(string result, int port, bool connectedFirst, bool vpnConnected)
        {
            // Every flag starts false, so a step that throws is reported as not done. Each step
            // has its own try, so the autostart attempt still runs when the auto-connect setting
            // fails.
            bool autoconnect = false, autostart = false, autostartFailed = false;
            try
            {
                AppSettings.AutoConnectEnabled = true;
                autoconnect = true;
            }
            catch (Exception ex) { AppLog.Write("tg_proxy_autoconnect_fail " + ex.GetType().Name); }
            try
            {
                autostart = AutostartTask.SetEnabled(true, Application.ExecutablePath);
                // A false return from SetEnabled counts as a failure, the same as an exception.
                // AutoStartDecided is still recorded in that case, because it is skipped only when
                // SetEnabled throws.
                autostartFailed = !autostart;
                AppSettings.AutoStartDecided = true;
            }
            catch (Exception ex)
            {
                autostartFailed = true;
                AppLog.Write("tg_proxy_autostart_fail " + ex.GetType().Name);
            }
            // Both try blocks have finished before this point, so the lambda captures the final
            // flag values.
            OnUi(new MethodInvoker(() => TrackTelegramAdd(
                result, port, autostart, autoconnect, autostartFailed, connectedFirst, vpnConnected)));
        }

        // UI thread only.
        private void TrackTelegramAdd(
            string result,
            int port,
            bool autostart,
            bool autoconnect,
            bool autostartFailed,
            bool connectedFirst,
            bool vpnConnected)
        {
            AppLog.Write(TelegramProxyLink.LogLine(
                result, port, autostart, autoconnect, autostartFailed, connectedFirst, vpnConnected));
            // The log line is always written, but the telemetry event is sent only when a
            // telemetry client exists.
            if (_telemetry == null) return;
            _telemetry.Track(
                "tg_proxy_add",
                "info",
                result,
                TelegramProxyLink.EventData(
                    result, port, autostart, autoconnect, autostartFailed, connectedFirst, vpnConnected),
                null);
        }

        /// <summary>
        /// Creates the forwarder once and keeps it for later calls. It is given the
        /// TelegramUpstreamPort method itself, not a port number taken now.
        /// </summary>
        private TelegramSocksForwarder EnsureTelegramForwarder()
        {
            if (_tgForwarder == null)
            {
                _tgForwarder = new TelegramSocksForwarder(TelegramUpstreamPort);
                _tgForwarder.Log = new Action<string>(AppLog.Write);
            }
            // When Start returns false the caller gets null, but the instance stays in
            // _tgForwarder, so the next call tries Start again on the same object.
            return _tgForwarder.Start() ? _tgForwarder : null;
        }

        private int TelegramUpstreamPort()
        {
            // Returns 0 while the core is not running, or if reading its state or the session
            // ports throws.
            try { return _core.IsRunning ? _sessionPorts.Socks : 0; }
            catch (Exception) { return 0; }
        }

        private void DisposeTelegramForwarder()
        {
            // The field is cleared before Dispose, so a second call, or a later
            // EnsureTelegramForwarder, never finds the forwarder being torn down. That later call
            // builds a new one instead.
            TelegramSocksForwarder forwarder = _tgForwarder;
            _tgForwarder = null;
            if (forwarder != null) forwarder.Dispose();
        }

        /// <summary>
        /// Preview only: applies a fixed content envelope holding a single "tg" document. It then
        /// swaps in the preview Telegram presence, rereads the Telegram tab and refreshes the nav
        /// so the tab shows at once.
        /// </summary>
        private void ApplyTelegramPreviewDocument()
        {
            if (_contentStore == null) return;
            _contentStore.Apply(
                "{\"rev\":10,\"ttlS\":900,\"feed\":[],\"docs\":{\"tg\":{\"id\":\"d:3\",\"ver\":1,"
                + "\"kind\":\"system\",\"muteable\":false,\"title\":\"Прокси для TG\",\"blocks\":[{\"id\":\"lead\",\"kind\":\"lead\","
                + "\"text\":\"Когда Cydatra подключена, Telegram работает через неё сам — ничего настраивать не нужно.\"},"
                + "{\"id\":\"why\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Если Telegram всё равно не загружает чаты или медиа, "
                + "добавьте в него наш прокси: тогда он пойдёт через Cydatra даже в режиме «Только браузер».\"},"
                + "{\"id\":\"steps\",\"kind\":\"steps\",\"items\":[\"Нажмите «Добавить прокси в Telegram».\","
                + "\"Откроется Telegram и спросит, включить ли прокси — подтвердите.\",\"Готово. Cydatra включит автозапуск "
                + "и будет подключаться сама.\"]},"
                + "{\"id\":\"add\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Добавить прокси в Telegram\","
                + "\"action\":\"tg_add_proxy\"},"
                + "{\"id\":\"fix\",\"kind\":\"callout\",\"tone\":\"warn\",\"text\":\"В Telegram включён другой прокси, из-за него чаты "
                + "могут не открываться.\"},"
                + "{\"id\":\"note\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Прокси работает, пока запущена Cydatra. Отключить: "
                + "Настройки Telegram → Продвинутые настройки → Тип соединения.\"}]}}}",
                null);
            _tgPresence = TelegramPresence.ForPreview();
            ReadTelegramTab();
            UpdateSideNav();
        }

        internal static int HomeWindowHeight(Grid grid)
        {
            return grid.WindowHeight;
        }

        // Rereads the titles of the doc rows whose documents have content, in
        // row order.
        private void ReadServerDocs()
        {
            // Clearing first drops slots whose document has lost its content. After this, a slot
            // has an entry exactly when ServerDocForm.HasContent accepted its document.
            _docRowTitles.Clear();
            foreach (string slot in DocRowSlots)
            {
                ContentDoc doc = _contentStore == null ? null : _contentStore.Doc(slot);
                if (!ServerDocForm.HasContent(doc)) continue;
                _docRowTitles[slot] = ServerDocForm.TitleOf(slot, doc);
            }
        }

        private bool ServerDocShown(string slot) { return _docRowTitles.ContainsKey(slot); }
        private string ServerDocTitle(string slot)
        {
            string title;
            // Null means the row is hidden. UpdateSideNav relies on this to skip the site label.
            return _docRowTitles.TryGetValue(slot, out title) ? title : null;
        }

        private void OnServerDocContentChanged()
        {
            // Only the "site" slot is compared before and after. For example, if the site document
            // had content and the new envelope has none, wasSite is true and nowSite is false, so
            // "doc_row hidden" is logged with the remaining slot count.
            bool wasSite = ServerDocShown("site");
            ReadServerDocs();
            bool nowSite = ServerDocShown("site");
            if (wasSite != nowSite)
            {
                AppLog.Write("doc_row " + (wasSite ? "hidden" : "shown")
                    + " slots=" + _docRowTitles.Count);
            }
            UpdateSideNav();
            // A local copy of the field is used because closing the form runs the section
            // callback, which nulls _serverDocForm.
            ServerDocForm open = _serverDocForm;
            if (open == null || open.IsDisposed) return;
            // An open document screen refreshes while its slot still has content, and closes once
            // the slot has dropped out of _docRowTitles.
            if (_docRowTitles.ContainsKey(open.Slot))
            {
                open.ContentUpdated();
            }
            else
            {
                open.Close();
            }
        }

        // What a click of a doc row does (Nothing while the doc has no content).
        // A doc that is just ONE open_url button opens that URL directly; everything
        // else opens the doc screen.
        internal static DocRowClick DecideDocRowClick(ContentDoc doc, out ContentBlock urlButton)
        {
            // urlButton is set before any return, so the out value is null on the Nothing and
            // OpenSection paths.
            urlButton = null;
            if (!ServerDocForm.HasContent(doc)) return DocRowClick.Nothing;
            urlButton = ServerDocForm.SingleOpenUrlButton(doc);
            return urlButton == null ? DocRowClick.OpenSection : DocRowClick.OpenUrl;
        }

        private void OnServerDocRowClick(string slot)
        {
            // A tap on the device2 row is credited to the "phone" screen. Every other slot is
            // credited to "home".
            OpenServerDocFrom(
                slot,
                string.Equals(slot, "device2", StringComparison.Ordinal)
                    ? "phone" : "home");
        }

        private void OpenServerDocFrom(string slot, string screen)
        {
            ContentBlock urlButton;
            DocRowClick action = DecideDocRowClick(_contentStore == null ? null : _contentStore.Doc(slot), out urlButton);
            // A document without content records no click at all.
            if (action == DocRowClick.Nothing) return;
            NoteUiClick(UiSlugs.DocClick(slot), screen);
            if (action == DocRowClick.OpenUrl)
            {
                // A direct-URL row records two clicks, the row and its open_url action. It passes
                // no form, so any notice from the opener has to reopen the document screen to be
                // shown.
                NoteUiClick(UiSlugs.DocAction(slot, "open_url"), screen);
                OpenServerDocUrl(slot, urlButton, null);
                return;
            }
            OpenServerDoc(slot);
        }

        private bool ServerDocRowsInSettings { get { return false; } }

        // Test seams.
        internal void PressServerDocRow(string slot) { OnServerDocRowClick(slot); }
        internal void PressServerDocFromSettings(string slot) { OpenServerDocFrom(slot, "settings"); }
        internal bool SectionIsOpen { get { return _sectionForm != null; } }
        internal Grid GridForTest { get { return _grid; } }

        /// <summary>
        /// Labels follow the order of DocRowSlots, not the dictionary's order, and hidden slots are
        /// left out.
        /// </summary>
        internal List<string> DocRowLabels
        {
            get
            {
                List<string> labels = new List<string>();
                foreach (string slot in DocRowSlots)
                {
                    string title;
                    if (_docRowTitles.TryGetValue(slot, out title)) labels.Add(title);
                }
                return labels;
            }
        }

        /// <summary>
        /// Mirrors the live refresh order: Telegram tab first, then the document rows, the nav and
        /// any open document screen.
        /// </summary>
        internal void ApplyContentForTest(string envelopeJson)
        {
            if (_contentStore == null) return;
            _contentStore.Apply(envelopeJson, null);
            ReadTelegramTab();
            OnServerDocContentChanged();
        }

        private void OpenServerDoc(string slot)
        {
            // Preview mode never opens a document screen, and neither does a refused NavEnter.
            if (_demo || !NavEnter(slot)) return;
            AttachServerDoc(slot);
        }

        private void AttachServerDoc(string slot)
        {
            ServerDocForm form = new ServerDocForm(_contentStore, slot);
            // The handler captures the slot, so actions are attributed to the document this form
            // was built for.
            form.ActionRequested += delegate(object sender, ServerDocActionEventArgs e)
            {
                OnServerDocAction(slot, e.Block);
            };
            _serverDocForm = form;
            // The close callback nulls _serverDocForm, which is how OnServerDocContentChanged and
            // OpenServerDocUrl find out the screen is gone.
            AttachSection(form, delegate { _serverDocForm = null; });
            NoteUiScreen(UiSlugs.DocScreen(slot));
            // Each time the screen opens, a refresh of the content store starts with the cached
            // token.
            _contentStore.RefreshAsync(CachedToken(), false);
        }

        // A tap on a button inside the doc screen: the click is noted, then the
        // button's action runs.
        private void OnServerDocAction(string slot, ContentBlock block)
        {
            // A block without an action is ignored and not even noted. An action not listed below
            // is noted as a click but does nothing else.
            if (block == null || string.IsNullOrEmpty(block.Action)) return;
            NoteUiClick(UiSlugs.DocAction(slot, block.Action), UiSlugs.DocScreen(slot));
            switch (block.Action)
            {
            case "open_url":
                // The current form is passed so that a blocked-link or opener message lands on the
                // screen that was tapped.
                OpenServerDocUrl(slot, block, _serverDocForm);
                return;
            case "open_phone":
                OpenPhone();
                return;
            case "open_profile":
                OpenAccountScreen(AccountScreen.Profile, false, false);
                return;
            case "open_plans":
                OpenAccountScreen(AccountScreen.Plans, false, false);
                return;
            case "open_support":
                OpenAccountScreen(AccountScreen.Support, false, false);
                return;
            }
        }

        private void OpenServerDocUrl(string slot, ContentBlock block, ServerDocForm form)
        {
            string url = block == null ? null : block.Url;
            if (!ContentUrl.IsAllowed(url))
            {
                // A blocked link is logged with the block id, or "?" when there is no block. The
                // error shows only while a live form exists.
                AppLog.Write("content_link_blocked slot=" + slot + " block=" + (block == null ? "?" : block.Id));
                if (form != null && !form.IsDisposed)
                {
                    form.ShowResult("Ссылка не открыта: адрес не из нашего списка.", Brand.Danger);
                }
                return;
            }
            // LinkOpener, when set, replaces the default opener. A null result is treated as
            // empty, and empty means there is nothing to tell the user.
            string message = (LinkOpener ?? DefaultLinkOpener())(url) ?? string.Empty;
            if (message.Length == 0) return;
            // When no live form exists, the document screen is reopened, unless this is a preview
            // or NavEnter refuses, so the opener's message still has somewhere to appear.
            if (form == null || form.IsDisposed)
            {
                // The screen may be closed meanwhile: reopen it and land the
                // notice there.
                if (_demo || !NavEnter(slot)) return;
                AttachServerDoc(slot);
                form = _serverDocForm;
            }
            if (form != null && !form.IsDisposed) form.ShowResult(message, Brand.Warn);
        }

        // Preview: no real browser launch.
        private Func<string, string> DefaultLinkOpener()
        {
            // In preview the opener only logs and returns empty, so no notice follows.
            if (_demo) return delegate(string u) { AppLog.Write("content_open_skipped preview");
                return string.Empty; };
            return ContentLinkOpen.OpenOrCopy;
        }

        /// <summary>
        /// Uses the same envelope as the Telegram preview, extended by WithPreviewDocs. It then
        /// rereads both the Telegram tab and the document rows before refreshing the nav.
        /// </summary>
        private void ApplyServerDocPreviewDocuments()
        {
            if (_contentStore == null) return;
            _contentStore.Apply(ServerDocForm.WithPreviewDocs(
                "{\"rev\":10,\"ttlS\":900,\"feed\":[],\"docs\":{\"tg\":{\"id\":\"d:3\",\"ver\":1,"
                + "\"kind\":\"system\",\"muteable\":false,\"title\":\"Прокси для TG\",\"blocks\":[{\"id\":\"lead\",\"kind\":\"lead\","
                + "\"text\":\"Когда Cydatra подключена, Telegram работает через неё сам — ничего настраивать не нужно.\"},"
                + "{\"id\":\"why\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Если Telegram всё равно не загружает чаты или медиа, "
                + "добавьте в него наш прокси: тогда он пойдёт через Cydatra даже в режиме «Только браузер».\"},"
                + "{\"id\":\"steps\",\"kind\":\"steps\",\"items\":[\"Нажмите «Добавить прокси в Telegram».\","
                + "\"Откроется Telegram и спросит, включить ли прокси — подтвердите.\",\"Готово. Cydatra включит автозапуск "
                + "и будет подключаться сама.\"]},"
                + "{\"id\":\"add\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Добавить прокси в Telegram\","
                + "\"action\":\"tg_add_proxy\"},"
                + "{\"id\":\"fix\",\"kind\":\"callout\",\"tone\":\"warn\",\"text\":\"В Telegram включён другой прокси, из-за него чаты "
                + "могут не открываться.\"},"
                + "{\"id\":\"note\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Прокси работает, пока запущена Cydatra. Отключить: "
                + "Настройки Telegram → Продвинутые настройки → Тип соединения.\"}]}}}"),
                null);
            ReadTelegramTab();
            ReadServerDocs();
            UpdateSideNav();
        }

        // Preview seam: "+quest" in the demo state adds the quest row.
        internal static bool TakePreviewQuest(ref string demoState)
        {
            string state = demoState ?? string.Empty;
            // The match ignores case. For example, "connected+QUEST" finds the marker at 9,
            // demoState becomes "connected", and the result is true. Only the first occurrence is
            // removed, and a null state without the marker is left null.
            int at = state.IndexOf("+quest", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return false;
            demoState = state.Remove(at, "+quest".Length);
            return true;
        }

        // The live work area — or, in a preview, the virtual one the caller
        // injected.
        private void HomeWorkArea(out Rectangle work, out float factor)
        {
            // A preview uses the injected size at the origin together with the factor for
            // PreviewDpi. Otherwise it uses the system work area, with no window passed, and the
            // system factor.
            if (_demo && PreviewArea.HasValue)
            {
                work = new Rectangle(Point.Empty, PreviewArea.Value);
                factor = Dpi.Factor(PreviewDpi);
                return;
            }
            work = WindowFit.WorkArea(null);
            factor = WindowFit.SystemFactor();
        }

        private Rectangle EffectiveWorkArea()
        {
            Rectangle work = WindowFit.WorkArea(this);
            // Live runs, and previews without an injected area, get the work area of the screen
            // this form is on, unchanged.
            if (!_demo || !PreviewArea.HasValue) return work;
            float uiFactor = Dpi.Factor(PreviewDpi);
            float self = Dpi.Factor(this);
            // Converts the preview size from the preview's DPI to this form's DPI. For example,
            // 1920x1080 at factor 1.5 with a form factor of 1.0 gives 1280x720, which is then
            // clipped to the real work area at its real location.
            int width = (int)((PreviewArea.Value.Width / uiFactor) * self);
            int height = (int)((PreviewArea.Value.Height / uiFactor) * self);
            return new Rectangle(work.Location, new Size(Math.Min(width, work.Width), Math.Min(height, work.Height)));
        }

        // TabIndex plan: nav(0) > content(1) > title(2).
        private void BuildSideNav(int clientWidth)
        {
            // The narrow mode and the width both come from the client width passed in at build
            // time.
            _sideNav = new SideNav
                {
                    TabIndex = 0,
                    Narrow = SideNavPolicy.NarrowFor(clientWidth),
                    Width = SideNavPolicy.WidthFor(clientWidth)
                };
            _sideNav.ItemClicked += delegate(object sender, SideNavClickEventArgs e) { OnSideNavItem(e.Item); };
            Controls.Add(_sideNav);
            _content.TabIndex = 1;
            _titleBar.TabIndex = 2;
            // Rows that already have content show from the first frame, not from
            // the first refresh.
            InitTelegramTab();
            ReadServerDocs();
            UpdateSideNav();
        }

        private void UpdateSideNav()
        {
            // Does nothing before BuildSideNav. The item set is rebuilt on each call: the Telegram
            // item depends on _tgTab, and the footer depends on the quest flag, the site row and
            // the account mode.
            if (_sideNav == null) return;
            SideNavAccountMode account = AccountRowMode();
            _sideNav.SetItems(
                SideNavPolicy.MainItems(_tgTab),
                SideNavPolicy.FooterItems(_questTab, ServerDocShown("site"), account));
            _sideNav.SetLabel(SideNavItem.Home, "Главная", false);
            _sideNav.SetLabel(SideNavItem.Plans, "Тарифы", false);
            _sideNav.SetLabel(SideNavItem.AddDevice, "Добавить устройство", false);
            _sideNav.SetLabel(SideNavItem.Support, "Поддержка", false);
            _sideNav.SetLabel(SideNavItem.Settings, "Настройки", false);
            _sideNav.SetLabel(SideNavItem.SignIn, "Уже покупали? Войти", false);
            // Without a plan model, the chip is chosen for a null plan kind.
            _sideNav.SetChip(
                SideNavItem.Plans,
                SideNavPolicy.PlansChipFor(_planModel == null ? default(PlanStripKind?) : _planModel.Kind));
            if (_tgTab)
            {
                _sideNav.SetLabel(SideNavItem.Telegram, TelegramMenuLabel(), true);
                // The tooltip always carries the full Telegram title, even though the label itself
                // comes from TelegramMenuLabel.
                SetLabelTip(SideNavItem.Telegram, TelegramProxyForm.TitleOf(new ContentDoc { Title = _tgTabTitle }));
            }
            if (_questTab)
            {
                string raw = QuestMenuTitle(_questTabTitle);
                // A quest title too wide for the label room falls back to the fixed label. The
                // tooltip then keeps the trimmed server title, or the raw menu title when the
                // server title is empty.
                _sideNav.SetLabel(SideNavItem.Quest, FitMenuLabel(raw, "Акция"), true);
                SetLabelTip(SideNavItem.Quest, string.IsNullOrEmpty(_questTabTitle) ? raw : _questTabTitle.Trim());
            }
            string siteTitle = ServerDocTitle("site");
            if (siteTitle != null)
            {
                // The site label is fitted the same way, with the slot's fallback title, and its
                // tooltip keeps the full server title.
                _sideNav.SetLabel(SideNavItem.Site, FitMenuLabel(siteTitle, ServerDocForm.FallbackTitle("site")), true);
                SetLabelTip(SideNavItem.Site, siteTitle);
            }
            // Only the Email mode shows the trimmed address and a monogram. Every other mode shows
            // the fixed profile label and clears the monogram.
            if (account == SideNavAccountMode.Email)
            {
                _sideNav.SetLabel(SideNavItem.Account, _accountEmail.Trim(), true);
                _sideNav.SetMonogram(_accountEmail);
            }
            else
            {
                _sideNav.SetLabel(SideNavItem.Account, "Профиль", false);
                _sideNav.SetMonogram(null);
            }
            SyncSideNavHighlight();
        }

        private void SetLabelTip(SideNavItem item, string full) { _sideNav.SetTip(item, full); }

        // Rendered width of a button label on its own line, using the nav's exact
        // font selector.
        private int MeasureMenuLabel(string text)
        {
            // Measures with the font the nav uses for its current narrow state. The unbounded size
            // and SingleLine keep the text from wrapping, and NoPrefix measures '&' literally.
            // Null text is measured as empty.
            Font font = SideNav.LabelFont(_sideNav != null && _sideNav.Narrow, true);
            Size got = TextRenderer.MeasureText(
                text ?? string.Empty,
                font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return got.Width;
        }

        // A server title that does not fit the nav's label room falls back.
        private string FitMenuLabel(string server, string fallback)
        {
            // Without a nav the room is 0, so any non-empty title falls back.
            return FitMenuLabel(
                server,
                fallback,
                new Func<string, int>(MeasureMenuLabel),
                _sideNav == null ? 0 : _sideNav.LabelRoomPx(false));
        }

        // Pure decision kernel: MainForm does the measuring, this owns the guard,
        // so the boundary is testable without GDI.
        internal static string FitMenuLabel(
            string server, string fallback, Func<string, int> measure, int room)
        {
            // Null or whitespace-only titles fall back without being measured. A width equal to
            // the room still fits. For example, "  Site  " with a room of 100 returns "Site" if it
            // measures 90, and returns the fallback if it measures 120.
            string trimmed = (server ?? string.Empty).Trim();
            if (trimmed.Length == 0) return fallback;
            return measure(trimmed) > room ? fallback : trimmed;
        }

        private SideNavAccountMode AccountRowMode()
        {
            return SideNavPolicy.AccountModeFor(
                _accountEmail,
                IsSignedOutBarrierUp(),
                _planModel == null ? default(PlanStripKind?) : _planModel.Kind,
                TrialOfferAvailable(),
                _paywallBlocked);
        }

        private void SyncSideNavHighlight()
        {
            if (_sideNav == null) return;
            // The highlight comes from the current section stack plus whether the account row is
            // in ProfileAndSignIn mode.
            bool account = AccountRowMode() == SideNavAccountMode.ProfileAndSignIn;
            _sideNav.Highlight(SideNavPolicy.HighlightForStack(_nav.Sections, account));
        }

        private void SetSideNavShown(bool shown)
        {
            // _sideNavYielded is always the inverse of shown. Calls that do not change the state,
            // or come before the nav exists, do nothing and log nothing.
            if (_sideNav == null || _sideNavYielded == !shown) return;
            _sideNavYielded = !shown;
            _sideNav.Visible = shown;
            // The title bar shows the logo and the app name only while the nav
            // yields.
            _titleBar.ShowLogo = !shown;
            _titleBar.Text = shown ? string.Empty : "Cydatra";
            // Transitions are logged only outside preview mode, with "-" when no section is
            // current.
            if (!_demo) AppLog.Write("side_nav " + (shown ? "shown" : "yielded") + " section=" + (_nav.Current ?? "-"));
        }

        // The side nav's scaled design width, 0 without a nav.
        private int SideNavWidthNow()
        {
            return _sideNav == null ? 0 : S(_sideNav.DesignWidth);
        }

        // The client's current menu screen.
        private string MenuScreenSlug()
        {
            // Document slots get a "screen_" prefix. A null or unknown section maps to "home".
            switch (_nav.Current)
            {
            case "settings": return "settings";
            case "add_device": return "add_device";
            case "phone": return "phone";
            case "tv": return "tv";
            case "pc": return "pc";
            case "quest": return "quest";
            case "tg": return "screen_tg";
            case "device2": return "screen_device2";
            case "site": return "screen_site";
            default: return "home";
            }
        }

        private void OnSideNavItem(SideNavItem item)
        {
            // Home is handled before ArmRoot, so going home never arms the nav.
            if (item == SideNavItem.Home)
            {
                GoHome();
                return;
            }
            // Re-pressing the active add-device or site item is a no-op.
            if (item == SideNavItem.AddDevice && _nav.Current == "add_device") return;
            if (item == SideNavItem.Site && _nav.Current == "site") return;
            // The nav is armed for the handler below. It stays armed only while _screenBusy is
            // still set after the handler returns.
            _nav.ArmRoot();
            switch (item)
            {
            case SideNavItem.Telegram: OpenTelegram(); break;
            case SideNavItem.Plans: OpenAccountScreen(AccountScreen.Plans, false, true); break;
            // The add-device flow gets the slug of the screen current at the time of the tap.
            case SideNavItem.AddDevice: OnAndroidPromoClick(MenuScreenSlug()); break;
            case SideNavItem.Support: OpenAccountScreen(AccountScreen.Support, false, false); break;
            case SideNavItem.Quest: OpenQuest(); break;
            case SideNavItem.Site: OpenServerDocFrom("site", MenuScreenSlug()); break;
            case SideNavItem.Settings: OpenSettings(); break;
            case SideNavItem.Account: OpenAccountScreen(AccountScreen.Profile, false, true); break;
            case SideNavItem.SignIn: OnSignInLinkClick(); break;
            }
            if (!_screenBusy) _nav.Disarm();
        }

        // Главная closes the open section and leaves the connection untouched.
        private void GoHome()
        {
            // Does nothing when no section is open. Otherwise the nav stack is reset before the
            // section form is closed.
            if (_sectionForm == null) return;
            _nav.Reset();
            _sectionForm.Close();
        }

        private void SetSideNavAccountItemsEnabled(bool enabled)
        {
            // These four items are toggled together. Home, add-device, support, settings, Telegram
            // and site are left alone.
            if (_sideNav == null) return;
            _sideNav.SetEnabled(SideNavItem.Plans, enabled);
            _sideNav.SetEnabled(SideNavItem.Account, enabled);
            _sideNav.SetEnabled(SideNavItem.SignIn, enabled);
            _sideNav.SetEnabled(SideNavItem.Quest, enabled);
        }

        // Test seams — drive a nav tap without the mouse.
        internal void PressSideNav(SideNavItem item) { OnSideNavItem(item); }
        internal List<SideNavItem> SideNavItems
        {
            // Without a nav the test accessors return an empty list, null, false or Home.
            get { return _sideNav == null ? new List<SideNavItem>() : _sideNav.VisibleItems; }
        }
        internal string SideNavLabel(SideNavItem item)
        {
            return _sideNav == null ? null : _sideNav.ButtonOf(item).Text;
        }
        internal string SideNavChip(SideNavItem item)
        {
            return _sideNav == null ? null : _sideNav.ButtonOf(item).Chip;
        }
        internal bool SideNavChipShown(SideNavItem item)
        {
            return _sideNav != null && _sideNav.ButtonOf(item).ChipShown;
        }
        internal SideNavItem SideNavHighlighted
        {
            get { return _sideNav == null ? SideNavItem.Home : _sideNav.Highlighted; }
        }
        internal bool SideNavNarrow { get { return _sideNav != null && _sideNav.Narrow; } }
        // The dial may give up to 44px back, down to its location minimum, when
        // the stack is short of air.
        internal static int LocationDialGive(Grid grid)
        {
            // Gives back only as much as the air deficit, capped at 44 px and at the distance
            // above LocationDialMin. For example, Air -30, DialSize 120 and a minimum of 100 give
            // 20. Zero or positive air gives 0.
            int missing = Math.Min(44, Math.Max(0, -grid.Air));
            return Math.Max(0, Math.Min(missing, grid.DialSize - LocationDialMin));
        }
        internal static int LocationDialGrow(Grid grid)
        {
            // Grows toward BaseDialSize by at most 44 px, but never past Air + 44. For example, a
            // base of 140, DialSize 120 and Air -30 give min(20, 14) = 14. A negative result is
            // clamped to 0.
            int missingDial = Math.Min(44, BaseDialSize - grid.DialSize);
            return Math.Max(0, Math.Min(missingDial, grid.Air + 44));
        }
        internal static int LocationTextShift(Grid grid)
        {
            // The text moves down 44 px, less whatever the dial gave back. A give of 20 shifts it
            // by 24.
            return 44 - LocationDialGive(grid);
        }
        internal static int LocationButtonTop(Grid grid)
        {
            // Places the button under the status line: the status top moved up by the dial's give,
            // then a 36 px step plus a 4 px gap. StatusTop 300 with a give of 20 gives 320.
            return grid.StatusTop - LocationDialGive(grid) + 36 + 4;
        }
        internal static int LocationTextTop(Grid grid)
        {
            return grid.TextTop + LocationTextShift(grid);
        }

        private void BuildLocationControls()
        {
            // Restore BEFORE the controls exist, so the first layout already sees
            // the remembered choice.
            if (!_demo) RestoreLocations();
            // The button is 240x36, centred in the hero card at the text top. All four controls
            // start hidden.
            _locButton = new LocationButton
            {
                Visible = false,
                Bounds = new Rectangle((HeroCardWidth - 240) / 2, _grid.TextTop, 240, 36),
                BackColor = Brand.Bg
            };
            _locButton.Click += delegate { OpenLocationPicker(); };
            _heroCard.Controls.Add(_locButton);
            _locTip = new ToolTip { InitialDelay = 500, AutoPopDelay = 8000, ReshowDelay = 200 };
            _locTip.SetToolTip(_locButton, LocationButtonTip);
            _locNotice = new HeroNotice
            {
                Bounds = new Rectangle((HeroCardWidth - NoticeWidth) / 2, _grid.TextTop, NoticeWidth, 80),
                BackColor = Brand.Bg,
                Visible = false
            };
            // Clicking the notice dismisses it.
            _locNotice.Click += delegate { DismissLocationNotice(); };
            _heroCard.Controls.Add(_locNotice);
            _locAutoButton = new FlatButton
            {
                Text = LocationConnectAuto,
                Kind = FlatButtonKind.Secondary,
                Bounds = new Rectangle((HeroCardWidth - RetryButtonWidth) / 2, _grid.TextTop, RetryButtonWidth, RetryButtonHeight),
                BackColor = Brand.Bg,
                Visible = false
            };
            _locAutoButton.Click += delegate { ConnectViaAutoLocation(); };
            _heroCard.Controls.Add(_locAutoButton);
            // Own label, not the shared status line.
            _locErrorLine = MakeLabel(string.Empty, new Rectangle(12, _grid.TextTop, HeroTextWidth, 22),
                                      Brand.FontBodyBold, Brand.Text, ContentAlignment.MiddleCenter, Brand.Bg);
            _locErrorLine.Visible = false;
            _heroCard.Controls.Add(_locErrorLine);
        }

        private void RestoreLocations()
        {
            try
            {
                // An unparseable stored body falls back to the empty catalog. If anything here
                // throws, the steps below still run and publish whatever _loc.Choice holds.
                LocationsCatalog stored =
                    ServerLocations.ParseCatalog(AppSettings.LocationsBody) ?? LocationsCatalog.Empty;
                _loc.Restore(AppSettings.ServerLocation, stored);
            }
            catch (Exception ex) { AppLog.Write("location_restore_fail " + ex.GetType().Name); }
            // The chosen location is copied to both the subscription and the cache store, so both
            // start from the restored choice.
            _subscription.Location = _loc.Choice;
            SubscriptionCacheStore.ConnectLocation = _loc.Choice;
            SeedLocationFromCache();
            // The restore is logged only when there is a choice or the location UI is visible.
            if (_loc.Choice != null || _loc.Visible)
            {
                AppLog.Write("location restore loc=" + _loc.ChoiceWire
                    + " n=" + _loc.Catalog.Locations.Count.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Seeds the location host and wire id from the cached subscription, before
        // the network answers.
        private void SeedLocationFromCache()
        {
            try
            {
                // With no snapshot or no links, both seed values are left as they were and not
                // cleared. The seed host is taken from the first cached link.
                SubscriptionSnapshot snapshot = SubscriptionCacheStore.Load();
                List<VlessLink> links = SubscriptionCacheStore.ParseLinks(snapshot);
                if (snapshot == null || links.Count == 0)
                {
                    return;
                }
                _locSeedHost = links[0].Host;
                _locSeedWire = ServerLocations.HeaderValue(snapshot.Location);
            }
            catch (Exception ex) { AppLog.Write("location_seed_fail " + ex.GetType().Name); }
        }

        private void ForgetLocationSeed()
        {
            _locSeedHost = null;
            _locSeedWire = null;
        }

        // Wire id of the location a subscription's links were served for.
        private static string LinksLocationOf(SubscriptionResult subscription)
        {
            // A null subscription yields null. Otherwise only the effective key from KeyFor is
            // used, converted to its header value.
            if (subscription == null) return null;
            string effective;
            SubscriptionCacheStore.KeyFor(
                subscription.RequestedLocation, subscription.Served, subscription.RequestedLocation, out effective);
            return ServerLocations.HeaderValue(effective);
        }

        internal static int LocationNoticeBlock(bool keepsLine)
        {
            // Keeping the mode line makes the notice block 26 px taller, 106 instead of 80.
            return keepsLine ? 106 : 80;
        }

        // Text room measured against the plan tile's top while the tile shows,
        // against TextBottom otherwise.
        internal static int HeroTextRegion(Grid grid, bool tileShown, bool withButton)
        {
            // For example, with TextTop 200 and a give of 0 the text starts at 244 when the button
            // shows. With the tile at 360, the room is 352 - 244 = 108.
            int textTop = withButton ? LocationTextTop(grid) : grid.TextTop;
            return (tileShown ? grid.PlanStripTop - 8 : grid.TextBottom) - textTop;
        }
        internal static bool LocationButtonYields(Grid grid, bool tileShown, int noticeBlock)
        {
            // The button yields only when a notice is shown and the room left with the button is
            // smaller than the block. With 108 px of room, neither 80 nor 106 makes it yield.
            return noticeBlock > 0
                && HeroTextRegion(grid, tileShown, true) < noticeBlock;
        }

        internal static bool LocationNoticeFits(Grid grid, int noticeBlock)
        {
            // Fit is always measured against the tile's bound and without the button's shift.
            return HeroTextRegion(grid, true, false) >= noticeBlock;
        }

        private int ShownNoticeBlock()
        {
            // While connected, the external notice takes priority with the fixed 80 px block.
            // Otherwise the location notice's block is used, or 0 when no notice shows.
            if (_extNoticeShown && _state == ConnectionState.Connected)
            {
                return 80;
            }
            return _locNoticeShown
                ? LocationNoticeBlock(_locNoticeKeepsModeLine)
                : 0;
        }
    }
}
