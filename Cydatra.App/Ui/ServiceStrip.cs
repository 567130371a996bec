using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The row of services under the main screen's status: each service's round brand badge with
    // its mark cut out, its name under it and a caption line above. It shows as much as the room
    // allows (StripMode): everything, no caption line, or the bare badges. While the VPN is up
    // (Active) the badges wear their brand colours; otherwise they are faded.
    //
    // Each badge is one path: the disc with the mark as holes (alternate fill, so a shape inside
    // a hole fills again). MaskAt renders that path into an alpha mask on a 64-unit grid for the
    // surfaces that draw a mark themselves (the Telegram badge).
    internal sealed class ServiceStrip : Control
    {
        internal enum StripMode
        {
            Full,
            NoCaption,
            IconsOnly
        }

        public const int FullHeight = 78;
        private const int NoCaptionHeight = 56;
        private const int IconsOnlyHeight = 34;
        private const int CaptionHeight = 16;
        private const int CaptionGap = 6;
        private const int IconSize = 34;
        private const int LabelGap = 4;
        private const int LabelHeight = 14;

        private const float MaskGrid = 64f;
        private const int MaskPixels = 128;

        /// <summary>
        /// Names, Colors, Masks and the BadgePath switch share one index, with 0 as Telegram. They
        /// must stay in the same order and length.
        /// </summary>
        private static readonly string[] Names = { "Telegram", "YouTube", "Instagram", "WhatsApp", "Discord" };

        private static readonly Color[] Colors =
        {
            Color.FromArgb(38, 165, 228),
            Color.FromArgb(255, 0, 0),
            Color.FromArgb(225, 48, 108),
            Color.FromArgb(37, 211, 102),
            Color.FromArgb(88, 101, 242),
        };

        /// <summary>
        /// Each mask is built lazily, once per service, and shared by all callers. The lock keeps
        /// two threads from rendering the same one.
        /// </summary>
        private static readonly object MaskLock = new object();
        private static readonly Image[] Masks = new Image[Names.Length];

        private StripMode _mode = StripMode.Full;
        private bool _active;

        public ServiceStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Brand.Bg;
            AccessibleRole = AccessibleRole.StaticText;
            Size = new Size(260, FullHeight);
            UpdateAccessibleName();
        }

        /// <summary>The strip's design height in the given mode.</summary>
        public static int HeightFor(StripMode mode)
        {
            switch (mode)
            {
                case StripMode.IconsOnly: return IconsOnlyHeight;
                case StripMode.NoCaption: return NoCaptionHeight;
                default: return FullHeight;
            }
        }

        /// <summary>The brand colour of the service at <paramref name="index"/> (0 is Telegram).</summary>
        public static Color BrandColorAt(int index)
        {
            CheckIndex(index);
            return Colors[index];
        }

        /// <summary>
        /// The service's badge as an alpha mask: opaque disc, transparent mark, on a 64-unit grid
        /// (the image is square; one grid unit is Width / 64 pixels). Shared; do not dispose.
        /// </summary>
        public static Image MaskAt(int index)
        {
            CheckIndex(index);
            lock (MaskLock)
            {
                if (Masks[index] == null) Masks[index] = RenderMask(index);
                return Masks[index];
            }
        }

        public StripMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value) return;
                _mode = value;
                Invalidate();
            }
        }

        /// <summary>The VPN is up: the services open through it.</summary>
        public bool Active
        {
            get { return _active; }
            set
            {
                if (_active == value) return;
                _active = value;
                UpdateAccessibleName();
                Invalidate();
            }
        }

        private string CaptionText
        {
            get { return _active ? "Открываются через VPN" : "Заработают после подключения"; }
        }

        private void UpdateAccessibleName()
        {
            AccessibleName = CaptionText + ": " + string.Join(", ", Names);
        }

        private static void CheckIndex(int index)
        {
            if (index < 0 || index >= Names.Length) throw new ArgumentOutOfRangeException("index");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            ControlShapes.Prepare(g);
            g.Clear(BackColor);
            if (Width <= 4 || Height <= 4) return;

            // Drawing scales by the actual height over the mode's design height. Example: Full
            // mode at 117 px gives s = 1.5 and 51 px badges.
            float s = Height / (float)HeightFor(_mode);
            float y = 0f;
            if (_mode == StripMode.Full)
            {
                Rectangle caption = new Rectangle(0, 0, Width, (int)Math.Round(CaptionHeight * s));
                TextRenderer.DrawText(g, CaptionText, Brand.FontSmall, caption, Brand.TextMuted,
                    ControlShapes.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
                // The badges start below the 16-unit caption and its 6-unit gap.
                y += (CaptionHeight + CaptionGap) * s;
            }

            float icon = IconSize * s;
            // Each service gets an equal slot with its badge centred in it. A 260 px strip gives
            // 52 px slots.
            float slot = Width / (float)Names.Length;
            for (int i = 0; i < Names.Length; i++)
            {
                float cx = slot * i + slot / 2f;
                RectangleF disc = new RectangleF(cx - icon / 2f, y, icon, icon);
                // An inactive badge is its brand colour pulled towards TextFaint, then towards the
                // background.
                Color tone = _active ? Colors[i] : Brand.Mix(Brand.Mix(Colors[i], Brand.TextFaint, 0.6f), BackColor, 0.35f);
                using (GraphicsPath path = BadgePath(i, disc))
                using (SolidBrush brush = new SolidBrush(tone))
                {
                    g.FillPath(brush, path);
                }

                if (_mode != StripMode.IconsOnly)
                {
                    // Each label spans its whole slot, so a long name is ellipsised inside it
                    // instead of running into its neighbours.
                    Rectangle label = new Rectangle((int)(slot * i), (int)Math.Round(y + icon + LabelGap * s),
                        (int)slot, (int)Math.Round(LabelHeight * s));
                    TextRenderer.DrawText(g, Names[i], Brand.FontCaption, label, _active ? Brand.TextMuted : Brand.TextFaint,
                        ControlShapes.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
                }
            }
        }

        // The mask: the badge path drawn white and opaque into the service's circle on the grid.
        private static Image RenderMask(int index)
        {
            // The mask is 128 pixels over a 64-unit grid, so one unit is 2 pixels.
            Bitmap mask = new Bitmap(MaskPixels, MaskPixels, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(mask))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                float unit = MaskPixels / MaskGrid;
                RectangleF circle = MaskCircleOf(index);
                RectangleF disc = new RectangleF(circle.X * unit, circle.Y * unit, circle.Width * unit, circle.Height * unit);
                using (GraphicsPath path = BadgePath(index, disc))
                using (SolidBrush brush = new SolidBrush(Color.White))
                {
                    g.FillPath(brush, path);
                }
            }
            return mask;
        }

        // Where the badge's disc sits on the mask grid. Telegram's badge keeps the circle its
        // badge surface samples (TelegramMark.MaskCircle); the others sit centred with a margin.
        private static RectangleF MaskCircleOf(int index)
        {
            if (index == 0) return TelegramMark.MaskCircle;
            // A 56-unit circle with a 4-unit margin on every side fills the 64-unit grid.
            return new RectangleF(4f, 4f, 56f, 56f);
        }

        // The disc in `disc` with the service's mark as holes. Marks are drawn in unit coordinates:
        // the disc's centre is 0,0 and its radius is 1.
        private static GraphicsPath BadgePath(int index, RectangleF disc)
        {
            // With alternate fill, each nested outline flips between filled and empty. The disc is
            // solid, a mark inside it is a hole, and a shape inside that hole is solid again.
            GraphicsPath path = new GraphicsPath(FillMode.Alternate);
            path.AddEllipse(-1f, -1f, 2f, 2f);
            switch (index)
            {
                case 0: AddTelegram(path); break;
                case 1: AddYouTube(path); break;
                case 2: AddInstagram(path); break;
                case 3: AddWhatsApp(path); break;
                default: AddDiscord(path); break;
            }
            // Both calls prepend, so points are scaled first and then moved. The unit point (1, 0)
            // lands on the disc's right edge.
            using (Matrix place = new Matrix())
            {
                place.Translate(disc.X + disc.Width / 2f, disc.Y + disc.Height / 2f);
                place.Scale(disc.Width / 2f, disc.Height / 2f);
                path.Transform(place);
            }
            return path;
        }

        // A paper plane flying up and to the right, with its folded lower flap.
        private static void AddTelegram(GraphicsPath path)
        {
            path.StartFigure();
            path.AddPolygon(new[]
            {
                new PointF(-0.55f, 0.00f),
                new PointF(0.47f, -0.40f),
                new PointF(0.30f, 0.44f),
                new PointF(0.02f, 0.25f),
                new PointF(-0.15f, 0.41f),
                new PointF(-0.19f, 0.16f),
            });
        }

        // A rounded screen with the play triangle inside it.
        private static void AddYouTube(GraphicsPath path)
        {
            AddRounded(path, new RectangleF(-0.56f, -0.40f, 1.12f, 0.80f), 0.16f);
            path.StartFigure();
            path.AddPolygon(new[]
            {
                new PointF(-0.16f, -0.22f),
                new PointF(0.26f, 0f),
                new PointF(-0.16f, 0.22f),
            });
        }

        // A camera outline: a rounded square frame, the lens ring and the flash dot.
        private static void AddInstagram(GraphicsPath path)
        {
            AddRounded(path, new RectangleF(-0.52f, -0.52f, 1.04f, 1.04f), 0.18f);
            AddRounded(path, new RectangleF(-0.40f, -0.40f, 0.80f, 0.80f), 0.10f);
            // Counting from the disc, the frame ring and the lens ring come out as holes. The
            // frame's inside and the lens centre fill, and the flash dot is a hole.
            path.AddEllipse(-0.22f, -0.22f, 0.44f, 0.44f);
            path.AddEllipse(-0.13f, -0.13f, 0.26f, 0.26f);
            path.AddEllipse(0.24f - 0.055f, -0.24f - 0.055f, 0.11f, 0.11f);
        }

        // A speech bubble ring with its tail at the lower left, and a handset inside.
        private static void AddWhatsApp(GraphicsPath path)
        {
            const float cx = 0.02f, cy = -0.02f, r = 0.50f;
            path.StartFigure();
            // Angles run clockwise on screen because y grows downward. The arc starts at 150° and
            // sweeps 315° to end at 465°, which is 105°. The two lines then close the 45° gap
            // through the tail tip at (-0.5, 0.5).
            path.AddArc(cx - r, cy - r, 2f * r, 2f * r, 150f, 315f);
            path.AddLine(PointAt(cx, cy, r, 105f), new PointF(-0.50f, 0.50f));
            path.AddLine(new PointF(-0.50f, 0.50f), PointAt(cx, cy, r, 150f));
            path.CloseFigure();
            // Inside the 0.50 outline this leaves a ring 0.10 thick.
            path.AddEllipse(cx - 0.40f, cy - 0.40f, 0.80f, 0.80f);

            // The handset: a curved bar bowing to the lower left whose ends thicken towards the
            // inside into the ear and mouth pieces; one simple polygon sampled along the arc.
            const float hx = 0.13f, hy = -0.13f, outer = 0.34f, inner = 0.24f, thick = 0.12f;
            const float from = 75f, to = 195f;
            const int steps = 16;
            // This is one outline of 34 points: the outer edge runs forward in the first half and
            // the inner edge backward in the second, so the polygon never crosses itself.
            PointF[] handset = new PointF[(steps + 1) * 2];
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float degrees = from + (to - from) * t;
                // The edge value rises from 0 to 1 over the first and last 22% of the arc. Bulb is
                // 1 minus a smoothstep of it, so it is 1 at the tips and 0 further in. Example: t
                // = 0.11 gives edge 0.5, bulb 0.5 and an inner radius of 0.18 instead of 0.24.
                float edge = Math.Min(t, 1f - t) / 0.22f;
                float bulb = edge >= 1f ? 0f : 1f - edge * edge * (3f - 2f * edge);
                handset[i] = PointAt(hx, hy, outer, degrees);
                handset[handset.Length - 1 - i] = PointAt(hx, hy, inner - thick * bulb, degrees);
            }
            path.StartFigure();
            path.AddPolygon(handset);
        }

        // A round-cornered face with two eyes.
        private static void AddDiscord(GraphicsPath path)
        {
            AddRounded(path, new RectangleF(-0.52f, -0.34f, 1.04f, 0.70f), 0.24f);
            path.AddEllipse(-0.19f - 0.10f, 0.02f - 0.12f, 0.20f, 0.24f);
            path.AddEllipse(0.19f - 0.10f, 0.02f - 0.12f, 0.20f, 0.24f);
        }

        private static void AddRounded(GraphicsPath path, RectangleF rect, float radius)
        {
            using (GraphicsPath rounded = Brand.RoundedRect(rect, radius))
            {
                path.AddPath(rounded, false);
            }
        }

        private static PointF PointAt(float cx, float cy, float r, float degrees)
        {
            double a = degrees * Math.PI / 180.0;
            return new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
        }
    }
}
