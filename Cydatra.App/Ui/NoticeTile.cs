/*
 * A custom-drawn notice card control. The constructor builds a ContentView body from the card's
 * document and creates FlatButtons for at most MaxButtons of its Button blocks. Arrange(width)
 * computes every cached rectangle (badge, title, age label with optional dot, dismiss circle, body
 * and wrapped button rows) and sets Height. OnPaint and the mouse handlers read those rectangles,
 * so they stay empty and inert until Arrange has run. Mouse handling tracks hover and press over
 * the dismiss and age areas, shows tooltips, and raises DismissClicked on a completed click.
 * Buttons raise ActionClicked with their block; PaintTile and PaintBadge are static so another
 * tile can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Cydatra.App.Content;

namespace Cydatra.App.Ui
{
    internal sealed class NoticeTile : Control
    {
        /// <summary>
        /// Layout sizes are in design pixels; S() converts them once the owner has a window handle.
        /// </summary>
        internal const int Pad = 16;
        internal const int Badge = 36;
        internal const int BadgeIcon = 20;
        internal const int InsetRadius = 12;
        internal const int TextGap = 12;
        internal const int HeaderMin = 36;
        internal const int TitleBodyGap = 4;
        internal const int DismissSize = 28;
        internal const int DismissIcon = 16;
        internal const int DismissGap = 4;
        internal const int Dot = 8;
        internal const int DotGap = 8;
        internal const int ButtonGap = 8;
        internal const int ButtonHeight = 32;
        internal const int ButtonPad = 20;
        internal const int ButtonMinWidth = 110;
        /// <summary>
        /// The constructor skips Button blocks beyond this count, so no FlatButton is created for
        /// them.
        /// </summary>
        internal const int MaxButtons = 2;

        private static readonly Font TitleFont = Brand.FontBodySemibold;

        /// <summary>
        /// Supplies the DPI context for scaling and measurement; it may be null, and then S returns
        /// design values unchanged.
        /// </summary>
        private readonly Control _owner;
        private readonly NoticeCard _card;
        private readonly string _age;
        private readonly List<FlatButton> _buttons = new List<FlatButton>();
        private readonly List<ContentBlock> _buttonBlocks = new List<ContentBlock>();
        private readonly ContentView _body;
        private readonly ToolTip _tip;

        /// <summary>
        /// These rectangles are filled only by Arrange and read by painting and hit testing; an
        /// empty rectangle means the element is absent.
        /// </summary>
        private Rectangle _badge;
        private Rectangle _title;
        private Rectangle _ageRect;
        private Rectangle _dot;
        private Rectangle _dismiss;
        private string _titleText = string.Empty;
        /// <summary>
        /// These record which header region is hovered or pressed; only the dismiss circle paints
        /// differently for them.
        /// </summary>
        private Hit _hover = Hit.None;
        private Hit _pressed = Hit.None;

        public event Action<ContentBlock> ActionClicked;
        public event EventHandler DismissClicked;

        public NoticeTile(Control owner, NoticeCard card, DateTime nowLocal)
        {
            _owner = owner;
            // A null card becomes a placeholder that has only a title, so later code can
            // dereference _card without checks.
            _card = card ?? new NoticeCard { Title = "Сообщение" };
            // The age text is computed once here from the given local time; the tile does not
            // refresh it later.
            _age = NoticeCards.AgeText(_card.CreatedAtUtc, nowLocal);

            // All drawing happens in OnPaint with double buffering, and ResizeRedraw repaints the
            // whole control on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "noticeTile";
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            AccessibleName = _card.Title;
            // Arrange changes only Height, so the width stays whatever the caller sets.
            Size = new Size(552, 100);

            _body = new ContentView { Name = "noticeBody", BackColor = Color.White };
            // When the card has no document, the body receives null blocks.
            _body.SetBlocks(_card.Doc == null ? null : _card.Doc.Blocks);
            Controls.Add(_body);

            if (_card.Doc != null && _card.Doc.Blocks != null)
                foreach (ContentBlock block in _card.Doc.Blocks)
                {
                    if (block == null || block.Kind != ContentBlockKind.Button)
                        continue;
                    if (_buttons.Count >= MaxButtons)
                        continue;
                    // The handler captures this block so each button reports its own block when
                    // clicked.
                    ContentBlock captured = block;
                    FlatButton button = new FlatButton
                    {
                        Name = "noticeAction",
                        Kind = FlatButtonKind.Secondary,
                        Font = Brand.FontBodySemibold,
                        LabelColor = Brand.Accent,
                        Text = block.Label ?? string.Empty,
                        BackColor = Color.White
                    };
                    button.Click += (s, e) => RaiseAction(captured);
                    Controls.Add(button);
                    _buttons.Add(button);
                    // _buttonBlocks runs parallel to _buttons, so index i names the same block in
                    // both lists; PressButton relies on this.
                    _buttonBlocks.Add(block);
                }

            _tip = new ToolTip { ShowAlways = true };
        }

        internal NoticeCard Card { get { return _card; } }
        internal string AgeLabel { get { return _age; } }
        internal string TitleText { get { return _titleText; } }
        internal IList<FlatButton> Buttons { get { return _buttons.AsReadOnly(); } }
        internal ContentView Body { get { return _body; } }
        internal Rectangle BadgeBounds { get { return _badge; } }
        internal Rectangle TitleBounds { get { return _title; } }
        internal Rectangle AgeBounds { get { return _ageRect; } }
        internal Rectangle DotBounds { get { return _dot; } }
        internal Rectangle DismissBounds { get { return _dismiss; } }

        /// <summary>
        /// Before the owner has a handle, layout runs in unscaled design pixels.
        /// </summary>
        private int S(int value) { return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value; }

        private int TextHeight(string text, Font font, int width)
        {
            // Empty text or a non-positive width measures as 0 without calling the measurer.
            return string.IsNullOrEmpty(text) || width <= 0
                ? 0 : ContentView.MeasureTextFor(_owner, text, font, width);
        }

        private int TextWidth(string text, Font font)
        {
            // The text is measured on one unbounded line without padding, and the device width is
            // converted back into layout units.
            return string.IsNullOrEmpty(text) ? 0
                : Dpi.ToLayout(_owner, TextRenderer.MeasureText(
                            text, font, new Size(int.MaxValue, int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                            | TextFormatFlags.NoPadding).Width);
        }

        private int LinesHeight(Font font, int lines)
        {
            // This measures the height of N lines by stacking "Ag" lines, giving full ascender and
            // descender room; for example, lines = 2 measures "Ag\nAg". The width of S(1000) keeps
            // each line from wrapping.
            string stack = "Ag";
            for (int i = 1; i < lines; i++)
                stack += "\nAg";
            return ContentView.MeasureTextFor(_owner, stack, font, S(1000));
        }

        // Design px; without a live handle the body measures at the device factor and converts back.
        private int MeasureBody(int width)
        {
            // An empty body measures as 0, and Arrange then hides it.
            if (_body.IsEmpty || width <= 0)
                return 0;
            float factor = Dpi.Factor(_owner);
            // At a factor near 1, under simulation, or with a live handle, the body is measured
            // directly. Otherwise the width is scaled up to device size, measured, and converted
            // back; for example, at factor 1.5 a width of 400 is measured at 600.
            if (factor <= 1.0001f && factor >= 0.9999f || Dpi.Simulating || _owner != null && _owner.IsHandleCreated)
                return _body.Measure(width);
            return Dpi.ToDesign(_body.Measure(Dpi.Scale(width, factor)), factor);
        }

        // Clip the title at a word boundary instead of letting it waver between two lines.
        private string FitTitle(string title, int width, int cap)
        {
            // A title that already fits is returned unchanged, and a null title becomes empty.
            if (string.IsNullOrEmpty(title) || TextHeight(title, TitleFont, width) <= cap)
                return title ?? string.Empty;
            // This binary search runs over prefix lengths. Because mid rounds up, the step lo =
            // mid always advances and the loop ends with lo at the longest ellipsized prefix that
            // fits within cap.
            int lo = 0, hi = title.Length;
            while (lo < hi)                          // longest prefix whose wrap still fits
            {
                int mid = (lo + hi + 1) / 2;
                if (TextHeight(Ellipsized(title, mid), TitleFont, width) <= cap)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            // This looks back for a space before position lo and cuts there only when the space
            // lies past half the fitted prefix; otherwise it cuts mid-word at lo. For example,
            // with lo = 40 a space at 35 gives a cut at 35, and a space at 12 gives a cut at 40.
            int space = title.LastIndexOf(' ', Math.Max(0, lo - 1));
            int cut = space > lo / 2 ? space : lo;
            return Ellipsized(title, cut);
        }

        private static string Ellipsized(string text, int length)
        {
            // Trailing spaces, commas, colons, semicolons and dashes are trimmed before the
            // ellipsis, so the result never ends in something like ", …".
            return text.Substring(0, Math.Min(length, text.Length))
                       .TrimEnd(' ', ',', ';', ':', '—', '–', '-') + "…";
        }

        internal static TextFormatFlags TitleFlagsFor(string text, int width)
        {
            return ContentView.FlagsFor(text, TitleFont, width) | TextFormatFlags.Default;
        }

        private int ButtonWidth(FlatButton button)
        {
            // The button width is the label plus ButtonPad on each side, but never less than
            // ButtonMinWidth; for example, at scale 1 a 60 px label gives 60 + 40 = 100, which is
            // raised to 110.
            return Math.Max(S(ButtonMinWidth), TextWidth(button.Text, button.Font) + S(ButtonPad) * 2);
        }

        /// <summary>
        /// Lays the tile out for the given width and returns the new Height; call it before the
        /// first paint and after every width change.
        /// </summary>
        public int Arrange(int width)
        {
            int pad = S(Pad), badge = S(Badge);
            _badge = new Rectangle(pad, pad, badge, badge);
            int left = pad + badge + S(TextGap);
            // The inner width never drops below S(40), even for very narrow tiles.
            int innerW = Math.Max(S(40), width - left - pad);

            Font ageFont = _card.IsNew ? Brand.FontSmallSemibold : Brand.FontSmall;
            int ageText = TextWidth(_age, ageFont);
            // The dot takes space only for new cards that also have age text.
            int dotRoom = _card.IsNew && ageText > 0 ? S(DotGap) + S(Dot) : 0;
            int ageWidth = ageText > 0 ? dotRoom + ageText : 0;
            int dismissSide = _card.Dismissible ? S(DismissSize) : 0;
            // This is the header's right-hand cluster, and the gap is added only when both parts
            // exist; for example, age 50 + dot room 16 + dismiss 28 + gap 4 = 98.
            int rightTotal = ageWidth + dismissSide + (ageWidth > 0 && dismissSide > 0 ? S(DismissGap) : 0);
            // The title gets the rest of the width, minus TextGap when a right-hand cluster
            // exists, and never less than S(40).
            int titleW = Math.Max(S(40), innerW - rightTotal - (rightTotal > 0 ? S(TextGap) : 0));

            // The title is capped at two lines' height; FitTitle truncates any longer title.
            int capTitle = LinesHeight(TitleFont, 2);
            _titleText = FitTitle(_card.Title, titleW, capTitle);
            // The title height is clamped between one and two lines, so a single line still
            // reserves a full line.
            int titleH = Math.Min(capTitle, Math.Max(LinesHeight(TitleFont, 1),
                                                     TextHeight(_titleText, TitleFont, titleW)));

            // The header is at least HeaderMin tall and grows for a two-line title.
            int headerH = Math.Max(S(HeaderMin), titleH + S(TitleBodyGap));
            int top = pad;
            // A title that overflows HeaderMin starts at the top; otherwise it is centred in the
            // header. For example, at scale 1 a 20 px title gives 24 ≤ 36, so titleTop = 16 + (36
            // − 20) / 2 = 24.
            int titleTop = titleH + S(TitleBodyGap) > S(HeaderMin)
                ? top : top + (headerH - titleH) / 2;
            _title = new Rectangle(left, titleTop, titleW, titleH);

            int right = left + innerW;
            _dismiss = Rectangle.Empty;
            if (dismissSide > 0)
            {
                // The dismiss circle sits at the right edge, centred in the header, and right then
                // moves left past it for the age label.
                _dismiss = new Rectangle(right - dismissSide, top + (headerH - dismissSide) / 2,
                                         dismissSide, dismissSide);
                right = _dismiss.X - S(DismissGap);
            }
            _ageRect = Rectangle.Empty;
            _dot = Rectangle.Empty;
            if (ageWidth > 0)
            {
                int ageH = LinesHeight(ageFont, 1);
                // The age block is right-aligned against the dismiss circle or the inner edge, and
                // the dot occupies its left end.
                _ageRect = new Rectangle(right - ageWidth, top + (headerH - ageH) / 2, ageWidth, ageH);
                if (dotRoom > 0)
                {
                    int dotSide = S(Dot);
                    _dot = new Rectangle(_ageRect.X, _ageRect.Y + (ageH - dotSide) / 2, dotSide, dotSide);
                }
            }

            int y = top + headerH;
            int bodyH = MeasureBody(innerW);
            // A hidden body still gets a height of at least 1, while y advances only by the
            // measured height.
            _body.Visible = bodyH > 0;
            _body.SetBounds(left, y, innerW, Math.Max(1, bodyH));
            y += bodyH;

            if (_buttons.Count > 0)
            {
                y += S(ButtonGap);
                int x = left;
                int h = S(ButtonHeight);
                foreach (FlatButton button in _buttons)
                {
                    // Each button is capped at the inner width. A button moves to a new row only
                    // when it is not first in its row and would overflow, so a row's first button
                    // is always placed.
                    int w = Math.Min(innerW, ButtonWidth(button));
                    if (x > left && x + w > left + innerW)
                    {
                        x = left;
                        y += h + S(ButtonGap);
                    }
                    button.SetBounds(x, y, w, h);
                    x += w + S(ButtonGap);
                }
                y += h;
            }
            y += pad;

            // The returned height includes the bottom padding.
            Height = Math.Max(1, y);
            Invalidate();
            return Height;
        }

        private Hit HitTest(Point p)
        {
            // The dismiss circle is checked before the age label. Empty rectangles never match,
            // and the body and buttons are child controls that receive their own mouse events.
            if (_dismiss.Width > 0 && _dismiss.Contains(p))
                return Hit.Dismiss;
            return _ageRect.Width > 0 && _ageRect.Contains(p) ? Hit.Age : Hit.None;
        }

        private string TipFor(Hit hit)
        {
            switch (hit)
            {
                case Hit.Dismiss: return "Скрыть";
                case Hit.Age:
                {
                    string date = NoticesForm.FormatDate(_card.CreatedAtUtc);
                    // An empty formatted date yields no tooltip.
                    return date.Length > 0 ? date : null;
                }
                default: return null;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Hit hit = HitTest(e.Location);
            Cursor cursor = hit == Hit.Dismiss ? Cursors.Hand : Cursors.Default;
            if (Cursor != cursor) Cursor = cursor;
            if (hit != _hover)
            {
                _hover = hit;
                // The tooltip and dismiss repaint change only when the pointer crosses into a
                // different region.
                _tip.SetToolTip(this, TipFor(hit));
                if (_dismiss.Width > 0) Invalidate(_dismiss);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            // Leaving the control clears both states, so a press dragged outside is cancelled.
            if (_hover != Hit.None || _pressed != Hit.None)
            {
                _hover = Hit.None;
                _pressed = Hit.None;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _pressed = HitTest(e.Location);
                if (_dismiss.Width > 0) Invalidate(_dismiss);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Hit pressed = _pressed;
            _pressed = Hit.None;
            if (_dismiss.Width > 0) Invalidate(_dismiss);
            // Dismiss fires only when the left button is released over the same region where it
            // was pressed.
            if (e.Button == MouseButtons.Left && pressed == Hit.Dismiss && HitTest(e.Location) == pressed)
                Press(pressed);
        }

        /// <summary>
        /// Only Dismiss acts, and only after Arrange has laid out a dismiss circle, which requires
        /// a dismissible card.
        /// </summary>
        internal void Press(Hit hit)
        {
            if (hit == Hit.Dismiss && _dismiss.Width > 0)
            {
                EventHandler handler = DismissClicked;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        internal void PressButton(int index)
        {
            // Out-of-range indexes are ignored; valid ones raise the same block as clicking that
            // button.
            if (index >= 0 && index < _buttonBlocks.Count)
                RaiseAction(_buttonBlocks[index]);
        }

        private void RaiseAction(ContentBlock block)
        {
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot make it null.
            Action<ContentBlock> handler = ActionClicked;
            if (handler != null) handler(block);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            PaintTile(g, ClientRectangle, S(14));

            PaintBadge(g, _badge, _card.Glyph, _card.BadgeFill, _card.BadgeInk, S(InsetRadius),
                       BadgeIcon / 36f);

            if (_title.Width > 0)
                TextRenderer.DrawText(g, _titleText, TitleFont, _title, Brand.Text,
                                      TitleFlagsFor(_titleText, _title.Width));

            if (_ageRect.Width > 0)
            {
                Font ageFont = _card.IsNew ? Brand.FontSmallSemibold : Brand.FontSmall;
                Color ageColor = _card.IsNew ? Brand.Accent : Brand.TextMuted;
                Rectangle rect = _ageRect;
                if (_dot.Width > 0)
                {
                    using (SolidBrush brush = new SolidBrush(Brand.Accent))
                        g.FillEllipse(brush, _dot);
                    // The text shifts right by the dot plus DotGap, which matches the dotRoom that
                    // Arrange reserved.
                    int shift = _dot.Width + S(DotGap);
                    rect = new Rectangle(_ageRect.X + shift, _ageRect.Y,
                                         Math.Max(0, _ageRect.Width - shift), _ageRect.Height);
                }
                TextRenderer.DrawText(g, _age, ageFont, rect, ageColor,
                                      TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                      | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            if (_dismiss.Width > 0)
            {
                // Hover fills the circle with the neutral colour, a press uses a slightly darker
                // mix, and the X turns darker while either is active.
                bool active = _hover == Hit.Dismiss || _pressed == Hit.Dismiss;
                if (active)
                    using (SolidBrush brush = new SolidBrush(_pressed == Hit.Dismiss
                               ? Brand.Mix(Brand.Neutral, Brand.Text, 0.08) : Brand.Neutral))
                        g.FillEllipse(brush, _dismiss);
                int side = S(DismissIcon);
                LineIcons.Draw(g, LineIcons.Glyph.X, new RectangleF(_dismiss.X + (_dismiss.Width - side) / 2f,
                                                                     _dismiss.Y + (_dismiss.Height - side) / 2f,
                                                                     side, side),
                               active ? Brand.Text : Brand.TextMuted);
            }
        }

        internal static void PaintTile(Graphics g, Rectangle r, float radius)
        {
            // The shape is inset half a pixel and shrunk by one, so the 1 px stroke falls on whole
            // pixels inside the bounds.
            RectangleF body = new RectangleF(r.X + .5f, r.Y + .5f, r.Width - 1f, r.Height - 1f);
            Brand.FillRounded(g, body, radius, Brand.Surface);
            Brand.StrokeRounded(g, body, radius, Brand.Border, 1f);
        }

        internal static void PaintBadge(Graphics g, Rectangle r, LineIcons.Glyph glyph, Color fill,
                                        Color ink, float radius, float iconShare)
        {
            if (r.Width <= 0) return;
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), radius, fill);
            // The icon side is the badge width times iconShare, centred in the badge.
            float icon = r.Width * iconShare;
            LineIcons.Draw(g, glyph, new RectangleF(r.X + (r.Width - icon) / 2f,
                                                     r.Y + (r.Height - icon) / 2f, icon, icon), ink);
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip belongs to this tile and is released here; the base call handles the
            // child controls.
            if (disposing)
                _tip.Dispose();
            base.Dispose(disposing);
        }

        internal enum Hit { None, Dismiss, Age }
    }
}
