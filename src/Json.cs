/*
 * Turns JSON text into those trees and back. Parse hands one cursor by ref through Value and its
 * helpers, and each helper reads what it recognises and leaves the cursor just past it. On
 * anything else they throw FormatException with the position. Write renders a tree compactly, or
 * with WritePretty indents it two spaces a level. Obj, Arr, Get and the typed getters let callers
 * walk a parsed tree without casts, giving null or a fallback wherever a member is missing or has
 * another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Fenvafen.Launcher
{
    // JSON as plain trees: objects are Dictionary<string, object>, arrays List<object>, integers
    // long, other numbers double, then strings, bools and null.
    internal static class Json
    {
        public static object Parse(string text)
        {
            int at = 0;
            object value = Value(text, ref at);
            Space(text, ref at);
            // Only whitespace may follow the value: for "1 2", Value stops after the 1, Space
            // moves the cursor to 2, and since that is not the length 3 the text is refused.
            if (at != text.Length) throw new FormatException("text after the value at " + at);
            return value;
        }

        public static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object>; }
        public static List<object> Arr(object value) { return value as List<object>; }

        /// <summary>
        /// A null object, a missing key and a member that is JSON null all give null, so calls like
        /// Obj(Get(root, "run")) chain without checks.
        /// </summary>
        public static object Get(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        // The member when it has that type, else the fallback.
        public static string Str(Dictionary<string, object> obj, string key, string fallback)
        {
            string value = Get(obj, key) as string;
            return value ?? fallback;
        }

        public static bool Bool(Dictionary<string, object> obj, string key, bool fallback)
        {
            object value = Get(obj, key);
            return value is bool ? (bool)value : fallback;
        }

        public static long Int(Dictionary<string, object> obj, string key, long fallback)
        {
            object value = Get(obj, key);
            // Only a long counts: 5.0, 1e3 or an integer too big for long parse as double and give
            // the fallback.
            return value is long ? (long)value : fallback;
        }

        public static string Write(object value)
        {
            StringBuilder text = new StringBuilder();
            Write(text, value, null);
            return text.ToString();
        }

        public static string WritePretty(object value)
        {
            StringBuilder text = new StringBuilder();
            Write(text, value, "");
            return text.ToString();
        }

        // indent null writes everything on one line.
        private static void Write(StringBuilder text, object value, string indent)
        {
            // Each level nests two spaces deeper; inner stays null in compact mode, and that null
            // is what the appends below test.
            string inner = indent == null ? null : indent + "  ";
            Dictionary<string, object> obj = value as Dictionary<string, object>;
            List<object> arr = value as List<object>;
            if (value == null) text.Append("null");
            else if (value is string) Quote(text, (string)value);
            else if (value is bool) text.Append((bool)value ? "true" : "false");
            else if (value is long || value is int) text.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            else if (value is double) text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (obj != null)
            {
                text.Append('{');
                int i = 0;
                foreach (KeyValuePair<string, object> member in obj)
                {
                    if (i++ > 0) text.Append(',');
                    if (inner != null) text.Append('\n').Append(inner);
                    Quote(text, member.Key);
                    text.Append(inner != null ? ": " : ":");
                    Write(text, member.Value, inner);
                }
                // The closing brace goes on its own line only after members, so an empty object
                // stays {} in pretty output too.
                if (inner != null && i > 0) text.Append('\n').Append(indent);
                text.Append('}');
            }
            else if (arr != null)
            {
                text.Append('[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) text.Append(',');
                    if (inner != null) text.Append('\n').Append(inner);
                    Write(text, arr[i], inner);
                }
                if (inner != null && arr.Count > 0) text.Append('\n').Append(indent);
                text.Append(']');
            }
            else throw new ArgumentException("not a JSON value: " + value.GetType().Name);
        }

        private static void Quote(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') text.Append('\\').Append(c);
                else if (c == '\n') text.Append("\\n");
                else if (c == '\r') text.Append("\\r");
                else if (c == '\t') text.Append("\\t");
                else if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4"));
                else text.Append(c);
            }
            text.Append('"');
        }

        private static void Space(string text, ref int at)
        {
            while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\n' || text[at] == '\r')) at++;
        }

        private static object Value(string text, ref int at)
        {
            // Dispatches on the first non-space character: brace, bracket or quote first, then the
            // three literal words, and anything else is tried as a number.
            Space(text, ref at);
            if (at >= text.Length) throw new FormatException("the text ends early");
            char c = text[at];
            if (c == '{')
            {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                at++;
                Space(text, ref at);
                // An empty object returns here; past this point a name must follow every comma, so
                // a trailing comma as in {"a":1,} fails at the name check.
                if (at < text.Length && text[at] == '}') { at++; return obj; }
                while (true)
                {
                    Space(text, ref at);
                    if (at >= text.Length || text[at] != '"') throw new FormatException("a name expected at " + at);
                    string key = Quoted(text, ref at);
                    Space(text, ref at);
                    Expect(text, ref at, ':');
                    // A repeated name overwrites the earlier value, so the last one wins.
                    obj[key] = Value(text, ref at);
                    Space(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    Expect(text, ref at, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                List<object> arr = new List<object>();
                at++;
                Space(text, ref at);
                if (at < text.Length && text[at] == ']') { at++; return arr; }
                while (true)
                {
                    // A trailing comma as in [1,] ends here: Value finds ']', no word matches, and
                    // Number throws on the empty text.
                    arr.Add(Value(text, ref at));
                    Space(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    Expect(text, ref at, ']');
                    return arr;
                }
            }
            if (c == '"') return Quoted(text, ref at);
            // Words are matched as prefixes, ordinally, and what follows is left to the caller, so
            // "truex" fails later in Parse as text after the value.
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;
            return Number(text, ref at);
        }

        private static void Expect(string text, ref int at, char c)
        {
            if (at >= text.Length || text[at] != c) throw new FormatException("'" + c + "' expected at " + at);
            at++;
        }

        private static bool Word(string text, ref int at, string word)
        {
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        private static object Number(string text, ref int at)
        {
            int start = at;
            if (at < text.Length && text[at] == '-') at++;
            // Scans a loose run of digits, points, exponent letters and exponent signs; whole
            // stays true only when every scanned character after an optional leading minus is a
            // digit.
            bool whole = true;
            while (at < text.Length && (char.IsDigit(text[at]) || text[at] == '.' || text[at] == 'e' || text[at] == 'E'
                || ((text[at] == '+' || text[at] == '-') && (text[at - 1] == 'e' || text[at - 1] == 'E'))))
            {
                if (!char.IsDigit(text[at])) whole = false;
                at++;
            }
            string number = text.Substring(start, at - start);
            long integer;
            double real;
            // A whole number that fits is a long; one that overflows, such as
            // 99999999999999999999, falls through and becomes the double 1E+20.
            if (whole && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer)) return integer;
            // The last character must be a digit, so "1." and "2e" are refused before
            // double.TryParse sees them, while "1.5e-3" gives 0.0015.
            if (number.Length > 0 && char.IsDigit(number[number.Length - 1])
                && double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return real;
            throw new FormatException("a value expected at " + start);
        }

        private static string Quoted(string text, ref int at)
        {
            StringBuilder value = new StringBuilder();
            // Skips the opening quote, which the caller has already seen.
            at++;
            while (true)
            {
                if (at >= text.Length) throw new FormatException("a string without its end");
                char c = text[at++];
                if (c == '"') return value.ToString();
                // Raw control characters, a literal newline among them, are refused inside
                // strings; they must come escaped.
                if (c < ' ') throw new FormatException("a control character in a string at " + (at - 1));
                if (c != '\\') { value.Append(c); continue; }
                if (at >= text.Length) throw new FormatException("a string without its end");
                char escaped = text[at++];
                switch (escaped)
                {
                    case '"': case '\\': case '/': value.Append(escaped); break;
                    case 'b': value.Append('\b'); break;
                    case 'f': value.Append('\f'); break;
                    case 'n': value.Append('\n'); break;
                    case 'r': value.Append('\r'); break;
                    case 't': value.Append('\t'); break;
                    case 'u':
                        int code;
                        // Exactly four hex digits are required, and AllowHexSpecifier takes no
                        // sign or prefix.
                        if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw new FormatException("a bad \\u escape at " + at);
                        value.Append((char)code);
                        at += 4;
                        break;
                    default: throw new FormatException("a bad escape at " + (at - 1));
                }
            }
        }
    }
}
