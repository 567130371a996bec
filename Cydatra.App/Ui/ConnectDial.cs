using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The big round connect button of the main screen. The state reads from the ring's shape, not
    // only its colour: disconnected — a thin closed ring; connecting — an accent arc running round
    // the track; connected — a thick closed accent ring around an accent disc; disconnecting — a
    // grey arc running the other way; error — a broken (dashed) danger ring. Alarm paints the
    // disconnected dial in the danger colour (the account needs attention before connecting).
    internal sealed class ConnectDial : PressableControl
    {
        /// <summary>
        /// Every length below is in design pixels for a 176 px dial and is multiplied by the scale
        /// factor s at paint time.
        /// </summary>
        internal const int DesignSize = 176;
        internal const int RingInset = 3;
        private const int TrackWidth = 6;
        private const int ConnectedWidth = 9;
        private const int DiscGap = 12;
        private const int FrameMs = 30;
        private const int ErrorDashes = 14;

        private UiConnectionState _state = UiConnectionState.Disconnected;
        private bool _alarm;
        private Timer _spin;
        /// <summary>
        /// The spin phase counts from construction, not from the state change, so each animation
        /// starts wherever the clock happens to be.
        /// </summary>
        private readonly int _spinStart = Environment.TickCount;

        public ConnectDial()
            : base(true)
        {
            // The spin repaints every 30 ms; double buffering with all painting in WM_PAINT keeps
            // those repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            // Without standard double-click, a quick second press raises a second Click rather
            // than DoubleClick, so fast taps still register.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            Size = new Size(DesignSize, DesignSize);
            UpdateAccessibleName();
        }

        public UiConnectionState State
        {
            get { return _state; }
            set
            {
                // Setting the same state again neither touches the timer nor repaints.
                if (_state == value) return;
                _state = value;
                UpdateAccessibleName();
                SyncSpin();
                Invalidate();
            }
        }

        /// <summary>The disconnected dial in the danger colour.</summary>
        public bool Alarm
        {
            get { return _alarm; }
            set
            {
                if (_alarm == value) return;
                _alarm = value;
                Invalidate();
            }
        }

        protected override Size DefaultSize
        {
            get { return new Size(DesignSize, DesignSize); }
        }

        private bool Animated
        {
            get { return _state == UiConnectionState.Connecting || _state == UiConnectionState.Disconnecting; }
        }

        private void UpdateAccessibleName()
        {
            switch (_state)
            {
                case UiConnectionState.Connecting: AccessibleName = "Подключение… Нажмите, чтобы отменить"; break;
                case UiConnectionState.Connected: AccessibleName = "Подключено. Нажмите, чтобы отключить"; break;
                case UiConnectionState.Disconnecting: AccessibleName = "Отключение…"; break;
                case UiConnectionState.Error: AccessibleName = "Ошибка. Нажмите, чтобы подключиться снова"; break;
                default: AccessibleName = "Подключить"; break;
            }
        }

        private void SyncSpin()
        {
            // The timer runs only while the state is animated and the control is visible with a
            // handle, and is stopped in every other case. It is created on first need.
            bool run = Animated && Visible && IsHandleCreated;
            if (run)
            {
                if (_spin == null)
                {
                    _spin = new Timer { Interval = FrameMs };
                    // Each tick only invalidates. The arc position comes from the clock, so late
                    // or dropped ticks change smoothness, not speed.
                    _spin.Tick += delegate { Invalidate(); };
                }
                if (!_spin.Enabled) _spin.Start();
            }
            else if (_spin != null && _spin.Enabled)
            {
                _spin.Stop();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SyncSpin();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Stopped together with the handle. OnHandleCreated restarts it through SyncSpin if
            // the state still animates.
            if (_spin != null) _spin.Stop();
            base.OnHandleDestroyed(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            SyncSpin();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool inside = DiscHit(e.Location);
            Cursor c = Enabled && inside ? Cursors.Hand : Cursors.Default;
            if (Cursor != c) Cursor = c;
        }

        // Only the round button clicks, not the corners of its square.
        protected override void OnClick(EventArgs e)
        {
            MouseEventArgs mouse = e as MouseEventArgs;
            // Keyboard clicks carry plain EventArgs and always pass; only mouse clicks are tested
            // against the disc.
            if (mouse != null && !DiscHit(mouse.Location)) return;
            base.OnClick(e);
        }

        private bool DiscHit(Point point)
        {
            // The hit circle is centred, with a radius of half the shorter side. On a 176 x 176
            // dial a point up to 88 px from the centre hits, and the square's corners miss.
            float size = Math.Min(Width, Height);
            float cx = Width / 2f;
            float cy = Height / 2f;
            float dx = point.X - cx;
            float dy = point.Y - cy;
            float r = size / 2f;
            return dx * dx + dy * dy <= r * r;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claims Return as an input key so dialog-key handling does not take it before the
            // control sees it.
            if (keyData == Keys.Return) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Disabling while held down would otherwise leave the disc drawn sunk.
            if (!Enabled) Pressed = false;
        }

        // Enabling leaves the cursor to OnMouseMove, which shows the hand over the disc only.
        protected override void UpdateEnabledCursor()
        {
            if (!Enabled) Cursor = Cursors.Default;
        }

        protected override bool CanPressAt(Point location)
        {
            return DiscHit(location);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            float size = Math.Min(Width, Height);
            // At 8 px or less only the background is painted.
            if (size <= 8f) return;

            // Example: an 88 px dial gives s = 0.5, so the track is max(2, 3) = 3 px.
            float s = size / DesignSize;
            RectangleF square = ControlShapes.Square(new RectangleF(0f, 0f, Width, Height));
            float inset = RingInset * s;
            RectangleF outer = RectangleF.Inflate(square, -inset, -inset);
            bool live = Enabled && (Hover || Pressed);

            // Used only by the focus ring, which therefore turns danger-coloured along with an
            // alarmed disconnected dial.
            Color accent = _alarm && _state == UiConnectionState.Disconnected ? Brand.Danger : Brand.Accent;
            float track = Math.Max(2f, TrackWidth * s);
            // Pens stroke centred on the path, so insetting by half the width keeps the stroke
            // inside outer.
            RectangleF ringRect = RectangleF.Inflate(outer, -track / 2f, -track / 2f);

            switch (_state)
            {
                case UiConnectionState.Connected:
                {
                    float thick = Math.Max(3f, ConnectedWidth * s);
                    RectangleF thickRect = RectangleF.Inflate(outer, -thick / 2f, -thick / 2f);
                    // The halo is 2 x inset wider than the ring so that it fills the RingInset
                    // margin. At s = 1 the ring is 9 px and the halo 15 px, reaching the square's
                    // edge.
                    using (Pen halo = new Pen(Color.FromArgb(60, Brand.Accent), thick + 2f * inset))
                    {
                        g.DrawEllipse(halo, thickRect);
                    }
                    using (Pen pen = new Pen(Brand.Accent, thick))
                    {
                        g.DrawEllipse(pen, thickRect);
                    }
                    break;
                }
                case UiConnectionState.Connecting:
                case UiConnectionState.Disconnecting:
                {
                    bool connecting = _state == UiConnectionState.Connecting;
                    using (Pen pen = new Pen(Brand.Track, track))
                    {
                        g.DrawEllipse(pen, ringRect);
                    }
                    // Unchecked subtraction keeps the difference right when Environment.TickCount
                    // wraps past int.MaxValue.
                    int elapsed = unchecked(Environment.TickCount - _spinStart);
                    // One full turn every 1200 ms: 300 ms in gives 90 degrees.
                    float turn = (elapsed % 1200) / 1200f * 360f;
                    // Oscillates between 0 and 1 with a period of 2π x 420 ≈ 2639 ms.
                    float breathe = (float)(0.5 + 0.5 * Math.Sin(elapsed / 420.0));
                    // The arc length breathes between 70 and 120 degrees while connecting, and
                    // between 40 and 70 while disconnecting.
                    float sweep = connecting ? 70f + 50f * breathe : 40f + 30f * breathe;
                    // GDI+ angles run clockwise from three o'clock, so -90 starts at the top.
                    // Negating the turn makes the disconnecting arc run counter-clockwise.
                    float start = connecting ? turn - 90f : -turn - 90f;
                    using (Pen pen = ControlShapes.LinePen(connecting ? Brand.Accent : Brand.TextFaint, track))
                    {
                        g.DrawArc(pen, ringRect, start, sweep);
                    }
                    break;
                }
                case UiConnectionState.Error:
                {
                    using (Pen pen = new Pen(Brand.Danger, track))
                    {
                        float step = 360f / ErrorDashes;
                        for (int i = 0; i < ErrorDashes; i++)
                        {
                            // Each of the 14 slots spans about 25.7 degrees. The dash covers the
                            // middle 64 %, leaving 18 % open on each side.
                            g.DrawArc(pen, ringRect, -90f + i * step + step * 0.18f, step * 0.64f);
                        }
                    }
                    break;
                }
                default:
                {
                    Color ring = _alarm ? Brand.Danger : live ? Brand.Accent : Brand.Border;
                    float thin = Math.Max(1.5f, track * 0.5f);
                    using (Pen pen = new Pen(ring, thin))
                    {
                        g.DrawEllipse(pen, RectangleF.Inflate(outer, -track / 2f, -track / 2f));
                    }
                    break;
                }
            }

            // The disc: white with a soft shadow, accent once connected; a press sinks it a little.
            float gap = DiscGap * s + track;
            RectangleF disc = RectangleF.Inflate(outer, -gap, -gap);
            if (Pressed) disc = RectangleF.Inflate(disc, -2f * s, -2f * s);
            bool connected = _state == UiConnectionState.Connected;
            Color discColor = connected
                ? (live ? Brand.Mix(Brand.Accent, Color.Black, 0.08f) : Brand.Accent)
                : (live ? Brand.Mix(Brand.Surface, Brand.AccentSoft, 0.5f) : Brand.Surface);
            // A disabled disc is faded 35 % toward the background.
            if (!Enabled) discColor = Brand.Mix(discColor, BackColor, 0.35f);
            DrawShadow(g, disc, s);
            using (SolidBrush brush = new SolidBrush(discColor))
            {
                g.FillEllipse(brush, disc);
            }
            if (!connected)
            {
                using (Pen pen = new Pen(Brand.Border, 1f))
                {
                    g.DrawEllipse(pen, disc);
                }
            }

            Color glyph;
            switch (_state)
            {
                case UiConnectionState.Connected: glyph = Color.White; break;
                case UiConnectionState.Connecting: glyph = Brand.Accent; break;
                case UiConnectionState.Disconnecting: glyph = Brand.TextMuted; break;
                case UiConnectionState.Error: glyph = Brand.Danger; break;
                default: glyph = _alarm ? Brand.Danger : live ? Brand.Accent : Brand.TextMuted; break;
            }
            if (!Enabled) glyph = Brand.Mix(glyph, discColor, 0.4f);
            float power = disc.Width * 0.34f;
            DrawPower(g, new RectangleF(disc.X + (disc.Width - power) / 2f, disc.Y + (disc.Height - power) / 2f, power, power),
                glyph, Math.Max(2f, 7f * s));

            // Drawn 3 x s outside the disc, and only while focus cues are shown.
            if (Focused && ShowFocusCues)
            {
                using (Pen pen = new Pen(Color.FromArgb(170, accent), Math.Max(1.5f, 2f * s)))
                {
                    pen.DashStyle = DashStyle.Dot;
                    g.DrawEllipse(pen, RectangleF.Inflate(disc, 3f * s, 3f * s));
                }
            }
        }

        private static void DrawShadow(Graphics g, RectangleF disc, float s)
        {
            // Three layers of alpha 10 are drawn widest first and shifted down 2 x s. They pile
            // up, so the shadow darkens toward the disc.
            for (int i = 3; i >= 1; i--)
            {
                float spread = i * 2f * s;
                RectangleF shade = RectangleF.Inflate(disc, spread, spread);
                shade.Offset(0f, 2f * s);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(10, 0, 0, 0)))
                {
                    g.FillEllipse(brush, shade);
                }
            }
        }

        // The power symbol: a ring open at the top with a bar through the opening.
        private static void DrawPower(Graphics g, RectangleF box, Color color, float width)
        {
            using (Pen pen = ControlShapes.LinePen(color, width))
            {
                RectangleF ring = RectangleF.Inflate(box, -width / 2f, -width / 2f);
                // The ring sits 6 % of the box lower. Its 76 degree opening, centred on the top,
                // leaves room for the bar, which runs from just above the box down to 42 % of its
                // height.
                ring.Offset(0f, box.Height * 0.06f);
                g.DrawArc(pen, ring, -90f + 38f, 360f - 76f);
                float cx = box.X + box.Width / 2f;
                g.DrawLine(pen, cx, box.Y - box.Height * 0.02f, cx, box.Y + box.Height * 0.42f);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _spin != null)
            {
                _spin.Stop();
                _spin.Dispose();
                _spin = null;
            }
            base.Dispose(disposing);
        }
    }
}
