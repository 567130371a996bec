/*
 * Converts between JSON text and plain .NET values. Parse hands the text to a private Reader, a
 * recursive-descent parser that walks the string with a single shared position, builds
 * dictionaries and lists, and reports errors at that position. Serialize goes the other way
 * through the recursive Write, which picks a form from the runtime type of each value and escapes
 * strings through WriteString; Quote uses WriteString too. The Get helpers read one key of a
 * parsed object and coerce it leniently, giving null or a fallback instead of throwing when the
 * key is missing or holds another type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Small JSON reader and writer for server replies, caches and request bodies.
    /// Objects become Dictionary&lt;string, object&gt; (ordinal keys, insertion order), arrays
    /// List&lt;object&gt;, numbers double, plus string, bool and null. Malformed text throws
    /// FormatException.
    /// </summary>
    public static class Json
    {
        /// <summary>Deeper nesting is refused: no real document of ours comes close.</summary>
        public const int MaxDepth = 128;

        /// <summary>
        /// A null argument and empty or whitespace-only text both throw FormatException. A
        /// top-level scalar such as 42 or "x" is accepted.
        /// </summary>
        public static object Parse(string json)
        {
            if (json == null)
            {
                throw new FormatException("JSON: no text");
            }
            // Each call gets its own Reader, because the reader holds its position as mutable
            // state.
            var reader = new Reader(json);
            return reader.ReadDocument();
        }

        public static Dictionary<string, object> ParseObject(string json)
        {
            // An array or scalar at the top passes Parse but fails the cast here, so "[1]" throws.
            var obj = Parse(json) as Dictionary<string, object>;
            if (obj == null)
            {
                throw new FormatException("JSON: top-level value is not an object");
            }
            return obj;
        }

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            // Depth starts at 0 for the top value. Values that can't be represented throw
            // ArgumentException, not FormatException.
            Write(sb, value, 0);
            return sb.ToString();
        }

        /// <summary>JSON string literal with escapes; null gives the literal null.</summary>
        public static string Quote(string value)
        {
            if (value == null)
            {
                return "null";
            }
            // This capacity is exact for text that needs no escapes: the value plus its two
            // quotes.
            var sb = new StringBuilder(value.Length + 2);
            WriteString(sb, value);
            return sb.ToString();
        }

        /// <summary>The string under key; null when missing or not a string.</summary>
        public static string GetString(IDictionary<string, object> obj, string key)
        {
            // A number or bool under the key gives null here; GetScalarString converts those to
            // text.
            return Lookup(obj, key) as string;
        }

        /// <summary>A scalar as text: strings as they are, numbers in invariant form, bools as
        /// true/false; null for objects, arrays, null and missing keys.</summary>
        public static string GetScalarString(IDictionary<string, object> obj, string key)
        {
            object value = Lookup(obj, key);
            if (value == null)
            {
                return null;
            }
            var s = value as string;
            if (s != null)
            {
                return s;
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            double number;
            // For example, 5.0 gives "5", 1.5 gives "1.5" and an int 7 gives "7".
            if (TryNumber(value, out number))
            {
                return FormatNumber(number);
            }
            // Reached for objects, arrays, and numbers that are NaN or infinite.
            return null;
        }

        /// <summary>Number truncated toward zero; fallback when missing, not a number or out of int range.</summary>
        public static int GetInt(IDictionary<string, object> obj, string key, int fallback)
        {
            int? value = GetNullableInt(obj, key);
            return value ?? fallback;
        }

        public static bool GetBool(IDictionary<string, object> obj, string key, bool fallback)
        {
            bool? value = GetNullableBool(obj, key);
            return value ?? fallback;
        }

        public static int? GetNullableInt(IDictionary<string, object> obj, string key)
        {
            double number;
            if (!TryNumber(Lookup(obj, key), out number))
            {
                return null;
            }
            // Truncation comes before the range test, so 2147483647.9 becomes int.MaxValue and is
            // accepted. Likewise 3.9 gives 3, -3.9 gives -3, and 3e9 gives null.
            number = Math.Truncate(number);
            if (number < int.MinValue || number > int.MaxValue)
            {
                return null;
            }
            return (int)number;
        }

        public static long? GetNullableLong(IDictionary<string, object> obj, string key)
        {
            object value = Lookup(obj, key);
            // A boxed long from a map built in code is returned exactly; going through double
            // would round values above 2^53.
            if (value is long)
            {
                return (long)value;
            }
            double number;
            if (!TryNumber(value, out number))
            {
                return null;
            }
            number = Math.Truncate(number);
            // 2^63 itself is not a long; the bound is exclusive.
            if (number < -9223372036854775808.0 || number >= 9223372036854775808.0)
            {
                return null;
            }
            return (long)number;
        }

        public static double? GetNullableDouble(IDictionary<string, object> obj, string key)
        {
            double number;
            return TryNumber(Lookup(obj, key), out number) ? (double?)number : null;
        }

        public static bool? GetNullableBool(IDictionary<string, object> obj, string key)
        {
            object value = Lookup(obj, key);
            // No coercion is applied: the string "true" or the number 1 gives null.
            return value is bool ? (bool?)(bool)value : null;
        }

        /// <summary>The nested object under key; null when missing or not an object.</summary>
        public static Dictionary<string, object> GetObject(IDictionary<string, object> obj, string key)
        {
            return Lookup(obj, key) as Dictionary<string, object>;
        }

        private static object Lookup(IDictionary<string, object> obj, string key)
        {
            object value;
            // A null map or key is treated like a missing key, so Get helpers can be applied to a
            // GetObject result without a null check.
            if (obj == null || key == null || !obj.TryGetValue(key, out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>Parsed numbers are double; maps built in code may hold other numeric types.</summary>
        private static bool TryNumber(object value, out double number)
        {
            number = 0;
            // Bool and char are excluded even though Convert could turn them into numbers. Strings
            // are never parsed, so "12" is not a number here.
            if (value == null || value is bool || value is string || value is char)
            {
                return false;
            }
            if (value is double)
            {
                number = (double)value;
            }
            else if (value is int)
            {
                number = (int)value;
            }
            else if (value is long)
            {
                number = (long)value;
            }
            else if (value is float || value is decimal || value is short || value is byte
                     || value is sbyte || value is ushort || value is uint || value is ulong)
            {
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            else
            {
                return false;
            }
            // A NaN or infinite value counts as not a number, so GetNullableDouble gives null for
            // it and Write falls through to its NaN branch.
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }

        /// <summary>Integral values without exponent or fraction (ids, epoch milliseconds), the rest round-trippable.</summary>
        private static string FormatNumber(double number)
        {
            // Whole values below 1e17 in magnitude fit a long exactly and print without an
            // exponent, so 1700000000000.0 gives "1700000000000". Everything else uses round-trip
            // format: 0.1 gives "0.1" and 1e20 gives "1E+20", which JSON also accepts. Negative
            // zero prints as 0.
            if (number == Math.Floor(number) && Math.Abs(number) < 1e17)
            {
                return ((long)number).ToString(CultureInfo.InvariantCulture);
            }
            return number.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void Write(StringBuilder sb, object value, int depth)
        {
            // The check runs for every value, scalars included. The top value is depth 0, so a
            // value nested inside more than 128 containers is refused.
            if (depth > MaxDepth)
            {
                throw new ArgumentException("JSON: value nested deeper than " + MaxDepth.ToString(CultureInfo.InvariantCulture));
            }
            if (value == null)
            {
                sb.Append("null");
                return;
            }
            // Strings must be handled before the IEnumerable branch below, which would otherwise
            // write them as an array of one-char strings.
            var s = value as string;
            if (s != null)
            {
                WriteString(sb, s);
                return;
            }
            if (value is char)
            {
                WriteString(sb, value.ToString());
                return;
            }
            if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
                return;
            }
            // long, ulong and decimal are printed directly, ahead of TryNumber, which would pass
            // them through double and lose digits beyond 2^53.
            if (value is long)
            {
                sb.Append(((long)value).ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (value is ulong)
            {
                sb.Append(((ulong)value).ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (value is decimal)
            {
                sb.Append(((decimal)value).ToString(CultureInfo.InvariantCulture));
                return;
            }
            double number;
            // The remaining numeric types, such as int, short and finite float or double, go
            // through double and FormatNumber.
            if (TryNumber(value, out number))
            {
                sb.Append(FormatNumber(number));
                return;
            }
            // Only a NaN or infinite float or double reaches this point, since finite ones were
            // written above.
            if (value is double || value is float)
            {
                // NaN and infinities have no JSON form.
                sb.Append("null");
                return;
            }
            // Non-generic IDictionary is checked before the enumerable branches because a
            // dictionary is also enumerable. The Dictionary<string, object> that Parse returns
            // takes this branch.
            var map = value as IDictionary;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in map)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    // Keys of any type are written in their invariant string form, so an int key 5
                    // becomes "5".
                    WriteString(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, entry.Value, depth + 1);
                }
                sb.Append('}');
                return;
            }
            // Covers generic maps that don't implement the non-generic IDictionary, such as a List
            // of KeyValuePair<string, object>.
            var pairs = value as IEnumerable<KeyValuePair<string, object>>;
            if (pairs != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (var pair in pairs)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    WriteString(sb, pair.Key);
                    sb.Append(':');
                    Write(sb, pair.Value, depth + 1);
                }
                sb.Append('}');
                return;
            }
            // Any other enumerable, such as a List, an array or a HashSet, becomes a JSON array in
            // enumeration order.
            var items = value as IEnumerable;
            if (items != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in items)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    Write(sb, item, depth + 1);
                }
                sb.Append(']');
                return;
            }
            // Any other object, for example a DateTime or a custom class, is not reflected over
            // and throws instead.
            throw new ArgumentException("JSON: cannot serialize " + value.GetType().Name);
        }

        private static void WriteString(StringBuilder sb, string value)
        {
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        // A valid high and low surrogate pair is copied as its two raw chars, so
                        // an emoji stays unescaped.
                        bool pairedHigh = char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]);
                        if (pairedHigh)
                        {
                            sb.Append(c).Append(value[i + 1]);
                            i++;
                        }
                        else if (c < ' ' || c == '\u2028' || c == '\u2029' || char.IsSurrogate(c))
                        {
                            // Control characters, JS line separators and lone surrogates stay ASCII-safe.
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // Everything else, including non-ASCII letters, DEL and '/', is copied
                            // unescaped, so the output is not ASCII-only.
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Holds the text and the index of the next unread char. Every Read method starts at its
        /// token's first char and leaves _pos just after the token, so the methods can call each
        /// other without passing positions.
        /// </summary>
        private sealed class Reader
        {
            private readonly string _text;
            private int _pos;

            public Reader(string text)
            {
                _text = text;
            }

            public object ReadDocument()
            {
                // A byte order mark left by an editor is not content.
                if (_text.Length > 0 && _text[0] == '\uFEFF')
                {
                    // Only a BOM at index 0 is skipped; error positions still count it as a char.
                    _pos = 1;
                }
                SkipWhitespace();
                // Starts at depth 0. Each object or array adds one before its check, so the
                // top-level container is depth 1.
                object value = ReadValue(0);
                SkipWhitespace();
                // Rejects trailing content such as a second value, as in "{} {}".
                if (_pos < _text.Length)
                {
                    throw Error("unexpected text after the value");
                }
                return value;
            }

            private object ReadValue(int depth)
            {
                if (_pos >= _text.Length)
                {
                    // Hit when a value is missing, for example in empty text or text that ends
                    // right after ':' or ','.
                    throw Error("unexpected end of text");
                }
                char c = _text[_pos];
                // The first char selects the parser. The t, f and n branches still check the whole
                // literal, so a lone 't' fails.
                switch (c)
                {
                    case '{':
                        return ReadObject(depth + 1);
                    case '[':
                        return ReadArray(depth + 1);
                    case '"':
                        return ReadString();
                    case 't':
                        ReadLiteral("true");
                        return true;
                    case 'f':
                        ReadLiteral("false");
                        return false;
                    case 'n':
                        ReadLiteral("null");
                        return null;
                    default:
                        // A leading '+' or '.' falls through to the error below.
                        if (c == '-' || (c >= '0' && c <= '9'))
                        {
                            return ReadNumber();
                        }
                        throw Error("unexpected character '" + c + "'");
                }
            }

            private Dictionary<string, object> ReadObject(int depth)
            {
                // With the top container at depth 1, up to 128 nested objects and arrays are
                // accepted, and the 129th throws before anything inside it is read.
                if (depth > MaxDepth)
                {
                    throw Error("nesting deeper than " + MaxDepth.ToString(CultureInfo.InvariantCulture));
                }
                // Keys are compared ordinally, so "Id" and "id" are distinct properties.
                var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                _pos++;
                SkipWhitespace();
                // Peek returns '\0' past the end, so unterminated input ends in a FormatException
                // rather than an index exception.
                if (Peek() == '}')
                {
                    _pos++;
                    return obj;
                }
                while (true)
                {
                    SkipWhitespace();
                    // A trailing comma such as {"a":1,} fails here, because every comma must be
                    // followed by another name.
                    if (Peek() != '"')
                    {
                        throw Error("expected a property name");
                    }
                    int keyAt = _pos;
                    string key = ReadString();
                    // A duplicate name is an error rather than last-one-wins. _pos is moved back
                    // so the message points at the second occurrence.
                    if (obj.ContainsKey(key))
                    {
                        _pos = keyAt;
                        throw Error("duplicate property \"" + key + "\"");
                    }
                    SkipWhitespace();
                    Expect(':');
                    SkipWhitespace();
                    // A value keeps this object's depth; ReadValue adds one only when the value is
                    // itself an object or array.
                    obj[key] = ReadValue(depth);
                    SkipWhitespace();
                    char c = Peek();
                    if (c == ',')
                    {
                        _pos++;
                        continue;
                    }
                    if (c == '}')
                    {
                        _pos++;
                        return obj;
                    }
                    throw Error("expected ',' or '}'");
                }
            }

            private List<object> ReadArray(int depth)
            {
                if (depth > MaxDepth)
                {
                    throw Error("nesting deeper than " + MaxDepth.ToString(CultureInfo.InvariantCulture));
                }
                var list = new List<object>();
                _pos++;
                SkipWhitespace();
                if (Peek() == ']')
                {
                    _pos++;
                    return list;
                }
                while (true)
                {
                    SkipWhitespace();
                    // As with objects, a trailing comma such as [1,] is rejected, here by
                    // ReadValue when it meets the ']'.
                    list.Add(ReadValue(depth));
                    SkipWhitespace();
                    char c = Peek();
                    if (c == ',')
                    {
                        _pos++;
                        continue;
                    }
                    if (c == ']')
                    {
                        _pos++;
                        return list;
                    }
                    throw Error("expected ',' or ']'");
                }
            }

            private string ReadString()
            {
                _pos++;
                // The builder is created only at the first backslash; a string with no escapes
                // comes back as a single Substring.
                StringBuilder sb = null;
                int runStart = _pos;
                while (true)
                {
                    if (_pos >= _text.Length)
                    {
                        throw Error("unterminated string");
                    }
                    char c = _text[_pos];
                    if (c == '"')
                    {
                        // Appends the last unescaped run; on the fast path this run is the whole
                        // string.
                        string tail = _text.Substring(runStart, _pos - runStart);
                        _pos++;
                        return sb == null ? tail : sb.Append(tail).ToString();
                    }
                    // Raw chars below U+0020, such as a literal newline, must be escaped in JSON.
                    // DEL and everything above are accepted as they are.
                    if (c < ' ')
                    {
                        throw Error("control character in string");
                    }
                    if (c != '\\')
                    {
                        _pos++;
                        continue;
                    }
                    if (sb == null)
                    {
                        sb = new StringBuilder();
                    }
                    // Flushes the run before the backslash, then decodes one escape, and a new run
                    // starts after it.
                    sb.Append(_text, runStart, _pos - runStart);
                    _pos++;
                    if (_pos >= _text.Length)
                    {
                        throw Error("unterminated escape");
                    }
                    char e = _text[_pos++];
                    switch (e)
                    {
                        case '"':
                            sb.Append('"');
                            break;
                        case '\\':
                            sb.Append('\\');
                            break;
                        case '/':
                            sb.Append('/');
                            break;
                        case 'b':
                            sb.Append('\b');
                            break;
                        case 'f':
                            sb.Append('\f');
                            break;
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case 't':
                            sb.Append('\t');
                            break;
                        case 'u':
                            // A pair written as two escapes (\ud83d\ude00) lands as two chars in order.
                            sb.Append(ReadHex4());
                            break;
                        default:
                            // Steps back so the error position points at the bad escape letter
                            // rather than past it.
                            _pos--;
                            throw Error("invalid escape '\\" + e + "'");
                    }
                    runStart = _pos;
                }
            }

            private char ReadHex4()
            {
                // Exactly four hex digits are required: running out of text fails here, and a
                // non-hex char fails in the loop.
                if (_pos + 4 > _text.Length)
                {
                    throw Error("short \\u escape");
                }
                int code = 0;
                for (int i = 0; i < 4; i++)
                {
                    char h = _text[_pos + i];
                    int digit;
                    if (h >= '0' && h <= '9')
                    {
                        digit = h - '0';
                    }
                    else if (h >= 'a' && h <= 'f')
                    {
                        digit = h - 'a' + 10;
                    }
                    else if (h >= 'A' && h <= 'F')
                    {
                        digit = h - 'A' + 10;
                    }
                    else
                    {
                        throw Error("bad hex digit in \\u escape");
                    }
                    // Example: "00e9" builds 0, 0, 14 and then 0xe9, the char é.
                    code = (code << 4) | digit;
                }
                _pos += 4;
                // Four hex digits never exceed 0xFFFF, so the cast loses nothing; lone surrogates
                // from escapes are kept as they are.
                return (char)code;
            }

            private double ReadNumber()
            {
                // The scan enforces JSON number syntax before double.Parse sees the token: an
                // optional minus, an integer part, an optional fraction and an optional exponent.
                int start = _pos;
                if (Peek() == '-')
                {
                    _pos++;
                }
                // A single zero may form the whole integer part; a digit right after it is caught
                // by the check that follows the exponent.
                if (Peek() == '0')
                {
                    _pos++;
                }
                else if (IsDigit(Peek()))
                {
                    while (IsDigit(Peek()))
                    {
                        _pos++;
                    }
                }
                else
                {
                    throw Error("expected a digit");
                }
                if (Peek() == '.')
                {
                    _pos++;
                    if (!IsDigit(Peek()))
                    {
                        throw Error("expected a digit after '.'");
                    }
                    while (IsDigit(Peek()))
                    {
                        _pos++;
                    }
                }
                if (Peek() == 'e' || Peek() == 'E')
                {
                    _pos++;
                    if (Peek() == '+' || Peek() == '-')
                    {
                        _pos++;
                    }
                    if (!IsDigit(Peek()))
                    {
                        throw Error("expected a digit in the exponent");
                    }
                    while (IsDigit(Peek()))
                    {
                        _pos++;
                    }
                }
                // A digit can only follow here after a lone leading 0 with no fraction or
                // exponent, so "01" and "-05" are rejected.
                if (IsDigit(Peek()))
                {
                    throw Error("leading zero in a number");
                }
                string token = _text.Substring(start, _pos - start);
                double value;
                try
                {
                    // The token is already validated, so these styles only need to admit its sign,
                    // point and exponent. A tiny value such as 1e-400 parses to 0 without error.
                    value = double.Parse(token, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                        CultureInfo.InvariantCulture);
                }
                catch (OverflowException)
                {
                    // Depending on the runtime, a token such as 1e400 either throws
                    // OverflowException here or parses to infinity below; both paths report the
                    // same error at the number's start.
                    _pos = start;
                    throw Error("number out of range");
                }
                if (double.IsInfinity(value) || double.IsNaN(value))
                {
                    _pos = start;
                    throw Error("number out of range");
                }
                return value;
            }

            private void ReadLiteral(string literal)
            {
                // Compares the literal against the text at the current position, so a literal cut
                // short at the end of text also fails.
                if (string.CompareOrdinal(_text, _pos, literal, 0, literal.Length) != 0)
                {
                    throw Error("invalid literal");
                }
                // Only the literal is consumed. Text right after it, as in "nullx", is left to the
                // caller, which reports it.
                _pos += literal.Length;
            }

            private void Expect(char c)
            {
                if (Peek() != c)
                {
                    throw Error("expected '" + c + "'");
                }
                _pos++;
            }

            private char Peek()
            {
                // '\0' serves as the end marker. A real NUL in the text matches no expected char,
                // so it also ends in an error.
                return _pos < _text.Length ? _text[_pos] : '\0';
            }

            private static bool IsDigit(char c)
            {
                return c >= '0' && c <= '9';
            }

            private void SkipWhitespace()
            {
                while (_pos < _text.Length)
                {
                    char c = _text[_pos];
                    // Only the four JSON whitespace chars count; a non-breaking space or other
                    // Unicode space is an error.
                    if (c != ' ' && c != '\t' && c != '\n' && c != '\r')
                    {
                        return;
                    }
                    _pos++;
                }
            }

            private FormatException Error(string what)
            {
                // The position is a zero-based char index into the text, giving messages such as
                // "JSON: expected ':' at 5".
                return new FormatException("JSON: " + what + " at " + _pos.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
