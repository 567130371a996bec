using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>
    /// Native window for a server content slot — "Второе устройство" (slot
    /// <c>device2</c>) and "Наш сайт" (slot <c>site</c>). A missing or untitled server
    /// document falls back to the bundled title. What is rendered is one
    /// <see cref="ContentDoc"/> from the store, refreshed when the container reports new
    /// content.
    ///
    /// <para>
    /// Buttons carry an action and nothing else: every press is handed to the container
    /// through <see cref="ActionRequested"/>. Under a button that carries a link, the host
    /// it leads to is shown in a grey line.
    /// </para>
    /// </summary>
    public sealed class ServerDocForm : Form
    {
        /// <summary>
        /// Layout sizes are 96-DPI design pixels; S() scales them once the handle exists.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        // Taller content is scrolled with the mouse wheel.
        private const int MaxWindowHeight = 672;
        // Buttons beyond this count are not drawn.
        internal const int MaxButtons = 4;
        private const int HostLineHeight = 16;

        private readonly Content.ContentStore _store;
        private readonly string _slot;
        private readonly bool _preview;
        private ContentDoc _doc;
        private ScrollHost _scroll;
        private Card _card;
        private ContentView _view;
        private readonly List<FlatButton> _buttons = new List<FlatButton>();
        private readonly List<Label> _hosts = new List<Label>();
        private readonly List<ContentBlock> _buttonBlocks = new List<ContentBlock>();
        private Label _resultLine;

        /// <summary>
        /// Raised for a pressed button, whatever its action. The container routes it.
        /// Not raised in a preview window.
        /// </summary>
        public event EventHandler<ServerDocActionEventArgs> ActionRequested;

        /// <summary>
        /// The public route never builds a preview, so its presses always reach ActionRequested.
        /// </summary>
        public ServerDocForm(Content.ContentStore store, string slot)
            : this(store, slot, false) { }

        private ServerDocForm(Content.ContentStore store, string slot, bool preview)
        {
            _store = store;
            // A null slot becomes empty. Any slot other than exactly "site" falls back to the
            // device2 title.
            _slot = slot ?? string.Empty;
            _preview = preview;
            // Read before Build, which titles the window from it.
            _doc = CurrentDoc();
            Build();
            // Same DPI route as every other Cydatra window: designed at 96 DPI, scaled here.
            Dpi.ApplyDesignScale(this);
        }

        public string Slot
        {
            get { return _slot; }
        }

        // Read back from the built controls rather than stored in a second list, so a test
        // reads exactly what ended up inside the window.
        internal List<string> ButtonLabels
        {
            get
            {
                List<string> labels = new List<string>();
                foreach (FlatButton b in _buttons)
                {
                    labels.Add(b.Text);
                }
                return labels;
            }
        }

        internal List<string> HostLines
        {
            get
            {
                List<string> lines = new List<string>();
                foreach (Label l in _hosts)
                {
                    lines.Add(l.Text);
                }
                return lines;
            }
        }

        internal string StatusText
        {
            get { return _resultLine == null ? string.Empty : _resultLine.Text; }
        }

        /// <summary>Press button <paramref name="index"/> exactly as a click would.</summary>
        internal void PressButton(int index)
        {
            // An out-of-range index is ignored rather than thrown.
            if (index >= 0 && index < _buttonBlocks.Count)
            {
                OnButtonClick(_buttonBlocks[index]);
            }
        }

        /// <summary>
        /// A window over a canned document and no network — what a test builds instead of
        /// a <see cref="ContentStore"/> that has been fetched.
        /// </summary>
        internal static ServerDocForm CreateForTest(string slot, string body)
        {
            ContentStore store = new ContentStore(null, false);
            store.Apply(body, null);
            // Built as a preview, so presses never raise ActionRequested.
            ServerDocForm form = new ServerDocForm(store, slot, true);
            // Fills buttons and host lines now. Otherwise they appear only in OnLoad, which runs
            // when the window is shown.
            form.RefreshAll();
            return form;
        }

        /// <summary>
        /// A preview window over the bundled sample document for the slot, applied through
        /// the same <see cref="ContentStore.Apply"/> path a real response takes. A
        /// <paramref name="demo"/> of "copied" also shows the copied-link note.
        /// </summary>
        internal static ServerDocForm CreateForPreview(string slot, string demo)
        {
            ContentStore store = new ContentStore(null, false);
            store.Apply(PreviewEnvelopeJson(slot), null);
            ServerDocForm form = new ServerDocForm(store, slot, true);
            form.ActionRequested += (sender, e) => { };
            // Trimmed and case-insensitive; null or any other value shows no note.
            if ((demo ?? string.Empty).Trim().ToLowerInvariant() == "copied")
            {
                // Set before RefreshAll, whose layout then places the note below the buttons.
                form.ShowResult(
                    "Браузер не открылся. Ссылка скопирована — вставьте её в адресную строку браузера.",
                    Brand.Warn);
            }
            form.RefreshAll();
            return form;
        }

        // An envelope holding the sample document for one slot.
        internal static string PreviewEnvelopeJson(string slot)
        {
            // Only the exact ordinal "site" gets the site sample; every other slot gets device2.
            string doc = string.Equals(slot, "site", StringComparison.Ordinal)
                ? PreviewSiteDocJson
                : PreviewDevice2DocJson;
            return "{\"rev\":11,\"ttlS\":900,\"feed\":[],\"docs\":{" + doc + "}}";
        }

        // Adds both sample documents to an envelope's docs, or builds an envelope holding
        // just them when the input has no docs object.
        internal static string WithPreviewDocs(string envelopeJson)
        {
            // Found by text search, not by parsing, so only this exact spacing matches. Null
            // input, or input without it, gets a fresh envelope.
            int at = envelopeJson == null ? -1 : envelopeJson.IndexOf("\"docs\":{", StringComparison.Ordinal);
            string docs = PreviewDocsJson;
            if (at < 0)
            {
                return "{\"rev\":11,\"ttlS\":900,\"feed\":[],\"docs\":{" + docs + "}}";
            }
            // The samples go first inside the docs object, ahead of the envelope's own entries.
            return envelopeJson.Substring(0, at + "\"docs\":{".Length) + docs + "," +
                   envelopeJson.Substring(at + "\"docs\":{".Length);
        }

        // The sample documents, written out once so PreviewEnvelopeJson and WithPreviewDocs
        // cannot drift apart.
        internal const string PreviewDevice2DocJson =
            "\"device2\":{\"id\":\"d:4\",\"ver\":1,\"kind\":\"system\",\"muteable\":false," +
            "\"title\":\"Второе устройство\",\"blocks\":[" +
            "{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Одна подписка Cydatra работает на нескольких устройствах сразу — на втором компьютере, телефоне или телевизоре.\"}," +
            "{\"id\":\"pc\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Второй компьютер: установите Cydatra с сайта, откройте «Уже покупали? Войти» и войдите тем же e-mail — подписка подтянется сама.\"}," +
            "{\"id\":\"phone\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Телефон или телевизор: на вкладке «Установить на телефон» есть QR-код и пошаговая инструкция.\"}," +
            "{\"id\":\"limit\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Сколько устройств входит в тариф и какие сейчас подключены — в разделе «Профиль». Лишнее устройство можно отвязать там же.\"}," +
            "{\"id\":\"to_phone\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Установить на телефон или ТВ\",\"action\":\"open_phone\"}," +
            "{\"id\":\"to_profile\",\"kind\":\"button\",\"style\":\"secondary\",\"label\":\"Мои устройства\",\"action\":\"open_profile\"}]}";
        internal const string PreviewSiteDocJson =
            "\"site\":{\"id\":\"d:5\",\"ver\":1,\"kind\":\"system\",\"muteable\":false," +
            "\"title\":\"Наш сайт\",\"blocks\":[" +
            "{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"На сайте — тарифы, ответы на частые вопросы и новости Cydatra.\"}," +
            "{\"id\":\"go\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Открыть cydatra.example\",\"action\":\"open_url\",\"url\":\"https://cydatra.example/?from=app\"}]}";
        internal const string PreviewDocsJson = PreviewDevice2DocJson + "," + PreviewSiteDocJson;

        private ContentDoc CurrentDoc()
        {
            return _store == null ? null : _store.Doc(_slot);
        }

        /// <summary>
        /// A null doc, null blocks and zero blocks all count as no content.
        /// </summary>
        public static bool HasContent(ContentDoc doc)
        {
            return doc != null && doc.Blocks != null && doc.Blocks.Count > 0;
        }

        public static string FallbackTitle(string slot)
        {
            return string.Equals(slot, "site", StringComparison.Ordinal) ? SiteTitle : Device2Title;
        }

        public static string TitleOf(string slot, ContentDoc doc)
        {
            string t = doc == null ? null : doc.Title;
            // A whitespace-only title falls back like a missing one; any other title is trimmed.
            return string.IsNullOrEmpty(t) || t.Trim().Length == 0 ? FallbackTitle(slot) : t.Trim();
        }

        /// <summary>
        /// A lead block with text wins even when a text block came before it. Otherwise the first
        /// text block is used, otherwise empty. Whitespace-only text passes the emptiness check, so
        /// it yields "" after trimming.
        /// </summary>
        public static string HintOf(ContentDoc doc)
        {
            if (doc == null || doc.Blocks == null)
            {
                return string.Empty;
            }
            string first = null;
            foreach (ContentBlock b in doc.Blocks)
            {
                if (b == null || string.IsNullOrEmpty(b.Text))
                {
                    continue;
                }
                if (b.Kind == ContentBlockKind.Lead)
                {
                    return b.Text.Trim();
                }
                if (first == null && b.Kind == ContentBlockKind.Text)
                {
                    first = b.Text.Trim();
                }
            }
            return first ?? string.Empty;
        }

        /// <summary>Every block but the buttons.</summary>
        public static List<ContentBlock> VisibleBlocks(ContentDoc doc)
        {
            List<ContentBlock> notes = new List<ContentBlock>();
            if (doc == null || doc.Blocks == null)
            {
                return notes;
            }
            foreach (ContentBlock b in doc.Blocks)
            {
                if (b != null && b.Kind != ContentBlockKind.Button)
                {
                    notes.Add(b);
                }
            }
            return notes;
        }

        /// <summary>The buttons, in document order, at most <see cref="MaxButtons"/>.</summary>
        public static List<ContentBlock> ButtonBlocks(ContentDoc doc)
        {
            List<ContentBlock> buttons = new List<ContentBlock>();
            if (doc == null || doc.Blocks == null)
            {
                return buttons;
            }
            foreach (ContentBlock b in doc.Blocks)
            {
                // Buttons past the fourth are skipped while the loop goes on. Null entries do not
                // count toward the limit.
                if (b != null && b.Kind == ContentBlockKind.Button && buttons.Count < MaxButtons)
                {
                    buttons.Add(b);
                }
            }
            return buttons;
        }

        /// <summary>
        /// The single <c>open_url</c> button a link-only document defines, or null.
        /// </summary>
        public static ContentBlock SingleOpenUrlButton(ContentDoc doc)
        {
            // Exactly one block is required: a link button next to any other block, even a lead,
            // gives null. The action match is ordinal and case-sensitive.
            if (doc == null || doc.Blocks == null || doc.Blocks.Count != 1)
            {
                return null;
            }
            ContentBlock only = doc.Blocks[0];
            if (only == null || only.Kind != ContentBlockKind.Button
                || !string.Equals(only.Action, "open_url", StringComparison.Ordinal)
                || string.IsNullOrEmpty(only.Url))
            {
                return null;
            }
            return only;
        }

        /// <summary>
        /// Empty when there is no URL or ContentUrl.HostOf yields nothing. A host "h" gives
        /// "Откроется h".
        /// </summary>
        public static string HostLine(ContentBlock block)
        {
            if (block == null || string.IsNullOrEmpty(block.Url))
            {
                return string.Empty;
            }
            string host = ContentUrl.HostOf(block.Url);
            return string.IsNullOrEmpty(host) ? string.Empty : string.Format(OpensHostFormat, host);
        }

        // The grey line naming the host under a button that carries a link. The button's
        // own label stays as the server wrote it.
        internal const string OpensHostFormat = "Откроется {0}";

        private void Build()
        {
            string title = TitleOf(_slot, _doc);
            Text = "Cydatra — " + title;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            KeyPreview = true;
            // Starting height only; LayoutContent sets the real one.
            ClientSize = new Size(S(WindowWidth), S(360));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            TitleBar titleBar = new TitleBar { Text = title, ShowMinimize = false };
            titleBar.CloseRequested += (sender, e) => Close();
            Controls.Add(titleBar);

            _card = new Card { Name = "docCard", Location = new Point(Pad, Pad), Width = CardWidth() };
            _scroll.Content.Controls.Add(_card);

            _view = new ContentView
            {
                Location = new Point(CardInset, CardInset),
                Width = InnerWidth(),
                BackColor = Color.White,
            };
            _card.Controls.Add(_view);

            _resultLine = Caption(string.Empty, new Rectangle(CardInset, 0, InnerWidth(), 18),
                Brand.FontSmall, Brand.TextMuted, ContentAlignment.TopLeft);
            _card.Controls.Add(_resultLine);
        }

        /// <summary>
        /// 600 − 2×16 = 568. InnerWidth is then 568 − 2×22 = 524.
        /// </summary>
        private static int CardWidth()
        {
            return WindowWidth - Pad * 2;
        }

        private static int InnerWidth()
        {
            return CardWidth() - CardInset * 2;
        }

        private void RefreshAll()
        {
            // Guards calls made before Build has created the view.
            if (_view == null)
            {
                return;
            }
            _view.SetBlocks(VisibleBlocks(_doc));
            BuildButtons(ButtonBlocks(_doc));
            LayoutContent();
        }

        private void BuildButtons(List<ContentBlock> blocks)
        {
            // Old buttons and host lines are removed and disposed first, so repeated refreshes
            // neither stack controls nor keep their handles.
            foreach (FlatButton old in _buttons)
            {
                _card.Controls.Remove(old);
                old.Dispose();
            }
            foreach (Label host in _hosts)
            {
                _card.Controls.Remove(host);
                host.Dispose();
            }
            _buttons.Clear();
            _hosts.Clear();
            _buttonBlocks.Clear();

            foreach (ContentBlock block in blocks)
            {
                ContentBlock captured = block;
                FlatButton button = new FlatButton
                {
                    Kind = string.Equals(block.Style, "primary", StringComparison.Ordinal)
                        ? FlatButtonKind.Primary : FlatButtonKind.Secondary,
                    Text = block.Label,
                    Width = S(InnerWidth()),
                    Height = S(38),
                    BackColor = Color.White,
                };
                button.Click += (sender, e) => OnButtonClick(captured);
                _card.Controls.Add(button);
                _buttons.Add(button);
                // _buttons, _buttonBlocks and _hosts stay index-aligned. PressButton and
                // LayoutContent read the same index across them.
                _buttonBlocks.Add(block);

                // The grey host line under every button; empty when the button has no link.
                Label host = Caption(HostLine(block),
                    new Rectangle(S(CardInset), 0, S(InnerWidth()), S(16)),
                    Brand.FontCaption, Brand.TextSubtle, ContentAlignment.MiddleLeft);
                _card.Controls.Add(host);
                _hosts.Add(host);
            }
        }

        private void OnButtonClick(ContentBlock block)
        {
            if (block == null)
            {
                return;
            }
            // In a preview, presses of any other action do nothing at all.
            if (_preview)
            {
                // A preview opens nothing; an open_url press shows a note instead.
                if (string.Equals(block.Action, "open_url", StringComparison.Ordinal))
                {
                    ShowResult(PreviewNoBrowserText, Brand.TextMuted);
                }
                return;
            }
            // Copied to a local so an unsubscribe between the check and the call cannot null it.
            EventHandler<ServerDocActionEventArgs> handler = ActionRequested;
            if (handler != null)
            {
                handler(this, new ServerDocActionEventArgs(block));
            }
        }

        // The preview's note for a click on a link button: the press is real, the
        // landing is not.
        internal const string PreviewNoBrowserText =
            "Предпросмотр интерфейса: браузер не открываем.";

        internal const string Device2Title = "Второе устройство";
        internal const string SiteTitle = "Наш сайт";
        internal const string BlockedLinkText = "Ссылка не открыта: адрес не из нашего списка.";

        /// <summary>The line under the buttons (a result note, a failure).</summary>
        public void ShowResult(string text, Color color)
        {
            if (_resultLine == null)
            {
                return;
            }
            _resultLine.ForeColor = color;
            _resultLine.Text = text == null ? string.Empty : text;
            LayoutContent();
        }

        private int S(int value)
        {
            // Before the handle exists, values pass through unscaled.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Example at 96 DPI: view measured 100 and one button with a host line. y = 22+100 = 122,
        /// +12 = 134, +38 = 172, +4+16 = 192. The card is 214 high, the content 16+214+16 = 246,
        /// and the total 44+246+2 = 292, below the 672 cap.
        /// </summary>
        private void LayoutContent()
        {
            int inner = S(InnerWidth());
            _view.Width = inner;
            int measured = _view.Measure(inner);
            _view.Height = measured;

            int y = S(CardInset) + measured;
            for (int i = 0; i < _buttons.Count; i++)
            {
                // 12 above the first button, 8 between buttons.
                y += i == 0 ? S(12) : S(8);
                _buttons[i].SetBounds(S(CardInset), y, inner, S(38));
                y += S(38);
                Label host = _hosts[i];
                bool has = host.Text.Length > 0;
                host.Visible = has;
                if (has)
                {
                    host.SetBounds(S(CardInset), y + S(4), inner, S(HostLineHeight));
                    y += S(4) + S(HostLineHeight);
                }
            }
            bool hasResult = _resultLine.Text.Length > 0;
            _resultLine.Visible = hasResult;
            if (hasResult)
            {
                // At least 18 high; grows to the wrapped height of a longer note.
                int resultHeight = Math.Max(S(18),
                    ContentView.MeasureTextFor(this, _resultLine.Text, Brand.FontSmall, inner));
                _resultLine.SetBounds(S(CardInset), y + S(8), inner, resultHeight);
                y += S(8) + resultHeight;
            }

            _card.Height = y + S(CardInset);
            int contentHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentHeight);
            // The title bar height is added scaled too, or the client area comes out short
            // of the card it is meant to show.
            int total = S(44) + contentHeight + Padding.Vertical;
            // Capped at MaxWindowHeight; the rest is reached by scrolling.
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, total));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshAll();
        }

        /// <summary>Called by the container when the content store has been refreshed.</summary>
        public void ContentUpdated()
        {
            // Ignored before the handle exists or after disposal; OnLoad's refresh covers the
            // first show.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            ContentDoc fresh = CurrentDoc();
            // A null doc from the store keeps the previous one on screen instead of blanking it.
            if (fresh != null)
            {
                _doc = fresh;
            }
            RefreshAll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel is consumed only when the cursor is over the scroll host and it actually
            // scrolled.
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
                // Stops the focused control from also receiving Escape; KeyPreview lets the form
                // see it first.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline is drawn only when this is a top-level window.
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                // Width−1 and Height−1 keep the 1-pixel pen inside the client area.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        private static Label Caption(string text, Rectangle bounds, Font font,
            Color fore, ContentAlignment align)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = Color.White,
                TextAlign = align,
                UseMnemonic = false,
            };
        }
    }
}
