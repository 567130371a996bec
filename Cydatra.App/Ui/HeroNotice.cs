/*
 * Paints a clickable notice card in one of two layouts, chosen by Glyph. With no glyph, a centered
 * title and up to two hint lines sit on a tone-colored wash, and the Done tone draws a check mark
 * before the title. With a glyph, a tile shows a badge, a left-aligned title, the hint lines from
 * TileLines and, when HasAction holds, an action button whose geometry comes from the static
 * Compute. Mouse flags drive the hover and pressed tints. A left press that starts inside the
 * action turns the following Click into ActionClicked, and the Done tone suppresses clicks
 * entirely.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    internal sealed class HeroNotice : Control
    {
        /// <summary>
        /// All measures below are at an 80px design height and are converted with Scale.
        /// </summary>
        public const int DesignHeight = 80;
        private const int Radius = 10;
        private const int TitleHeight = 24;
        private const int Gap = 4;
        private const int HintHeight = 20;
        private const int PadSide = 12;
        private const int MarkWidth = 18;
        private const double TintHover = 0.06;
        private const double TintPressed = 0.12;
        /// <summary>
        /// The Tile measures place the glyph layout; TileTop through TileActionBottom are fixed row
        /// edges used only when an action is shown.
        /// </summary>
        internal const int TilePad = 16;
        internal const int TileBadge = 36;
        internal const int TileBadgeGap = 12;
        private const int TileBadgeIcon = 18;
        private const int TileRadius = 12;
        private const int TileBadgeRadius = 10;
        private const int TileActionRadius = 8;
        internal const int TileTop = 8;
        internal const int TileTitleBottom = 28;
        internal const int TileLineBottom = 46;
        internal const int TileActionTop = 50;
        internal const int TileActionBottom = 74;
        private const int TileTitleHeight = 20;
        private const int TileLineHeight = 18;
        internal const int TileActionPad = 12;
        internal const int TileActionMinWidth = 88;
        private const double TileTintHover = 0.04;
        private const double TileTintPressed = 0.08;
        private const double ActionTintHover = 0.08;
        private const double ActionTintPressed = 0.16;

        private HeroNoticeTone _tone;
        private string _hint = string.Empty;
        private string _hintSecond = string.Empty;
        /// <summary>
        /// _hover covers the whole control from enter to leave and _pressed covers any left press;
        /// _hoverAction and _actionDown track only the action box.
        /// </summary>
        private bool _hover;
        private bool _pressed;
        private LineIcons.Glyph? _glyph;
        private string _actionLabel;
        private bool _hoverAction;
        private bool _actionDown;

        public event EventHandler ActionClicked;

        public HeroNotice()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodyBold;
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
            Size = new Size(342, DesignHeight);
        }

        public string Hint { get => _hint; set { _hint = value ?? string.Empty; Invalidate(); } }
        public string HintSecond { get => _hintSecond; set { _hintSecond = value ?? string.Empty; Invalidate(); } }

        public LineIcons.Glyph? Glyph
        {
            get => _glyph;
            set
            {
                // Switching glyph can add or remove the tile layout and its action, so the action
                // hover and press flags are cleared.
                if (_glyph == value) return;
                _glyph = value;
                _hoverAction = false;
                _actionDown = false;
                Invalidate();
            }
        }

        public string ActionLabel
        {
            get => _actionLabel;
            set
            {
                // Empty labels are stored as null, which HasAction treats as no action; the
                // ordinal compare skips the repaint when the label is unchanged.
                var wanted = string.IsNullOrEmpty(value) ? null : value;
                if (string.Equals(_actionLabel, wanted, StringComparison.Ordinal)) return;
                _actionLabel = wanted;
                _hoverAction = false;
                _actionDown = false;
                Invalidate();
            }
        }

        /// <summary>
        /// The action needs the tile layout, a tone other than Done and a non-empty label.
        /// </summary>
        internal bool HasAction => _glyph.HasValue && _tone != HeroNoticeTone.Done && _actionLabel != null;

        /// <summary>
        /// Rebuilds the layout and measures the label on every read, so the result follows the
        /// current size and text.
        /// </summary>
        internal Rectangle ActionBounds => HasAction ? CurrentLayout().Action : Rectangle.Empty;

        internal void PressActionForTest() { if (HasAction) RaiseAction(); }

        internal void ClickForTest(System.Drawing.Point point) { ClickForTest(point, null); }

        /// <summary>
        /// Replays a left click as mouse down, then Click, then mouse up; OnClick depends on this
        /// order because OnMouseUp clears _actionDown. whilePressed runs while the press flags are
        /// still set.
        /// </summary>
        internal void ClickForTest(System.Drawing.Point point, Action whilePressed)
        {
            var args = new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0);
            OnMouseDown(args);
            if (whilePressed != null) whilePressed();
            OnClick(args);
            OnMouseUp(args);
        }

        private void RaiseAction()
        {
            var handler = ActionClicked;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public HeroNoticeTone Tone
        {
            get => _tone;
            set
            {
                if (_tone == value) return;
                _tone = value;
                _hover = false;
                _pressed = false;
                _hoverAction = false;
                _actionDown = false;
                // Done notices are not clickable, so the hand cursor is dropped for them, and
                // every hover and press flag is reset on any tone change.
                Cursor = value == HeroNoticeTone.Done ? Cursors.Default : Cursors.Hand;
                Invalidate();
            }
        }

        /// <summary>
        /// Rounds to nearest; at height 60 the 36px badge becomes (36*60+40)/80 = 27.
        /// </summary>
        internal static int Scale(int value, int height) { return (value * height + DesignHeight / 2) / DesignHeight; }

        internal static NoticeLayout Compute(int width, int height, bool action, int actionTextWidth, int hintLines)
        {
            var pad = Scale(TilePad, height);
            var badge = Scale(TileBadge, height);
            // Text starts after the pad, badge and gap; at height 80 that is 16+36+12 = 64,
            // leaving 342-64-16 = 262 in a 342-wide control.
            var textLeft = pad + badge + Scale(TileBadgeGap, height);
            var textWidth = Math.Max(0, width - textLeft - pad);
            var layout = new NoticeLayout();
            // With an action the rows are fixed: the title from TileTop to TileTitleBottom, at
            // most one hint line, then the button row, however many hints were passed.
            if (action)
            {
                var top = Scale(TileTop, height);
                var titleBottom = Scale(TileTitleBottom, height);
                layout.Badge = new Rectangle(pad, top, badge, badge);
                layout.Title = Rectangle.FromLTRB(textLeft, top, textLeft + textWidth, titleBottom);
                layout.Lines = hintLines > 0
                    ? new[] { Rectangle.FromLTRB(textLeft, titleBottom, textLeft + textWidth, Scale(TileLineBottom, height)) }
                    : new Rectangle[0];
                // Button width is the label plus padding on each side, at least TileActionMinWidth
                // and at most the text column; at height 80 a 50px label gives max(88, 74) = 88.
                var actionWidth = Math.Min(textWidth, Math.Max(Scale(TileActionMinWidth, height), actionTextWidth + Scale(TileActionPad, height) * 2));
                layout.Action = Rectangle.FromLTRB(textLeft, Scale(TileActionTop, height), textLeft + actionWidth, Scale(TileActionBottom, height));
                return layout;
            }
            // Without an action, the title and up to two hint lines form a block centered
            // vertically; at height 80 with two lines the block is 20+18*2 = 56 tall and starts at
            // 12.
            var lines = Math.Max(0, Math.Min(2, hintLines));
            var titleHeight = Scale(TileTitleHeight, height);
            var hintHeight = Scale(TileLineHeight, height);
            var block = titleHeight + hintHeight * lines;
            var blockTop = Math.Max(0, (height - block) / 2);
            // The badge top follows the block but is clamped so the badge stays inside the
            // control.
            layout.Badge = new Rectangle(pad, Math.Max(0, Math.Min(blockTop, height - badge)), badge, badge);
            layout.Title = new Rectangle(textLeft, blockTop, textWidth, titleHeight);
            layout.Lines = new Rectangle[lines];
            for (var index = 0; index < lines; index++)
                layout.Lines[index] = new Rectangle(textLeft, blockTop + titleHeight + hintHeight * index, textWidth, hintHeight);
            layout.Action = Rectangle.Empty;
            return layout;
        }

        private string[] TileLines()
        {
            var lines = new List<string>(2);
            if (_hint.Length > 0) lines.Add(_hint);
            // The second hint gets its own line only without an action.
            if (_hintSecond.Length > 0 && !HasAction) lines.Add(_hintSecond);
            // With an action only one line fits, so the second hint stands in only when the first
            // is empty.
            if (HasAction && lines.Count == 0 && _hintSecond.Length > 0) lines.Add(_hintSecond);
            return lines.ToArray();
        }

        private NoticeLayout CurrentLayout()
        {
            var action = HasAction;
            var textWidth = action
                ? TextRenderer.MeasureText(_actionLabel, Brand.FontSmallSemibold, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                : 0;
            // Passes the count that TileLines returns, so Compute's line slots match the strings
            // PaintTile draws.
            return Compute(Width, Height, action, textWidth, TileLines().Length);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Text is the title, so any change needs a repaint.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Any glyph selects the tile layout, which paints the whole card itself.
            if (_glyph.HasValue) { PaintTile(g); return; }
            var done = _tone == HeroNoticeTone.Done;
            var warn = _tone == HeroNoticeTone.Warn;
            // Tints toward the tone's strong color: 0.12 while pressed, 0.06 while hovered, and
            // none when Done.
            var amount = done ? 0 : (_pressed ? TintPressed : (_hover ? TintHover : 0));
            var height = Height;
            var basis = done ? Brand.Neutral : (warn ? Brand.WarnSoft : Brand.InfoSoft);
            Brand.FillRounded(g, new RectangleF(0, 0, Width, height), Scale(Radius, height), Brand.Mix(basis, warn ? Brand.Warn : Brand.Accent, amount));

            var pad = Scale(PadSide, height);
            var titleHeight = Scale(TitleHeight, height);
            var lineHeight = Scale(HintHeight, height);
            var gap = Scale(Gap, height);
            var hintCount = (_hint.Length > 0 ? 1 : 0) + (_hintSecond.Length > 0 ? 1 : 0);
            // The gap is added only when at least one hint exists; with both hints at height 80
            // the block is 24+4+40 = 68 tall and its top is 6.
            var block = titleHeight + (hintCount > 0 ? gap + lineHeight * hintCount : 0);
            var top = Math.Max(0, (height - block) / 2);
            var hintTop = top + titleHeight + gap;
            var width = Math.Max(0, Width - pad * 2);

            var title = Text ?? string.Empty;
            if (done) DrawDoneTitle(g, title, new Rectangle(pad, top, width, titleHeight));
            else TextRenderer.DrawText(g, title, Font, new Rectangle(pad, top, width, titleHeight), Brand.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (_hint.Length > 0)
                TextRenderer.DrawText(g, _hint, Brand.FontSmall, new Rectangle(pad, hintTop, width, lineHeight), Brand.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (_hintSecond.Length > 0)
            {
                // The second hint moves up into the first slot when the first hint is empty.
                var second = hintTop + (_hint.Length > 0 ? lineHeight : 0);
                TextRenderer.DrawText(g, _hintSecond, Brand.FontSmall, new Rectangle(pad, second, width, lineHeight), Brand.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private void PaintTile(Graphics g)
        {
            var height = Height;
            var done = _tone == HeroNoticeTone.Done;
            var warn = _tone == HeroNoticeTone.Warn;
            Color wash;
            Color accent;
            if (done) { wash = Brand.SuccessSoft; accent = Brand.Success; }
            else if (warn) { wash = Brand.WarnSoft; accent = Brand.Warn; }
            else { wash = Brand.InfoSoft; accent = Brand.Accent; }

            var layout = CurrentLayout();
            var action = HasAction;
            // The card is tinted on hover only when the pointer is not over the action, so the
            // card and the button never highlight together.
            var tintCard = !done && _hover && (!action || !_hoverAction);
            // A press on the card uses the stronger tint, but not when the press began on the
            // action.
            var cardAmount = done ? 0 : (_pressed && !_actionDown ? TileTintPressed : (tintCard ? TileTintHover : 0));
            Brand.FillRounded(g, new RectangleF(0, 0, Width, height), Scale(TileRadius, height), Brand.Mix(Brand.Surface, accent, cardAmount));

            var badge = layout.Badge;
            Brand.FillRounded(g, new RectangleF(badge.X, badge.Y, badge.Width, badge.Height), Scale(TileBadgeRadius, height), wash);
            var iconSize = Scale(TileBadgeIcon, height);
            LineIcons.Draw(g, _glyph.Value, new RectangleF(badge.X + (badge.Width - iconSize) / 2f, badge.Y + (badge.Height - iconSize) / 2f, iconSize, iconSize), accent);

            TextRenderer.DrawText(g, Text ?? string.Empty, Brand.FontBodySemibold, layout.Title, Brand.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            var hints = TileLines();
            // Compute sized Lines from this same count, capped at two or at one with an action,
            // and the loop stays within both arrays.
            for (var index = 0; index < hints.Length && index < layout.Lines.Length; index++)
                TextRenderer.DrawText(g, hints[index], Brand.FontSmall, layout.Lines[index], Brand.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (!action) return;
            var actionBounds = layout.Action;
            // The button takes its strongest tint only while the press that started on it is still
            // held, and a lighter tint on hover otherwise.
            var amount = _actionDown && _pressed ? ActionTintPressed : (_hoverAction ? ActionTintHover : 0);
            Brand.FillRounded(g, new RectangleF(actionBounds.X, actionBounds.Y, actionBounds.Width, actionBounds.Height), Scale(TileActionRadius, height), Brand.Mix(wash, accent, amount));
            TextRenderer.DrawText(g, _actionLabel, Brand.FontSmallSemibold, actionBounds, accent, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void DrawDoneTitle(Graphics g, string title, Rectangle box)
        {
            var fit = new Size(int.MaxValue, int.MaxValue);
            var mark = Scale(MarkWidth, Height);
            var titleWidth = TextRenderer.MeasureText(g, title, Font, fit, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            var gap = Scale(Gap, Height);
            // Centers the mark, gap and title as one group; a group wider than the box starts at
            // the box's left edge and the title is ellipsized.
            var left = box.Left + Math.Max(0, (box.Width - mark - gap - titleWidth) / 2);
            DrawCheckMark(g, new Rectangle(left, box.Top, mark, box.Height));
            TextRenderer.DrawText(g, title, Font, new Rectangle(left + mark + gap, box.Top, Math.Max(0, box.Right - left - mark - gap), box.Height), Brand.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private static void DrawCheckMark(Graphics g, Rectangle box)
        {
            // The mark spans the box width from its left edge to its right and is centered
            // vertically; the pen thickens with the width but stays at least 1.4px.
            var size = box.Width / 2f;
            var x = box.Left + size;
            var y = box.Top + box.Height / 2f;
            using (var pen = new Pen(Brand.Success, Math.Max(1.4f, box.Width / 8f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, new[]
                {
                    new PointF(x - size, y),
                    new PointF(x - size * 0.28f, y + size * 0.62f),
                    new PointF(x + size, y - size * 0.66f),
                });
            }
        }

        protected override void OnClick(EventArgs e)
        {
            // Done notices swallow clicks, so Click handlers never run for them.
            if (_tone == HeroNoticeTone.Done) return;
            // A press that began on the action consumes this click: ActionClicked is raised only
            // if the pointer is still on the action, and the ordinary Click is not raised either
            // way.
            if (_actionDown)
            {
                _actionDown = false;
                var mouse = e as MouseEventArgs;
                // Non-mouse clicks carry no position, so they fire the action on the press flag
                // alone.
                if (HasAction && (mouse == null || ActionBounds.Contains(mouse.Location))) RaiseAction();
                return;
            }
            base.OnClick(e);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        /// <summary>
        /// Leaving drops every hover and press flag so nothing stays tinted.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; _hoverAction = false; _actionDown = false; Invalidate(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Only action hover is tracked here; hover over the whole control comes from enter and
            // leave.
            var over = HasAction && ActionBounds.Contains(e.Location);
            if (over == _hoverAction) return;
            _hoverAction = over;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _pressed = true;
            // Decides at press time whether this press belongs to the action; OnClick reads the
            // flag before OnMouseUp clears it.
            _actionDown = HasAction && ActionBounds.Contains(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _pressed = false;
            _actionDown = false;
            Invalidate();
        }
    }
}
