/*
 * Paints a round notices button whose look follows an unread count and a critical flag, both set
 * from outside. Count and Critical repaint only when their value changes, and Count also keeps the
 * accessible description in step. OnPaint scales everything from a 26-unit design square. It fills
 * the ring for hover or press, draws the ring and an optional focus ring, and draws the bell
 * through DrawBell. When anything is unread it adds the count badge through DrawBadge. Hover and
 * Pressed are read from the base class.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The notices bell on the main screen: a bell in a thin ring. With nothing unread the ring and
    // the bell are grey; unread notices turn them accent and hang a badge with the count on the
    // ring; a critical unread notice turns the accent into the danger colour.
    internal sealed class BellButton : PressableControl
    {
        /// <summary>
        /// Every size drawn below is given for a square of this side and scaled to the actual size.
        /// </summary>
        internal const int DesignSize = 26;
        private const int BadgeSize = 13;

        private int _count;
        private bool _critical;

        public BellButton()
            : base(true)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = "Уведомления";
            Size = new Size(DesignSize, DesignSize);
        }

        /// <summary>Unread notices; 0 shows the plain grey bell.</summary>
        public int Count
        {
            get { return _count; }
            set
            {
                // Negative counts are treated as zero.
                int count = Math.Max(0, value);
                if (_count == count) return;
                _count = count;
                // Screen readers get the unread count as the description; zero clears it.
                AccessibleDescription = count > 0
                    ? "Новых: " + count.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
                Invalidate();
            }
        }

        /// <summary>Among the unread notices is a critical one.</summary>
        public bool Critical
        {
            get { return _critical; }
            set
            {
                // Critical only changes the drawing while Count is above zero.
                if (_critical == value) return;
                _critical = value;
                Invalidate();
            }
        }

        protected override Size DefaultSize
        {
            get { return new Size(DesignSize, DesignSize); }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claiming Return as an input key lets the control receive Enter instead of the form
            // treating it as a dialog key.
            if (keyData == Keys.Return) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            // Below 5 pixels a side there is no room to draw, so only the background is painted.
            if (Width <= 4 || Height <= 4) return;

            // scale is the shorter side over 26; at 39 by 39 it is 1.5, giving a ring 1.8 wide.
            float scale = Math.Min(Width, Height) / (float)DesignSize;
            float ringWidth = Math.Max(1f, 1.2f * scale);
            RectangleF ring = ControlShapes.Square(new RectangleF(0f, 0f, Width, Height));
            // The ring is inset by half its pen width plus half a pixel so the stroke stays inside
            // the control.
            ring.Inflate(-ringWidth / 2f - 0.5f, -ringWidth / 2f - 0.5f);

            bool unread = _count > 0;
            Color tone = _critical && unread ? Brand.Danger : Brand.Accent;
            // With nothing unread the ring and ink follow hover instead of the tone.
            Color ringColor = unread ? tone : Hover ? Brand.BorderStrong : Brand.Border;
            Color ink = unread ? tone : Hover ? Brand.Text : Brand.TextMuted;
            if (!Enabled)
            {
                ringColor = ControlShapes.Faded(ringColor, BackColor);
                ink = Brand.TextFaint;
            }

            Color fill = Pressed ? Brand.Track : Hover ? Brand.Mix(BackColor, Brand.Track, 0.6f) : BackColor;
            // The backdrop fill is skipped when disabled or when it would only repeat the
            // background.
            if (Enabled && fill != BackColor)
            {
                using (SolidBrush brush = new SolidBrush(fill))
                {
                    g.FillEllipse(brush, ring);
                }
            }
            using (Pen pen = new Pen(ringColor, ringWidth))
            {
                g.DrawEllipse(pen, ring);
            }
            // The focus ring sits 2 scaled units inside the outer ring and appears only when
            // keyboard cues are shown.
            if (Focused && ShowFocusCues)
            {
                using (Pen pen = new Pen(Color.FromArgb(150, Brand.Accent), 1.5f))
                {
                    g.DrawEllipse(pen, RectangleF.Inflate(ring, -2f * scale, -2f * scale));
                }
            }

            // The bell takes 13 of the 26 design units, centred in the ring.
            float bell = 13f * scale;
            DrawBell(g, new RectangleF(ring.X + (ring.Width - bell) / 2f, ring.Y + (ring.Height - bell) / 2f, bell, bell),
                ink, Math.Max(1.2f, 1.5f * scale));

            if (unread)
            {
                DrawBadge(g, ring, scale, Enabled ? tone : ControlShapes.Faded(tone, BackColor));
            }
        }

        /// <summary>
        /// The outline is one closed figure: a straight flare from the left rim up towards the
        /// dome, two Bézier curves over the top and the mirrored flare down to the right rim, with
        /// CloseFigure drawing the rim; the dome tops out at 8% of the box height and the rim sits
        /// at 74%.
        /// </summary>
        private static void DrawBell(Graphics g, RectangleF box, Color color, float width)
        {
            float cx = box.X + box.Width / 2f;
            float domeTop = box.Y + box.Height * 0.08f;
            float rimY = box.Y + box.Height * 0.74f;
            float half = box.Width * 0.30f;
            float flare = box.Width * 0.46f;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddLine(cx - flare, rimY, cx - half * 0.95f, rimY - box.Height * 0.16f);
                path.AddBezier(cx - half * 0.95f, rimY - box.Height * 0.16f,
                    cx - half, domeTop + box.Height * 0.08f, cx - half * 0.55f, domeTop, cx, domeTop);
                path.AddBezier(cx, domeTop, cx + half * 0.55f, domeTop,
                    cx + half, domeTop + box.Height * 0.08f, cx + half * 0.95f, rimY - box.Height * 0.16f);
                path.AddLine(cx + half * 0.95f, rimY - box.Height * 0.16f, cx + flare, rimY);
                path.CloseFigure();
                using (Pen pen = ControlShapes.LinePen(color, width))
                {
                    g.DrawPath(pen, path);
                    // The clapper is a lower half-ellipse hung just below the rim, 26% of the box
                    // wide.
                    float clapper = box.Width * 0.13f;
                    g.DrawArc(pen, cx - clapper, rimY + box.Height * 0.04f, clapper * 2f, clapper * 1.6f, 0f, 180f);
                }
            }
        }

        // The badge sits on the ring's upper right, cut out of the background so it reads on the ring.
        private void DrawBadge(Graphics g, RectangleF ring, float scale, Color tone)
        {
            // Counts above 9 show as "9+" to keep the badge short.
            string text = _count > 9 ? "9+" : _count.ToString(CultureInfo.InvariantCulture);
            float height = BadgeSize * scale;
            Font font = Brand.FontCaption;
            Size measured = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The badge is at least as wide as tall, so a single digit gives a circle and "9+" a
            // pill.
            float width = Math.Max(height, measured.Width + 5f * scale);
            // Right-aligned to the ring's edge plus a pixel, never past the control's own edge,
            // and flush with the top.
            float right = Math.Min(Width, ring.Right + 1f);
            RectangleF badge = new RectangleF(right - width, 0f, width, height);

            // The first fill, one scaled unit larger and in the background colour, cuts a gap
            // between badge and ring.
            Brand.FillRounded(g, RectangleF.Inflate(badge, 1f * scale, 1f * scale), height / 2f + scale, BackColor);
            Brand.FillRounded(g, badge, height / 2f, tone);
            TextRenderer.DrawText(g, text, font, Rectangle.Round(badge), Color.White,
                ControlShapes.SingleLine | TextFormatFlags.HorizontalCenter);
        }
    }
}
