/*
 * Draws a list of site strings as equal rows and turns a click on a row's cross, or Delete on the
 * keyboard row, into a RemoveRequested event carrying that site. The control never drops a row
 * itself: the owner handles the event and passes the new list back through SetItems. SetItems
 * resets the pointer state, clamps the keyboard row and resizes the control to fit every row. Row
 * geometry comes from RowPx, which is derived from the current height, so hit testing, painting
 * and the cross bounds stay aligned after the form scales the control. The mouse handlers keep the
 * hover, cross and pressed state that OnPaint reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>The site a list row asks about.</summary>
    internal sealed class SiteEventArgs : EventArgs
    {
        public SiteEventArgs(string site)
        {
            Site = site;
        }

        public string Site { get; private set; }
    }

    // The bypass site list: one row per domain with a remove cross on the right. The list is as
    // tall as its rows (the caller scrolls it); the cross raises RemoveRequested for its site.
    // The hovered row is tinted and its cross darkens; Up/Down move a keyboard row, Delete removes it.
    internal sealed class SiteListView : Control
    {
        internal const int RowHeight = 36;
        private const int PadX = 14;
        private const int CrossBox = 28;
        private const int CrossSize = 9;

        /// <summary>
        /// Holds only non-empty sites, in the order given; row index i paints and removes
        /// _items[i].
        /// </summary>
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// Shows the full site for the hovered row, since the painted text may be cut short with an
        /// ellipsis.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 600, ReshowDelay = 200 };
        /// <summary>
        /// Row indexes use -1 for none. _keyRow is the keyboard row, outlined while focused, and it
        /// survives SetItems as long as it is still in range.
        /// </summary>
        private int _hoverRow = -1;
        private bool _hoverCross;
        private int _pressedRow = -1;
        private int _keyRow = -1;

        public event EventHandler<SiteEventArgs> RemoveRequested;

        public SiteListView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Brand.Surface;
            Font = Brand.FontBody;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Сайты в обход VPN";
            Size = new Size(300, 0);
        }

        /// <summary>Shows the sites, one row each, and sets the height to fit them all.</summary>
        public void SetItems(IList<string> sites)
        {
            _items.Clear();
            // A null list gives no rows, and null or empty entries are skipped, so a row never has
            // blank text.
            if (sites != null)
            {
                foreach (string site in sites)
                {
                    if (!string.IsNullOrEmpty(site)) _items.Add(site);
                }
            }
            _hoverRow = -1;
            _hoverCross = false;
            _pressedRow = -1;
            // A keyboard row past the new end moves to the last row, or to -1 when there are no
            // sites. Example: row 4 with three sites left becomes row 2.
            if (_keyRow >= _items.Count) _keyRow = _items.Count - 1;
            // Clears the tooltip so it doesn't keep showing a site that may be gone.
            _tip.SetToolTip(this, null);
            // The height is the laid-out row height times the row count, so an empty list is zero
            // pixels tall.
            Height = ControlShapes.Layout(this, RowHeight) * _items.Count;
            Invalidate();
        }

        // Row height in pixels as currently laid out (the list may have been scaled with its form).
        private float RowPx
        {
            // Dividing the actual height by the count keeps rows matched to a height the form has
            // scaled; for example, 3 rows at 120 px give 40 px rows. With no rows it falls back to
            // the DPI-scaled design height.
            get { return _items.Count > 0 ? Height / (float)_items.Count : Dpi.Scale(this, RowHeight); }
        }

        private RectangleF RowBounds(int index)
        {
            float h = RowPx;
            return new RectangleF(0f, index * h, Width, h);
        }

        private RectangleF CrossBounds(int index)
        {
            RectangleF row = RowBounds(index);
            // The cross hit box is the scaled CrossBox, shrunk to the row height when rows are
            // shorter.
            float box = Math.Min(row.Height, Dpi.Scale(this, CrossBox));
            // The box sits inward from the right edge by PadX less the margin around the glyph, so
            // the drawn cross, centred in the box, ends PadX from the edge. At scale 1 the inset
            // is 14 - (28 - 9) / 2 = 4.5. In a 300 px wide, 36 px row the box spans x 267.5 to
            // 295.5 and y 4 to 32, and the 9 px glyph ends at 286.
            float right = Dpi.Scale(this, PadX) - (Dpi.Scale(this, CrossBox) - Dpi.Scale(this, CrossSize)) / 2f;
            return new RectangleF(row.Right - Math.Max(0f, right) - box, row.Y + (row.Height - box) / 2f, box, box);
        }

        private int RowAt(Point point)
        {
            // Negative Y is rejected first because the cast below truncates towards zero, which
            // would turn Y = -10 into row 0.
            if (_items.Count == 0 || point.X < 0 || point.X >= Width || point.Y < 0) return -1;
            // Example: with 36 px rows, Y = 80 gives row 2; a Y below the last row gives an index
            // past the end and returns -1.
            int row = (int)(point.Y / RowPx);
            return row >= 0 && row < _items.Count ? row : -1;
        }

        private void Remove(int index)
        {
            // Only raises RemoveRequested; _items is left as it is, so the row stays until the
            // owner calls SetItems. Out-of-range indexes do nothing.
            if (index < 0 || index >= _items.Count) return;
            EventHandler<SiteEventArgs> handler = RemoveRequested;
            if (handler != null) handler(this, new SiteEventArgs(_items[index]));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int row = RowAt(e.Location);
            // The cross counts as hovered only inside its box, not anywhere else in the row.
            bool cross = row >= 0 && CrossBounds(row).Contains(e.Location);
            if (row != _hoverRow || cross != _hoverCross)
            {
                if (row != _hoverRow)
                {
                    // The tooltip changes only when the row changes, so moving within a row
                    // doesn't restart its delay.
                    _tip.SetToolTip(this, row >= 0 ? _items[row] : null);
                }
                _hoverRow = row;
                _hoverCross = cross;
                // A disabled list still tracks hover but keeps the default cursor.
                Cursor = cross && Enabled ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hoverRow = -1;
            _hoverCross = false;
            // Leaving drops the pressed cross, so a press dragged outside and released there
            // removes nothing.
            _pressedRow = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            int row = RowAt(e.Location);
            // A press counts only on a cross; a press elsewhere in a row clears any earlier press.
            _pressedRow = row >= 0 && CrossBounds(row).Contains(e.Location) ? row : -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The pressed row is cleared and repainted before anything is raised. Removal happens
            // only when the release lands on the cross of the same row that was pressed, so
            // sliding to another row's cross cancels.
            int pressed = _pressedRow;
            _pressedRow = -1;
            Invalidate();
            if (!Enabled || pressed < 0) return;
            int row = RowAt(e.Location);
            if (row == pressed && CrossBounds(row).Contains(e.Location)) Remove(row);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claims Up, Down and Delete as input keys so they reach OnKeyDown instead of being
            // taken for dialog navigation.
            if (keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Delete) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || !Enabled || _items.Count == 0) return;
            if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                // From no keyboard row (-1), Down and Up both land on row 0; otherwise they step
                // one row and stop at the ends.
                _keyRow = Math.Min(_items.Count - 1, _keyRow + 1);
                Invalidate();
            }
            else if (e.KeyCode == Keys.Up)
            {
                e.Handled = true;
                _keyRow = Math.Max(0, _keyRow - 1);
                Invalidate();
            }
            else if (e.KeyCode == Keys.Delete && _keyRow >= 0)
            {
                e.Handled = true;
                // The keyboard row stays put; once the owner calls SetItems with the shorter list,
                // it is clamped to the last row if it ran past the end.
                Remove(_keyRow);
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Focus with no keyboard row picks the first row, so Delete has a target right away.
            if (_keyRow < 0 && _items.Count > 0) _keyRow = 0;
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // Repaints so the focus outline goes away.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            // Only the background is drawn for an empty list or for a control too narrow for
            // content.
            if (_items.Count == 0 || Width <= 4) return;

            float pad = Dpi.Scale(this, PadX);
            float cross = Dpi.Scale(this, CrossSize);
            float radius = Dpi.Scale(this, 8);
            bool cues = Focused && ShowFocusCues;
            // Only rows touched by the clip rectangle are drawn. Example: with 36 px rows, a clip
            // from 40 to 110 gives rows 1 to 3, clamped to the last row.
            int first = Math.Max(0, (int)(e.ClipRectangle.Top / RowPx));
            int last = Math.Min(_items.Count - 1, (int)(e.ClipRectangle.Bottom / RowPx));

            using (Pen divider = new Pen(Brand.Border, 1f))
            {
                for (int i = first; i <= last; i++)
                {
                    RectangleF row = RowBounds(i);
                    bool hover = Enabled && i == _hoverRow;
                    // A hovered row gets a rounded tint instead of a divider. Dividers go on the
                    // top edge of each row after the first, skipping the hovered row and the row
                    // just below it, so no line cuts through the tint's top or bottom.
                    if (hover)
                    {
                        Brand.FillRounded(g, RectangleF.Inflate(row, -1f, -1f), radius,
                            Brand.Mix(BackColor, Brand.Track, 0.55f));
                    }
                    else if (i > 0 && i - 1 != _hoverRow)
                    {
                        g.DrawLine(divider, row.X + pad, row.Y, row.Right - pad, row.Y);
                    }
                    // The keyboard outline is drawn only while the control is focused and
                    // ShowFocusCues asks for cues.
                    if (cues && i == _keyRow)
                    {
                        ControlShapes.DrawFocus(g, RectangleF.Inflate(row, -1.5f, -1.5f), radius, 1.5f);
                    }

                    RectangleF x = CrossBounds(i);
                    // The text runs from the left pad up to the cross box and ends in an ellipsis
                    // when it is longer; its width never goes negative.
                    Rectangle text = new Rectangle((int)pad, (int)row.Y, Math.Max(0, (int)(x.Left - pad)), (int)Math.Ceiling(row.Height));
                    TextRenderer.DrawText(g, _items[i], Font, text, Enabled ? Brand.Text : Brand.TextFaint,
                        ControlShapes.SingleLine | TextFormatFlags.EndEllipsis);

                    bool crossHot = hover && _hoverCross;
                    if (crossHot)
                    {
                        // The cross gets a round plate only when the pointer is on it; the plate
                        // is darker while that row's cross is pressed.
                        using (SolidBrush brush = new SolidBrush(i == _pressedRow ? Brand.Track
                                   : Brand.Mix(Brand.Track, BackColor, 0.2f)))
                        {
                            g.FillEllipse(brush, x);
                        }
                    }
                    // The cross is faint when the list is disabled, the danger colour under the
                    // pointer, muted on a hovered row and faint otherwise.
                    Color ink = !Enabled ? Brand.TextFaint : crossHot ? Brand.Danger : hover ? Brand.TextMuted : Brand.TextFaint;
                    RectangleF glyph = new RectangleF(x.X + (x.Width - cross) / 2f, x.Y + (x.Height - cross) / 2f, cross, cross);
                    // The stroke width scales with the glyph, with a floor of 1.4 px.
                    ControlShapes.DrawCross(g, glyph, ink, Math.Max(1.4f, cross / 6f));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
