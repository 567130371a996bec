/*
 * Shows the install instructions for one device, either a TV or a second computer, in a borderless
 * dialog. For a TV, the form shows an in-development notice plus a separate waiting banner on a
 * rounded pale box. For a second computer, it shows a lead line, three fixed steps, a "Подробнее"
 * button and a support link below the card. The button is visible only when the store holds
 * device2 content. When an email is required, a card with a profile button sits above all of this.
 * The constructor builds the controls once. LayoutContent positions them top to bottom with a
 * running y offset on load and on ContentUpdated, and the owner hears about actions through three
 * events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using static Cydatra.App.Ui.LineIcons;

namespace Cydatra.App
{
    // One device's instruction on its own screen.
    public sealed class InstallPartForm : Form
    {
        /// <summary>
        /// Selects which branch Build takes; the controls for the other branch stay null.
        /// </summary>
        public enum Part { Tv, SecondPc }

        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        /// <summary>
        /// The window-height cap is compared directly against the computed height.
        /// </summary>
        private const int MaxWindowHeight = 672;

        // ТВ is shown but cannot be used yet: the text says the
        // instructions are still being written and that an update will
        // bring them.
        internal const string TvTitle = "Телевизор";
        internal const string TvWip = "Установка на ТВ пока в разработке";
        internal const string TvWipSub = "Инструкция появится в этом разделе";
        internal const string TvWaitTitle = "Приложение ждёт обновление";
        internal const string TvWaitSub =
            "Установка на ТВ приедет сюда с обновлением — приложение " +
            "предложит его само, искать ничего не нужно.";

        // "Второй компьютер" — empty acceptance, then it takes what the
        // server sends under device2.
        internal const string PcTitle = "Второй компьютер";
        internal const string PcLead =
            "Подписка одна на все устройства — на втором компьютере достаточно войти.";
        internal const string PcStepSite =
            "Откройте на нём cydatra.example и скачайте Cydatra";
        internal const string PcStepSignIn =
            "Установите её и нажмите «Уже покупали? Войти»";
        internal const string PcStepDone =
            "Войдите по своей почте — подписка подтянется сама";
        // No email, no entry into this section: a dead link behind a
        // normal screen was the reported fault.
        internal const string PcNeedEmail =
            "Войти на втором компьютере можно по почте — сначала привяжите её в Профиле";
        internal const string PcNeedEmailAction = "Открыть Профиль →";
        internal const string PcMore = "Подробнее";
        internal const string HelpLink = "Не получилось — напишите в поддержку";

        private readonly Part _part;
        private readonly ContentStore _store;
        /// <summary>
        /// True only for a second computer whose caller asked for an email; it decides whether the
        /// email card exists.
        /// </summary>
        private readonly bool _needsEmail;

        private ScrollHost _scroll;
        private Card _emailCard;
        private BadgeRow _emailRow;
        private FlatButton _emailButton;
        private Card _card;
        private Label _heading;
        private BadgeRow _leadRow;
        private ContentView _steps;
        private FlatButton _moreButton;
        private BadgeRow _waitRow;
        private TextLink _help;
        /// <summary>
        /// Set during layout to the rounded area behind the waiting banner; PaintWaitBox draws
        /// nothing while it is empty.
        /// </summary>
        private Rectangle _waitBox;

        /// <summary>
        /// Each event is raised through Raise with this form as the sender.
        /// </summary>
        public event EventHandler ProfileRequested;
        public event EventHandler SecondDeviceRequested;
        public event EventHandler SupportRequested;

        public InstallPartForm(Part part, ContentStore store, bool needsEmail)
        {
            _part = part;
            _store = store;
            // Only the second computer needs an email of its own:
            // on ТВ and on the first computer the purchase follows the account.
            _needsEmail = needsEmail && part == Part.SecondPc;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        internal static InstallPartForm CreateForPreview(string demo)
        {
            // The demo key is trimmed and lowercased; a null key becomes empty. "tv…" selects
            // Part.Tv and anything else selects SecondPc. A key ending in "email" passes
            // needsEmail, for example "pc-email"; the constructor then drops that flag for a TV.
            string key = (demo ?? string.Empty).Trim().ToLowerInvariant();
            var store = new ContentStore(null, false);
            store.Apply(ServerDocForm.WithPreviewDocs(null), null);
            var part = key.StartsWith("tv", StringComparison.Ordinal) ? Part.Tv : Part.SecondPc;
            var form = new InstallPartForm(part, store, key.EndsWith("email", StringComparison.Ordinal));
            form.ProfileRequested += (_, __) => { };
            form.SecondDeviceRequested += (_, __) => { };
            form.SupportRequested += (_, __) => { };
            return form;
        }

        internal Part ShownPart { get { return _part; } }
        // Shown only when the server actually sent something under device2
        // ("Подробнее" on a screen with nothing to open was a dead end).
        internal bool MoreShown { get { return _part == Part.SecondPc && HasSecondDeviceDoc(); } }
        internal bool NeedEmailShown { get { return _needsEmail; } }

        // The fixed steps of the empty device2 acceptance.
        internal static List<string> PcSteps()
        {
            return new List<string> { PcStepSite, PcStepSignIn, PcStepDone };
        }

        private bool HasSecondDeviceDoc()
        {
            // With no store, null is passed to HasContent.
            return ServerDocForm.HasContent(_store == null ? null : _store.Doc("device2"));
        }

        internal void PressMore()
        {
            // Checked against the live store on every call, so a press while the button is hidden
            // does nothing.
            if (MoreShown) Raise(SecondDeviceRequested);
        }

        internal void PressProfile()
        {
            // A profile request is raised only when the email card is part of the screen.
            if (_needsEmail) Raise(ProfileRequested);
        }

        internal void PressHelp()
        {
            // The help link exists only on the second-computer screen.
            if (_help != null) Raise(SupportRequested);
        }

        // ------------------------------------------------------------- build

        private void Build()
        {
            Text = "Cydatra — " + AddDeviceForm.SectionTitle;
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
            Padding = new Padding(1);
            KeyPreview = true;
            // Provisional height; LayoutContent computes the real one.
            ClientSize = new Size(S(WindowWidth), S(360));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            var title = new TitleBar { Text = AddDeviceForm.SectionTitle, ShowMinimize = false };
            title.CloseRequested += (_, __) => Close();
            Controls.Add(title);

            // The email card is added to the scroll content before the main card. Both start at
            // Pad, and layout then moves the main card down beneath it.
            if (_needsEmail)
            {
                _emailCard = new Card { Name = "needEmailCard", Location = new Point(Pad, Pad), Width = CardWidth() };
                _scroll.Content.Controls.Add(_emailCard);

                _emailRow = new BadgeRow(this)
                {
                    Glyph = Glyph.Mail,
                    Title = PcNeedEmail,
                    BadgeFill = Brand.AccentSoft,
                    BadgeInk = Brand.Accent,
                };
                _emailCard.Controls.Add(_emailRow);

                _emailButton = new FlatButton
                {
                    Name = "needEmailAction",
                    Kind = FlatButtonKind.Tonal,
                    Text = PcNeedEmailAction,
                    BackColor = Color.White,
                };
                // Raises the event directly; the button exists only when _needsEmail is true.
                _emailButton.Click += (_, __) => Raise(ProfileRequested);
                _emailCard.Controls.Add(_emailButton);
            }

            _card = new Card
            {
                Name = _part == Part.Tv ? "tvCard" : "secondPcCard",
                Location = new Point(Pad, Pad),
                Width = CardWidth(),
            };
            _scroll.Content.Controls.Add(_card);

            _heading = new Label
            {
                Text = _part == Part.Tv ? TvTitle : PcTitle,
                AutoSize = false,
                Bounds = new Rectangle(CardInset, CardInset, InnerWidth(), CardInset),
                Font = Brand.FontHeading,
                ForeColor = Brand.Text,
                BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
            };
            _card.Controls.Add(_heading);

            // Created for both parts; each branch fills in the glyph and text.
            _leadRow = new BadgeRow(this);
            _card.Controls.Add(_leadRow);

            if (_part == Part.Tv)
            {
                // "Телевизор" is shown but cannot be used yet; an explicit
                // sentence says that an update for it will arrive.
                _leadRow.Glyph = Glyph.Tv;
                _leadRow.Title = TvWip;
                _leadRow.TitleFont = Brand.FontBodySemibold;
                _leadRow.Subtitle = TvWipSub;

                // The row's background matches the box fill drawn by PaintWaitBox, so the row
                // blends into the rounded box.
                _waitRow = new BadgeRow(this)
                {
                    Glyph = Glyph.History,
                    Title = TvWaitTitle,
                    TitleFont = Brand.FontBodySemibold,
                    Subtitle = TvWaitSub,
                    BackColor = Brand.Bg,
                    BadgeFill = Brand.Bg,
                    BadgeInk = Brand.TextMuted,
                };
                _card.Controls.Add(_waitRow);
            }
            else
            {
                _leadRow.Glyph = Glyph.Laptop;
                _leadRow.Title = PcLead;

                // Location and Width are provisional; LayoutContent sets the bounds from the
                // measured height.
                _steps = new ContentView
                {
                    Location = new Point(CardInset, CardInset),
                    Width = InnerWidth(),
                    BackColor = Color.White,
                };
                // A single Steps block with the three fixed lines; nothing here is read from the
                // server.
                _steps.SetBlocks(new List<ContentBlock>
                {
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Steps,
                        Id = "local.pc.steps",
                        Items = PcSteps(),
                    },
                });
                _card.Controls.Add(_steps);

                // Hidden at first; LayoutContent shows it only when MoreShown is true.
                _moreButton = new FlatButton
                {
                    Name = "secondPcMore",
                    Kind = FlatButtonKind.Secondary,
                    Text = PcMore,
                    BackColor = Color.White,
                    Visible = false,
                };
                _moreButton.Click += (_, __) => PressMore();
                _card.Controls.Add(_moreButton);

                _help = new TextLink { Name = "installHelp", Text = HelpLink };
                _help.Click += (_, __) => Raise(SupportRequested);
                // The help link goes into the scroll content, not the card, so it can sit below
                // the card.
                _scroll.Content.Controls.Add(_help);
            }
        }

        private static int CardWidth() { return WindowWidth - Pad * 2; }
        private static int InnerWidth() { return CardWidth() - CardInset * 2; }

        private int S(int value)
        {
            // Unscaled until the handle exists, scaled through Dpi afterwards.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        // ---------------------------------------------------------- layout

        private void LayoutContent()
        {
            int innerW = S(InnerWidth());
            // y is the top of the next card inside the scroll content.
            int y = S(Pad);

            if (_emailCard != null)
            {
                // Arrange returns the row's height for the given width, and that height becomes
                // its bounds.
                int rowH = _emailRow.Arrange(innerW);
                _emailRow.SetBounds(S(CardInset), S(CardInset), innerW, rowH);

                // A wide action button was louder than the badge; it
                // narrows to its text, set left under the list.
                int actW = Math.Min(innerW - S(40) - S(12),
                    Dpi.ToLayout(this,
                        TextRenderer.MeasureText(PcNeedEmailAction, Brand.FontBodyBold).Width)
                    + S(16) * 2);
                int actY = S(CardInset) + rowH + S(8);
                // The button starts 22 + 40 + 12 = 74 units from the card's left edge. Its width
                // is the text width plus 16 on each side, capped at 524 − 52 = 472 at 96 DPI.
                _emailButton.SetBounds(S(CardInset) + S(40) + S(12),
                    actY, actW, S(32));

                // The card height is 22 + rowH + 8 + 32 + 22, which is rowH + 84; the main card
                // then starts 12 below it.
                _emailCard.Height = actY + S(32) + S(CardInset);
                _emailCard.SetBounds(S(Pad), y, S(CardWidth()), _emailCard.Height);
                y += _emailCard.Height + S(12);
            }

            _heading.SetBounds(S(CardInset), S(CardInset), innerW, _heading.Height);
            // top is a running offset inside the main card, and each block below adds its height
            // to it.
            int top = S(CardInset) + _heading.Height + S(12);

            int leadH = _leadRow.Arrange(innerW);
            _leadRow.SetBounds(S(CardInset), top, innerW, leadH);
            top += leadH;

            if (_waitRow != null)
            {
                top += S(16);
                int boxPad = S(14);
                int waitH = _waitRow.Arrange(innerW - boxPad * 2);
                // The row is inset 14 on every side within a box the full inner width. Example:
                // the row is arranged at 524 − 28 = 496 wide, and the box is waitH + 28 high.
                _waitRow.SetBounds(S(CardInset) + boxPad, top + boxPad, innerW - boxPad * 2, waitH);
                _waitBox = new Rectangle(S(CardInset), top, innerW, waitH + boxPad * 2);
                top += waitH + boxPad * 2;
                // The card repaints so the rounded box shows at its new position.
                _card.Invalidate();
            }

            if (_steps != null)
            {
                top += S(16);
                // The width is set before Measure so the measured height matches the width being
                // laid out.
                _steps.Width = innerW;
                int stepsH = _steps.Measure(innerW);
                _steps.SetBounds(S(CardInset), top, innerW, stepsH);
                top += stepsH;
            }

            if (_moreButton != null)
            {
                // Visibility is worked out again on each layout, so a later ContentUpdated can
                // show or hide the button as the store changes.
                bool shown = MoreShown;
                _moreButton.Visible = shown;
                if (shown)
                {
                    top += S(12);
                    int w = Dpi.ToLayout(this,
                        TextRenderer.MeasureText(PcMore, Brand.FontBodyBold).Width) + S(24) * 2;
                    _moreButton.SetBounds(S(CardInset), top, w, S(38));
                    top += S(38);
                }
            }

            // The card height is the last block's bottom plus the bottom inset.
            _card.Height = top + S(CardInset);
            _card.SetBounds(S(Pad), y, S(CardWidth()), _card.Height);
            int bottom = y + _card.Height;

            if (_help != null)
            {
                int helpH = S(28);
                // The link is shifted by the card's ShadowSpread horizontally and vertically, sits
                // 8 below, and is no wider than the inner area.
                _help.SetBounds(S(Pad) + _card.ShadowSpread,
                    bottom - _card.ShadowSpread + S(8), Math.Min(innerW,
                        Dpi.ToLayout(this, _help.PreferredTextWidth)), helpH);
                bottom = _help.Bottom;
            }

            int contentBottom = bottom + S(Pad);
            _scroll.SetContentHeight(contentBottom);
            // The window height is 44 units plus the content plus the padding, capped at
            // MaxWindowHeight; anything taller scrolls inside _scroll.
            int want = S(44) + contentBottom + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, want));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The paint handler is attached before the first layout, so the box is drawn as soon
            // as _waitBox is set.
            _card.Paint += PaintWaitBox;
            LayoutContent();
        }

        // The update banner sits inside a card of its own, set off with a
        // pale fill and a curved edge, so it is recognised as a block
        // rather than running flat across the page.
        private void PaintWaitBox(object sender, PaintEventArgs e)
        {
            // The handler returns early on the second-computer screen and before the first layout
            // has set a box.
            if (_waitRow == null || _waitBox.Width <= 0) return;

            Brand.PrepareGraphics(e.Graphics);
            // The box is filled with a corner radius of S(12), in the same colour as the banner
            // row's background.
            Brand.FillRounded(e.Graphics,
                new RectangleF(_waitBox.X, _waitBox.Y, _waitBox.Width, _waitBox.Height), S(12), Brand.Bg);
        }

        public void ContentUpdated()
        {
            // Calls before the handle exists are ignored, because OnLoad lays out anyway; calls
            // after disposal are ignored too.
            if (IsDisposed || !IsHandleCreated) return;
            LayoutContent();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The scroll host takes the wheel only when the cursor is over it and it scrolled;
            // otherwise the form handles it.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Escape closes the dialog even when a child has focus, because KeyPreview is on.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The hairline border is drawn only when the form is a top-level window.
            if (!TopLevel) return;

            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        private void Raise(EventHandler handler)
        {
            // A null handler, meaning no subscribers, is skipped.
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
