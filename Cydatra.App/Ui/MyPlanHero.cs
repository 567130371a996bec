using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The client area's carpet moment: a margin-to-margin gradient block that
    /// holds the already-granted plan, with its up-to-two allowed actions.
    /// Everything here is custom-drawn — hover, press and hit-testing — rather
    /// than built from stock buttons, so the surface reads as one deliberate
    /// piece instead of controls scattered over a stripe.
    ///
    /// Fixed-height carpet: 240px at 1x screen. Height is constant so the carpet
    /// cannot reflow when the plan loads; paint scales every margin, radius and
    /// control height linearly off this design height, so a higher-DPI screen
    /// breathes at the same proportions.
    /// </summary>
    internal sealed class MyPlanHero : Control
    {
        /// <summary>Height at 96 DPI. The layout constants below are the design
        /// values; Compute scales them by the live height over this one.</summary>
        public const int DesignHeight = 240;

        // Design-space layout constants (1x = 96 DPI). Compute maps each through
        // Scale() so the carpet's proportions hold at every screen scale.
        internal const int Pad = 24;             // content margin
        internal const int CaptionHeight = 20;   // "Мой тариф"
        internal const int NameHeight = 28;      // tariff name, on the shared Figure face
        // Figure height is both the days-remaining numeral's height and the
        // traffic row's height; both centre vertically on their own slot and
        // sit on one baseline.
        internal const int FigureHeight = 36;
        internal const int LineHeight = 20;      // the small "до …" line under days
        internal const int BarHeight = 4;        // thin traffic progress bar
        internal const int ButtonHeight = 40;
        internal const int ButtonPad = 24;       // horizontal text inset each side
        internal const int ButtonMinWidth = 140;
        internal const int FactsHeight = FigureHeight + 4 + LineHeight; // 60
        internal const int CornerRadius = 14;

        /// <summary>
        /// Never null: Apply swaps a null model for an empty one, so layout, paint and hit-testing
        /// read members without null checks.
        /// </summary>
        private MyPlanHeroModel _model = new MyPlanHeroModel();
        private HeroLayout _layout;
        /// <summary>
        /// Both fields use HitTest's indices, 0 renew, 1 topup and -1 none, so a button index
        /// compares directly.
        /// </summary>
        private int _hover = -1;   // -1 none, 0 renew, 1 topup
        private int _pressed = -1;

        /// <summary>The primary action.</summary>
        public event EventHandler RenewClicked;

        /// <summary>The tariff-allowed secondary action; not raised while hidden.</summary>
        public event EventHandler TopupClicked;

        public MyPlanHero()
        {
            // The whole surface is painted in one pass into the off-screen buffer. ResizeRedraw
            // repaints everything on resize, because every rectangle scales with the height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);   // content surface, not a tab stop
            BackColor = Brand.Bg;                        // painted margins, never stripe-grey
            // The height starts at DesignHeight, where Scale returns design values unchanged.
            Size = new Size(554, DesignHeight);
        }

        public MyPlanHeroModel Model { get { return _model; } }
        internal Rectangle RenewBounds { get { return _layout.Renew; } }
        internal Rectangle TopupBounds { get { return _layout.Topup; } }

        public void Apply(MyPlanHeroModel model)
        {
            // A null model renders as an empty one instead of throwing.
            _model = model ?? new MyPlanHeroModel();
            Relayout();
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // No Invalidate here: ResizeRedraw already repaints after a resize.
            Relayout();
        }

        private void Relayout()
        {
            // The widths are measured from the same strings and bold face that PaintButtons draws,
            // so the hit area and the label agree. The term slot exists when either PaintTerm
            // branch has something to show.
            _layout = Compute(Width, Height,
                Measure("Продлить", Brand.FontBodyBold), Measure("Добавить гигабайты", Brand.FontBodyBold),
                _model.Renew, _model.Topup, _model.HasDays || !string.IsNullOrEmpty(_model.UntilDate),
                _model.HasTraffic);
        }

        /// <summary>
        /// Design value (96 DPI) to this height, applied linearly off the 1x design
        /// height and rounded to the nearest pixel.
        /// </summary>
        internal static int Scale(int value, int height)
        {
            // A height of zero or less means not yet sized, and design values are kept rather than
            // collapsing every rectangle to nothing.
            if (height <= 0 || height == DesignHeight) return value;
            // Rounds half up with integers. At a height of 300, CornerRadius 14 is 14*300/240 =
            // 17.5, which becomes (4200 + 120) / 240 = 18. At 360, Pad 24 becomes 36.
            return (value * height + DesignHeight / 2) / DesignHeight;
        }

        /// <summary>
        /// Pure geometry of the carpet — no Graphics needed, so it unit-tests in
        /// isolation. Margins and gaps are 24px; row heights, the button height and the
        /// toggled positions all come off <see cref="Scale"/>, so the layout is
        /// proportional at any DPI rather than a fixed-pixel grid.
        /// </summary>
        internal static HeroLayout Compute(int width, int height, int renewTextWidth, int topupTextWidth,
            bool renew, bool topup, bool term, bool traffic)
        {
            Func<int, int> s = value => Scale(value, height);

            HeroLayout layout = new HeroLayout();
            int pad = s(Pad);
            // Clamped so that a control narrower than two margins yields zero-width rectangles,
            // never negative ones.
            int innerWidth = Math.Max(0, width - pad * 2);
            int y = pad;

            layout.Caption = new Rectangle(pad, y, innerWidth, s(CaptionHeight));
            // Each piece is scaled on its own, so the sum can differ by a pixel from scaling the
            // total. At design height the caption spans 24..44, the name 48..76 and the facts
            // start at 92.
            y += s(CaptionHeight) + s(4);
            layout.Name = new Rectangle(pad, y, innerWidth, s(NameHeight));
            y += s(NameHeight) + s(16);

            int factsTop = y;
            int factGap = s(Pad);
            if (term && traffic)
            {
                // The term takes the floor of the half and the traffic takes the rest, so an odd
                // pixel goes to traffic. With innerWidth 505 and a gap of 24 the widths are 240
                // and 241.
                int termWidth = Math.Max(0, (innerWidth - factGap) / 2);
                layout.Term = new Rectangle(pad, factsTop, termWidth, s(FactsHeight));
                layout.Traffic = new Rectangle(pad + termWidth + factGap, factsTop,
                    innerWidth - termWidth - factGap, s(FactsHeight));
            }
            else if (term) layout.Term = new Rectangle(pad, factsTop, innerWidth, s(FactsHeight));
            else if (traffic) layout.Traffic = new Rectangle(pad, factsTop, innerWidth, s(FactsHeight));
            // The traffic fraction draws as its own thin bar within the row — a band
            // tucked under the figure line, with the buttons anchored to the bottom.
            if (traffic) layout.Bar = new Rectangle(layout.Traffic.X, factsTop + s(FigureHeight) + s(12),
                                                   layout.Traffic.Width, Math.Max(1, s(BarHeight)));

            // The buttons are anchored to the bottom margin, not below the facts, so hiding a fact
            // never moves them. At design height the top is 240 - 24 - 40 = 176, which leaves 24
            // below the facts ending at 152.
            int buttonTop = height - pad - s(ButtonHeight);
            int buttonLeft = pad;
            if (renew)
            {
                // Text plus inset on both sides, never under ButtonMinWidth, and capped at the
                // inner width.
                int w = Math.Min(innerWidth, Math.Max(s(ButtonMinWidth), renewTextWidth + s(ButtonPad) * 2));
                layout.Renew = new Rectangle(buttonLeft, buttonTop, w, s(ButtonHeight));
                buttonLeft += w + s(8);
            }
            if (topup)
            {
                // Topup gets no minimum width, only what is left before the right margin. When
                // nothing is left, Topup stays empty and is neither drawn nor hit.
                int remaining = Math.Max(0, pad + innerWidth - buttonLeft);
                int w = Math.Min(topupTextWidth + s(ButtonPad) * 2, remaining);
                if (w > 0) layout.Topup = new Rectangle(buttonLeft, buttonTop, w, s(ButtonHeight));
            }

            return layout;
        }

        /// <summary>Unclipped GDI width of a plain string at the given face.</summary>
        private static int Measure(string text, Font font)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private int HitTest(Point point)
        {
            // The model flag is checked as well as the rectangle, so a hidden action never reports
            // a hit.
            if (_model.Renew && _layout.Renew.Contains(point)) return 0;
            if (_model.Topup && _layout.Topup.Width > 0 && _layout.Topup.Contains(point)) return 1;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Location);
            Cursor desired = hit >= 0 ? Cursors.Hand : Cursors.Default;
            // The cursor is assigned only on change, not on every move.
            if (Cursor != desired) Cursor = desired;
            if (hit != _hover) { _hover = hit; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing the press here means a release after leaving cannot raise a click.
            Cursor = Cursors.Default;
            if (_hover >= 0 || _pressed >= 0)
            {
                _hover = -1;
                _pressed = -1;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // This records -1 when the press lands off both buttons, and OnMouseUp then
                // ignores it.
                _pressed = HitTest(e.Location);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Match the press AT mouse-up (not a stored target) so dragging
            // off cancels; only a release back on the same live button acts.
            int pressed = _pressed;
            // The press is cleared and repainted before the handler runs, so the button no longer
            // shows pressed, even if the handler calls Apply.
            _pressed = -1;
            Invalidate();
            if (e.Button != MouseButtons.Left || pressed < 0 || HitTest(e.Location) != pressed) return;
            // Only indices 0 and 1 get past the guard above: 0 is Renew and 1 is Topup.
            EventHandler handler = pressed == 0 ? RenewClicked : TopupClicked;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // The clear fills the corners outside the rounded body with BackColor.
            g.Clear(BackColor);
            // Below this size only the background is painted.
            if (Width <= 2 || Height <= 2) return;

            int radius = Scale(CornerRadius, Height);
            // Inset by half a pixel and one pixel narrower, so the antialiased edge stays inside
            // the control.
            RectangleF body = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Brand.FillRoundedGradient(g, body, radius, Brand.Accent, Brand.HeroGradientTo, 25f);

            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                      | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, "Мой тариф", Brand.FontBody, _layout.Caption, Brand.OnHeroMuted, flags);
            TextRenderer.DrawText(g, _model.PlanName ?? string.Empty, Brand.FontFigureSmall, _layout.Name,
                      Color.White, flags);

            PaintTerm(g, flags);
            PaintTraffic(g, flags);
            PaintButtons(g);
        }

        /// <summary>The remaining-term fact: a figure + day word when known, else the
        /// expiry date. Silent when neither is present.</summary>
        private void PaintTerm(Graphics g, TextFormatFlags flags)
        {
            Rectangle slot = _layout.Term;
            // An empty slot means Compute laid out no term fact.
            if (slot.Width <= 0) return;

            Rectangle figureSlot = new Rectangle(slot.X, slot.Y, slot.Width, Scale(FigureHeight, Height));
            Rectangle detailSlot = new Rectangle(slot.X, slot.Y + Scale(FigureHeight, Height) + Scale(4, Height),
                                                  slot.Width, Scale(LineHeight, Height));
            if (_model.HasDays)
            {
                TextRuns.Draw(g, figureSlot,
                    new[] { _model.DaysNumber, " " + _model.DaysUnit },
                    new[] { Brand.FontFigure, Brand.FontBody },
                    new[] { Color.White, Brand.OnHeroMuted });
                TextRenderer.DrawText(g, _model.UntilLine, Brand.FontBody, detailSlot, Brand.OnHeroMuted, flags);
            }
            else if (!string.IsNullOrEmpty(_model.UntilDate))
            {
                // Date-only variant: a 20px label, a 4px gap and a 28px date make 52, which fits
                // the 60px facts row at design height.
                Rectangle labelSlot = new Rectangle(slot.X, slot.Y, slot.Width, Scale(LineHeight, Height));
                Rectangle dateSlot = new Rectangle(slot.X, slot.Y + Scale(LineHeight, Height) + Scale(4, Height),
                                                    slot.Width, Scale(NameHeight, Height));
                TextRenderer.DrawText(g, "Действует до", Brand.FontBody, labelSlot, Brand.OnHeroMuted, flags);
                TextRenderer.DrawText(g, _model.UntilDate, Brand.FontFigureSmall, dateSlot, Color.White, flags);
            }
        }

        /// <summary>Used-of-total volume as one mixed-metric line plus the thin progress bar.</summary>
        private void PaintTraffic(Graphics g, TextFormatFlags flags)
        {
            Rectangle slot = _layout.Traffic;
            if (slot.Width <= 0 || !_model.HasTraffic) return;

            Rectangle figureSlot = new Rectangle(slot.X, slot.Y, slot.Width, Scale(FigureHeight, Height));
            TextRuns.Draw(g, figureSlot,
                new[] { _model.TrafficPrefix, _model.TrafficNumber, _model.TrafficSuffix },
                new[] { Brand.FontBody, Brand.FontFigure, Brand.FontBody },
                new[] { Brand.OnHeroMuted, Color.White, Brand.OnHeroMuted });

            if (_model.TrafficFraction.HasValue && _layout.Bar.Width > 0)
            {
                RectangleF track = new RectangleF(_layout.Bar.X, _layout.Bar.Y, _layout.Bar.Width, _layout.Bar.Height);
                // A radius of half the height gives fully round ends.
                float r = track.Height / 2f;
                Brand.FillRounded(g, track, r, Color.FromArgb(80, Color.White));
                // The fraction is clamped to 0..1. A 241px track at 0.3 fills 72.3.
                float filled = (float)(track.Width * Math.Max(0d, Math.Min(1d, _model.TrafficFraction.Value)));
                // The fill is drawn only once it is at least as wide as the bar is tall, so its
                // rounded ends fit. On a 241px track with a 4px bar, any fraction under about
                // 0.017 shows only the track.
                if (filled >= track.Height)
                    Brand.FillRounded(g, new RectangleF(track.X, track.Y, filled, track.Height), r, Color.White);
            }
        }

        /// <summary>
        /// Renew is a white pill with accent ink and a soft accent wash on
        /// hover/press; topup stays a physical ghost — translucent white edge and
        /// fill over the gradient — never flat grey. Paint-only: no focus rect on
        /// a gradient.
        /// </summary>
        private void PaintButtons(Graphics g)
        {
            int r = Scale(10, Height);
            var centre = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                       | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

            if (_model.Renew && _layout.Renew.Width > 0)
            {
                // Pressed takes precedence over hover.
                Color fill = _pressed == 0 ? Brand.AccentSoft
                           : _hover == 0 ? Brand.Mix(Color.White, Brand.AccentSoft, 0.5) : Color.White;
                RectangleF r1 = new RectangleF(_layout.Renew.X + 0.5f, _layout.Renew.Y + 0.5f,
                                               _layout.Renew.Width - 1f, _layout.Renew.Height - 1f);
                Brand.FillRounded(g, r1, r, fill);
                TextRenderer.DrawText(g, "Продлить", Brand.FontBodyBold, _layout.Renew, Brand.Accent, centre);
            }
            if (_model.Topup && _layout.Topup.Width > 0)
            {
                RectangleF r2 = new RectangleF(_layout.Topup.X + 0.5f, _layout.Topup.Y + 0.5f,
                                               _layout.Topup.Width - 1f, _layout.Topup.Height - 1f);
                // The ghost fill appears only on hover (alpha 32) or press (alpha 56). The outline
                // is always drawn.
                if (_hover == 1 || _pressed == 1)
                    Brand.FillRounded(g, r2, r, Color.FromArgb(_pressed == 1 ? 56 : 32, Color.White));
                Brand.StrokeRounded(g, r2, r, Color.FromArgb(150, Color.White), 1f);
                TextRenderer.DrawText(g, "Добавить гигабайты", Brand.FontBodyBold, _layout.Topup, Color.White, centre);
            }
        }

        internal struct HeroLayout
        {
            public Rectangle Caption;
            public Rectangle Name;
            public Rectangle Term;
            public Rectangle Traffic;
            public Rectangle Bar;   // the thin volume fraction band, inside Traffic's slot; empty when there is no traffic row
            public Rectangle Renew;
            public Rectangle Topup;
        }
    }
}
