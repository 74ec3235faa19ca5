using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChaosPolymorph
{
    /// <summary>
    /// Minimal JSON reader.
    /// Produces Dictionary&lt;string, object&gt; and List&lt;object&gt; structures.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Expects well-formed input: missing brackets, quotes or trailing text throw
        /// IndexOutOfRange or Format exceptions, and empty input fails at the first character.
        /// </summary>
        public static object Parse(string s)
        {
            int i = 0;
            return Value(s, ref i);
        }

        private static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // The first non-whitespace character picks the value kind; anything else is tried as a
            // literal, then as a number.
            switch (s[i])
            {
                case '{': return Obj(s, ref i);
                case '[': return Arr(s, ref i);
                case '"': return Str(s, ref i);
                default:
                    if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
                    if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
                    if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
                    int start = i;
                    while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                    // Numbers always come back as double, e.g. "3" becomes 3.0, so callers must
                    // cast from double.
                    return double.Parse(s.Substring(start, i - start),
                        NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        private static Dictionary<string, object> Obj(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++; Ws(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                Ws(s, ref i);
                string key = Str(s, ref i);
                // Skips the separator without checking that it is a colon.
                Ws(s, ref i); i++;
                // A duplicate key keeps the last value instead of throwing.
                d[key] = Value(s, ref i);
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                break;
            }
            // Consumes the closing brace, or whatever character stopped the loop.
            i++;
            return d;
        }

        private static List<object> Arr(string s, ref int i)
        {
            var l = new List<object>();
            i++; Ws(s, ref i);
            if (s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(s, ref i));
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                break;
            }
            i++;
            return l;
        }

        private static string Str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // Unknown escapes keep the character as is, which also covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            i++;
            return sb.ToString();
        }
    }
}
