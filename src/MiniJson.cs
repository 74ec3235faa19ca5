/*
 * Parses JSON text into plain .NET values by recursive descent. Parse starts a shared cursor at
 * zero, and Value dispatches on the first non-whitespace character to Obj, Arr, Str, or the
 * literal-and-number branch. Every reader takes the cursor by ref and leaves it just past what it
 * consumed, so the caller continues from there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChaosPolymorph
{
    // Small JSON reader (Dictionary<string,object>, List<object>,
    // double, string, bool, null). Read-only.
    internal static class MiniJson
    {
        /// <summary>
        /// Only the first value is read; any text after it is never looked at.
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
            // On an empty or all-whitespace string, s[i] is past the end and the indexer throws.
            switch (s[i])
            {
                case '{': return Obj(s, ref i);
                case '[': return Arr(s, ref i);
                case '"': return Str(s, ref i);
                default:
                    // Literals are matched case-sensitively by ordinal comparison, and the length
                    // check keeps CompareOrdinal inside the string.
                    if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
                    if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
                    if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
                    // A run of sign, digit, dot or exponent characters goes to double.Parse with
                    // the invariant culture, so "1.5e3" gives 1500 on any machine; an unmatched
                    // character outside this set leaves an empty substring and double.Parse throws
                    // FormatException.
                    int start = i;
                    while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                    return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        private static Dictionary<string, object> Obj(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++; // {
            Ws(s, ref i);
            // The early check handles "{}" and "{ }", so the loop never reads a key from a closing
            // brace.
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                Ws(s, ref i);
                string key = Str(s, ref i);
                // The character after the key is taken to be the colon and skipped without being
                // checked.
                Ws(s, ref i); i++; // :
                // A repeated key overwrites the earlier value, so the last one wins.
                d[key] = Value(s, ref i);
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                // Anything other than a comma is taken as the closing brace and skipped unchecked
                // by the i++ below.
                break; // }
            }
            i++;
            return d;
        }

        private static List<object> Arr(string s, ref int i)
        {
            var l = new List<object>();
            i++; // [
            Ws(s, ref i);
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
            i++; // opening quote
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
                    default: sb.Append(e); break; // covers \" \\ \/
                }
            }
            i++; // closing quote
            return sb.ToString();
        }
    }
}
