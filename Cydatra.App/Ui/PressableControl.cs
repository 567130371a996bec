using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The hover and press plumbing shared by the small owner-drawn buttons: the pointer over the
    // control (Hover), the left button held down on it (Pressed), Space (and, if asked, Return)
    // raising Click, the hand cursor only while enabled, and a repaint on focus changes.
    internal abstract class PressableControl : Control
    {
        private readonly bool _returnClicks;

        protected PressableControl(bool returnClicks)
        {
            _returnClicks = returnClicks;
        }

        /// <summary>The pointer is over the control.</summary>
        protected bool Hover { get; set; }

        /// <summary>The left button went down on the control and has not come up yet.</summary>
        protected bool Pressed { get; set; }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Hover = false;
            // Leaving also drops Pressed. A press dragged off the control then shows unpressed,
            // and the later mouse-up finds nothing to clear.
            Pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press on an enabled control at a point CanPressAt accepts marks it
            // pressed. Other buttons still reach the base handlers.
            if (e.Button != MouseButtons.Left || !Enabled || !CanPressAt(e.Location)) return;
            Pressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!Pressed) return;
            Pressed = false;
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // A key already marked handled, by a KeyDown handler or a subclass, is not turned into
            // a second click. A disabled control ignores keys.
            if (e.Handled || !Enabled) return;
            if (e.KeyCode == Keys.Space || (_returnClicks && e.KeyCode == Keys.Return))
            {
                e.Handled = true;
                // SuppressKeyPress keeps the Space or Return from also arriving as a KeyPress
                // character once it has become a click.
                e.SuppressKeyPress = true;
                OnClick(EventArgs.Empty);
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            UpdateEnabledCursor();
            Invalidate();
        }

        /// <summary>Whether a left press at this point presses the control; anywhere by default.</summary>
        protected virtual bool CanPressAt(Point location)
        {
            return true;
        }

        /// <summary>Sets the cursor after Enabled changes: the hand while enabled, the arrow when not.</summary>
        protected virtual void UpdateEnabledCursor()
        {
            // A disabled control shows the arrow, so the hand only appears where a click can
            // happen.
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Repaint so a focus cue can be drawn when focus arrives and removed when it leaves.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
