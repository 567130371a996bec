/*
 * Draws a one-line link with a custom look. Text is painted in the accent colour, and while the
 * mouse is over the control, tracked by enter and leave, it is drawn with an underlined copy of
 * the font. AlignRight and text changes only trigger a repaint. Clicks arrive through the
 * Control's standard Click event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// An inline text link: the accent colour in a semibold weight, underlined on hover, with a pointing-hand cursor.
    /// </summary>
    internal sealed class TextLink : Control
    {
        private bool _hover;
        private bool _alignRight;

        public TextLink()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodySemibold;
            ForeColor = Brand.Accent;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Size = new Size(200, 24);
        }

        /// <summary>
        /// The label's natural single-line width at the current font.
        /// </summary>
        internal int PreferredTextWidth
        {
            get
            {
                // The width is measured without GDI padding, and two pixels are added past the
                // bare run.
                return TextRenderer.MeasureText(Text ?? string.Empty, Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 2;
            }
        }

        public bool AlignRight
        {
            get { return _alignRight; }
            set
            {
                // An unchanged value returns early, so setting the same alignment costs no
                // repaint.
                if (_alignRight == value)
                {
                    return;
                }
                _alignRight = value;
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The control paints its own text, so the accessible name is copied from Text on each
            // change.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // While hovered, a new underlined font is built on every paint. The finally block
            // disposes it.
            var font = _hover ? new Font(Font, Font.Style | FontStyle.Underline) : Font;
            try
            {
                // Text wider than the client area is cut with an ellipsis. It is centred
                // vertically and placed left or right by AlignRight.
                TextRenderer.DrawText(g, Text ?? string.Empty, font, ClientRectangle, ForeColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | (_alignRight ? TextFormatFlags.Right : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            finally
            {
                // Only the temporary underlined copy is disposed. The control's own Font is left
                // alone.
                if (!ReferenceEquals(font, Font))
                {
                    font.Dispose();
                }
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        internal void PerformClickForTest()
        {
            // Raises Click directly, with no mouse event involved.
            OnClick(EventArgs.Empty);
        }
    }
}
