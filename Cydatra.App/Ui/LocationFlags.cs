/*
 * Loads flag images embedded in the assembly as resources named Prefix + code + Suffix and paints
 * them cropped to a circle. Codes scans the resource names once, Get decodes an image on its first
 * request and caches it, and Draw falls back to a globe outline when Get yields nothing. One lock,
 * Sync, guards both the lazily built code set and the image cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace Cydatra.App.Ui
{
    internal static class LocationFlags
    {
        private const string Prefix = "Cydatra.App.Resources.flags.";
        private const string Suffix = ".png";
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Image> Cache = new Dictionary<string, Image>(StringComparer.Ordinal);
        /// <summary>
        /// Null until Codes first runs; afterwards the same set is returned every time.
        /// </summary>
        private static HashSet<string> _codes;

        internal static string ResourceName(string code) { return Prefix + code + Suffix; }

        internal static ICollection<string> Codes
        {
            get
            {
                lock (Sync)
                {
                    if (_codes == null)
                    {
                        _codes = new HashSet<string>(StringComparer.Ordinal);
                        // A resource named Prefix + "xy" + Suffix contributes the code "xy";
                        // matching is ordinal, so codes are case-sensitive.
                        foreach (string name in typeof(LocationFlags).Assembly.GetManifestResourceNames())
                            if (name.StartsWith(Prefix, StringComparison.Ordinal) && name.EndsWith(Suffix, StringComparison.Ordinal))
                                _codes.Add(name.Substring(Prefix.Length, name.Length - Prefix.Length - Suffix.Length));
                    }
                    return _codes;
                }
            }
        }

        internal static bool Has(string code) { return !string.IsNullOrEmpty(code) && Codes.Contains(code); }

        internal static Image Get(string code)
        {
            // Null, empty or unknown codes return null before taking the lock and are never added
            // to the cache.
            if (!Has(code)) return null;
            lock (Sync)
            {
                Image cached;
                // A cached entry may be null, recording an earlier failed load so the resource is
                // not decoded again on every paint.
                if (Cache.TryGetValue(code, out cached)) return cached;
                try
                {
                    // Loading happens inside the lock, so two callers asking for the same code
                    // decode it only once.
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName(code)))
                    {
                        if (stream == null) return null;
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            stream.CopyTo(buffer);
                            buffer.Position = 0;
                            // Image.FromStream keeps the stream; cache a detached copy so the
                            // stream can be released immediately without corrupting the bitmap.
                            using (Image raw = Image.FromStream(buffer))
                                cached = new Bitmap(raw);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any decoding failure is treated like a missing image, which sends Draw to
                    // the globe.
                    cached = null;
                }
                Cache[code] = cached;
                return cached;
            }
        }

        internal static void Draw(Graphics g, RectangleF r, string code, Color rim, Color globe)
        {
            Image image = Get(code);
            // Without an image only the globe outline is drawn, with no rim.
            if (image == null) { DrawGlobe(g, r, globe); return; }
            // Quality settings are changed only between Save and Restore, leaving the caller's
            // Graphics state as it was.
            GraphicsState state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Scale to cover, then clip to the circle.
                float scale = Math.Max(r.Width / image.Width, r.Height / image.Height);
                // Example: a 30×20 image in a 20×20 box gives scale max(0.67, 1.0) = 1.0, so it is
                // drawn 30 wide and shifted 5 left, cropping equally from both sides.
                float w = image.Width * scale, h = image.Height * scale;
                // Filling the ellipse with an image brush is what clips the picture to the circle;
                // the brush transforms map image pixels into r.
                using (TextureBrush brush = new TextureBrush(image, WrapMode.TileFlipXY))
                {
                    brush.TranslateTransform(r.X + (r.Width - w) / 2f, r.Y + (r.Height - h) / 2f);
                    brush.ScaleTransform(scale, scale);
                    g.FillEllipse(brush, r);
                }
            }
            finally { g.Restore(state); }
            // The rim is drawn after Restore, inset half a pixel so the one-pixel line stays
            // inside r.
            using (Pen pen = new Pen(rim, 1f)) g.DrawEllipse(pen, r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
        }

        internal static void DrawGlobe(Graphics g, RectangleF r, Color color)
        {
            // A ring inset 8% of the width, a horizontal line through its middle, and a narrower
            // ellipse 42% as wide for the meridian.
            float inset = r.Width * 0.08f;
            RectangleF arc = RectangleF.FromLTRB(r.Left + inset, r.Top + inset, r.Right - inset, r.Bottom - inset);
            using (Pen pen = new Pen(color, Math.Max(1f, r.Width / 14f)))
            {
                g.DrawEllipse(pen, arc);
                g.DrawLine(pen, arc.Left, arc.Top + arc.Height / 2f, arc.Right, arc.Top + arc.Height / 2f);
                float w = arc.Width * 0.42f;
                g.DrawEllipse(pen, arc.Left + (arc.Width - w) / 2f, arc.Top, w, arc.Height);
            }
        }
    }
}
