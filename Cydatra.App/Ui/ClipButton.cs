/*
 * Paints a round, focusable push button with a paper-clip glyph. Hovering or pressing fills a
 * circle behind the glyph and darkens its ink from muted to full text colour. Focus adds a faint
 * accent ring just inside that circle. Disabling clears Hover and Pressed, so the button does not
 * come back lit. DrawClip traces the clip as one open path in a frame turned 45° about the centre
 * of the glyph box, then restores the Graphics state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The chat composer's attach button: a paper clip in a round hover target.
    internal sealed class ClipButton : PressableControl
    {
        private const int GlyphSize = 18;

        public ClipButton()
            : base(false)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = "Приложить фото";
            Size = new Size(34, 34);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Clears both states so a hover or press that started before the button was disabled
            // does not carry over once it is enabled again.
            if (!Enabled)
            {
                Hover = false;
                Pressed = false;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            if (Width <= 4 || Height <= 4) return;

            RectangleF target = ControlShapes.Square(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f));
            if (Enabled && (Hover || Pressed))
            {
                // A press fills with Track itself; hover uses a 60% mix from the background toward
                // Track, so it is lighter.
                using (SolidBrush brush = new SolidBrush(Pressed ? Brand.Track : Brand.Mix(BackColor, Brand.Track, 0.6f)))
                {
                    g.FillEllipse(brush, target);
                }
            }
            if (Focused && ShowFocusCues)
            {
                // Alpha 150 softens the accent; the ring sits one pixel inside the circle so it
                // stays within the bounds.
                using (Pen pen = new Pen(Color.FromArgb(150, Brand.Accent), 1.5f))
                {
                    g.DrawEllipse(pen, RectangleF.Inflate(target, -1f, -1f));
                }
            }

            // The glyph takes the smaller of 62% of the target and the scaled 18. With a 33-pixel
            // target at unchanged scale, 0.62 × 33 ≈ 20.5, so the glyph is 18 and the pen max(1.4,
            // 18/11) ≈ 1.64.
            float size = Math.Min(target.Width * 0.62f, Dpi.Scale(this, GlyphSize));
            RectangleF box = new RectangleF(target.X + (target.Width - size) / 2f, target.Y + (target.Height - size) / 2f, size, size);
            Color ink = !Enabled ? Brand.TextFaint : Hover || Pressed ? Brand.Text : Brand.TextMuted;
            DrawClip(g, box, ink, Math.Max(1.4f, size / 11f));
        }

        // A paper clip tilted 45°: a wire spiral of an inner loop inside an outer loop, joined at the top.
        private static void DrawClip(Graphics g, RectangleF box, Color color, float width)
        {
            // Save and Restore in finally keep the translation and rotation from leaking into
            // later drawing, even if drawing throws.
            GraphicsState state = g.Save();
            try
            {
                // Moving the origin to the box centre before rotating turns the clip about its own
                // middle, so the path can be written upright around zero.
                g.TranslateTransform(box.X + box.Width / 2f, box.Y + box.Height / 2f);
                g.RotateTransform(45f);

                float h = box.Height * 1.1f;
                float top = -h / 2f;
                float bottom = h / 2f;
                float ro = box.Width * 0.22f;               // outer loop half-width
                float ri = ro * 0.5f;                       // inner loop half-width
                float rt = (ro + ri) / 2f;                  // the top bend joins the inner left and outer right legs
                // The top bend is centred at ct and has radius rt, so it spans x from -ri to ro.
                // For an 18-wide box: ro = 3.96, ri = 1.98, rt = 2.97, ct = 0.99.
                float ct = (ro - ri) / 2f;
                float innerTop = top + h * 0.32f;
                float innerBottom = bottom - h * 0.18f;

                using (GraphicsPath path = new GraphicsPath())
                {
                    // The wire runs down the inner right leg, round the inner bottom, up the inner
                    // left leg, over the top bend, down the outer right leg, round the outer
                    // bottom, then up the outer left leg.
                    path.AddLine(ri, innerTop, ri, innerBottom - ri);
                    path.AddArc(-ri, innerBottom - 2f * ri, 2f * ri, 2f * ri, 0f, 180f);
                    path.AddLine(-ri, innerBottom - ri, -ri, top + rt);
                    path.AddArc(ct - rt, top, 2f * rt, 2f * rt, 180f, 180f);
                    path.AddLine(ro, top + rt, ro, bottom - ro);
                    path.AddArc(-ro, bottom - 2f * ro, 2f * ro, 2f * ro, 0f, 180f);
                    // The outer left leg stops 36% of the height from the top, below the bend,
                    // leaving the clip's open end.
                    path.AddLine(-ro, bottom - ro, -ro, top + h * 0.36f);
                    using (Pen pen = ControlShapes.LinePen(color, width))
                    {
                        g.DrawPath(pen, path);
                    }
                }
            }
            finally
            {
                g.Restore(state);
            }
        }
    }
}
