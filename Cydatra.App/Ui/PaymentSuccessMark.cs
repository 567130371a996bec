/*
 * Paints a success badge in the largest square that fits the control, centred in it: a filled
 * disc, a ring and a check, all scaled from that square's side. The control takes no focus and
 * reports itself to accessibility tools as a graphic.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The "done" mark of a finished payment or sign-up: a soft green disc with a ring and a
    /// check, drawn to the control's size (56×56 by default, the hosts scale it).
    /// </summary>
    internal sealed class PaymentSuccessMark : Control
    {
        public PaymentSuccessMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Color.White;
            Size = new Size(56, 56);
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Готово";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // A wide control centres the mark: 80×56 gives side 56 and 12 pixels of margin on each
            // side.
            int side = Math.Min(Width, Height);
            if (side <= 4)
            {
                return;
            }
            // Side 56 gives a ring 56/22 ≈ 2.55 thick, and any side under 33 hits the 1.5 floor.
            float stroke = Math.Max(1.5f, side / 22f);
            // A pen is centred on the outline, so insetting the disc by half the stroke keeps the
            // ring inside the square.
            var disc = new RectangleF((Width - side) / 2f + stroke / 2f, (Height - side) / 2f + stroke / 2f,
                side - stroke, side - stroke);
            using (var fill = new SolidBrush(Brand.SuccessSoft))
            {
                g.FillEllipse(fill, disc);
            }
            using (var ring = new Pen(Brand.Success, stroke))
            {
                g.DrawEllipse(ring, disc);
            }

            // The check: short arm down-right, long arm up-right, in the disc's middle.
            float cx = disc.X + disc.Width / 2f;
            float cy = disc.Y + disc.Height / 2f;
            // The check points are laid out for a 56-unit disc. At the default size the disc is
            // about 53.45 wide, so unit ≈ 0.95.
            float unit = disc.Width / 56f;
            var check = new[]
            {
                new PointF(cx - 11f * unit, cy + 0.5f * unit),
                new PointF(cx - 3.5f * unit, cy + 8f * unit),
                new PointF(cx + 12f * unit, cy - 8.5f * unit),
            };
            using (var pen = new Pen(Brand.Success, Math.Max(2f, 4f * unit)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, check);
            }
        }
    }
}
