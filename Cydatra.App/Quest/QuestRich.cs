/*
 * Turns text with "**" and "==" markers into styled spans. Tokenize splits the text at every
 * marker, and Pair runs once per marker kind, each on its own, to flag which markers form pairs.
 * Parse then walks the tokens, toggling the bold or accent state on each paired marker, and adds
 * every other token's text to the current run. A span is emitted whenever the style changes, so
 * unpaired markers stay in the output as their literal two characters. Strip joins the span texts,
 * which removes only the paired markers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Выделения в текстах акции: <c>**полужирный**</c> и <c>==акцент==</c>, можно вложенно.
    /// Метка без пары (или пара без текста между ними) остаётся обычным текстом.
    /// </summary>
    internal static class QuestRich
    {
        private const string BoldMark = "**";
        private const string AccentMark = "==";

        private enum TokenKind { Text, Bold, Accent }

        private sealed class Token
        {
            public TokenKind Kind;
            public string Text;
            /// <summary>
            /// Set only by Pair. A marker left false is printed as text, not applied as a style.
            /// </summary>
            public bool Paired;
        }

        /// <summary>
        /// Куски текста с выделениями, соседние с одинаковым видом слиты; пустых кусков нет.
        /// Текст без выделений — один кусок без выделений; пустой текст — пустой список.
        /// </summary>
        public static List<QuestSpan> Parse(string text)
        {
            var spans = new List<QuestSpan>();
            if (string.IsNullOrEmpty(text))
            {
                return spans;
            }

            List<Token> tokens = Tokenize(text);
            // Bold and accent are paired independently, so crossing markers such as "**a==b**c=="
            // still toggle each style at its own marks.
            Pair(tokens, TokenKind.Bold);
            Pair(tokens, TokenKind.Accent);

            bool bold = false;
            bool accent = false;
            var run = new StringBuilder();
            bool runBold = false;
            bool runAccent = false;
            foreach (Token token in tokens)
            {
                // Pairs are matched in order, so each style is switched on and off again within
                // its pair and ends the walk off.
                if (token.Kind != TokenKind.Text && token.Paired)
                {
                    if (token.Kind == TokenKind.Bold) bold = !bold;
                    else accent = !accent;
                    continue;
                }
                // Flushing only on a style change merges neighbours of the same style. Example: "x
                // **y** z" gives ("x ", plain), ("y", bold), (" z", plain).
                if (run.Length > 0 && (runBold != bold || runAccent != accent))
                {
                    spans.Add(new QuestSpan(run.ToString(), runBold, runAccent));
                    run.Length = 0;
                }
                runBold = bold;
                runAccent = accent;
                run.Append(token.Text);
            }
            // No span can be empty: text tokens are only made when index > start, and marker
            // tokens are always two characters long.
            if (run.Length > 0)
            {
                spans.Add(new QuestSpan(run.ToString(), runBold, runAccent));
            }
            return spans;
        }

        /// <summary>Тот же текст без разметки выделений (непарные метки остаются как есть).</summary>
        public static string Strip(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(text.Length);
            foreach (QuestSpan span in Parse(text))
            {
                sb.Append(span.Text);
            }
            return sb.ToString();
        }

        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            int start = 0;
            int index = 0;
            while (index < text.Length)
            {
                TokenKind kind;
                // Bold is checked first at each index, and a match skips two characters. So "***"
                // gives a bold marker then the text "*", and "===" gives an accent marker then
                // "=".
                if (At(text, index, BoldMark)) kind = TokenKind.Bold;
                else if (At(text, index, AccentMark)) kind = TokenKind.Accent;
                else
                {
                    index++;
                    continue;
                }
                if (index > start)
                {
                    tokens.Add(new Token { Kind = TokenKind.Text, Text = text.Substring(start, index - start) });
                }
                // The marker's own characters are kept so that an unpaired marker can be printed
                // unchanged.
                tokens.Add(new Token { Kind = kind, Text = text.Substring(index, 2) });
                index += 2;
                start = index;
            }
            if (start < text.Length)
            {
                tokens.Add(new Token { Kind = TokenKind.Text, Text = text.Substring(start) });
            }
            return tokens;
        }

        /// <summary>
        /// Метки одного вида парами по порядку: первая со второй, третья с четвёртой.
        /// Пара без текста между метками и последняя нечётная метка — просто текст.
        /// </summary>
        private static void Pair(List<Token> tokens, TokenKind kind)
        {
            int open = -1;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Kind != kind)
                {
                    continue;
                }
                if (open < 0)
                {
                    open = i;
                    continue;
                }
                // HasText counts only non-blank text tokens, so markers of the other kind between
                // the two do not count as content.
                if (HasText(tokens, open + 1, i))
                {
                    tokens[open].Paired = true;
                    tokens[i].Paired = true;
                    open = -1;
                }
                else
                {
                    // «====» или «** **»: пустое выделение не считается — ищем пару дальше.
                    open = i;
                }
            }
        }

        private static bool HasText(List<Token> tokens, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                if (tokens[i].Kind == TokenKind.Text && tokens[i].Text.Trim().Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool At(string text, int index, string mark)
        {
            // The length check comes first, so a lone '*' or '=' at the very end never reads past
            // the string.
            return index + mark.Length <= text.Length
                && string.CompareOrdinal(text, index, mark, 0, mark.Length) == 0;
        }
    }
}
