using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{    // The checkout's discount-offer chip — a 24px accent pill drawn with the
    // accent-soft fill and accent text.
    internal sealed class OfferChip : Control
    {
        public const int DesignHeight = 24;
        internal const int PadX = 12;

        public OfferChip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The chip is display-only and never takes keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(200, DesignHeight);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
            Invalidate();
        }

        /// <summary>
        /// Returns 0 for empty text so no chip is reserved. Otherwise the result is the text's
        /// single-line width converted by Dpi.ToLayout, plus s(DesignHeight). At design scale that
        /// adds 24, which is PadX on each side, so text measuring 60 gives 84.
        /// </summary>
        internal static int LayoutWidth(Control owner, string text, Func<int, int> s)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // A pill carries one short line by definition: measure its natural width
            // instead of letting the text wrap and stack inside 24px and clip.
            int width = TextRenderer.MeasureText(text, Brand.FontSmallSemibold,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            return Dpi.ToLayout(owner, width) + s(DesignHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The background is already cleared, so a chip that is empty or under 3px leaves no
            // stale pill behind.
            if (Width <= 2 || Height <= 2 || string.IsNullOrEmpty(Text)) return;
            Brand.DrawPill(g, new Rectangle(0, 0, Width, Height), Text,
                Brand.FontSmallSemibold, Brand.AccentSoft, Brand.Accent, false);
        }
    }
}
