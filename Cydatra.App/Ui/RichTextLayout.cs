/*
 * Breaks a paragraph of styled text into lines of positioned pieces and paints them. The Run
 * overload splits runs into QuestSpans plus a parallel ink list, and the QuestSpan overload passes
 * no inks. Both reach the private Build, which tokenizes each span, measures the tokens and wraps
 * words into lines, recording each line's top and height. Paint then draws the same pieces at an
 * offset, so callers must build with the same fonts, width and Graphics they paint with for the
 * heights to match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    // Раскладка абзаца из span'ов по словам, цвет на уровне куска.
    //
    // Раскладка — чистая функция без состояния: и расчёт высоты, и отрисовка
    // идут через неё и дают один и тот же результат.
    //
    // Перенос — по словам: не помещается слово — оно целиком уходит на
    // следующую строку; если слово длиннее строки — оно ставится как есть и
    // переполняет ширину.
    internal static class RichTextLayout
    {
        internal sealed class Run
        {
            public Run(string text, bool bold, Color ink)
            {
                Text = text;
                Bold = bold;
                Ink = ink;
            }

            public string Text { get; private set; }
            public bool Bold { get; private set; }
            // Пустой цвет — цвет по умолчанию при отрисовке.
            public Color Ink { get; private set; }
        }

        /// <summary>
        /// X is relative to the line's left edge and Width is the measured token width. Font is
        /// whichever of the regular or bold fonts was passed to Build.
        /// </summary>
        internal sealed class Piece
        {
            public string Text;
            public Font Font;
            public bool Accent;
            // Пустой цвет — акцентный или основной цвет отрисовки.
            public Color Ink;
            public int X;
            public int Width;
        }

        /// <summary>
        /// Lines, LineTops and LineHeights are parallel, with one entry per line. Height is the sum
        /// of all line heights.
        /// </summary>
        internal sealed class Layout
        {
            public int Height;
            public readonly List<List<Piece>> Lines = new List<List<Piece>>();
            public readonly List<int> LineTops = new List<int>();
            public readonly List<int> LineHeights = new List<int>();
        }

        internal static Layout Build(
            IList<Run> runs,
            Font regular, Font bold, int width, Graphics measureWith)
        {
            // Null runs give empty lists, so the core returns an empty layout. Accent is always
            // false here, and color comes through inks by matching index.
            var plain = new List<QuestSpan>();
            var inks = new List<Color>();
            if (runs != null)
                foreach (Run run in runs)
                {
                    plain.Add(new QuestSpan(run.Text, run.Bold, false));
                    inks.Add(run.Ink);
                }
            return Build(plain, inks, regular, bold, width, measureWith);
        }

        internal static Layout Build(
            IList<QuestSpan> spans, Font regular, Font bold, int width, Graphics measureWith)
        {
            return Build(spans, null, regular, bold, width, measureWith);
        }

        private static Layout Build(
            IList<QuestSpan> spans, IList<Color> inks, Font regular, Font bold,
            int width, Graphics measureWith)
        {
            var layout = new Layout();
            // No spans or a non-positive width yields no lines and a Height of 0.
            if (spans == null || spans.Count == 0 || width <= 0) return layout;

            var line = new List<Piece>();
            int x = 0;
            int lineHeight = 0;
            int top = 0;
            Action newLine = delegate
            {
                // An empty line, such as the middle one in "a\n\nb", still takes regular.Height so
                // blank lines keep their space.
                if (line.Count == 0) lineHeight = regular.Height;
                layout.Lines.Add(line);
                layout.LineTops.Add(top);
                layout.LineHeights.Add(lineHeight);
                top += lineHeight;
                line = new List<Piece>();
                x = 0;
                lineHeight = 0;
            };
            for (int index = 0; index < spans.Count; index++)
            {
                QuestSpan span = spans[index];
                Font font = span.Bold ? bold : regular;
                // A span past the end of inks, or any span when there are no inks, gets
                // Color.Empty and so falls back to the colors given to Paint.
                Color ink = inks != null && index < inks.Count ? inks[index] : Color.Empty;
                foreach (string token in Tokenize(span.Text))
                {
                    if (token == "\n") { newLine(); continue; }
                    int tokenWidth = Measure(measureWith, token, font);
                    bool space = token.Length > 0 && char.IsWhiteSpace(token[0]);
                    // Пробел, не влезающий в хвост строки, переносить незачем —
                    // он бы повис пустым символом в её начале.
                    if (x + tokenWidth > width && x > 0)
                    {
                        // Reached only when the line already holds something. Example: with width
                        // 100 and x at 95, a 30-pixel word gives 125 > 100, so the word starts a
                        // new line at X 0.
                        newLine();
                        if (space) continue;
                        // На чистой строке шире окна слово всё равно не встанет:
                        // печатаем его этой строкой (и она переполнит ширину).
                        tokenWidth = Measure(measureWith, token, font);
                    }
                    line.Add(new Piece
                    {
                        Text = token, Font = font, Accent = span.Accent, Ink = ink,
                        X = x, Width = tokenWidth
                    });
                    x += tokenWidth;
                    // Line height is the tallest font used on the line, so a line with bold pieces
                    // can be taller than a plain one.
                    if (font.Height > lineHeight) lineHeight = font.Height;
                }
            }
            // Flushes any pending pieces and guarantees at least one line. Text ending in a
            // newline adds no empty last line: "ab\n" lays out as one line, because the newline
            // already flushed it.
            if (line.Count > 0 || layout.Lines.Count == 0) newLine();
            layout.Height = top;
            return layout;
        }

        // Цвет куска: собственный Ink, иначе accentColor для акцентных кусков,
        // иначе color.
        internal static void Paint(
            Graphics g, Layout layout, int left, int top, Color color, Color accentColor)
        {
            for (int i = 0; i < layout.Lines.Count; i++)
            {
                List<Piece> line = layout.Lines[i];
                int lineTop = top + layout.LineTops[i];
                for (int j = 0; j < line.Count; j++)
                {
                    Piece piece = line[j];
                    // NoPrefix and NoPadding match Measure, so the drawn text occupies the widths
                    // stored in the layout and an ampersand prints literally.
                    TextRenderer.DrawText(g, piece.Text, piece.Font,
                        new Point(left + piece.X, lineTop),
                        piece.Ink != Color.Empty ? piece.Ink : piece.Accent ? accentColor : color,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
            }
        }

        private static int Measure(Graphics g, string text, Font font)
        {
            // The unbounded proposed size keeps TextRenderer from wrapping, so only the
            // single-line width is taken.
            return TextRenderer.MeasureText(g, text, font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        }

        // Слова, серии пробелов и переводы строки — отдельными токенами.
        private static IEnumerable<string> Tokenize(string text)
        {
            // Empty text produces no tokens and adds nothing to the line.
            if (string.IsNullOrEmpty(text)) yield break;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '\n')
                {
                    if (i > start) yield return text.Substring(start, i - start);
                    yield return "\n";
                    start = i + 1;
                }
                else if (ch == ' ' || ch == '\t')
                {
                    // Consecutive spaces and tabs merge into one token: "a  b" yields "a", "  ",
                    // "b".
                    if (i > start) yield return text.Substring(start, i - start);
                    start = i;
                    while (i + 1 < text.Length && (text[i + 1] == ' ' || text[i + 1] == '\t'))
                        i++;
                    yield return text.Substring(start, i - start + 1);
                    start = i + 1;
                }
            }
            // Any word after the last separator is emitted here.
            if (start < text.Length) yield return text.Substring(start);
        }
    }
}
