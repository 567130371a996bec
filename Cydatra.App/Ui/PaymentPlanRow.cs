/*
 * A radio-style row painted entirely in OnPaint from its text fields, the Selected flag and the
 * inherited Hover and Pressed states. Every visible text setter goes through SetText, which maps
 * null to empty, ignores unchanged values, rebuilds AccessibleName and invalidates. Paint lays the
 * row out from the right: the price is measured and right-aligned, the struck full price is placed
 * left of it, and whatever width remains between the radio mark and the prices goes to the term
 * and its sub line, cut with an ellipsis. The nested RowAccessible reports Selected as Checked and
 * routes the default action to OnClick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    // One selectable row of a short plan or package list (top-ups, the retention offer): a radio
    // mark, the term (MonthsText) with an optional line under it (SubText), and on the right the
    // price with the struck-through full price before it. The row raises Click; the owner keeps
    // the one Selected row in step.
    internal sealed class PaymentPlanRow : PressableControl
    {
        private const int PadX = 14;
        private const int Radio = 18;
        private const int RadioGap = 12;
        private const int PriceGap = 8;
        private const int Radius = 10;

        private string _code = string.Empty;
        private string _months = string.Empty;
        private string _price = string.Empty;
        private string _fullPrice = string.Empty;
        private string _sub = string.Empty;
        private bool _selected;

        public PaymentPlanRow()
            : base(false)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.RadioButton;
            Size = new Size(400, 44);
        }

        /// <summary>The plan or package code the row stands for.</summary>
        public string Code
        {
            get { return _code; }
            // Code is not drawn and not spoken, so it neither invalidates nor touches
            // AccessibleName.
            set { _code = value ?? string.Empty; }
        }

        public string MonthsText
        {
            get { return _months; }
            set { SetText(ref _months, value); }
        }

        public string PriceText
        {
            get { return _price; }
            set { SetText(ref _price, value); }
        }

        /// <summary>The price before the discount, struck through; empty for none.</summary>
        public string FullPriceText
        {
            get { return _fullPrice; }
            set { SetText(ref _fullPrice, value); }
        }

        /// <summary>A muted line under the term; empty for none.</summary>
        public string SubText
        {
            get { return _sub; }
            set { SetText(ref _sub, value); }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected == value) return;
                _selected = value;
                // Tells screen readers the Checked state changed. The child id -1 refers to the
                // control itself.
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                Invalidate();
            }
        }

        private void SetText(ref string field, string value)
        {
            string text = value ?? string.Empty;
            if (string.Equals(field, text, StringComparison.Ordinal)) return;
            // The field has to be assigned before the name is rebuilt, because the name reads
            // _months, _sub and _price. For example, "12 months", "save 20%" and "100" give "12
            // months, save 20%, 100". FullPriceText is never part of the name.
            field = text;
            AccessibleName = _months + (_sub.Length > 0 ? ", " + _sub : string.Empty)
                + (_price.Length > 0 ? ", " + _price : string.Empty);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            // Below 9 pixels in either direction there is no room for the frame, so only the clear
            // is drawn.
            if (Width <= 8 || Height <= 8) return;

            float radius = Dpi.Scale(this, Radius);
            // The half-pixel offset puts thin strokes on pixel centres, and Width - 1.5 keeps the
            // right and bottom edges inside the control.
            RectangleF frame = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // The fill is chosen in order of precedence: selected, then pressed, then hover, then
            // plain.
            Color fill = _selected ? Brand.Mix(Brand.Surface, Brand.AccentSoft, 0.6f)
                : Pressed ? Brand.Track
                : Hover ? Brand.Mix(Brand.Surface, Brand.Track, 0.45f) : Brand.Surface;
            Color border = _selected ? Brand.Accent : Hover ? Brand.BorderStrong : Brand.Border;
            if (!Enabled)
            {
                fill = ControlShapes.Faded(fill, BackColor);
                border = ControlShapes.Faded(border, BackColor);
            }
            Brand.FillRounded(g, frame, radius, fill);
            // The selected border is never thinner than 1.5. For example, a scaled value of 4
            // gives 4 × 0.85 = 3.4.
            Brand.StrokeRounded(g, frame, radius, border, _selected ? Math.Max(1.5f, Dpi.Scale(this, 2) * 0.85f) : 1f);

            // The radio mark.
            float pad = Dpi.Scale(this, PadX);
            float radio = Dpi.Scale(this, Radio);
            RectangleF mark = new RectangleF(pad, (Height - radio) / 2f, radio, radio);
            Color markColor = !Enabled ? Brand.TextFaint : _selected ? Brand.Accent : Brand.BorderStrong;
            using (SolidBrush back = new SolidBrush(Brand.Surface))
            {
                // The circle is filled with Surface so its inside stays plain even over the
                // selected row tint.
                g.FillEllipse(back, mark);
            }
            using (Pen pen = new Pen(markColor, Math.Max(1.5f, radio / 10f)))
            {
                // The circle is inset by 0.75 so the stroke stays inside the mark rectangle.
                g.DrawEllipse(pen, RectangleF.Inflate(mark, -0.75f, -0.75f));
            }
            if (_selected)
            {
                // The dot is half the mark's diameter and centred: an 18-pixel mark gives a
                // 9-pixel dot offset by 4.5.
                float dot = radio * 0.5f;
                using (SolidBrush brush = new SolidBrush(markColor))
                {
                    g.FillEllipse(brush, mark.X + (radio - dot) / 2f, mark.Y + (radio - dot) / 2f, dot, dot);
                }
            }

            Color ink = Enabled ? Brand.Text : Brand.TextFaint;
            Color muted = Enabled ? Brand.TextMuted : Brand.TextFaint;

            // The price block on the right: the price, and the struck full price before it.
            int right = (int)Math.Round(Width - pad);
            TextFormatFlags one = ControlShapes.SingleLine;
            Size unbounded = new Size(int.MaxValue, int.MaxValue);
            // Measured against an unbounded size so the price is never wrapped or cut. An empty
            // price takes no width, and the full price then sits against the right edge.
            int priceW = _price.Length == 0 ? 0
                : TextRenderer.MeasureText(g, _price, Brand.FontBodyBold, unbounded, one).Width;
            Rectangle priceRect = new Rectangle(right - priceW, 0, priceW, Height);
            if (priceW > 0)
            {
                TextRenderer.DrawText(g, _price, Brand.FontBodyBold, priceRect, _selected && Enabled ? Brand.Accent : ink, one);
            }
            // Tracks the leftmost edge of the price block; the text column ends one PriceGap
            // before it.
            int leftLimit = right - priceW;
            if (_fullPrice.Length > 0)
            {
                // The strikeout font is created and disposed on every paint that has a full price.
                using (Font strike = new Font(Brand.FontSmall, Brand.FontSmall.Style | FontStyle.Strikeout))
                {
                    int fullW = TextRenderer.MeasureText(g, _fullPrice, strike, unbounded, one).Width;
                    int gap = Dpi.Scale(this, PriceGap);
                    Rectangle fullRect = new Rectangle(priceRect.Left - gap - fullW, 0, fullW, Height);
                    TextRenderer.DrawText(g, _fullPrice, strike, fullRect, Brand.TextFaint, one);
                    leftLimit = fullRect.Left;
                }
            }

            // The term and its sub line on the left.
            int textLeft = (int)Math.Round(mark.Right + Dpi.Scale(this, RadioGap));
            // Clamped at zero so that long prices in a narrow row give an empty text rectangle
            // instead of a negative width. At scale 1 with Width 400, a price width of 60 and a
            // full-price width of 50, leftLimit is 268, textLeft is 44 and textWidth is 216.
            int textWidth = Math.Max(0, leftLimit - Dpi.Scale(this, PriceGap) - textLeft);
            TextFormatFlags clip = one | TextFormatFlags.EndEllipsis;
            if (_sub.Length == 0)
            {
                TextRenderer.DrawText(g, _months, Brand.FontBodySemibold, new Rectangle(textLeft, 0, textWidth, Height), ink, clip);
            }
            else
            {
                int mainH = Brand.FontBodySemibold.Height;
                int subH = Brand.FontSmall.Height;
                // The two lines are centred together as one block. With Height 44 and line heights
                // of 19 and 15, top is 5.
                int top = Math.Max(0, (Height - mainH - subH) / 2);
                TextRenderer.DrawText(g, _months, Brand.FontBodySemibold, new Rectangle(textLeft, top, textWidth, mainH), ink, clip);
                TextRenderer.DrawText(g, _sub, Brand.FontSmall, new Rectangle(textLeft, top + mainH, textWidth, subH), muted, clip);
            }

            if (Focused && ShowFocusCues)
            {
                // The focus ring sits 2 pixels inside the frame, and its corner radius shrinks by
                // the same amount (never below 2).
                RectangleF ring = RectangleF.Inflate(frame, -2f, -2f);
                ControlShapes.DrawFocus(g, ring, Math.Max(2f, radius - 2f), 1.5f);
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new RowAccessible(this);
        }

        private sealed class RowAccessible : ControlAccessibleObject
        {
            private readonly PaymentPlanRow _owner;

            public RowAccessible(PaymentPlanRow owner) : base(owner)
            {
                _owner = owner;
            }

            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates state = base.State;
                    // Adds Checked to whatever the base state reports.
                    if (_owner.Selected) state |= AccessibleStates.Checked;
                    return state;
                }
            }

            public override void DoDefaultAction()
            {
                // A screen reader's activate action goes through the same Click path as the mouse,
                // and only while the row is enabled.
                if (_owner.Enabled) _owner.OnClick(EventArgs.Empty);
            }
        }
    }
}
