using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sofa.Core.Text;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// The values one output name is built from: the source file, its configuration, format, level and
    /// sheet, plus property readers. Tokens: {FileName} {Format} {Config} {LevelNo} {Sheet} {SheetNo}
    /// {Prop:Name} {CfgProp:Name} {ModelProp:Name}; extra values (e.g. {AsmName} {Group} {Missing}) by name.
    /// </summary>
    internal sealed class DpNameContext
    {
        public string Path;
        public string Config = "", Format = "", LevelNo = "", Sheet = "";
        public int SheetNo;
        public Func<string, string> Prop, CfgProp, ModelProp;
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DpNameContext(string path) { Path = path ?? ""; }

        public DpNameContext Copy()
        {
            var c = (DpNameContext)MemberwiseClone();
            c.Values = new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase);
            return c;
        }

        /// <summary>Value of one token; null for a token it does not know (the placeholder then stays).</summary>
        public string Resolve(string token, string arg = null)
        {
            switch ((token ?? "").Trim().ToLowerInvariant())
            {
                case "filename": return System.IO.Path.GetFileNameWithoutExtension(Path);
                case "format": return Format ?? "";
                case "config": return Config ?? "";
                case "levelno": return LevelNo ?? "";
                case "sheet": return Sheet ?? "";
                case "sheetno": return SheetNo > 0 ? SheetNo.ToString(CultureInfo.InvariantCulture) : "";
                case "prop": return Prop?.Invoke(arg) ?? "";
                case "cfgprop": return CfgProp?.Invoke(arg) ?? "";
                case "modelprop": return ModelProp?.Invoke(arg) ?? "";
            }
            return Values.TryGetValue(token ?? "", out var v) ? v ?? "" : null;
        }
    }

    /// <summary>Output names and folders from templates, overwrite handling and natural ordering.</summary>
    internal static class DpNaming
    {
        /// <summary>"Part 5" before "Part 10"; case-insensitive.</summary>
        public static readonly IComparer<string> Natural = Comparer<string>.Create(CompareNatural);

        public static int CompareNatural(string a, string b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }

        /// <summary>Entries split on any of the separator characters, trimmed, empty ones dropped.</summary>
        public static List<string> SplitList(string s, string separators)
        {
            if (string.IsNullOrWhiteSpace(s)) return new List<string>();
            return s.Split((separators ?? ";").ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        public static string Render(string template, DpNameContext ctx)
        {
            return TokenTemplate.Render(template ?? "", (name, arg) => ctx.Resolve(name, arg));
        }

        /// <summary>File name (no extension) from the template; the source file name when it renders empty.</summary>
        public static string FileName(string template, DpNameContext ctx)
        {
            var name = TokenTemplate.SafeFileName(Render(string.IsNullOrWhiteSpace(template) ? "{FileName}" : template, ctx)).Trim();
            return name.Length > 0 ? name : TokenTemplate.SafeFileName(ctx.Resolve("FileName"));
        }

        /// <summary>Relative folder from a template: each segment rendered and cleaned, empty and ".." dropped.</summary>
        public static string RelativeFolder(string template, DpNameContext ctx)
        {
            if (string.IsNullOrWhiteSpace(template)) return "";
            var parts = template.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => TokenTemplate.SafeFileName(Render(p, ctx)).Trim())
                .Where(p => p.Length > 0 && p != "." && p != "..");
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }

        /// <summary>
        /// Output folder of a rule. NextToFile: the source's folder; Subfolder: a folder under it;
        /// Fixed: an absolute folder, or one under <paramref name="fixedRoot"/>. A given
        /// <paramref name="overrideRoot"/> (a flow's output folder) takes the place of every root.
        /// </summary>
        public static string OutputFolder(string mode, string folder, DpNameContext ctx, string fixedRoot, string overrideRoot = null)
        {
            string m = (mode ?? "Subfolder").ToLowerInvariant();
            string rel = m == "nexttofile" ? "" : RelativeFolder(folder, ctx);
            if (!string.IsNullOrWhiteSpace(overrideRoot)) return Path.Combine(overrideRoot, rel);
            if (m == "fixed")
            {
                var f = (folder ?? "").Trim();
                if (Path.IsPathRooted(f.Split('{')[0]))
                {
                    var root = Path.GetPathRoot(f);
                    return Path.Combine(root, RelativeFolder(f.Substring(root.Length), ctx));
                }
                return Path.Combine(string.IsNullOrWhiteSpace(fixedRoot) ? Path.GetDirectoryName(ctx.Path) ?? "" : fixedRoot, rel);
            }
            return Path.Combine(Path.GetDirectoryName(ctx.Path) ?? "", rel);
        }

        /// <summary>
        /// Applies the overwrite mode to a wanted path: Overwrite keeps it, Skip gives null when it exists,
        /// Rename adds " (2)", " (3)" … A path already produced in this run (<paramref name="reserved"/>)
        /// is never written twice. The returned path is reserved.
        /// </summary>
        public static string ApplyOverwrite(string path, string mode, HashSet<string> reserved, Func<string, bool> exists = null)
        {
            exists = exists ?? File.Exists;
            string m = (mode ?? "Overwrite").ToLowerInvariant();
            string result = path;
            if (m == "skip")
            {
                if (reserved.Contains(path) || exists(path)) return null;
            }
            else if (reserved.Contains(path) || (m == "rename" && exists(path)))
            {
                string dir = Path.GetDirectoryName(path) ?? "", name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
                for (int n = 2; reserved.Contains(result) || exists(result); n++)
                    result = Path.Combine(dir, name + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + ext);
            }
            reserved.Add(result);
            return result;
        }
    }
}
