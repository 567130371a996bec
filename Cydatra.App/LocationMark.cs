using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>
    /// Small circular mark shown next to an endpoint: the flag for its
    /// country code in a muted colourway, and a tinted check once the
    /// endpoint is done.
    /// </summary>
    internal sealed class LocationMark : Control
    {
        public LocationMark()
        {
            // User painting with double buffering and resize redraw makes the whole circle repaint
            // in one pass, without flicker while the control resizes.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so the mark never takes keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.White;
        }

        public string FlagCode
        {
            get;
            set;
        }

        public bool Done
        {
            get;
            set;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // Clearing to BackColor first fills the corners left outside the ellipse.
            g.Clear(BackColor);

            // One pixel smaller than the control so the ellipse edge stays inside the client area;
            // a 24 by 24 control gives a 23 by 23 circle.
            RectangleF circle = new RectangleF(0f, 0f, Width - 1, Height - 1);
            if (Done)
            {
                using (SolidBrush b = new SolidBrush(Brand.SuccessSoft))
                {
                    g.FillEllipse(b, circle);
                }
                // Shrinks each side by 22% of the control size: with Width 24, 23 minus 2 times
                // 5.28 leaves a check box about 12.4 wide.
                RectangleF check = RectangleF.Inflate(circle, -Width * 0.22f, -Height * 0.22f);
                LocationTile.DrawCheck(g, check, Brand.Success);
                // A done mark shows only the check, never the flag.
                return;
            }
            LocationFlags.Draw(g, circle, FlagCode,
                Brand.Mix(Brand.Border, Brand.TextFaint, 0.35),
                Brand.TextMuted);
        }
    }
}
