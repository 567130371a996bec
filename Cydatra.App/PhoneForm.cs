/*
 * A borderless dialog that shows one of two cards, chosen at construction. For Android it shows a
 * card of fixed local blocks and a QR code. Otherwise it shows a card built from the "phone"
 * content document (or a local fallback) with up to four action buttons, and below it an
 * access-key card that copies the account's SubUrl. Build creates the controls once. RefreshAll
 * refills the document-driven parts and the key state, then LayoutContent stacks the cards, the
 * note and the help link and resizes the window. RefreshAll runs on load, when Account is set and
 * from ContentUpdated once a handle exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>Окно добавления телефона: без вкладок и меню, каркас общий с остальными окнами
    /// (заголовок с «×»). Для Android — карточка с шагами и QR-кодом, для iPhone — инструкция и ключ доступа.</summary>
    public sealed class PhoneForm : Form
    {
        /// <summary>
        /// Fixed for the form's lifetime; Build creates only the card that matches it.
        /// </summary>
        public enum PhonePart { Android, Iphone }

        internal const string HelpLink = "Не получилось — напишите в поддержку";
        private readonly ContentStore _store;
        private readonly bool _preview;
        private readonly PhonePart _part;
        /// <summary>
        /// May be null; RefreshKey and CopyKey then treat it as having no key and a device limit of
        /// 0.
        /// </summary>
        private AccountState _account;
        private ScrollHost _scroll;
        /// <summary>
        /// The Android fields stay null for the iPhone part and the doc and key fields stay null
        /// for Android; RefreshAll, RefreshKey and LayoutContent use these null checks to know
        /// which card exists.
        /// </summary>
        private Card _androidCard;
        private ContentView _androidView;
        private QrView _androidQr;
        private Card _docCard;
        private ContentView _docView;
        private Card _keyCard;
        private Label _keyWarning;
        private Label _slotsLine;
        private FlatButton _copyButton;
        /// <summary>
        /// Exists only with the key card; ShowResult does nothing while it is null.
        /// </summary>
        private Label _resultLine;
        private Label _note;
        private TextLink _help;

        public event EventHandler PlansRequested;
        public event EventHandler SupportRequested;
        public event EventHandler ProfileRequested;

        /// <summary>
        /// Design-unit sizes; layout code passes most of them through S before use.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int MaxWindowHeight = 672;

        internal const string NoSignalNote = "Если мобильный интернет глушат совсем и сеть не работает, VPN не поможет: ему нужна хоть какая-то работающая связь.";

        private const string AccessKeyHeading = "Ключ доступа";
        private const string KeyWarning = "Ключ — как пароль: он только для ваших устройств. Чужое устройство займёт ваше место";
        private const string KeyNotReady = "Ключ появится после первого подключения.";
        private const string CopyKeyButton = "Скопировать ключ";

        /// <summary>
        /// The public path always builds a live window, never the preview mock-up.
        /// </summary>
        public PhoneForm(ContentStore store, AccountState account, PhonePart part) : this(store, account, part, false) { }

        #region Предпросмотр

        /// <summary>
        /// Parallel lists: host caption i belongs to button i. BuildActionButtons fills them in
        /// step, and LayoutContent indexes both with the same i.
        /// </summary>
        private readonly List<FlatButton> _actionButtons = new List<FlatButton>();
        private readonly List<Label> _actionHosts = new List<Label>();

        /// <summary>Не живое окно — макет для предпросмотра:
        /// server — документ как с сервера вместо локальной копии
        /// iphone — карточка iPhone вместо Android</summary>
        internal static PhoneForm CreateForPreview(string demo)
        {
            // Lower-cased and matched as substrings, so one string such as "server iphone" turns
            // on both options and null means neither.
            string key = (demo ?? string.Empty).Trim().ToLowerInvariant();
            ContentStore store = new ContentStore(null, false);
            bool server = key.IndexOf("server", StringComparison.Ordinal) >= 0;
            // With "server" the embedded JSON below is passed in; otherwise null is passed and the
            // store gets whatever WithPreviewDocs builds from that.
            store.Apply(ServerDocForm.WithPreviewDocs(server ? PreviewDocumentJson : null), null);
            PhonePart part = key.IndexOf("iphone", StringComparison.Ordinal) >= 0 ? PhonePart.Iphone : PhonePart.Android;
            // A demo account with a non-empty SubUrl, so the copy button is enabled, and
            // DeviceLimit 3, which feeds the slots line.
            PhoneForm form = new PhoneForm(store, new AccountState { Status = "trial", DaysLeft = 2,
                                                                     DeviceLimit = 3, SubUrl = "https://vpn-site.example/s/preview0000000000000000" },
                                           part, true);
            form.PlansRequested += delegate { };
            form.SupportRequested += delegate { };
            // Filled and laid out at once, so the mock-up has content and a size without ever
            // being shown.
            form.RefreshAll();
            return form;
        }

        /// <summary>
        /// One "phone" document with intro text, a title, four steps, an info callout and two
        /// buttons: one opens a URL and one carries the open_support action.
        /// </summary>
        private const string PreviewDocumentJson = @"{""rev"":41,""ttlS"":21600,""docs"":{""phone"":{""id"":""d:7"",""ver"":3,""title"":""VPN на телефон"",""blocks"":[{""kind"":""text"",""text"":""Для iPhone своего приложения у нас нет — телефон подключается через сторонний клиент VPN с поддержкой подписок. Ключ один на все ваши устройства.""},{""kind"":""title"",""level"":2,""text"":""Что сделать""},{""kind"":""steps"",""items"":[""Откройте страницу ниже и поставьте приложение, которое там указано"",""Нажмите ниже «Скопировать ключ» и перенесите его на телефон"",""В приложении добавьте подписку: вставьте ключ из буфера"",""Выберите сервер и включите подключение""]},{""kind"":""callout"",""tone"":""info"",""text"":""На телевизоре с Android буфера обмена может не быть — откройте эту страницу на телефоне и подключите его, а телевизор пустите через раздачу с телефона.""},{""kind"":""button"",""label"":""Какое приложение поставить"",""style"":""secondary"",""url"":""https://vpn-site.example/go/phone""},{""kind"":""button"",""label"":""Написать в поддержку"",""style"":""secondary"",""action"":""open_support""}]}},""feed"":[]}";

        #endregion

        /// <summary>
        /// Fields are assigned before Build because Build reads _part; design scaling is applied
        /// only after all controls exist.
        /// </summary>
        private PhoneForm(ContentStore store, AccountState account, PhonePart part, bool preview)
        {
            _store = store;
            _account = account;
            _part = part;
            _preview = preview;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>какая из двух карточек открылась (тесты не заводят живое окно).</summary>
        internal PhonePart Part { get { return _part; } }

        /// <summary>
        /// The setter refreshes right away, so a new account updates the key card and the layout;
        /// before a handle exists, S leaves sizes unscaled.
        /// </summary>
        public AccountState Account
        {
            get { return _account; }
            set { _account = value; RefreshAll(); }
        }

        #region Сборка

        /// <summary>
        /// Creates the controls with design sizes; most vertical positions here are placeholders
        /// that LayoutContent overwrites.
        /// </summary>
        private void Build()
        {
            Text = "Cydatra — Добавить устройство";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding leaves room for the frame OnPaint draws on the window edge.
            Padding = new Padding(1);
            // Lets the form see Escape in OnKeyDown even while a child control has focus.
            KeyPreview = true;
            ClientSize = new Size(S(WindowWidth), S(420));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            TitleBar bar = new TitleBar { Text = "Добавить устройство", ShowMinimize = false };
            bar.CloseRequested += delegate { Close(); };
            Controls.Add(bar);

            if (_part == PhonePart.Android)
            {
                BuildAndroidCard();
            }
            else
            {
                // Starts empty; RefreshAll sets its blocks, because the document can change while
                // the window is open.
                _docCard = new Card { Name = "docCard", Location = new Point(Pad, Pad), Width = CardWidth() };
                _scroll.Content.Controls.Add(_docCard);
                _docView = new ContentView { Location = new Point(CardInset, CardInset), Width = InnerWidth(),
                                             BackColor = System.Drawing.Color.White };
                _docCard.Controls.Add(_docView);
                BuildKeyCard();
            }

            _note = Caption(NoSignalNote, new Rectangle(Pad, 0, CardWidth(), 18),
                            Brand.FontSmall, Brand.TextMuted, ContentAlignment.TopLeft);
            _note.BackColor = Brand.Bg;
            _scroll.Content.Controls.Add(_note);

            _help = new TextLink { Name = "phoneHelp", Text = HelpLink };
            // Unlike the action buttons, the help link raises SupportRequested without closing the
            // window.
            _help.Click += delegate { Raise(SupportRequested); };
            _scroll.Content.Controls.Add(_help);
        }

        private void BuildAndroidCard()
        {
            _androidCard = new Card { Name = "androidCard", Location = new Point(Pad, Pad), Width = CardWidth() };
            _scroll.Content.Controls.Add(_androidCard);

            _androidView = new ContentView { Location = new Point(CardInset, CardInset), Width = InnerWidth(),
                                             BackColor = System.Drawing.Color.White };
            // Set once here because these blocks are local and fixed; RefreshAll never touches
            // _androidView.
            _androidView.SetBlocks(AndroidDoc().Blocks);
            _androidCard.Controls.Add(_androidView);

            // LayoutContent places the QR only when HasCode is true; otherwise the card ends after
            // the text.
            _androidQr = new QrView { BackColor = System.Drawing.Color.White, Data = "https://vpn-site.example/" };
            _androidCard.Controls.Add(_androidQr);
        }

        private void BuildKeyCard()
        {
            // Top 0 is a placeholder; LayoutContent puts this card under the doc card.
            _keyCard = new Card { Name = "keyCard", Location = new Point(Pad, 0), Width = CardWidth() };
            _scroll.Content.Controls.Add(_keyCard);

            _keyCard.Controls.Add(Heading(AccessKeyHeading, CardInset, CardInset, InnerWidth()));

            _keyWarning = Caption(KeyWarning, new Rectangle(CardInset, CardInset + 24, InnerWidth(), 34),
                                  Brand.FontSmall, Brand.TextMuted, ContentAlignment.TopLeft);
            _keyCard.Controls.Add(_keyWarning);

            // The button's Top is recalculated in LayoutContent; its left edge and 190×36 size
            // stay.
            _copyButton = new FlatButton { Kind = FlatButtonKind.Primary, Text = CopyKeyButton,
                                           Bounds = new Rectangle(CardInset, 86, 190, 36),
                                           BackColor = System.Drawing.Color.White };
            _copyButton.Click += delegate { CopyKey(); };
            _keyCard.Controls.Add(_copyButton);

            // Starts 200 units right of the card inset (the 190-wide button plus a 10 gap) and
            // takes the rest of the inner width.
            _slotsLine = Caption(string.Empty, new Rectangle(CardInset + 200, 86, InnerWidth() - 200, 36),
                                 Brand.FontSmall, Brand.TextMuted, ContentAlignment.MiddleLeft);
            _keyCard.Controls.Add(_slotsLine);

            // Starts empty, so LayoutContent hides it until ShowResult puts text in it.
            _resultLine = Caption(string.Empty, new Rectangle(CardInset, 130, InnerWidth(), 18),
                                  Brand.FontSmall, Brand.TextMuted, ContentAlignment.MiddleLeft);
            _keyCard.Controls.Add(_resultLine);
        }

        private static int CardWidth() { return 552; }
        /// <summary>
        /// 552 − 2×22 = 508 design units of usable width inside a card.
        /// </summary>
        private static int InnerWidth() { return CardWidth() - CardInset * 2; }

        private ContentDoc CurrentDoc()
        {
            // A null store or a store with no "phone" document both fall back to the local
            // document.
            ContentDoc doc = _store != null ? _store.Doc("phone") : null;
            return doc ?? FallbackDoc();
        }

        /// <summary>
        /// Has a single button block, a link, so the local version yields one action button with a
        /// host caption.
        /// </summary>
        public static ContentDoc FallbackDoc()
        {
            List<ContentBlock> blocks = new List<ContentBlock>();
            blocks.Add(new ContentBlock { Kind = ContentBlockKind.Text, Id = "local.intro",
                                           Text = "Для iPhone своего приложения у нас нет — телефон подключается через сторонний клиент VPN с поддержкой подписок. Ключ один на все ваши устройства." });
            blocks.Add(new ContentBlock { Kind = ContentBlockKind.Title, Id = "local.steps.title",
                                           Level = 2, Text = "Что сделать" });
            blocks.Add(new ContentBlock { Kind = ContentBlockKind.Steps, Id = "local.steps", Items = ContentTexts.Steps() });
            blocks.Add(new ContentBlock { Kind = ContentBlockKind.Button, Id = "local.link",
                                           Label = "Какое приложение поставить",
                                           Style = "secondary", Url = "https://vpn-site.example/go/phone" });
            return new ContentDoc { Id = "l:phone:0", Ver = 0,
                                     Title = "VPN на телефон", Blocks = blocks };
        }

        /// <summary>
        /// Builds a new document on each call from fixed text and ContentTexts.AndroidSteps.
        /// </summary>
        public static ContentDoc AndroidDoc()
        {
            return new ContentDoc
            {
                Id = "l:android:0", Ver = 0,
                Title = "Cydatra для Android",
                Blocks = new List<ContentBlock>
                {
                    new ContentBlock { Kind = ContentBlockKind.Title, Id = "local.android.title",
                                        Level = 2, Text = "Cydatra для Android" },
                    new ContentBlock { Kind = ContentBlockKind.Text, Id = "local.android.lead",
                                        Text = "Приложение скачивается с нашего сайта, магазин не нужен." },
                    new ContentBlock { Kind = ContentBlockKind.Steps, Id = "local.android.steps",
                                        Items = ContentTexts.AndroidSteps() },
                    new ContentBlock { Kind = ContentBlockKind.Title, Id = "local.android.site",
                                        Level = 1, Text = "vpn-site.example" }
                }
            };
        }

        #endregion

        #region Наполнение

        private void RefreshAll()
        {
            // _docView exists only for the iPhone part, so on Android this only relays out.
            if (_docView != null)
            {
                ContentDoc doc = CurrentDoc();
                _docView.SetBlocks(doc.Blocks);
                BuildActionButtons(doc);
                RefreshKey();
            }
            LayoutContent();
        }

        private void BuildActionButtons(ContentDoc doc)
        {
            // Old buttons and captions are removed and disposed first; without this each refresh
            // would stack duplicates on the card.
            foreach (FlatButton button in _actionButtons) { _docCard.Controls.Remove(button); button.Dispose(); }
            foreach (Label host in _actionHosts) { _docCard.Controls.Remove(host); host.Dispose(); }
            _actionButtons.Clear();
            _actionHosts.Clear();
            foreach (ContentBlock block in doc.Blocks)
            {
                // Only Button blocks count, and only the first four; later buttons are skipped
                // whatever their style.
                if (block.Kind != ContentBlockKind.Button || _actionButtons.Count >= 4) { continue; }
                // замыкать на foreach-переменную нельзя: по ней нажатие нашло бы последнюю кнопку, а не свою
                ContentBlock captured = block;
                FlatButton b = new FlatButton
                {
                    Kind = string.Equals(block.Style, "primary", StringComparison.Ordinal)
                               ? FlatButtonKind.Primary : FlatButtonKind.Secondary,
                    Text = block.Label, Width = S(InnerWidth()), Height = S(38),
                    BackColor = System.Drawing.Color.White
                };
                b.Click += delegate { OnActionClick(captured); };
                _docCard.Controls.Add(b);
                _actionButtons.Add(b);
                // An action-only block gets an empty caption, and so does a URL for which HostOf
                // returns null; LayoutContent hides empty captions.
                string host = string.IsNullOrEmpty(block.Url) ? null : ContentUrl.HostOf(block.Url);
                _actionHosts.Add(Caption(host == null ? string.Empty : ("Откроется " + host), new Rectangle(S(CardInset), 0, S(InnerWidth()), S(16)),
                                         Brand.FontCaption, Brand.TextSubtle, ContentAlignment.MiddleLeft));
                _docCard.Controls.Add(_actionHosts[_actionHosts.Count - 1]);
            }
        }

        private void OnActionClick(ContentBlock block)
        {
            // A URL takes precedence: a block that has both a URL and an Action only opens the
            // URL.
            if (!string.IsNullOrEmpty(block.Url))
            {
                OpenUrl(block.Url, block);
                return;
            }
            // The click is logged before the action runs; an unknown action is only logged and
            // does nothing else.
            Track("content_click", block);
            // Copying keeps the window open, while the three navigation actions raise their event
            // and then close it.
            if (block.Action == "copy_key") { CopyKey(); return; }
            if (block.Action == "open_plans") { Raise(PlansRequested); Close(); return; }
            if (block.Action == "open_support") { Raise(SupportRequested); Close(); return; }
            if (block.Action == "open_profile") { Raise(ProfileRequested); Close(); return; }
        }

        private void OpenUrl(string url, ContentBlock block)
        {
            // The allow-list check comes first; a refused link is logged under its own event type
            // and never reaches the browser.
            if (!ContentUrl.IsAllowed(url))
            {
                Track("content_link_blocked", block);
                ShowResult("Ссылка не открыта: адрес не из нашего списка.", Brand.Danger);
                return;
            }
            Track("content_click", block);
            // Preview mode logs the click like a live window but stops before anything opens.
            if (_preview)
            {
                ShowResult("Предпросмотр интерфейса: браузер не открываем.", Brand.TextMuted);
                return;
            }
            // An empty string means success; any other text is shown as a warning on the result
            // line.
            string failure = ContentLinkOpen.OpenOrCopy(url);
            if (failure.Length > 0) { ShowResult(failure, Brand.Warn); }
        }

        #region Подсказка

        private void Track(string type, ContentBlock block)
        {
            // Logs the block's Id, or "?" when no block is given.
            AppLog.Write(type + " slot=phone block=" + (block == null ? "?" : block.Id));
        }

        #endregion
        private void RefreshKey()
        {
            // Without a key card (the Android part) there is nothing to update.
            if (_keyCard == null) { return; }
            // A key counts as present only when the account exists and its SubUrl is non-empty;
            // otherwise the button is disabled and the warning shows the not-ready text.
            bool have = !string.IsNullOrEmpty(_account == null ? null : _account.SubUrl);
            _copyButton.Enabled = have;
            _keyWarning.Text = have ? KeyWarning : KeyNotReady;
            _slotsLine.Text = ContentTexts.SlotsLine(_account == null ? 0 : _account.DeviceLimit);
        }

        private void CopyKey()
        {
            string url = _account == null ? null : _account.SubUrl;
            // Checked again here because the copy_key action can call this even while the copy
            // button is disabled.
            if (string.IsNullOrEmpty(url)) { return; }
            try
            {
                Clipboard.SetText(url);
                ShowResult("Ключ скопирован", Brand.Success);
            }
            catch (Exception exc)
            {
                AppLog.Write("key_copy_fail " + exc.Message);
                ShowResult("Не удалось скопировать ключ", Brand.Danger);
            }
        }

        private void ShowResult(string text, Color color)
        {
            if (_resultLine == null) { return; }
            _resultLine.ForeColor = color;
            _resultLine.Text = text;
            // Relayout is needed because the result line's visibility and the key card's height
            // depend on whether it has text.
            LayoutContent();
        }

        #endregion

        #region Макет

        /// <summary>
        /// Before a handle exists the design value is returned unchanged; afterwards Dpi.Scale
        /// adjusts it for this window.
        /// </summary>
        private int S(int value) { return IsHandleCreated ? Cydatra.App.Ui.Dpi.Scale(this, value) : value; }

        /// <summary>
        /// Walks down with a running y, setting each existing card's height and top, then places
        /// the note and the help link under the last card.
        /// </summary>
        private void LayoutContent()
        {
            int width = S(InnerWidth());
            int pad = S(Pad);
            int y = pad;

            if (_androidCard != null)
            {
                _androidView.Width = width;
                int viewH = _androidView.Measure(width);
                _androidView.Height = viewH;
                // Card height is the top inset plus the measured text; with a QR code the card
                // extends to the QR's bottom, and the bottom inset is added last.
                int cardH = S(CardInset) + viewH;
                if (_androidQr != null && _androidQr.HasCode)
                {
                    // The QR side is 208 scaled units, or the inner width if that is smaller,
                    // centred horizontally inside the card.
                    int side = Math.Min(S(208), width);
                    _androidQr.SetBounds(S(CardInset) + (width - side) / 2, cardH + S(8), side, side);
                    cardH = _androidQr.Bottom;
                }
                cardH += S(CardInset);
                _androidCard.Height = cardH;
                _androidCard.Top = y;
                y += cardH + S(12);
            }
            if (_docCard != null)
            {
                _docView.Width = width;
                int viewH = _docView.Measure(width);
                _docView.Height = viewH;
                int cardH = S(CardInset) + viewH;
                for (int i = 0; i < _actionButtons.Count; i++)
                {
                    // 12 units before the first button and 10 between later ones. At 100% scale
                    // with 300-unit text and one URL button with a 16-high caption: 22+300=322,
                    // +12 → button at 334, +38=372, caption at 375, +3+16=391, +22 → card height
                    // 413.
                    cardH += i == 0 ? S(12) : S(10);
                    _actionButtons[i].Bounds = new Rectangle(S(CardInset), cardH, width, S(38));
                    cardH += S(38);
                    Label host = _actionHosts[i];
                    bool any = host.Text.Length > 0;
                    host.Visible = any;
                    if (any) { host.Top = cardH + S(3); cardH += S(3) + host.Height; }
                }
                cardH += S(CardInset);
                _docCard.Height = cardH;
                _docCard.Top = y;
                y += cardH + S(12);
            }
            if (_keyCard != null)
            {
                // The warning gets at least 18 units of height, more when its text wraps at the
                // inner width.
                int warningText = Math.Max(S(18), ContentView.MeasureTextFor(this, _keyWarning.Text, Brand.FontSmall, width));
                _keyWarning.Height = warningText;
                // The button row follows the heading (24), the warning and a 12 gap; with a
                // 34-unit warning at 100% that is 22+24+34+12 = 92.
                int parametersY = S(CardInset + 24) + warningText + S(12);
                _copyButton.Top = parametersY;
                _slotsLine.Top = parametersY;
                _slotsLine.Height = _copyButton.Height;
                parametersY += _copyButton.Height;
                bool hasResult = _resultLine.Text.Length > 0;
                _resultLine.Visible = hasResult;
                // The result line and its 10-unit gap take space only while there is result text.
                if (hasResult) { _resultLine.Top = parametersY + S(10); parametersY += S(10) + _resultLine.Height; }
                _keyCard.Height = parametersY + S(CardInset);
                _keyCard.Top = y;
                y += _keyCard.Height + S(12);
            }

            // The 6 and 12 offsets are not scaled; they pull the note slightly in from the card
            // edges.
            int noteLeft = S(Pad) + 6;
            int noteWidth = S(CardWidth()) - 12;
            int noteH = ContentView.MeasureTextFor(this, _note.Text, Brand.FontSmall, noteWidth);
            // Minus S(12) here and plus S(12) below cancel, so the note's top ends 6 units above
            // y, which is inside the gap after the last card.
            int noteTop = y - S(12) - 6;
            _note.SetBounds(noteLeft, noteTop + S(12), noteWidth, noteH);
            int helpTop = _note.Bottom + S(4);
            // The link is as wide as its text, but never wider than the note.
            _help.SetBounds(noteLeft, helpTop, Math.Min(noteWidth, Cydatra.App.Ui.Dpi.ToLayout(this, _help.PreferredTextWidth)), S(28));
            y = _help.Bottom + S(16);

            _scroll.SetContentHeight(y);

            // S(44) is added above the content, plus the padding on both sides; above
            // MaxWindowHeight the window stops growing and the scroll host scrolls the rest.
            int height = S(44) + y + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, height));
        }

        #endregion

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Refreshed again here because the handle now exists and S returns scaled sizes.
            RefreshAll();
        }

        /// <summary>событие после показа; до того дескрипторов нет, обновлять нечего.</summary>
        public void ContentUpdated()
        {
            // Calls that arrive before the handle is created or after disposal are ignored.
            if (IsDisposed || !IsHandleCreated) { return; }
            RefreshAll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel goes to the scroll host only when the cursor is over it and it actually
            // scrolled; otherwise the base handler gets the event.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) { return; }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Marks the key as handled so Escape goes no further before the window closes.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The frame is drawn only when the form is a top-level window.
            if (!TopLevel) { return; }
            // A one-pixel frame in the border colour blended 35% with the faint text colour.
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
            { e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); }
        }

        private void Raise(EventHandler handler)
        {
            // Does nothing when the event has no subscribers.
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        private static Label Heading(string text, int x, int y, int width)
        {
            // Fixed 20-unit height, centred vertically, in the heading font.
            return Caption(text, new Rectangle(x, y, width, 20), Brand.FontHeading, Brand.Text, ContentAlignment.MiddleLeft);
        }

        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, ContentAlignment align)
        {
            // AutoSize is off so the given bounds hold until LayoutContent changes them;
            // UseMnemonic is off so "&" shows as text; the white background matches the cards, and
            // the note sets its own background afterwards.
            return new Label { Text = text, AutoSize = false, Bounds = bounds, Font = font, ForeColor = fore,
                               BackColor = System.Drawing.Color.White, TextAlign = align, UseMnemonic = false };
        }
    }
}
