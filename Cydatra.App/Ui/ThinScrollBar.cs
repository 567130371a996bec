/*
 * Maps an integer scroll range onto a vertical track and raises ValueChanged each time Value
 * actually changes. The Value setter clamps to 0..MaxValue, and the Maximum and LargeChange
 * setters re-run that clamp, so they can raise ValueChanged too. Thumb derives the thumb's size
 * and position from the range, and ValueAtThumbTop inverts that while dragging. A track press
 * pages at once, then a timer keeps paging until the thumb covers the pressed point or the button
 * is up. StopInteraction ends dragging and paging on release, on lost capture and on disable.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// A thin vertical scroll bar: a rounded thumb on a quiet track that widens under the
    /// pointer. The thumb drags, a press on the track pages (and keeps paging while held),
    /// the wheel steps. Values follow <see cref="ScrollBar"/>: 0 to Maximum - LargeChange + 1.
    /// </summary>
    internal sealed class ThinScrollBar : Control
    {
        private const int DefaultWidth = 14;
        private const int MinThumb = 24;
        private const int RepeatDelayMs = 350;
        private const int RepeatMs = 60;

        private int _maximum = 100;
        private int _largeChange = 10;
        private int _smallChange = 1;
        private int _value;

        private bool _hover;
        private bool _dragging;
        /// <summary>
        /// _dragOffset is where in the thumb the press landed, so that spot stays under the pointer
        /// while dragging. _pageDirection is -1 for paging up, 1 for down and 0 when not paging.
        /// </summary>
        private int _dragOffset;
        private int _pageDirection;
        private Point _pagePoint;
        private readonly Timer _repeat;

        public ThinScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(DefaultWidth, 100);
            _repeat = new Timer { Interval = RepeatDelayMs };
            _repeat.Tick += OnRepeat;
        }

        /// <summary>Raised whenever <see cref="Value"/> changes, by code or by the user.</summary>
        public event EventHandler ValueChanged;

        /// <summary>The last position the content spans (content length - 1).</summary>
        public int Maximum
        {
            get { return _maximum; }
            set
            {
                int v = Math.Max(0, value);
                if (_maximum == v) return;
                _maximum = v;
                // Re-assigning the current value clamps it to the new range, which raises
                // ValueChanged if it moves.
                Value = _value;
                Invalidate();
            }
        }

        /// <summary>The visible length: one page, and the thumb's share of the track.</summary>
        public int LargeChange
        {
            get { return _largeChange; }
            set
            {
                int v = Math.Max(1, value);
                if (_largeChange == v) return;
                _largeChange = v;
                // Same re-clamp as in Maximum.
                Value = _value;
                Invalidate();
            }
        }

        /// <summary>One step; the wheel moves two steps a notch.</summary>
        public int SmallChange
        {
            get { return _smallChange; }
            set { _smallChange = Math.Max(1, value); }
        }

        /// <summary>The scroll offset, kept between 0 and Maximum - LargeChange + 1.</summary>
        public int Value
        {
            get { return _value; }
            set
            {
                // Example: Maximum 99 and LargeChange 10 allow 0 to 90, so setting 120 stores 90
                // and setting -5 stores 0. An unchanged value raises nothing.
                int v = Math.Max(0, Math.Min(MaxValue, value));
                if (_value == v) return;
                _value = v;
                Invalidate();
                EventHandler handler = ValueChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        private int MaxValue
        {
            // When a page is as long as the content or longer, MaxValue is 0 and the bar doesn't
            // scroll.
            get { return Math.Max(0, _maximum - _largeChange + 1); }
        }

        // --- Geometry ----------------------------------------------------------------------

        private int EndGap
        {
            // The track is inset from both ends by a fifth of the width, at least 2 px.
            get { return Math.Max(2, Width / 5); }
        }

        private Rectangle Track
        {
            get
            {
                int m = EndGap;
                return new Rectangle(0, m, Width, Math.Max(0, Height - m * 2));
            }
        }

        private Rectangle Thumb
        {
            get
            {
                Rectangle track = Track;
                // The thumb's length is the share of the track that one page takes of the content,
                // at least MinThumb, or the whole track if that is shorter. Example: height 100
                // and width 14 give a 96 px track from y 2. With Maximum 99 and LargeChange 10 the
                // share is 10 px, raised to 24, which leaves 72 px of travel. Value 45 of 90 then
                // puts the thumb top at 2 + 36 = 38.
                int total = _maximum + 1;
                if (track.Height <= 0 || total <= 0) return Rectangle.Empty;
                int length = (int)Math.Round(track.Height * Math.Min(1.0, _largeChange / (double)total));
                length = Math.Min(track.Height, Math.Max(Math.Min(MinThumb, track.Height), length));
                int travel = track.Height - length;
                int top = MaxValue <= 0 ? 0 : (int)Math.Round(travel * (_value / (double)MaxValue));
                return new Rectangle(track.X, track.Y + top, track.Width, length);
            }
        }

        private int ValueAtThumbTop(int thumbTop)
        {
            Rectangle track = Track;
            Rectangle thumb = Thumb;
            int travel = track.Height - thumb.Height;
            // With no travel the thumb fills the track, so every position maps to 0.
            if (travel <= 0) return 0;
            double share = (thumbTop - track.Y) / (double)travel;
            // This is the inverse of Thumb: top 38 in that example gives (38 - 2) / 72 = 0.5 and
            // Value 45. Results outside the range are clamped by the Value setter.
            return (int)Math.Round(share * MaxValue);
        }

        // --- Painting ----------------------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            Rectangle thumb = Thumb;
            // With nothing to scroll only the background is painted, so the bar looks empty.
            if (thumb.Height <= 0 || MaxValue <= 0) return;

            bool wide = _hover || _dragging;
            // Hover or a drag widens the bar from 36% to 55% of the width and shows the track
            // behind the thumb.
            float barWidth = wide ? Math.Max(4f, Width * 0.55f) : Math.Max(3f, Width * 0.36f);
            float x = (Width - barWidth) / 2f;
            if (wide)
            {
                Rectangle track = Track;
                Brand.FillRounded(g, new RectangleF(x, track.Y, barWidth, track.Height), barWidth / 2f,
                    Brand.Alpha(Brand.Track, 160));
            }
            Color fill = _dragging ? Brand.TextSubtle : (_hover ? Brand.TextFaint : Brand.Mix(Brand.BorderStrong, Brand.TextFaint, 0.3));
            Brand.FillRounded(g, new RectangleF(x, thumb.Y, barWidth, thumb.Height), barWidth / 2f, fill);
        }

        // --- Input -------------------------------------------------------------------------

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Presses are ignored when there is nothing to scroll.
            if (e.Button != MouseButtons.Left || MaxValue <= 0) return;
            Rectangle thumb = Thumb;
            if (thumb.Contains(e.Location))
            {
                _dragging = true;
                _dragOffset = e.Y - thumb.Y;
                // Capture keeps the moves and the release coming to the bar while the pointer
                // strays off it.
                Capture = true;
                Invalidate();
                return;
            }
            if (!Track.Contains(e.Location)) return;
            // A press inside the track but outside the thumb pages towards the press: upwards when
            // it is above the thumb top, downwards otherwise.
            _pageDirection = e.Y < thumb.Y ? -1 : 1;
            _pagePoint = e.Location;
            PageTowardsPoint();
            // The first repeat waits RepeatDelayMs; OnRepeat then drops the interval to RepeatMs
            // for every later tick.
            _repeat.Interval = RepeatDelayMs;
            _repeat.Start();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                Value = ValueAtThumbTop(e.Y - _dragOffset);
            }
            else if (_repeat.Enabled)
            {
                // While paging, the target follows the pointer, so sliding along the track extends
                // the paging or ends it.
                _pagePoint = e.Location;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            StopInteraction();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing capture in any other way ends the drag or the paging, just as a release
            // would.
            if (!Capture) StopInteraction();
        }

        private void StopInteraction()
        {
            _repeat.Stop();
            _pageDirection = 0;
            if (_dragging)
            {
                _dragging = false;
                Capture = false;
                Invalidate();
            }
        }

        private void OnRepeat(object sender, EventArgs e)
        {
            _repeat.Interval = RepeatMs;
            // Paging also stops once the left button is up, which is read from the global button
            // state on each tick.
            if (_pageDirection == 0 || (Control.MouseButtons & MouseButtons.Left) == 0)
            {
                StopInteraction();
                return;
            }
            PageTowardsPoint();
        }

        /// <summary>One page towards the pressed point, stopping once the thumb reaches it.</summary>
        private void PageTowardsPoint()
        {
            Rectangle thumb = Thumb;
            // Pages only while the pressed point is still beyond the thumb, and stops the timer
            // once the thumb covers it. Example: with a page of 10 and a press below the thumb,
            // each tick adds 10 until the thumb's bottom passes the point.
            if (_pageDirection < 0 && _pagePoint.Y < thumb.Y)
            {
                Value = _value - _largeChange;
            }
            else if (_pageDirection > 0 && _pagePoint.Y >= thumb.Bottom)
            {
                Value = _value + _largeChange;
            }
            else
            {
                _repeat.Stop();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (MaxValue <= 0) return;
            // One notch is 120. Smaller deltas count as one notch in their direction: 40 gives 1
            // notch and 240 gives 2. Each notch moves two steps, so 240 with SmallChange 1 moves
            // Value up by 4.
            int notches = e.Delta / 120;
            if (notches == 0) notches = e.Delta > 0 ? 1 : -1;
            // Wheel away from the user (positive delta) goes towards the start.
            Value = _value - notches * _smallChange * 2;
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            // Marked handled so the wheel doesn't also scroll a parent.
            if (handled != null) handled.Handled = true;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Disabling the bar mid-drag ends the drag and the paging.
            if (!Enabled) StopInteraction();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _repeat.Stop();
                _repeat.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
