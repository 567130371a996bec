using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Mixed-face text on one shared baseline: each run is measured with its own
    /// font and placed left to right, all runs vertically centred as a group in
    /// the slot. Runs that no longer fit are dropped; the last visible one is
    /// ellipsized to the slot's right edge.
    /// </summary>
    internal static class TextRuns
    {
        private const TextFormatFlags RunFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                               | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        internal static void Draw(Graphics g, Rectangle slot, string[] texts, Font[] fonts, Color[] colors)
        {
            Rectangle[] boxes = Place(g, slot, texts, fonts);
            for (int i = 0; i < boxes.Length; i++)
            {
                if (boxes[i].Width > 0)
                    TextRenderer.DrawText(g, texts[i], fonts[i], boxes[i], colors[i], RunFlags);
            }
        }

        /// <summary>The bounds each run draws into; empty for blank or clipped-away runs.</summary>
        internal static Rectangle[] Place(Graphics g, Rectangle slot, string[] texts, Font[] fonts)
        {
            // One box per text keeps the indices aligned with fonts and colors. Null texts yield
            // an empty array.
            Rectangle[] boxes = new Rectangle[texts == null ? 0 : texts.Length];
            // Without Graphics, or with fewer fonts than texts, every box stays empty and Draw
            // paints nothing.
            if (g == null || boxes.Length == 0 || fonts == null || fonts.Length < boxes.Length) return boxes;

            int ascent = 0;
            int descent = 0;
            for (int i = 0; i < texts.Length; i++)
            {
                if (string.IsNullOrEmpty(texts[i])) continue;
                ascent = Math.Max(ascent, Ascent(g, fonts[i]));
                // Descent is taken as the line height minus the ascent, so it includes any
                // leading.
                descent = Math.Max(descent, fonts[i].Height - Ascent(g, fonts[i]));
            }

            // The tallest ascent and descent are centred together. For a slot at Y 92, height 36,
            // ascent 30 and descent 8, the baseline is 92 + (-1) + 30 = 121.
            int baseline = slot.Y + (slot.Height - ascent - descent) / 2 + ascent;
            int x = slot.X;
            for (int i = 0; i < texts.Length; i++)
            {
                string text = texts[i];
                if (string.IsNullOrEmpty(text)) continue;
                int width = MeasureRun(g, text, fonts[i]);
                int room = slot.Right - x;
                // Once x passes the right edge, later runs keep empty boxes.
                if (room <= 0) break;
                int top = baseline - Ascent(g, fonts[i]);
                boxes[i] = new Rectangle(x, top, Math.Min(width, room), fonts[i].Height);
                // x advances by the unclipped width, so after a clipped run the room is zero or
                // less and the loop stops.
                x += width;
            }
            return boxes;
        }

        /// <summary>Total unclipped width of all non-blank runs.</summary>
        internal static int Width(Graphics g, string[] texts, Font[] fonts)
        {
            if (g == null || texts == null || fonts == null) return 0;
            int total = 0;
            for (int i = 0; i < texts.Length && i < fonts.Length; i++)
            {
                if (!string.IsNullOrEmpty(texts[i]))
                    total += MeasureRun(g, texts[i], fonts[i]);
            }
            return total;
        }

        /// <summary>The font's cell ascent in device pixels.</summary>
        internal static int Ascent(Graphics g, Font font)
        {
            FontFamily family = font.FontFamily;
            int em = family.GetEmHeight(font.Style);
            // A font family reporting no em height falls back to the full line height.
            if (em <= 0) return font.Height;
            int cellAscent = family.GetCellAscent(font.Style);
            // Points to pixels, then the ascent share. At 12pt and 96 DPI that is 16px; a cell
            // ascent of 1800 on a 2048 em gives 14.06, rounded to 14.
            return (int)Math.Round((double)(font.SizeInPoints * g.DpiY / 72f * cellAscent / em));
        }

        private static int MeasureRun(Graphics g, string text, Font font)
        {
            return TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }
    }
}
