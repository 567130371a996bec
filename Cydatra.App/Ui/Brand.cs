using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// The shared look of every window: colours and fonts by role, and the small drawing
    /// helpers (rounded surfaces, pills, the logo mark) the controls paint with.
    /// A light palette: a cool grey page, white surfaces and a blue-violet accent.
    /// </summary>
    internal static class Brand
    {
        // --- Accent -------------------------------------------------------------------------

        /// <summary>The brand accent: primary buttons, links, selection, progress.</summary>
        public static readonly Color Accent = Color.FromArgb(84, 88, 234);
        /// <summary>A pale wash of the accent: tonal buttons, badges, selected tiles.</summary>
        public static readonly Color AccentSoft = Color.FromArgb(236, 237, 254);
        /// <summary>Where a gradient that ends in the accent starts (a clearer blue).</summary>
        public static readonly Color GradientFrom = Color.FromArgb(66, 133, 244);
        /// <summary>Where the hero gradient that starts in the accent ends (violet).</summary>
        public static readonly Color HeroGradientTo = Color.FromArgb(139, 92, 246);
        /// <summary>Secondary text on the accent gradient: white, slightly tinted back.</summary>
        public static readonly Color OnHeroMuted = Color.FromArgb(219, 222, 255);

        // --- Surfaces and lines -------------------------------------------------------------

        /// <summary>The window page behind cards.</summary>
        public static readonly Color Bg = Color.FromArgb(244, 245, 250);
        /// <summary>Cards, inputs and dialogs.</summary>
        public static readonly Color Surface = Color.White;
        /// <summary>Hairlines around cards and between rows.</summary>
        public static readonly Color Border = Color.FromArgb(228, 230, 239);
        /// <summary>Input frames and outlined buttons: a border that must read on white.</summary>
        public static readonly Color BorderStrong = Color.FromArgb(205, 209, 223);
        /// <summary>Grey chips, badges and quiet buttons.</summary>
        public static readonly Color Neutral = Color.FromArgb(238, 239, 245);
        /// <summary>Empty part of progress bars and scroll tracks.</summary>
        public static readonly Color Track = Color.FromArgb(228, 230, 238);

        // --- Text ---------------------------------------------------------------------------

        /// <summary>Primary text.</summary>
        public static readonly Color Text = Color.FromArgb(24, 26, 42);
        /// <summary>Secondary text: descriptions, captions that still must be read.</summary>
        public static readonly Color TextMuted = Color.FromArgb(91, 96, 118);
        /// <summary>Tertiary text: hints and meta lines.</summary>
        public static readonly Color TextSubtle = Color.FromArgb(118, 123, 143);
        /// <summary>The faintest text: placeholders, disabled labels, timestamps.</summary>
        public static readonly Color TextFaint = Color.FromArgb(158, 163, 181);

        // --- States -------------------------------------------------------------------------

        public static readonly Color Danger = Color.FromArgb(220, 48, 72);
        public static readonly Color DangerSoft = Color.FromArgb(253, 236, 239);
        public static readonly Color Warn = Color.FromArgb(214, 118, 10);
        public static readonly Color WarnSoft = Color.FromArgb(254, 244, 226);
        public static readonly Color Success = Color.FromArgb(22, 158, 88);
        public static readonly Color SuccessSoft = Color.FromArgb(227, 246, 235);
        /// <summary>A pale blue wash for informational notices.</summary>
        public static readonly Color InfoSoft = Color.FromArgb(234, 241, 255);

        // --- Fonts (created once; Segoe UI, GDI+ falls back where it is missing) ------------

        private const string Face = "Segoe UI";
        private const string FaceSemibold = "Segoe UI Semibold";

        /// <summary>Running text.</summary>
        public static readonly Font FontBody = Make(Face, 9.75f, FontStyle.Regular);
        public static readonly Font FontBodyBold = Make(Face, 9.75f, FontStyle.Bold);
        /// <summary>
        /// Semibold comes from its own face name with the regular style. Asking Segoe UI for Bold
        /// gives the heavier weight.
        /// </summary>
        public static readonly Font FontBodySemibold = Make(FaceSemibold, 9.75f, FontStyle.Regular);
        /// <summary>Secondary lines, chips and small buttons.</summary>
        public static readonly Font FontSmall = Make(Face, 9f, FontStyle.Regular);
        public static readonly Font FontSmallBold = Make(Face, 9f, FontStyle.Bold);
        public static readonly Font FontSmallSemibold = Make(FaceSemibold, 9f, FontStyle.Regular);
        /// <summary>Hints, timestamps and footnotes.</summary>
        public static readonly Font FontCaption = Make(Face, 8.25f, FontStyle.Regular);
        /// <summary>Section headings inside cards.</summary>
        public static readonly Font FontHeading = Make(FaceSemibold, 10.5f, FontStyle.Regular);
        /// <summary>The title of a priced or featured card.</summary>
        public static readonly Font FontCardTitle = Make(FaceSemibold, 11.25f, FontStyle.Regular);
        /// <summary>Screen and dialog titles.</summary>
        public static readonly Font FontTitle = Make(FaceSemibold, 12f, FontStyle.Regular);
        /// <summary>The connection status line under the dial.</summary>
        public static readonly Font FontStatus = Make(FaceSemibold, 15.75f, FontStyle.Regular);
        /// <summary>Large numerals: days left, traffic, counters.</summary>
        public static readonly Font FontFigure = Make(FaceSemibold, 20f, FontStyle.Regular);
        /// <summary>Smaller numerals and names on the same face: tariff names, codes, dates.</summary>
        public static readonly Font FontFigureSmall = Make(FaceSemibold, 14f, FontStyle.Regular);
        /// <summary>The brand name at the top of the side navigation.</summary>
        public static readonly Font FontNavBrand = Make(Face, 13f, FontStyle.Bold);
        /// <summary>The brand name in the narrow side navigation.</summary>
        public static readonly Font FontNavBrandNarrow = Make(Face, 11f, FontStyle.Bold);
        /// <summary>The large brand wordmark.</summary>
        public static readonly Font FontWordmark = Make(Face, 18f, FontStyle.Bold);

        /// <summary>
        /// The fonts are static and built once for the whole process. Callers share them and must
        /// not dispose them.
        /// </summary>
        private static Font Make(string face, float points, FontStyle style)
        {
            try
            {
                return new Font(face, points, style, GraphicsUnit.Point);
            }
            catch (ArgumentException)
            {
                // The face (or its style) is not installed: the default UI face in the same size.
                return new Font(SystemFonts.DefaultFont.FontFamily, points, style, GraphicsUnit.Point);
            }
        }

        // --- Colour arithmetic ---------------------------------------------------------------

        /// <summary>
        /// <paramref name="from"/> moved the given share (0..1) towards <paramref name="to"/>,
        /// alpha included.
        /// </summary>
        public static Color Mix(Color from, Color to, double amount)
        {
            // NaN fails both range checks below, so it has to be caught first. Otherwise it would
            // reach Channel and the rounding there.
            if (double.IsNaN(amount)) amount = 0;
            if (amount < 0) amount = 0;
            if (amount > 1) amount = 1;
            return Color.FromArgb(
                Channel(from.A, to.A, amount),
                Channel(from.R, to.R, amount),
                Channel(from.G, to.G, amount),
                Channel(from.B, to.B, amount));
        }

        private static int Channel(int from, int to, double amount)
        {
            // Example: a channel going from 0 towards 255 with amount 0.6 gives Math.Round(153.0)
            // = 153.
            int value = (int)Math.Round(from + (to - from) * amount);
            return value < 0 ? 0 : (value > 255 ? 255 : value);
        }

        /// <summary>The colour with the given opacity (0..255).</summary>
        public static Color Alpha(Color color, int alpha)
        {
            // The given alpha replaces the colour's own alpha; it is not multiplied with it.
            if (alpha < 0) alpha = 0;
            if (alpha > 255) alpha = 255;
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        /// <summary>The colour moved the given share (0..1) towards black.</summary>
        public static Color Darken(Color color, double amount)
        {
            // The target black keeps the source alpha, so Darken changes only the colour channels,
            // never the opacity. Lighten works the same way.
            return Mix(color, Color.FromArgb(color.A, 0, 0, 0), amount);
        }

        /// <summary>The colour moved the given share (0..1) towards white.</summary>
        public static Color Lighten(Color color, double amount)
        {
            return Mix(color, Color.FromArgb(color.A, 255, 255, 255), amount);
        }

        // --- Drawing ------------------------------------------------------------------------

        /// <summary>Antialiased shapes and smooth text for custom painting.</summary>
        public static void PrepareGraphics(Graphics g)
        {
            if (g == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        }

        /// <summary>
        /// A rectangle with rounded corners; the radius is clipped to half the shorter side,
        /// and a radius of zero gives square corners.
        /// </summary>
        public static GraphicsPath RoundedRect(RectangleF rect, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // An empty or negative rectangle gives an empty path. The caller still owns it and
            // disposes it.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return path;
            }
            // Example: a 100×20 rectangle asked for radius 15 gets 10, which gives fully round
            // ends. A negative radius counts as 0.
            float r = Math.Min(Math.Max(0f, radius), Math.Min(rect.Width, rect.Height) / 2f);
            // Radii below 0.01 would give degenerate arcs, so a plain rectangle is used instead.
            if (r < 0.01f)
            {
                path.AddRectangle(rect);
                return path;
            }
            float d = r * 2f;
            // The corners are added clockwise from the top-left. CloseFigure and the implicit
            // joins supply the straight edges between the arcs.
            path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
            path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>Fills a rounded rectangle with one colour.</summary>
        public static void FillRounded(Graphics g, RectangleF rect, float radius, Color color)
        {
            // A fully transparent colour is skipped without building a path or brush.
            if (g == null || rect.Width <= 0 || rect.Height <= 0 || color.A == 0) return;
            using (GraphicsPath path = RoundedRect(rect, radius))
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.FillPath(brush, path);
            }
        }

        /// <summary>Fills a rounded rectangle with a linear gradient at the given angle (degrees).</summary>
        public static void FillRoundedGradient(Graphics g, RectangleF rect, float radius, Color from, Color to, float angle)
        {
            if (g == null || rect.Width <= 0 || rect.Height <= 0) return;
            // The brush rectangle is grown by a pixel so its edge colour does not wrap around.
            RectangleF span = RectangleF.Inflate(rect, 1f, 1f);
            using (GraphicsPath path = RoundedRect(rect, radius))
            using (LinearGradientBrush brush = new LinearGradientBrush(span, from, to, angle))
            {
                g.FillPath(brush, path);
            }
        }

        /// <summary>
        /// Outlines a rounded rectangle with a line of the given width, kept inside the rectangle
        /// so a border and the fill of the same rectangle share one edge.
        /// </summary>
        public static void StrokeRounded(Graphics g, RectangleF rect, float radius, Color color, float width)
        {
            if (g == null || color.A == 0) return;
            // A zero or negative width is drawn as a 1px line instead of being skipped.
            if (width <= 0) width = 1f;
            // The pen is centred on the path, so the rectangle is inset by half the width and the
            // radius shrinks by the same amount. Example: width 2 and radius 8 give an inset of 1
            // and radius 7, a curve concentric with a fill of radius 8.
            float inset = width / 2f;
            RectangleF r = RectangleF.Inflate(rect, -inset, -inset);
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath path = RoundedRect(r, Math.Max(0f, radius - inset)))
            using (Pen pen = new Pen(color, width))
            {
                pen.LineJoin = LineJoin.Round;
                g.DrawPath(pen, path);
            }
        }

        private const TextFormatFlags PillText = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.Left
            | TextFormatFlags.EndEllipsis;

        /// <summary>
        /// The size of a pill that carries the text on one line: the given height, the text
        /// width plus <paramref name="padX"/> on each side, and room for a leading status dot.
        /// </summary>
        public static Size PillSize(string text, Font font, int height, int padX, bool dot)
        {
            // With no text or no font only the padding counts. The final Math.Max makes an empty
            // pill at least a circle of the given height.
            int textWidth = string.IsNullOrEmpty(text) || font == null ? 0
                : TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), PillText).Width;
            int width = textWidth + Math.Max(0, padX) * 2;
            if (dot)
            {
                // Example: height 24 gives a dot of Math.Round(6.24) = 6 plus a gap of 6, so 12px
                // before the text.
                width += DotSize(height) + DotGap(height);
            }
            return new Size(Math.Max(width, height), height);
        }

        /// <summary>
        /// A fully rounded pill: the fill, an optional leading dot in the ink colour, and the
        /// text centred on one line.
        /// </summary>
        public static void DrawPill(Graphics g, Rectangle rect, string text, Font font, Color fill, Color ink, bool dot)
        {
            if (g == null || rect.Width <= 0 || rect.Height <= 0) return;
            FillRounded(g, rect, rect.Height / 2f, fill);
            string label = text ?? string.Empty;
            int textWidth = label.Length == 0 || font == null ? 0
                : TextRenderer.MeasureText(g, label, font, new Size(int.MaxValue, int.MaxValue), PillText).Width;
            int dotSize = dot ? DotSize(rect.Height) : 0;
            // The gap is added only when text follows the dot, so a dot-only pill centres just the
            // dot.
            int dotGap = dot && textWidth > 0 ? DotGap(rect.Height) : 0;
            // The caller sized the pill for its text; only a hairline is kept clear at the ends.
            int room = Math.Max(0, rect.Width - 4);
            // The dot and text are centred as one group and kept 2px clear of each end. When the
            // rect is too narrow, the text room shrinks and the text is cut with an ellipsis.
            int group = Math.Min(room, dotSize + dotGap + textWidth);
            int left = rect.X + (rect.Width - group) / 2;
            if (dot)
            {
                float top = rect.Y + (rect.Height - dotSize) / 2f;
                using (SolidBrush brush = new SolidBrush(ink))
                {
                    g.FillEllipse(brush, left, top, dotSize, dotSize);
                }
                left += dotSize + dotGap;
            }
            int textRoom = group - dotSize - dotGap;
            if (textWidth > 0 && textRoom > 0)
            {
                TextRenderer.DrawText(g, label, font, new Rectangle(left, rect.Y, textRoom + 1, rect.Height), ink, PillText);
            }
        }

        private static int DotSize(int height)
        {
            // The dot is never smaller than 4px and the gap never smaller than 3px, so short pills
            // still show a visible dot.
            return Math.Max(4, (int)Math.Round(height * 0.26));
        }

        private static int DotGap(int height)
        {
            return Math.Max(3, (int)Math.Round(height * 0.25));
        }

        /// <summary>
        /// The Cydatra mark: a rounded square in the accent gradient holding a white open ring
        /// (a "C" closed off by a dot), drawn to fit the given square.
        /// </summary>
        public static void DrawLogoMark(Graphics g, RectangleF rect)
        {
            if (g == null || rect.Width <= 0 || rect.Height <= 0) return;
            float side = Math.Min(rect.Width, rect.Height);
            RectangleF box = new RectangleF(rect.X + (rect.Width - side) / 2f, rect.Y + (rect.Height - side) / 2f, side, side);
            // The gradient runs at 45°, from the accent at the top-left to violet at the
            // bottom-right.
            FillRoundedGradient(g, box, side * 0.28f, Accent, HeroGradientTo, 45f);

            float stroke = Math.Max(1.5f, side * 0.12f);
            float ring = side * 0.46f;
            RectangleF arc = new RectangleF(box.X + (side - ring) / 2f, box.Y + (side - ring) / 2f, ring, ring);
            using (Pen pen = new Pen(Color.White, stroke))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // Starting at 45° and sweeping 270° clockwise leaves the right quarter of the ring
                // open.
                g.DrawArc(pen, arc, 45f, 270f);
            }
            float dot = stroke * 1.05f;
            // The dot sits 0.42 of the ring's width right of centre, inside that opening, just
            // short of the arc's radius.
            float cx = arc.X + arc.Width / 2f + ring * 0.42f;
            float cy = arc.Y + arc.Height / 2f;
            using (SolidBrush brush = new SolidBrush(Color.White))
            {
                g.FillEllipse(brush, cx - dot / 2f, cy - dot / 2f, dot, dot);
            }
        }
    }
}
