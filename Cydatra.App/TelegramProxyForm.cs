using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// The "Telegram proxy" screen — a child window of the dashboard, opened from
    /// the status row's fix button or the tray menu. It carries its own copy of the document.
    /// </summary>
    public sealed class TelegramProxyForm : Form
    {
        // Design-unit metrics. The window is content-sized, not fixed: the guide fixed it at 600
        // and clipped two of three steps to a list "with a scroll bar"; a modal dialog has no
        // scroll bars, so its height is a ceiling with the scroll host behind it (tz.md:2128).
        private const int WindowWidth = 600;
        /// <summary>
        /// The same 16 is both the outer margin and the inset used in the inner width.
        /// </summary>
        private const int Pad = 16;
        private const int PartGap = 16;
        /// <summary>
        /// This is the ceiling on the client height. Content taller than this scrolls inside the
        /// scroll host.
        /// </summary>
        private const int MaxWindowHeight = 672;

        // Wording the form owns itself. SectionTitle is shared with the site; the rest is this
        // window's.
        internal const string SectionTitle = "Прокси для TG";
        internal const string ShortMenuTitle = "Прокси TG";
        internal const string FallbackButton = "Добавить прокси в Telegram";
        // The button moves on to what the automation is doing: the proxy, then VPN.
        internal const string OpeningText = "Открываем Telegram…";
        internal const string ConnectingText = "Подключаем VPN, чтобы Telegram сразу пошёл через него…";
        internal const string SignInNeededText =
            "Прокси добавлен, но для VPN нужно войти в аккаунт — откройте «Профиль» и войдите.";
        // Its prefix stays — the site quotes it.
        internal const string VpnFailedText = "Без VPN Telegram пойдёт напрямую. ";
        internal const string OpenedText = "Готово — Telegram открыт, подтвердите прокси в его окне.";
        internal const string OpenFailedText = "Не удалось открыть Telegram. Добавьте прокси вручную — адрес и порт ниже.";
        internal const string NoTelegramText = "Telegram Desktop не найден — установите его с telegram.org и нажмите кнопку снова.";
        internal const string ListenerDownText = "Не удалось запустить локальный прокси: порты 21080–21089 заняты другой программой.";
        internal const string ManualLineFormat = "Вручную: SOCKS5 · сервер 127.0.0.1 · порт {0}";
        internal const string NoDocText = "Инструкция появится в этом разделе";
        // Native scenario id, not send payload: the site watches it.
        internal const string FixCalloutId = "fix";

        private readonly ContentStore _store;
        private readonly bool _preview;
        private ContentDoc _doc;

        private ScrollHost _scroll;
        private ContentView _lead;
        private TgBanner _banner;
        private ContentView _callouts;
        private StepTiles _steps;
        private ContentView _notes;
        private TgOutcomeTone _statusTone;

        /// <summary>
        /// The document is the default shape — the same one
        /// <c>docs/testcases/tz022-telegram-automation.json</c> ships.
        /// </summary>
        internal const string PreviewDocumentJson =
            "{\"rev\":10,\"ttlS\":900,\"feed\":[],\"docs\":{\"tg\":" +
            "{\"id\":\"d:3\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Прокси для TG\",\"blocks\":[" +
            "{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Когда Cydatra подключена, Telegram работает через неё сам — ничего настраивать не нужно.\"}," +
            "{\"id\":\"why\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Если Telegram всё равно не загружает чаты или медиа, добавьте в него наш прокси: тогда он пойдёт через Cydatra даже в режиме «Только браузер».\"}," +
            "{\"id\":\"steps\",\"kind\":\"steps\",\"items\":[\"Нажмите «Добавить прокси в Telegram».\"," +
            "\"Откроется Telegram и спросит, включить ли прокси — подтвердите.\"," +
            "\"Готово. Cydatra включит автозапуск и будет подключаться сама.\"]}," +
            "{\"id\":\"add\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Добавить прокси в Telegram\",\"action\":\"tg_add_proxy\"}," +
            "{\"id\":\"fix\",\"kind\":\"callout\",\"tone\":\"warn\",\"text\":\"В Telegram включён другой прокси, из-за него чаты могут не открываться.\"}," +
            "{\"id\":\"note\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Прокси работает, пока запущена Cydatra. Отключить: Настройки Telegram → Продвинутые настройки → Тип соединения.\"}]}}}";

        public TelegramProxyForm(ContentStore store) : this(store, false) { }

        public event EventHandler AddRequested;

        /// <summary>
        /// _doc must be set before Build, because the window caption and title bar take their text
        /// from it. Scaling runs after every control exists.
        /// </summary>
        private TelegramProxyForm(ContentStore store, bool preview)
        {
            _store = store;
            _preview = preview;
            _doc = CurrentDoc();
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Starts empty with HasDoc false, so the test accessors and any layout before the first
        /// RefreshAll treat the screen as having no document.
        /// </summary>
        private TgPage _page = new TgPage();
        private string _statusText = string.Empty;
        private string _manualText = string.Empty;

        // -- for tests ------------------------------------------------------
        internal string AddButtonLabel => _banner != null && _page.HasDoc ? _banner.ButtonLabel : null;
        internal string StatusText => _statusText;
        internal string ManualText => _manualText;
        internal bool AddButtonBusy => _banner != null && _banner.Button.Busy;
        internal bool AddButtonEnabled => _banner != null && _banner.Button.Enabled;
        internal string EmptyText => _steps != null && !_page.HasDoc ? _steps.EmptyText : null;
        internal TgBanner Banner => _banner;
        internal StepTiles Steps => _steps;
        internal TgPage Page => _page;

        /// <summary>
        /// A window built straight from a document body, for <c>tests/visual.ps1</c> and layout
        /// tests — the live store knows nothing of the host it renders on.
        /// </summary>
        internal static TelegramProxyForm CreateForTest(string body)
        {
            var store = new ContentStore(null, false);
            store.Apply(body, null);
            var form = new TelegramProxyForm(store, true);
            // A form that is never shown never runs OnLoad, so the split and layout are done here.
            form.RefreshAll();
            return form;
        }

        /// <summary>Every situation <c>visual.ps1 check tg</c> proves — built once, here.</summary>
        internal static TelegramProxyForm CreateForPreview(string demo)
        {
            // The mode is trimmed and compared in lower case. Null means a normal document, and an
            // unknown mode gives the plain screen with no status.
            string mode = (demo ?? string.Empty).Trim().ToLowerInvariant();
            var store = new ContentStore(null, false);
            if (mode != "nodoc")
            {
                string body = PreviewDocumentJson;
                bool removeButton = mode == "nobutton";
                if (removeButton)
                {
                    // The fallback keeps the screen usable when the host ships no button.
                    body = body.Replace("tg_add_proxy", "tg_remove_proxy");
                }
                store.Apply(body, null);
            }

            var form = new TelegramProxyForm(store, true);
            form.AddRequested += delegate { };
            switch (mode)
            {
                case "opening": form.ShowOpening(); break;
                case "connecting": form.ShowConnecting(); break;
                case "signin": form.ShowSignInNeeded(21080); break;
                case "vpn-failed":
                // ShowResult sets the manual line first. ShowVpnFailure then replaces only the
                // status, so the address line stays. Both hyphen and underscore spellings are
                // accepted.
                case "vpn_failed": form.ShowResult("opened", 21080); form.ShowVpnFailure("Сервер не ответил"); break;
                case "opened": form.ShowResult("opened", 21080); break;
                case "open-failed":
                case "open_failed": form.ShowResult("open_failed", 21080); break;
                case "no-telegram":
                case "no_telegram": form.ShowResult("no_telegram", 21080); break;
                case "listener-down":
                // Port 0 gives an empty manual line, because no local port is listening.
                case "listener_down": form.ShowResult("listener_down", 0); break;
            }
            // The statuses above are kept in fields, and RefreshAll reapplies them over the
            // freshly split document.
            form.RefreshAll();
            return form;
        }

        private ContentDoc CurrentDoc()
        {
            // "tg" is the document key, the same as docs.tg in the preview JSON.
            return _store == null ? null : _store.Doc("tg");
        }

        public static string TitleOf(ContentDoc doc)
        {
            string t = doc == null ? null : doc.Title;
            // A null, empty or whitespace-only title falls back to SectionTitle. Any other title
            // is trimmed.
            return !string.IsNullOrEmpty(t) && t.Trim().Length > 0 ? t.Trim() : SectionTitle;
        }

        /// <summary>
        /// The blocks this window shows, in the document's own order. Buttons are
        /// left out; the <c>fix</c> callout comes out when <paramref name="foreignProxyDetected"/>
        /// is off, so it renders nothing. Testable without a form.
        /// </summary>
        public static List<ContentBlock> VisibleBlocks(ContentDoc doc, bool foreignProxyDetected)
        {
            var visible = new List<ContentBlock>();
            if (doc == null || doc.Blocks == null)
            {
                return visible;
            }
            foreach (ContentBlock b in doc.Blocks)
            {
                if (b == null || b.Kind == ContentBlockKind.Button)
                {
                    continue;
                }
                if (b.Kind == ContentBlockKind.Callout
                    && string.Equals(b.Id, FixCalloutId, StringComparison.Ordinal)
                    && !foreignProxyDetected)
                {
                    continue;
                }
                visible.Add(b);
            }
            return visible;
        }

        /// <summary>The document's add button, for the tests that prove something else owned it.</summary>
        public static ContentBlock AddButtonBlock(ContentDoc doc)
        {
            if (doc == null || doc.Blocks == null)
            {
                return null;
            }
            foreach (ContentBlock b in doc.Blocks)
            {
                // The match is ordinal and the first matching block wins; buttons with other
                // actions are ignored.
                if (b != null && b.Kind == ContentBlockKind.Button
                    && string.Equals(b.Action, "tg_add_proxy", StringComparison.Ordinal))
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>
        /// A document cut into the pieces the screen composes — lead, phrase, step tiles, button,
        /// callouts, notes. Pure on purpose: everything a test needs to prove about
        /// the composition stands without a form handle.
        /// </summary>
        internal static TgPage Split(ContentDoc doc, bool foreignProxyDetected)
        {
            var page = new TgPage();
            if (doc == null)
            {
                return page;
            }
            // HasDoc is true even when Blocks is null, so the banner still shows with the fallback
            // label.
            page.HasDoc = true;

            ContentBlock addButton = AddButtonBlock(doc);
            // A button with an empty label also falls back to FallbackButton.
            page.ButtonLabel = addButton != null && !string.IsNullOrEmpty(addButton.Label)
                ? addButton.Label : FallbackButton;

            var visible = new List<ContentBlock>();
            if (doc.Blocks != null)
            {
                foreach (ContentBlock b in doc.Blocks)
                {
                    if (b == null)
                    {
                        continue;
                    }
                    if (b.Kind == ContentBlockKind.Callout
                        && string.Equals(b.Id, FixCalloutId, StringComparison.Ordinal)
                        && !foreignProxyDetected)
                    {
                        continue; // not your problem — and not for the reader, either
                    }
                    // Only once: a document with two lead blocks must not lose the second one —
                    // it falls to the notes instead.
                    if (page.Lead == null && b.Kind == ContentBlockKind.Lead)
                    {
                        page.Lead = b;
                        continue;
                    }
                    visible.Add(b);
                }
            }

            // Before the button sits the phrase and its parts — usually the text, sometimes the
            // first step; after it: steps, callouts, notes.
            int buttonAt = addButton == null ? -1 : visible.IndexOf(addButton);
            int splitFrom;
            int afterFrom;
            if (buttonAt >= 0)
            {
                splitFrom = buttonAt;
                afterFrom = buttonAt + 1;
            }
            else
            {
                // No button in the document — the text stays whole.
                splitFrom = visible.FindIndex(IsPhrase) + 1;
                afterFrom = splitFrom;
            }

            // Steps are looked for across the whole list, so a steps block before the button still
            // becomes the tiles. Only the first one counts; any later steps block lands in Beside
            // or Notes.
            foreach (ContentBlock b in visible)
            {
                if (page.Steps == null && b.Kind == ContentBlockKind.Steps)
                {
                    page.Steps = b;
                }
            }
            for (int i = 0; i < splitFrom; i++)
            {
                ContentBlock b = visible[i];
                // Only the first phrase becomes Intro. Further phrases and callouts before the
                // button go to Beside.
                if (page.Intro == null && IsPhrase(b))
                {
                    page.Intro = b;
                }
                else if (!ReferenceEquals(b, page.Steps) && b.Kind != ContentBlockKind.Button)
                {
                    page.Beside.Add(b);
                }
            }
            for (int i = afterFrom; i < visible.Count; i++)
            {
                ContentBlock b = visible[i];
                // Every button is skipped here, including those with other actions, since the
                // banner holds the only button.
                if (ReferenceEquals(b, page.Steps) || b.Kind == ContentBlockKind.Button)
                {
                    continue;
                }
                if (b.Kind == ContentBlockKind.Callout)
                {
                    page.Callouts.Add(b);
                }
                else
                {
                    page.Notes.Add(b);
                }
            }
            return page;
        }

        private static bool IsPhrase(ContentBlock block)
        {
            return block != null && (block.Kind == ContentBlockKind.Text || block.Kind == ContentBlockKind.Title);
        }

        /// <summary>Exposed for tests — the outcome line.</summary>
        public static string ResultText(string result)
        {
            // Any unknown result, null included, reads as the open failure.
            switch (result)
            {
                case "opened": return OpenedText;
                case "no_telegram": return NoTelegramText;
                case "listener_down": return ListenerDownText;
                default: return OpenFailedText;
            }
        }

        public static string ManualLine(int port)
        {
            // A port of 0 or below gives an empty line, which hides the manual address. The
            // invariant culture keeps the digits culture-independent.
            return port > 0
                ? string.Format(CultureInfo.InvariantCulture, ManualLineFormat, port)
                : string.Empty;
        }

        private void Build()
        {
            string title = TitleOf(_doc);
            Text = "Cydatra — " + title;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            // There is no system frame, so the custom title bar and the border painted in OnPaint
            // take its place.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding keeps child controls off the painted border.
            Padding = new Padding(1);
            // Without KeyPreview, Escape would go to the focused child and never reach OnKeyDown
            // here.
            KeyPreview = true;

            // The height is provisional; LayoutContent sizes the window to its content.
            ClientSize = new Size(S(WindowWidth), S(360));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            // The host is added before the title bar. WinForms docks the last-added control first,
            // so the Fill host gets only the space left over.
            Controls.Add(_scroll);

            var titleBar = new TitleBar { Text = title, ShowMinimize = false };
            titleBar.CloseRequested += delegate { Close(); };
            Controls.Add(titleBar);

            _lead = new ContentView
            {
                Name = "tgLead",
                BackColor = Brand.Bg,
                Width = ContentWidth(),
            };
            _scroll.Content.Controls.Add(_lead);

            _banner = new TgBanner(this) { Width = ContentWidth(), ButtonLabel = FallbackButton };
            _banner.AddClicked += delegate { OnAddClick(); };
            _scroll.Content.Controls.Add(_banner);

            _callouts = new ContentView
            {
                Name = "tgCallouts",
                BackColor = Brand.Bg,
                Width = ContentWidth(),
            };
            _scroll.Content.Controls.Add(_callouts);

            _steps = new StepTiles(this) { Width = ContentWidth() };
            _scroll.Content.Controls.Add(_steps);

            _notes = new ContentView
            {
                Name = "tgNotes",
                BackColor = Brand.Bg,
                Width = ContentWidth(),
            };
            _scroll.Content.Controls.Add(_notes);
        }

        /// <summary>The inner width every region is laid out at.</summary>
        private static int ContentWidth()
        {
            // These are design units; LayoutContent scales them with S. Example: 600 − 2 × 16 − 16
            // = 552.
            return 552; // 600 − 2 × 16 − 16
        }

        private void RefreshAll()
        {
            // Before Build nothing exists to fill. Build runs in the constructor, so this holds
            // only during construction.
            if (_banner == null)
            {
                return;
            }
            // foreignProxyDetected is passed as false, so this screen always leaves out the fix
            // callout.
            _page = Split(_doc, false);

            // An empty array leaves the lead region empty, and LayoutContent then hides it.
            _lead.SetBlocks(_page.Lead == null ? new ContentBlock[0] : new[] { _page.Lead });

            var beside = new List<ContentBlock>();
            // Intro always comes first in the banner text, even when other beside blocks came
            // before it in the document.
            if (_page.Intro != null)
            {
                beside.Add(_page.Intro);
            }
            beside.AddRange(_page.Beside);
            _banner.SetText(beside);
            _banner.ButtonLabel = _page.ButtonLabel;

            _callouts.SetBlocks(_page.Callouts);
            _steps.SetItems(_page.Steps == null ? null : _page.Steps.Items);
            // The empty text is shown only when there is no document at all.
            _steps.EmptyText = _page.HasDoc ? null : NoDocText;
            _notes.SetBlocks(_page.Notes);

            // The status goes in before layout, because the banner's height depends on its outcome
            // and manual lines.
            ApplyStatus();
            LayoutContent();
        }

        private void OnAddClick()
        {
            if (_preview)
            {
                // The host has no channel — show the successful outcome
                // instead of sending anything.
                ShowResult("opened", 21080);
                return;
            }
            // The delegate is copied to a local first, so an unsubscribe between the check and the
            // call cannot leave it null.
            EventHandler handler = AddRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Telegram is being opened — the button says exactly that.</summary>
        public void ShowOpening()
        {
            SetStatus(OpeningText, TgOutcomeTone.None);
        }

        /// <summary>the proxy is in, the proxy is working, the VPN is on the way.</summary>
        public void ShowConnecting()
        {
            SetStatus(ConnectingText, TgOutcomeTone.None);
        }

        /// <summary>Not an error — one account is the whole system: the address stays useful.</summary>
        public void ShowSignInNeeded(int port)
        {
            _manualText = ManualLine(port);
            // The warn tone is used, not an error tone, and the manual address is still given.
            SetStatus(SignInNeededText, TgOutcomeTone.Warn);
        }

        /// <summary>The old line, in front of the reason as far as it fits.</summary>
        public void ShowVpnFailure(string reason)
        {
            // With no reason, a fixed sentence points to the main screen. Otherwise the reason
            // follows the kept prefix.
            string text = string.IsNullOrEmpty(reason)
                ? "Без VPN Telegram пойдёт напрямую. Причина — на главном экране."
                : VpnFailedText + reason;
            SetStatus(text, TgOutcomeTone.Warn);
        }

        /// <summary>Like the rest of Cydatra's own wording, in ordinary speech.</summary>
        public void ShowResult(string result, int port)
        {
            // Only "opened" is positive; every other result, including unknown ones, uses the warn
            // tone.
            var tone = string.Equals(result, "opened", StringComparison.Ordinal) ? TgOutcomeTone.Positive : TgOutcomeTone.Warn;
            _manualText = ManualLine(port);
            SetStatus(ResultText(result), tone);
        }

        /// <summary>Whether the button still owes its wording to what the screen is doing.</summary>
        internal static bool IsWaitingText(string text)
        {
            // Waiting is recognized by exact text, so a status equal to either constant turns the
            // button busy.
            return string.Equals(text, OpeningText, StringComparison.Ordinal)
                || string.Equals(text, ConnectingText, StringComparison.Ordinal);
        }

        private void SetStatus(string text, TgOutcomeTone tone)
        {
            _statusText = text ?? string.Empty;
            _statusTone = tone;
            // Before Build only the fields are stored, and the next RefreshAll applies them.
            if (_banner == null)
            {
                return;
            }
            ApplyStatus();
            LayoutContent();
        }

        /// <summary>
        /// The outcome goes under the text — never instead of it — and the address under that,
        /// in a color of their own rather than over the button.
        /// </summary>
        private void ApplyStatus()
        {
            bool waiting = IsWaitingText(_statusText);
            // A waiting text goes on the busy button, and every other text goes to the outcome
            // line. The two are never shown together.
            _banner.Busy = waiting;
            _banner.BusyText = waiting ? _statusText : string.Empty;
            _banner.OutcomeText = waiting ? string.Empty : _statusText;
            _banner.OutcomeTone = waiting ? TgOutcomeTone.None : _statusTone;
            _banner.ManualText = _manualText;
        }

        private int S(int value)
        {
            // Before the handle exists there is no DPI to read, so the design value is returned
            // unscaled.
            if (!IsHandleCreated)
            {
                return value;
            }
            return Dpi.Scale(this, value);
        }

        /// <summary>
        /// Measures each region at the inner width and grows the window to fit, up to the ceiling;
        /// everything is scaled with the DPI. The regions never overlap.
        /// </summary>
        private void LayoutContent()
        {
            int width = S(ContentWidth());
            int pad = S(Pad);
            int gap = S(PartGap);
            int y = pad;
            // The gap is added only between regions that are actually shown, never before the
            // first one.
            bool first = true;

            bool lead = !_lead.IsEmpty;
            _lead.Visible = lead;
            if (lead)
            {
                int leadHeight = _lead.Measure(width);
                // The height is at least 1 pixel so SetBounds stays positive, but y advances by
                // the measured value.
                _lead.SetBounds(pad, y, width, Math.Max(1, leadHeight));
                y += leadHeight;
                first = false;
            }

            // The banner shows whenever a document exists, even one with no blocks.
            bool bannerVisible = _page.HasDoc;
            _banner.Visible = bannerVisible;
            if (bannerVisible)
            {
                y += first ? 0 : gap;
                int bannerHeight = _banner.Arrange(width);
                _banner.SetBounds(pad, y, width, bannerHeight);
                y += bannerHeight;
                first = false;
            }

            bool callouts = !_callouts.IsEmpty;
            _callouts.Visible = callouts;
            if (callouts)
            {
                y += first ? 0 : gap;
                int calloutsHeight = _callouts.Measure(width);
                _callouts.SetBounds(pad, y, width, Math.Max(1, calloutsHeight));
                y += calloutsHeight;
                first = false;
            }

            bool steps = _steps.HasContent;
            _steps.Visible = steps;
            if (steps)
            {
                y += first ? 0 : gap;
                int stepsHeight = _steps.Arrange(width);
                _steps.SetBounds(pad, y, width, Math.Max(1, stepsHeight));
                // Tiles are repainted even when their bounds did not change, because SetBounds
                // alone would not repaint them.
                _steps.Invalidate();
                y += stepsHeight;
                first = false;
            }

            bool notes = !_notes.IsEmpty;
            _notes.Visible = notes;
            if (notes)
            {
                y += first ? 0 : gap;
                int notesHeight = _notes.Measure(width);
                _notes.SetBounds(pad, y, width, Math.Max(1, notesHeight));
                y += notesHeight;
            }

            int contentHeight = y + pad;
            _scroll.SetContentHeight(contentHeight);
            // 44 is the title bar. At 96 DPI, content of 500 gives 44 + 500 + 2 = 546, which is
            // under the 672 ceiling.
            int windowHeight = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, windowHeight));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // This runs again once the handle exists, so S now scales by the real DPI.
            RefreshAll();
        }

        /// <summary>
        /// Called by the controller when a newer document has been stored.
        /// </summary>
        public void ContentUpdated()
        {
            // Updates before the handle exists or after disposal are ignored.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            ContentDoc current = CurrentDoc();
            // If the store no longer has the document, the previous one is kept instead of
            // blanking the screen.
            if (current != null)
            {
                _doc = current;
            }
            RefreshAll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel goes to the scroll host only while the cursor is over it and the host
            // actually scrolled.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Suppressing the key press keeps Escape from reaching any child after the window
                // closes.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is painted only when the form is a top-level window.
            if (!TopLevel)
            {
                return;
            }
            // The accent border the guide asks for, softened like every other one in the app.
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                // Width − 1 and Height − 1 keep the one-pixel line inside the client area.
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    /// <summary>One document, in the parts the screen lays out.</summary>
    internal sealed class TgPage
    {
        public bool HasDoc;
        public ContentBlock Lead;
        /// <summary>The one phrase that sits beside the button — usually the text.</summary>
        public ContentBlock Intro;
        public ContentBlock Steps;
        public readonly List<ContentBlock> Beside = new List<ContentBlock>();
        public readonly List<ContentBlock> Callouts = new List<ContentBlock>();
        public readonly List<ContentBlock> Notes = new List<ContentBlock>();
        public string ButtonLabel;
    }

    /// <summary>
    /// Adding the proxy to Telegram Desktop — the local deep link does the work:
    /// Telegram shows its own confirmation dialog over the formed <c>socks</c> link, which must
    /// match <see cref="TelegramProxyLink.IsAccepted"/>.
    /// </summary>
    internal static class TelegramLinkOpen
    {
        /// <summary>
        /// This path is read under HKEY_CLASSES_ROOT.
        /// </summary>
        private const string ClassesCommand = @"tg\shell\open\command";
        /// <summary>
        /// This is the per-user registration of the same command, read under HKEY_CURRENT_USER.
        /// </summary>
        private const string UserCommand = @"Software\Classes\tg\shell\open\command";

        /// <summary>
        /// Whether the desktop client is there, by Windows' own association for <c>tg:</c>
        /// naming an open command.
        /// </summary>
        public static bool IsTelegramDesktopInstalled()
        {
            return HasDefaultValue(Microsoft.Win32.Registry.ClassesRoot, ClassesCommand)
                || HasDefaultValue(Microsoft.Win32.Registry.CurrentUser, UserCommand);
        }

        private static bool HasDefaultValue(Microsoft.Win32.RegistryKey hive, string path)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(path))
                {
                    // GetValue(null) reads the key's default value. A value that is missing, empty
                    // or only whitespace means no handler.
                    string command = key == null ? null : key.GetValue(null) as string;
                    return !string.IsNullOrEmpty(command) && command.Trim().Length > 0;
                }
            }
            catch (Exception)
            {
                // A read failure, such as denied access, counts as not installed.
                return false;
            }
        }

        public static bool Open(string url)
        {
            // The link is checked before any process starts, so neither route ever receives an
            // unaccepted link.
            if (!TelegramProxyLink.IsAccepted(url))
            {
                // The full URL is never logged.
                AppLog.Write("tg_open_fail reason=bad_link");
                return false;
            }

            // Two routes: the shell resolves a `tg:` link through Windows' own
            // protocol handling; `rundll32` makes the same call directly when the first one fails.
            var attempts = new[]
            {
                new ProcessStartInfo { FileName = url, UseShellExecute = true },
                new ProcessStartInfo
                {
                    FileName = "rundll32.exe",
                    Arguments = "url.dll,FileProtocolHandler " + url,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            for (int i = 0; i < attempts.Length; i++)
            {
                try
                {
                    // A successful start only means no exception was thrown. Process.Start may
                    // return null when the shell reuses a process, and using accepts null.
                    using (Process.Start(attempts[i])) { }
                    if (i > 0)
                    {
                        // Only a fallback route is logged on success.
                        AppLog.Write("tg_open_shell attempt=" + (i + 1));
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    AppLog.Write("tg_open_fail attempt=" + (i + 1) + " " + ex.GetType().Name);
                }
            }
            return false;
        }
    }

    internal sealed class TelegramPresence
    {
        public readonly TelegramPresenceSource Source;

        private TelegramPresence(TelegramPresenceSource source)
        {
            Source = source;
        }

        public bool Installed => Source != TelegramPresenceSource.None;

        /// <summary>The live sources — tests pass their own, the app passes the real ones.</summary>
        public static TelegramPresence Detect()
        {
            return Detect(
                TelegramLinkOpen.IsTelegramDesktopInstalled,
                ReadStorePackageNames);
        }

        internal static TelegramPresence Detect(
            Func<bool> classic,
            Func<IEnumerable<string>> storePackages)
        {
            // The classic association is checked first, so a machine with both reports Classic.
            if (Safe(classic))
            {
                return new TelegramPresence(TelegramPresenceSource.Classic);
            }
            // Safe turns a failed read into null, and a null list reports no package.
            if (HasStorePackage(Safe(storePackages)))
            {
                return new TelegramPresence(TelegramPresenceSource.Store);
            }
            // Absent is a single shared instance.
            return Absent;
        }

        /// <summary>
        /// The launcher's answer in the browser preview: no registry there.
        /// </summary>
        internal static TelegramPresence ForPreview()
        {
            return new TelegramPresence(TelegramPresenceSource.Classic);
        }

        /// <summary>
        /// The AppModel repository holds one subkey per installed package, named after the
        /// package's identity — so a match is by prefix.
        /// </summary>
        internal static bool IsStorePackageName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (string prefix in StorePackagePrefixes)
            {
                // Prefixes are compared case-insensitively, because package names continue past
                // them.
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool HasStorePackage(IEnumerable<string> names)
        {
            if (names == null) return false;
            foreach (string name in names)
            {
                if (IsStorePackageName(name)) return true;
            }
            return false;
        }

        /// <summary>
        /// Read under HKCU alone.
        /// </summary>
        internal const string StorePackagesKey =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion"
            + @"\AppModel\Repository\Packages";

        private static IEnumerable<string> ReadStorePackageNames()
        {
            using (Microsoft.Win32.RegistryKey key =
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StorePackagesKey))
            {
                // GetSubKeyNames returns an array, so the names outlive the disposed key. A
                // missing key gives an empty list.
                return key == null ? new string[0] : key.GetSubKeyNames();
            }
        }

        /// <summary>
        /// The verdict's log word: the late lines identify the source, not just the
        /// flip, and `none` is a word of its own rather than a missing field.
        /// </summary>
        internal static string SourceWord(TelegramPresenceSource source)
        {
            switch (source)
            {
                case TelegramPresenceSource.Classic: return "classic";
                case TelegramPresenceSource.Store: return "store";
                default: return "none";
            }
        }

        /// <summary>The inverse, for the late-line transition — an unknown word stays unknown.</summary>
        internal static TelegramPresence FromRemembered(string word)
        {
            switch (word)
            {
                case "classic": return new TelegramPresence(TelegramPresenceSource.Classic);
                case "store": return new TelegramPresence(TelegramPresenceSource.Store);
                case "none": return Absent;
                // Null means the remembered word is unknown, which is not the same as Absent
                // ("none").
                default: return null;
            }
        }

        /// <summary>The shape of the startup record and the late event.</summary>
        public static string LogLine(TelegramPresence presence, bool late)
        {
            // A null presence logs as not installed.
            string words = presence != null && presence.Installed
                ? "tg_installed=1 src=" + SourceWord(presence.Source)
                : "tg_installed=0";
            return late ? words + " late=1" : words;
        }

        private static bool Safe(Func<bool> source)
        {
            // A missing source or a throwing source counts as not installed.
            try { return source != null && source(); }
            catch (Exception) { return false; }
        }

        private static IEnumerable<string> Safe(Func<IEnumerable<string>> source)
        {
            try { return source == null ? null : source(); }
            catch (Exception) { return null; }
        }

        internal static readonly string[] StorePackagePrefixes =
        {
            "TelegramMessengerLLP.TelegramDesktop",
            "38833FF26BA1D.Unigram",
        };

        internal static readonly TelegramPresence Absent =
            new TelegramPresence(TelegramPresenceSource.None);
    }

    /// <summary>Fired when a server document's button is pressed.</summary>
    public sealed class ServerDocActionEventArgs : EventArgs
    {
        public ServerDocActionEventArgs(ContentBlock block) { Block = block; }

        public ContentBlock Block { get; private set; }
    }
}
