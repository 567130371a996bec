/*
 * Lays out a list of step strings as numbered tiles and paints them in one pass: one bordered tile
 * holding a vertical list of badge-and-text rows, up to four equal tiles side by side, or, when
 * there are no items but EmptyText is set, one neutral info tile. Callers set the items or
 * EmptyText, then call Arrange with a width. Arrange rebuilds the cached rectangles and returns
 * the height needed. OnPaint only draws those cached rectangles, so content changes show correctly
 * only after the next Arrange. Lengths go through the owner's DPI scaling once the owner's handle
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The white list of bordered tiles: numbered badges +
    /// step copy. Up to four tiles share ONE row at a wide width — the
    /// content split evenly with a fixed gap; from five tiles (and always
    /// narrower than <see cref="RowMinWidth"/>) the vertical list
    /// holds. One paint pass — no flicker.
    /// </summary>
    internal sealed class StepTiles : Control
    {
        // Design-pixel constants the dialog composes by (not hit-testable).
        internal const int Pad = 20;
        internal const int Badge = 32;
        internal const int BadgeGap = 12;
        private const int BadgeRadius = 10;
        internal const int RowGap = 12;
        internal const int Gap = 16;
        /// <summary>
        /// Compared against the width converted back to design pixels, so the row-or-list choice
        /// does not change with DPI.
        /// </summary>
        internal const int RowMinWidth = 560;
        internal const int RowMaxCount = 4;

        /// <summary>
        /// Source of DPI scaling and text measurement; when it is null or has no handle, design
        /// values are used unscaled.
        /// </summary>
        private readonly Control _owner;
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// _tiles, _badges and _texts are rebuilt together by Arrange; _badges[i] and _texts[i]
        /// belong to _items[i], while _tiles holds one rectangle in list or empty mode and one per
        /// item in row mode.
        /// </summary>
        private readonly List<Rectangle> _tiles = new List<Rectangle>();
        private readonly List<Rectangle> _badges = new List<Rectangle>();
        private readonly List<Rectangle> _texts = new List<Rectangle>();
        private string _emptyText;
        private Rectangle _emptyBadge;
        private Rectangle _emptyTextRect;
        /// <summary>
        /// Set by Arrange; false in list mode, empty mode and when there is no content.
        /// </summary>
        private bool _inRow;

        public StepTiles(Control owner)
        {
            this._owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            this.Name = "tgSteps";
            this.BackColor = Brand.Bg;
            this.Font = Brand.FontBody;
            this.Size = new Size(552, 100);
        }

        public IList<string> Items
        {
            get
            {
                // Callers get a read-only wrapper; SetItems is the only way to change the list.
                return this._items.AsReadOnly();
            }
        }

        /// <summary>
        /// The no-list state's calm neutral tile: a NEUTRAL
        /// badge (never the accent — this setup step is not actionable) + a
        /// muted line. Null hides it; the tiles only answer once every auto
        /// variant failed (T-338b).
        /// </summary>
        public string EmptyText
        {
            get
            {
                return this._emptyText;
            }

            set
            {
                // An empty string is stored as null, so HasContent and OnPaint only need to test
                // for null.
                this._emptyText = string.IsNullOrEmpty(value) ? null : value;
                this.Invalidate();
            }
        }

        public bool HasContent
        {
            get
            {
                return this._items.Count > 0 || this._emptyText != null;
            }
        }

        /// <summary>
        /// Whether the last <see cref="Arrange"/> used the one-row tile
        /// geometry (tests observe the evenly split row — the panel's
        /// SplitOne rule).
        /// </summary>
        internal bool LaidInRow
        {
            get
            {
                return this._inRow;
            }
        }

        /// <summary>
        /// The laid-out tile bounds (the evenly split one-row band, or the
        /// single vertical-list tile). Test observation.
        /// </summary>
        internal IList<Rectangle> TileBounds
        {
            get
            {
                return this._tiles.AsReadOnly();
            }
        }

        /// <summary>Replace the tiles.</summary>
        public void SetItems(IEnumerable<string> items)
        {
            this._items.Clear();
            if (items != null)
            {
                foreach (string item in items)
                {
                    // Null, empty and whitespace-only entries are dropped, so they never receive a
                    // badge number; kept entries are stored untrimmed.
                    if (!string.IsNullOrEmpty(item) && item.Trim().Length > 0)
                    {
                        this._items.Add(item);
                    }
                }
            }

            // Only repaints; the cached rectangles still describe the previous items until Arrange
            // runs again.
            this.Invalidate();
        }

        /// <summary>One row for up to four tiles on a wide card; the vertical list otherwise.</summary>
        internal static bool InRow(int width, int count)
        {
            // Width 600 with 4 items gives a row; 5 items, width 559 or 0 items gives the list.
            return count > 0 && width >= StepTiles.RowMinWidth && count <= StepTiles.RowMaxCount;
        }

        private int S(int value)
        {
            // Before the owner's handle exists, design values pass through unchanged, so an early
            // Arrange lays out at 100%.
            if (this._owner == null || !this._owner.IsHandleCreated)
            {
                return value;
            }

            return Dpi.Scale(this._owner, value);
        }

        private int ToDesign(int value)
        {
            if (this._owner == null || !this._owner.IsHandleCreated)
            {
                return value;
            }

            return Dpi.ToDesign(this._owner, value);
        }

        private int TextHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0)
            {
                return 0;
            }

            return ContentView.MeasureTextFor(this._owner, text, font, width);
        }

        /// <summary>
        /// Converts the font's height into the owner's layout units; ArrangeList uses it to centre
        /// a first text line against its badge.
        /// </summary>
        private int LineHeight(Font font)
        {
            return Dpi.ToLayout(this._owner, font.Height);
        }

        /// <summary>
        /// Arrange for a client width and return the height the tiles need —
        /// up to four tiles split one row evenly at a wide width, else the vertical
        /// list at one step column.
        /// </summary>
        public int Arrange(int width)
        {
            this._tiles.Clear();
            this._badges.Clear();
            this._texts.Clear();
            this._emptyBadge = Rectangle.Empty;
            this._emptyTextRect = Rectangle.Empty;
            this._inRow = false;
            // Every cache is cleared before this early return, so a zero width or no content
            // leaves nothing stale to paint.
            if (width <= 0 || !this.HasContent)
            {
                return 0;
            }

            // With no items and only EmptyText, the neutral tile layout is used whatever the
            // width.
            if (this._items.Count == 0)
            {
                return this.ArrangeEmpty(width);
            }

            // Uses the width in design pixels, matching the design-pixel RowMinWidth.
            this._inRow = StepTiles.InRow(this.ToDesign(width), this._items.Count);
            if (!this._inRow)
            {
                return this.ArrangeList(width);
            }

            return this.ArrangeRow(width);
        }

        private int ArrangeList(int width)
        {
            int pad = this.S(StepTiles.Pad);
            int badge = this.S(StepTiles.Badge);
            int textLeft = pad + badge + this.S(StepTiles.BadgeGap);
            // The 40-pixel floor keeps the text column positive when the width is too narrow for
            // padding plus badge.
            int textWidth = Math.Max(this.S(40), width - textLeft - pad);
            int lineHeight = this.LineHeight(Brand.FontBody);
            int y = pad;
            for (int i = 0; i < this._items.Count; i++)
            {
                if (i > 0)
                {
                    y += this.S(StepTiles.RowGap);
                }

                int textHeight = this.TextHeight(this._items[i], Brand.FontBody, textWidth);
                // Centres the first text line against the badge: with a badge of 32 and a line of
                // 20 the text starts 6 lower; a line taller than the badge gives 0.
                int textY = y + Math.Max(0, (badge - lineHeight) / 2);
                this._badges.Add(new Rectangle(pad, y, badge, badge));
                this._texts.Add(new Rectangle(textLeft, textY, textWidth, textHeight));
                // The next row starts below whichever is lower, the badge or the wrapped text.
                y = Math.Max(y + badge, textY + textHeight);
            }

            y += pad;
            // In list mode one tile encloses all rows plus the outer padding.
            this._tiles.Add(new Rectangle(0, 0, width, y));
            return y;
        }

        private int ArrangeRow(int width)
        {
            int count = this._items.Count;
            int gap = this.S(StepTiles.Gap);
            int pad = this.S(StepTiles.Pad);
            int badge = this.S(StepTiles.Badge);
            // Example: width 600, gap 16, 3 items gives (600 − 32) / 3 = 189 per tile; the 1 floor
            // guards against zero or negative widths.
            int tileWidth = Math.Max(1, (width - (gap * (count - 1))) / count);
            int textWidth = Math.Max(this.S(40), tileWidth - (pad * 2));
            int height = 0;
            // The first pass finds the tallest tile so that every tile in the row shares one
            // height.
            for (int i = 0; i < count; i++)
            {
                int textHeight = this.TextHeight(this._items[i], Brand.FontBody, textWidth);
                height = Math.Max(height, pad + badge + this.S(StepTiles.BadgeGap) + textHeight + pad);
            }

            for (int i = 0; i < count; i++)
            {
                int left = i * (tileWidth + gap);
                // The last tile takes the remainder: with the example above, left = 2 × 205 = 410
                // and it is 190 wide, absorbing the integer-division loss.
                int widthHere = i == count - 1 ? width - left : tileWidth;
                this._tiles.Add(new Rectangle(left, 0, widthHere, height));
                this._badges.Add(new Rectangle(left + pad, pad, badge, badge));
                int textHeight = this.TextHeight(this._items[i], Brand.FontBody, textWidth);
                // The text width comes from widthHere, so the last tile's text rectangle can be a
                // pixel wider than the width its height was measured at.
                this._texts.Add(new Rectangle(left + pad, pad + badge + this.S(StepTiles.BadgeGap), Math.Max(this.S(40), widthHere - (pad * 2)), textHeight));
            }

            return height;
        }

        private int ArrangeEmpty(int width)
        {
            int pad = this.S(StepTiles.Pad);
            int badge = this.S(StepTiles.Badge);
            int textLeft = pad + badge + this.S(StepTiles.BadgeGap);
            int textWidth = Math.Max(this.S(40), width - textLeft - pad);
            int textHeight = this.TextHeight(this._emptyText, Brand.FontBody, textWidth);
            // The content band is the taller of badge and text, and the shorter one is centred in
            // it vertically.
            int tileHeight = Math.Max(badge, textHeight);
            this._emptyBadge = new Rectangle(pad, pad + ((tileHeight - badge) / 2), badge, badge);
            this._emptyTextRect = new Rectangle(textLeft, pad + ((tileHeight - textHeight) / 2), textWidth, textHeight);
            int height = pad + tileHeight + pad;
            this._tiles.Add(new Rectangle(0, 0, width, height));
            return height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(this.BackColor);
            foreach (Rectangle tile in this._tiles)
            {
                this.PaintTile(g, tile);
            }

            // Empty mode draws only the neutral tile; the numbered-badge loop below is skipped.
            if (this._items.Count == 0)
            {
                if (this._emptyText != null && this._emptyBadge.Width > 0)
                {
                    // The calm neutral tile: a neutral badge (never
                    // the accent badge — this setup step is not actionable)
                    // + the muted info glyph, the copy muted.
                    Brand.FillRounded(g, new RectangleF(this._emptyBadge.X, this._emptyBadge.Y, this._emptyBadge.Width, this._emptyBadge.Height), this.S(StepTiles.BadgeRadius), Brand.Neutral);
                    // The glyph is 18/32 of the badge width, e.g. 18 for a 32-pixel badge, centred
                    // inside it.
                    float dot = ((float)this._emptyBadge.Width * 18f) / 32f;
                    LineIcons.Draw(g, LineIcons.Glyph.Info, new RectangleF(this._emptyBadge.X + ((this._emptyBadge.Width - dot) / 2f), this._emptyBadge.Y + ((this._emptyBadge.Height - dot) / 2f), dot, dot), Brand.TextMuted);
                    DrawWrapped(g, this._emptyText, Brand.FontBody, this._emptyTextRect, Brand.TextMuted);
                }

                return;
            }

            // Bounded by _badges as well, because items replaced since the last Arrange may
            // outnumber the cached rectangles.
            for (int i = 0; i < this._items.Count && i < this._badges.Count; i++)
            {
                Rectangle badge = this._badges[i];
                Brand.FillRounded(g, new RectangleF(badge.X, badge.Y, badge.Width, badge.Height), this.S(StepTiles.BadgeRadius), Brand.AccentSoft);
                // Badge numbers are 1-based and formatted with the invariant culture, so digits do
                // not vary by locale.
                TextRenderer.DrawText(g, (i + 1).ToString(CultureInfo.InvariantCulture), Brand.FontBodySemibold, badge, Brand.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                DrawWrapped(g, this._items[i], Brand.FontBody, this._texts[i], Brand.Text);
            }
        }

        private void PaintTile(Graphics g, Rectangle r)
        {
            // Half-pixel inset crisps a 1px border on integer bounds.
            RectangleF rect = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
            // The same scaled radius of 14 is used for fill and stroke, so the border follows the
            // filled shape.
            Brand.FillRounded(g, rect, this.S(14), Brand.Surface);
            Brand.StrokeRounded(g, rect, this.S(14), Brand.Border, 1f);
        }

        private static void DrawWrapped(Graphics g, string text, Font font, Rectangle r, Color color)
        {
            // Empty text or a non-positive width draws nothing, so a zero-sized rectangle from
            // Arrange is simply skipped.
            if (string.IsNullOrEmpty(text) || r.Width <= 0)
            {
                return;
            }

            // Wrapping behaviour comes from ContentView.FlagsFor, computed for this text, font and
            // width.
            TextRenderer.DrawText(g, text, font, r, color, ContentView.FlagsFor(text, font, r.Width) | System.Windows.Forms.TextFormatFlags.Default);
        }
    }
}
