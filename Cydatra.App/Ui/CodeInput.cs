using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The six-digit code from the e-mail: six cells filled left to right. Digits are typed or
    // pasted (Ctrl+V, Shift+Insert, the context menu; anything but digits is dropped), Backspace
    // removes the last one, Delete clears the field. Completed is raised when the sixth digit is in.
    internal sealed class CodeInput : Control
    {
        internal const int Length = 6;
        internal const int CellWidth = 46;
        internal const int CellGap = 10;
        internal const int DesignHeight = 52;
        /// <summary>
        /// 6 × 46 + 5 × 10 = 326 units.
        /// </summary>
        internal const int DesignWidth = Length * CellWidth + (Length - 1) * CellGap;
        private const int CellRadius = 10;
        private const int BlinkMs = 530;

        private readonly StringBuilder _digits = new StringBuilder(Length);
        private readonly Timer _blink;
        private bool _caretOn = true;

        public event EventHandler Completed;

        public CodeInput()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            BackColor = Brand.Surface;
            Font = Brand.FontTitle;
            Cursor = Cursors.IBeam;
            // With IME off, digits arrive as plain key presses rather than composed input.
            ImeMode = ImeMode.Disable;
            AccessibleRole = AccessibleRole.Text;
            AccessibleName = "Код из письма";
            Size = new Size(DesignWidth, DesignHeight);

            _blink = new Timer { Interval = BlinkMs };
            _blink.Tick += delegate
            {
                _caretOn = !_caretOn;
                Invalidate();
            };

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem paste = new ToolStripMenuItem("Вставить");
            paste.Click += delegate { PasteFromClipboard(); };
            ToolStripMenuItem clear = new ToolStripMenuItem("Очистить");
            clear.Click += delegate { Clear(); };
            menu.Items.Add(paste);
            menu.Items.Add(clear);
            menu.Opening += delegate
            {
                // Enabled states are worked out each time the menu opens, so Paste reflects what
                // the clipboard holds at that moment.
                paste.Enabled = Enabled && ClipboardDigits().Length > 0;
                clear.Enabled = Enabled && _digits.Length > 0;
            };
            ContextMenuStrip = menu;
        }

        /// <summary>The digits entered so far (up to six).</summary>
        public string Value
        {
            get { return _digits.ToString(); }
        }

        /// <summary>Sizes the field for the given scale factor (for a field added after the form was scaled).</summary>
        public void ApplyDpi(float factor)
        {
            if (factor <= 0f) factor = 1f;
            Size = new Size(Dpi.Scale(DesignWidth, factor), Dpi.Scale(DesignHeight, factor));
        }

        protected override Size DefaultSize
        {
            get { return new Size(DesignWidth, DesignHeight); }
        }

        private void Append(string text)
        {
            if (!Enabled || string.IsNullOrEmpty(text)) return;
            // Completed fires only when the field first reaches six digits. Digits beyond six and
            // non-digit characters are dropped, and Completed is raised after Changed, so handlers
            // see the final Value.
            bool wasFull = _digits.Length >= Length;
            foreach (char c in text)
            {
                if (_digits.Length >= Length) break;
                if (c >= '0' && c <= '9') _digits.Append(c);
            }
            Changed();
            if (!wasFull && _digits.Length >= Length)
            {
                EventHandler handler = Completed;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        private void Backspace()
        {
            if (!Enabled || _digits.Length == 0) return;
            _digits.Length -= 1;
            Changed();
        }

        private void Clear()
        {
            if (_digits.Length == 0) return;
            _digits.Length = 0;
            Changed();
        }

        private void Changed()
        {
            // For example, "3 из 6".
            AccessibleDescription = _digits.Length + " из " + Length;
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            RestartCaret();
            Invalidate();
        }

        private static string ClipboardDigits()
        {
            string text = null;
            try
            {
                if (Clipboard.ContainsText()) text = Clipboard.GetText();
            }
            catch (Exception)
            {
                // The clipboard may be held by another program or unavailable: nothing to paste.
                text = null;
            }
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder digits = new StringBuilder(Length);
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9') digits.Append(c);
            }
            return digits.ToString();
        }

        private void PasteFromClipboard()
        {
            string digits = ClipboardDigits();
            if (digits.Length == 0) return;
            // A pasted full code replaces what was typed; a fragment continues it.
            if (digits.Length >= Length) _digits.Length = 0;
            Append(digits);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Backspace and Delete are claimed as input keys, so OnKeyDown always receives them.
            if (key == Keys.Back || key == Keys.Delete) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            if ((e.Control && e.KeyCode == Keys.V) || (e.Shift && e.KeyCode == Keys.Insert))
            {
                e.Handled = true;
                // Suppressing the key press stops the matching KeyPress from also firing for keys
                // handled here.
                e.SuppressKeyPress = true;
                PasteFromClipboard();
            }
            else if (e.KeyCode == Keys.Back)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Ctrl+Backspace clears the whole code, like Delete.
                if (e.Control) Clear();
                else Backspace();
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                Clear();
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled) return;
            if (e.KeyChar >= '0' && e.KeyChar <= '9')
            {
                e.Handled = true;
                Append(e.KeyChar.ToString());
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click moves focus here, so typing goes into the field.
            if (Enabled && CanFocus && !Focused) Focus();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            RestartCaret();
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            _blink.Stop();
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            RestartCaret();
            Invalidate();
        }

        private void RestartCaret()
        {
            _caretOn = true;
            // Every change shows the caret again at once. It blinks only while the field is
            // focused, enabled and not full.
            if (Focused && Enabled && _digits.Length < Length) _blink.Start();
            else _blink.Stop();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            // A width no larger than Length would leave cells with no width.
            if (Width <= Length || Height <= 4) return;

            // Cells keep the design proportions of the field's current width.
            float scale = Width / (float)DesignWidth;
            float gap = CellGap * scale;
            float cellW = (Width - 1f - gap * (Length - 1)) / Length;
            float cellH = Height - 1f;
            float radius = Math.Min(CellRadius * scale, cellH / 2f);
            bool focused = Focused && Enabled;
            // The active index is capped at the last cell. A full, focused field still outlines it
            // in accent but draws no caret.
            int active = Math.Min(_digits.Length, Length - 1);

            for (int i = 0; i < Length; i++)
            {
                RectangleF cell = new RectangleF(0.5f + i * (cellW + gap), 0.5f, cellW, cellH);
                bool filled = i < _digits.Length;
                bool current = focused && i == active;
                Color fill = Enabled ? Brand.Surface : Brand.Mix(Brand.Surface, Brand.Track, 0.5f);
                Color border = current ? Brand.Accent : filled ? Brand.BorderStrong : Brand.Border;
                if (!Enabled) border = ControlShapes.Faded(border, BackColor);
                Brand.FillRounded(g, cell, radius, fill);
                Brand.StrokeRounded(g, cell, radius, border, current ? Math.Max(1.5f, 2f * scale) : 1f);

                if (filled)
                {
                    Color digit = Enabled ? Brand.Text : Brand.TextFaint;
                    TextRenderer.DrawText(g, _digits[i].ToString(), Font, Rectangle.Round(cell), digit,
                        ControlShapes.SingleLine | TextFormatFlags.HorizontalCenter);
                }
                else if (current && _caretOn && _digits.Length < Length)
                {
                    float caretH = cellH * 0.42f;
                    float caretW = Math.Max(1.5f, 2f * scale);
                    RectangleF caret = new RectangleF(cell.X + (cell.Width - caretW) / 2f,
                        cell.Y + (cell.Height - caretH) / 2f, caretW, caretH);
                    using (SolidBrush brush = new SolidBrush(Brand.Accent))
                    {
                        g.FillRectangle(brush, caret);
                    }
                }
                else if (!focused && !filled)
                {
                    // A quiet dot marks an empty cell while the field is not being typed into.
                    float dot = Math.Max(3f, 5f * scale);
                    using (SolidBrush brush = new SolidBrush(Brand.TextFaint))
                    {
                        g.FillEllipse(brush, cell.X + (cell.Width - dot) / 2f, cell.Y + (cell.Height - dot) / 2f, dot, dot);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _blink.Stop();
                _blink.Dispose();
                ContextMenuStrip menu = ContextMenuStrip;
                // The menu is detached before it is disposed, so the control never holds a
                // disposed menu.
                ContextMenuStrip = null;
                if (menu != null) menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
