/*
 * Draws a one-line notice bar from a BroadcastNotice: a tinted badge with a glyph, the title
 * followed by a chevron, an optional action button and a dismiss cross. Every measure is given at
 * a 36px design height and scaled to the real height. SetNotice loads the notice and resets hover
 * and press state. PreferredWidth then measures the content for the host and decides whether the
 * action has room, which OnPaint and hit testing read back through ShowsAction. Mouse handling
 * maps points to body, action or dismiss, and raises the matching event only when press and
 * release land on the same target.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    internal sealed class BroadcastBar : Control
    {
        /// <summary>
        /// Design measures are in pixels at DesignHeight, and every drawn size goes through K or
        /// the same rounding scale before use.
        /// </summary>
        public const int DesignHeight = 36;
        /// <summary>
        /// ActionMinWidth is the available width, at design height, below which PreferredWidth
        /// leaves the action out.
        /// </summary>
        public const int ActionMinWidth = 480;
        public const int MaxDesignWidth = 560;
        public const int MinDesignWidth = 220;
        private const int Radius = 10;
        private const int PadLeft = 6;
        private const int PadRight = 6;
        private const int Badge = 24;
        private const int BadgeRadius = 8;
        private const int BadgeGlyph = 14;
        private const int GapBadgeTitle = 10;
        private const int GapTitleMore = 2;
        private const int More = 14;
        private const int GapAction = 10;
        private const int ActionHeight = 24;
        private const int ActionPad = 10;
        private const int ActionRadius = 8;
        private const int GapCross = 6;
        private const int Cross = 22;
        private const int CrossGlyph = 12;

        private BroadcastNotice _notice;
        /// <summary>
        /// True only when the caller allowed the button and the notice actually carries one; see
        /// SetNotice.
        /// </summary>
        private bool _buttonUsable;
        /// <summary>
        /// PreferredWidth sets this, not SetNotice, so ShowsAction reflects the last width query
        /// and a layout pass must call PreferredWidth after SetNotice for the action to appear.
        /// </summary>
        private bool _actionFits;
        /// <summary>
        /// Holds the HitTest code of the target under the pointer, or held by the left button in
        /// _pressed; -1 means none.
        /// </summary>
        private int _hover = -1;
        private int _pressed = -1;

        public BroadcastBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodySemibold;
            BackColor = Brand.Bg;
            Size = new Size(MaxDesignWidth, DesignHeight);
            Visible = false;
        }

        public event EventHandler DetailsClicked;
        public event EventHandler ActionClicked;
        public event EventHandler DismissClicked;

        public BroadcastNotice Notice => _notice;
        public bool ButtonUsable => _buttonUsable;

        public void SetNotice(BroadcastNotice notice, bool buttonUsable)
        {
            _notice = notice;
            // Requiring notice.Button here lets ActionWidth and OnPaint read _notice.Button
            // without further null checks.
            _buttonUsable = buttonUsable && notice != null && notice.Button != null;
            // Hover and press refer to the previous notice's layout, so they are cleared before
            // repainting.
            _hover = -1;
            _pressed = -1;
            Text = notice == null ? string.Empty : notice.Title;
            Invalidate();
        }

        /// <summary>Scales one of the 36px design measures to the actual height.</summary>
        private int K(int value)
        {
            // Rounds to nearest by adding half the divisor before integer division; at Height 45 a
            // 24px badge becomes (24*45+18)/36 = 30.
            return (value * Height + DesignHeight / 2) / DesignHeight;
        }

        /// <summary>True when the last preferred-width query had room for the action.</summary>
        public bool ShowsAction => _buttonUsable && _actionFits;

        public bool HasDetails => _notice != null;

        /// <summary>
        /// The ideal width for reading the whole message in one line: the action is served only
        /// when there is already room for it, and the result never exceeds max.
        /// </summary>
        public int PreferredWidth(int max, int height)
        {
            // With no notice or no height the result is zero and _actionFits keeps its previous
            // value.
            if (_notice == null || height <= 0) return 0;
            // Uses the same rounding as K but against the height the caller asks about, not the
            // current Height, so widths can be planned before the control is resized.
            Func<int, int> scale = value => (value * height + DesignHeight / 2) / DesignHeight;
            var title = TextRenderer.MeasureText(_notice.Title ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Sums the fixed chrome: side pads, badge, gaps, chevron and dismiss cross, each
            // scaled and rounded separately.
            var cross = scale(PadLeft) + scale(Badge) + scale(GapBadgeTitle) + scale(GapTitleMore) + scale(More) + scale(PadRight) + scale(Cross) + scale(GapCross);
            var action = 0;
            // Cross-multiplies to compare max with ActionMinWidth scaled to height without
            // rounding; at height 36 the action needs max of at least 480, and at height 45 at
            // least 600.
            _actionFits = _buttonUsable && max * DesignHeight >= ActionMinWidth * height;
            if (_actionFits) action = scale(GapAction) + ActionWidth(height);
            // Repaints because this query may have made the action appear or vanish.
            Invalidate();
            // The floor is MinDesignWidth scaled, but max wins when smaller; at height 36, max 300
            // with content 250 gives 250, and max 200 gives 200.
            return Math.Min(max, Math.Max(scale(MinDesignWidth), cross + title + action));
        }

        private int ActionWidth(int height)
        {
            if (!_buttonUsable) return 0;
            var textWidth = TextRenderer.MeasureText(_notice.Button.Label ?? string.Empty, Brand.FontSmallSemibold, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The scaled pad is added once per side; at height 36 a label 60px wide gives 60 +
            // 10*2 = 80.
            return textWidth + (ActionPad * height + DesignHeight / 2) / DesignHeight * 2;
        }

        private Rectangle CrossBounds()
        {
            var size = K(Cross);
            // Right-aligned inside PadRight and centered vertically; the action and the title are
            // laid out leftward from this box.
            return new Rectangle(Width - K(PadRight) - size, (Height - size) / 2, size, size);
        }

        private Rectangle ActionBounds()
        {
            // Empty unless the last PreferredWidth found room, so hit testing and painting agree
            // on whether the action exists.
            if (!ShowsAction) return Rectangle.Empty;
            var width = ActionWidth(Height);
            var cross = CrossBounds();
            var height = K(ActionHeight);
            // Sits GapCross to the left of the cross, centered vertically.
            return new Rectangle(cross.Left - K(GapCross) - width, (Height - height) / 2, width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (_notice == null) return;
            Color tint, accent;
            BroadcastView.ToneColors(_notice.Tone, out tint, out accent);

            var surface = Brand.Surface;
            // Hovering the body tints the whole surface toward the accent, twice as strongly while
            // pressed.
            if (_hover == 0) surface = Brand.Mix(Brand.Surface, Brand.Accent, _pressed == 0 ? 0.08 : 0.04);
            Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), K(Radius), surface);

            // Fixed leading badge column
            var left = K(PadLeft);
            var badgeSize = K(Badge);
            var badge = new RectangleF(left, (Height - badgeSize) / 2f, badgeSize, badgeSize);
            Brand.FillRounded(g, badge, K(BadgeRadius), tint);
            var g14 = K(BadgeGlyph);
            LineIcons.Draw(g, BroadcastView.GlyphFor(_notice), new RectangleF(badge.X + (badgeSize - g14) / 2f, badge.Y + (badgeSize - g14) / 2f, g14, g14), accent);
            left += badgeSize + K(GapBadgeTitle);

            // Trailing action and dismiss columns; the title takes what is left
            var cross = CrossBounds();
            var action = ActionBounds();
            // The title's right edge leaves room for the chevron and its gap, measured back from
            // the action when it is shown and otherwise from the cross.
            var titleRight = (action.IsEmpty ? cross.Left - K(GapCross) : action.Left - K(GapAction)) - K(GapTitleMore) - K(More);
            var available = Math.Max(0, titleRight - left);
            var naturalTitle = TextRenderer.MeasureText(g, _notice.Title ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The chevron follows the title's drawn width rather than the full slot, so a short
            // title keeps it close; a long title is ellipsized and the chevron lands at the slot
            // end.
            var titleWidth = Math.Min(available, naturalTitle);
            TextRenderer.DrawText(g, _notice.Title ?? string.Empty, Font, new Rectangle(left, 0, available, Height), Brand.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            var moreSize = K(More);
            LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, new RectangleF(left + titleWidth + K(GapTitleMore), (Height - moreSize) / 2f, moreSize, moreSize), Brand.TextMuted);

            if (!action.IsEmpty)
            {
                var tintFill = tint;
                if (_hover == 1) tintFill = Brand.Darken(tintFill, _pressed == 1 ? 0.1 : 0.05);
                Brand.FillRounded(g, action, K(ActionRadius), tintFill);
                TextRenderer.DrawText(g, _notice.Button.Label ?? string.Empty, Brand.FontSmallSemibold, action, accent, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // The cross gets a background only while hovered, darker while pressed.
            if (_hover == 2) Brand.FillRounded(g, (RectangleF)cross, K(6), _pressed == 2 ? Brand.Darken(Brand.Neutral, 0.06) : Brand.Neutral);
            var crossSize = K(CrossGlyph);
            LineIcons.Draw(g, LineIcons.Glyph.X, new RectangleF(cross.X + (cross.Width - crossSize) / 2f, cross.Y + (cross.Height - crossSize) / 2f, crossSize, crossSize), Brand.TextMuted);
        }

        /// <summary>0 = body/title, 1 = action, 2 = dismiss, -1 = background.</summary>
        private int HitTest(Point p)
        {
            // Returns -1 with no notice or outside the client area; the cross and action boxes are
            // checked before falling back to the body.
            if (_notice == null || !ClientRectangle.Contains(p)) return -1;
            if (CrossBounds().Contains(p)) return 2;
            var action = ActionBounds();
            if (!action.IsEmpty && action.Contains(p)) return 1;
            return HasDetails ? 0 : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var target = HitTest(e.Location);
            if (target == _hover) return;
            _hover = target;
            // Shows a hand cursor over any clickable target and the default cursor over the
            // background.
            Cursor = target >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Skips the repaint when nothing was hovered or pressed.
            if (_hover == -1 && _pressed == -1) return;
            _hover = -1;
            _pressed = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // A press on the background records -1, which OnMouseUp treats as no click.
            _pressed = HitTest(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var was = _pressed;
            // The press state is cleared on every release, whatever the button, so the pressed
            // tint never sticks.
            _pressed = -1;
            Invalidate();
            // A click counts only for the left button, and only when the release lands on the same
            // target that was pressed; dragging off cancels it.
            if (e.Button != MouseButtons.Left || was < 0 || HitTest(e.Location) != was) return;
            // Code 2 raises DismissClicked, 1 raises ActionClicked, and 0 raises DetailsClicked.
            var handler = was == 2 ? DismissClicked : (was == 1 ? ActionClicked : DetailsClicked);
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
