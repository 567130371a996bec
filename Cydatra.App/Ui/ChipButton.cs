/*
 * Paints a pill-shaped, focusable check button itself, picking its fill, border and ink from
 * Applied, Pressed, Hover and Enabled, in that order of precedence. A check or a plus sits at the
 * left padding and the title follows, cut with an ellipsis when the chip is too narrow.
 * PreferredChipWidth adds up the same padding, glyph and gap constants that OnPaint scales, so a
 * caller can size the chip to fit its title. Changing Applied raises an accessibility state
 * change, and the nested accessible object reports Applied as Checked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // A pill button for a ready-made set (the bypass presets): a plus before the title while the
    // set is not in the list, an accent pill with a check once it is (Applied). The glyph slot is
    // always reserved, so the chip keeps its width when Applied changes.
    internal sealed class ChipButton : PressableControl
    {
        /// <summary>
        /// These sizes are in unscaled units: OnPaint passes them through Dpi.Scale and
        /// PreferredChipWidth adds them up, so changing one moves both the drawing and the
        /// preferred width.
        /// </summary>
        private const int PadX = 12;
        private const int GlyphSize = 10;
        private const int GlyphGap = 6;

        private bool _applied;

        public ChipButton()
            : base(true)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            // With double clicks off, a quick second click is still raised as a Click, so fast
            // toggling is not lost.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Brand.Bg;
            Font = Brand.FontSmallSemibold;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
            Size = new Size(120, 30);
        }

        /// <summary>The chip's set is already in the list.</summary>
        public bool Applied
        {
            get { return _applied; }
            set
            {
                if (_applied == value) return;
                _applied = value;
                // Child id -1 refers to the control itself; ChipAccessible.State reads Applied, so
                // clients see the new Checked state.
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                Invalidate();
            }
        }

        /// <summary>The width that fits the title and the glyph, in the chip's layout units.</summary>
        public int PreferredChipWidth
        {
            get
            {
                // The unbounded size and SingleLine keep the title on one line, as it is drawn,
                // and NoPadding measures only the glyphs of the text.
                int text = TextRenderer.MeasureText(Text ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                // The trailing 1 matches the extra pixel given to the text rectangle in OnPaint.
                // If both conversions leave values unchanged, a 60-pixel title gives 60 + (24 + 10
                // + 6) + 1 = 101.
                return Dpi.ToLayout(this, text) + ControlShapes.Layout(this, PadX * 2 + GlyphSize + GlyphGap) + 1;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            // At four pixels or less there is no room for a pill, so only the background is
            // cleared.
            if (Width <= 4 || Height <= 4) return;

            // The half-pixel inset puts the one-pixel border on pixel centres so it is not
            // clipped, and a radius of half the height makes both ends fully round.
            RectangleF pill = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = pill.Height / 2f;
            Color fill, border, ink;
            if (_applied)
            {
                // Pressed mixes twice as far toward the accent as hover does (0.2 against 0.1).
                fill = Pressed ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.2f)
                    : Hover ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.1f) : Brand.AccentSoft;
                border = Brand.Accent;
                ink = Brand.Accent;
            }
            else
            {
                fill = Pressed ? Brand.Track : Hover ? Brand.Mix(Brand.Surface, Brand.Track, 0.5f) : Brand.Surface;
                border = Hover ? Brand.BorderStrong : Brand.Border;
                ink = Brand.Text;
            }
            // This runs after the state colours are chosen, so a disabled chip fades whichever
            // colours it would have had, applied or not.
            if (!Enabled)
            {
                fill = ControlShapes.Faded(fill, BackColor);
                border = ControlShapes.Faded(border, BackColor);
                ink = Brand.TextFaint;
            }
            Brand.FillRounded(g, pill, radius, fill);
            Brand.StrokeRounded(g, pill, radius, border, 1f);

            float pad = Dpi.Scale(this, PadX);
            float glyph = Dpi.Scale(this, GlyphSize);
            float stroke = Math.Max(1.4f, Dpi.Scale(this, 2) * 0.8f);
            RectangleF glyphBox = new RectangleF(pad, (Height - glyph) / 2f, glyph, glyph);
            // The plus is shrunk by 8% on each side and drawn muted while enabled; the check fills
            // the whole glyph box in the title colour.
            if (_applied) ControlShapes.DrawCheck(g, glyphBox, ink, stroke);
            else ControlShapes.DrawPlus(g, RectangleF.Inflate(glyphBox, -glyph * 0.08f, -glyph * 0.08f),
                Enabled ? Brand.TextMuted : ink, stroke);

            int textLeft = (int)Math.Round(pad + glyph + Dpi.Scale(this, GlyphGap));
            // The right edge keeps the same padding as the left, plus the pixel added in
            // PreferredChipWidth; the width is clamped at zero for very narrow chips.
            Rectangle textRect = new Rectangle(textLeft, 0, Math.Max(0, Width - textLeft - (int)pad + 1), Height);
            TextRenderer.DrawText(g, Text ?? string.Empty, Font, textRect, ink,
                ControlShapes.SingleLine | TextFormatFlags.EndEllipsis);

            if (Focused && ShowFocusCues)
            {
                RectangleF ring = RectangleF.Inflate(pill, -1.5f, -1.5f);
                ControlShapes.DrawFocus(g, ring, ring.Height / 2f, 1.5f);
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new ChipAccessible(this);
        }

        private sealed class ChipAccessible : ControlAccessibleObject
        {
            private readonly ChipButton _owner;

            public ChipAccessible(ChipButton owner) : base(owner)
            {
                _owner = owner;
            }

            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates state = base.State;
                    if (_owner.Applied) state |= AccessibleStates.Checked;
                    return state;
                }
            }

            public override void DoDefaultAction()
            {
                // The default action does nothing while disabled; otherwise it raises Click just
                // as a mouse click would.
                if (_owner.Enabled) _owner.OnClick(EventArgs.Empty);
            }
        }
    }
}
