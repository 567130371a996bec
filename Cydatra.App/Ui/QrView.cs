using System;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App.Ui
{    // The checkout's static QR frame. The image's own surface stays WHITE with
    // dark modules in BOTH themes: the frame is an opaque white rounded surface
    // with a quiet border, never a dark QR surface.
    internal sealed class QrView : Control
    {
        public const int ModuleArea = 176, QuietZone = 16, DesignSide = 208;     // 176 module area + 2 × 16 quiet zone
        private static readonly Color Ink = Color.FromArgb(0x16, 0x16, 0x16);

        private bool[,] _modules;

        public QrView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
        }

        // Empty / unencodable data draws nothing and reports no code; the control
        // hides itself rather than reserving an empty panel around nothing.
        public string Data
        {
            // Empty or unencodable data clears the modules, hides the control and repaints.
            set { _modules = QrCode.TryEncode(value, out bool[,] m) ? m : null; Visible = _modules != null; Invalidate(); }
        }
        public bool HasCode { get { return _modules != null; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (_modules == null) return;
            // The panel is the largest centred square. It is 1px smaller so the 1px border stays
            // inside the control.
            int side = Math.Min(Width, Height);
            int radius = Dpi.Scale(this, 12);
            RectangleF panel = new RectangleF((Width - side) / 2f, (Height - side) / 2f, side - 1f, side - 1f);
            Brand.PrepareGraphics(g);
            Brand.FillRounded(g, panel, radius, Color.White);
            Brand.StrokeRounded(g, panel, radius, Brand.Border, 1f);
            // Only one dimension is read, so the encoder's matrix must be square.
            int modules = _modules.GetLength(0);
            int quiet = Dpi.Scale(this, QuietZone);
            int area = side - quiet * 2;
            // Modules are a whole number of pixels, never below 1. The integer-division remainder
            // is split evenly around the pattern. With side 208, quiet 16 and 25 modules: module
            // 7, pattern 175, offset 16.
            int module = Math.Max(1, area / modules);
            int pattern = module * modules;
            int left = (int)panel.X + (side - pattern) / 2, top = (int)panel.Y + (side - pattern) / 2;
            using (SolidBrush ink = new SolidBrush(Ink))
            {
                // Modules are pixel-exact: keep their edges crisp rather than
                // anti-aliasing each square into a blurry lattice.
                var prev = g.SmoothingMode;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                // The array is read as [column, row].
                for (int y = 0; y < modules; y++)
                    for (int x = 0; x < modules; x++)
                        if (_modules[x, y])
                            g.FillRectangle(ink, left + x * module, top + y * module, module, module);
                // The previous smoothing mode is restored for anything drawn after.
                g.SmoothingMode = prev;
            }
        }
    }
}
