/*
 * A link-style control that draws its own text with TextRenderer in OnPaint, choosing colour and
 * font from the _hover, _pressed, focus and Enabled states. The mouse, key and focus overrides
 * update those fields and invalidate, so each state change shows up on the next paint. Flags turns
 * TextAlign and AutoEllipsis into TextFormatFlags on every paint. UnderlineFont keeps one
 * underlined copy of the current Font, rebuilds it when Font is replaced, and Dispose releases it.
 * IsInputKey claims Enter and Space so that OnKeyDown receives them and can raise Click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// A clickable line of text in the accent colour: underlined under the pointer, darker
    /// while pressed, faint when disabled. Aligned like a label (<see cref="TextAlign"/>),
    /// optionally cut with an ellipsis; Click is raised by the mouse and by Enter or Space.
    /// </summary>
    internal sealed class LinkText : Control
    {
        private ContentAlignment _textAlign = ContentAlignment.MiddleLeft;
        private bool _autoEllipsis;
        private bool _hover;
        private bool _pressed;
        /// <summary>
        /// Owned by this control and disposed here. _underlineOf records which Font object it was
        /// built from, compared by reference so that assigning any new Font causes a rebuild.
        /// </summary>
        private Font _underline;
        private Font _underlineOf;

        public LinkText()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            // Selectable together with TabStop lets the control take focus by Tab. StandardClick
            // makes a mouse press and release raise Click.
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            // With double clicks off, a quick second click raises another Click instead of
            // DoubleClick.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            Font = Brand.FontSmallSemibold;
            ForeColor = Brand.Accent;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Size = new Size(160, 18);
            AccessibleRole = AccessibleRole.Link;
        }

        /// <summary>Where the text sits in the bounds, as with a label.</summary>
        public ContentAlignment TextAlign
        {
            get { return _textAlign; }
            set
            {
                if (_textAlign == value) return;
                _textAlign = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Keeps the text on one line and cuts what does not fit with an ellipsis; otherwise
        /// long text wraps at words.
        /// </summary>
        public bool AutoEllipsis
        {
            get { return _autoEllipsis; }
            set
            {
                if (_autoEllipsis == value) return;
                _autoEllipsis = value;
                Invalidate();
            }
        }

        private TextFormatFlags Flags()
        {
            // NoPrefix draws '&' literally instead of as a mnemonic marker. NoPadding aligns the
            // text flush with the bounds.
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            flags |= _autoEllipsis ? TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis : TextFormatFlags.WordBreak;
            // Left and Top are the zero flags, so TopLeft adds nothing. For example, MiddleRight
            // becomes VerticalCenter | Right, and the default branch covers BottomRight.
            switch (_textAlign)
            {
                case ContentAlignment.TopLeft: break;
                case ContentAlignment.TopCenter: flags |= TextFormatFlags.HorizontalCenter; break;
                case ContentAlignment.TopRight: flags |= TextFormatFlags.Right; break;
                case ContentAlignment.MiddleLeft: flags |= TextFormatFlags.VerticalCenter; break;
                case ContentAlignment.MiddleCenter: flags |= TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter; break;
                case ContentAlignment.MiddleRight: flags |= TextFormatFlags.VerticalCenter | TextFormatFlags.Right; break;
                case ContentAlignment.BottomLeft: flags |= TextFormatFlags.Bottom; break;
                case ContentAlignment.BottomCenter: flags |= TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter; break;
                default: flags |= TextFormatFlags.Bottom | TextFormatFlags.Right; break;
            }
            return flags;
        }

        private Font UnderlineFont()
        {
            Font font = Font;
            // Rebuilds when nothing is cached or Font is now a different object; the old copy is
            // disposed first so replaced fonts do not pile up.
            if (_underline == null || !ReferenceEquals(_underlineOf, font))
            {
                if (_underline != null) _underline.Dispose();
                _underline = new Font(font, font.Style | FontStyle.Underline);
                _underlineOf = font;
            }
            return _underline;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // An opaque colour is cleared directly. A translucent one goes to the base background
            // painting, which is the only background drawn because the override below is empty.
            if (BackColor.A == 255) g.Clear(BackColor);
            else base.OnPaintBackground(e);
            string text = Text ?? string.Empty;
            // With empty text or a zero-sized control, only the background is painted.
            if (text.Length == 0 || Width <= 0 || Height <= 0) return;

            // The pressed shade shows only while the pointer is still over the control. When
            // disabled, the control always uses the faint colour, whatever ForeColor is.
            Color ink = !Enabled ? Brand.TextFaint : (_pressed && _hover ? Brand.Darken(ForeColor, 0.18) : ForeColor);
            // Underlined on hover, or when focused while focus cues are shown, and never when
            // disabled.
            Font font = Enabled && (_hover || Focused && ShowFocusCues) ? UnderlineFont() : Font;
            TextRenderer.DrawText(g, text, font, ClientRectangle, ink, Flags());
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Painted with the text in OnPaint.
        }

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
            // Clearing _pressed here means a press dragged off the control does not darken again
            // when the pointer returns.
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _pressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            _pressed = false;
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claiming these keys keeps them from being handled as dialog keys (Enter could go to
            // an accept button) before OnKeyDown sees them.
            if (keyData == Keys.Enter || keyData == Keys.Space) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Skips keys already handled by a KeyDown handler and any combination with Ctrl, Shift
            // or Alt.
            if (e.Handled || e.Modifiers != Keys.None) return;
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                // SuppressKeyPress stops the following KeyPress, so Space is not passed on as a
                // character.
                e.SuppressKeyPress = true;
                // Calls OnClick directly, because StandardClick only covers the mouse.
                if (Enabled && Visible) OnClick(EventArgs.Empty);
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Focus switches the underline on or off, so the control must repaint.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Screen readers announce the link by its text.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The cached underline font is rebuilt on the next paint, since the new Font is a
            // different reference.
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _underline != null)
            {
                _underline.Dispose();
                _underline = null;
            }
            base.Dispose(disposing);
        }
    }
}
