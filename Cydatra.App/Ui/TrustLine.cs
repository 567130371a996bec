using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{    // One trust sentence in the checkout's card stack. A Label cannot reserve the
    // glyph column independently of the text, so the host measures the text at its
    // real width and reserves exactly that.
    internal sealed class TrustLine : Control
    {
        internal const int GlyphSize = 14, TextInset = 22, GlyphTop = 1;

        private readonly Control _owner;

        /// <summary>
        /// owner may be null. Scaling then stays in design units, as it does before the owner has a
        /// handle.
        /// </summary>
        public TrustLine(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Text = "Оплата проходит на странице платёжного провайдера — приложение не видит и не хранит данные карты.";
            Size = new Size(554, 32);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
            Invalidate();
        }

        private int S(int value)
        {
            return _owner == null || !_owner.IsHandleCreated ? value : Dpi.Scale(_owner, value);
        }

        // Measured at the given width minus the glyph column and the inset, so the
        // host sizes this control to exactly what this reports.
        public int Arrange(int width)
        {
            // The text width is the host width less the 22px glyph column. A width at or below the
            // inset measures as empty.
            int available = Math.Max(0, width - S(TextInset));
            // 15 is the 14px glyph's own band with the 1px top inset: a line that
            // measures shorter must not outgrow the icon it hangs next to.
            return Math.Max(string.IsNullOrEmpty(Text) || available <= 0 ? 0
                : ContentView.MeasureTextFor(_owner, Text, Brand.FontSmall, available), S(15));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Paint scales against this control, while Arrange scales against the owner.
            int glyph = Dpi.Scale(this, GlyphSize);
            LineIcons.Draw(g, LineIcons.Glyph.Lock,
                new RectangleF(0, Dpi.Scale(this, 1), glyph, glyph), Brand.TextSubtle);
            int left = Dpi.Scale(this, TextInset);
            Rectangle r = new Rectangle(left, 0, Math.Max(0, Width - left), Height);
            // The lock glyph is drawn even when the text is empty or there is no room for it.
            if (r.Width <= 0 || string.IsNullOrEmpty(Text)) return;
            TextRenderer.DrawText(g, Text, Brand.FontSmall, r, Brand.TextSubtle,
                ContentView.FlagsFor(Text, Brand.FontSmall, r.Width) | TextFormatFlags.Default);
        }
    }
}
