/*
 * Draws a fixed placeholder tile with a centred badge showing the BellOff glyph, a single-line
 * title and a centred wrapped hint. Arrange(width) computes the three rectangles, the hint's draw
 * flags and the Height, and OnPaint draws from them using NoticeTile's static tile and badge
 * painters. Arrange must run before painting, or the rectangles stay empty.
 */
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Content;

namespace Cydatra.App.Ui
{
    internal sealed class NoticeEmptyTile : Control
    {
        internal const int PadY = 48;
        internal const int PadX = 24;
        internal const int Badge = 56;
        internal const int BadgeIcon = 28;
        internal const int HintMeasure = 280;

        private static readonly Font TitleFont = Brand.FontBodySemibold;
        private static readonly Font HintFont = Brand.FontBody;
        /// <summary>
        /// The hint is glued once, when the type initialises.
        /// </summary>
        internal static readonly string HintText =
            NoHangingWords("Здесь появятся важные сообщения о подписке и наши новости");

        // Glues each single-letter word to the word after it with a no-break space.
        internal static string NoHangingWords(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            char[] glued = text.ToCharArray();
            for (int i = 1; i + 1 < glued.Length; i++)
            {
                bool startsWord = i == 1 || glued[i - 2] == ' ' || glued[i - 2] == '\u00A0';
                if (glued[i] == ' ' && char.IsLetter(glued[i - 1]) && startsWord)
                    glued[i] = '\u00A0';
            }
            return new string(glued);
        }

        private readonly Control _owner;
        private Rectangle _badge;
        private Rectangle _title;
        private Rectangle _hint;
        private TextFormatFlags _hintFlags;

        public NoticeEmptyTile(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "noticesEmpty";
            BackColor = Brand.Bg;
            AccessibleName = "Пока ничего нового";
            Size = new Size(552, 200);
        }

        internal Rectangle BadgeBounds { get { return _badge; } }
        internal Rectangle TitleBounds { get { return _title; } }
        internal Rectangle HintBounds { get { return _hint; } }

        private int S(int value) { return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value; }

        public int Arrange(int width)
        {
            int y = S(PadY);
            int badge = S(Badge);
            _badge = new Rectangle((width - badge) / 2, y, badge, badge);
            y += badge + S(16);
            // The inner width never drops below S(40).
            int innerW = System.Math.Max(S(40), width - S(PadX) * 2);
            // The title reserves at least one font line height converted to layout units.
            int titleH = System.Math.Max(Dpi.ToLayout(_owner, TitleFont.Height),
                                         ContentView.MeasureTextFor(_owner, "Пока ничего нового", TitleFont, innerW));
            _title = new Rectangle(S(PadX), y, innerW, titleH);
            y += titleH + S(8);
            // The hint is limited to HintMeasure wide and centred, so it wraps into short lines.
            int n = System.Math.Min(innerW, S(HintMeasure));
            int hintH = ContentView.MeasureTextFor(_owner, HintText, HintFont, n);
            _hint = new Rectangle((width - n) / 2, y, n, hintH);
            // The wrapping flags are chosen at device width, so without a handle the width is
            // scaled by the DPI factor first.
            _hintFlags = ContentView.FlagsFor(HintText, HintFont,
                                              _owner != null && _owner.IsHandleCreated ? n : Dpi.Scale(n, Dpi.Factor(_owner)));
            y += hintH + S(PadY);
            Height = System.Math.Max(1, y);
            Invalidate();
            return Height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            NoticeTile.PaintTile(g, ClientRectangle, S(14));
            NoticeTile.PaintBadge(g, _badge, LineIcons.Glyph.BellOff, Brand.Neutral, Brand.Text,
                                  S(12), BadgeIcon / 56f);
            // The title is drawn on one line and truncated with an ellipsis if it does not fit.
            TextRenderer.DrawText(g, "Пока ничего нового", TitleFont, _title, Brand.Text,
                                  TextFormatFlags.EndEllipsis
                                  | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                                  | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, HintText, HintFont, _hint, Brand.TextMuted,
                                  _hintFlags | TextFormatFlags.HorizontalCenter);
        }
    }
}
