/*
 * Scans a tunnel log tail for up to three distinct error codes and joins them with commas. Hex
 * codes of the form 0x plus 4 to 8 hex digits are collected first, then decimal numbers of up to
 * five digits that follow a keyword such as "error" or "код"; Add enforces both the cap and
 * uniqueness, so hex codes take priority over decimal ones. Returns null for empty input or when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cydatra.Core {
    /// <summary>
    /// Извлекает из хвоста лога туннеля до трёх кодов ошибок (шестнадцатеричных и десятичных).
    /// </summary>
    public static class TunnelFailureCode {
        public const int MaxCodes = 3;

        public static string Extract(string logTail) {
            if (string.IsNullOrEmpty(logTail)) {
                return null;
            }

            List<string> found = new List<string>();
            CollectHex(logTail, found);
            CollectDecimal(logTail, found);
            if (found.Count == 0) {
                return null;
            }

            // For example "fail 0xABCD, error code 12" yields "0xabcd,12": "error" is followed by
            // a letter and is skipped, and "code" supplies the 12.
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < found.Count && i < MaxCodes; i++) {
                if (result.Length > 0) {
                    result.Append(',');
                }
                result.Append(found[i]);
            }
            return result.ToString();
        }

        private static void CollectHex(string text, List<string> found) {
            // The bound leaves at least one character after "0x"; shorter tails cannot hold a
            // code.
            for (int i = 0; i + 2 < text.Length; i++) {
                if (text[i] != '0' || (text[i + 1] != 'x' && text[i + 1] != 'X')) {
                    continue;
                }
                // An "0x" glued to a preceding letter or digit, as in "a0x1234", is not treated as
                // a code start.
                if (i > 0 && IsWordChar(text[i - 1])) {
                    continue;
                }

                int end = i + 2;
                while (end < text.Length && IsHexDigit(text[end])) {
                    end++;
                }

                int length = end - (i + 2);
                // Runs shorter than 4 or longer than 8 hex digits are skipped, so "0x12" is
                // ignored.
                if (length >= 4 && length <= 8) {
                    Add(found, "0x" + text.Substring(i + 2, length).ToLowerInvariant());
                }
                // Jumps past the scanned digits so the same run is not examined again.
                i = end - 1;
            }
        }

        private static void CollectDecimal(string text, List<string> found) {
            string[] keywords = new string[] { "error", "errno", "code", "status", "ошибка", "код" };
            // Keywords are found in a lowercased copy while digits are read from the original at
            // the same positions, which line up because ToLowerInvariant maps character by
            // character.
            string lower = text.ToLowerInvariant();
            foreach (string keyword in keywords) {
                int from = 0;
                while (true) {
                    // Keywords match anywhere, even inside words, so "errcode=12" is found through
                    // "code".
                    int hit = lower.IndexOf(keyword, from, StringComparison.Ordinal);
                    if (hit < 0) {
                        break;
                    }
                    from = hit + keyword.Length;

                    int pos = from;
                    // Separators such as spaces, ':', '=', '#', '№', '.', '-' between keyword and
                    // number are skipped, so "error #-42" reads 42.
                    while (pos < text.Length && IsGap(text[pos])) {
                        pos++;
                    }
                    int start = pos;
                    while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9') {
                        pos++;
                    }

                    int length = pos - start;
                    // Runs of six or more digits are skipped entirely, not truncated.
                    if (length == 0 || length > 5) {
                        continue;
                    }
                    if (start >= 2 && text[start - 1] == 'x') {
                        continue;
                    }

                    int value;
                    if (int.TryParse(text.Substring(start, length), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
                        // Parsing normalizes leading zeros, so "code 007" is stored as "7".
                        Add(found, value.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        private static void Add(List<string> found, string code) {
            if (found.Count >= MaxCodes || found.Contains(code)) {
                return;
            }
            found.Add(code);
        }

        private static bool IsGap(char ch) {
            return ch == ' ' || ch == '\t' || ch == ':' || ch == '=' || ch == '(' || ch == '#'
                || ch == '\u2116' || ch == '.' || ch == ',' || ch == '-';
        }

        private static bool IsWordChar(char ch) {
            return (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9');
        }

        private static bool IsHexDigit(char ch) {
            return (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
        }
    }
}
