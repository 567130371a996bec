using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{    // The checkout's single wide perks strip: four icon badges with short benefit
    // lines, in one row. Below the minimum width the same strip re-lays-out as two
    // rows of two rather than shrinking icons or clipping a benefit. Every constant
    // scales at paint time from the real height.
    internal sealed class PerksStrip : Control
    {
        public const int DesignHeight = 94;         // 16 p + 28 badge + 8 gap + 30 label + 12 p
        public const int GridHeight = 96;           // 16 p + 28 badge + 12 gap + 28 badge + 12 p
        public static int DesignHeightFor(bool grid) { return grid ? GridHeight : DesignHeight; }
        internal const int PadTop = 16, PadSide = 16, PadBottom = 12,
            Badge = 28, Glyph = 16, BadgeRadius = 8, Gap = 12,
            LabelGap = 8,
            LabelHeight = 30,                       // two lines of small text
            RowMinWidth = 480;                      // below this the four columns would clip a benefit

        private bool _grid;

        public PerksStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(554, DesignHeight);
            AccessibleName = string.Join(". ", ShowcaseTexts.Perks);
        }

        // Below the minimum width the strip cannot be one row of four without
        // clipping a benefit: two rows of two share the same width instead. A single
        // authority, so the paint and the user height fit cannot disagree.
        internal static bool UsesGrid(int width, Func<int, int> s) { return width < s(RowMinWidth); }

        public bool Grid
        {
            get { return _grid; }
            // The host sets this, presumably from UsesGrid. Only a real change repaints, because
            // the design height and therefore every scaled constant depend on it.
            set { if (_grid != value) { _grid = value; Invalidate(); } }
        }

        /// <summary>
        /// Scales from the design height of the current mode, rounding to nearest. In row mode at
        /// height 188, 16 becomes (16·188 + 47) / 94 = 32. A height of 0 or below returns design
        /// units.
        /// </summary>
        private int Scale(int value)
        {
            int design = DesignHeightFor(_grid);
            return Height <= 0 || Height == design ? value : (value * Height + design / 2) / design;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (Width <= 2 || Height <= 2) return;

            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Brand.FillRounded(g, r, Scale(14), Brand.Surface);
            Brand.StrokeRounded(g, r, Scale(14), Brand.Border, 1f);

            string[] texts = ShowcaseTexts.Perks;
            LineIcons.Glyph[] glyphs = ShowcaseTexts.PerkGlyphs;
            int content = Math.Max(0, Width - Scale(PadSide) * 2);
            int gap = Scale(Gap);
            int box = Scale(Badge);
            if (!_grid)
            {
                // Four columns share the content width less three gaps. At the default 554 wide
                // and design height: (522 − 36) / 4 = 121.
                int column = Math.Max(0, (content - gap * (texts.Length - 1)) / texts.Length);
                for (int i = 0; i < texts.Length; i++)
                {
                    int left = Scale(PadSide) + i * (column + gap);
                    int top = Scale(PadTop);
                    // glyphs is indexed in step with texts, so PerkGlyphs must be at least as long
                    // as Perks.
                    PaintBadge(g, glyphs[i], new Rectangle(left, top, box, box));
                    int labelTop = top + box + Scale(LabelGap);
                    // The label runs from under the badge down to the bottom pad. It is clamped to
                    // 0, which PaintLabel then skips.
                    PaintLabel(g, texts[i], new Rectangle(left, labelTop, column, Math.Max(0, Height - Scale(PadBottom) - labelTop)), false);
                }
            }
            else
            {
                int column = Math.Max(0, (content - gap) / 2);
                for (int i = 0; i < texts.Length; i++)
                {
                    int left = Scale(PadSide) + (i % 2) * (column + gap);
                    // Rows step by one badge plus one gap. Items 0–1 form the first row and 2–3
                    // the second.
                    int top = Scale(PadSide) + (i / 2) * (box + gap);
                    PaintBadge(g, glyphs[i], new Rectangle(left, top, box, box));
                    int textLeft = left + box + gap;
                    // The label sits right of the badge, 4px taller above and below it, so two
                    // centred lines can overhang the badge slightly. It ends at its column's right
                    // edge, clamped to 0.
                    PaintLabel(g, texts[i], new Rectangle(textLeft, top - Scale(4), Math.Max(0, left + column - textLeft), box + Scale(8)), true);
                }
            }
        }

        private void PaintBadge(Graphics g, LineIcons.Glyph glyph, Rectangle r)
        {
            // The badges use the neutral fill, never the accent.
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), Scale(BadgeRadius), Brand.Neutral);
            int glyph18 = Scale(Glyph);
            LineIcons.Draw(g, glyph,
                new RectangleF(r.X + (r.Width - glyph18) / 2f, r.Y + (r.Height - glyph18) / 2f, glyph18, glyph18),
                Brand.Text);
        }

        private static void PaintLabel(Graphics g, string text, Rectangle r, bool centered)
        {
            // A squeezed strip can produce empty label boxes. Drawing into them is skipped.
            if (r.Width <= 0 || r.Height <= 0) return;
            TextRenderer.DrawText(g, text, Brand.FontSmall, r, Brand.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
                (centered ? TextFormatFlags.VerticalCenter : TextFormatFlags.Default));
        }
    }
}
