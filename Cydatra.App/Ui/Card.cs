using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// A rounded surface that hosts child controls: a white body with a one-pixel border
    /// and a soft shadow. The shadow lives in a margin of <see cref="ShadowSpread"/> pixels
    /// inside the bounds, so the body starts that far in; <see cref="InnerPad"/> adds padding
    /// inside the body for docked children.
    /// </summary>
    internal sealed class Card : Panel
    {
        private const int DefaultRadius = 14;
        private const int DefaultSpread = 4;

        private Color _borderColor = Brand.Border;
        private Color _surfaceColor = Brand.Surface;
        private int _cornerRadius = DefaultRadius;
        private int _shadowSpread = DefaultSpread;
        private bool _showShadow = true;
        private int _innerPad;
        private bool _backSet;

        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(300, 120);
            ApplyPadding();
        }

        /// <summary>
        /// The colour around the body (corners and shadow margin). Unless set, it is what the
        /// card sits on: the body of a card it is nested in, or its parent's colour.
        /// </summary>
        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                // The base getter inherits the parent's colour, so only this flag can tell an
                // explicit assignment from an inherited one.
                _backSet = true;
                base.BackColor = value;
            }
        }

        private Color Outer
        {
            get
            {
                // An explicit colour is used only when it is opaque. A card nested in another card
                // takes the host's body colour, so its corners blend into that body. A translucent
                // parent falls back to the page colour.
                if (_backSet && BackColor.A == 255) return BackColor;
                if (Parent == null) return Brand.Bg;
                Card host = Parent as Card;
                if (host != null) return host.SurfaceColor;
                Color back = Parent.BackColor;
                return back.A == 255 ? back : Brand.Bg;
            }
        }

        /// <summary>The one-pixel outline of the body; transparent or empty draws none.</summary>
        public Color BorderColor
        {
            get { return _borderColor; }
            set
            {
                if (_borderColor == value) return;
                _borderColor = value;
                Invalidate();
            }
        }

        /// <summary>The fill of the body (the bounds outside it take <see cref="Control.BackColor"/>).</summary>
        public Color SurfaceColor
        {
            get { return _surfaceColor; }
            set
            {
                if (_surfaceColor == value) return;
                _surfaceColor = value;
                Invalidate();
            }
        }

        /// <summary>Corner radius of the body, in pixels.</summary>
        public int CornerRadius
        {
            get { return _cornerRadius; }
            set
            {
                int v = Math.Max(0, value);
                if (_cornerRadius == v) return;
                _cornerRadius = v;
                Invalidate();
            }
        }

        /// <summary>The margin, in pixels, kept for the shadow on every side of the body.</summary>
        public int ShadowSpread
        {
            get { return _shadowSpread; }
            set
            {
                int v = Math.Max(0, value);
                if (_shadowSpread == v) return;
                _shadowSpread = v;
                ApplyPadding();
                Invalidate();
            }
        }

        /// <summary>Whether the shadow is painted in the <see cref="ShadowSpread"/> margin.</summary>
        public bool ShowShadow
        {
            get { return _showShadow; }
            set
            {
                if (_showShadow == value) return;
                _showShadow = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Space, in pixels, between the body's edge and docked children; the padding of the
        /// card is this plus the shadow margin.
        /// </summary>
        public int InnerPad
        {
            get { return _innerPad; }
            set
            {
                int v = Math.Max(0, value);
                if (_innerPad == v) return;
                _innerPad = v;
                // Padding changes the layout only, not the painted surface, so there is no
                // repaint.
                ApplyPadding();
            }
        }

        /// <summary>The body: the bounds less the shadow margin.</summary>
        private Rectangle Body
        {
            get
            {
                Rectangle r = ClientRectangle;
                r.Inflate(-_shadowSpread, -_shadowSpread);
                return r;
            }
        }

        private void ApplyPadding()
        {
            Padding = new Padding(_shadowSpread + _innerPad);
        }

        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            base.ScaleControl(factor, specified);
            // The smaller axis factor is used, so the radius and margins stay uniform under uneven
            // scaling. At 1.5, a radius of 14 becomes 21 and a spread of 4 becomes 6. The fields
            // are set directly without repainting, then Padding is rebuilt so it stays spread plus
            // pad.
            float f = Math.Min(factor.Width, factor.Height);
            _cornerRadius = (int)Math.Round(_cornerRadius * f);
            _shadowSpread = (int)Math.Round(_shadowSpread * f);
            _innerPad = (int)Math.Round(_innerPad * f);
            ApplyPadding();
        }

        /// <summary>
        /// Leaving this empty stops a separate background erase before OnPaint, which would
        /// flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Everything is painted in OnPaint, over one buffer.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(Outer);
            Rectangle body = Body;
            if (body.Width > 0 && body.Height > 0)
            {
                // The radius is capped at half the shorter side. For a 100×20 body, 14 becomes 10,
                // which gives fully round ends.
                float radius = Math.Min(_cornerRadius, Math.Min(body.Width, body.Height) / 2f);
                if (_showShadow && _shadowSpread > 0)
                {
                    PaintShadow(g, body, radius);
                }
                Brand.FillRounded(g, body, radius, _surfaceColor);
                // No outline is drawn when the border is empty, fully transparent, or the same
                // colour as the surface.
                if (!_borderColor.IsEmpty && _borderColor.A > 0 && _borderColor != _surfaceColor)
                {
                    Brand.StrokeRounded(g, body, radius, _borderColor, 1f);
                }
            }
            // Paint subscribers draw over the surface.
            base.OnPaint(e);
        }

        /// <summary>
        /// Layers of faint ink around the body, slightly lower than it, fading outwards.
        /// </summary>
        private void PaintShadow(Graphics g, Rectangle body, float radius)
        {
            int spread = _shadowSpread;
            // The shadow sits lower by a third of the spread, at least 1 px. A spread of 4 gives
            // about 1.33 px.
            float drop = Math.Max(1f, spread / 3f);
            Color ink = Brand.Mix(Brand.Text, Brand.Accent, 0.25);
            // Layers are drawn from the outermost inwards, so the smaller, denser ones stack on
            // top and darken near the body.
            for (int i = spread; i >= 1; i--)
            {
                float t = i / (float)spread;
                // The outermost layer (t = 1) gets alpha 3. With a spread of 4, the innermost (t =
                // 0.25) gets round(22 × 0.5625 + 3) = 15.
                int alpha = (int)Math.Round(22 * (1f - t) * (1f - t) + 3);
                // The top edge is moved down by drop and the height is cut by the same amount, so
                // the bottom still reaches i below the body. The shadow therefore shows more below
                // than above.
                RectangleF layer = new RectangleF(body.X - i, body.Y - i + drop, body.Width + i * 2f, body.Height + i * 2f - drop);
                Brand.FillRounded(g, layer, radius + i, Brand.Alpha(ink, alpha));
            }
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Outer depends on the parent, so a new parent needs a repaint.
            Invalidate();
        }
    }
}
