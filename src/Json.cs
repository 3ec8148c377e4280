/*
 * Turns the layout file's values into JSON text and back. Writing walks the value recursively by
 * its runtime type, appending to one StringBuilder. Parsing is recursive descent over the string
 * with one index passed by ref. Each helper starts at the current index, consumes what it
 * recognises and leaves the index just past it. Any mismatch becomes a FormatException from Bad
 * that carries the offending character and its position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MonitorAlign
{
    /// <summary>
    /// Just enough JSON for the layout file: objects are Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, numbers double, plus bool, string and null.
    /// </summary>
    internal static class Json
    {
        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// Numbers must be boxed as double; an int or long value falls through to the
        /// ArgumentException, as does any other unlisted type.
        /// </summary>
        static void Write(StringBuilder sb, object v)
        {
            if (v == null) sb.Append("null");
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            // "R" writes whole numbers without a fraction, so 1920.0 comes out as 1920.
            else if (v is double) sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is string) WriteString(sb, (string)v);
            else if (v is Dictionary<string, object>)
            {
                sb.Append('{');
                bool first = true;
                // Entries come out in the dictionary's enumeration order, with a comma before
                // every entry but the first.
                foreach (var kv in (Dictionary<string, object>)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (v is List<object>)
            {
                sb.Append('[');
                bool first = true;
                foreach (var item in (List<object>)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
            }
            else throw new ArgumentException("json: cannot write " + v.GetType().Name);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    // Other control characters as \u escapes; everything else, Korean included,
                    // is written as it is.
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Throws FormatException on anything that is not one complete JSON value.</summary>
        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("json: no text");
            int i = 0;
            object v = Value(text, ref i);
            // Whitespace after the value is allowed, but anything else left over throws: for "1 2"
            // the index stops at 2 and Bad reports '2'.
            Space(text, ref i);
            if (i != text.Length) throw Bad(text, i);
            return v;
        }

        static object Value(string s, ref int i)
        {
            Space(s, ref i);
            // Empty or all-whitespace text reaches this point and throws "unexpected end".
            if (i >= s.Length) throw Bad(s, i);
            char c = s[i];
            if (c == '{')
            {
                var m = new Dictionary<string, object>();
                i++;
                Space(s, ref i);
                // An empty object is handled before the loop, so inside it a key is always
                // required; "{"a":1,}" fails because '}' is not a quote.
                if (i < s.Length && s[i] == '}') { i++; return m; }
                while (true)
                {
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(s, i);
                    string key = Text(s, ref i);
                    Space(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key overwrites the earlier value, so the last one wins.
                    m[key] = Value(s, ref i);
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return m;
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++;
                Space(s, ref i);
                // The same holds for arrays; a trailing comma, as in "[1,]", sends ']' to Number,
                // which throws.
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return a;
                }
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // Anything not matched above is tried as a number, so an unknown word throws from
            // Number at its first character.
            return Number(s, ref i);
        }

        /// <summary>
        /// Called with i on the opening quote; returns the decoded text with i just past the
        /// closing quote.
        /// </summary>
        static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;   // the opening quote
            while (true)
            {
                if (i >= s.Length) throw Bad(s, i);
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Bad(s, i);
                char e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out code)) throw Bad(s, i);
                        sb.Append((char)code);
                        i += 4;
                        break;
                    // The error points at the unknown escape letter, one position before i.
                    default: throw Bad(s, i - 1);
                }
            }
        }

        static double Number(string s, ref int i)
        {
            // -? digits (. digits)? ([eE] [+-]? digits)?
            int start = i;
            if (i < s.Length && s[i] == '-') i++;
            if (!Digits(s, ref i)) throw Bad(s, start);
            // A fraction or exponent marker must be followed by at least one digit, so "1." and
            // "1e" throw; a lone "-" throws at its start.
            if (i < s.Length && s[i] == '.') { i++; if (!Digits(s, ref i)) throw Bad(s, i); }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                if (!Digits(s, ref i)) throw Bad(s, i);
            }
            // Only the scanned span goes to double.Parse, with the invariant culture so the
            // decimal separator is always '.'.
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static bool Digits(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            // True only when at least one digit was consumed.
            return i > start;
        }

        static bool Word(string s, ref int i, string w)
        {
            // Matches the word by ordinal comparison without checking what follows, so in "truex"
            // it consumes "true" and the leftover x fails later.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static void Expect(string s, ref int i, char c)
        {
            // Throws at the current position when the text has ended or holds a different
            // character.
            if (i >= s.Length || s[i] != c) throw Bad(s, i);
            i++;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped.
        /// </summary>
        static void Space(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        static FormatException Bad(string s, int i)
        {
            // Past the end there is no character to show, so a separate message is used.
            return new FormatException(i < s.Length ? "json: unexpected '" + s[i] + "' at " + i : "json: unexpected end");
        }
    }
}
