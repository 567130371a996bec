using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The payment screen's agreement line with only its two document names live. The sentence is drawn
    /// on one line, or on two when asked, breaking between words so that neither link is split.
    /// </summary>
    internal sealed class PayLegalLine : Control
    {
        public const string Lead = "Нажимая «Оплатить», вы соглашаетесь с";
        public const string OfferWord = "офертой";
        public const string Joiner = "и";
        public const string PrivacyWord = "политикой конфиденциальности";
        /// <summary>
        /// Arrange measures the same words joined by single spaces, so this sentence and the placed
        /// runs measure alike.
        /// </summary>
        public const string FullText = Lead + " " + OfferWord + " " + Joiner + " " + PrivacyWord;

        public const int LineHeight = 16;
        public const int LineGap = 2;
        /// <summary>
        /// 16 * 2 + 2 = 34 design pixels.
        /// </summary>
        public const int TwoLineHeight = LineHeight * 2 + LineGap;

        /// <summary>
        /// No cell padding, so the width asked of the GDI is the width the run occupies and adjacent runs can be
        /// placed edge to edge.
        /// </summary>
        private const TextFormatFlags MeasureFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        /// <summary>
        /// SingleLine keeps each fragment on its own line; the gaps between fragments come from the placement.
        /// </summary>
        private const TextFormatFlags DrawFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        private bool _twoLines;
        private List<Run> _runs;
        private Font _underline;

        /// <summary>
        /// Raised when the offer or the privacy link is clicked; opening the document is left to the caller.
        /// </summary>
        public event EventHandler OfferClicked;
        public event EventHandler PrivacyClicked;

        public PayLegalLine()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A row of text, not a control to stop on.
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontSmall;
            ForeColor = Brand.TextSubtle;
            BackColor = Color.White;
            AccessibleName = FullText;
            Size = new Size(400, LineHeight);
        }

        /// <summary>
        /// -1 for no link, otherwise the hovered link's index: 0 for the offer and 1 for privacy.
        /// </summary>
        private int _hovered = -1;

        /// <summary>
        /// Repaints on an enabled change: a disabled line draws its links greyed and ignores clicks.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        public bool TwoLines
        {
            get { return _twoLines; }
            set
            {
                if (_twoLines == value)
                {
                    return;
                }
                _twoLines = value;
                // The cached runs depend on the line count, so they are dropped and placed again
                // on the next use.
                _runs = null;
                Invalidate();
            }
        }

        /// <summary>
        /// Whether the whole sentence, with its padding on both sides, fits a line of the given layout width.
        /// </summary>
        public static bool FitsOneLine(Control owner, Font font, int layoutWidth)
        {
            font = font ?? Brand.FontSmall;
            // Measured unbounded on one line in device pixels, then converted with Dpi.ToLayout
            // before comparing with a layout width.
            int measured = TextRenderer.MeasureText(FullText, font, new Size(int.MaxValue, int.MaxValue),
                MeasureFlags).Width + LeftPadding(font) * 2;
            return Dpi.ToLayout(owner, measured) <= layoutWidth;
        }

        /// <summary>
        /// The room a run keeps on each side of its own measured width: a sixth of the font's line height, rounded up.
        /// </summary>
        internal static int LeftPadding(Font font)
        {
            // "Ag" gives a height that covers ascenders and descenders. A height of 15 gives 15 /
            // 6 = 2.5, which rounds up to 3.
            return (int)Math.Ceiling(TextRenderer.MeasureText("Ag", font, new Size(int.MaxValue, int.MaxValue),
                MeasureFlags).Height / 6f);
        }

        /// <summary>
        /// Places the four fragments, reading the first one from the left edge of the area they are given. On two
        /// lines the break falls before the privacy link when the first part fits the width, and before the offer
        /// link otherwise.
        /// </summary>
        internal static List<Run> Arrange(Func<string, int> width, bool twoLines, int available, int lineHeight, int secondTop)
        {
            string[] texts = { Lead, OfferWord, Joiner, PrivacyWord };
            // The link index of each fragment. It must match RaiseLink: 0 raises OfferClicked, 1
            // raises PrivacyClicked, and -1 is plain text.
            int[] link = { -1, 0, -1, 1 };
            int continuation = -1;
            if (twoLines)
            {
                // The index of the fragment that opens the second line. 3 is the privacy link and
                // 1 is the offer link. The -1 left on one line matches no index, so all four
                // fragments stay on the top line.
                continuation = width(Lead + " " + OfferWord + " " + Joiner) <= available ? 3 : 1;
            }

            var runs = new List<Run>(texts.Length);
            string run = string.Empty;
            int top = 0;
            for (int i = 0; i < texts.Length; i++)
            {
                if (i == continuation)
                {
                    run = string.Empty;
                    top = secondTop;
                }
                // The run holds everything from the start of the current line up to this fragment.
                // The fragment's x is the width of the whole run minus its own width, so the
                // spaces and kerning come from measuring the joined text. If "… с офертой"
                // measures 300 and "офертой" 50, the link starts at 250.
                run = run.Length == 0 ? texts[i] : run + " " + texts[i];
                int own = width(texts[i]);
                runs.Add(new Run
                {
                    Text = texts[i],
                    Link = link[i],
                    Bounds = new Rectangle(width(run) - own, top, own, lineHeight),
                });
            }
            return runs;
        }

        private List<Run> Runs()
        {
            if (_runs != null)
            {
                return _runs;
            }
            var font = Font;
            int height = ClientSize.Height;
            // The line height. On two lines each line gets half the height, and the second line is
            // pushed to the bottom: a height of 35 gives lines of 17 with the second at 18. Max
            // keeps the height at least 1 pixel.
            int lines = _twoLines ? Math.Max(1, height / 2) : Math.Max(1, height);
            int secondTop = _twoLines ? height - lines : 0;
            // The padding on both sides is taken out of the width given to the placement, and every run is then
            // moved in by one padding from the left edge.
            int pad = LeftPadding(font);
            Func<string, int> measure = s =>
                TextRenderer.MeasureText(s, font, new Size(int.MaxValue, int.MaxValue), MeasureFlags).Width;
            // The padding on both sides only narrows the width used to choose the break. The runs
            // themselves are placed from 0.
            _runs = Arrange(measure, _twoLines, ClientSize.Width - pad * 2, lines, secondTop);
            for (int i = 0; i < _runs.Count; i++)
            {
                // List indexing returns a copy of the struct, so the moved run has to be written
                // back.
                var r = _runs[i];
                r.Bounds.Offset(pad, 0);
                _runs[i] = r;
            }
            return _runs;
        }

        /// <summary>
        /// Where the sentence's own words begin: the first run's left edge, one LeftPadding in from the control's edge.
        /// </summary>
        internal int TextLeft { get { return Runs()[0].Bounds.X; } }

        /// <summary>
        /// Which link is at this point, or -1 where the point is on plain text or between words.
        /// </summary>
        internal int LinkAt(Point point)
        {
            var runs = Runs();
            for (int i = 0; i < runs.Count; i++)
            {
                // Spaces between fragments belong to no run, so a point there finds no link.
                if (runs[i].Link >= 0 && runs[i].Bounds.Contains(point))
                {
                    return runs[i].Link;
                }
            }
            return -1;
        }

        /// <summary>
        /// The clickable area of a link, or an empty rectangle for no link.
        /// </summary>
        internal Rectangle LinkBounds(int link)
        {
            var runs = Runs();
            for (int i = 0; i < runs.Count; i++)
            {
                if (runs[i].Link == link)
                {
                    return runs[i].Bounds;
                }
            }
            return Rectangle.Empty;
        }

        internal int TextRight
        {
            get
            {
                // The rightmost edge over both lines. On two lines this is the wider of the two
                // lines.
                int right = 0;
                foreach (var run in Runs())
                {
                    right = Math.Max(right, run.Bounds.Right);
                }
                return right;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            foreach (var run in Runs())
            {
                Color color;
                Font font;
                if (run.Link < 0)
                {
                    color = Enabled ? ForeColor : Brand.TextFaint;
                    font = Font;
                }
                else
                {
                    color = Enabled ? Brand.Accent : Brand.TextFaint;
                    // The underline shows only on the hovered link, and never while disabled.
                    font = Enabled && run.Link == _hovered ? Underline() : Font;
                }
                // The drawing area is 4 pixels wider than the measured run. Hit testing and
                // TextRight still use the measured Bounds.
                var area = new Rectangle(
                    run.Bounds.X,
                    run.Bounds.Y,
                    run.Bounds.Width + 4,
                    run.Bounds.Height);
                TextRenderer.DrawText(g, run.Text, font, area, color, DrawFlags);
            }
        }

        /// <summary>
        /// Created on first hover and kept. It is disposed when the font changes and when the
        /// control is disposed.
        /// </summary>
        private Font Underline()
        {
            if (_underline == null)
            {
                _underline = new Font(Font, Font.Style | FontStyle.Underline);
            }
            return _underline;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            if (_underline != null)
            {
                _underline.Dispose();
                _underline = null;
            }
            _runs = null;
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The runs depend on the client size. ResizeRedraw takes care of the repaint.
            _runs = null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A disabled line reports no link, so the cursor stays default and any hover is
            // cleared.
            int hit = Enabled ? LinkAt(e.Location) : -1;
            Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            if (hit != _hovered)
            {
                _hovered = hit;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hovered != -1)
            {
                _hovered = -1;
                Invalidate();
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left || !Enabled)
            {
                return;
            }
            RaiseLink(LinkAt(e.Location));
        }

        internal void PerformLinkClickForTest(int link)
        {
            // Skips the mouse-button and Enabled checks that a real click goes through.
            RaiseLink(link);
        }

        private void RaiseLink(int link)
        {
            // Any other value, including -1, raises nothing.
            var handler = link == 1 ? PrivacyClicked : link == 0 ? OfferClicked : null;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _underline != null)
            {
                _underline.Dispose();
                _underline = null;
            }
            base.Dispose(disposing);
        }

        internal struct Run
        {
            public string Text;
            public Rectangle Bounds;
            public int Link;
        }
    }
}
