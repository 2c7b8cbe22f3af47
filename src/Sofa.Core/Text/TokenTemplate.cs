/*
 * Expands brace tokens in a template and supplies the file-name and ASCII helpers its filters use.
 * Render scans left to right: Close finds the matching brace, Parse splits the body into name,
 * argument and filters, and Apply resolves the value and runs the filters, calling Render again
 * for a default fallback. Tokens walks the same syntax without resolving anything. Text that does
 * not parse as a token is copied unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Sofa.Core.Localization;

namespace Sofa.Core.Text
{
    /// <summary>
    /// Name templates: <c>{Name}</c>, <c>{Name:arg}</c>, <c>{Name:arg|filter|filter…}</c>.
    /// The resolver gets (name, arg) and returns the value, or null when it does not know the token: then the
    /// built-in tokens are tried (<c>{Date:format}</c>, <c>{User}</c>), and a token nobody knows stays as written.
    /// Filters: <c>upper</c>, <c>lower</c>, <c>trim</c>, <c>ascii</c>, <c>safe</c> and <c>default=…</c> (used when the
    /// value is empty or unknown; it may hold tokens itself, e.g. <c>{Prop:PartNo|default={FileName}}</c>).
    /// </summary>
    public static class TokenTemplate
    {
        private sealed class Token
        {
            public string Name;
            public string Arg;
            public List<string> Filters = new List<string>();
        }

        public static string Render(string template, Func<string, string, string> resolver)
        {
            if (string.IsNullOrEmpty(template)) return template ?? "";
            var sb = new StringBuilder(template.Length);
            int i = 0;
            while (i < template.Length)
            {
                int end;
                Token t;
                // Close returns -1 for an unbalanced brace, which the "> i" test rejects; a
                // rejected '{' is copied alone and scanning resumes after it, so in "{a{Date}" the
                // "{a" is copied and "{Date}" is still treated as a token.
                if (template[i] == '{' && (end = Close(template, i)) > i && (t = Parse(template.Substring(i + 1, end - i - 1))) != null)
                {
                    string value = Apply(t, resolver);
                    // A null value means nothing produced text, not even a default filter, so the
                    // token stays exactly as written, braces included.
                    sb.Append(value ?? template.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else sb.Append(template[i++]);
            }
            return sb.ToString();
        }

        /// <summary>Token names of a template, in order (those inside a <c>default=</c> too).</summary>
        public static IEnumerable<string> Tokens(string template)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(template)) return names;
            for (int i = 0; i < template.Length; i++)
            {
                int end;
                Token t;
                // Same acceptance test as Render; built-in and unknown names are listed too, and
                // repeats are kept.
                if (template[i] != '{' || (end = Close(template, i)) < 0 || (t = Parse(template.Substring(i + 1, end - i - 1))) == null) continue;
                names.Add(t.Name);
                // Eight is the length of "default=", so "{Prop:PartNo|default={FileName}}" lists
                // "Prop" and then "FileName".
                foreach (string f in t.Filters.Where(f => f.StartsWith("default=", StringComparison.OrdinalIgnoreCase)))
                    names.AddRange(Tokens(f.Substring(8)));
                // The loop's increment then steps past the closing brace, so tokens nested in a
                // default filter are not listed twice.
                i = end;
            }
            return names;
        }

        /// <summary>Replaces the characters Windows does not allow in a file name with '_'.</summary>
        public static string SafeFileName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c);
            return sb.ToString().Trim();
        }

        /// <summary>Folds letters with diacritics to plain ASCII letters (ç→c, ğ→g, ı→i, İ→I, ö→o, ş→s, ü→u, é→e …).</summary>
        public static string ToAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length);
            // Form D splits a letter like é into e plus a combining accent, a non-spacing mark
            // that is dropped below; the switch covers letters that have no such decomposition.
            foreach (char c in s.Normalize(NormalizationForm.FormD))
            {
                switch (c)
                {
                    case 'ı': sb.Append('i'); continue;
                    case 'ß': sb.Append("ss"); continue;
                    case 'æ': sb.Append("ae"); continue;
                    case 'Æ': sb.Append("AE"); continue;
                    case 'ø': sb.Append('o'); continue;
                    case 'Ø': sb.Append('O'); continue;
                    case 'đ': sb.Append('d'); continue;
                    case 'Đ': sb.Append('D'); continue;
                    case 'ł': sb.Append('l'); continue;
                    case 'Ł': sb.Append('L'); continue;
                }
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        // ---------------------------------------------------------------- inside

        private static string Apply(Token t, Func<string, string, string> resolver)
        {
            // Built-ins are tried only when the resolver is absent or returns null.
            string value = resolver?.Invoke(t.Name, t.Arg) ?? BuiltIn(t.Name, t.Arg);
            foreach (string f in t.Filters)
            {
                string name = f.Trim();
                if (name.StartsWith("default=", StringComparison.OrdinalIgnoreCase))
                {
                    // Render never returns null, so after a default filter the value is at least
                    // ""; "{X|default=}" with an unknown X yields "" rather than the literal
                    // token.
                    if (string.IsNullOrWhiteSpace(value)) value = Render(name.Substring(8), resolver);
                    continue;
                }
                if (value == null) continue;
                switch (name.ToLowerInvariant())
                {
                    // Case mapping follows the UI culture, so under Turkish "i" upper-cases to
                    // "İ".
                    case "upper": value = value.ToUpper(L.Culture); break;
                    case "lower": value = value.ToLower(L.Culture); break;
                    case "trim": value = value.Trim(); break;
                    case "ascii": value = ToAscii(value); break;
                    case "safe": value = SafeFileName(value); break;
                }
            }
            return value;
        }

        private static string BuiltIn(string name, string arg)
        {
            switch (name.ToLowerInvariant())
            {
                // The argument is a .NET date format string; the invariant culture keeps the
                // output independent of the UI language.
                case "date": return DateTime.Now.ToString(string.IsNullOrEmpty(arg) ? "yyyy-MM-dd" : arg, CultureInfo.InvariantCulture);
                case "user": return Environment.UserName;
                default: return null;
            }
        }

        /// <summary>Index of the '}' that closes the '{' at <paramref name="open"/> (nested braces counted), or -1.</summary>
        private static int Close(string s, int open)
        {
            // The scan starts on the opening brace itself, so it returns once that brace is
            // balanced, skipping over nested tokens such as those in a default filter.
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}' && --depth == 0) return i;
            }
            return -1;
        }

        /// <summary>Splits "Name:arg|filter|filter" at the top level; null when it is no token.</summary>
        private static Token Parse(string body)
        {
            var parts = new List<string>();
            // Depth tracking keeps a '|' inside a nested token, as in "default={A|upper}", from
            // splitting the outer body.
            int depth = 0, start = 0;
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '{') depth++;
                else if (body[i] == '}') depth--;
                else if (body[i] == '|' && depth == 0) { parts.Add(body.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(body.Substring(start));

            string head = parts[0];
            int colon = head.IndexOf(':');
            var t = new Token
            {
                Name = (colon < 0 ? head : head.Substring(0, colon)).Trim(),
                Arg = colon < 0 ? null : head.Substring(colon + 1),
            };
            // An empty name or any character outside letters, digits, space, '_', '.', '#' and '-'
            // rejects the token, so "{a+b}" stays literal.
            if (t.Name.Length == 0 || t.Name.Any(c => !(char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '.' || c == '#' || c == '-'))) return null;
            // Braces may appear in filters, where default templates need them, but never in the
            // argument.
            if (t.Arg != null && t.Arg.IndexOfAny(new[] { '{', '}' }) >= 0) return null;
            t.Filters.AddRange(parts.Skip(1));
            return t;
        }
    }
}
