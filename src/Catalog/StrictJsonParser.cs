/*
 * Parses a UTF-8 JSON document into plain .NET values. ParseUtf8 first checks the size, decodes
 * strictly and refuses a BOM, then hands the text to a Reader. The Reader walks the text with a
 * single position index, using recursive descent from ReadValue through the object, array, string
 * and number readers. Every reader starts at its first character and leaves position just past
 * what it consumed. Each error message carries the current position, counted in UTF-16 characters
 * of the decoded text, not in bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Bribetro.LostArkManager.Catalog
{
    /// <summary>
    /// A JSON number kept as its exact source token, so callers can compare and parse it
    /// themselves without any floating-point rounding.
    /// </summary>
    internal sealed class JsonNumber
    {
        /// <summary>
        /// Raw is the token exactly as it appears in the text, for example -12, 1.50 or 1e3; the
        /// last two have IsInteger false.
        /// </summary>
        internal JsonNumber(string raw, bool isInteger) { Raw = raw; IsInteger = isInteger; }
        internal string Raw { get; private set; }
        internal bool IsInteger { get; private set; }
    }

    /// <summary>
    /// RFC 8259 parser over strict UTF-8. Objects become Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, numbers JsonNumber, true/false boxed bool, null null. Duplicate keys,
    /// trailing data, invalid UTF-8 and input over the cap are refused; every refusal is an
    /// InvalidDataException.
    /// </summary>
    internal static class StrictJsonParser
    {
        /// <summary>
        /// Containers pass depth plus one to the values inside them, so a value nested inside more
        /// than 64 objects or arrays is refused, and recursion stays bounded.
        /// </summary>
        private const int MaximumDepth = 64;

        internal static object ParseUtf8(byte[] bytes, int maximumBytes)
        {
            if (bytes == null) throw new InvalidDataException("JSON 为空");
            // The cap is applied to the byte length before decoding, so oversized input is never
            // turned into a string.
            if (bytes.Length > maximumBytes) throw new InvalidDataException("JSON 超过大小上限");
            string text;
            // The second argument makes invalid byte sequences throw instead of being replaced
            // with U+FFFD; GetString leaves a leading BOM in the text as U+FEFF, which is why it
            // is checked next.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new InvalidDataException("JSON 不是合法 UTF-8"); }
            if (text.Length > 0 && text[0] == '\uFEFF') throw new InvalidDataException("JSON 不得带 BOM");
            Reader reader = new Reader(text);
            reader.SkipWhitespace();
            // Exactly one value is read; something like {} {} fails at the trailing-data check
            // below.
            object value = reader.ReadValue(0);
            reader.SkipWhitespace();
            if (!reader.AtEnd) reader.Fail("值之后还有多余数据");
            return value;
        }

        private sealed class Reader
        {
            private readonly string text;
            private int position;
            internal Reader(string value) { text = value; }
            internal bool AtEnd { get { return position >= text.Length; } }

            internal void Fail(string message)
            {
                throw new InvalidDataException("JSON 位置 " + position.ToString(CultureInfo.InvariantCulture) + "：" + message);
            }

            internal void SkipWhitespace()
            {
                // Only space, tab, line feed and carriage return are skipped; any other
                // whitespace, such as a non-breaking space, then fails as an illegal character.
                while (position < text.Length)
                {
                    char ch = text[position];
                    if (ch != ' ' && ch != '\t' && ch != '\n' && ch != '\r') return;
                    position++;
                }
            }

            internal object ReadValue(int depth)
            {
                // The depth check comes before reading anything, so even a scalar at too great a
                // depth is refused.
                if (depth > MaximumDepth) Fail("嵌套过深");
                if (AtEnd) Fail("缺少值");
                char ch = text[position];
                // The first character alone picks the reader; a leading plus sign or a dot falls
                // to the default case and fails.
                switch (ch)
                {
                    case '{': return ReadObject(depth + 1);
                    case '[': return ReadArray(depth + 1);
                    case '"': return ReadString();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                    default:
                        if (ch == '-' || (ch >= '0' && ch <= '9')) return ReadNumber();
                        Fail("非法字符");
                        return null;
                }
            }

            private void Expect(string literal)
            {
                // CompareOrdinal with a length that runs past the end of the text compares
                // unequal, so a truncated literal such as tru at the end of input fails; text such
                // as truex passes here and then fails at the caller's next check.
                if (string.CompareOrdinal(text, position, literal, 0, literal.Length) != 0) Fail("非法字面量");
                position += literal.Length;
            }

            private Dictionary<string, object> ReadObject(int depth)
            {
                Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                position++;
                SkipWhitespace();
                // The fast path for {} returns before the key loop, so an empty object never
                // reaches the first-key check.
                if (!AtEnd && text[position] == '}') { position++; return result; }
                while (true)
                {
                    SkipWhitespace();
                    // This runs after a comma as well, so a trailing comma, as in {"a":1,}, fails
                    // here.
                    if (AtEnd || text[position] != '"') Fail("对象键必须是字符串");
                    string key = ReadString();
                    if (result.ContainsKey(key)) Fail("重复的键");
                    SkipWhitespace();
                    if (AtEnd || text[position] != ':') Fail("缺少冒号");
                    position++;
                    SkipWhitespace();
                    // Depth is passed through unchanged, because ReadObject already received depth
                    // plus one for its members.
                    result.Add(key, ReadValue(depth));
                    SkipWhitespace();
                    if (AtEnd) Fail("对象未结束");
                    if (text[position] == ',') { position++; continue; }
                    if (text[position] == '}') { position++; return result; }
                    Fail("对象中缺少逗号");
                }
            }

            private List<object> ReadArray(int depth)
            {
                List<object> result = new List<object>();
                position++;
                SkipWhitespace();
                if (!AtEnd && text[position] == ']') { position++; return result; }
                while (true)
                {
                    SkipWhitespace();
                    // A trailing comma, as in [1,], reaches ReadValue at the closing bracket and
                    // fails as an illegal character.
                    result.Add(ReadValue(depth));
                    SkipWhitespace();
                    if (AtEnd) Fail("数组未结束");
                    if (text[position] == ',') { position++; continue; }
                    if (text[position] == ']') { position++; return result; }
                    Fail("数组中缺少逗号");
                }
            }

            private string ReadString()
            {
                // Skips the opening quote; the caller has already checked that it is there.
                position++;
                StringBuilder builder = new StringBuilder();
                while (true)
                {
                    if (AtEnd) Fail("字符串未结束");
                    char ch = text[position++];
                    if (ch == '"') return builder.ToString();
                    // Raw characters below 0x20 must be escaped; DEL and everything above it are
                    // accepted as they are.
                    if (ch < 0x20) Fail("字符串含控制字符");
                    if (ch != '\\') { builder.Append(ch); continue; }
                    if (AtEnd) Fail("转义未结束");
                    char escape = text[position++];
                    switch (escape)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u': builder.Append(ReadUnicodeEscape()); break;
                        default: Fail("非法转义"); break;
                    }
                }
            }

            private string ReadUnicodeEscape()
            {
                char first = ReadHex4();
                // A low surrogate cannot start a pair, and a BMP character that is not a surrogate
                // is returned alone.
                if (char.IsLowSurrogate(first)) Fail("孤立的低代理项");
                if (!char.IsHighSurrogate(first)) return first.ToString();
                if (position + 2 > text.Length || text[position] != '\\' || text[position + 1] != 'u') Fail("孤立的高代理项");
                position += 2;
                char second = ReadHex4();
                if (!char.IsLowSurrogate(second)) Fail("代理项不成对");
                return new string(new char[] { first, second });
            }

            private char ReadHex4()
            {
                // All four characters must exist before any is read. Digits are case-insensitive,
                // so 00e9 and 00E9 both give 0xE9, which is 233.
                if (position + 4 > text.Length) Fail("\\u 转义不完整");
                int value = 0;
                for (int index = 0; index < 4; index++)
                {
                    char ch = text[position++];
                    int digit = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : -1;
                    if (digit < 0) Fail("\\u 转义含非十六进制字符");
                    value = value * 16 + digit;
                }
                return (char)value;
            }

            private JsonNumber ReadNumber()
            {
                int start = position;
                bool integer = true;
                if (text[position] == '-') position++;
                if (AtEnd) Fail("数字不完整");
                // A leading zero ends the integer part, so 012 reads as the token 0 and then fails
                // at the caller's next check on the 1.
                if (text[position] == '0') position++;
                else if (text[position] >= '1' && text[position] <= '9') SkipDigits();
                else Fail("数字不完整");
                if (!AtEnd && text[position] == '.')
                {
                    integer = false;
                    position++;
                    // A dot or an exponent must be followed by at least one digit, so 1., 1e and
                    // 1e+ are all refused; either part sets integer to false.
                    if (AtEnd || !IsDigit(text[position])) Fail("小数部分不完整");
                    SkipDigits();
                }
                if (!AtEnd && (text[position] == 'e' || text[position] == 'E'))
                {
                    integer = false;
                    position++;
                    if (!AtEnd && (text[position] == '+' || text[position] == '-')) position++;
                    if (AtEnd || !IsDigit(text[position])) Fail("指数部分不完整");
                    SkipDigits();
                }
                // The token is cut from the decoded text unchanged, with no numeric conversion, so
                // very long or very precise numbers keep every digit.
                return new JsonNumber(text.Substring(start, position - start), integer);
            }

            private void SkipDigits() { while (!AtEnd && IsDigit(text[position])) position++; }
            private static bool IsDigit(char ch) { return ch >= '0' && ch <= '9'; }
        }
    }
}
