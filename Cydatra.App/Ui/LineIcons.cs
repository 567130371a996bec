/*
 * Draws named line icons with GDI+ from short text specs instead of image files. Draw asks ShapeOf
 * for the glyph's Shape. On first use, ShapeOf passes the glyph's spec string from Spec to Build
 * and caches the result under a lock. Build splits the spec on '|' and sends each part to its own
 * circle, rounded-rectangle, dot or cog code, or to the nested SvgPath reader, which walks SVG
 * path data one character at a time. Outlines collect in one stroke path and dots in one fill
 * path; Draw clones both, scales them from the 24-unit grid into the target square, then strokes
 * and fills them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Line icons stroked with GDI+: each glyph is a small geometric drawing on a 24-unit
    /// square (round caps and joins, a two-unit line), scaled into the caller's rectangle.
    /// No image files.
    /// </summary>
    internal static class LineIcons
    {
        /// <summary>
        /// Each member is a key into Spec. CircleCheck and Confirmed share one drawing, as do Copy
        /// and CopyIcon, and PhoneMobile and Smartphone. Each member still gets its own cache entry
        /// and its own built paths.
        /// </summary>
        public enum Glyph
        {
            Android,
            Apple,
            ArrowDownUp,
            ArrowUpRight,
            BadgePercent,
            BellOff,
            CalendarClock,
            CalendarPlus,
            Check,
            ChevronRight,
            CircleAlert,
            CircleCheck,
            CircleSlash,
            CircleUser,
            Clock,
            CloudOff,
            /// <summary>A confirmed outcome: a tick in a circle.</summary>
            Confirmed,
            Copy,
            /// <summary>The copy action beside a code: the same two sheets as <see cref="Copy"/>.</summary>
            CopyIcon,
            Download,
            Gauge,
            Gem,
            Gift,
            Globe,
            History,
            Info,
            Landmark,
            Laptop,
            Link,
            Lock,
            LogIn,
            Mail,
            Megaphone,
            MessageCircle,
            MonitorSmartphone,
            /// <summary>An outcome still awaited: an hourglass.</summary>
            Pending,
            PhoneMobile,
            Power,
            Puzzle,
            Refresh,
            Route,
            Send,
            Settings,
            ShieldCheck,
            Smartphone,
            Tag,
            Ticket,
            TriangleAlert,
            Tv,
            UserPlus,
            UserRound,
            UsersRound,
            Wallet,
            X,
        }

        /// <summary>
        /// Every spec coordinate lies on this square. Draw divides the target side by it to get the
        /// scale factor.
        /// </summary>
        private const float Grid = 24f;
        /// <summary>
        /// The line width is in grid units, so it grows and shrinks with the icon. Draw never lets
        /// the scaled pen drop below one device unit.
        /// </summary>
        private const float LineWidth = 1.9f;

        /// <summary>
        /// Guards Cache so that two threads drawing the same glyph for the first time cannot build
        /// it twice or corrupt the dictionary.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds the built shapes by glyph for as long as the process runs. The entries are shared
        /// by all Draw calls and are never changed after they are stored.
        /// </summary>
        private static readonly Dictionary<Glyph, Shape> Cache = new Dictionary<Glyph, Shape>();

        /// <summary>
        /// Draws the glyph centred in the rectangle (in its largest square), stroked in the colour.
        /// </summary>
        public static void Draw(Graphics g, Glyph glyph, RectangleF rect, Color color)
        {
            // Returns before any lookup or drawing when there is no surface, the rectangle has no
            // area, or the colour is fully transparent, since nothing would be visible.
            if (g == null || rect.Width <= 0 || rect.Height <= 0 || color.A == 0) return;
            // Uses the largest square that fits, so icons keep their proportions. For example, a
            // 40×30 rectangle at (10,20) gives side 30, scale 1.25 and origin (15,20): the 10
            // spare units of width are split evenly on both sides.
            float side = Math.Min(rect.Width, rect.Height);
            float scale = side / Grid;
            float x = rect.X + (rect.Width - side) / 2f;
            float y = rect.Y + (rect.Height - side) / 2f;

            // Gets the cached Shape, building it on first use. This call can throw if the glyph's
            // spec holds a bad number.
            Shape shape = ShapeOf(glyph);
            // Saves the caller's smoothing mode so that the finally block can restore it, even if
            // drawing throws.
            SmoothingMode smoothing = g.SmoothingMode;
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Maps grid units to device units: each point becomes (scale·x + x, scale·y + y),
                // using the square's origin worked out above.
                using (Matrix place = new Matrix(scale, 0f, 0f, scale, x, y))
                {
                    // Strokes are drawn before fills, so filled dots paint over any lines beneath
                    // them.
                    if (shape.Stroke.PointCount > 0)
                    {
                        // The cached path is cloned because Transform changes a path in place.
                        // Transforming the shared copy would rescale it for every later call.
                        using (GraphicsPath stroke = (GraphicsPath)shape.Stroke.Clone())
                        using (Pen pen = new Pen(color, Math.Max(1f, LineWidth * scale)))
                        {
                            stroke.Transform(place);
                            // Round caps and joins make open line ends and sharp corners draw as
                            // soft ends, matching the look of the spec data.
                            pen.StartCap = LineCap.Round;
                            pen.EndCap = LineCap.Round;
                            pen.LineJoin = LineJoin.Round;
                            g.DrawPath(pen, stroke);
                        }
                    }
                    // Fill holds only the 'D' dots. It is empty for glyphs that have none, and
                    // those glyphs skip the brush.
                    if (shape.Fill.PointCount > 0)
                    {
                        using (GraphicsPath fill = (GraphicsPath)shape.Fill.Clone())
                        using (SolidBrush brush = new SolidBrush(color))
                        {
                            fill.Transform(place);
                            g.FillPath(brush, fill);
                        }
                    }
                }
            }
            finally
            {
                g.SmoothingMode = smoothing;
            }
        }

        /// <summary>
        /// Returns the glyph's Shape, building and storing it on first use. The build happens
        /// inside the lock, so a slow or throwing build blocks other callers until it finishes. A
        /// spec that fails to build is not cached, so the next call tries again.
        /// </summary>
        private static Shape ShapeOf(Glyph glyph)
        {
            lock (Sync)
            {
                Shape shape;
                if (!Cache.TryGetValue(glyph, out shape))
                {
                    shape = Build(Spec(glyph));
                    Cache[glyph] = shape;
                }
                return shape;
            }
        }

        /// <summary>
        /// The drawing of each glyph on the 24-unit square, as parts separated by '|':
        /// SVG path data, or "O cx cy r" (a circle), "R x y w h r" (a rounded rectangle),
        /// "D cx cy r" (a filled dot), "G cx cy r teeth" (a cog wheel).
        /// </summary>
        private static string Spec(Glyph glyph)
        {
            // Every Glyph member has a case. The default circle is only reached by values cast
            // from numbers outside the enum.
            switch (glyph)
            {
                case Glyph.Android:
                    // Shows both part kinds together: SVG path data for the head and antennae, and
                    // two 'D' parts for the filled eyes.
                    return "M4 17a8 8 0 0 1 16 0Z|M8 10.1 6.5 7.5|M16 10.1 17.5 7.5|D9 13.6 1.1|D15 13.6 1.1";
                case Glyph.Apple:
                    return "M12 7.2c-1.5-1-3-1.2-4.5-.8C5 7.2 3.8 9.8 4.2 13c.5 3.8 2.8 7.2 5 7.2 1 0 1.6-.5 2.8-.5s1.8.5 2.8.5"
                        + "c2.2 0 4.5-3.4 5-7.2.4-3.2-.8-5.8-3.3-6.6-1.5-.4-3-.2-4.5.8Z|M12 7.2c0-2 1.2-3.6 3.2-4.2";
                case Glyph.ArrowDownUp:
                    // After a moveto, bare coordinate pairs count as lines. "m3 16 4 4 4-4" moves
                    // to (3,16), then draws a line to (7,20) and another to (11,16).
                    return "m3 16 4 4 4-4|M7 20V4|m21 8-4-4-4 4|M17 4v16";
                case Glyph.ArrowUpRight:
                    return "M7 7h10v10|M7 17 17 7";
                case Glyph.BadgePercent:
                    return "M3.85 8.62a4 4 0 0 1 4.78-4.77 4 4 0 0 1 6.74 0 4 4 0 0 1 4.78 4.78 4 4 0 0 1 0 6.74"
                        + " 4 4 0 0 1-4.77 4.78 4 4 0 0 1-6.75 0 4 4 0 0 1-4.78-4.77 4 4 0 0 1 0-6.76Z"
                        + "|m15 9-6 6|D9 9 1.1|D15 15 1.1";
                case Glyph.BellOff:
                    return "M10.27 21a2 2 0 0 0 3.46 0|M17 17H4a1 1 0 0 1-.74-1.67C4.59 13.96 6 12.5 6 8a6 6 0 0 1 .26-1.74"
                        + "|M8.67 3.01A6 6 0 0 1 18 8c0 2.69.77 4.65 1.71 6.05|m2 2 20 20";
                case Glyph.CalendarClock:
                    return "M21 7.5V6a2 2 0 0 0-2-2H5a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h3.5|M16 2v4|M8 2v4|M3 10h5"
                        + "|M17.5 17.5 16 16.3V14|O16 16 6";
                case Glyph.CalendarPlus:
                    return "M8 2v4|M16 2v4|M21 13V6a2 2 0 0 0-2-2H5a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h8|M3 10h18|M16 19h6|M19 16v6";
                case Glyph.Check:
                    return "M20 6 9 17l-5-5";
                case Glyph.ChevronRight:
                    return "m9 18 6-6-6-6";
                case Glyph.CircleAlert:
                    return "O12 12 10|M12 8v4|D12 16 1.1";
                case Glyph.CircleCheck:
                case Glyph.Confirmed:
                    return "O12 12 10|m9 12 2 2 4-4";
                case Glyph.CircleSlash:
                    return "O12 12 10|M9 15 15 9";
                case Glyph.CircleUser:
                    return "O12 12 10|O12 10 3|M7 20.66V19a2 2 0 0 1 2-2h6a2 2 0 0 1 2 2v1.66";
                case Glyph.Clock:
                    return "O12 12 10|M12 6v6l4 2";
                case Glyph.CloudOff:
                    return "m2 2 20 20|M5.78 5.78A7 7 0 0 0 9 19h8.5a4.5 4.5 0 0 0 1.31-.19"
                        + "|M21.53 16.5A4.5 4.5 0 0 0 17.5 10h-1.79A7 7 0 0 0 10 5.07";
                case Glyph.Copy:
                case Glyph.CopyIcon:
                    return "R8 8 14 14 2|M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2";
                case Glyph.Download:
                    return "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4|m7 10 5 5 5-5|M12 15V3";
                case Glyph.Gauge:
                    // The arc flags "1 1" pick the large, positive-sweep arc. From (3.34,19) to
                    // (20.66,19) on radius 10, this gives the open dial above the needle.
                    return "m12 14 4-4|M3.34 19a10 10 0 1 1 17.32 0";
                case Glyph.Gem:
                    return "M6 3h12l4 6-10 13L2 9Z|M11 3 8 9l4 13 4-13-3-6|M2 9h20";
                case Glyph.Gift:
                    return "R3 8 18 4 1|M12 8v13|M19 12v7a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2v-7"
                        + "|M7.5 8a2.5 2.5 0 0 1 0-5A4.8 8 0 0 1 12 8a4.8 8 0 0 1 4.5-5 2.5 2.5 0 0 1 0 5";
                case Glyph.Globe:
                    return "O12 12 10|M12 2a14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0-20|M2 12h20";
                case Glyph.History:
                    return "M3 12a9 9 0 1 0 9-9 9.75 9.75 0 0 0-6.74 2.74L3 8|M3 3v5h5|M12 7v5l4 2";
                case Glyph.Info:
                    return "O12 12 10|M12 16v-4|D12 8 1.1";
                case Glyph.Landmark:
                    return "M3 22h18|M6 18v-7|M10 18v-7|M14 18v-7|M18 18v-7|M12 2l8 5H4Z";
                case Glyph.Laptop:
                    return "M20 16V7a2 2 0 0 0-2-2H6a2 2 0 0 0-2 2v9m16 0H4m16 0 1.28 2.55a1 1 0 0 1-.9 1.45H3.62"
                        + "a1 1 0 0 1-.9-1.45L4 16";
                case Glyph.Link:
                    return "M10 13a5 5 0 0 0 7.54.54l3-3a5 5 0 0 0-7.07-7.07l-1.72 1.71"
                        + "|M14 11a5 5 0 0 0-7.54-.54l-3 3a5 5 0 0 0 7.07 7.07l1.71-1.71";
                case Glyph.Lock:
                    return "R3 11 18 11 2|M7 11V7a5 5 0 0 1 10 0v4";
                case Glyph.LogIn:
                    return "M15 3h4a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2h-4|m10 17 5-5-5-5|M15 12H3";
                case Glyph.Mail:
                    return "R2 4 20 16 2|m22 7-8.97 5.7a1.94 1.94 0 0 1-2.06 0L2 7";
                case Glyph.Megaphone:
                    return "m3 11 18-5v12L3 14v-3z|M11.6 16.8a3 3 0 1 1-5.8-1.6";
                case Glyph.MessageCircle:
                    return "M7.9 20A9 9 0 1 0 4 16.1L2 22Z";
                case Glyph.MonitorSmartphone:
                    return "M18 8V6a2 2 0 0 0-2-2H4a2 2 0 0 0-2 2v7a2 2 0 0 0 2 2h8|M10 19v-3.96|M7 19h5|R16 12 6 10 2";
                case Glyph.Pending:
                    return "M5 22h14|M5 2h14|M17 22v-4.17a2 2 0 0 0-.59-1.41L12 12l-4.41 4.41A2 2 0 0 0 7 17.83V22"
                        + "|M7 2v4.17a2 2 0 0 0 .59 1.41L12 12l4.41-4.41A2 2 0 0 0 17 6.17V2";
                case Glyph.PhoneMobile:
                case Glyph.Smartphone:
                    return "R5 2 14 20 2|D12 18 1.1";
                case Glyph.Power:
                    return "M12 2v10|M18.4 6.6a9 9 0 1 1-12.77.04";
                case Glyph.Puzzle:
                    return "M4 6h5a2 2 0 1 1 4 0h5v5a2 2 0 1 1 0 4v5H4v-5a2 2 0 1 0 0-4Z";
                case Glyph.Refresh:
                    return "M3 12a9 9 0 0 1 9-9 9.75 9.75 0 0 1 6.74 2.74L21 8|M21 3v5h-5"
                        + "|M21 12a9 9 0 0 1-9 9 9.75 9.75 0 0 1-6.74-2.74L3 16|M8 16H3v5";
                case Glyph.Route:
                    return "O6 19 3|M9 19h8.5a3.5 3.5 0 0 0 0-7h-11a3.5 3.5 0 0 1 0-7H15|O18 5 3";
                case Glyph.Send:
                    return "m22 2-7 20-4-9-9-4Z|M22 2 11 13";
                case Glyph.Settings:
                    // A cog with 8 teeth on a 10-unit outer radius, around a 3-unit hub circle.
                    return "G12 12 10 8|O12 12 3";
                case Glyph.ShieldCheck:
                    return "M20 13c0 5-3.5 7.5-7.66 8.95a1 1 0 0 1-.67-.01C7.5 20.5 4 18 4 13V6a1 1 0 0 1 1-1"
                        + "c2 0 4.5-1.2 6.24-2.72a1.17 1.17 0 0 1 1.52 0C14.51 3.81 17 5 19 5a1 1 0 0 1 1 1z|m9 12 2 2 4-4";
                case Glyph.Tag:
                    return "M12.59 2.59A2 2 0 0 0 11.17 2H4a2 2 0 0 0-2 2v7.17a2 2 0 0 0 .59 1.41l8.7 8.7"
                        + "a2.43 2.43 0 0 0 3.42 0l6.58-6.58a2.43 2.43 0 0 0 0-3.42z|D7.5 7.5 1.3";
                case Glyph.Ticket:
                    return "M2 9a3 3 0 0 1 0 6v2a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2v-2a3 3 0 0 1 0-6V7a2 2 0 0 0-2-2H4"
                        + "a2 2 0 0 0-2 2Z|M13 5v2|M13 17v2|M13 11v2";
                case Glyph.TriangleAlert:
                    return "m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3|M12 9v4|D12 17 1.1";
                case Glyph.Tv:
                    return "R2 7 20 15 2|m17 2-5 5-5-5";
                case Glyph.UserPlus:
                    return "M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2|O9 7 4|M19 8v6|M22 11h-6";
                case Glyph.UserRound:
                    return "O12 8 5|M20 21a8 8 0 0 0-16 0";
                case Glyph.UsersRound:
                    return "M18 21a8 8 0 0 0-16 0|O10 8 5|M22 20c0-3.37-2-6.5-4-8a5 5 0 0 0-.45-8.3";
                case Glyph.Wallet:
                    return "M19 7V4a1 1 0 0 0-1-1H5a2 2 0 0 0 0 4h15a1 1 0 0 1 1 1v4h-3a2 2 0 0 0 0 4h3a1 1 0 0 0 1-1v-2"
                        + "a1 1 0 0 0-1-1|M3 5v14a2 2 0 0 0 2 2h15a1 1 0 0 0 1-1v-4";
                case Glyph.X:
                    return "M18 6 6 18|m6 6 12 12";
                // The fallback drawing is a single ring, so a value outside the enum still draws
                // something.
                default:
                    return "O12 12 10";
            }
        }

        /// <summary>
        /// Keeps a glyph's geometry in grid units. Stroke receives the outlines drawn with the pen,
        /// and Fill receives the dots painted with the brush. Both paths live in Cache and are only
        /// cloned, never changed, after Build returns.
        /// </summary>
        private sealed class Shape
        {
            public readonly GraphicsPath Stroke = new GraphicsPath();
            public readonly GraphicsPath Fill = new GraphicsPath();
        }

        /// <summary>
        /// Turns one spec into a Shape, one part at a time. A part counts as a primitive only when
        /// its first character is O, R, D or G; anything else is read as SVG path data. Each
        /// primitive needs enough numbers: three for O and D, five for R and four for G. Fewer
        /// numbers throw on the array index.
        /// </summary>
        private static Shape Build(string spec)
        {
            Shape shape = new Shape();
            foreach (string raw in spec.Split('|'))
            {
                string part = raw.Trim();
                // Skips empty parts, such as the one left by a doubled or trailing '|'.
                if (part.Length == 0) continue;
                char kind = part[0];
                if (kind == 'O' || kind == 'R' || kind == 'D' || kind == 'G')
                {
                    float[] n = Numbers(part.Substring(1));
                    switch (kind)
                    {
                        case 'O':
                            // Opens a new figure so the circle is kept apart from whatever open
                            // figure came before it in the stroke path.
                            shape.Stroke.StartFigure();
                            shape.Stroke.AddEllipse(n[0] - n[2], n[1] - n[2], n[2] * 2f, n[2] * 2f);
                            break;
                        case 'R':
                            // The rounded box is built separately, copied into the stroke path,
                            // and disposed. Passing false means its figure is not connected to the
                            // previous one.
                            using (GraphicsPath box = Brand.RoundedRect(new RectangleF(n[0], n[1], n[2], n[3]), n[4]))
                            {
                                shape.Stroke.AddPath(box, false);
                            }
                            break;
                        case 'D':
                            // Dots go into Fill, not Stroke, so they come out as solid discs in
                            // the line colour.
                            shape.Fill.AddEllipse(n[0] - n[2], n[1] - n[2], n[2] * 2f, n[2] * 2f);
                            break;
                        default:
                            // The tooth count is cut to an integer, so "8.7" would mean 8 teeth.
                            AddCog(shape.Stroke, n[0], n[1], n[2], (int)n[3]);
                            break;
                    }
                }
                else
                {
                    new SvgPath(part, shape.Stroke).Run();
                }
            }
            return shape;
        }

        /// <summary>
        /// Splits on spaces and commas and parses each token with the invariant culture, so '.' is
        /// always the decimal point whatever the machine's locale. Unlike SvgPath, a bad token
        /// throws here instead of reading as zero.
        /// </summary>
        private static float[] Numbers(string text)
        {
            string[] parts = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            float[] values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                values[i] = float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return values;
        }

        /// <summary>A cog wheel outline: square-ish teeth on a ring of the given outer radius.</summary>
        private static void AddCog(GraphicsPath path, float cx, float cy, float outer, int teeth)
        {
            // The teeth rise from a ring at 76% of the outer radius. For Settings this is 7.6
            // inside 10, with step 45° for 8 teeth.
            float inner = outer * 0.76f;
            float step = 360f / teeth;
            List<PointF> points = new List<PointF>();
            for (int i = 0; i < teeth; i++)
            {
                // Each tooth adds five points around its centre angle a: inner at a−15.3°, outer
                // at a−8.1° and a+8.1°, inner at a+15.3°, then a valley point at radius 7.524 at
                // a+22.5°. Eight teeth give a 40-point closed polygon.
                float a = i * step;
                points.Add(Polar(cx, cy, inner, a - step * 0.34f));
                points.Add(Polar(cx, cy, outer, a - step * 0.18f));
                points.Add(Polar(cx, cy, outer, a + step * 0.18f));
                points.Add(Polar(cx, cy, inner, a + step * 0.34f));
                points.Add(Polar(cx, cy, inner * 0.99f, a + step * 0.5f));
            }
            path.StartFigure();
            path.AddPolygon(points.ToArray());
        }

        /// <summary>
        /// Angle 0 points straight up, and angles grow clockwise on screen because y runs downward.
        /// Polar(12,12,10,0) gives (12,2), and an angle of 90 gives (22,12).
        /// </summary>
        private static PointF Polar(float cx, float cy, float r, float degrees)
        {
            double a = (degrees - 90.0) * Math.PI / 180.0;
            return new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
        }

        /// <summary>
        /// Reads SVG path data (M L H V C S Q T A Z, absolute and relative) into a GraphicsPath;
        /// quadratic curves and elliptical arcs become cubic Béziers.
        /// </summary>
        private sealed class SvgPath
        {
            /// <summary>
            /// The path data being read. _at is the read cursor into it.
            /// </summary>
            private readonly string _d;
            private readonly GraphicsPath _path;
            private int _at;
            /// <summary>
            /// The pen position. Relative coordinates and every new segment start here.
            /// </summary>
            private PointF _current;
            /// <summary>
            /// The first point of the current figure, where 'Z' sends the pen back.
            /// </summary>
            private PointF _start;
            /// <summary>
            /// The last control point of a curve: c2 for cubics, q for quadratics. S and T mirror
            /// it around the current point.
            /// </summary>
            private PointF _lastControl;
            /// <summary>
            /// The uppercase letter of the last segment read. S and T check it to decide whether to
            /// mirror the control point.
            /// </summary>
            private char _lastCommand;

            public SvgPath(string d, GraphicsPath path)
            {
                _d = d;
                _path = path;
            }

            /// <summary>
            /// Reads segments until the data ends. A letter sets the current command. Without a new
            /// letter, the old command repeats for the next group of numbers. Numbers before any
            /// letter, or after a 'Z', end the loop instead.
            /// </summary>
            public void Run()
            {
                char command = ' ';
                while (true)
                {
                    SkipSeparators();
                    if (_at >= _d.Length) break;
                    char c = _d[_at];
                    if (char.IsLetter(c))
                    {
                        command = c;
                        _at++;
                    }
                    else if (command == ' ')
                    {
                        break;
                    }
                    Step(command);
                    // Coordinates that follow a moveto without a new letter are lines.
                    if (command == 'M') command = 'L';
                    else if (command == 'm') command = 'l';
                    // Clears the command after a close, so leftover numbers stop the loop instead
                    // of closing the figure again.
                    if (command == 'Z' || command == 'z') command = ' ';
                }
            }

            private void Step(char command)
            {
                // Relative offsets are taken once, from the pen position at the start of the
                // segment. For 'c', all three points are measured from that same start, as SVG
                // requires.
                bool relative = char.IsLower(command);
                float ox = relative ? _current.X : 0f;
                float oy = relative ? _current.Y : 0f;
                switch (char.ToUpperInvariant(command))
                {
                    case 'M':
                    {
                        PointF p = new PointF(ox + Number(), oy + Number());
                        // Starts a new figure so the next segments are not joined to the previous
                        // subpath.
                        _path.StartFigure();
                        _current = p;
                        _start = p;
                        break;
                    }
                    case 'L':
                        LineTo(new PointF(ox + Number(), oy + Number()));
                        break;
                    case 'H':
                        // Horizontal and vertical lines read only one number. The other coordinate
                        // is kept from the current point.
                        LineTo(new PointF(ox + Number(), _current.Y));
                        break;
                    case 'V':
                        LineTo(new PointF(_current.X, oy + Number()));
                        break;
                    case 'C':
                    {
                        PointF c1 = new PointF(ox + Number(), oy + Number());
                        PointF c2 = new PointF(ox + Number(), oy + Number());
                        PointF end = new PointF(ox + Number(), oy + Number());
                        CurveTo(c1, c2, end);
                        break;
                    }
                    case 'S':
                    {
                        // The first control point mirrors the previous curve's second control
                        // point only when that segment was C or S. After any other command it
                        // falls back to the current point.
                        PointF c1 = IsCubic(_lastCommand) ? Reflect(_lastControl) : _current;
                        PointF c2 = new PointF(ox + Number(), oy + Number());
                        PointF end = new PointF(ox + Number(), oy + Number());
                        CurveTo(c1, c2, end);
                        break;
                    }
                    case 'Q':
                    {
                        PointF q = new PointF(ox + Number(), oy + Number());
                        PointF end = new PointF(ox + Number(), oy + Number());
                        QuadTo(q, end);
                        break;
                    }
                    case 'T':
                    {
                        PointF q = IsQuadratic(_lastCommand) ? Reflect(_lastControl) : _current;
                        PointF end = new PointF(ox + Number(), oy + Number());
                        QuadTo(q, end);
                        break;
                    }
                    case 'A':
                    {
                        float rx = Number();
                        float ry = Number();
                        float rotation = Number();
                        // Each flag is a single '0' or '1' character, so packed forms such as "0
                        // 01" or "0 0 1-4.77" read correctly.
                        bool large = Flag();
                        bool sweep = Flag();
                        PointF end = new PointF(ox + Number(), oy + Number());
                        ArcTo(rx, ry, rotation, large, sweep, end);
                        break;
                    }
                    case 'Z':
                        _path.CloseFigure();
                        _current = _start;
                        break;
                    default:
                        // An unknown command ends the part.
                        _at = _d.Length;
                        break;
                }
                // The letter is stored in uppercase so later checks treat relative and absolute
                // forms alike. M, L, Z and A are stored too, so an S or T that follows them does
                // not mirror an older control point.
                _lastCommand = char.ToUpperInvariant(command);
            }

            private static bool IsCubic(char c)
            {
                return c == 'C' || c == 'S';
            }

            private static bool IsQuadratic(char c)
            {
                return c == 'Q' || c == 'T';
            }

            private PointF Reflect(PointF control)
            {
                // Reflects a control point through the current point: with the current point at
                // (5,5) and a control at (4,3), the result is (6,7).
                return new PointF(2f * _current.X - control.X, 2f * _current.Y - control.Y);
            }

            private void LineTo(PointF p)
            {
                // Each line runs from the stored pen position, so consecutive lines share
                // endpoints and chain into one figure.
                _path.AddLine(_current, p);
                _current = p;
            }

            private void CurveTo(PointF c1, PointF c2, PointF end)
            {
                _path.AddBezier(_current, c1, c2, end);
                _lastControl = c2;
                _current = end;
            }

            private void QuadTo(PointF q, PointF end)
            {
                // Converts a quadratic curve to a cubic with the same shape: each cubic control
                // point lies two thirds of the way from an end toward q. For a start at (0,0), q
                // at (3,3) and an end at (6,0), this gives controls (2,2) and (4,2).
                PointF c1 = new PointF(_current.X + 2f / 3f * (q.X - _current.X), _current.Y + 2f / 3f * (q.Y - _current.Y));
                PointF c2 = new PointF(end.X + 2f / 3f * (q.X - end.X), end.Y + 2f / 3f * (q.Y - end.Y));
                _path.AddBezier(_current, c1, c2, end);
                // Stores q itself, not the cubic controls, so that a following T mirrors the true
                // quadratic control point.
                _lastControl = q;
                _current = end;
            }

            /// <summary>The SVG endpoint arc, converted to its centre form and then to Béziers.</summary>
            private void ArcTo(float rxIn, float ryIn, float rotation, bool large, bool sweep, PointF end)
            {
                PointF start = _current;
                double rx = Math.Abs(rxIn);
                double ry = Math.Abs(ryIn);
                // An arc whose end equals its start draws nothing and leaves the pen where it is.
                if ((start.X == end.X && start.Y == end.Y))
                {
                    return;
                }
                // Radii this close to zero turn the arc into a straight line to the end point.
                if (rx < 1e-6 || ry < 1e-6)
                {
                    LineTo(end);
                    return;
                }
                double phi = rotation * Math.PI / 180.0;
                double cos = Math.Cos(phi);
                double sin = Math.Sin(phi);
                double dx = (start.X - end.X) / 2.0;
                double dy = (start.Y - end.Y) / 2.0;
                // Moves half the chord into the ellipse's unrotated frame, centred on the chord's
                // midpoint.
                double x1 = cos * dx + sin * dy;
                double y1 = -sin * dx + cos * dy;
                double lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
                // A lambda above 1 means the radii are too small to reach the end point, so both
                // are scaled up by the square root of lambda. For example, radius 4 with a 10-unit
                // chord gives lambda 1.5625, and the radius grows by 1.25 to 5.
                if (lambda > 1)
                {
                    double grow = Math.Sqrt(lambda);
                    rx *= grow;
                    ry *= grow;
                }
                double num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
                double den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
                // Clamping at zero absorbs rounding when the radii just reach. In the 5-unit,
                // 10-unit chord case the numerator is exactly 0, so the centre falls on the
                // chord's midpoint.
                double coef = den <= 0 ? 0 : Math.Sqrt(Math.Max(0, num / den));
                // Two centres fit the two points. Matching flags choose the one on the other side
                // of the chord.
                if (large == sweep) coef = -coef;
                double cxp = coef * rx * y1 / ry;
                double cyp = -coef * ry * x1 / rx;
                double cx = cos * cxp - sin * cyp + (start.X + end.X) / 2.0;
                double cy = sin * cxp + cos * cyp + (start.Y + end.Y) / 2.0;

                double ux = (x1 - cxp) / rx, uy = (y1 - cyp) / ry;
                double vx = (-x1 - cxp) / rx, vy = (-y1 - cyp) / ry;
                double theta = Math.Atan2(uy, ux);
                double delta = Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
                // The sweep flag fixes the direction: true means increasing angle, which is
                // clockwise on screen. Delta is wrapped by a full turn when its sign disagrees
                // with the flag.
                if (!sweep && delta > 0) delta -= 2 * Math.PI;
                else if (sweep && delta < 0) delta += 2 * Math.PI;

                // Splits the arc into pieces of at most 90°. The tiny subtraction keeps an exact
                // 90° arc from rounding up to two pieces. A half circle gives 2 pieces.
                int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-9));
                double part = delta / segments;
                // The Bézier handle factor for each piece. For a 90° piece it is about 0.5523, and
                // multiplied by the tangent it places the controls 0.5523·r along the tangent for
                // a circle.
                double t = 4.0 / 3.0 * Math.Tan(part / 4.0);
                for (int i = 0; i < segments; i++)
                {
                    double a1 = theta + i * part;
                    double a2 = a1 + part;
                    // The first and last pieces use the exact start and end points, so float error
                    // cannot open a gap with the segments around the arc.
                    PointF p1 = i == 0 ? start : OnEllipse(cx, cy, rx, ry, cos, sin, a1);
                    PointF p2 = i == segments - 1 ? end : OnEllipse(cx, cy, rx, ry, cos, sin, a2);
                    PointF d1 = Tangent(rx, ry, cos, sin, a1);
                    PointF d2 = Tangent(rx, ry, cos, sin, a2);
                    PointF c1 = new PointF(p1.X + (float)t * d1.X, p1.Y + (float)t * d1.Y);
                    PointF c2 = new PointF(p2.X - (float)t * d2.X, p2.Y - (float)t * d2.Y);
                    _path.AddBezier(p1, c1, c2, p2);
                }
                // Arcs leave _lastControl unchanged. A following S still starts from the current
                // point, because the stored letter is 'A'.
                _current = end;
            }

            /// <summary>
            /// Gives the point at parameter angle a on the ellipse: first scaled by the radii, then
            /// rotated by the arc's rotation and moved to the centre.
            /// </summary>
            private static PointF OnEllipse(double cx, double cy, double rx, double ry, double cos, double sin, double a)
            {
                double ex = rx * Math.Cos(a);
                double ey = ry * Math.Sin(a);
                return new PointF((float)(cx + ex * cos - ey * sin), (float)(cy + ex * sin + ey * cos));
            }

            /// <summary>
            /// Gives the derivative of OnEllipse with respect to the angle, rotated the same way.
            /// It is a direction with length, not a point, so no centre is added.
            /// </summary>
            private static PointF Tangent(double rx, double ry, double cos, double sin, double a)
            {
                double ex = -rx * Math.Sin(a);
                double ey = ry * Math.Cos(a);
                return new PointF((float)(ex * cos - ey * sin), (float)(ex * sin + ey * cos));
            }

            private void SkipSeparators()
            {
                // Only spaces, commas and tabs count as separators. Signs and dots are left for
                // Number to treat as the start of the next value.
                while (_at < _d.Length && (_d[_at] == ' ' || _d[_at] == ',' || _d[_at] == '\t'))
                {
                    _at++;
                }
            }

            private bool Flag()
            {
                SkipSeparators();
                // Returns false without moving the cursor when no flag character is present.
                if (_at < _d.Length && (_d[_at] == '0' || _d[_at] == '1'))
                {
                    return _d[_at++] == '1';
                }
                return false;
            }

            /// <summary>
            /// Reads the longest run that forms a number: an optional sign, digits, at most one dot
            /// and an exponent. A second sign or dot ends it, so "0-2" reads as 0 then −2, and
            /// "-.5" reads as −0.5.
            /// </summary>
            private float Number()
            {
                SkipSeparators();
                int begin = _at;
                if (_at < _d.Length && (_d[_at] == '-' || _d[_at] == '+')) _at++;
                bool dot = false;
                while (_at < _d.Length)
                {
                    char c = _d[_at];
                    if (char.IsDigit(c))
                    {
                        _at++;
                    }
                    else if (c == '.' && !dot)
                    {
                        dot = true;
                        _at++;
                    }
                    else if ((c == 'e' || c == 'E') && _at > begin)
                    {
                        _at++;
                        if (_at < _d.Length && (_d[_at] == '-' || _d[_at] == '+')) _at++;
                    }
                    else
                    {
                        break;
                    }
                }
                // Jumping to the end makes both Run and any remaining Number calls stop, and the
                // zero stands in for the missing value.
                if (_at == begin)
                {
                    // Malformed data: stop reading this part rather than loop.
                    _at = _d.Length;
                    return 0f;
                }
                float value;
                // If parsing fails, as for a lone sign, value is left at 0, so the segment uses
                // zero for that coordinate.
                float.TryParse(_d.Substring(begin, _at - begin), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                return value;
            }
        }
    }
}
