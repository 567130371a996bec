/*
 * Owner-drawn, clickable tile that paints an icon, a title and an optional subtitle in one of two
 * layouts, sizing every measurement from the control's actual height. OnPaint draws the row
 * layout, or hands off to PaintStacked when Stacked is set. Both layouts tint the background from
 * the hover and pressed flags, which the mouse handlers set and then invalidate. Scale and
 * ScaleStacked convert design pixels relative to the 64 and 124 design heights respectively.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    // Плитка «Выбор устройства». Размеры заданы для высоты 64 (центрированный вариант — 124)
    // и масштабируются по фактической высоте.
    //   • обычный вариант: закруглённое пятно 40 (r11) с иконкой слева, текст в 14 px от него,
    //     шеврон ›16 у правого края
    //   • центрированный вариант: пятно 40 на белом подложе над подписью, без шеврона
    internal sealed class DeviceTile : Control
    {
        public const int DesignHeight = 64;
        public const int StackedDesignHeight = 124;
        public const int RowFrom = 280;
        /// <summary>
        /// Design-pixel sizes at the design height, scaled before use; in the stacked layout Radius
        /// also serves as the horizontal text padding.
        /// </summary>
        private const int PadSide = 16, GlyphBox = 40, LeadGap = 14, TrailGap = 8, Chevron = 16, Radius = 12, GlyphRadius = 11;
        private bool _hover;
        private bool _pressed;

        public DeviceTile()
        {
            // Every pixel is drawn in OnPaint into a double buffer, and ResizeRedraw repaints on
            // resize because all geometry depends on Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // Turning off Selectable keeps the tile from taking keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodyBold;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            // The default height equals DesignHeight, so Scale returns design values unchanged
            // until the tile is resized.
            Size = new Size(520, DesignHeight);
        }

        public LineIcons.Glyph Glyph { get; set; }
        public string Subtitle { get; set; }

        /// <summary>Вариант с иконкой по центру и подписью под ней.</summary>
        public bool Stacked { get; set; }

        /// <summary>
        /// Integer scaling rounded to nearest by adding half the divisor before dividing, e.g.
        /// Scale(14, 48) = (672 + 32) / 64 = 11, where plain truncation of 10.5 would give 10.
        /// </summary>
        internal static int Scale(int value, int height) { return (value * height + DesignHeight / 2) / DesignHeight; }
        /// <summary>
        /// Same rounding against the stacked design height, e.g. ScaleStacked(40, 62) = (2480 + 62)
        /// / 124 = 20.
        /// </summary>
        internal static int ScaleStacked(int value, int height) { return (value * height + StackedDesignHeight / 2) / StackedDesignHeight; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // Clearing with BackColor fills the corners outside the rounded shape.
            g.Clear(BackColor);
            if (Stacked) { PaintStacked(g); return; }
            int h = Height, w = Width;
            int radius = Scale(Radius, h);
            // Pressed takes precedence over hover: the fill moves 10% toward the accent when
            // pressed, 5% when hovered, and stays at the plain background otherwise.
            double fraction = _pressed ? 0.10 : _hover ? 0.05 : 0d;
            Color fill = Brand.Mix(Brand.Bg, Brand.Accent, fraction);
            // The shape is inset by half a pixel on each side so it stays inside the client area.
            Brand.FillRounded(g, new RectangleF(0.5f, 0.5f, w - 1f, h - 1f), radius, fill);

            int x = Scale(PadSide, h);
            int glyphBox = Scale(GlyphBox, h);
            // The icon square is vertically centred; at height 64 it is 40 px tall and starts at y
            // = 12.
            RectangleF disc = new RectangleF(x, (h - glyphBox) / 2f, glyphBox, glyphBox);
            using (SolidBrush discBrush = new SolidBrush(Brand.Mix(Color.White, Brand.TextMuted, 0.12)))
            using (System.Drawing.Drawing2D.GraphicsPath dp = Brand.RoundedRect(disc, Scale(GlyphRadius, h)))
                g.FillPath(discBrush, dp);
            // The icon takes 55% of the square and is centred in it: 22 px with a 9 px margin at
            // design size.
            float side = glyphBox * 0.55f;
            LineIcons.Draw(g, Glyph, new RectangleF(disc.X + (glyphBox - side) / 2f, disc.Y + (glyphBox - side) / 2f,
                side, side), Brand.Text);
            // x becomes the text start, 16 + 40 + 14 = 70 at design height.
            x += glyphBox + Scale(LeadGap, h);

            // Шеврон у правого края; ширина текста уменьшается на его место.
            int right = w - Scale(PadSide, h);
            int chevronSize = Scale(Chevron, h);
            DrawChevronRight(g, new RectangleF(right - chevronSize, (h - chevronSize) / 2f,
                chevronSize, chevronSize), Brand.TextMuted);
            // At width 520 and height 64 the chevron spans 488–504, and the text's right edge
            // becomes 504 − 16 − 8 = 480, giving 410 px of text width.
            right -= chevronSize + Scale(TrailGap, h);

            // On very narrow tiles the width is clamped to zero rather than going negative.
            int textWidth = Math.Max(0, right - x);
            // Font heights are not scaled, so text keeps its size while the layout around it
            // scales.
            int titleH = Font.Height;
            bool twoLine = !string.IsNullOrEmpty(Subtitle);
            int subtitleH = twoLine ? Brand.FontSmall.Height : 0;
            // Centres the title, plus a two-design-pixel gap and the subtitle when there is one;
            // with h = 64, a 20 px title and a 17 px subtitle, top = (64 − 20 − 2 − 17) / 2 = 12.
            int top = (h - titleH - (twoLine ? Scale(2, h) + subtitleH : 0)) / 2;
            // A null Text draws as empty, and NoPrefix shows '&' literally instead of as a
            // mnemonic.
            TextRenderer.DrawText(g, Text ?? string.Empty, Font,
                new Rectangle(x, top, textWidth, titleH), Brand.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (twoLine)
                TextRenderer.DrawText(g, Subtitle, Brand.FontSmall,
                    new Rectangle(x, top + titleH + Scale(2, h), textWidth, subtitleH), Brand.TextMuted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Stacked layout: a white rounded square centred horizontally 18 design pixels from the
        /// top, with the title and subtitle centred below it; no chevron is drawn.
        /// </summary>
        private void PaintStacked(Graphics g)
        {
            int h = Height, w = Width;
            double fraction = _pressed ? 0.10 : _hover ? 0.05 : 0d;
            Color fill = Brand.Mix(Brand.Bg, Brand.Accent, fraction);
            Brand.FillRounded(g, new RectangleF(0.5f, 0.5f, w - 1f, h - 1f), ScaleStacked(Radius, h), fill);
            int glyphBox = ScaleStacked(GlyphBox, h);
            int top = ScaleStacked(18, h);
            RectangleF disc = new RectangleF((w - glyphBox) / 2f, top, glyphBox, glyphBox);
            using (SolidBrush discBrush = new SolidBrush(Color.White))
            using (System.Drawing.Drawing2D.GraphicsPath dp = Brand.RoundedRect(disc, ScaleStacked(GlyphRadius, h)))
                g.FillPath(discBrush, dp);
            float side = glyphBox * 0.55f;
            LineIcons.Draw(g, Glyph, new RectangleF(disc.X + (glyphBox - side) / 2f, disc.Y + (glyphBox - side) / 2f,
                side, side), Brand.Text);

            int padSide = ScaleStacked(Radius, h);
            int textWidth = Math.Max(0, w - padSide * 2);
            // The title starts 10 design pixels below the icon square, at 18 + 40 + 10 = 68 when
            // the height is 124.
            int titleTop = top + glyphBox + ScaleStacked(10, h);
            int titleH = Font.Height;
            TextRenderer.DrawText(g, Text ?? string.Empty, Font,
                new Rectangle(padSide, titleTop, textWidth, titleH), Brand.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (!string.IsNullOrEmpty(Subtitle))
            {
                int subtitleTop = titleTop + titleH + ScaleStacked(2, h);
                TextRenderer.DrawText(g, Subtitle, Brand.FontSmall,
                    new Rectangle(padSide, subtitleTop, textWidth, Brand.FontSmall.Height), Brand.TextMuted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Draws a '›' from three points whose tip sits at 66% of the width and mid-height; the
        /// stroke is width / 7 but never thinner than 1.5 px.
        /// </summary>
        private static void DrawChevronRight(Graphics g, RectangleF r, Color color)
        {
            using (Pen pen = new Pen(color, Math.Max(1.5f, r.Width / 7f)))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                g.DrawLines(pen, new PointF[]
                {
                    new PointF(r.X + r.Width * 0.36f, r.Y + r.Height * 0.20f),
                    new PointF(r.X + r.Width * 0.66f, r.Y + r.Height * 0.50f),
                    new PointF(r.X + r.Width * 0.36f, r.Y + r.Height * 0.80f),
                });
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        /// <summary>
        /// Leaving also clears the pressed state, so a press dragged off the tile does not stay
        /// tinted.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button shows the pressed tint.
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        }
        /// <summary>
        /// Any button release clears the pressed tint.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }

        /// <summary>
        /// Raises Click directly, without mouse input.
        /// </summary>
        internal void PerformClickForTest() { OnClick(EventArgs.Empty); }
    }
}
