using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// A panel painted through one off-screen buffer, so a page of owner-drawn children
    /// resizes and scrolls without flicker. It takes the page colour unless told otherwise.
    /// </summary>
    internal sealed class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
            BackColor = Brand.Bg;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // A translucent colour needs the parent painted beneath it, and the base method does
            // that. An opaque colour only needs a plain fill of the clip rectangle.
            if (BackColor.A < 255)
            {
                base.OnPaintBackground(e);
                return;
            }
            using (SolidBrush fill = new SolidBrush(BackColor))
            {
                e.Graphics.FillRectangle(fill, e.ClipRectangle);
            }
        }
    }
}
