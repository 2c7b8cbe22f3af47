/*
 * Turns naming templates into file names and subfolder paths from one FlatNameData record. Resolve
 * maps each token name, case-insensitively, to its text. FileName and Folder render the template
 * through TokenTemplate, and Clean strips separators from each token value so no value can add a
 * folder level. Unique then settles collisions against a set the caller shares across a batch.
 */
using System;
using System.IO;
using System.Linq;

namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>Şablon belirteçlerinin çözümü — panelin önizlemesi ile üretim
    /// motoru aynı kodu kullanır; iki ayrı uygulama aynı ismi üretmez.</summary>
    internal static class SpTemplate
    {
        /// <summary>{Name[:Arg]} belirteçlerini verir; bilinmeyen belirteç null,
        /// bilinip boş olan boş döner.</summary>
        public static string Resolve(FlatNameData d, string name, string arg, int decimals, string decSep)
        {
            switch (name.ToLowerInvariant())
            {
                case "filename": return d.FileName;
                case "config": return d.Config;
                // The suffix appears only when there is more than one configuration and a name
                // exists, e.g. ConfigCount 3 with Config "A" gives "-A", while a single
                // configuration gives "".
                case "configsuffix": return (d.ConfigCount <= 1 || string.IsNullOrEmpty(d.Config)) ? "" : "-" + d.Config;
                case "body": return d.Body;
                case "bodysuffix": return (d.BodyCount <= 1 || string.IsNullOrEmpty(d.Body)) ? "" : "-" + d.Body;
                // A zero or negative thickness gives an empty string rather than "0".
                case "thickness": return d.ThicknessMm > 0 ? SpNum.Format(d.ThicknessMm, decimals, decSep) : "";
                case "material": return d.Material ?? "";
                // Quantity always uses two decimals, ignoring the decimals argument.
                case "qty": return SpNum.Format(d.Qty, 2, decSep);
                case "seq":
                    if (string.IsNullOrEmpty(arg)) return d.Seq.ToString();
                    // The argument is a .NET numeric format, so Seq 7 with "000" gives "007"; an
                    // invalid format falls back to the plain number.
                    try { return d.Seq.ToString(arg, System.Globalization.CultureInfo.InvariantCulture); }
                    catch (FormatException) { return d.Seq.ToString(); }
                case "prop":
                    if (string.IsNullOrEmpty(arg)) return "";
                    return d.Prop?.Invoke(arg) ?? "";
                default: return null;
            }
        }

        /// <summary>Tam-belirteçli ad üretimi. Yolda kalan ayırıcılar ‘_’,
        /// geçersiz karakterler de ‘_’.</summary>
        public static string FileName(string template, FlatNameData d, int decimals = 2, string decSep = ".")
        {
            var s = Sofa.Core.Text.TokenTemplate.Render(template, (n, a) => Clean(Resolve(d, n, a, decimals, decSep)));
            // Separators are replaced again after rendering because literal template text can also
            // contain them; an all-blank result falls back to the source file name.
            s = Sofa.Core.Text.TokenTemplate.SafeFileName(s.Replace('\\', '_').Replace('/', '_'));
            return string.IsNullOrWhiteSpace(s) ? Sofa.Core.Text.TokenTemplate.SafeFileName(d.FileName) : s;
        }

        /// <summary>Alt klasör deseni. ‘\\’ ve ‘/’ klasör ayırıcısıdır; her
        /// parça ayrı temizlenip ‘..’ gibi geçişlerden arındırılır.</summary>
        public static string Folder(string template, FlatNameData d, int decimals = 2, string decSep = ".")
        {
            if (string.IsNullOrWhiteSpace(template)) return "";
            var s = Sofa.Core.Text.TokenTemplate.Render(template, (n, a) => Clean(Resolve(d, n, a, decimals, decSep)));
            // Only literal separators in the template create folders, since Clean already replaced
            // those inside token values; empty, "." and ".." segments are dropped.
            var parts = s.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Sofa.Core.Text.TokenTemplate.SafeFileName(p.Trim()))
                .Where(p => !string.IsNullOrWhiteSpace(p) && p != "." && p != "..");
            return string.Join("\\", parts);
        }

        /// <summary>
        /// Null passes through unchanged so an unknown token stays distinguishable from an empty
        /// one.
        /// </summary>
        private static string Clean(string v) =>
            v == null ? null : Sofa.Core.Text.TokenTemplate.SafeFileName(v.Replace('\\', '_').Replace('/', '_'));

        /// <summary>Çakışan yolda ‘_2’, ‘_3’ son eki verip önce ekleneni korur.</summary>
        public static string Unique(string fullPath, System.Collections.Generic.ISet<string> used)
        {
            string dir = Path.GetDirectoryName(fullPath) ?? "";
            string name = Path.GetFileNameWithoutExtension(fullPath);
            string ext = Path.GetExtension(fullPath);
            var candidate = fullPath;
            // If "out\a.dxf" is taken, "out\a_2.dxf" is tried, then "_3" and so on; the result is
            // added to the set, so later calls with the same set avoid it. Matching follows the
            // set's own comparer.
            for (int n = 2; used.Contains(candidate); n++) candidate = Path.Combine(dir, name + "_" + n + ext);
            used.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Each entry corresponds to a case in Resolve; Seq and Prop are shown with sample
        /// arguments.
        /// </summary>
        public static readonly string[] FlatTokens =
            { "{FileName}", "{Config}", "{ConfigSuffix}", "{Body}", "{BodySuffix}", "{Thickness}",
              "{Material}", "{Qty}", "{Seq:000}", "{Prop:Ad}" };
    }
}
