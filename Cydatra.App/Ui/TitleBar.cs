/*
 * Draws a borderless window's title strip and turns clicks on its parts into events, leaving what
 * happens to the owning form. PartBounds lays out the back arrow, badge, minimize and close
 * buttons from the bar's width and height. HitTest, RightReserveWidth and OnPaint all read
 * PartBounds, so they stay in step when a part is shown or hidden. A left press on a part records
 * it, and a release over the same part raises that part's event. A press on the free area of a
 * form in normal state moves the form with the pointer until release or lost capture.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The custom title bar of a borderless window, docked at the top: an optional back
    /// arrow, the logo mark and the title on the left; an optional badge, minimize and close
    /// on the right. Dragging its free area moves the window. The buttons raise events; the
    /// window decides what they do (the back arrow asks to close, like the close button).
    /// </summary>
    internal sealed class TitleBar : Control
    {
        private const int DesignHeight = 44;

        /// <summary>
        /// Part names the clickable areas; None is the free area that drags the window.
        /// </summary>
        private enum Part { None, Back, Badge, Minimize, Close }

        private bool _showLogo = true;
        private bool _showMinimize = true;
        private bool _showClose = true;
        private bool _showBack;
        private bool _showDivider = true;
        private string _badgeText;

        /// <summary>
        /// _hover is the part under the pointer and _pressed the part the left button went down on.
        /// _dragCursor and _dragForm are the screen cursor and the form position when a drag
        /// starts.
        /// </summary>
        private Part _hover = Part.None;
        private Part _pressed = Part.None;
        private bool _dragging;
        private Point _dragCursor;
        private Point _dragForm;

        public TitleBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = false;
            Dock = DockStyle.Top;
            Height = DesignHeight;
            BackColor = Brand.Surface;
            Font = Brand.FontBodySemibold;
        }

        /// <summary>The close button was pressed, or the back arrow when it is shown.</summary>
        public event EventHandler CloseRequested;

        /// <summary>The minimize button was pressed.</summary>
        public event EventHandler MinimizeRequested;

        /// <summary>The badge was pressed.</summary>
        public event EventHandler BadgeClicked;

        /// <summary>The logo mark before the title.</summary>
        public bool ShowLogo
        {
            get { return _showLogo; }
            set { if (_showLogo != value) { _showLogo = value; Invalidate(); } }
        }

        public bool ShowMinimize
        {
            get { return _showMinimize; }
            // Parts shift when one is shown or hidden, so any hover or press is dropped rather
            // than left on whatever now sits there.
            set { if (_showMinimize != value) { _showMinimize = value; ResetPointer(); Invalidate(); } }
        }

        public bool ShowClose
        {
            get { return _showClose; }
            set { if (_showClose != value) { _showClose = value; ResetPointer(); Invalidate(); } }
        }

        /// <summary>A back arrow at the left edge (for a window shown as a section of another).</summary>
        public bool ShowBack
        {
            get { return _showBack; }
            set { if (_showBack != value) { _showBack = value; ResetPointer(); Invalidate(); } }
        }

        /// <summary>The hairline along the bottom edge.</summary>
        public bool ShowDivider
        {
            get { return _showDivider; }
            set { if (_showDivider != value) { _showDivider = value; Invalidate(); } }
        }

        /// <summary>A short clickable pill before the window buttons; null or empty hides it.</summary>
        public string BadgeText
        {
            get { return _badgeText; }
            set
            {
                // An empty string is stored as null, so empty and null count as the same value and
                // both hide the badge.
                string v = string.IsNullOrEmpty(value) ? null : value;
                if (string.Equals(_badgeText, v, StringComparison.Ordinal)) return;
                _badgeText = v;
                ResetPointer();
                Invalidate();
            }
        }

        /// <summary>
        /// The width the badge and the window buttons take at the right edge, so other
        /// content in the bar can keep clear of them.
        /// </summary>
        public int RightReserveWidth()
        {
            Rectangle badge = PartBounds(Part.Badge);
            // With a badge, the reserve runs from its left edge to the bar's right edge, covering
            // the gap and the buttons. Example: at width 400 and design height, a 60 px badge
            // starts at 250, so the reserve is 150.
            if (!badge.IsEmpty) return Width - badge.X;
            int buttons = ButtonCount();
            // Without a badge, the reserve is the buttons plus the right margin: two buttons at
            // scale 1 give 2 * 40 + 6 = 86.
            return buttons == 0 ? 0 : buttons * ButtonWidth() + S(6);
        }

        // --- Geometry ----------------------------------------------------------------------

        private float K
        {
            // Design sizes scale with the actual height against the 44 px design, using a height
            // of at least 1. Example: at 55 px the factor is 1.25, so S(40) is 50.
            get { return Math.Max(1, Height) / (float)DesignHeight; }
        }

        private int S(int design)
        {
            return (int)Math.Round(design * K);
        }

        private int ButtonWidth()
        {
            return S(40);
        }

        private int ButtonCount()
        {
            return (_showMinimize ? 1 : 0) + (_showClose ? 1 : 0);
        }

        private Rectangle PartBounds(Part part)
        {
            int h = Height;
            int bw = ButtonWidth();
            // The buttons are packed against a right margin of S(6).
            int right = Width - S(6);
            switch (part)
            {
                case Part.Back:
                    return _showBack ? new Rectangle(S(6), 0, bw, h) : Rectangle.Empty;
                case Part.Close:
                    // Close takes the rightmost slot. At width 400 and scale 1 it spans 354 to
                    // 394, minimize spans 314 to 354, and a badge ends at 394 - 80 - 4 = 310.
                    return _showClose ? new Rectangle(right - bw, 0, bw, h) : Rectangle.Empty;
                case Part.Minimize:
                    if (!_showMinimize) return Rectangle.Empty;
                    // Without close, minimize moves into the rightmost slot.
                    return new Rectangle(right - bw * (_showClose ? 2 : 1), 0, bw, h);
                case Part.Badge:
                {
                    if (_badgeText == null) return Rectangle.Empty;
                    int pillH = S(24);
                    // The badge is a pill 24 design pixels tall, centred vertically. Its width
                    // comes from its text in the small semibold font, not from the bar's Font.
                    Size size = Brand.PillSize(_badgeText, Brand.FontSmallSemibold, pillH, S(10), true);
                    int end = right - bw * ButtonCount() - (ButtonCount() > 0 ? S(4) : 0);
                    return new Rectangle(end - size.Width, (h - pillH) / 2, size.Width, pillH);
                }
                default:
                    return Rectangle.Empty;
            }
        }

        private Part HitTest(Point p)
        {
            // The parts are checked from the close button leftwards, and this order decides which
            // part wins where bounds overlap.
            foreach (Part part in new[] { Part.Close, Part.Minimize, Part.Badge, Part.Back })
            {
                if (PartBounds(part).Contains(p)) return part;
            }
            return Part.None;
        }

        private void ResetPointer()
        {
            _hover = Part.None;
            _pressed = Part.None;
        }

        // --- Painting ----------------------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            int h = Height;

            // The left content starts at S(16), or just after the back button when it is shown;
            // the logo then pushes the title further right.
            int x = S(16);
            Rectangle back = PartBounds(Part.Back);
            if (!back.IsEmpty)
            {
                PaintButtonBack(g, back, Part.Back, false);
                PaintBackArrow(g, back);
                x = back.Right + S(4);
            }
            if (_showLogo)
            {
                int mark = S(22);
                Brand.DrawLogoMark(g, new RectangleF(x, (h - mark) / 2f, mark, mark));
                x += mark + S(10);
            }

            int reserve = RightReserveWidth();
            // The title stops S(8) before the reserved right area, and at least S(12) is kept
            // clear even when nothing is reserved. Example: a reserve of 86 at width 400 ends the
            // title at 306.
            int textRight = Width - Math.Max(reserve, S(12)) - S(8);
            string title = Text ?? string.Empty;
            // An empty title, or no room left for one, skips the text; a long title ends in an
            // ellipsis.
            if (title.Length > 0 && textRight > x)
            {
                TextRenderer.DrawText(g, title, Font, new Rectangle(x, 0, textRight - x, h), Brand.Text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }

            Rectangle badge = PartBounds(Part.Badge);
            if (!badge.IsEmpty)
            {
                // The badge darkens under the pointer and darkens more while pressed, but it shows
                // as pressed only while the pointer is still over it.
                Color fill = _pressed == Part.Badge && _hover == Part.Badge ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.2)
                    : _hover == Part.Badge ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.1) : Brand.AccentSoft;
                Brand.DrawPill(g, badge, _badgeText, Brand.FontSmallSemibold, fill, Brand.Accent, true);
            }

            Rectangle minimize = PartBounds(Part.Minimize);
            if (!minimize.IsEmpty)
            {
                PaintButtonBack(g, minimize, Part.Minimize, false);
                // The minimize glyph is one horizontal stroke S(12) long, centred half a pixel
                // below the middle, with round caps and a width that scales with K.
                float w = S(12);
                float cy = minimize.Y + minimize.Height / 2f + 0.5f;
                float cx = minimize.X + minimize.Width / 2f;
                using (Pen pen = new Pen(Brand.TextMuted, Math.Max(1.2f, 1.5f * K)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, cx - w / 2f, cy, cx + w / 2f, cy);
                }
            }

            Rectangle close = PartBounds(Part.Close);
            if (!close.IsEmpty)
            {
                // Close uses the danger plate, and its glyph turns white only while that plate is
                // drawn.
                bool hot = PaintButtonBack(g, close, Part.Close, true);
                float side = S(16);
                LineIcons.Draw(g, LineIcons.Glyph.X, new RectangleF(close.X + (close.Width - side) / 2f,
                    close.Y + (close.Height - side) / 2f, side, side), hot ? Color.White : Brand.TextMuted);
            }

            if (_showDivider)
            {
                using (Pen line = new Pen(Brand.Border, 1f))
                {
                    // The divider sits on the last pixel row, inside the bar.
                    g.DrawLine(line, 0, h - 1, Width, h - 1);
                }
            }
        }

        /// <summary>The rounded hover/pressed plate behind a button; true when it is lit.</summary>
        private bool PaintButtonBack(Graphics g, Rectangle bounds, Part part, bool danger)
        {
            // A plate is drawn only under the pointer, so a pressed button the pointer has left
            // shows no plate until the pointer comes back.
            if (_hover != part) return false;
            bool pressed = _pressed == part;
            // The plate is a square with a side of S(32), or the button width if that is smaller,
            // centred in the button.
            int side = Math.Min(bounds.Width, S(32));
            RectangleF plate = new RectangleF(bounds.X + (bounds.Width - side) / 2f, bounds.Y + (bounds.Height - side) / 2f, side, side);
            // Close goes to the danger colour, and darker while pressed; the other buttons get a
            // neutral tint, darker while pressed.
            Color fill = danger
                ? (pressed ? Brand.Darken(Brand.Danger, 0.12) : Brand.Danger)
                : (pressed ? Brand.Darken(Brand.Neutral, 0.08) : Brand.Mix(BackColor, Brand.Neutral, 0.9));
            Brand.FillRounded(g, plate, S(8), fill);
            return true;
        }

        private void PaintBackArrow(Graphics g, Rectangle bounds)
        {
            float side = S(18);
            float cx = bounds.X + bounds.Width / 2f;
            float cy = bounds.Y + bounds.Height / 2f;
            float half = side / 2f;
            using (Pen pen = new Pen(Brand.Text, Math.Max(1.2f, 1.6f * K)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // An arrow pointing left: the shaft and the two barbs.
                g.DrawLine(pen, cx - half * 0.75f, cy, cx + half * 0.75f, cy);
                // The barbs start 0.05 of a half-side left of centre and meet at the shaft's left
                // end, 0.7 of a half-side above and below it.
                g.DrawLines(pen, new[]
                {
                    new PointF(cx - half * 0.05f, cy - half * 0.7f),
                    new PointF(cx - half * 0.75f, cy),
                    new PointF(cx - half * 0.05f, cy + half * 0.7f),
                });
            }
        }

        // --- Input -------------------------------------------------------------------------

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                // A drag moves the form by the screen cursor's change since the press, not by
                // e.Location, because the bar moves with the form and its client coordinates shift
                // under the pointer.
                Form form = TopLevelControl as Form;
                // A maximized or minimized form is not moved.
                if (form != null && form.WindowState == FormWindowState.Normal)
                {
                    Point now = Cursor.Position;
                    form.Location = new Point(_dragForm.X + now.X - _dragCursor.X, _dragForm.Y + now.Y - _dragCursor.Y);
                }
                return;
            }
            Part part = HitTest(e.Location);
            if (part != _hover)
            {
                _hover = part;
                // Any part gets the hand cursor; the free area keeps the default.
                Cursor = part == Part.None ? Cursors.Default : Cursors.Hand;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != Part.None)
            {
                _hover = Part.None;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Part part = HitTest(e.Location);
            if (part != Part.None)
            {
                // Pressing a part only marks it; nothing is raised until the release.
                _pressed = part;
                _hover = part;
                Invalidate();
                return;
            }
            Form form = TopLevelControl as Form;
            // A drag starts only from the free area of a form in normal state.
            if (form == null || form.WindowState != FormWindowState.Normal) return;
            _dragging = true;
            _dragCursor = Cursor.Position;
            _dragForm = form.Location;
            // Capture keeps the moves coming when the pointer runs ahead of the bar.
            Capture = true;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // Ending a drag raises nothing, whatever part is under the pointer at release.
            if (_dragging)
            {
                _dragging = false;
                Capture = false;
                return;
            }
            Part pressed = _pressed;
            _pressed = Part.None;
            Invalidate();
            // A release away from the pressed part cancels the press.
            if (pressed == Part.None || HitTest(e.Location) != pressed) return;
            switch (pressed)
            {
                // Back and close both ask the owner to close.
                case Part.Close:
                case Part.Back:
                    Raise(CloseRequested);
                    break;
                case Part.Minimize:
                    Raise(MinimizeRequested);
                    break;
                case Part.Badge:
                    Raise(BadgeClicked);
                    break;
            }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // If capture is lost during a drag, the drag ends, so later moves stop moving the
            // form.
            if (!Capture) _dragging = false;
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The accessible name follows the title.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The font only affects the title; the badge always uses the small semibold font.
            Invalidate();
        }
    }
}
