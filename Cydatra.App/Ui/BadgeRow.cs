using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// A glyph badge with a title and a small subtitle to its right. The title and the subtitle
    /// are measured in one column and the pair centred against the badge as a single group.
    /// </summary>
    /// <remarks>
    /// Kept out of the tab order. Either line is optional: the row comes out the badge's height
    /// when the text is shorter than the badge.
    /// </remarks>
    internal sealed class BadgeRow : Control
    {
        /// <summary>
        /// Design pixels at 96 DPI, scaled through S when laid out. A 40-pixel badge holds a
        /// 22-pixel glyph.
        /// </summary>
        internal const int Badge = 40;
        internal const int Icon = 22;
        internal const int GapToText = 12;
        internal const int InsetRadius = 12;

        private readonly Control _owner;
        private Rectangle _badge;
        private Rectangle _title;
        private Rectangle _subtitle;

        public BadgeRow(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.White;
            BadgeFill = Brand.Neutral;
            BadgeInk = Brand.Text;
            TitleFont = Brand.FontBody;
            TitleColor = Brand.Text;
            Size = new Size(400, Badge);
        }

        public LineIcons.Glyph Glyph { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public Color BadgeFill { get; set; }
        public Color BadgeInk { get; set; }
        public Font TitleFont { get; set; }
        public Color TitleColor { get; set; }

        /// <summary>
        /// Until the owner has a handle, values pass through unscaled, so an Arrange before that
        /// lays out in design pixels.
        /// </summary>
        private int S(int value)
        {
            return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value;
        }

        private int Measure(string text, Font font, int width)
        {
            // Empty text or a column with no width gives a height of 0, and that line then takes
            // no room in the group.
            return string.IsNullOrEmpty(text) || width <= 0 ? 0 : ContentView.MeasureTextFor(_owner, text, font, width);
        }

        /// <summary>
        /// Lays the pair out across a width and returns the height it settled on. The caller
        /// owns the width; the badge stays put on the left and the text column is whatever is
        /// left of it.
        /// </summary>
        public int Arrange(int width)
        {
            int badge = S(Badge);
            // The text column's left edge is the badge plus its gap. At 96 DPI that is 40 + 12 =
            // 52, so a width of 400 leaves a column of 348.
            int gap = badge + S(GapToText);
            int column = Math.Max(0, width - gap);
            int titleH = Measure(Title, TitleFont, column);
            int subH = Measure(Subtitle, Brand.FontSmall, column);
            // The 2-pixel gap between the lines is counted only when there is a subtitle.
            int group = titleH + (subH > 0 ? S(2) + subH : 0);
            int height = Math.Max(badge, group);
            // A group shorter than the badge is centred against it. A 40-pixel badge with a
            // 30-pixel group puts the text at 5. A taller group starts at 0, and the row grows to
            // the group's height.
            int top = group < badge ? (badge - group) / 2 : 0;
            _badge = new Rectangle(0, 0, badge, badge);
            _title = new Rectangle(gap, top, column, titleH);
            _subtitle = subH > 0 ? new Rectangle(gap, top + titleH + S(2), column, subH) : Rectangle.Empty;
            Height = height;
            Invalidate();
            return height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The badge rectangle is empty until Arrange has run, so nothing but the background is
            // painted before then.
            if (_badge.Width > 0)
            {
                Brand.FillRounded(g, new RectangleF(_badge.X, _badge.Y, _badge.Width, _badge.Height), S(12),
                    BadgeFill);
                // The glyph keeps the design's 22:40 ratio to the badge. A badge of 60 pixels
                // gives a glyph of 33.
                float size = _badge.Width * Icon / (float)Badge;
                LineIcons.Draw(g, Glyph,
                    new RectangleF(_badge.X + (_badge.Width - size) / 2f, _badge.Y + (_badge.Height - size) / 2f,
                        size, size), BadgeInk);
            }
            if (!string.IsNullOrEmpty(Title) && _title.Width > 0)
            {
                TextRenderer.DrawText(g, Title, TitleFont, _title, TitleColor,
                    ContentView.FlagsFor(Title, TitleFont, _title.Width) | TextFormatFlags.Default);
            }
            if (!string.IsNullOrEmpty(Subtitle) && _subtitle.Width > 0)
            {
                TextRenderer.DrawText(g, Subtitle, Brand.FontSmall, _subtitle, Brand.TextMuted,
                    ContentView.FlagsFor(Subtitle, Brand.FontSmall, _subtitle.Width) | TextFormatFlags.Default);
            }
        }
    }
}
