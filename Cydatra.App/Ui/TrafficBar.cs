using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Статус-полоса трафика: тонкий скруглённый трек + заливка обратного отсчёта.
    /// Заливка — ДОЛЯ (0–1): полный запас = 1, обнулился = 0. Чистый GDI+ через Brand.
    /// </summary>
    internal sealed class TrafficBar : Control
    {
        double _fraction;
        bool _empty;

        public TrafficBar()
        {
            // Double-buffered full painting avoids flicker on frequent updates. ResizeRedraw
            // repaints the whole bar on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            // The bar is not selectable, so it never takes keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Height = 4;
        }

        /// <summary>Заливка: 0–1; почти то же значение перерисовку не вызывает.</summary>
        public double Fraction
        {
            get { return _fraction; }
            set
            {
                double v = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
                // Changes under 0.0001 are ignored, so a stream of near-equal updates does not
                // repaint.
                if (Math.Abs(v - _fraction) < 0.0001) return;
                _fraction = v;
                Invalidate();
            }
        }

        /// <summary>Трафик кончился: трек становится янтарным целиком, заливка убирается.</summary>
        public bool Empty
        {
            get { return _empty; }
            set
            {
                if (_empty == value) return;
                _empty = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            PaintBar(g, new Rectangle(0, 0, Width, Height), _fraction, _empty);
        }

        /// <summary>
        /// Отрисовка: трек + заливка. NaN и значения вне 0–1 зажимаются, пустой
        /// прямоугольник не рисуется.
        /// </summary>
        internal static void PaintBar(Graphics g, Rectangle bounds, double fraction, bool empty)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            double f = double.IsNaN(fraction) ? 0 : Math.Max(0, Math.Min(1, fraction));

            // A radius of half the height gives fully round ends.
            float radius = bounds.Height / 2f;
            RectangleF whole = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            Brand.FillRounded(g, whole, radius, empty ? Brand.WarnSoft : Brand.Track);

            // Заливка уже высоты полосы не рисуется: скруглённый кончик не сжимается в спицу.
            // Ниже 10% — янтарь, сигнал «сейчас кончится».
            float width = (float)(bounds.Width * f);
            // For example, a 200×4 bar at 0.01 gives a width of 2, below the height of 4, so only
            // the track shows.
            if (!empty && width >= bounds.Height)
            {
                Color fill = f < 0.1 ? Brand.Warn : Brand.Accent;
                Brand.FillRounded(g, new RectangleF(bounds.X, bounds.Y, width, bounds.Height),
                                  radius, fill);
            }
        }
    }
}
