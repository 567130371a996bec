/*
 * Builds and runs the main window's central hero card. It creates the card's controls, places them
 * vertically for the current connection state, and fills the mode line or notice plate from that
 * state, the chosen traffic mode and the browser checks. UpdateModeLine is the usual entry point:
 * it picks one message by priority, sets its text, tooltip and click action, then calls
 * LayoutHeroText, which positions the visible block and decides whether the service strip fits and
 * in what size. Clicks on the mode line, the notice plate or the mode switch lead to fix dialogs,
 * background diagnoses or a reconnect, and demo mode only shows previews. Telemetry helpers, the
 * notification bell and content-change handling share the fields of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App {
    public sealed partial class MainForm : Form, IMessageFilter {
        /// <summary>
        /// Always writes the click to the local log, and sends it to telemetry only when a
        /// telemetry client exists.
        /// </summary>
        private void NoteUiClick(string button, string screen, Dictionary<string, string> extra) {
            AppLog.Write("ui_click " + button + " screen=" + screen);
            if (_telemetry == null) return;
            // Ordinal keys, so the match against the reserved names below is exact and
            // case-sensitive.
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
            fields["button"] = button;
            fields["screen"] = screen;
            if (extra != null) {
                foreach (KeyValuePair<string, string> kv in extra) {
                    // Extras may add fields but can never replace the button or screen values set
                    // just above; a duplicate key is silently dropped.
                    if (!fields.ContainsKey(kv.Key)) fields[kv.Key] = kv.Value;
                }
            }
            _telemetry.Track("ui_click", "info", button, fields, null);
        }

        private void NoteUiScreen(string screen) {
            NoteUiScreen(screen, null);
        }

        /// <summary>
        /// Unlike NoteUiClick, an extra named "screen" overwrites the screen field here, because
        /// the indexer assignment replaces existing keys.
        /// </summary>
        private void NoteUiScreen(string screen, Dictionary<string, string> extra) {
            AppLog.Write("ui_screen " + screen);
            if (_telemetry == null) return;
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields["screen"] = screen;
            if (extra != null) {
                foreach (KeyValuePair<string, string> kv in extra) fields[kv.Key] = kv.Value;
            }
            _telemetry.Track("ui_screen", "info", screen, fields, null);
        }

        /// <summary>
        /// Returns null, not an empty map, when there is no snapshot or the snapshot has no
        /// campaign, so callers can tell "no quest" apart from "quest with empty fields".
        /// </summary>
        private Dictionary<string, string> QuestEventFields() {
            QuestCampaign campaign = _questSnapshot == null ? null : _questSnapshot.Campaign;
            if (campaign == null) return null;
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields["questId"] = campaign.Id ?? string.Empty;
            // Invariant culture keeps the revision number free of locale-specific digit grouping
            // in the event payload.
            fields["rev"] = campaign.Rev.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return fields;
        }

        /// <summary>
        /// Recomputes the bell from the stored read marks each time it is called; demo mode and a
        /// bell or store that is not built yet leave it untouched.
        /// </summary>
        private void UpdateBell() {
            if (_bellButton == null || _contentStore == null || _demo) return;
            HashSet<string> marks = Content.ContentMarks.Load();
            int unread = _contentStore.UnreadCount(marks);
            _bellButton.Count = unread;
            // The critical flag comes from the same mark set as the count, so both always describe
            // the same read state.
            _bellButton.Critical = _contentStore.HasCriticalUnread(marks);
            if (_bellTip != null) {
                // The tooltip shows the unread count only when it is above zero; otherwise it
                // keeps the plain title.
                _bellTip.SetToolTip(_bellButton, unread > 0
                    ? "Уведомления: новых " + unread.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "Уведомления");
            }
        }

        /// <summary>
        /// Fetches only when nothing is cached yet (Envelope is null); a cached envelope is never
        /// replaced from here.
        /// </summary>
        private void FetchContentIfCacheEmpty() {
            if (_contentStore == null || _contentStore.Envelope != null) return;
            _contentStore.RefreshAsync(CachedToken(), false);
        }

        /// <summary>
        /// The content store can raise this off the UI thread, so all the work is marshalled
        /// through OnUi before any control is touched.
        /// </summary>
        private void OnContentChanged(object sender, EventArgs e) {
            OnUi(delegate {
                UpdateBell();
                // Each open child view is refreshed only while it still exists; a closed, disposed
                // form is skipped, not recreated.
                if (_phoneForm != null && !_phoneForm.IsDisposed) _phoneForm.ContentUpdated();
                if (_installPartForm != null && !_installPartForm.IsDisposed) _installPartForm.ContentUpdated();
                if (_noticesForm != null && !_noticesForm.IsDisposed) _noticesForm.ContentUpdated();
                OnTelegramContentChanged();
                RefreshBroadcastViews();
                OnServerDocContentChanged();
            });
        }

        /// <summary>
        /// Creates every hero control once, in design units; most text controls start at the same
        /// _grid.TextTop, and LayoutHeroText later moves them apart for the current state.
        /// </summary>
        private void BuildHeroCard() {
            // The first horizontal position subtracts the side navigation width and two pixels
            // from the window width; after that, CenterStage re-centres against the content panel
            // on every resize.
            _heroCard = new Cydatra.App.Ui.Card {
                Bounds = new Rectangle(Math.Max(0, (ClientSize.Width - 2 - Cydatra.App.Ui.SideNavPolicy.WidthFor(ClientSize.Width) - HeroCardWidth) / 2), 0, HeroCardWidth, _grid.SurfaceHeight),
                BackColor = Brand.Bg,
                SurfaceColor = Brand.Bg,
                BorderColor = Brand.Bg,
                ShadowSpread = 0,
                ShowShadow = false
            };
            _content.Controls.Add(_heroCard);
            // Registered after the card is added, so CenterStage always finds _heroCard and
            // _content set.
            _content.Resize += delegate { CenterStage(); };
            _bellButton = new Cydatra.App.Ui.BellButton {
                Location = new Point(HeroCardWidth - 26, 5),
                BackColor = Brand.Bg
            };
            _bellButton.Click += delegate { OpenNotices(); };
            _heroCard.Controls.Add(_bellButton);
            _bellTip = new ToolTip { InitialDelay = StageMinWidth, AutoPopDelay = 8000, ReshowDelay = 200 };
            _bellTip.SetToolTip(_bellButton, "Уведомления");
            _modeSwitch = new SegmentedChoice {
                Bounds = new Rectangle((HeroCardWidth - 300) / 2, 4, 300, 28),
                Font = Brand.FontSmallBold,
                Quiet = true,
                BackColor = Brand.Bg
            };
            // Option order matters: index 0 is Full and index 1 is Browsers, and UpdateModeSwitch
            // and OnModeSwitchChanged both rely on that mapping.
            _modeSwitch.SetOptions(AppSettings.ModeTitle(ConnectionMode.Full), AppSettings.ModeTitle(ConnectionMode.Browsers));
            _modeSwitch.SelectedChanged += delegate { OnModeSwitchChanged(); };
            _heroCard.Controls.Add(_modeSwitch);
            _dial = new Cydatra.App.Ui.ConnectDial {
                Bounds = new Rectangle((HeroCardWidth - _grid.DialSize) / 2, HeroDialTop, _grid.DialSize, _grid.DialSize),
                BackColor = Brand.Bg
            };
            _dial.Click += delegate { OnDialClick(); };
            _heroCard.Controls.Add(_dial);
            // Status, timer, mode, counters, error and retry all start at the same grid rows; only
            // one arrangement is made visible by LayoutHeroText.
            _statusLabel = MakeLabel("Отключено", new Rectangle(12, _grid.StatusTop, HeroTextWidth, 36),
                Brand.FontStatus, Brand.Text, ContentAlignment.MiddleCenter, Brand.Bg);
            _heroCard.Controls.Add(_statusLabel);
            _timerLabel = MakeLabel("00:00:00", new Rectangle(12, _grid.TextTop, HeroTextWidth, 28),
                Brand.FontTitle, Brand.TextMuted, ContentAlignment.MiddleCenter, Brand.Bg);
            _heroCard.Controls.Add(_timerLabel);
            _modeLabel = MakeLabel(string.Empty, new Rectangle(12, _grid.TextTop, HeroTextWidth, 22),
                Brand.FontSmall, Brand.TextMuted, ContentAlignment.MiddleCenter, Brand.Bg);
            _modeLabel.Click += delegate { OnModeLineClick(); };
            _heroCard.Controls.Add(_modeLabel);
            // Only the tooltip is created here; its text is set per message in UpdateModeLineCore.
            _modeLineTip = new ToolTip { InitialDelay = StageMinWidth, AutoPopDelay = ProxyGuardIntervalMs, ReshowDelay = 200 };
            _extNotice = new Cydatra.App.Ui.HeroNotice {
                Bounds = new Rectangle((HeroCardWidth - NoticeWidth) / 2, _grid.TextTop, NoticeWidth, 80),
                BackColor = Brand.Bg,
                Glyph = Cydatra.App.Ui.LineIcons.Glyph.Puzzle,
                Visible = false
            };
            _extNotice.Click += delegate { OnExtNoticeClick(); };
            _extNotice.ActionClicked += delegate { OnExtNoticeAction(); };
            _heroCard.Controls.Add(_extNotice);
            // The error label is inset 22 units and narrowed by 20 so that it sits within the
            // other text columns.
            _errorLabel = MakeLabel(string.Empty, new Rectangle(22, _grid.TextTop, HeroTextWidth - 20, 44),
                Brand.FontSmall, Brand.Danger, ContentAlignment.MiddleCenter, Brand.Bg);
            _errorLabel.Visible = false;
            _heroCard.Controls.Add(_errorLabel);
            _countersLabel = MakeLabel(string.Empty, new Rectangle(12, _grid.TextTop, HeroTextWidth, 22),
                Brand.FontSmall, Brand.TextMuted, ContentAlignment.MiddleCenter, Brand.Bg);
            _heroCard.Controls.Add(_countersLabel);
            _serviceStrip = new Cydatra.App.Ui.ServiceStrip {
                Bounds = new Rectangle((HeroCardWidth - 260) / 2, _grid.TextTop,
                    260, Cydatra.App.Ui.ServiceStrip.FullHeight)
            };
            _heroCard.Controls.Add(_serviceStrip);
            _planStrip = new Cydatra.App.Ui.PlanStrip {
                GridLayout = _grid.TileGrid,
                Bounds = new Rectangle((HeroCardWidth - _grid.TrafficBarWidth) / 2, _grid.PlanStripTop, _grid.TrafficBarWidth, _grid.TileHeight),
                Visible = false
            };
            _planStrip.CtaClicked += delegate { OnPlanStripCta(); };
            _heroCard.Controls.Add(_planStrip);
            _retryButton = new Cydatra.App.Ui.FlatButton {
                Text = "Повторить",
                Kind = Cydatra.App.Ui.FlatButtonKind.Primary,
                Bounds = new Rectangle((HeroCardWidth - RetryButtonWidth) / 2, _grid.TextTop, RetryButtonWidth, RetryButtonHeight),
                BackColor = Brand.Bg,
                Visible = false
            };
            _retryButton.Click += delegate { OnRetryClick(); };
            _heroCard.Controls.Add(_retryButton);
            // Location controls are built after the card's own controls, so they are added last to
            // the card.
            BuildLocationControls();
            // Tab order: mode tabs, alert bell, connect.
            _modeSwitch.TabIndex = 0;
            _bellButton.TabIndex = 1;
            _dial.TabIndex = 2;
            // Scaling runs last so it covers every control added above; S() gives the same DPI
            // factor for positions computed later.
            Cydatra.App.Ui.Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Converts a design value to device pixels; before the window handle exists, the DPI is
        /// not known and the value is returned as is.
        /// </summary>
        private int S(int value) {
            return IsHandleCreated ? Cydatra.App.Ui.Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Never wider than the stage or NoticeMaxWidth, whichever is smaller.
        /// </summary>
        private int NoticeWidth {
            get { return Math.Min(_grid.StageWidth, NoticeMaxWidth); }
        }

        // Centered horizontally in the content area; touches the left edge only when the window is
        // narrower than the card.
        private void CenterStage() {
            if (_heroCard == null || _content == null) return;
            // Example: a 900-wide content area and a 400-wide card give left 250; a 300-wide area
            // gives -50, clamped to 0.
            int left = Math.Max(0, (_content.ClientSize.Width - _heroCard.Width) / 2);
            // Assigning Left only on change avoids a move and repaint on every resize event.
            if (_heroCard.Left != left) _heroCard.Left = left;
        }

        // Vertical placement of the hero card's state block.
        private void LayoutHeroText() {
            // LayoutLocationRow returns the height taken by the location row, which pushes the
            // whole state block down by that amount.
            int textTop = _grid.TextTop + LayoutLocationRow();
            // The band for the state block ends above the plan strip when it is shown, or at the
            // grid's text bottom otherwise.
            int region = (_stripShown ? _grid.PlanStripTop - 8 : _grid.TextBottom) - textTop;
            bool fits;
            // The error layout takes over the band and never shows the service strip; a closed
            // account uses its own branch below even in the Error state.
            if (_state == ConnectionState.Error && !_accountClosedHero) {
                bool hasText = _errorLabel.Text.Length > 0;
                int locHeight = LocationErrorLineHeight();
                int errHeight = ErrorBlockHeight();
                // The error block is centred in the free space but moved down by at most 12; with
                // region 100 and block height 84 the offset is (100-84)/2 = 8, and a block taller
                // than the region gets 0.
                int top = textTop + Math.Min(12, Math.Max(0, (region - errHeight) / 2));
                LayoutLocationErrorLine(top);
                top += locHeight;
                _errorLabel.Top = S(top);
                // With error text the retry button sits below the 44-high label plus an 8 gap, so
                // top 208 puts it at 260; without text it takes the label's place.
                int retryTop = hasText ? top + 44 + 8 : top;
                _retryButton.Top = S(retryTop);
                LayoutLocationAutoButton(retryTop);
                ShowServiceStrip(false, 0);
                return;
            }
            // Outside the error layout, the location error controls are hidden so they cannot
            // linger from an earlier error.
            if (_locAutoButton != null) _locAutoButton.Visible = false;
            if (_locErrorLine != null) _locErrorLine.Visible = false;
            // Fit and strip mode are both worked out from the same region and the tallest text
            // height, so a fitting strip always has a mode that fits too.
            fits = _serviceStrip != null && StripFits(region, TallestHeroText);
            _stripMode = StripModeFor(region, TallestHeroText);
            if (_accountClosedHero) {
                int closedTop = textTop + 8;
                // The closed-account message is placed 11 units above the block top, and the strip
                // may start 22+12 below that top.
                _errorLabel.Top = S(closedTop - 11);
                ShowServiceStrip(fits, HeroStripTop(textTop, region, closedTop + 22 + 12));
            } else if (_state == ConnectionState.Connected) {
                if (_extNoticeShown) {
                    // The 80-high extension plate is placed inside the band; the strip is hidden
                    // while any notice is shown.
                    _extNotice.Top = S(NoticeTopIn(textTop, region, 80));
                    ShowServiceStrip(false, 0);
                } else if (_locNoticeShown) {
                    int locBlock = LocationNoticeBlock(_locNoticeKeepsModeLine);
                    int noticeTop = NoticeTopIn(textTop, region, locBlock);
                    _locNotice.Top = S(noticeTop);
                    // When the location notice keeps the mode line, that line goes under the
                    // 80-high notice with a 4 gap.
                    if (_locNoticeKeepsModeLine) _modeLabel.Top = S(noticeTop + 80 + 4);
                    ShowServiceStrip(false, 0);
                } else {
                    // The strip reserve covers the tallest text when a mode line exists, or just
                    // the 28-high timer when it is empty.
                    int miniReserve = _modeLabel.Text.Length > 0 ? TallestHeroText : 28;
                    int blockTop = textTop;
                    _timerLabel.Top = S(blockTop);
                    _modeLabel.Top = S(blockTop + 28 + 4);
                    ShowServiceStrip(fits, HeroStripTop(textTop, region, blockTop + miniReserve + 12));
                }
            } else if (_state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting) {
                _countersLabel.Top = S(textTop);
                // While connecting or disconnecting, the mode label shares the counters row; only
                // one of them is expected to carry text.
                _modeLabel.Top = _countersLabel.Top;
                ShowServiceStrip(fits, HeroStripTop(textTop, region, textTop + 22 + 12));
            } else {
                if (_locNoticeShown) {
                    // Disconnected with a location notice: the counters and mode row sit at the
                    // top of the notice block and the notice goes 22+4 below.
                    int snapTop = NoticeTopIn(textTop, region, LocationNoticeBlock(true));
                    _countersLabel.Top = S(snapTop);
                    _modeLabel.Top = _countersLabel.Top;
                    _locNotice.Top = S(snapTop + 22 + 4);
                    ShowServiceStrip(false, 0);
                } else {
                    int messageTop = textTop;
                    _countersLabel.Top = S(messageTop);
                    _modeLabel.Top = _countersLabel.Top;
                    ShowServiceStrip(fits, HeroStripTop(textTop, region, messageTop + 22 + 12));
                }
            }
        }

        // Height of the error block: the error text, a gap, and the retry button.
        private int ErrorBlockHeight() {
            // The 84 for the text case covers the 44-high label, the 8 gap and the button,
            // matching the retry placement in LayoutHeroText.
            bool hasText = _errorLabel != null && _errorLabel.Text.Length > 0;
            return LocationErrorLineHeight() + (hasText ? 84 : RetryButtonHeight);
        }

        // Pins the service strip below a state block, but no lower than the band's bottom and no
        // higher than the spot under the tallest text.
        private int HeroStripTop(int textTop, int region, int afterBlock) {
            // pinned is the top at which the strip would touch the band's bottom for the current
            // strip mode.
            int pinned = textTop + region - Cydatra.App.Ui.ServiceStrip.HeightFor(_stripMode);
            int dialBottom = textTop + TallestHeroText + 12;
            // Example: textTop 200, region 100, strip height 30 gives pinned 270; if dialBottom
            // were 250 the result is max(afterBlock, 250), so a tall block still pushes the strip
            // lower.
            return Math.Max(afterBlock, Math.Min(dialBottom, pinned));
        }

        // The strip's own minimum is the cheapest floor; when the region is tighter it hides.
        internal static bool StripFits(int region, int textHeight) {
            // Example: region 120 and text height 40 leave 68 after the 12 gap; the strip fits if
            // its icons-only height is at most 68.
            return region - textHeight - 12 >= Cydatra.App.Ui.ServiceStrip.HeightFor(Cydatra.App.Ui.ServiceStrip.StripMode.IconsOnly);
        }

        // The strip shows as much as the leftover room allows: full → caption-free → bare icons.
        internal static Cydatra.App.Ui.ServiceStrip.StripMode StripModeFor(int region, int textHeight) {
            // The same 12 gap as StripFits, so when StripFits is false the result here is
            // IconsOnly, but the strip is hidden anyway.
            int room = region - textHeight - 12;
            if (room >= Cydatra.App.Ui.ServiceStrip.HeightFor(Cydatra.App.Ui.ServiceStrip.StripMode.Full)) {
                return Cydatra.App.Ui.ServiceStrip.StripMode.Full;
            }
            return room >= Cydatra.App.Ui.ServiceStrip.HeightFor(Cydatra.App.Ui.ServiceStrip.StripMode.NoCaption)
                ? Cydatra.App.Ui.ServiceStrip.StripMode.NoCaption
                : Cydatra.App.Ui.ServiceStrip.StripMode.IconsOnly;
        }

        // designTop is in design units, so the strip scales it explicitly.
        private void ShowServiceStrip(bool visible, int designTop) {
            if (_serviceStrip == null) return;
            if (visible) {
                // Mode, height and top change only when the strip is shown; hiding it leaves the
                // last geometry as it was.
                _serviceStrip.Mode = _stripMode;
                _serviceStrip.Height = S(Cydatra.App.Ui.ServiceStrip.HeightFor(_stripMode));
                _serviceStrip.Top = S(designTop);
                // The strip looks active only while connected; in other states it shows the
                // inactive look.
                _serviceStrip.Active = _state == ConnectionState.Connected;
            }
            _serviceStrip.Visible = visible;
        }

        /// <summary>
        /// The broadcast bar is refreshed after the mode line, on every update.
        /// </summary>
        private void UpdateModeLine() {
            UpdateModeLineCore();
            UpdateBroadcastBar();
        }

        /// <summary>
        /// Resets every notice and the timer first, then picks exactly one message by priority:
        /// browser bypass, extension notice, extension fixed, full-mode fallback, mode caveat,
        /// full-mode note, plain connected note, and otherwise nothing.
        /// </summary>
        private void UpdateModeLineCore() {
            UpdateModeSwitch();
            if (_modeLabel == null) return;
            _extNoticeShown = false;
            _extNotice.Visible = false;
            HideLocationNotice();
            _timerLabel.Visible = _state == ConnectionState.Connected;
            string text;
            string tip;
            Color color;
            // Uses the mode that is actually running while connected and the chosen mode
            // otherwise, as MainModeSwitchPolicy decides.
            ConnectionMode mode = MainModeSwitchPolicy.ModeToShow(_state == ConnectionState.Connected, _activeMode, _selectedMode);
            // Cleared first so that only the branches that assign it make the mode line clickable.
            _modeLineAction = null;
            bool noteUnderError = true;
            // Bypass takes priority only in Browsers mode while connected; clicking opens the
            // browser fix.
            if (_browserBypass && _state == ConnectionState.Connected && mode == ConnectionMode.Browsers) {
                text = "Похоже, браузер идёт мимо VPN";
                tip = BrowserProxyPolicy.NoticeTip;
                color = Brand.Warn;
                _modeLineAction = ShowBrowserBypassFix;
            } else if (_browserExt != null && _browserExt.Any && _state == ConnectionState.Connected) {
                // The hint is read by index 0 and 1, so NoticeHintLinesFor must return at least
                // two lines.
                string[] hint = BrowserExtensionPolicy.NoticeHintLinesFor(_browserExt);
                _extNotice.Tone = BrowserExtensionPolicy.NoticeWarns(_browserExt)
                    ? Cydatra.App.Ui.HeroNoticeTone.Broken
                    : Cydatra.App.Ui.HeroNoticeTone.Pending;
                _extNotice.Text = BrowserExtensionPolicy.NoticeTextFor(_browserExt);
                _extNotice.Hint = hint[0];
                _extNotice.HintSecond = hint[1];
                _extNotice.Glyph = Cydatra.App.Ui.LineIcons.Glyph.Puzzle;
                _extNotice.ActionLabel = BrowserExtensionPolicy.NoticeActionFor(_browserExt);
                _extNoticeShown = true;
                _extNotice.Visible = true;
                _timerLabel.Visible = false;
                _modeLabel.Text = string.Empty;
                _modeLabel.Visible = false;
                _modeLabel.Cursor = Cursors.Default;
                if (_modeLineTip != null) {
                    _modeLineTip.SetToolTip(_modeLabel, string.Empty);
                    _modeLineTip.SetToolTip(_extNotice, BrowserExtensionPolicy.NoticeTipFor(_browserExt));
                }
                // The extension branches return early: they hide the mode label and still lay out
                // and resync the extension watch themselves.
                LayoutHeroText();
                SyncBrowserExtWatch();
                return;
            } else if (_browserExtFixedShown && _state == ConnectionState.Connected) {
                // Confirms the recovery once the extension no longer holds the browser.
                _extNotice.Tone = Cydatra.App.Ui.HeroNoticeTone.Done;
                _extNotice.Text = "Готово";
                _extNotice.Hint = "Браузер снова работает через Cydatra";
                _extNotice.HintSecond = string.Empty;
                _extNotice.Glyph = Cydatra.App.Ui.LineIcons.Glyph.CircleCheck;
                _extNotice.ActionLabel = null;
                _extNoticeShown = true;
                _extNotice.Visible = true;
                _timerLabel.Visible = false;
                _modeLabel.Text = string.Empty;
                _modeLabel.Visible = false;
                _modeLabel.Cursor = Cursors.Default;
                if (_modeLineTip != null) {
                    _modeLineTip.SetToolTip(_modeLabel, string.Empty);
                    _modeLineTip.SetToolTip(_extNotice, string.Empty);
                }
                LayoutHeroText();
                SyncBrowserExtWatch();
                return;
            } else if (_modeFallbackReason != null) {
                TunnelDiagnosis fixHint = _modeFallbackDiagnosis;
                text = "Включить «" + AppSettings.ModeTitle(ConnectionMode.Full) + "» не удалось"
                    + (fixHint != null && fixHint.Fix == TunnelFixKind.RebootNeeded ? " — перезагрузите компьютер" : string.Empty);
                tip = "Включить «" + AppSettings.ModeTitle(ConnectionMode.Full)
                    + "» на этом компьютере не удалось: " + _modeFallbackReason + "." + Environment.NewLine
                    + "Через VPN идут браузеры; остальные программы — напрямую.";
                color = Brand.Accent;
                TunnelDiagnosis fallback = _modeFallbackDiagnosis;
                // Without a stored diagnosis, the tooltip has no click hint and the line stays
                // unclickable.
                if (fallback != null) {
                    tip += Environment.NewLine + TunnelCapability.ModeLineClickHint(fallback.Fix);
                    _modeLineAction = delegate { ShowTunnelFix(fallback, false); };
                }
            } else if (_modeCaveat != null && mode == ConnectionMode.Full && _state == ConnectionState.Connected) {
                text = Capitalize(_modeCaveat);
                tip = ModeCaveatDetails;
                color = Brand.Warn;
            } else if (mode == ConnectionMode.Full && _state == ConnectionState.Connected) {
                text = ModeNoteText(mode);
                tip = "На время подключения Cydatra меняет сетевые настройки этого" + Environment.NewLine
                    + "компьютера и возвращает их при отключении.";
                color = Brand.TextMuted;
                // This full-mode note is the only case that does not ask for the location notice
                // under an error.
                noteUnderError = false;
            } else if (_state == ConnectionState.Connected) {
                text = ModeNoteText(mode);
                tip = null;
                color = Brand.Accent;
            } else {
                // Not connected and no fallback: the line is emptied and hidden, and its tooltip
                // cleared.
                _modeLabel.Text = string.Empty;
                _modeLabel.Visible = false;
                _modeLabel.Cursor = Cursors.Default;
                if (_modeLineTip != null) _modeLineTip.SetToolTip(_modeLabel, string.Empty);
                ApplyLocationNotice(false);
                LayoutHeroText();
                SyncBrowserExtWatch();
                return;
            }
            _modeLabel.Text = text;
            // An error has a state block of its own: the note must not sit on top of the retry button.
            _modeLabel.Visible = _state != ConnectionState.Error;
            _modeLabel.ForeColor = color;
            // The hand cursor appears exactly when a click action was set above.
            _modeLabel.Cursor = _modeLineAction == null ? Cursors.Default : Cursors.Hand;
            // A null tooltip becomes an empty string, which clears any tooltip text left on the
            // label.
            if (_modeLineTip != null) _modeLineTip.SetToolTip(_modeLabel, tip ?? string.Empty);
            ApplyLocationNotice(noteUnderError);
            LayoutHeroText();
            SyncBrowserExtWatch();
        }

        /// <summary>
        /// The action is copied into a local before the null check and the call.
        /// </summary>
        private void OnModeLineClick() {
            Action action = _modeLineAction;
            if (action == null) return;
            // The demo build only previews the fix; never launch a real one from it.
            if (_demo) {
                TunnelDiagnosis pinned = _modeFallbackDiagnosis;
                // Prefers the stored fallback diagnosis for the preview; without one, the preview
                // is built from "timeout".
                using (TunnelFixForm form = pinned != null
                        ? TunnelFixForm.CreateForPreview(pinned)
                        : TunnelFixForm.CreateForPreview("timeout")) form.ShowDialog(this);
                return;
            }
            action();
        }

        private void ShowBrowserBypassFix() {
            // The busy flag drops repeated clicks while a diagnosis is already running on the
            // thread pool.
            if (_browserFixBusy) return;
            _browserFixBusy = true;
            // Decide from what the recheck has seen over the session, not the last reading alone.
            bool usesProxy = _browserWatch.EverSawProxy;
            ThreadPool.QueueUserWorkItem(delegate {
                // The diagnosis reads system state, so it runs off the UI thread; the flag is
                // cleared and the dialog shown back on the UI thread.
                TunnelDiagnosis diagnosis = BuildBrowserBypassDiagnosis(usesProxy);
                OnUi(delegate {
                    _browserFixBusy = false;
                    ShowTunnelFix(diagnosis, false);
                });
            });
        }

        // The extension notice plate opens the remedies.
        private void OnExtNoticeClick() {
            // Does nothing when there is no extension verdict, which can happen if a recheck
            // cleared it after the notice was drawn.
            if (_browserExt == null) return;
            if (_demo) {
                using (TunnelFixForm form = TunnelFixForm.CreateForPreview(BrowserExtensionPolicy.Describe(_browserExt, false))) {
                    form.ShowDialog(this);
                }
                return;
            }
            ShowBrowserExtensionFix();
        }

        // The notice's action: when it relaunches the browser, the remedies open with the fix under way.
        private void OnExtNoticeAction() {
            if (_browserExt == null) return;
            // Actions that do not relaunch the browser act like a click on the plate itself.
            if (!BrowserExtensionPolicy.LaunchesBrowser(_browserExt)) {
                OnExtNoticeClick();
                return;
            }
            if (_demo) {
                using (TunnelFixForm form = TunnelFixForm.CreateForPreview(BrowserExtensionPolicy.Describe(_browserExt, false))) {
                    // In the demo preview, the dialog runs its fix action as soon as it is shown,
                    // which mirrors the real path's true flag below.
                    form.PerformFixOnShown = true;
                    form.ShowDialog(this);
                }
                return;
            }
            NoteUiClick("home_browser_ext_off", "home");
            AppLog.Write("browser_ext_off src=home");
            // Starts the faster extension recheck before the dialog opens, so the watch runs while
            // the dialog is shown.
            StartBrowserExtHurry();
            // The true argument opens the dialog with the fix already under way, unlike
            // ShowBrowserExtensionFix.
            ShowTunnelFix(BrowserExtensionPolicy.Describe(_browserExt, false), true);
        }

        private void ShowBrowserExtensionFix() {
            if (_browserExt == null) return;
            StartBrowserExtHurry();
            ShowTunnelFix(BrowserExtensionPolicy.Describe(_browserExt, false), false);
        }

        /// <summary>
        /// Runs a fresh scan, lets BrowserRecheckPolicy decide whether the new result replaces the
        /// shown verdict, and describes the verdict that wins.
        /// </summary>
        private Cydatra.Core.TunnelDiagnosis BuildBrowserExtensionDiagnosis() {
            BrowserExtensionVerdict verdict = null;
            try {
                verdict = BrowserExtensionPolicy.Decide(BrowserExtensionScan.Read(), BrowserProxyPolicy.Read());
            } catch (Exception e) {
                AppLog.Write("browser_ext_fail " + e.GetType().Name);
                // An inconclusive scan must not clear what the current value already shows.
                verdict = new BrowserExtensionVerdict { Holder = BrowserProxyHolder.Unknown, Why = BrowserCheckWhy.Error };
            }
            // The current verdict is read once here, so the decision and the returned description
            // use the same snapshot.
            BrowserExtensionVerdict current = _browserExt;
            BrowserRecheckDecision later = BrowserRecheckPolicy.Judge(current, verdict);
            if (verdict != null) {
                verdict.Source = BrowserCheckSource.Recheck;
                LogBrowserExtVerdict(verdict);
                BrowserExtensionVerdict captured = verdict;
                bool keep = later.Keep;
                // Field and UI updates go through OnUi; _browserExt is replaced only when the
                // policy does not keep the current verdict.
                OnUi(delegate {
                    if (!keep) _browserExt = captured;
                    ReportBrowserExtensions(captured);
                    UpdateModeLine();
                });
            }
            bool cleared = later.Cleared;
            // When the old verdict is kept, the description is built from it, not from the fresh
            // scan.
            return BrowserExtensionPolicy.Describe(later.Keep ? current : verdict, cleared);
        }

        // Reads the tunnel environment and the browser proxy policy and hands both to the classifier.
        private static TunnelDiagnosis BuildBrowserBypassDiagnosis(bool usesProxyNow) {
            TunnelDiagnosis environment;
            try {
                // Each read is caught on its own, so one failure passes null to Describe and the
                // other result is still used.
                environment = TunnelGate.Refresh(false);
            } catch (Exception e) {
                AppLog.Write("browser_fix_env_fail " + e.GetType().Name + ": " + e.Message);
                environment = null;
            }
            BrowserPolicyReport policy;
            try {
                policy = BrowserProxyPolicy.Read();
            } catch (Exception e) {
                AppLog.Write("browser_policy_read_fail " + e.GetType().Name + ": " + e.Message);
                policy = null;
            }
            return BrowserProxyPolicy.Describe(policy, environment, usesProxyNow);
        }

        private void UpdateModeSwitch() {
            if (_modeSwitch == null) return;
            // Index 1 means Browsers and 0 means Full, the same order as the options set in
            // BuildHeroCard.
            int selected = MainModeSwitchPolicy.ModeToShow(_state == ConnectionState.Connected, _activeMode, _selectedMode)
                == ConnectionMode.Browsers ? 1 : 0;
            // Assigning the same index still fires SelectedChanged; guard so a periodic refresh can't
            // re-enter the mode-change handler.
            if (_modeSwitch.SelectedIndex == selected) return;
            // The flag makes OnModeSwitchChanged return at once, and finally clears it even if the
            // assignment throws.
            _suspendModeSwitch = true;
            try {
                _modeSwitch.SelectedIndex = selected;
            } finally {
                _suspendModeSwitch = false;
            }
        }

        private void OnModeSwitchChanged() {
            // Ignored while the index is being set in code, in demo mode, or before the switch
            // exists.
            if (_suspendModeSwitch || _demo || _modeSwitch == null) return;
            ConnectionMode chosen = _modeSwitch.SelectedIndex == 1 ? ConnectionMode.Browsers : ConnectionMode.Full;
            // The policy gets whether a connection is in flight or up and which mode is running,
            // and returns Ignore, a plain save, or SaveAndReconnect.
            MainModeSwitchAction action = MainModeSwitchPolicy.Decide(
                _state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting,
                _state == ConnectionState.Connected, _activeMode, chosen);
            if (action == MainModeSwitchAction.Ignore) {
                // Puts the switch back to the mode the window should show, so it does not show a
                // choice that was not applied.
                UpdateModeSwitch(); // mid-connection or same mode — restore the displayed state
                return;
            }
            // Order matters: the choice is stored and saved before the mode line is refreshed, and
            // any reconnect starts only after that.
            _selectedMode = chosen;
            _fullTunnelRequested = chosen == ConnectionMode.Full;
            WriteTrafficMode(chosen);
            UpdateModeLine();
            // Moving to Browsers stops a tunnel that is only idle, whatever action the policy
            // returned.
            if (chosen == ConnectionMode.Browsers) StopIdleTunnelForBrowserOnly();
            if (action == MainModeSwitchAction.SaveAndReconnect) {
                AppLog.Write("mode_changed_from_main, reconnecting");
                BeginConnect();
            }
        }

        private static void WriteTrafficMode(ConnectionMode mode) {
            try {
                AppSettings.TrafficMode = mode;
            } catch (Exception) {
                // A failed save just means the mode is not remembered.
            }
        }

        private static string ModeNoteText(ConnectionMode mode) {
            return mode != ConnectionMode.Browsers ? "Через VPN идут все программы"
                : "Остальные программы идут напрямую";
        }

        private static ConnectionMode ReadTrafficMode() {
            try {
                return AppSettings.TrafficMode;
            } catch (Exception) {
                // A settings read failure falls back to Full.
                return ConnectionMode.Full;
            }
        }

        private static string ReadFallbackNoticeShownFor() {
            try {
                return AppSettings.FallbackNoticeShownFor;
            } catch (Exception) {
                // A read failure gives null, the same value as when no notice has been recorded.
                return null;
            }
        }

        private static void WriteFallbackNoticeShownFor(string reason) {
            try {
                AppSettings.FallbackNoticeShownFor = reason;
            } catch (Exception e) {
                AppLog.Write("fallback_notice_save_fail " + e.GetType().Name + ": " + e.Message);
            }
        }

        // The campaign tab title becomes its menu entry; anything unusable keeps the default.
        internal static string QuestMenuTitle(string tabTitle) {
            // Example: "  Summer  " trims to "Summer"; whitespace alone trims to length 0 and a
            // title longer than QuestMenuTitleMaxChars also falls back to the default.
            if (string.IsNullOrEmpty(tabTitle)) return "Акция";
            string title = tabTitle.Trim();
            return title.Length > 0 && title.Length <= QuestMenuTitleMaxChars ? title : "Акция";
        }

        // Retired alias for the old section name.
        private void OpenPhone() {
            OpenAddDevice();
        }

        private void OpenAddDevice() {
            // NavEnter can refuse the move; the section is attached only when it agrees and not in
            // demo mode.
            if (_demo || !NavEnter("add_device")) return;
            AttachAddDevice();
        }

        private void AttachAddDevice() {
            AddDeviceForm form = new AddDeviceForm();
            form.DeviceChosen += OnDeviceChosen;
            _addDeviceForm = form;
            // The callback clears _addDeviceForm when the section is torn down, so later calls do
            // not keep a stale form.
            AttachSection(form, delegate { _addDeviceForm = null; });
            NoteUiScreen("add_device");
        }
    }
}
