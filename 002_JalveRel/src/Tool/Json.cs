/*
 * Handles the agent's JSON in both directions. JsonSerialize writes strings, stack traces and
 * nested dictionaries and lists as compact text through one shared escaping routine.
 * JsonDeserializer reads text back into dictionaries, lists, strings, numbers, booleans and null,
 * moving one cursor over the input. The writer adds no white space and follows the dictionaries'
 * enumeration order. The reader is recursive descent: each Read method starts at the cursor and
 * leaves it just after what it consumed, and depth is checked only on entering an object or array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace JalveRel.Tool
{
    /// <summary>
    /// Builds the JSON text the agent uploads.
    /// </summary>
    public static class JsonSerialize
    {
        /// <summary>
        /// The escaped content of a JSON string, without its quotes; null gives "".
        /// </summary>
        public static string From(string value)
        {
            // An empty value also returns early; otherwise the builder is sized slightly above the
            // input to leave room for a few escapes.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length + 16);
            Append(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// A JSON array with one string a frame: "Type.Method(file:line)".
        /// </summary>
        public static string From(StackTrace stackTrace)
        {
            StringBuilder sb = new StringBuilder(1024);
            sb.Append('[');
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                StackFrame frame = stackTrace.GetFrame(i);
                var method = frame.GetMethod();
                if (method == null) continue;
                // A comma goes before every entry except the first. Testing the builder's length
                // past the '[' still works when frames without a method are skipped.
                if (sb.Length > 1) sb.Append(',');
                sb.Append('"');
                Append(sb, string.Format("{0}.{1}({2}:{3})", method.DeclaringType == null ? string.Empty : method.DeclaringType.FullName, method.Name, frame.GetFileName(), frame.GetFileLineNumber()));
                sb.Append('"');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Members in their order, with no white space: the same text PerformanceData writes for a
        /// name object, so the server's ids can be found by it.
        /// </summary>
        public static string From(IDictionary<string, object> value)
        {
            StringBuilder sb = new StringBuilder(128);
            AppendValue(sb, value);
            return sb.ToString();
        }

        private static void AppendValue(StringBuilder sb, object value)
        {
            if (value == null)
            {
                sb.Append("null");
            }
            else if (value is string)
            {
                sb.Append('"');
                Append(sb, (string)value);
                sb.Append('"');
            }
            else if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
            }
            else if (value is IDictionary<string, object>)
            {
                sb.Append('{');
                bool first = true;
                // Members follow the dictionary's enumeration order, and each value recurses, so
                // nested dictionaries and lists are written depth first.
                foreach (var item in (IDictionary<string, object>)value)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"');
                    Append(sb, item.Key);
                    sb.Append("\":");
                    AppendValue(sb, item.Value);
                }
                sb.Append('}');
            }
            else if (value is IList)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in (IList)value)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    AppendValue(sb, item);
                }
                sb.Append(']');
            }
            else
            {
                // Anything not matched above, such as int, long or double, is formatted with the
                // invariant culture, so 1.5 stays "1.5" even under a culture that uses a decimal
                // comma.
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Appends the escaped content of a JSON string.
        /// </summary>
        public static void Append(StringBuilder sb, string value)
        {
            // A null value appends nothing, so the caller's quotes enclose an empty string.
            if (value == null) return;
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reads the collector's answers: objects as IDictionary&lt;string, object&gt; in their order,
    /// arrays as IList, whole numbers as int when they fit (else long), fractions as double.
    /// Bad JSON, or nesting deeper than maxDepth, throws.
    /// </summary>
    public class JsonDeserializer
    {
        private readonly string text;
        private readonly int maxDepth;
        /// <summary>
        /// The single cursor shared by every Read method; each one advances it past what it
        /// consumed.
        /// </summary>
        private int pos;

        private JsonDeserializer(string text, int maxDepth)
        {
            this.text = text;
            this.maxDepth = maxDepth;
        }

        /// <summary>
        /// Parses one value and then allows only white space after it: for "[1] x" the array ends
        /// at position 3, white space is skipped to position 4, and because 4 is not the length 5
        /// the parse fails there.
        /// </summary>
        public static object Deserialize(string json, int maxDepth)
        {
            if (json == null) throw new ArgumentNullException("json");
            JsonDeserializer reader = new JsonDeserializer(json, maxDepth);
            object value = reader.ReadValue(0);
            reader.SkipSpace();
            if (reader.pos != json.Length) throw reader.Fail("text after the value");
            return value;
        }

        private FormatException Fail(string what)
        {
            return new FormatException(string.Format("invalid JSON at {0}: {1}", pos, what));
        }

        private void SkipSpace()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        /// <summary>
        /// Skips white space and returns the character without consuming it; callers advance pos
        /// themselves once they have acted on it.
        /// </summary>
        private char Next()
        {
            SkipSpace();
            if (pos >= text.Length) throw Fail("unexpected end");
            return text[pos];
        }

        private void Expect(char c)
        {
            if (Next() != c) throw Fail("expected '" + c + "'");
            pos++;
        }

        private object ReadValue(int depth)
        {
            char c = Next();
            if (c == '{' || c == '[')
            {
                // Depth counts the open containers. With maxDepth 1, "[1]" parses but "[[1]]"
                // throws on the inner '['; with maxDepth 0, every object or array is rejected.
                if (depth >= maxDepth) throw Fail("nested deeper than " + maxDepth);
                return c == '{' ? (object)ReadObject(depth + 1) : ReadArray(depth + 1);
            }
            if (c == '"') return ReadString();
            // Only a '-' or a digit starts a number; ReadNumber then decides its type.
            if (c == '-' || char.IsDigit(c)) return ReadNumber();
            // Words are matched literally at the cursor, so in "[trueX]" true is read and the
            // stray X fails as a missing ',' or ']'.
            if (ReadWord("true")) return true;
            if (ReadWord("false")) return false;
            if (ReadWord("null")) return null;
            throw Fail("unexpected '" + c + "'");
        }

        private bool ReadWord(string word)
        {
            if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private IDictionary<string, object> ReadObject(int depth)
        {
            var result = new Dictionary<string, object>();
            // Steps over the '{' that ReadValue only peeked at; a '}' straight after it gives an
            // empty dictionary.
            pos++;
            if (Next() == '}') { pos++; return result; }
            while (true)
            {
                if (Next() != '"') throw Fail("expected a name");
                string key = ReadString();
                Expect(':');
                // A repeated name overwrites the earlier value, so its last occurrence wins.
                result[key] = ReadValue(depth);
                char c = Next();
                // The separator is consumed before it is checked, so an error's position points
                // just past it.
                pos++;
                if (c == '}') return result;
                if (c != ',') throw Fail("expected ',' or '}'");
            }
        }

        private IList ReadArray(int depth)
        {
            var result = new List<object>();
            pos++;
            if (Next() == ']') { pos++; return result; }
            while (true)
            {
                // Elements are parsed at the depth this array was given; only a nested container
                // raises it.
                result.Add(ReadValue(depth));
                char c = Next();
                pos++;
                if (c == ']') return result;
                if (c != ',') throw Fail("expected ',' or ']'");
            }
        }

        private string ReadString()
        {
            StringBuilder sb = new StringBuilder();
            // Skips the opening quote; the loop below copies characters until it meets an
            // unescaped quote.
            pos++;
            while (true)
            {
                if (pos >= text.Length) throw Fail("unterminated string");
                char c = text[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\')
                {
                    // Any character other than a quote or a backslash, control characters
                    // included, is copied unchanged.
                    sb.Append(c);
                    continue;
                }
                if (pos >= text.Length) throw Fail("unterminated string");
                c = text[pos++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (pos + 4 > text.Length) throw Fail("short \\u escape");
                        sb.Append((char)int.Parse(text.Substring(pos, 4), NumberStyles.HexNumber));
                        pos += 4;
                        break;
                    case '"':
                    case '\\':
                    case '/':
                        sb.Append(c);
                        break;
                    default:
                        throw Fail("bad escape");
                }
            }
        }

        private object ReadNumber()
        {
            int start = pos;
            // The scan takes digits and any of + - . e E, and the parses below decide whether the
            // text is valid; "1-2" is scanned whole, fails both parses and ends in the error.
            if (text[pos] == '-') pos++;
            while (pos < text.Length && (char.IsDigit(text[pos]) || "+-.eE".IndexOf(text[pos]) >= 0)) pos++;
            string number = text.Substring(start, pos - start);
            long whole;
            // Whole numbers are tried first: 42 returns int and 3000000000 returns long. Text such
            // as 1.5, 1e3, or a 20-digit integer beyond long's range fails here and becomes a
            // double.
            if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole))
            {
                if (whole >= int.MinValue && whole <= int.MaxValue) return (int)whole;
                return whole;
            }
            double fraction;
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out fraction)) return fraction;
            throw Fail("bad number " + number);
        }
    }
}
