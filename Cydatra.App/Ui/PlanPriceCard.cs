/*
 * Lays out and paints one checkout plan card from a plain model, and turns mouse input on it into
 * pay or body-click events. Apply stores the model, recomputes the row rectangles through Compute,
 * starts or stops the wait-ring timer and repaints. Compute places every row at its design offset
 * and scales it to the real height, and the mouse handlers and painting both read the resulting
 * CardLayout. Four derived flags (Blocked, HasButton, ButtonLive, BodyLive) decide what is drawn,
 * what is hoverable and which event a click may raise.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App;

namespace Cydatra.App.Ui
{    // The plan purchase tile of the checkout: a glyph badge with the plan's title,
    // a facts line, an optional struck-through original price, the price figure with
    // its suffix, an optional total and the pay button. The hero card is drawn on the
    // accent gradient. When nothing can be bought (a blocked reason is set) the card
    // loses its button and says why instead.
    //
    // The strike-through original-price row is optional: when neither a strike text
    // nor a reservation is given, the card's design height leaves it out.
    internal sealed class PlanPriceCardModel
    {
        public string Family;                          // the plan family, e.g. "Стандарт".
        public string Title;                            // the card's name and how long it runs for.
        public string Facts;                            // «до 15 устройств» or «30 дней · 5 устройств».
        public string PriceFigure;                      // «43», «126», «0».
        public string Suffix;                           // «₽ в месяц», «₽ за 3 месяца».
        public string Total;                            // «Итого к оплате · 43 ₽» when that differs.
        public string Strike;                           // the original price; empty when there is nothing to strike.
        /// <summary>
        /// Feeds the strike flag in Relayout and OnPaint, which switches the design height from 196
        /// to 212, so toggling it rescales every row and not just the strike row.
        /// </summary>
        public bool ReserveStrike;                      // keeps the optional row even when its text is empty.
        public string PayLabel;                         // «Перейти к оплате · 43 ₽».
        public LineIcons.Glyph Glyph = LineIcons.Glyph.Gem;
        public bool Hero;
        public bool Busy;
        public bool PayEnabled;
        public string BlockedReason;                    // the whole-body state; when set, PayLabel is ignored.
    }

    /// <summary>
    /// Paints from a PlanPriceCardModel held in _model and a CardLayout held in _layout, both
    /// replaced only through Apply and Relayout.
    /// </summary>
    internal sealed class PlanPriceCard : Control
    {
        /// <summary>
        /// All values are design pixels at the design height; Compute and OnPaint pass them through
        /// Scale before use.
        /// </summary>
        internal const int Pad = 16, BadgeSize = 28, GlyphSize = 16, BadgeRadius = 8,
            TitleGap = 12,                              // between the badge and the title
            FactsGap = 8,                               // between the head and the facts
            FactsHeight = 16,
            FigureGap = 8,
            FigureHeight = 32,                          // the price figure's band
            TotalGap = 4,
            TotalHeight = 16,
            ButtonGap = 12,
            ButtonHeight = 40,
            BusySize = 14,                              // the wait ring
            BusySlot = 22;                              // the reserve the ring opens beside the label
        public const int StrikeRow = 16;                // the optional original-price row
        public static int DesignHeightFor(bool strike)
        {
            // With the strike row this gives 196 + 16 = 212, the height the scale divides by.
            return DesignHeight + (strike ? StrikeRow : 0);
        }

        /// <summary>
        /// The rows sum to 16 pad + 28 badge + 8 + 16 facts + 8 + 32 figure + 4 + 16 total = 128,
        /// and the bottom-anchored button starts at 196 - 16 - 40 = 140, leaving the 12px ButtonGap
        /// between them.
        /// </summary>
        public const int DesignHeight = 196;

        /// <summary>
        /// Recomputed on every size change and every Apply; the mouse handlers hit-test against its
        /// Button rectangle.
        /// </summary>
        private CardLayout _layout;
        /// <summary>
        /// Never null: Apply replaces a null model with an empty one.
        /// </summary>
        private PlanPriceCardModel _model = new PlanPriceCardModel();
        private bool _hoverButton, _hoverBody, _pressed;
        /// <summary>
        /// Created on the first busy state and kept for reuse until Dispose.
        /// </summary>
        private Timer _busyTimer;
        private int _busyAngle;

        public event EventHandler PayClicked;
        public event EventHandler BodyClicked;          // the un-highlight / reselect gesture anywhere on the body

        public PlanPriceCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(271, DesignHeight);
        }

        public PlanPriceCardModel Model { get { return _model; } }
        internal Rectangle ButtonBounds { get { return _layout.Button; } }

        public void Apply(PlanPriceCardModel model)
        {
            _model = model ?? new PlanPriceCardModel();
            // A title and pay label give a name like "Title, PayLabel"; without a pay label the
            // name is just the title.
            AccessibleName = (_model.Title ?? string.Empty) +
                (string.IsNullOrEmpty(_model.PayLabel) ? string.Empty : ", " + _model.PayLabel);
            // Layout is recomputed before the repaint because the strike flag may have changed
            // with the new model.
            Relayout();
            SyncBusyTimer();
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Relayout();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            SyncBusyTimer();
        }

        private void Relayout()
        {
            // The strike flag must match the one OnPaint computes, or the rows and the paint scale
            // would use different design heights.
            _layout = Compute(Width, Height, _model.ReserveStrike || !string.IsNullOrEmpty(_model.Strike));
        }

        internal static int Scale(int value, int height, bool strike)
        {
            int design = DesignHeightFor(strike);
            // Rounds to nearest, and returns the value unchanged at height 0 or the design height.
            // Example: value 28 at height 250 without strike gives (7000 + 98) / 196 = 36.
            return height <= 0 || height == design
                ? value
                : (value * height + design / 2) / design;
        }

        // The card laid out at `height`. The rows are placed at their design
        // offsets and scaled to the real height; the button is anchored to the
        // bottom. The optional strike row is only laid out when it is reserved.
        internal static CardLayout Compute(int width, int height, bool strike)
        {
            Func<int, int> s = v => Scale(v, height, strike);
            CardLayout l = new CardLayout();
            int pad = s(Pad);
            int content = Math.Max(0, width - pad * 2);

            int box = s(BadgeSize);
            l.Badge = new Rectangle(pad, pad, box, box);
            int left = pad + box + s(TitleGap);
            l.Title = new Rectangle(left, pad, Math.Max(0, pad + content - left), box);

            // y accumulates in design units and each rectangle scales its own offset, so rounding
            // errors do not pile up from row to row.
            int y = Pad + BadgeSize + FactsGap;
            l.Facts = new Rectangle(pad, s(y), content, s(FactsHeight));
            y += FactsHeight + FactsGap;

            if (strike)
            {
                // Only here does Strike get a size; otherwise it stays an empty rectangle and
                // OnPaint skips it.
                l.Strike = new Rectangle(pad, s(y), content, s(StrikeRow));
                y += StrikeRow;
            }

            l.Figure = new Rectangle(pad, s(y), content, s(FigureHeight));
            y += FigureHeight + TotalGap;

            l.Total = new Rectangle(pad, s(y), content, s(TotalHeight));

            // The button is placed from the real height rather than from y, so it always sits one
            // pad above the bottom edge.
            int top = height - pad - s(ButtonHeight);
            l.Button = new Rectangle(pad, top, content, s(ButtonHeight));
            return l;
        }

        /// <summary>
        /// A blocked reason overrides everything else: no button, no body clicks, faint colours.
        /// </summary>
        private bool Blocked { get { return !string.IsNullOrEmpty(_model.BlockedReason); } }
        private bool HasButton { get { return !Blocked && !string.IsNullOrEmpty(_model.PayLabel); } }
        private bool ButtonLive { get { return HasButton && _model.PayEnabled && !_model.Busy; } }
        /// <summary>
        /// The hero card never reacts to body hover or body clicks.
        /// </summary>
        private bool BodyLive { get { return !Blocked && !_model.Hero && !_model.Busy; } }

        // ---- interaction ------------------------------------------------------

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool button = ButtonLive && _layout.Button.Contains(e.Location);
            // Hovering a live button suppresses body hover; over a dead or missing button the body
            // still counts as hovered.
            bool body = !button && BodyLive;
            Cursor cursor = button || body ? Cursors.Hand : Cursors.Default;
            if (Cursor != cursor) Cursor = cursor;
            // Repaints only when a hover flag changes, not on every mouse move.
            if (button != _hoverButton || body != _hoverBody)
            {
                _hoverButton = button;
                _hoverBody = body;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            if (_hoverButton || _hoverBody || _pressed)
            {
                _hoverButton = _hoverBody = _pressed = false;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A press is recorded only on a live button with the left mouse button.
            if (e.Button == MouseButtons.Left && ButtonLive && _layout.Button.Contains(e.Location))
            {
                _pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The press flag is cleared on every release, including other buttons, so the pressed
            // look cannot stick.
            bool wasPressed = _pressed;
            _pressed = false;
            Invalidate();
            if (e.Button != MouseButtons.Left) return;
            // A press that began on the button raises PayClicked only if it ends inside the button
            // while still live; released elsewhere it raises nothing, not even BodyClicked.
            if (wasPressed)
            {
                if (ButtonLive && _layout.Button.Contains(e.Location)) Raise(PayClicked);
                return;
            }
            // Any other left release on a live body outside the button rectangle counts as a body
            // click.
            if (BodyLive && !_layout.Button.Contains(e.Location)) Raise(BodyClicked);
        }

        /// <summary>
        /// Test entry points apply the same gates as real clicks.
        /// </summary>
        internal void PerformPayForTest() { if (ButtonLive) Raise(PayClicked); }
        internal void PerformBodyClickForTest() { if (BodyLive) Raise(BodyClicked); }

        private void Raise(EventHandler handler)
        {
            // Taking the delegate as a parameter means the null check and the call see the same
            // handler.
            if (handler != null) handler(this, EventArgs.Empty);
        }

        // ---- the wait ring -------------------------------------------------------

        private void SyncBusyTimer()
        {
            // The ring spins only while busy and shown; hiding the card or leaving the busy state
            // stops it.
            if (_model.Busy && Visible && !IsDisposed)
            {
                if (_busyTimer == null)
                {
                    _busyTimer = new Timer { Interval = 80 };
                    _busyTimer.Tick += delegate
                    {
                        // 30 degrees every 80 ms is one full turn in 12 ticks, just under a
                        // second.
                        _busyAngle = (_busyAngle + 30) % 360;
                        // Only the button area is repainted on each tick.
                        Invalidate(_layout.Button);
                    };
                }
                // The angle restarts at 0 only when the timer is idle, so repeated Apply calls
                // during one wait do not jerk the ring back.
                if (!_busyTimer.Enabled)
                {
                    _busyAngle = 0;
                    _busyTimer.Start();
                }
            }
            else if (_busyTimer != null)
            {
                _busyTimer.Stop();
            }
        }

        internal bool BusyAnimating { get { return _busyTimer != null && _busyTimer.Enabled; } }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before disposal so a pending tick cannot repaint a disposed
            // control.
            if (disposing && _busyTimer != null)
            {
                _busyTimer.Stop();
                _busyTimer.Dispose();
                _busyTimer = null;
            }
            base.Dispose(disposing);
        }

        // ---- paint ---------------------------------------------------------------

        private static readonly Font FontStrike = new Font(Brand.FontSmall, Brand.FontSmall.Style | FontStyle.Strikeout);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (Width <= 2 || Height <= 2) return;

            bool strike = _model.ReserveStrike || !string.IsNullOrEmpty(_model.Strike);
            Func<int, int> s = v => Scale(v, Height, strike);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            // The card corner radius is 14 design pixels, scaled like every other row.
            float radius = s(14);

            Color title, copy, figure;
            if (_model.Hero)
            {
                // The hero fill is a gradient with no stroke; the button then switches to
                // white-on-accent colours.
                Brand.FillRoundedGradient(g, r, radius, Brand.Accent, Brand.HeroGradientTo, 25f);
                title = Color.White;
                copy = Brand.OnHeroMuted;
                figure = Color.White;
            }
            else if (Blocked)
            {
                Brand.FillRounded(g, r, radius, Brand.Bg);
                Brand.StrokeRounded(g, r, radius, Brand.Border, 1f);
                title = copy = figure = Brand.TextFaint;
            }
            else
            {
                Brand.FillRounded(g, r, radius, Brand.Surface);
                Brand.StrokeRounded(g, r, radius, _hoverBody ? Brand.BorderStrong : Brand.Border, 1f);
                title = Brand.Text;
                copy = Brand.TextMuted;
                // A non-empty strike text turns the price figure accent, setting the current price
                // apart from the struck one.
                figure = string.IsNullOrEmpty(_model.Strike) ? Brand.Text : Brand.Accent;
            }

            PaintHead(g, s, title);

            if (!string.IsNullOrEmpty(_model.Facts))
                TextRenderer.DrawText(g, _model.Facts, Brand.FontSmall, _layout.Facts, copy,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // Needs both the text and a laid-out row; a reserved but empty row leaves blank space.
            if (!string.IsNullOrEmpty(_model.Strike) && _layout.Strike.Height > 0)
            {
                TextRenderer.DrawText(g, _model.Strike, FontStrike, _layout.Strike, copy,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            if (!string.IsNullOrEmpty(_model.PriceFigure))
            {
                // Figure and suffix are drawn as two runs on one line, each with its own font and
                // colour.
                TextRuns.Draw(g, _layout.Figure,
                    new[] { _model.PriceFigure, " " + (_model.Suffix ?? string.Empty) },
                    new[] { Brand.FontFigure, Brand.FontBody },
                    new[] { figure, copy });
            }

            if (!string.IsNullOrEmpty(_model.Total))
                TextRenderer.DrawText(g, _model.Total, Brand.FontSmall, _layout.Total, copy,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (Blocked)
            {
                // The reason takes over the button's rectangle and may wrap there; no button is
                // painted.
                TextRenderer.DrawText(g, _model.BlockedReason, Brand.FontSmall, _layout.Button, Brand.TextMuted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                return;
            }
            PaintButton(g, s);
        }

        // The badge with the glyph, followed by the card's title.
        private void PaintHead(Graphics g, Func<int, int> s, Color title)
        {
            Rectangle box = _layout.Badge;
            Color tint, ringBack;
            if (_model.Hero)
            {
                tint = Brand.Alpha(Color.White, 46);
                ringBack = Color.White;
            }
            else
            {
                tint = Brand.Neutral;
                // A blocked card dims its glyph to the same faint colour as its text.
                ringBack = Blocked ? Brand.TextFaint : Brand.Text;
            }
            Brand.FillRounded(g, new RectangleF(box.X, box.Y, box.Width, box.Height), s(BadgeRadius), tint);
            int glyph = s(GlyphSize);
            LineIcons.Draw(g, _model.Glyph,
                new RectangleF(box.X + (box.Width - glyph) / 2f, box.Y + (box.Height - glyph) / 2f, glyph, glyph),
                ringBack);
            TextRenderer.DrawText(g, _model.Title ?? string.Empty, Brand.FontCardTitle, _layout.Title, title,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void PaintButton(Graphics g, Func<int, int> s)
        {
            // Also covers the blocked state, which has no button.
            if (!HasButton || _layout.Button.Width <= 0) return;
            RectangleF r = new RectangleF(_layout.Button.X + 0.5f, _layout.Button.Y + 0.5f,
                _layout.Button.Width - 1f, _layout.Button.Height - 1f);
            float radius = s(10);
            // HasButton is already known true here, so this matches ButtonLive.
            bool live = _model.PayEnabled && !_model.Busy;
            Color fill, ink;
            if (_model.Hero)
            {
                if (!live)
                {
                    fill = Brand.Alpha(Color.White, 170);
                    ink = Brand.Mix(Brand.Accent, Color.White, 0.25);
                }
                else
                {
                    fill = _pressed ? Brand.AccentSoft : (_hoverButton ? Brand.Mix(Color.White, Brand.AccentSoft, 0.5) : Color.White);
                    ink = Brand.Accent;
                }
            }
            else if (!live)
            {
                fill = Brand.Mix(Brand.Surface, Brand.Neutral, 0.7);
                ink = Brand.Mix(Brand.TextMuted, Brand.TextFaint, 0.35);
            }
            else
            {
                fill = _pressed ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.22)
                    : (_hoverButton ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.12) : Brand.AccentSoft);
                ink = Brand.Accent;
            }
            Brand.FillRounded(g, r, radius, fill);
            // While busy the pay label is replaced by a fixed waiting label.
            string label = _model.Busy ? "Создаём платёж…" : _model.PayLabel;
            Rectangle r2 = _layout.Button;
            // A pressed live button shifts its label down one pixel.
            if (_pressed && live) r2.Offset(0, 1);

            if (!_model.Busy)
            {
                TextRenderer.DrawText(g, label, Brand.FontBodyBold, r2, ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return;
            }

            // The wait state is not an absence of the label — the ring spins NEXT to
            // it, and the whole pair is centred as one unit. Active states keep the
            // centred label path above.
            int labelWidth = TextRenderer.MeasureText(g, label, Brand.FontBodyBold, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int ring = s(BusySize), slot = s(BusySlot);
            // Ring and label are centred as one unit. Example: width 239, slot 22, label 150 put
            // the ring (239 - 22 - 150) / 2 = 33 px in; a label too wide for the button starts the
            // pair at the left edge.
            int left = r2.Left + Math.Max(0, (r2.Width - slot - labelWidth) / 2);
            float top = r2.Top + (r2.Height - ring) / 2f;
            using (Pen pen = new Pen(ink, Math.Max(1.5f, s(2))))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                // A 270-degree arc, inset one pixel so the round caps stay inside the ring box,
                // starting at the current tick angle.
                g.DrawArc(pen, left + 1f, top + 1f, ring - 2f, ring - 2f, _busyAngle, 270f);
            }
            TextRenderer.DrawText(g, label, Brand.FontBodyBold,
                new Rectangle(left + slot, r2.Top, Math.Min(labelWidth + 2, r2.Right - left - slot), r2.Height),
                ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Rectangles in control pixels from Compute; rows that are not laid out remain empty.
        /// </summary>
        internal struct CardLayout
        {
            public Rectangle Badge, Title, Facts, Strike, Figure, Total, Button;
        }
    }
}
