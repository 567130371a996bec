/*
 * Turns the value into motion: the Checked setter stores the new value, starts a WinForms timer,
 * and then raises CheckedChanged. The timer moves _knob from where it was toward 0 or 1, with an
 * ease-out over SlideMs. OnPaint reads _knob both for the knob's horizontal position and for how
 * far the track colour has faded from the off colour to the on colour. Hover, focus and Enabled
 * changes only trigger a repaint. ToggleAccessible reports the Checked state to screen readers and
 * flips the value through its default action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // An on/off switch: a 46×26 pill track with a round knob. A click, Space or Enter flips it;
    // every change of Checked (by hand or from code) raises CheckedChanged. The knob slides
    // over a short animation; the value itself changes at once.
    internal sealed class ToggleSwitch : Control
    {
        /// <summary>
        /// OnPaint scales every shape by the smaller of Width/DesignWidth and Height/DesignHeight,
        /// so these are the proportions the drawing keeps.
        /// </summary>
        internal const int DesignWidth = 46;
        internal const int DesignHeight = 26;
        /// <summary>
        /// Gap in design pixels between the track edge and the knob; OnPaint multiplies it by the
        /// same scale as the track.
        /// </summary>
        private const int KnobInset = 3;
        private const int SlideMs = 120;

        private bool _checked;
        private bool _hover;
        private float _knob;                     // 0 = off position, 1 = on position
        /// <summary>
        /// Created on the first animated change and reused after that; Dispose stops and frees it.
        /// </summary>
        private Timer _slide;
        private int _slideStart;
        /// <summary>
        /// The knob position when the current slide began, so a second flip mid-slide continues
        /// from where the knob is instead of jumping to an end.
        /// </summary>
        private float _slideFrom;

        public event EventHandler CheckedChanged;

        public ToggleSwitch()
        {
            // Double buffering matters because the slide timer repaints about every 15 ms, and
            // repainting the whole surface that often would flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            // With double-click styling off, a quick second click counts as another click, so it
            // flips the switch back instead of being swallowed as a double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
            Size = new Size(DesignWidth, DesignHeight);
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Assigning the current value does nothing: no animation, no accessibility notice
                // and no CheckedChanged.
                if (_checked == value) return;
                _checked = value;
                StartSlide();
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                Invalidate();
                // The handler is copied to a local before the null check, so a subscriber removed
                // between the check and the call does not cause a null call.
                EventHandler handler = CheckedChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        protected override Size DefaultSize
        {
            get { return new Size(DesignWidth, DesignHeight); }
        }

        private void StartSlide()
        {
            float target = _checked ? 1f : 0f;
            // Without a window handle, or while hidden, nobody can see the slide, so the knob is
            // placed at its end and no timer is started.
            if (!IsHandleCreated || !Visible)
            {
                _knob = target;
                return;
            }
            if (_slide == null)
            {
                // At 15 ms per tick, a 120 ms slide gets about eight repaints.
                _slide = new Timer { Interval = 15 };
                _slide.Tick += OnSlideTick;
            }
            _slideFrom = _knob;
            _slideStart = Environment.TickCount;
            _slide.Start();
        }

        private void OnSlideTick(object sender, EventArgs e)
        {
            float target = _checked ? 1f : 0f;
            // t is the fraction of SlideMs that has elapsed, clamped to 1. For example, 60 ms
            // after the start gives t = 0.5.
            float t = Math.Min(1f, (Environment.TickCount - _slideStart) / (float)SlideMs);
            // Ease-out: with t = 0.5, eased = 1 − 0.5² = 0.75, so a slide from 0 to 1 already has
            // the knob at 0.75 halfway through the time.
            float eased = 1f - (1f - t) * (1f - t);
            _knob = _slideFrom + (target - _slideFrom) * eased;
            // The last tick places the knob exactly on the target and stops the timer, so no
            // rounding is left over.
            if (t >= 1f)
            {
                _knob = target;
                _slide.Stop();
            }
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            if (Enabled)
            {
                // Focus is taken before flipping so that Space and Enter work right after a mouse
                // click.
                Focus();
                Checked = !Checked;
            }
            base.OnClick(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Base runs first so KeyDown subscribers can set Handled and stop the flip.
            base.OnKeyDown(e);
            if (e.Handled || !Enabled) return;
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                // SuppressKeyPress keeps the key from also producing a KeyPress after the switch
                // has flipped.
                e.SuppressKeyPress = true;
                Checked = !Checked;
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Return is declared an input key so it reaches OnKeyDown instead of being taken as a
            // dialog key by the form.
            if (keyData == Keys.Return) return true;
            return base.IsInputKey(keyData);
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
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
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

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // If the control is hidden mid-slide, the timer stops and the knob snaps to its end,
            // which matches what StartSlide does while hidden.
            if (!Visible && _slide != null && _slide.Enabled)
            {
                _slide.Stop();
                _knob = _checked ? 1f : 0f;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            if (Width <= 4 || Height <= 4) return;

            // The track keeps the design proportions inside whatever bounds it was given.
            float scale = Math.Min(Width / (float)DesignWidth, Height / (float)DesignHeight);
            // Example: a 92×40 control gives scale = min(2, 1.538) = 1.538, a track of about
            // 69.8×39, and the track is centred with x ≈ 11.1.
            float trackW = DesignWidth * scale - 1f;
            float trackH = DesignHeight * scale - 1f;
            RectangleF track = new RectangleF((Width - trackW) / 2f, (Height - trackH) / 2f, trackW, trackH);

            Color off = _hover && Enabled ? Brand.Mix(Brand.Track, Brand.TextFaint, 0.25f) : Brand.Track;
            Color on = _hover && Enabled ? Brand.Mix(Brand.Accent, Color.Black, 0.08f) : Brand.Accent;
            // _knob is the blend weight, so the fill changes colour together with the knob's
            // travel.
            Color fill = Brand.Mix(off, on, _knob);
            Color knobColor = Color.White;
            if (!Enabled)
            {
                fill = ControlShapes.Faded(fill, BackColor);
                knobColor = Brand.Mix(Color.White, BackColor, 0.3f);
            }
            Brand.FillRounded(g, track, track.Height / 2f, fill);

            float inset = KnobInset * scale;
            float knobSize = track.Height - inset * 2f;
            // At scale 1 the track is 45×25, the knob is 25 − 6 = 19, and the travel is 45 − 6 −
            // 19 = 20 px between the off and on positions.
            float travel = track.Width - inset * 2f - knobSize;
            RectangleF knob = new RectangleF(track.X + inset + travel * _knob, track.Y + inset, knobSize, knobSize);
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(Enabled ? 40 : 18, 0, 0, 0)))
            {
                // The shadow is the same ellipse in translucent black, shifted down by at least 1
                // px and drawn before the knob so that only its lower edge shows.
                g.FillEllipse(shade, knob.X, knob.Y + Math.Max(1f, scale * 0.8f), knob.Width, knob.Height);
            }
            using (SolidBrush brush = new SolidBrush(knobColor))
            {
                g.FillEllipse(brush, knob);
            }

            // ShowFocusCues keeps the ring hidden until Windows shows keyboard cues, so a
            // mouse-only user never sees it.
            if (Focused && ShowFocusCues)
            {
                RectangleF ring = RectangleF.Inflate(track, -0.5f, -0.5f);
                ControlShapes.DrawFocus(g, ring, ring.Height / 2f, Math.Max(1.5f, 2f * scale));
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new ToggleAccessible(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _slide != null)
            {
                _slide.Stop();
                _slide.Dispose();
                _slide = null;
            }
            base.Dispose(disposing);
        }

        private sealed class ToggleAccessible : ControlAccessibleObject
        {
            private readonly ToggleSwitch _owner;

            public ToggleAccessible(ToggleSwitch owner) : base(owner)
            {
                _owner = owner;
            }

            public override AccessibleStates State
            {
                get
                {
                    AccessibleStates state = base.State;
                    // The Checked flag is added to the base states so screen readers announce on
                    // or off.
                    if (_owner.Checked) state |= AccessibleStates.Checked;
                    return state;
                }
            }

            public override string DefaultAction
            {
                // The label changes with the current state, so it always names the action that
                // DoDefaultAction would perform.
                get { return _owner.Checked ? "Выключить" : "Включить"; }
            }

            public override void DoDefaultAction()
            {
                // Disabled switches refuse the accessible action, just as they refuse clicks and
                // keys.
                if (_owner.Enabled) _owner.Checked = !_owner.Checked;
            }
        }
    }
}
