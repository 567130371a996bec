using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Telegram's badge for the floating action button, redrawn for this
    /// surface: a brand-coloured disc with the paper plane drawn from the
    /// provider's mask image, clipped to a centred circle. Without a mask the
    /// plane falls back to the line-icon glyph.
    /// </summary>
    internal static class TelegramMark
    {
        /// <summary>The mask's sampling grid: the mask image spans 64 units.</summary>
        internal const float MaskGrid = 64f;

        /// <summary>The plane's clip diameter as a share of the disc. Hung off the
        /// smaller edge so the plane also survives a non-square button.</summary>
        internal const float PlaneClipShare = 0.800f;

        /// <summary>The disc behind the badge — the brand's primary colour.</summary>
        internal static Color MarkColor { get { return ServiceStrip.BrandColorAt(0); } }

        /// <summary>Draws the badge into the largest centred square of <paramref name="box"/>.</summary>
        internal static void Draw(Graphics g, RectangleF box)
        {
            // A null Graphics, or a box one pixel wide or tall or smaller, draws nothing.
            if (g == null || box.Width <= 1f || box.Height <= 1f) return;

            // For a 48x40 box the square is 40x40, offset 4 from the left.
            float size = Math.Min(box.Width, box.Height);
            RectangleF square = new RectangleF(
                box.X + (box.Width - size) / 2f, box.Y + (box.Height - size) / 2f, size, size);

            // Restore in finally undoes the quality modes and the clip, on the fallback return
            // too.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using (SolidBrush disc = new SolidBrush(MarkColor))
                    g.FillEllipse(disc, square);

                Image mask = ServiceStrip.MaskAt(0);
                if (mask == null)
                {
                    // No mask available: the control still reads, just with the
                    // generic send glyph.
                    float inset = size * 0.24f;
                    LineIcons.Draw(g, LineIcons.Glyph.Send,
                        RectangleF.Inflate(square, -inset, -inset), Color.White);
                    return;
                }

                // Clip the plane to its share of the disc, centred.
                float extent = size * PlaneClipShare;
                using (GraphicsPath clip = new GraphicsPath())
                {
                    clip.AddEllipse(square.X + (size - extent) / 2f,
                                    square.Y + (size - extent) / 2f, extent, extent);
                    // Intersect keeps any clip the caller already set.
                    g.SetClip(clip, CombineMode.Intersect);
                }

                // Image pixels per grid unit, taken from the width and applied to both axes. A
                // 128px-wide mask gives 2.
                float gridPixel = mask.Width / MaskGrid;
                RectangleF absolute = new RectangleF(
                    MaskCircle.X * gridPixel, MaskCircle.Y * gridPixel,
                    MaskCircle.Width * gridPixel, MaskCircle.Height * gridPixel);

                // The mask circle mapped onto the badge square.
                PointF[] to = new[]
                {
                    new PointF(square.Left, square.Top),
                    new PointF(square.Right, square.Top),
                    new PointF(square.Left, square.Bottom),
                };
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(PlaneOfMask());
                    // The source rectangle reaches past the image edge, so tile
                    // rather than clamp there.
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    // Three destination points map the source rectangle's top-left, top-right and
                    // bottom-left corners onto the square, so the recorded circle fills the badge
                    // before the clip trims it.
                    g.DrawImage(mask, to, absolute, GraphicsUnit.Pixel, attributes);
                }
            }
            finally
            {
                g.Restore(state);
            }
        }

        /// <summary>White RGB with the mask's alpha inverted (plane alpha = 1 - mask alpha).</summary>
        private static ColorMatrix PlaneOfMask()
        {
            // The RGB rows are zero, and the last row adds 1 to every channel, which makes RGB
            // white. The alpha row scales by -1, so a mask alpha of 0.25 gives a plane alpha of
            // 0.75.
            return new ColorMatrix(new[]
            {
                new float[5],
                new float[5],
                new float[5],
                new float[] { 0f, 0f, 0f, -1f, 0f },
                new float[] { 1f, 1f, 1f, 1f, 1f },
            });
        }

        /// <summary>The mask's recorded circle in grid units.</summary>
        internal static readonly RectangleF MaskCircle = new RectangleF(3.8f, -1.46f, 54.88f, 54.88f);
    }
}
