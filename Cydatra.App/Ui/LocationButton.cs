/*
 * Draws a pill-shaped location selector with a muted caption, a flag or fallback icon, the
 * location label, an optional coloured ping readout with a dot, and a trailing chevron. Callers
 * change the content by replacing the whole View. The View setter starts or stops a spinner timer
 * that animates the flag slot while Switching is set, and OnVisibleChanged repeats that check.
 * Spacing comes from design-height constants passed through Scale. Text widths use the same
 * measuring flags in PreferredWidthFor and OnPaint, so the preferred width matches what gets
 * painted.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    internal sealed class LocationButton : Control
    {
        /// <summary>
        /// Height at which the spacing constants below are given; Scale converts them to the actual
        /// height.
        /// </summary>
        public const int DesignHeight = 36;
        public const string Caption = "Сервер";
        /// <summary>
        /// Gaps and icon sizes in pixels at DesignHeight, listed in the order they are laid out.
        /// </summary>
        private const int PadLeft = 14, PadRight = 10, CaptionGap = 10, FlagSize = 20, FlagGap = 8, PingGap = 10, DotSize = 7, DotGap = 5, ChevronGap = 8, ChevronSize = 12;
        /// <summary>
        /// Fractions handed to Brand.Mix against Accent: the background tint at rest, on hover and
        /// when pressed, and the border tint.
        /// </summary>
        private const double TintRest = 0.07, TintHover = 0.12, TintPressed = 0.18, BorderTint = 0.30;

        /// <summary>
        /// Never null, because the View setter substitutes this same default when given null, so
        /// paint code reads _view members without checks.
        /// </summary>
        private LocationButtonView _view = new LocationButtonView { Label = "Авто" };
        private bool _hover, _pressed;
        /// <summary>
        /// Created on first need by SyncSpinner and released in Dispose.
        /// </summary>
        private Timer _spin;
        private int _spinAngle;

        public LocationButton()
        {
            // ResizeRedraw repaints on every size change because the whole layout scales with
            // Height; double buffering keeps each spinner tick from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking the button does not take keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodySemibold;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            Size = new Size(216, DesignHeight);
        }

        public LocationButtonView View
        {
            get { return _view; }
            // Replacing the view re-evaluates the spinner, since the new view may start or end
            // Switching.
            set { _view = value ?? new LocationButtonView { Label = "Авто" }; SyncSpinner(); Invalidate(); }
        }

        public string DisplayText
        {
            get
            {
                string s = Caption + " · " + (_view.Label ?? string.Empty);
                // Unlike the painted layout, the ping part appears whenever Ms has a value, even
                // while Switching.
                return _view.Ms.HasValue ? s + " · " + PingText(_view.Ms.Value) : s;
            }
        }

        /// <summary>
        /// Invariant culture keeps the digits plain whatever the user's locale.
        /// </summary>
        public static string PingText(int ms) { return ms.ToString(CultureInfo.InvariantCulture) + " мс"; }

        public static Color PingColor(int ms)
        {
            // Any quality other than Good or Fair falls to the danger colour.
            switch (LocationPolicy.QualityOf(ms))
            {
                case PingQuality.Good: return Brand.Success;
                case PingQuality.Fair: return Brand.Warn;
                default: return Brand.Danger;
            }
        }

        /// <summary>
        /// Rounds to nearest by adding half the divisor before integer division, e.g. Scale(14, 48)
        /// is (672 + 18) / 36 = 19 where 14 × 48 / 36 is 18.67.
        /// </summary>
        internal static int Scale(int value, int height) { return (value * height + DesignHeight / 2) / DesignHeight; }

        public int PreferredWidthFor(int height)
        {
            // Sums the same segments OnPaint lays out, with the caption measured in FontBody and
            // the label and ping in Font, just as they are drawn.
            int w = Scale(PadLeft, height) + Measure(Caption, Brand.FontBody) + Scale(CaptionGap, height) +
                    Scale(FlagSize, height) + Scale(FlagGap, height) + Measure(_view.Label, Font);
            // Same condition OnPaint uses for drawing the ping, so the reserved width and the
            // painted content agree.
            if (_view.Ms.HasValue && !_view.Switching)
                w += Scale(PingGap, height) + Scale(DotSize, height) + Scale(DotGap, height) + Measure(PingText(_view.Ms.Value), Font);
            return w + Scale(ChevronGap, height) + Scale(ChevronSize, height) + Scale(PadRight, height);
        }

        private static int Measure(string text, Font font)
        {
            // Unbounded size and NoPadding match DrawText's flags, so measured widths equal drawn
            // widths; null measures as empty.
            return TextRenderer.MeasureText(text ?? string.Empty, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            int height = Height, width = Width;
            // A disabled button always paints the rest tint; otherwise pressed takes precedence
            // over hover.
            double tint = !Enabled ? TintRest : _pressed ? TintPressed : _hover ? TintHover : TintRest;
            // The half-pixel inset keeps the one-pixel border on pixel centres inside the bounds,
            // and a radius of half the height makes the ends fully round.
            RectangleF rect = new RectangleF(0.5f, 0.5f, width - 1f, height - 1f);
            Brand.FillRounded(g, rect, height / 2f, Brand.Mix(BackColor, Brand.Accent, tint));
            Brand.StrokeRounded(g, rect, height / 2f, Brand.Mix(BackColor, Brand.Accent, BorderTint), 1f);

            // Chevron and ping are placed from the right edge inward, then caption, flag and label
            // from the left, and the label gets whatever width remains.
            int left = Scale(PadLeft, height), right = width - Scale(PadRight, height);
            int chevron = Scale(ChevronSize, height);
            int chevronLeft = right - chevron;
            DrawChevron(g, new RectangleF(chevronLeft, (height - chevron) / 2f, chevron, chevron), Brand.Accent);
            int valueRight = chevronLeft - Scale(ChevronGap, height);

            int captionWidth = Measure(Caption, Brand.FontBody);
            // Clipping the caption at valueRight keeps a very narrow button from painting it over
            // the chevron.
            DrawText(g, Caption, Brand.FontBody, Brand.TextMuted, left, Math.Min(valueRight, left + captionWidth), height);
            left += captionWidth + Scale(CaptionGap, height);

            int flag = Scale(FlagSize, height);
            RectangleF flagRect = new RectangleF(left, (height - flag) / 2f, flag, flag);
            // Flag slot precedence: spinner while Switching, then the flag image (or
            // LocationFlags' globe fallback), then the bolt when no code is set.
            if (_view.Switching)
                DrawSpinner(g, flagRect, Brand.Accent, _spinAngle);
            else if (!string.IsNullOrEmpty(_view.FlagCode))
                LocationFlags.Draw(g, flagRect, _view.FlagCode, Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), Brand.TextMuted);
            else
                DrawBolt(g, flagRect, Brand.Accent);
            left += flag + Scale(FlagGap, height);

            int labelRight = valueRight;
            if (_view.Ms.HasValue && !_view.Switching)
            {
                string ping = PingText(_view.Ms.Value);
                int pingWidth = Measure(ping, Font);
                Color color = PingColor(_view.Ms.Value);
                // Example at height 36 with a 40-pixel ping: pingLeft is valueRight − 40, the
                // dot's left edge (dotRight) is valueRight − 52 after the 5 gap and 7 dot, and the
                // label ends 10 earlier at valueRight − 62.
                int pingLeft = valueRight - pingWidth;
                DrawText(g, ping, Font, color, pingLeft, valueRight, height);
                int dot = Scale(DotSize, height);
                int dotRight = pingLeft - Scale(DotGap, height) - dot;
                using (SolidBrush brush = new SolidBrush(color))
                    g.FillEllipse(brush, dotRight, (height - dot) / 2f, dot, dot);
                labelRight = dotRight - Scale(PingGap, height);
            }
            // Math.Max gives the label zero width rather than a negative one when caption and ping
            // leave no room.
            DrawText(g, _view.Label, Font, Brand.Text, left, Math.Max(left, labelRight), height);
        }

        private static void DrawText(Graphics g, string text, Font font, Color color, int left, int right, int height)
        {
            // EndEllipsis truncates text that does not fit; clamping right to left keeps the
            // rectangle width from going negative.
            TextRenderer.DrawText(g, text ?? string.Empty, font,
                Rectangle.FromLTRB(left, 0, Math.Max(left, right), height), color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private static void DrawChevron(Graphics g, RectangleF r, Color color)
        {
            // The stroke is a seventh of the box width, but never under 1.5 pixels, so the chevron
            // stays visible at small heights.
            using (Pen p = new Pen(color, Math.Max(1.5f, r.Width / 7f)))
            {
                p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                // The three points form a downward V from 35% to 68% of the box height.
                float my = r.Y + r.Height * 0.35f, ny = r.Y + r.Height * 0.68f;
                g.DrawLines(p, new[]
                {
                    new PointF(r.X + r.Width * 0.18f, my),
                    new PointF(r.X + r.Width * 0.50f, ny),
                    new PointF(r.X + r.Width * 0.82f, my)
                });
            }
        }

        internal static void DrawBolt(Graphics g, RectangleF r, Color color)
        {
            float[,] pts =
            {
                {0.60f, 0.05f}, {0.22f, 0.57f}, {0.47f, 0.57f}, {0.38f, 0.95f}, {0.78f, 0.43f}, {0.53f, 0.43f}
            };
            PointF[] points = new PointF[pts.GetLength(0)];
            for (int i = 0; i < points.Length; i++)
                points[i] = new PointF(r.X + r.Width * pts[i, 0], r.Y + r.Height * pts[i, 1]);
            using (SolidBrush brush = new SolidBrush(color))
                g.FillPolygon(brush, points);
        }

        internal static void DrawSpinner(Graphics g, RectangleF r, Color color, int angle)
        {
            // With a 20-pixel slot the ring is inset 2.8 pixels and both pens are about 2.2 pixels
            // wide.
            float inset = r.Width * 0.14f;
            RectangleF arc = RectangleF.FromLTRB(r.Left + inset, r.Top + inset, r.Right - inset, r.Bottom - inset);
            using (Pen track = new Pen(Brand.Mix(Color.White, color, TintPressed), Math.Max(1.5f, r.Width / 9f)))
            using (Pen head = new Pen(color, Math.Max(1.5f, r.Width / 9f)))
            {
                head.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                head.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawEllipse(track, arc);
                // A 270-degree head over a faint full-circle track; advancing angle turns it.
                g.DrawArc(head, arc, angle, 270);
            }
        }

        private void SyncSpinner()
        {
            // The timer runs only while a switch is shown and the control is visible, so a hidden
            // button gets no ticks.
            if (_view.Switching && Visible)
            {
                if (_spin == null)
                {
                    _spin = new Timer { Interval = 60 };
                    // 24 degrees every 60 ms is one turn per 15 ticks, about 0.9 seconds, and the
                    // modulo keeps the angle within 0–359.
                    _spin.Tick += (s, ev) => { _spinAngle = (_spinAngle + 24) % 360; Invalidate(); };
                }
                if (!_spin.Enabled) _spin.Start();
            }
            else if (_spin != null && _spin.Enabled) _spin.Stop();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            SyncSpinner();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _spin != null) { _spin.Stop(); _spin.Dispose(); _spin = null; }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Clearing hover and pressed prevents a stale highlight when the button is re-enabled
        /// without the pointer moving.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); _hover = false; _pressed = false; Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
        /// <summary>
        /// Only the left button shows the pressed state, while any button release clears it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
    }
}
