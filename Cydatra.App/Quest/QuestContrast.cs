using System;

namespace Cydatra.App
{
    /// <summary>
    /// Проверка, читается ли цвет автора акции на своей подложке: контраст по WCAG 2
    /// (относительная яркость sRGB) не ниже 4.5 : 1 — порога для обычного текста.
    /// </summary>
    internal static class QuestContrast
    {
        private const double MinRatio = 4.5;

        /// <summary>
        /// Текст цвета <paramref name="foreground"/> читается на <paramref name="background"/>.
        /// Цвета — <c>0xRRGGBB</c>; отрицательное значение (цвета нет) не читается.
        /// </summary>
        public static bool Readable(int foreground, int background)
        {
            // A negative value means "no colour". It always counts as unreadable, so callers fall
            // back to their default colour.
            if (foreground < 0 || background < 0)
            {
                return false;
            }
            // The mask keeps the low 24 bits only, so any alpha byte above RRGGBB is ignored.
            double a = Luminance(foreground & 0xFFFFFF);
            double b = Luminance(background & 0xFFFFFF);
            double lighter = Math.Max(a, b);
            double darker = Math.Min(a, b);
            // The ratio runs from 1 to 21. White on black gives (1 + 0.05) / (0 + 0.05) = 21; two
            // equal colours give 1.
            return (lighter + 0.05) / (darker + 0.05) >= MinRatio;
        }

        private static double Luminance(int rgb)
        {
            return 0.2126 * Channel((rgb >> 16) & 0xFF)
                + 0.7152 * Channel((rgb >> 8) & 0xFF)
                + 0.0722 * Channel(rgb & 0xFF);
        }

        private static double Channel(int value)
        {
            double c = value / 255.0;
            // This is the sRGB linearisation: a straight segment up to 0.03928, then a power
            // curve.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
    }
}
