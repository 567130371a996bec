/*
 * Draws the pending attachments as a horizontal row of rounded pills and turns a left click on a
 * pill's cross into a RemoveRequested call with that pill's index. SetFiles replaces the list and
 * resets hover and press state. Relayout runs on every file, size or font change and recomputes
 * one rectangle per file into _chips, which the mouse handlers hit-test and OnPaint draws from. A
 * removal fires only when press and release both land on the same pill's cross while the control
 * is enabled. The list itself changes only through SetFiles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The files waiting to go with the next chat message: a row of pills, each with the file's
    // name and a cross. The cross raises RemoveRequested with the file's index. Pills share the
    // width evenly when they do not fit at their natural width.
    internal sealed class AttachmentStrip : Control
    {
        private const int ChipHeight = 26;
        private const int ChipGap = 8;
        private const int ChipMaxWidth = 200;
        private const int ChipMinWidth = 64;
        private const int PadLeft = 10;
        private const int CrossBox = 18;
        private const int CrossSize = 8;

        /// <summary>
        /// _files and _chips run in parallel: entry i of _chips is the pill of file i once Relayout
        /// has run.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        private readonly List<RectangleF> _chips = new List<RectangleF>();
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 500, ReshowDelay = 200 };
        /// <summary>
        /// Index of the pill under the mouse, or -1; _hoverCross says whether the pointer is on
        /// that pill's cross.
        /// </summary>
        private int _hover = -1;
        private bool _hoverCross;
        /// <summary>
        /// The pill whose cross took the left button down, or -1; reset on release, on leaving and
        /// on SetFiles.
        /// </summary>
        private int _pressed = -1;

        /// <summary>Asks to drop the file at this index.</summary>
        public event Action<int> RemoveRequested;

        public AttachmentStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            // Never selectable and out of the tab order, so the strip never takes keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Brand.Bg;
            Font = Brand.FontSmall;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Приложенные файлы";
            Size = new Size(300, 34);
        }

        /// <summary>Shows these files (full paths), in order.</summary>
        public void SetFiles(IList<string> files)
        {
            _files.Clear();
            // A null list clears the strip; the entries are copied, so later changes to the
            // caller's list do not show until the next SetFiles.
            if (files != null) _files.AddRange(files);
            _hover = -1;
            _hoverCross = false;
            _pressed = -1;
            // The tooltip is cleared because the old hover index may now name a different file or
            // none.
            _tip.SetToolTip(this, null);
            Relayout();
            Invalidate();
        }

        private static string NameOf(string path)
        {
            // A path with no file-name part, or one GetFileName rejects, is shown whole instead.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            try
            {
                string name = Path.GetFileName(path);
                return string.IsNullOrEmpty(name) ? path : name;
            }
            catch (ArgumentException)
            {
                return path;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Relayout();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Relayout();
            Invalidate();
        }

        private void Relayout()
        {
            _chips.Clear();
            if (_files.Count == 0) return;
            // Pills take the design height but never exceed the strip's height.
            float height = Math.Min(Height, Dpi.Scale(this, ChipHeight));
            float gap = Dpi.Scale(this, ChipGap);
            float left = Dpi.Scale(this, PadLeft);
            // extra is everything besides the text: 10 units of left padding, the cross box and 4
            // units after it, all scaled.
            float extra = Dpi.Scale(this, 10) + Dpi.Scale(this, CrossBox) + Dpi.Scale(this, 4);
            float max = Dpi.Scale(this, ChipMaxWidth);
            float min = Dpi.Scale(this, ChipMinWidth);
            // room is the width left for pills after the left padding and the gaps; no right
            // padding is reserved.
            float room = Math.Max(0f, Width - left - gap * (_files.Count - 1));

            float[] widths = new float[_files.Count];
            float total = 0f;
            for (int i = 0; i < _files.Count; i++)
            {
                int text = TextRenderer.MeasureText(NameOf(_files[i]), Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                // Each pill is its text width plus extra, clamped to min..max; at unscaled units a
                // name 50 wide gives 50 + 32 = 82.
                widths[i] = Math.Max(min, Math.Min(max, text + extra));
                total += widths[i];
            }
            // On overflow every pill is capped at an even share, but never below min: room 300 and
            // widths 200, 200, 80 give a share of 100 and widths 100, 100, 80; with many files the
            // row can still run past the right edge.
            if (total > room && total > 0f)
            {
                float even = Math.Max(min, room / _files.Count);
                for (int i = 0; i < widths.Length; i++) widths[i] = Math.Min(widths[i], even);
            }

            // The row sits at the top of the strip: the composer's card follows right below it.
            float y = Math.Max(0f, (Height - height) / 2f - Dpi.Scale(this, 2));
            float x = left;
            for (int i = 0; i < _files.Count; i++)
            {
                _chips.Add(new RectangleF(x, y, widths[i], height));
                x += widths[i] + gap;
            }
        }

        private RectangleF CrossBounds(RectangleF chip)
        {
            // The cross box is 18 units square, no taller than the pill, centred vertically and 4
            // units in from the pill's right end.
            float box = Math.Min(chip.Height, Dpi.Scale(this, CrossBox));
            return new RectangleF(chip.Right - Dpi.Scale(this, 4) - box, chip.Y + (chip.Height - box) / 2f, box, box);
        }

        private int ChipAt(Point point)
        {
            for (int i = 0; i < _chips.Count; i++)
            {
                if (_chips[i].Contains(point)) return i;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int chip = ChipAt(e.Location);
            bool cross = chip >= 0 && CrossBounds(_chips[chip]).Contains(e.Location);
            // Nothing changes when neither the pill nor the cross state moved, which avoids a
            // repaint on every mouse move.
            if (chip == _hover && cross == _hoverCross) return;
            // The tooltip shows the full path and is reset only when the pill under the mouse
            // changes.
            if (chip != _hover) _tip.SetToolTip(this, chip >= 0 ? _files[chip] : null);
            _hover = chip;
            _hoverCross = cross;
            Cursor = cross && Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            _hoverCross = false;
            _pressed = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            int chip = ChipAt(e.Location);
            // Only a press on a cross is remembered; a press elsewhere on a pill does nothing.
            _pressed = chip >= 0 && CrossBounds(_chips[chip]).Contains(e.Location) ? chip : -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The press is cleared before any checks, so any left release ends it.
            int pressed = _pressed;
            _pressed = -1;
            Invalidate();
            if (!Enabled || pressed < 0 || pressed >= _chips.Count) return;
            // The release must still be on the pressed pill's cross, so dragging off it cancels
            // the removal.
            if (!CrossBounds(_chips[pressed]).Contains(e.Location)) return;
            // Copying the handler to a local before the null check guards against it being removed
            // in between.
            Action<int> handler = RemoveRequested;
            if (handler != null) handler(pressed);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);

            float cross = Dpi.Scale(this, CrossSize);
            float textLeft = Dpi.Scale(this, 10);
            // Both counts bound the loop, since the two lists are filled at different times.
            for (int i = 0; i < _chips.Count && i < _files.Count; i++)
            {
                RectangleF chip = _chips[i];
                RectangleF pill = new RectangleF(chip.X + 0.5f, chip.Y + 0.5f, chip.Width - 1f, chip.Height - 1f);
                bool hover = Enabled && i == _hover;
                Brand.FillRounded(g, pill, pill.Height / 2f, Brand.Surface);
                Brand.StrokeRounded(g, pill, pill.Height / 2f, hover ? Brand.BorderStrong : Brand.Border, 1f);

                RectangleF x = CrossBounds(chip);
                // The name gets the space from 10 units past the pill's left edge up to the cross
                // and is cut with an ellipsis when longer.
                Rectangle text = new Rectangle((int)(chip.X + textLeft), (int)chip.Y,
                    Math.Max(0, (int)(x.Left - chip.X - textLeft)), (int)Math.Ceiling(chip.Height));
                TextRenderer.DrawText(g, NameOf(_files[i]), Font, text, Enabled ? Brand.Text : Brand.TextFaint,
                    ControlShapes.SingleLine | TextFormatFlags.EndEllipsis);

                bool crossHot = hover && _hoverCross;
                if (crossHot)
                {
                    // The cross gets a round backdrop only under the mouse, darker while it is
                    // pressed.
                    using (SolidBrush brush = new SolidBrush(i == _pressed ? Brand.Track : Brand.Mix(Brand.Surface, Brand.Track, 0.7f)))
                    {
                        g.FillEllipse(brush, x);
                    }
                }
                // Faint ink when disabled, the danger colour on a hovered cross, muted ink
                // otherwise.
                Color ink = !Enabled ? Brand.TextFaint : crossHot ? Brand.Danger : Brand.TextMuted;
                RectangleF glyph = new RectangleF(x.X + (x.Width - cross) / 2f, x.Y + (x.Height - cross) / 2f, cross, cross);
                ControlShapes.DrawCross(g, glyph, ink, Math.Max(1.3f, cross / 6f));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip belongs to the strip and is released with it.
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
