/*
 * A spinner that works out the arc's angle and length from the time elapsed since construction, so
 * its motion follows the clock rather than a count of frames. A WinForms Timer only invalidates
 * the control every FrameMs. Sync starts the timer when the control is both visible and has a
 * handle, and stops it otherwise. It runs on handle creation and on every visibility change;
 * handle destruction stops the timer and Dispose releases it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The wait ring of the payment page: an accent arc running round a grey track while the
    // control is on screen. It animates only while visible, so a hidden page costs nothing.
    internal sealed class PaymentSpinner : Control
    {
        internal const int DesignSize = 36;
        private const int Stroke = 4;
        private const int FrameMs = 30;
        private const int TurnMs = 1000;

        private Timer _timer;
        private readonly int _start = Environment.TickCount;

        public PaymentSpinner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Color.White;
            AccessibleRole = AccessibleRole.Animation;
            AccessibleName = "Ожидание оплаты";
            Size = new Size(DesignSize, DesignSize);
        }

        protected override Size DefaultSize
        {
            get { return new Size(DesignSize, DesignSize); }
        }

        private void Sync()
        {
            // Both conditions are needed: Visible can already be true before the handle exists,
            // and OnHandleCreated calls back here to start the timer at that point.
            bool run = Visible && IsHandleCreated;
            if (run)
            {
                if (_timer == null)
                {
                    // The timer is created once and reused across later show and hide cycles.
                    _timer = new Timer { Interval = FrameMs };
                    _timer.Tick += delegate { Invalidate(); };
                }
                if (!_timer.Enabled) _timer.Start();
            }
            else if (_timer != null && _timer.Enabled)
            {
                _timer.Stop();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Sync();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Stopped but kept, so a recreated handle can restart it through Sync.
            if (_timer != null) _timer.Stop();
            base.OnHandleDestroyed(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Sync();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            float size = Math.Min(Width, Height);
            if (size <= 4f) return;

            // The stroke scales with the drawn size, with a minimum of 2: a size of 72 gives 8.
            float stroke = Math.Max(2f, Stroke * size / DesignSize);
            RectangleF ring = ControlShapes.Square(new RectangleF(0f, 0f, Width, Height));
            // Inset by half the stroke plus half a pixel so the pen's width stays inside the
            // control.
            ring.Inflate(-stroke / 2f - 0.5f, -stroke / 2f - 0.5f);
            using (Pen pen = new Pen(Brand.Track, stroke))
            {
                g.DrawEllipse(pen, ring);
            }

            // An unchecked difference keeps elapsed correct when TickCount wraps past
            // int.MaxValue.
            int elapsed = unchecked(Environment.TickCount - _start);
            // One full turn per TurnMs: 250 ms gives 90°.
            float turn = (elapsed % TurnMs) / (float)TurnMs * 360f;
            // The sweep swings between 60° and 100° over a sine period of about 3.14 s.
            float sweep = 60f + 40f * (float)(0.5 + 0.5 * Math.Sin(elapsed / 500.0));
            using (Pen pen = ControlShapes.LinePen(Brand.Accent, stroke))
            {
                // GDI+ angles start at three o'clock and run clockwise, so subtracting 90 starts
                // the turn at twelve o'clock.
                g.DrawArc(pen, ring, turn - 90f, sweep);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
            base.Dispose(disposing);
        }
    }
}
