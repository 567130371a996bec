using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The t.me/addlist bot-promo chip (T-354) — a self-painted pill
    /// color-mixed 10% accent at rest, double-buffered like
    /// <see cref="FlatButton"/>.
    ///
    /// Reused by every bot surface that ships the promo, and also the start
    /// window's CaptionStrip (T-381): both caption chips must wear the exact
    /// same pixels, so the design height <see cref="DesignHeight"/> (24)
    /// and the caption font live in this one control rather than in each
    /// host. The composition is 8px left padding — phone glyph — 8px gap —
    /// bold label — 12px right padding (design pixels, scaled by the band
    /// height). The width is measured from the label text.
    /// </summary>
    internal sealed class PromoChip : Control
    {
        /// <summary>The ride's native design height — the hosts scale it (T-381).</summary>
        public const int DesignHeight = 24;

        // The design constants the chip composes by.
        private const int PadLeft = 8;
        private const int PadRight = 12;
        private const int Gap = 8;
        private const int GlyphWidth = 8;
        private const int GlyphHeight = 14;

        private const double TintRest = 0.10;
        private const double TintHover = 0.16;
        private const double TintPressed = 0.24;

        private bool _hover;
        private bool _pressed;

        public PromoChip()
        {
            SetStyle(
                System.Windows.Forms.ControlStyles.UserPaint |
                System.Windows.Forms.ControlStyles.ResizeRedraw |
                System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer,
                true);
            // Clicking the chip never gives it focus.
            SetStyle(System.Windows.Forms.ControlStyles.Selectable, false);
            Font = Brand.FontSmallBold;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            // This width stays until Text or Font changes and FitToText runs.
            Size = new Size(96, DesignHeight);
        }

        /// <summary>The at-rest pill's exact tinted color (a pixel-test hook).</summary>
        public static Color RestBackground
        {
            get { return Brand.Mix(Brand.Bg, Brand.Accent, TintRest); }
        }

        /// <summary>
        /// Native-band scaling: a design length in the chip's own pixel
        /// space scaled into a band of <paramref name="height"/>, rounded
        /// to nearest (half up). MUST mirror the dialog's banner code
        /// exactly — its chip-band rule reads this scale to place the chip
        /// (T-381).
        /// </summary>
        internal static int Scale(int value, int height)
        {
            // Rounds to nearest by adding half of DesignHeight before the integer divide. For
            // example, Scale(8, 20) = (160 + 12) / 24 = 7, where the exact value is 6.67. The
            // dialog's banner placement depends on this rounding.
            return (value * height + (DesignHeight / 2)) / DesignHeight;
        }

        /// <summary>
        /// The preferred band width at a band <paramref name="height"/>:
        /// left padding, phone glyph, gap, bold label, right padding.
        /// Mirrors the dialog's banner measurement exactly.
        /// </summary>
        public int PreferredWidthFor(int height)
        {
            // These flags must match the DrawText flags in OnPaint, or the measured width won't
            // match the drawn label and it will be cut off with an ellipsis. NoPrefix keeps '&'
            // literal.
            int textWidth = TextRenderer.MeasureText(
                Text ?? string.Empty,
                Font,
                new Size(int.MaxValue, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.NoPrefix |
                System.Windows.Forms.TextFormatFlags.SingleLine |
                System.Windows.Forms.TextFormatFlags.NoPadding).Width;
            // Each term is rounded on its own, and OnPaint rounds the same terms the same way, so
            // the label starts where this width expects. The text width is not scaled because it
            // is already measured in the real font.
            return Scale(PadLeft, height) +
                Scale(GlyphWidth, height) +
                Scale(Gap, height) +
                textWidth +
                Scale(PadRight, height);
        }

        /// <summary>Lay the band exactly into its preferred width at its height.</summary>
        public void FitToText()
        {
            int width = PreferredWidthFor(Height);
            if (Width != width)
            {
                Width = width;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The width is refit at the current Height. A host that changes Height must call
            // FitToText again.
            FitToText();
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitToText();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // Clearing with BackColor fills the corners outside the pill.
            g.Clear(BackColor);

            // A disabled chip always shows the rest tint. When enabled, pressed takes precedence
            // over hover.
            double tint = !Enabled
                ? TintRest
                : _pressed
                    ? TintPressed
                    : _hover
                        ? TintHover
                        : TintRest;
            Color content = Enabled ? Brand.Accent : Brand.TextFaint;
            // A radius of half the height gives the pill fully round ends.
            Brand.FillRounded(
                g,
                new RectangleF(0, 0, Width, Height),
                Height / 2f,
                Brand.Mix(Brand.Bg, Brand.Accent, tint));

            // The height-scaled padding/glyph are layout pixels (chip-band
            // rule); the phone glyph is vertically centred in the band.
            int h = Height;
            int padLeft = Scale(PadLeft, h);
            int glyphWidth = Scale(GlyphWidth, h);
            int glyphHeight = Scale(GlyphHeight, h);
            DrawPhone(
                g,
                new RectangleF(padLeft, (h - glyphHeight) / 2f, glyphWidth, glyphHeight),
                content);

            int textLeft = padLeft + glyphWidth + Scale(Gap, h);
            TextRenderer.DrawText(
                g,
                Text ?? string.Empty,
                Font,
                Rectangle.FromLTRB(textLeft, 0, Math.Max(textLeft, Width - Scale(PadRight, h)), h),
                content,
                System.Windows.Forms.TextFormatFlags.EndEllipsis |
                System.Windows.Forms.TextFormatFlags.NoPrefix |
                System.Windows.Forms.TextFormatFlags.SingleLine |
                System.Windows.Forms.TextFormatFlags.VerticalCenter |
                System.Windows.Forms.TextFormatFlags.NoPadding);
        }

        private static void DrawPhone(Graphics g, RectangleF r, Color color)
        {
            float centerX = r.X + (r.Width / 2f);
            using (Pen pen = new Pen(color, 1.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // The path is inset by half the 1.5px pen width so the stroke stays inside the
                // glyph rectangle.
                using (GraphicsPath body = Brand.RoundedRect(new RectangleF(r.X + 0.75f, r.Y + 0.75f, r.Width - 1.5f, r.Height - 1.5f), r.Width * 0.25f))
                {
                    g.DrawPath(pen, body);
                }

                float speakerY = r.Y + (r.Height * 0.2f);
                g.DrawLine(pen, centerX - (r.Width * 0.18f), speakerY, centerX + (r.Width * 0.18f), speakerY);
            }

            using (SolidBrush brush = new SolidBrush(color))
            {
                // The dot is never smaller than 1.5px, so it stays visible in short bands.
                float dot = Math.Max(1.5f, r.Width * 0.22f);
                g.FillEllipse(brush, centerX - (dot / 2f), r.Bottom - (r.Height * 0.2f) - (dot / 2f), dot, dot);
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // A disabled control receives no mouse events, so a hover or press flag set before
            // disabling would stay set. Clearing both here prevents that.
            _hover = false;
            _pressed = false;
            Invalidate();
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
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release clears the pressed state, even though only the left button sets
            // it.
            _pressed = false;
            Invalidate();
        }
    }
}
