/*
 * Holds the segment labels in _options and three indices into them: selected, hovered and pressed,
 * where -1 means none. Mouse and key input is mapped to a segment and passed to Choose, which
 * either raises Reselected or assigns SelectedIndex. SegmentBounds splits the track into equal
 * slots, and both hit testing and painting use it, so the segment clicked is the segment drawn.
 * Until SetOptions supplies labels the control has no segments and ignores input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // A row of mutually exclusive segments on one rounded track (the traffic-mode switch).
    // Assigning SelectedIndex always raises SelectedChanged, even for the same index, so callers
    // guard their own refreshes. A click on the segment that is already selected raises
    // Reselected instead. Quiet draws the selection as a white raised segment on a grey track;
    // otherwise the selected segment is filled with the accent colour.
    internal sealed class SegmentedChoice : Control
    {
        /// <summary>
        /// These are design pixels, passed through Dpi.Scale before use: the gap between the track
        /// edge and the segments, and the track's corner radius.
        /// </summary>
        private const int TrackInset = 3;
        private const int TrackRadius = 10;

        private readonly List<string> _options = new List<string>();
        private int _selected = -1;
        private int _hover = -1;
        private int _pressed = -1;
        private bool _quiet;

        public event EventHandler SelectedChanged;
        public event EventHandler Reselected;

        public SegmentedChoice()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Brand.Surface;
            Font = Brand.FontBody;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PageTabList;
            Size = new Size(300, 32);
        }

        /// <summary>The subdued look: a white selected segment on a grey track.</summary>
        public bool Quiet
        {
            get { return _quiet; }
            set
            {
                if (_quiet == value) return;
                _quiet = value;
                Invalidate();
            }
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Out-of-range values become -1, which means no selection. With three options, 3
                // and -5 both clear the selection and still raise SelectedChanged.
                int index = value < 0 || value >= _options.Count ? -1 : value;
                _selected = index;
                AccessibleName = index >= 0 ? _options[index] : string.Empty;
                // The accessible name follows the selected label, and accessibility clients are
                // told the selection changed. Child id -1 stands for the control itself.
                AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
                Invalidate();
                // The handler is copied to a local before the null check, so a subscriber removed
                // in between cannot cause a call through null.
                EventHandler handler = SelectedChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Replaces the segments; the first one is selected (without raising SelectedChanged).</summary>
        public void SetOptions(params string[] options)
        {
            _options.Clear();
            if (options != null)
            {
                // Null labels are stored as empty strings, so painting and AccessibleName never
                // get null.
                foreach (string option in options) _options.Add(option ?? string.Empty);
            }
            _selected = _options.Count > 0 ? 0 : -1;
            // Hover and press are cleared because their old indices may point past the end of the
            // new list.
            _hover = -1;
            _pressed = -1;
            AccessibleName = _selected >= 0 ? _options[_selected] : string.Empty;
            Invalidate();
        }

        private RectangleF TrackBounds
        {
            // The half-pixel offset and the one-pixel shrink keep the track's 1-pixel border on
            // whole pixels and inside the client area.
            get { return new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f); }
        }

        private RectangleF SegmentBounds(int index)
        {
            RectangleF track = TrackBounds;
            float inset = Dpi.Scale(this, TrackInset);
            float inner = track.Width - inset * 2f;
            // Segments share the inner width equally. At 100% scaling, Width 300 gives a 299-wide
            // track, which is 293 after the 3-pixel insets, so each of three segments is about
            // 97.7 wide. With no options the division is skipped.
            float each = _options.Count > 0 ? inner / _options.Count : inner;
            return new RectangleF(track.X + inset + each * index, track.Y + inset, each, track.Height - inset * 2f);
        }

        private int IndexAt(Point point)
        {
            if (_options.Count == 0 || !ClientRectangle.Contains(point)) return -1;
            for (int i = 0; i < _options.Count; i++)
            {
                RectangleF r = SegmentBounds(i);
                if (point.X >= r.Left && point.X < r.Right) return i;
            }
            // A point in the left or right inset gap falls outside every slot and goes to the
            // nearer end segment. For example, X = 1 picks segment 0.
            return point.X < Width / 2 ? 0 : _options.Count - 1;
        }

        private void Choose(int index)
        {
            if (index < 0 || index >= _options.Count) return;
            if (index == _selected)
            {
                EventHandler again = Reselected;
                if (again != null) again(this, EventArgs.Empty);
                return;
            }
            SelectedIndex = index;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hover = Enabled ? IndexAt(e.Location) : -1;
            if (hover != _hover)
            {
                _hover = hover;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            // Dropping the press on leave means a release outside the control chooses nothing.
            _pressed = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            _pressed = IndexAt(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The press is read and cleared first so the repaint shows the segment released. A
            // choice needs the release to land over the same segment as the press, so dragging to
            // another segment or off the control cancels it.
            int pressed = _pressed;
            _pressed = -1;
            Invalidate();
            if (!Enabled || pressed < 0 || IndexAt(e.Location) != pressed) return;
            Choose(pressed);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Left and Right would otherwise be used for focus navigation. Marking them as input
            // keys lets them reach OnKeyDown.
            if (keyData == Keys.Left || keyData == Keys.Right) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || !Enabled || _options.Count == 0) return;
            // The arrows stop at the ends without wrapping. At an end the key is left unhandled.
            if (e.KeyCode == Keys.Left && _selected > 0)
            {
                e.Handled = true;
                Choose(_selected - 1);
            }
            else if (e.KeyCode == Keys.Right && _selected < _options.Count - 1)
            {
                e.Handled = true;
                Choose(_selected + 1);
            }
            else if (e.KeyCode == Keys.Space && _selected >= 0)
            {
                // Space on the selected segment always takes Choose's same-index branch, so it
                // raises Reselected, not SelectedChanged.
                e.Handled = true;
                e.SuppressKeyPress = true;
                Choose(_selected);
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            _hover = -1;
            _pressed = -1;
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            if (Width <= 4 || Height <= 4) return;

            RectangleF track = TrackBounds;
            // The radius is capped at half the height, so the track's ends are at most
            // semicircles.
            float radius = Math.Min(Dpi.Scale(this, TrackRadius), track.Height / 2f);
            Color trackColor = _quiet ? Brand.Track : Brand.Surface;
            // A disabled track is pulled 35% toward the background colour.
            if (!Enabled) trackColor = Brand.Mix(trackColor, BackColor, 0.35f);
            Brand.FillRounded(g, track, radius, trackColor);
            if (!_quiet)
            {
                Brand.StrokeRounded(g, track, radius, Brand.Border, 1f);
            }

            float inset = Dpi.Scale(this, TrackInset);
            // Segment corners use the track radius minus the inset so they follow the track's
            // curve. For example, 10 − 3 = 7, and the result is never under 2.
            float innerRadius = Math.Max(2f, radius - inset);
            for (int i = 0; i < _options.Count; i++)
            {
                RectangleF segment = SegmentBounds(i);
                bool selected = i == _selected;
                Color textColor;
                if (selected)
                {
                    Color fill = _quiet ? Brand.Surface : Brand.Accent;
                    if (!Enabled) fill = ControlShapes.Faded(fill, trackColor);
                    if (_quiet && Enabled)
                    {
                        // The shadow is the segment's shape moved one pixel down in translucent
                        // black. The segment filled over it leaves only a thin lip visible under
                        // its lower edge.
                        using (SolidBrush shade = new SolidBrush(Color.FromArgb(22, 0, 0, 0)))
                        using (System.Drawing.Drawing2D.GraphicsPath shadow = Brand.RoundedRect(
                                   new RectangleF(segment.X, segment.Y + 1f, segment.Width, segment.Height), innerRadius))
                        {
                            g.FillPath(shade, shadow);
                        }
                    }
                    Brand.FillRounded(g, segment, innerRadius, fill);
                    textColor = _quiet ? Brand.Text : Color.White;
                }
                else
                {
                    if (Enabled && (i == _hover || i == _pressed))
                    {
                        // An unselected segment under the pointer or the press moves toward the
                        // surface colour (quiet) or the track colour. It moves halfway on hover
                        // and 80% while pressed.
                        Color hoverFill = Brand.Mix(trackColor, _quiet ? Brand.Surface : Brand.Track,
                            i == _pressed ? 0.8f : 0.5f);
                        Brand.FillRounded(g, segment, innerRadius, hoverFill);
                    }
                    textColor = i == _hover && Enabled ? Brand.Text : Brand.TextMuted;
                }
                if (!Enabled) textColor = ControlShapes.Faded(textColor, trackColor);

                // Labels get a scaled 6-pixel margin on each side and are cut short with an
                // ellipsis when too long.
                Rectangle textRect = Rectangle.Round(RectangleF.Inflate(segment, -Dpi.Scale(this, 6), 0));
                TextRenderer.DrawText(g, _options[i], Font, textRect, textColor,
                    ControlShapes.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            }

            // The focus ring sits one pixel inside the selected segment. It appears only when
            // keyboard cues are shown and a segment is selected.
            if (Focused && ShowFocusCues && _selected >= 0)
            {
                RectangleF ring = RectangleF.Inflate(SegmentBounds(_selected), -1f, -1f);
                ControlShapes.DrawFocus(g, ring, Math.Max(2f, innerRadius - 1f), 1.5f);
            }
        }
    }
}
