/*
 * Shows a borderless dialog that explains one tunnel diagnosis and offers the single remedy its
 * Fix kind selects. Build creates a title bar and a scrolling card with three captions and four
 * buttons. LayoutContent recomputes every position and the window height whenever text changes
 * through ShowResult or ApplyDiagnosis. OnFixClick either opens a link, Windows Update or a
 * browser's extensions page, or dispatches to an elevated restart, an installer repair, a mode
 * switch or a recheck. Slow host hooks run on the thread pool and report back through OnUi, with
 * _busy blocking re-entry. Repaired tells the host the outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.Core;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// The cure page for a blocked tunnel. It says what happened, in the customer's words, and
    /// offers the one fix the diagnosis backs: fix it here, download the installer, update the
    /// system, open the browser's extensions page, or put the connection modes in order.
    public sealed class TunnelFixForm : Form
    {
        /// <summary>
        /// Design width at 96 DPI; LayoutContent scales it through S. The card is 580 − 2·16 = 548
        /// wide and its inner text column 548 − 2·22 = 504.
        /// </summary>
        const int WindowWidth = 580;
        const int Pad = 16;
        const int CardInset = 22;
        /// The window's height ceiling; `ScrollHost` keeps anything beyond it reachable.
        const int MaxWindowHeight = 672;

        /// The support button's faces: idle, sending, and the settled state after one send.
        const string SupportLabel = "Написать в поддержку";
        const string SupportBusyLabel = "Отправляем…";
        const string SupportDoneLabel = "Отправлено";
        /// <summary>
        /// Shown on _fixButton by SetBusy while a recheck runs; DownloadBusyLabel plays the same
        /// role during BeginRepair.
        /// </summary>
        const string BusyLabel = "Проверяем…";
        const string DownloadBusyLabel = "Скачиваем…";
        /// <summary>
        /// CurrentFixLabel swaps this in for an InstallUpdate diagnosis once its link has been
        /// handed out, so the same button then rechecks.
        /// </summary>
        const string RecheckLabel = "Проверить ещё раз";
        /// <summary>
        /// LayoutContent picks between this and CopyDownloadLinkLabel by the diagnosis's Fix kind
        /// (OpenDownload gets the download wording).
        /// </summary>
        const string CopyLinkLabel = "Скопировать ссылку на обновление";
        const string CopyDownloadLinkLabel = "Скопировать ссылку на загрузку";
        const string ContinueInBrowserLabel = "Продолжить в режиме браузера";

        /// <summary>
        /// Set only by the preview factories; it suppresses process launches, clipboard writes and
        /// host hooks while still updating labels and result text.
        /// </summary>
        readonly bool _preview;
        /// <summary>
        /// Set once a link, Windows Update, the extensions page or a copied link has been handed
        /// out; cleared by ApplyDiagnosis and by a recheck of an unchanged InstallUpdate diagnosis,
        /// so the next press opens a link again.
        /// </summary>
        bool _linkOpened;
        /// <summary>
        /// Counts presses that opened an update link for the current diagnosis; UpdateLinkForPress
        /// receives it, and the first press gets a different result message from every later one.
        /// </summary>
        int _updatePresses;
        /// <summary>
        /// The address actually opened, which for InstallUpdate comes from UpdateLinkForPress and
        /// can differ from _diagnosis.Link; CopyLinkTarget prefers it.
        /// </summary>
        string _lastOpenedLink;

        public TunnelFixForm(TunnelDiagnosis diagnosis)
            : this(diagnosis, false) { }

        TunnelFixForm(TunnelDiagnosis diagnosis, bool preview)
        {
            // A null diagnosis falls back to the CoreCrashed description, so every later read of
            // _diagnosis can assume an instance.
            _diagnosis = diagnosis ?? TunnelCapability.Describe(TunnelBlockReason.CoreCrashed);
            _preview = preview;
            // Build runs before the handle exists, so S returns design values here;
            // ApplyDesignScale and the OnLoad relayout bring them to the real DPI.
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// Renders the outside of one window for a screenshot.
        internal static TunnelFixForm CreateForPreview(string state)
        {
            return CreateForPreview(TunnelCapability.Describe(PreviewReason(state)));
        }

        /// A preview of the given diagnosis, the same window the customer lands on.
        internal static TunnelFixForm CreateForPreview(TunnelDiagnosis diagnosis)
        {
            // A hook that returns null makes ShowContinueInBrowser true, so the browser button
            // appears in the preview; its click does nothing because _preview is set.
            return new TunnelFixForm(diagnosis, true) { ContinueInBrowser = () => null };
        }

        /// A preview of one proxy refusal, optionally paired with a tunnel blocker.
        internal static TunnelFixForm CreateProxyPreview(string state)
        {
            // An empty or unknown state keeps OsDoesNotKeepSettings with no tunnel blocker. The
            // tunnel-only states (sha2, dll, files, admin) also keep that proxy reason; for
            // example "dll" pairs OsDoesNotKeepSettings with ComponentNotRegistered.
            string which = (state ?? string.Empty).Trim().ToLowerInvariant();
            var proxy = ProxyBlockReason.OsDoesNotKeepSettings;
            var tunnel = TunnelBlockReason.None;
            switch (which)
            {
                case "policy": proxy = ProxyBlockReason.PolicyForcesEarlierSetting; break;
                case "snapshot": proxy = ProxyBlockReason.PreviousSettingUnknown; break;
                case "notapplied": proxy = ProxyBlockReason.DidNotApply; break;
                case "ok": proxy = ProxyBlockReason.None; break;
                case "sha2": tunnel = TunnelBlockReason.NoSha2Support; break;
                case "dll": tunnel = TunnelBlockReason.ComponentNotRegistered; break;
                case "files": tunnel = TunnelBlockReason.VersionSignatureMissing; break;
                case "admin": tunnel = TunnelBlockReason.NotElevated; break;
                case "coexistence":
                    proxy = ProxyBlockReason.DidNotApply;
                    tunnel = TunnelBlockReason.OtherProxyInControl;
                    break;
            }
            // The tunnel description is built first and handed to ProxyCapability.Describe, which
            // produces the combined diagnosis the window shows.
            return new TunnelFixForm(ProxyCapability.Describe(proxy, TunnelCapability.Describe(tunnel)),
                                     true);
        }

        /// A preview of the card for one shape of a browser policy.
        internal static TunnelFixForm CreateBrowserPreview(string state)
        {
            // An unknown state leaves an empty report with clear false, which is what Describe
            // receives; "sha2" adds a tunnel blocker to that empty report.
            string which = (state ?? string.Empty).Trim().ToLowerInvariant();
            var report = new BrowserPolicyReport();
            var tunnel = TunnelBlockReason.None;
            bool clear = false;
            switch (which)
            {
                case "chrome": report.ChromeManaged = true; break;
                case "edge": report.EdgeManaged = true; break;
                case "firefox": report.FirefoxManaged = true; break;
                case "all":
                    report.ChromeManaged = true;
                    report.EdgeManaged = true;
                    report.FirefoxManaged = true;
                    break;
                case "ok": clear = true; break;
                case "sha2": tunnel = TunnelBlockReason.NoSha2Support; break;
            }
            return new TunnelFixForm(BrowserProxyPolicy.Describe(report,
                                     TunnelCapability.Describe(tunnel), clear), true);
        }

        /// A preview of the card for one shape of an installed browser extension that holds
        /// the whole-browser proxy.
        internal static TunnelFixForm CreateExtensionsPreview(string state)
        {
            string which = (state ?? string.Empty).Trim().ToLowerInvariant();
            var verdict = new BrowserExtensionVerdict();
            // Fixed counts so every shape shows the same profile and timing figures unless a case
            // overrides them.
            verdict.ProfilesSeen = 3;
            verdict.ElapsedMs = 180;
            bool clear = false;
            // One sample finding is built up front; each case decides whether it becomes the
            // verdict's culprit, and "firefox" rewrites its browser and id in place.
            var culprit = new BrowserExtensionFinding();
            culprit.Browser = "chrome";
            culprit.Id = "omghfjlpggmjjaagoclmmobgdodcjboh";
            culprit.Name = "Browsec VPN - Free VPN for Chrome";
            culprit.Enabled = true;
            culprit.DeclaresProxy = true;
            culprit.HoldsProxy = true;
            switch (which)
            {
                case "firefox":
                    culprit.Browser = "firefox";
                    culprit.Id = "browsec@browsec.com";
                    verdict.Holder = BrowserProxyHolder.Extension;
                    verdict.Culprit = culprit;
                    break;
                case "many":
                    verdict.Holder = BrowserProxyHolder.Extension;
                    verdict.Culprit = culprit;
                    // The "many" shape reports two candidates and one unreadable profile alongside
                    // the same culprit.
                    verdict.Candidates = 2;
                    verdict.ProfilesFailed = 1;
                    break;
                case "policy":
                    verdict.Holder = BrowserProxyHolder.BrowserPolicy;
                    break;
                case "unknown":
                    verdict.Holder = BrowserProxyHolder.Unknown;
                    // The "unknown" shape reads no profiles and fails two, with no culprit
                    // attached.
                    verdict.ProfilesSeen = 0;
                    verdict.ProfilesFailed = 2;
                    break;
                case "ok":
                    verdict.Holder = BrowserProxyHolder.None;
                    clear = true;
                    break;
                // Empty or unrecognised states land here and show the Chrome culprit as the
                // holder.
                default:
                    verdict.Holder = BrowserProxyHolder.Extension;
                    verdict.Culprit = culprit;
                    break;
            }
            return new TunnelFixForm(BrowserExtensionPolicy.Describe(verdict, clear), true);
        }

        /// <summary>
        /// Maps a preview keyword to a block reason; an empty or unknown keyword yields
        /// NoSha2Support, and "ok" yields None, which describes an available tunnel.
        /// </summary>
        static TunnelBlockReason PreviewReason(string state)
        {
            switch ((state ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "files": return TunnelBlockReason.VersionSignatureMissing;
                case "outdated": return TunnelBlockReason.VersionOutdated;
                case "admin": return TunnelBlockReason.NotElevated;
                case "crash": return TunnelBlockReason.CoreCrashed;
                case "dll": return TunnelBlockReason.ComponentNotRegistered;
                case "driver": return TunnelBlockReason.DriverMissing;
                case "wrongbuild": return TunnelBlockReason.VersionWrongBuild;
                case "timeout": return TunnelBlockReason.HandshakeTimedOut;
                case "win8": return TunnelBlockReason.OsBelowWin10;
                case "vpn": return TunnelBlockReason.OtherProxyInControl;
                case "routes": return TunnelBlockReason.RoutesRejected;
                case "busy": return TunnelBlockReason.AdapterBusy;
                case "ok": return TunnelBlockReason.None;
                default: return TunnelBlockReason.NoSha2Support;
            }
        }

        void Build()
        {
            // The window caption repeats the headline; ApplyDiagnosis rewrites it together with
            // the title bar.
            Text = "Cydatra — " + _diagnosis.Headline;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Declaring a 96 DPI design base together with Dpi mode lets WinForms scale relative
            // to the design numbers used throughout.
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            // Without a system frame, the TitleBar supplies the close control and OnPaint draws
            // the one-pixel border that Padding(1) leaves room for.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // Key events reach the form before the focused button, so Escape closes the window
            // from anywhere.
            KeyPreview = true;

            _bar = new TitleBar { Text = _diagnosis.Headline, ShowMinimize = false };
            // The title bar's close request goes through Close, the same path as Escape and the
            // «Закрыть» state of the support button.
            _bar.CloseRequested += delegate { Close(); };

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            Controls.Add(_bar);

            // Design-unit widths: 548 for the card and 504 for the column every caption and button
            // must fit in.
            int cardWidth = WindowWidth - (Pad * 2);
            int inner = cardWidth - (CardInset * 2);
            _card = new Card { Location = new Point(Pad, Pad), Width = cardWidth };
            _scroll.Content.Controls.Add(_card);

            // The 20-unit heights and zero tops are placeholders; LayoutContent measures the text
            // and sets the real tops and heights.
            _why = Caption(_diagnosis.Why, new Rectangle(CardInset, CardInset, inner, 20),
                           Brand.FontBody, Brand.Text);
            _card.Controls.Add(_why);

            _action = Caption(_diagnosis.Action, new Rectangle(CardInset, 0, inner, 20),
                              Brand.FontSmall, Brand.TextMuted);
            _card.Controls.Add(_action);

            // Starts empty and hidden; ShowResult fills it and LayoutContent makes it visible only
            // when it has text.
            _result = Caption(string.Empty, new Rectangle(CardInset, 0, inner, 20),
                              Brand.FontSmall, Brand.TextMuted);
            _result.Visible = false;
            _card.Controls.Add(_result);

            // The width of 210 is provisional; LayoutContent resizes every button to its label
            // with ButtonWidthFor.
            _fixButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = CurrentFixLabel,
                Width = 210,
                Height = 38,
                BackColor = Color.White,
            };
            _fixButton.Click += delegate { OnFixClick(); };
            _card.Controls.Add(_fixButton);

            _supportButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = SupportLabel,
                Width = 190,
                Height = 38,
                BackColor = Color.White,
            };
            _supportButton.Click += delegate { OnSupportClick(); };
            _card.Controls.Add(_supportButton);

            _copyButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = CopyLinkLabel,
                Width = 280,
                Height = 38,
                BackColor = Color.White,
            };
            _copyButton.Click += delegate { OnCopyLinkClick(); };
            _card.Controls.Add(_copyButton);

            _browserButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = ContinueInBrowserLabel,
                Width = 280,
                Height = 38,
                BackColor = Color.White,
            };
            _browserButton.Click += delegate { OnContinueInBrowserClick(); };
            _card.Controls.Add(_browserButton);

            // ApplyAvailability must precede layout: it hides _fixButton and changes the support
            // label, and both affect the widths and positions LayoutContent computes.
            ApplyAvailability();
            LayoutContent();
        }

        /// When the diagnosis reports the tunnel available, the fix button gives way to
        /// «Закрыть» and closing reports success.
        void ApplyAvailability()
        {
            // Only an available tunnel changes anything; for a blocked one the buttons keep the
            // state Build or the earlier layout gave them.
            if (!_diagnosis.Available) return;
            // Setting Repaired here means that closing the window by any route tells the host the
            // tunnel works.
            Repaired = true;
            _fixButton.Visible = false;
            _supportButton.Text = "Закрыть";
        }

        /// An update link already handed out turns the fix button into a re-check.
        string CurrentFixLabel
        {
            get
            {
                // Only InstallUpdate becomes a re-check; an OpenDownload link keeps its label
                // because every press opens the download again.
                if (_linkOpened && _diagnosis.Fix == TunnelFixKind.InstallUpdate) return RecheckLabel;
                return _diagnosis.FixLabel;
            }
        }

        int S(int value)
        {
            // Before the handle exists there is no DPI to scale by, so design values pass through
            // unchanged.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// A button is as wide as its label, so no Russian text is clipped.
        int ButtonWidthFor(FlatButton button)
        {
            if (button == null) return S(120);
            // The label is measured in its own font and converted with Dpi.ToLayout so it compares
            // with S values.
            int textWidth = Dpi.ToLayout(this, TextRenderer
                .MeasureText(button.Text ?? string.Empty, button.Font ?? Font).Width);
            // Adds 32 units of side room and never goes below 120; for example, a label measuring
            // 150 gives max(120, 182) = 182.
            return Math.Max(S(120), textWidth + S(32));
        }

        /// Where every visible control sits and how tall the card and the window are. The
        /// window's height is capped at MaxWindowHeight.
        void LayoutContent()
        {
            // Inner column width: at 96 DPI it is 548 − 44 = 504.
            int inner = _card.Width - (S(CardInset) * 2);
            // Each caption is as tall as its wrapped text at the column width, with a floor, so
            // long diagnoses push everything below downward.
            _why.Height = Math.Max(S(20), ContentView.MeasureTextFor(this, _why.Text, Brand.FontBody, inner));

            // y is a running cursor down the card; each block below adds its height plus its gap.
            int y = S(CardInset) + _why.Height + S(12);
            _action.Top = y;
            _action.Height = Math.Max(S(18), ContentView.MeasureTextFor(this, _action.Text, Brand.FontSmall, inner));
            y += _action.Height + S(16);

            int gap = S(10);
            // Each button is capped at the column width, so a very long label is clipped rather
            // than overflowing the card.
            _fixButton.Width = Math.Min(ButtonWidthFor(_fixButton), inner);
            _supportButton.Width = Math.Min(ButtonWidthFor(_supportButton), inner);
            // Stacks the two buttons when they do not fit side by side. For example, at 96 DPI a
            // 260-wide primary plus a 10 gap plus a 250-wide support button is 520 > 504, so they
            // stack.
            bool stacked = !_diagnosis.Available && _fixButton.Width + gap + _supportButton.Width > inner;

            _fixButton.Location = new Point(S(CardInset), y);
            if (_diagnosis.Available)
            {
                // When the tunnel is available _fixButton is hidden, so «Закрыть» takes its slot
                // at the left edge.
                _supportButton.Location = new Point(S(CardInset), y);
                y += S(38);
            }
            else if (stacked)
            {
                // Skips the first button's 38-unit row and a 10-unit gap before placing the
                // support button on its own row.
                y += S(38) + S(10);
                _supportButton.Location = new Point(S(CardInset), y);
                y += S(38);
            }
            else
            {
                _supportButton.Location = new Point(S(CardInset) + _fixButton.Width + gap, y);
                y += S(38);
            }

            // Visibility is recomputed on every layout, so a new diagnosis from ApplyDiagnosis can
            // show or hide the copy row.
            _copyButton.Visible = ShowCopyLink;
            if (ShowCopyLink)
            {
                _copyButton.Text = _diagnosis.Fix == TunnelFixKind.OpenDownload
                    ? CopyDownloadLinkLabel : CopyLinkLabel;
                _copyButton.Width = Math.Min(ButtonWidthFor(_copyButton), inner);
                _copyButton.Location = new Point(S(CardInset), y + S(10));
                y += S(10) + S(38);
            }

            _browserButton.Visible = ShowContinueInBrowser;
            if (ShowContinueInBrowser)
            {
                _browserButton.Width = Math.Min(ButtonWidthFor(_browserButton), inner);
                _browserButton.Location = new Point(S(CardInset), y + S(10));
                y += S(10) + S(38);
            }

            // The result text always sits last, 12 units below the lowest button row, and it is
            // hidden again when ShowResult sets an empty string.
            if (_result.Text.Length > 0)
            {
                _result.Visible = true;
                _result.Top = y + S(12);
                _result.Height = Math.Max(S(18),
                    ContentView.MeasureTextFor(this, _result.Text, Brand.FontSmall, inner));
                y += S(12) + _result.Height;
            }
            else
            {
                _result.Visible = false;
            }

            _card.Height = y + S(CardInset);

            // Content height is the card plus one Pad above and one below; ScrollHost uses it to
            // decide how far it can scroll.
            int contentHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentHeight);

            // The client height adds S(44) and the form's vertical padding to the content, then is
            // capped by MaxWindowHeight, beyond which ScrollHost scrolls.
            int workArea = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, workArea));
        }

        /// The copy button shows only for a fix that opens a link.
        bool ShowCopyLink
        {
            get
            {
                // Hidden when the tunnel is available or when there is no address to copy.
                return !_diagnosis.Available && OpensLink && _diagnosis.Link.Length > 0;
            }
        }

        bool OpensLink
        {
            get
            {
                // Only the two link-opening Fix kinds qualify, and only with a non-empty address;
                // any other kind goes through the later branches of OnFixClick.
                return (_diagnosis.Fix == TunnelFixKind.InstallUpdate
                        || _diagnosis.Fix == TunnelFixKind.OpenDownload)
                       && _diagnosis.Link.Length > 0;
            }
        }

        bool ShowContinueInBrowser
        {
            get
            {
                // The host hides the option simply by leaving ContinueInBrowser null.
                return !_diagnosis.Available && ContinueInBrowser != null;
            }
        }

        void ApplyDiagnosis(TunnelDiagnosis diagnosis)
        {
            // Passing null keeps the current diagnosis but still resets the per-diagnosis state
            // and relays out.
            _diagnosis = diagnosis ?? _diagnosis;
            // Clearing the link state and the press count makes a new diagnosis start from its
            // first press, with its own link and label.
            _linkOpened = false;
            _updatePresses = 0;
            _lastOpenedLink = null;
            Text = "Cydatra — " + _diagnosis.Headline;
            _bar.Text = _diagnosis.Headline;
            // The title bar draws its text itself, so it is invalidated to repaint the new
            // headline.
            _bar.Invalidate();
            _why.Text = _diagnosis.Why;
            _action.Text = _diagnosis.Action;
            _fixButton.Text = CurrentFixLabel;
            ApplyAvailability();
            LayoutContent();
            // A different diagnosis can be shorter, so the view returns to the top to show the new
            // headline area.
            _scroll.ScrollToTop();
        }

        void OnFixClick()
        {
            // Presses during a repair or recheck are ignored; SetBusy also disables the button,
            // but this covers calls posted from OnShown.
            if (_busy) return;
            if (OpensLink)
            {
                // After the first press an update link turns the same button into a re-check;
                // a download link opens again.
                if (!_linkOpened || _diagnosis.Fix == TunnelFixKind.OpenDownload)
                {
                    string link = _diagnosis.Link;
                    string done;
                    if (_diagnosis.Fix == TunnelFixKind.InstallUpdate)
                    {
                        _updatePresses++;
                        // The link can change from press to press: UpdateLinkForPress receives the
                        // press count and this computer's architecture.
                        link = TunnelCapability.UpdateLinkForPress(_diagnosis, _updatePresses, CurrentOsArch());
                        // The first press explains the download and restart; later presses give
                        // the fallback advice, since the first update evidently did not install.
                        if (_updatePresses == 1)
                            done = "Скачивание обновления началось. Запустите скачанный файл, перезагрузите компьютер "
                                 + "и нажмите «Проверить ещё раз»." + ArchHint();
                        else
                            done = "Если KB4474419 не ставится — сначала поставьте KB4490628 (ссылка открыта), перезагрузитесь и повторите."
                                 + ArchHint();
                    }
                    else
                    {
                        done = "Страница загрузки открыта. Скачайте Cydatra и установите поверх — входить заново не нужно. "
                             + "Если страница не открылась, нажмите «Скопировать ссылку на загрузку» и откройте ссылку в другом браузере.";
                    }
                    // The link, state and message are recorded even in preview, so the window
                    // looks the same without a browser being opened.
                    if (!_preview) OpenLink(link);
                    _lastOpenedLink = link;
                    _linkOpened = true;
                    _fixButton.Text = CurrentFixLabel;
                    ShowResult(done, Brand.TextMuted);
                    return;
                }
            }

            // Only the first press opens Windows Update; a later press falls through to the
            // switch, whose default case runs BeginRecheck.
            if (_diagnosis.Fix == TunnelFixKind.OpenSystemUpdate && !_linkOpened)
            {
                if (!_preview) OpenWindowsUpdate();
                _linkOpened = true;
                _fixButton.Text = CurrentFixLabel;
                ShowResult("Центр обновления Windows открыт. Установите все предложенные обновления, "
                         + "перезагрузите компьютер и нажмите «Проверить ещё раз».", Brand.TextMuted);
                return;
            }

            if (_diagnosis.Fix == TunnelFixKind.OpenExtensions && !_linkOpened)
            {
                string address = _diagnosis.Link;
                // The diagnosis's own browser id wins; without one the slug is derived from the
                // extensions address.
                string slug = string.IsNullOrEmpty(_diagnosis.BrowserSlug)
                    ? BrowserExtensionsPage.SlugFromAddress(address) : _diagnosis.BrowserSlug;
                // Decides whether the address itself is handed to the launch or the browser is
                // started with no address (null).
                bool direct = BrowserExtensionsPage.OpensDirectly(slug, address);

                // The address also goes on the clipboard, so the customer can paste it if the
                // browser opens somewhere else.
                bool copied = false;
                bool launched;
                if (!_preview)
                {
                    if (!string.IsNullOrEmpty(address))
                    {
                        try { Clipboard.SetText(address); copied = true; }
                        catch (Exception ex) { AppLog.Write("browser_ext_copy_fail " + ex.GetType().Name); }
                    }
                    // Tries the launch even when copying failed; the note below explains whichever
                    // combination actually happened.
                    launched = LaunchBrowser(slug, direct ? address : null, _diagnosis.BrowserProfile);
                }
                else
                {
                    // Preview assumes a successful launch and no copy, so it shows the plain
                    // «opened» message.
                    launched = true;
                }
                _linkOpened = true;
                _fixButton.Text = CurrentFixLabel;
                ShowResult(BrowserOpenNote(direct, copied, launched, address,
                    BrowserExtensionPolicy.BrowserTitle(slug), _diagnosis.BrowserProfile), Brand.TextMuted);
                return;
            }

            // Everything below starts processes or calls host hooks, none of which a preview may
            // do.
            if (_preview) return;

            // Also reached on repeat presses of InstallUpdate, OpenSystemUpdate and
            // OpenExtensions, which all end in the default recheck.
            switch (_diagnosis.Fix)
            {
                case TunnelFixKind.RestartElevated:
                    RestartElevated();
                    return;
                case TunnelFixKind.DownloadInstaller:
                    BeginRepair();
                    return;
                case TunnelFixKind.SwitchToFullTunnel:
                    SwitchToOtherMode();
                    return;
                default:
                    BeginRecheck();
                    return;
            }
        }

        /// Tries each way to open the browser on its extensions page, or on the given address;
        /// false when none of them starts.
        static bool LaunchBrowser(string slug, string address, string profile)
        {
            // Remembers the last failure only to log its type; attempts are tried in the order
            // AttemptsFor yields them.
            Exception last = null;
            foreach (var attempt in BrowserExtensionsPage.AttemptsFor(slug, address, profile))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = attempt.FileName,
                        Arguments = attempt.Arguments ?? string.Empty,
                        UseShellExecute = attempt.UseShellExecute,
                    });
                    // The first attempt that starts a process wins, and the later ones are
                    // skipped.
                    return true;
                }
                catch (Exception ex) { last = ex; }
            }
            // A null last exception means AttemptsFor yielded nothing, logged as not_found.
            AppLog.Write("browser_ext_launch_fail " + (last == null ? "not_found" : last.GetType().Name));
            return false;
        }

        /// Names the browser the customer was actually sent to — a diagnosis can span two
        /// browsers, and «extensions page» would leave them guessing which window opened.
        internal static string BrowserOpenNote(bool direct, bool copied, bool launched,
                                               string address, string browserTitle = null,
                                               string profile = null)
        {
            // Without a browser title the messages fall back to a generic «браузер» wording.
            bool named = !string.IsNullOrEmpty(browserTitle);
            string plain = named ? browserTitle : "браузер";
            string sent = named ? "в " + browserTitle : "в вашем браузере";
            // The default profile is not named; any other profile is appended in parentheses.
            string who = string.IsNullOrEmpty(profile) || string.Equals(profile, "Default", StringComparison.OrdinalIgnoreCase)
                ? string.Empty : " (профиль «" + profile + "»)";
            // For example, launched false with copied true gives the «address copied, paste it
            // yourself» message; with copied false it gives the address to type, or a generic page
            // name when the address is null.
            if (!launched)
            {
                if (!copied) return "Не нашли, чем открыть " + plain + ". Откройте его сами и перейдите на "
                                    + (address ?? "страницу дополнений") + ".";
                return "Не нашли, чем открыть " + plain + ". Адрес скопирован — откройте "
                       + plain + " сами и вставьте его в адресную строку: Ctrl+L, Ctrl+V, Enter.";
            }
            // A direct open landed on the extension's own page, so the message points at the
            // switch there and explains what a blocked page means.
            if (direct) return "Открыли окно дополнения " + sent + who + " — выключатель там. Если браузер написал, "
                                + "что страница заблокирована, дополнение уже выключено. Открылось не то окно — "
                                + "нажмите Ctrl+L, Ctrl+V и Enter: адрес уже скопирован.";
            // Launched but not direct: the browser opened on its default page, so the message
            // tells how to paste the copied address.
            if (copied) return "Открыли " + plain + who + " и скопировали адрес страницы дополнений. "
                               + "Вставьте его в адресную строку: Ctrl+L, затем Ctrl+V и Enter.";
            return "Открыли " + plain + who + ". Перейдите в нём на " + (address ?? "страницу дополнений")
                   + " и выключите дополнение.";
        }

        string CopyLinkTarget
        {
            get
            {
                // Prefers the address last opened, which for updates can be a press-specific link,
                // over the diagnosis's own link.
                return string.IsNullOrEmpty(_lastOpenedLink) ? _diagnosis.Link : _lastOpenedLink;
            }
        }

        void OnCopyLinkClick()
        {
            if (_busy) return;
            if (!_preview)
            {
                // On failure the address is shown in the result text instead, so the customer can
                // still retype it.
                try { Clipboard.SetText(CopyLinkTarget); }
                catch (Exception ex)
                {
                    AppLog.Write("copy_link_fail " + ex.GetType().Name + ": " + ex.Message);
                    ShowResult("Скопировать не удалось. Адрес файла: " + CopyLinkTarget, Brand.Warn);
                    return;
                }
            }
            // A copied update link counts as handed out, so the button turns into a re-check just
            // as after opening it.
            _linkOpened = true;
            _fixButton.Text = CurrentFixLabel;
            ShowResult("Ссылка скопирована." + ArchHint(), Brand.TextMuted);
        }

        /// Keeps the connection in browser-only mode through the host's hook and closes the
        /// window on success.
        void OnContinueInBrowserClick()
        {
            // Ignored while busy and in preview; a null hook means the button should not have been
            // visible.
            if (_busy || _preview) return;
            var keep = ContinueInBrowser;
            if (keep == null) return;
            string failure;
            // The hook returns null for success or a message to show; a thrown exception becomes a
            // message that names the manual settings path.
            try { failure = keep(); }
            catch (Exception ex)
            {
                AppLog.Write("browser_continue_fail " + ex.GetType().Name + ": " + ex.Message);
                failure = "Не удалось переключить режим. Откройте «Настройки» → «Что идёт через VPN» и выберите «"
                          + AppSettings.ModeTitle(ConnectionMode.BrowserOnly) + "».";
            }
            if (failure != null)
            {
                ShowResult(failure, Brand.Danger);
                return;
            }
            AppLog.Write("mode_kept_browser_only from the tunnel fix screen");
            // A successful mode change counts as resolved for the host before the window closes.
            Repaired = true;
            Close();
        }

        void RestartElevated()
        {
            try
            {
                // The runas verb asks Windows to start a new copy of this executable elevated; a
                // declined prompt raises an exception that lands in the catch below.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("elevate_fail " + ex.GetType().Name + ": " + ex.Message);
                ShowResult("Windows не дала перезапустить программу с правами администратора.", Brand.Danger);
                return;
            }
            AppLog.Write("elevate_requested");
            // Only after the elevated copy has started does this instance exit, leaving the new
            // process to continue.
            Application.Exit();
        }

        /// Puts the connection in full-tunnel mode through the host's hook; without the hook
        /// the window only names the way.
        void SwitchToOtherMode()
        {
            // Without a host hook the window can only describe the manual path, shown as a
            // warning.
            var switcher = SwitchMode;
            if (switcher == null)
            {
                ShowResult(ManualSwitchHint, Brand.Warn);
                return;
            }
            string failure;
            try { failure = switcher(); }
            catch (Exception ex)
            {
                AppLog.Write("mode_switch_fail " + ex.GetType().Name + ": " + ex.Message);
                failure = ManualSwitchHint;
            }
            if (failure != null)
            {
                ShowResult(failure, Brand.Danger);
                return;
            }
            AppLog.Write("mode_switched_to_full_tunnel from the proxy block screen");
            Repaired = true;
            Close();
        }

        /// <summary>
        /// Built once when the type initialises, using the title of the full-tunnel mode from
        /// AppSettings.
        /// </summary>
        static readonly string ManualSwitchHint = "Переключить режим отсюда не получилось. Откройте «Настройки» → «Что идёт через VPN» и выберите «"
                                                  + Cydatra.App.AppSettings.ModeTitle(Cydatra.Core.ConnectionMode.FullTunnel) + "».";

        /// The repair runs off the UI thread through the host's hook; a null result means the
        /// installer was started.
        void BeginRepair()
        {
            var repair = Repair;
            // Without a Repair hook the press degrades to a recheck of the current state.
            if (repair == null) { BeginRecheck(); return; }

            // Marks the window busy before queuing, so Escape and further presses are ignored
            // until the result returns.
            SetBusy(true, DownloadBusyLabel);
            ShowResult("Скачиваем установщик с сервера Cydatra и проверяем контрольную сумму.", Brand.TextMuted);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string failure;
                // The hook runs on a pool thread and returns null when the installer started, or a
                // message; an exception becomes a generic download failure.
                try { failure = repair(); }
                catch (Exception ex)
                {
                    AppLog.Write("tunnel_repair_fail " + ex.GetType().Name + ": " + ex.Message);
                    failure = "Не удалось скачать установщик — проверьте интернет и повторите.";
                }
                // The result is copied into a local for the UI delegate posted through OnUi.
                string captured = failure;
                OnUi(new MethodInvoker(delegate
                {
                    // The label comes back from CurrentFixLabel rather than a saved value, so it
                    // reflects the current link state.
                    SetBusy(false, CurrentFixLabel);
                    if (captured == null)
                    {
                        ShowResult("Установщик запущен. Cydatra закроется и обновится сама.",
                                   Brand.Success);
                        return;
                    }
                    ShowResult(captured, Brand.Danger);
                }));
            });
        }

        void BeginRecheck()
        {
            var recheck = Recheck;
            // With no hook the press does nothing; busy is never set, so nothing needs undoing.
            if (recheck == null) return;

            SetBusy(true, BusyLabel);
            // A retry means «the repair already ran, check once more» — true only when no proxy
            // or browser-policy verdict is in play.
            bool retryPressed = !ProxyCapability.IsMine(_diagnosis)
                                && !BrowserProxyPolicy.IsMine(_diagnosis)
                                && (_diagnosis.Fix == TunnelFixKind.Retry
                                    || _diagnosis.Reason == TunnelBlockReason.OsBelowWin10);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                TunnelDiagnosis now;
                // Any exception from the host's check becomes null, which the UI branch reports as
                // a failed check.
                try { now = recheck(); }
                catch (Exception ex)
                {
                    AppLog.Write("tunnel_recheck_fail " + ex.GetType().Name + ": " + ex.Message);
                    now = null;
                }
                var captured = now;
                OnUi(new MethodInvoker(delegate
                {
                    SetBusy(false, CurrentFixLabel);
                    if (captured == null)
                    {
                        ShowResult("Проверить не удалось. Попробуйте ещё раз.", Brand.Danger);
                        return;
                    }
                    // An available result adopts the new diagnosis, which also sets Repaired
                    // through ApplyAvailability.
                    if (captured.Available)
                    {
                        // The repair (or the customer's restart) worked: this becomes the
                        // check's result and the app carries on from it.
                        ApplyDiagnosis(captured);
                        if (retryPressed)
                        {
                            // A retry closes the window so the host can start again.
                            AppLog.Write("tunnel_retry_from_fix_screen");
                            Close();
                            return;
                        }
                        ShowResult(captured.SuccessNote, Brand.Success);
                        return;
                    }

                    // A different Code means a different cause; adopting it resets the link state
                    // and shows that diagnosis's own remedy.
                    if (!string.Equals(captured.Code, _diagnosis.Code, StringComparison.Ordinal))
                    {
                       // The cause moved: show the NEW diagnosis and its own fix.
                       ApplyDiagnosis(captured);
                       return;
                    }

                    // Same InstallUpdate cause as before: the message explains restarting or
                    // pressing again.
                    if (_diagnosis.Fix == TunnelFixKind.InstallUpdate)
                    {
                        // Nothing changed yet — say plainly what is actually needed instead of
                        // hammering the same buttons.
                        _linkOpened = false;
                        _fixButton.Text = CurrentFixLabel;
                        ShowResult("Пока без изменений. Если вы только что поставили обновление — нужна перезагрузка компьютера. "
                                 + "Если ещё не поставили — нажмите «" + _diagnosis.FixLabel + "» ещё раз; "
                                 + "если обновление не ставится, та же кнопка скачает подготовительное KB4490628." + ArchHint(),
                                   Brand.Warn);
                        return;
                    }

                    // For any other unchanged cause only the restart advice is shown, and the
                    // button keeps its current label.
                    ShowResult("Пока без изменений. Если вы только что поставили обновление — нужна перезагрузка компьютера.",
                               Brand.Warn);
                }));
            });
        }

        /// After a send, or when the tunnel is available, the button only closes the window.
        /// Without a report transport it shows the logs instead.
        void OnSupportClick()
        {
            // Once the tunnel is available the button reads «Закрыть»; after a successful send it
            // only closes, so no second report is delivered.
            if (_diagnosis.Available || _supportSent) { Close(); return; }
            if (_busy || _preview) return;

            var builder = BuildReport;
            var send = SendReport;
            // Both the report builder and the transport are needed; otherwise the button shows the
            // logs through ShowLogs, if that is set.
            if (builder == null || send == null)
            {
                var logs = ShowLogs;
                if (logs != null) logs();
                return;
            }

            // Only the support button is disabled; _busy stays false, so Escape and the other
            // buttons keep working during the send.
            _supportButton.Enabled = false;
            _supportButton.Text = SupportBusyLabel;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string failure;
                // The report is built and sent on the pool thread; null means delivered, and an
                // exception becomes a connectivity message.
                try { failure = send(builder(_diagnosis)); }
                catch (Exception ex)
                {
                    AppLog.Write("support_report_fail " + ex.GetType().Name + ": " + ex.Message);
                    failure = "Не удалось отправить — проверьте интернет и повторите.";
                }
                string captured = failure;
                OnUi(new MethodInvoker(delegate
                {
                    _supportButton.Enabled = true;
                    if (captured == null)
                    {
                        // After this the support button stays in its sent state and its next press
                        // closes the window.
                        _supportSent = true;
                        _supportButton.Text = SupportDoneLabel;
                        ShowResult("Отправлено вместе с журналом. Ответ придёт в «Поддержку» — "
                                 + "закрывать программу не нужно.", Brand.Success);
                        return;
                    }
                    _supportButton.Text = SupportLabel;
                    ShowResult(captured, Brand.Danger);
                }));
            });
        }

        /// <summary>
        /// The single place that toggles _busy, which OnFixClick, OnCopyLinkClick, OnKeyDown and
        /// OnSupportClick consult.
        /// </summary>
        void SetBusy(bool busy, string label)
        {
            _busy = busy;
            _fixButton.Enabled = !busy;
            _fixButton.Text = label;
            _supportButton.Enabled = !busy;
        }

        /// <summary>
        /// Every message relays out, because the result text changes the card's height and possibly
        /// the window's.
        /// </summary>
        void ShowResult(string text, Color color)
        {
            _result.ForeColor = color;
            _result.Text = text ?? string.Empty;
            LayoutContent();
        }

        /// Names the download's architecture for this computer's Windows, or nothing when it
        /// is unknown.
        static string ArchHint()
        {
            // The architecture comes from TunnelGate's environment report; any other or empty
            // value adds no hint.
            string arch = CurrentOsArch();
            if (string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase))
                return " Этому компьютеру нужен файл для 64-разрядной Windows (x64).";
            if (string.Equals(arch, "x86", StringComparison.OrdinalIgnoreCase))
                return " Этому компьютеру нужен файл для 32-разрядной Windows (x86).";
            return string.Empty;
        }

        /// What kind of update page an address is, so the log never holds the address itself.
        internal static string LinkKind(string url)
        {
            // Returns a label for the log from the address; it checks two update identifiers, in
            // order, case-insensitively, and anything else is "other".
            string lower = (url ?? string.Empty).ToLowerInvariant();
            if (lower.Contains("kb4474419")) return "kb4474419";
            if (lower.Contains("kb4490628")) return "kb4490628";
            return "other";
        }

        /// <summary>
        /// Any failure reading the environment report yields an empty string, which ArchHint treats
        /// as unknown.
        /// </summary>
        static string CurrentOsArch()
        {
            try
            {
                var report = TunnelGate.Environment;
                return report == null ? string.Empty : (report.OsArch ?? string.Empty);
            }
            catch (Exception) { return string.Empty; }
        }

        /// Opens Windows Update through the Control Panel launcher.
        void OpenWindowsUpdate()
        {
            try
            {
                // Uses control.exe with the canonical Windows Update name; if that fails the
                // result gives the manual Start-menu path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "control.exe",
                    Arguments = "/name Microsoft.WindowsUpdate",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("open_windows_update_fail " + ex.GetType().Name);
                ShowResult("Не удалось открыть Центр обновления. Откройте его вручную: "
                         + "«Пуск» → «Панель управления» → «Центр обновления Windows».", Brand.Warn);
            }
        }

        /// Hands the address to the customer's browser; on failure puts it on the clipboard so
        /// the customer is never left without it.
        void OpenLink(string url)
        {
            // An empty address opens nothing and shows nothing; callers always record their own
            // result message.
            if (string.IsNullOrEmpty(url)) return;
            System.Exception last = null;
            // Attempts come from PaymentPageOpen and are tried in order; the first process that
            // starts ends the method after logging only the link kind.
            foreach (var attempt in PaymentPageOpen.AttemptsFor(url))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = attempt.FileName,
                        Arguments = attempt.Arguments ?? string.Empty,
                        UseShellExecute = attempt.UseShellExecute,
                    });
                    AppLog.Write("fix_link_opened " + LinkKind(url));
                    return;
                }
                catch (Exception ex) { last = ex; }
            }
            // When no attempt was even tried, a placeholder exception keeps the log line's shape.
            var failure = last ?? new InvalidOperationException("no launcher");
            AppLog.Write("open_link_fail " + failure.GetType().Name + ": " + failure.Message);
            try
            {
                // Copying overwrites the caller's success message with the warning; if the copy
                // also fails the caller's message stays.
                Clipboard.SetText(url);
                ShowResult("Браузер не открылся — ссылка скопирована в буфер обмена.", Brand.Warn);
            }
            catch (Exception) { /* nothing left to try; the window is still open */ }
        }

        /// <summary>
        /// Posts to the UI thread without blocking; once the window is gone or has no handle, the
        /// result is dropped.
        /// </summary>
        void OnUi(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            // Closing the window between the check and the post can throw either exception, and
            // both are swallowed because the result no longer matters.
            try { BeginInvoke(action); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The handle now exists, so this layout uses real DPI values before the window is fitted
        /// to the screen's work area.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LayoutContent();
            WindowFit.FitToWorkArea(this);
        }

        /// When set, the extensions fix runs once, right after the window is shown.
        internal bool PerformFixOnShown { get; set; }

        /// <summary>
        /// A one-shot auto-press for the extensions fix; clearing the flag first stops a second
        /// OnShown from repeating it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!PerformFixOnShown) return;
            PerformFixOnShown = false;
            if (_diagnosis.Fix != TunnelFixKind.OpenExtensions || _linkOpened) return;
            // Posted rather than called, so the press runs after the Shown handling finishes.
            OnUi(new MethodInvoker(OnFixClick));
        }

        /// The exact text the customer saw, for tests.
        internal string ResultTextForTest
        {
            // Returns empty until Build has created the result caption.
            get { return _result != null ? _result.Text : string.Empty; }
        }

        /// Raises `Shown` for tests that never paint the window.
        internal void RaiseShownForTest() { OnShown(EventArgs.Empty); }

        /// <summary>
        /// The wheel scrolls the content when the cursor is over it and ScrollHost consumed the
        /// delta; otherwise the base handling runs.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
                return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape is ignored while a repair or recheck is running, so the result still has a
            // window to land on.
            if (e.KeyCode == Keys.Escape && !_busy)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws the one-pixel frame the borderless window lacks, in a border colour mixed 35%
            // toward the faint text colour.
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Fixed-size, top-left-aligned captions; UseMnemonic false keeps any ampersand in a
        /// diagnosis text literal.
        /// </summary>
        static Label Caption(string text, Rectangle bounds, Font font, Color fore)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = Color.White,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false,
            };
        }

        /// <summary>
        /// Replaced only through ApplyDiagnosis, which keeps every derived label in step with it.
        /// </summary>
        TunnelDiagnosis _diagnosis;

        TitleBar _bar;
        ScrollHost _scroll;
        Card _card;
        Label _why;
        Label _action;
        Label _result;
        FlatButton _fixButton;
        FlatButton _supportButton;
        FlatButton _copyButton;
        FlatButton _browserButton;
        /// <summary>
        /// Set only through SetBusy while a repair or recheck runs on the pool.
        /// </summary>
        bool _busy;

        /// Two presses must not mean two reports: the second one is a real delivery the
        /// inbox would count twice, so the button settles on «Отправлено» instead.
        bool _supportSent;

        /// Hooks the host wires in; tests run them with stand-ins.
        public Func<TunnelDiagnosis> Recheck { get; set; }
        /// <summary>
        /// Runs on a pool thread; null means the installer started, any other string is shown as
        /// the failure.
        /// </summary>
        public Func<string> Repair { get; set; }
        /// <summary>
        /// Its output is passed straight to SendReport on the same pool thread.
        /// </summary>
        public Func<TunnelDiagnosis, string> BuildReport { get; set; }
        /// <summary>
        /// Returns null on delivery or a message to show; after delivery the support button only
        /// closes the window.
        /// </summary>
        public Func<string, string> SendReport { get; set; }

        /// Puts the connection in «Cydatra + VPN» from this screen. Returns null on success
        /// (the window then closes), or a customer-safe reason that the window shows instead.
        /// Null hook → the window only names the way.
        public Func<string> SwitchMode { get; set; }

        /// Keeps the connection in browser-only mode. Returns null on success (the window then
        /// closes), or a customer-safe reason that the window shows instead. Null hook → the
        /// button stays hidden.
        public Func<string> ContinueInBrowser { get; set; }

        /// Shows the logs when the support report has no transport.
        public Action ShowLogs { get; set; }

        /// True once the tunnel is available or a mode choice succeeded; the host checks this so
        /// it stops treating the tunnel as blocked.
        public bool Repaired { get; private set; }
    }
}
