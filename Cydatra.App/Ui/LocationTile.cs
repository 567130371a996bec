/*
 * Paints one row of a location list: a leading icon, a title with an optional pill and a subtitle,
 * and trailing marks for selection, link navigation and ping. The caller sets Text and the plain
 * properties, none of which repaint by themselves, so changes show at the next paint. OnPaint
 * picks the fill and border first, places the leading icon from the left and the trailing items
 * from the right, and gives the title block the width in between, shrinking the title font when it
 * does not fit. Dimmed veils the tile and blocks Click, and hover and press only change the tint.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Cydatra.App.Ui
{
    internal sealed class LocationTile : Control
    {
        /// <summary>
        /// Height at which the layout constants are given; this control's Scale divides by 60
        /// rather than the button's 36.
        /// </summary>
        public const int DesignHeight = 60;
        private const int PadSide = 14, FlagSize = 32, BadgeSize = 36, LeadGap = 12, TrailGap = 8;
        /// <summary>
        /// Three bars 4 wide with 2 between them, growing from 6 by 4 per bar, so 6, 10 and 14 high
        /// at design height.
        /// </summary>
        private const int CheckSize = 20, BarWidth = 4, BarGap = 2, BarBase = 6, BarStep = 4;
        private const int PillHeight = 20, PillPad = 8, PillGap = 8, Radius = 12;
        private bool _hover, _pressed;

        public LocationTile()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodyBold;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            Size = new Size(260, DesignHeight);
            SubtitleColor = Brand.TextMuted;
        }

        /// <summary>
        /// Drawn through LocationFlags, so a code without an image still shows the globe.
        /// </summary>
        public string FlagCode { get; set; }
        public bool IsAuto { get; set; }
        public string Pill { get; set; }
        public string Subtitle { get; set; }
        public Color SubtitleColor { get; set; }
        public bool SubtitleBold { get; set; }
        public string PingText { get; set; }
        public Color PingColor { get; set; }
        /// <summary>
        /// Lit bars out of three. A negative value hides the bars and their space, while the
        /// default 0 shows three unlit bars.
        /// </summary>
        public int Bars { get; set; }
        public bool Selected { get; set; }
        public bool Dimmed { get; set; }
        public bool LinkStyle { get; set; }

        /// <summary>
        /// Records which title font the most recent paint chose.
        /// </summary>
        internal Font TitleFontUsed { get; private set; }

        internal static int Scale(int value, int height)
        {
            // Rounds to nearest; at height 48, Scale(14, 48) is (672 + 30) / 60 = 11.
            return (value * height + DesignHeight / 2) / DesignHeight;
        }

        internal static Color BarsColor(int lit)
        {
            // Three lit bars use Success and two use Warn; every other count, including 0, 1 and
            // anything above 3, uses Danger.
            switch (lit)
            {
                case 2: return Brand.Warn;
                case 3: return Brand.Success;
                default: return Brand.Danger;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            int h = Height, w = Width;
            int radius = Scale(Radius, h);

            Color fill;
            // Selected takes a light accent fill; otherwise the tint on Bg rises with hover and
            // press but stays zero while Dimmed.
            if (Selected) fill = Brand.Mix(Color.White, Brand.Accent, 0.08);
            else
            {
                double tint = Dimmed ? 0 : _pressed ? 0.10 : (_hover ? 0.05 : 0);
                fill = Brand.Mix(Brand.Bg, Brand.Accent, tint);
            }
            RectangleF bounds = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            // LinkStyle replaces whichever fill was chosen above with its own lighter hover and
            // press steps on white.
            if (LinkStyle) fill = Brand.Mix(Color.White, Brand.Accent, _pressed ? 0.08 : (_hover ? 0.04 : 0));
            Brand.FillRounded(g, bounds, radius, fill);
            // Selected takes precedence over LinkStyle for the border; the selected border grows
            // with height but is never thinner than 2 pixels.
            if (Selected)
                Brand.StrokeRounded(g, new RectangleF(0, 0, w, h), radius, Brand.Accent, Math.Max(2f, h / 30f));
            else if (LinkStyle)
                Brand.StrokeRounded(g, new RectangleF(0, 0, w, h), radius, Brand.BorderStrong, 1f);

            // Leading icon.
            int left = Scale(PadSide, h);
            // Leading icon precedence: the link bubble, then the bolt badge for IsAuto, then the
            // flag; left advances past whichever is drawn.
            if (LinkStyle)
            {
                // Speech bubble with a plus.
                int icon = Scale(22, h);
                DrawBubblePlus(g, new RectangleF(left, (h - icon) / 2f, icon, icon), Brand.Accent);
                left += icon;
            }
            else if (IsAuto)
            {
                int badge = Scale(BadgeSize, h);
                RectangleF rect = new RectangleF(left, (h - badge) / 2f, badge, badge);
                // The badge tint is mixed from the current fill, so it follows hover, press and
                // selection.
                using (SolidBrush b = new SolidBrush(Brand.Mix(fill, Brand.Accent, 0.14))) g.FillEllipse(b, rect);
                float size = badge * 0.52f;
                LocationButton.DrawBolt(g, new RectangleF(rect.X + (badge - size) / 2f, rect.Y + (badge - size) / 2f, size, size), Brand.Accent);
                left += badge;
            }
            else
            {
                int flag = Scale(FlagSize, h);
                LocationFlags.Draw(g, new RectangleF(left, (h - flag) / 2f, flag, flag), FlagCode,
                    Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), Brand.TextMuted);
                left += flag;
            }
            left += Scale(LeadGap, h);

            // Trailing affordances.
            int right = w - Scale(PadSide, h);
            // Trailing items are placed from the right edge inward: check mark, then chevron, then
            // the ping and bars column.
            if (Selected)
            {
                int check = Scale(CheckSize, h);
                DrawCheck(g, new RectangleF(right - check, (h - check) / 2f, check, check));
                right -= check + Scale(TrailGap, h);
            }
            if (LinkStyle)
            {
                // The chevron box reuses the side padding as its size.
                int chev = Scale(PadSide, h);
                DrawChevronRight(g, new RectangleF(right - chev, (h - chev) / 2f, chev, chev), Brand.TextMuted);
                right -= chev + Scale(TrailGap, h);
            }

            int pingW = string.IsNullOrEmpty(PingText) ? 0 : Measure(PingText, Brand.FontSmallBold);
            // At design height, Scale(16, h) equals three bars plus two gaps, 3 × 4 + 2 × 2.
            int barsW = Bars >= 0 ? Scale(16, h) : 0;
            // Ping text and bars share one column as wide as the wider of the two, stacked and
            // centred vertically.
            int indW = Math.Max(pingW, barsW);
            if (indW > 0)
            {
                int pingH = pingW > 0 ? Brand.FontSmallBold.Height : 0;
                // At height 60 with both present, the block is the ping font height plus a gap of
                // 4 plus bars 14 high, centred by halving the leftover height.
                int barsH = Bars >= 0 ? Scale(BarBase + BarStep * 2, h) : 0;
                int gap = pingW > 0 && Bars >= 0 ? Scale(4, h) : 0;
                int blockH = pingH + gap + barsH;
                int top = (h - blockH) / 2;
                if (pingW > 0)
                    TextRenderer.DrawText(g, PingText, Brand.FontSmallBold,
                        new Rectangle(right - pingW, top, pingW, pingH),
                        PingColor, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (Bars >= 0)
                    DrawBars(g, right - barsW, top + pingH + gap, h, Bars);
                right -= indW + Scale(8, h);
            }

            // Despite its name this is the width available to the text, not an x coordinate; the
            // subtitle uses it as its width.
            int textRight = Math.Max(0, right - left);
            // The pill's width and gap are subtracted before choosing the title font, so a pill
            // can push the title down to the smaller font.
            Font titleFont = FitTitle(Text, textRight - (string.IsNullOrEmpty(Pill) ? 0 : PillWidth(h) + Scale(8, h)));
            TitleFontUsed = titleFont;
            int titleH = titleFont.Height;
            bool hasSub = !string.IsNullOrEmpty(Subtitle);
            Font subFont = SubtitleBold ? Brand.FontSmallBold : Brand.FontSmall;
            int subH = hasSub ? subFont.Height : 0;
            int blockHeight = titleH + (hasSub ? Scale(2, h) + subH : 0);
            int y = (h - blockHeight) / 2;
            // The title box is clamped to the measured text width so the pill sits right after the
            // title rather than at the far edge.
            int titleWidth = Math.Max(0, Math.Min(textRight - (string.IsNullOrEmpty(Pill) ? 0 : PillWidth(h) + Scale(PillGap, h)), Measure(Text, titleFont)));

            TextRenderer.DrawText(g, Text ?? string.Empty, titleFont,
                new Rectangle(left, y, Math.Max(0, titleWidth), titleH),
                (Selected || LinkStyle) ? Brand.Accent : Brand.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (!string.IsNullOrEmpty(Pill))
            {
                int pillH = Scale(PillHeight, h);
                // The pill is centred vertically on the title line.
                Rectangle pillRect = new Rectangle(left + titleWidth + Scale(PillGap, h), y + (titleH - pillH) / 2, PillWidth(h), pillH);
                Brand.FillRounded(g, pillRect, pillH / 2f, Brand.SuccessSoft);
                TextRenderer.DrawText(g, Pill, Brand.FontSmallBold, pillRect, Brand.Success,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            if (hasSub)
                TextRenderer.DrawText(g, Subtitle, subFont, new Rectangle(left, y + titleH + Scale(2, h), textRight, subH),
                    SubtitleColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (Dimmed)
                using (SolidBrush veil = new SolidBrush(Color.FromArgb(128, BackColor))) g.FillRectangle(veil, 0, 0, w, h);
        }

        private int PillWidth(int h)
        {
            // Pill text width plus padding on both sides, or zero when there is no pill.
            return string.IsNullOrEmpty(Pill) ? 0 : Measure(Pill, Brand.FontSmallBold) + Scale(PillPad, h) * 2;
        }

        private static Font FitTitle(string text, int width)
        {
            // Only two sizes: body bold when the text fits, small bold otherwise, which the
            // ellipsis may still truncate.
            return Measure(text, Brand.FontBodyBold) <= width ? Brand.FontBodyBold : Brand.FontSmallBold;
        }

        private static int Measure(string text, Font font)
        {
            return TextRenderer.MeasureText(text ?? string.Empty, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private static void DrawBars(Graphics g, int left, int top, int h, int lit)
        {
            Color on = BarsColor(lit), off = Brand.Mix(Color.White, Brand.TextMuted, 0.25);
            // All bars share a baseline at the tallest bar's height, so shorter bars rise from the
            // same bottom line.
            int width = Scale(BarWidth, h), gap = Scale(BarGap, h), baseline = top + Scale(BarBase + BarStep * 2, h);
            for (int i = 0; i < 3; i++)
            {
                int barHeight = Scale(BarBase + BarStep * i, h);
                int barLeft = left + i * (width + gap);
                RectangleF bar = new RectangleF(barLeft, baseline - barHeight, width, barHeight);
                // Bar i is lit when i is below lit, so a value of 2 colours the first two bars.
                Brand.FillRounded(g, bar, width / 2f, i < lit ? on : off);
            }
        }

        private static void DrawChevronRight(Graphics g, RectangleF r, Color color)
        {
            using (Pen p = new Pen(color, Math.Max(1.5f, r.Width / 7f)))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                p.LineJoin = LineJoin.Round;
                // Points at 36%, 66% and 36% across form a right-pointing arrow.
                g.DrawLines(p, new[]
                {
                    new PointF(r.X + r.Width * 0.36f, r.Y + r.Height * 0.20f),
                    new PointF(r.X + r.Width * 0.66f, r.Y + r.Height * 0.50f),
                    new PointF(r.X + r.Width * 0.36f, r.Y + r.Height * 0.80f)
                });
            }
        }

        private static void DrawBubblePlus(Graphics g, RectangleF r, Color color)
        {
            using (Pen pen = new Pen(color, Math.Max(1.5f, r.Width / 12f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // The bubble body spans the upper 62% of the box, leaving room for the tail, which
                // reaches down to 92% of the height.
                RectangleF body = new RectangleF(r.X + r.Width * 0.08f, r.Y + r.Height * 0.10f,
                    r.Width * 0.84f, r.Height * 0.62f);
                using (GraphicsPath path = Brand.RoundedRect(body, r.Width * 0.14f)) g.DrawPath(pen, path);
                g.DrawLines(pen, new[]
                {
                    new PointF(body.X + body.Width * 0.22f, body.Bottom),
                    new PointF(body.X + body.Width * 0.14f, r.Y + r.Height * 0.92f),
                    new PointF(body.X + body.Width * 0.44f, body.Bottom)
                });
                float cx = body.X + body.Width / 2f, cy = body.Y + body.Height / 2f;
                // Each plus arm extends 24% of the body height from the centre.
                float arm = body.Height * 0.24f;
                g.DrawLine(pen, cx - arm, cy, cx + arm, cy);
                g.DrawLine(pen, cx, cy - arm, cx, cy + arm);
            }
        }

        /// <summary>
        /// Fills the circle with Accent.
        /// </summary>
        internal static void DrawCheck(Graphics g, RectangleF r) { DrawCheck(g, r, Brand.Accent); }

        internal static void DrawCheck(Graphics g, RectangleF r, Color fill)
        {
            using (SolidBrush b = new SolidBrush(fill)) g.FillEllipse(b, r);
            using (Pen p = new Pen(Color.White, Math.Max(1.5f, r.Width / 9f)))
            {
                p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                // A white tick over the filled circle, its stroke never thinner than 1.5 pixels.
                g.DrawLines(p, new[]
                {
                    new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.52f),
                    new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.67f),
                    new PointF(r.X + r.Width * 0.72f, r.Y + r.Height * 0.36f)
                });
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
        /// <summary>
        /// A Dimmed tile never shows the pressed tint.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left && !Dimmed) { _pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
        /// <summary>
        /// Returning before base.OnClick keeps Click handlers from running for a Dimmed tile.
        /// </summary>
        protected override void OnClick(EventArgs e) { if (Dimmed) return; base.OnClick(e); }
        internal void PerformClickForTest() { OnClick(EventArgs.Empty); } // exposes the guarded click path to tests
    }
}
