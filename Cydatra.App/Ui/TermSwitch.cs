using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The term selector of the showcase: one track, one segment per term, the chosen one
    /// filled and the others flat.
    /// </summary>
    /// <remarks>
    /// Owner-draw and kept out of the tab order. The months it reports are whole.
    /// </remarks>
    internal sealed class TermSwitch : Control
    {
        public const int DesignHeight = 44;
        /// <summary>The design width of one segment; the row's width is SegmentWidth per option.</summary>
        public const int SegmentWidth = 168;
        internal const int Inset = 4;
        internal const int TrackRadius = 12;
        internal const int SegmentRadius = 10;
        internal const int PillHeight = 18;
        internal const int PillPad = 6;
        internal const int PillGap = 6;
        /// <summary>The room a segment keeps free beside its label and badge; without it the badge is dropped.</summary>
        internal const int GroupRoom = 16;

        private readonly List<TermOption> _options = new List<TermOption>();
        private bool _locked;
        private int _hover = -1;

        public event EventHandler<int> MonthsPicked;

        public TermSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            // The default width for three terms: 3 * 168 + 8 = 512.
            Size = new Size(DesignWidthFor(3), DesignHeight);
        }

        /// <summary>
        /// The width the design sets for a row of this many options: SegmentWidth per
        /// option plus the track's inset on both sides.
        /// </summary>
        public static int DesignWidthFor(int count)
        {
            // A negative count counts as none. Two options want 2 * 168 + 8 = 344.
            return Math.Max(0, count) * SegmentWidth + Inset * 2;
        }

        internal IList<TermOption> Options { get { return _options.AsReadOnly(); } }

        /// <summary>
        /// Disables every option and drops the hover in the same step.
        /// </summary>
        public bool Locked
        {
            get { return _locked; }
            set
            {
                if (_locked == value)
                {
                    return;
                }
                _locked = value;
                // The hover is cleared so a locked switch keeps no highlight. Clickable then
                // refuses every segment.
                _hover = -1;
                Invalidate();
            }
        }

        public void SetOptions(IList<TermOption> options)
        {
            _options.Clear();
            if (options != null)
            {
                _options.AddRange(options);
            }
            _hover = -1;
            // The selected term's label, or empty when no option is selected.
            AccessibleName = SelectedLabel();
            Invalidate();
        }

        private string SelectedLabel()
        {
            foreach (var option in _options)
            {
                if (option.Selected)
                {
                    return option.Label;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Scales a design value by the control's height against 44, rounding to the nearest pixel.
        /// Inset 4 at a height of 66 gives (264 + 22) / 44 = 6. A height of 0 or 44 returns the
        /// value unchanged.
        /// </summary>
        internal static int Scale(int value, int height)
        {
            if (height <= 0 || height == DesignHeight)
            {
                return value;
            }
            return (value * height + DesignHeight / 2) / DesignHeight;
        }

        /// <summary>
        /// The segments of a track of the given size: equal widths, the remainder spread one
        /// pixel at a time so the row has no visible slack when the control is stretched past
        /// its design width.
        /// </summary>
        internal static Rectangle[] SegmentsFor(int width, int height, int count)
        {
            var rects = new Rectangle[Math.Max(0, count)];
            if (count <= 0)
            {
                return rects;
            }
            int inset = Scale(Inset, height);
            int inner = Math.Max(0, width - inset * 2);
            int innerHeight = Math.Max(0, height - inset * 2);
            for (int i = 0; i < count; i++)
            {
                // The edges come from integer division, so the segments abut and together fill the
                // inner width exactly. An inner width of 500 split three ways gives 166, 167 and
                // 167.
                int start = inner * i / count;
                int end = inner * (i + 1) / count;
                rects[i] = new Rectangle(inset + start, inset, end - start, innerHeight);
            }
            return rects;
        }

        /// <summary>
        /// The saving's badge text: a minus sign, the percentage and a percent sign.
        /// </summary>
        internal static string SavingText(int percent)
        {
            // A true minus sign rather than a hyphen. Digits come from the invariant culture so
            // they do not change with the locale.
            return "−" + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        private int HitTest(Point point)
        {
            // Uses the same geometry as OnPaint, so a click lands on the segment that is drawn
            // there. The inset border hits nothing.
            var rects = SegmentsFor(Width, Height, _options.Count);
            for (int i = 0; i < rects.Length; i++)
            {
                if (rects[i].Contains(point))
                {
                    return i;
                }
            }
            return -1;
        }

        private bool Clickable(int index)
        {
            // The selected option is not clickable, so picking the current term raises nothing.
            return !_locked && index >= 0 && index < _options.Count && _options[index].Enabled && !_options[index].Selected;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Location);
            // Only clickable segments take the hover and the hand cursor.
            if (!Clickable(hit))
            {
                hit = -1;
            }
            var wanted = hit >= 0 ? Cursors.Hand : Cursors.Default;
            if (Cursor != wanted)
            {
                Cursor = wanted;
            }
            if (hit != _hover)
            {
                _hover = hit;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            if (_hover >= 0)
            {
                _hover = -1;
                Invalidate();
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            Pick(HitTest(e.Location));
        }

        internal void PerformPickForTest(int index)
        {
            // Goes through the same Clickable check as a real click.
            Pick(index);
        }

        private void Pick(int index)
        {
            if (!Clickable(index))
            {
                return;
            }
            var handler = MonthsPicked;
            if (handler != null)
            {
                // The handler gets the term's months, not the segment index.
                handler(this, _options[index].Months);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Too small for a track with a stroke, so only the background is cleared.
            if (Width <= 2 || Height <= 2)
            {
                return;
            }
            // The half-pixel inset puts the 1-pixel stroke on whole pixels inside the bounds.
            var track = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            int trackRadius = Scale(TrackRadius, Height);
            Brand.FillRounded(g, track, trackRadius, Brand.Surface);
            Brand.StrokeRounded(g, track, trackRadius, Brand.Border, 1f);
            var rects = SegmentsFor(Width, Height, _options.Count);
            int segmentRadius = Scale(SegmentRadius, Height);
            for (int i = 0; i < rects.Length; i++)
            {
                // SegmentsFor returns one rectangle per option, so the indexes line up.
                var option = _options[i];
                var r = rects[i];
                var rect = new RectangleF(r.X, r.Y, r.Width, r.Height);
                if (option.Selected)
                {
                    Brand.FillRoundedGradient(g, rect, segmentRadius, Brand.Accent, Brand.HeroGradientTo, 0f);
                }
                else if (i == _hover)
                {
                    Brand.FillRounded(g, rect, segmentRadius, Brand.Neutral);
                }
                PaintLabel(g, option, r);
            }
        }

        private void PaintLabel(Graphics g, TermOption option, Rectangle rect)
        {
            var font = option.Selected ? Brand.FontBodySemibold : Brand.FontBody;
            var color = option.Selected ? Color.White : option.Enabled ? Brand.Text : Brand.TextFaint;
            string label = option.Label ?? string.Empty;
            int labelWidth = TextRenderer.MeasureText(g, label, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The badge follows the word rather than keeping a column to itself, and the pair is centred as a group.
            var badge = Size.Empty;
            string saving = option.SavingPercent > 0 ? SavingText(option.SavingPercent) : null;
            int gap = Scale(PillGap, Height);
            if (saving != null)
            {
                badge = Brand.PillSize(saving, Brand.FontSmallBold, Scale(PillHeight, Height),
                    Scale(PillPad, Height), false);
                // For a 60-pixel label, a 6-pixel gap and a 40-pixel badge, 106 must fit 168 - 16
                // = 152 in a segment at design height.
                if (labelWidth + gap + badge.Width > rect.Width - Scale(GroupRoom, Height))
                {
                    // No room for the badge beside the word: the word alone is drawn.
                    badge = Size.Empty;
                }
            }
            int groupWidth = labelWidth + (badge.Width > 0 ? gap + badge.Width : 0);
            // A group wider than the segment starts at the segment's left edge instead of going
            // negative.
            int groupLeft = rect.X + Math.Max(0, (rect.Width - groupWidth) / 2);

            TextRenderer.DrawText(g, label, font,
                new Rectangle(groupLeft, rect.Y, Math.Min(labelWidth + 2, rect.Right - groupLeft), rect.Height), color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (badge.Width > 0)
            {
                var badgeRect = new Rectangle(groupLeft + labelWidth + gap,
                    rect.Y + (rect.Height - badge.Height) / 2, badge.Width, badge.Height);
                Brand.DrawPill(g, badgeRect, saving, Brand.FontSmallBold, Brand.SuccessSoft, Brand.Success, false);
            }
        }
    }
}
