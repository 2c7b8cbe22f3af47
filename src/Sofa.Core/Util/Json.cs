/*
 * Wraps JavaScriptSerializer for serializing, deserializing and reading loose JSON objects, and
 * adds a hand-written pass that lays out its compact output with indentation. Each call builds a
 * fresh serializer with no length cap and a recursion limit of 256.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace Sofa.Core.Util
{
    /// <summary>JSON over <see cref="JavaScriptSerializer"/>: members typed <c>object</c> come back as
    /// <c>Dictionary&lt;string, object&gt;</c> (objects) or <c>object[]</c> (arrays).</summary>
    public static class Json
    {
        private static JavaScriptSerializer Serializer()
            => new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };

        public static string Serialize(object value) => Serializer().Serialize(value);

        public static string SerializeIndented(object value) => Indent(Serialize(value));

        /// <summary>Blank text gives default(T).</summary>
        public static T Deserialize<T>(string json)
            => string.IsNullOrWhiteSpace(json) ? default(T) : Serializer().Deserialize<T>(json);

        /// <summary>The top-level JSON object as a dictionary; <see cref="FormatException"/> when the text is no object.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            // Any top-level value that isn't an object fails the cast and throws FormatException;
            // for example, [1,2] comes back as object[].
            var d = Serializer().DeserializeObject(json ?? "") as Dictionary<string, object>;
            if (d == null) throw new FormatException("JSON object expected");
            return d;
        }

        /// <summary>The value under <paramref name="key"/> as text, or <paramref name="fallback"/> when missing or null.</summary>
        public static string Str(Dictionary<string, object> d, string key, string fallback)
        {
            if (d == null || key == null || !d.TryGetValue(key, out object v) || v == null) return fallback;
            // Invariant culture keeps numbers culture-neutral: a stored 1.5 gives "1.5" even where
            // the decimal separator is a comma.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Lays compact JSON out with two-space indentation (strings are copied untouched).</summary>
        private static string Indent(string json)
        {
            var sb = new StringBuilder(json.Length * 2);
            int level = 0;
            bool inString = false;
            // Single pass over the compact text. Example: {"a":[1,2],"b":{}} becomes { alone on
            // the first line, then "a": [ indented two spaces, 1, and 2 each indented four, ] back
            // at two, "b": {} kept whole, and } at column zero.
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    sb.Append(c);
                    // An escaped character is copied together with its backslash, so an escaped
                    // quote inside a string doesn't end it.
                    if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                    else if (c == '"') inString = false;
                    continue;
                }
                switch (c)
                {
                    case '"': inString = true; sb.Append(c); break;
                    case '{':
                    case '[':
                        sb.Append(c);
                        // Empty containers stay on one line; the closing bracket is consumed here
                        // so the case below doesn't dedent for it.
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']')) { sb.Append(json[++i]); break; }
                        NewLine(sb, ++level);
                        break;
                    case '}':
                    case ']': NewLine(sb, --level); sb.Append(c); break;
                    case ',': sb.Append(c); NewLine(sb, level); break;
                    case ':': sb.Append(": "); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Math.Max keeps a negative level from unbalanced input at zero indentation.
        /// </summary>
        private static void NewLine(StringBuilder sb, int level) => sb.Append(Environment.NewLine).Append(' ', Math.Max(0, level) * 2);
    }
}
