/*
 * Plans a clone of a set of SOLIDWORKS files. Each CloneItem row first gets a new name from a
 * RenameRule and then a target path and a status. ComputeNames must run before ComputeTargets,
 * because targets are built from NewName. Naming advances a counter over included rows, applies
 * find/replace, an optional token template, and the prefix and suffix, and can give drawings their
 * model's new name. Targets mirror the source subfolders under the target folder and flag empty
 * names, duplicate targets and existing files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sofa.Core.Localization;
using Sofa.Core.Text;

namespace NorroBex.Modules.WorkTools
{
    /// Yeniden adlandırma kuralı: bul/değiştir, şablon, ön ek/son ek ve sayaç.
    public sealed class RenameRule
    {
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Find { get; set; } = "";
        public string Replace { get; set; } = "";
        public string Template { get; set; } = "";
        public bool UseRegex { get; set; }
        public bool MatchCase { get; set; }
        public int CounterStart { get; set; } = 1;
        public int CounterStep { get; set; } = 1;
    }

    /// Klon sonrası yazılacak özellik: Ad = şablon.
    public sealed class PropUpdate
    {
        public bool Enabled { get; set; } = true;
        public string Name { get; set; } = "";
        public string Template { get; set; } = "";
    }

    /// Klon seçenekleri (ayarlarda saklanır).
    public sealed class CloneOptions
    {
        public RenameRule Rule { get; set; } = new RenameRule();
        public string TargetFolder { get; set; } = "";
        public bool Flatten { get; set; }
        public bool IncludeDrawings { get; set; } = true;
        public bool IncludeSuppressed { get; set; }
        public bool SkipToolbox { get; set; } = true;
        public bool SkipLibrary { get; set; } = true;
        public bool DrawingsFollowModel { get; set; } = true;
        public bool Overwrite { get; set; }
        public bool OpenResult { get; set; } = true;
        public List<string> LibraryFolders { get; set; } = new List<string>();
        public List<PropUpdate> PropertyUpdates { get; set; } = new List<PropUpdate>();
    }

    /// Klon listesinin bir satırı.
    internal sealed class CloneItem : INotifyPropertyChanged
    {
        private string _newName, _targetPath, _status = "";
        private bool _include = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string SourcePath { get; set; }
        public CloneKind Kind { get; set; }
        public string FileName => Path.GetFileName(SourcePath ?? "");
        public string Folder => Path.GetDirectoryName(SourcePath ?? "") ?? "";
        public string OrigName => Path.GetFileNameWithoutExtension(SourcePath ?? "");
        public string KindText => Kind == CloneKind.Assembly ? "ASM" : Kind == CloneKind.Part ? "PRT" : Kind == CloneKind.Drawing ? "DRW" : "";

        public bool Include { get { return _include; } set { if (_include != value) { _include = value; Changed("Include"); } } }
        public string NewName { get { return _newName; } set { if (_newName != value) { _newName = value; Changed("NewName"); } } }
        public string TargetPath { get { return _targetPath; } set { if (_targetPath != value) { _targetPath = value; Changed("TargetPath"); } } }
        public string Status { get { return _status; } set { if (_status != value) { _status = value ?? ""; Changed("Status"); } } }

        /// <summary>
        /// ManualName rows keep their NewName. ComputeNames still gives them a counter value, but
        /// it neither renames them nor lets drawings follow a model.
        /// </summary>
        public bool ManualName { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsToolbox { get; set; }
        public bool IsLibrary { get; set; }
        public long Seq { get; set; }

        /// {prop:X} için okunan değerler.
        public Dictionary<string, string> Props { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static CloneKind KindFromPath(string path)
        {
            // The extension is compared case-insensitively, so .SLDPRT and .sldprt both give Part;
            // a null path gives Other.
            switch ((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant())
            {
                case ".sldprt": return CloneKind.Part;
                case ".sldasm": return CloneKind.Assembly;
                case ".slddrw": return CloneKind.Drawing;
                default: return CloneKind.Other;
            }
        }

        private void Changed(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }

    internal static class RenameEngine
    {
        /// Kural geçerli mi? Regex açıksa "Bul" derlenebilmeli.
        public static bool Validate(RenameRule rule, out string error)
        {
            error = null;
            // The rule is checked only when regex is on and Find is non-empty. The pattern is
            // compiled without options just to catch syntax errors, and the parser's message is
            // returned in error.
            if (rule == null || !rule.UseRegex || string.IsNullOrEmpty(rule.Find)) return true;
            try { new Regex(rule.Find); return true; }
            catch (ArgumentException ex) { error = L.T("WT.Rule.Regex") + ": " + ex.Message; return false; }
        }

        /// Sıra numarası; biçim ondalık biçimdir ("000" → 007). Biçim yoksa düz sayı.
        public static string FormatSeq(long seq, string format)
        {
            // A blank format gives the plain number, and so does any format .NET rejects with
            // FormatException; a valid one such as D4 turns 7 into 0007.
            if (string.IsNullOrWhiteSpace(format)) return seq.ToString(System.Globalization.CultureInfo.InvariantCulture);
            try { return seq.ToString(format.Trim(), System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return seq.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }
    }

    /// Klon planı: yeni adlar ve hedef yollar.
    internal static class ClonePlan
    {
        /// Dahil ve elle yazılmamış satırlara kuraldan ad verir. Sayaç dahil satırlarda sırayla ilerler.
        /// Şablon belirteçleri: {Name} (bul/değiştir sonrası), {OrigName}, {Seq:fmt}, {Type}, {prop:X}.
        public static void ComputeNames(IEnumerable<CloneItem> items, CloneOptions opt, Func<CloneItem, string, string, string> propToken)
        {
            var r = opt.Rule ?? new RenameRule();
            var list = items.ToList();
            long seq = r.CounterStart;
            // A step of 0 would give every row the same number, so it becomes 1; negative steps
            // count down.
            int step = r.CounterStep == 0 ? 1 : r.CounterStep;
            foreach (var it in list)
            {
                // Excluded rows get Seq 0, do not advance the counter, and fall back to their
                // original name unless it was typed by hand.
                if (!it.Include) { it.Seq = 0; if (!it.ManualName) it.NewName = it.OrigName; continue; }
                // The number is taken before the ManualName check, so manual rows still use one
                // up. Example: with start 10 and step 5, rows A, excluded B, manual C and D get
                // A=10, B=0, C=15, D=20.
                it.Seq = seq;
                seq += step;
                if (it.ManualName) continue;
                string name = FindReplace(it.OrigName, r);
                if (!string.IsNullOrWhiteSpace(r.Template))
                {
                    var cur = it; var baseName = name;
                    name = TokenTemplate.Render(r.Template, (n, a) =>
                    {
                        // Token names match case-insensitively, with oldname and counter as
                        // aliases. The token argument is used as the Seq format, so {Seq:D3}
                        // renders 5 as 005.
                        switch ((n ?? "").ToLowerInvariant())
                        {
                            case "name": return baseName;
                            case "origname": case "oldname": return cur.OrigName;
                            case "seq": case "counter": return RenameEngine.FormatSeq(cur.Seq, a);
                            case "type": return cur.KindText;
                            // Any other token, such as prop:X, goes to propToken with the item,
                            // the token name and the argument; without a callback it resolves to
                            // null.
                            default: return propToken?.Invoke(cur, n, a);
                        }
                    });
                }
                it.NewName = TokenTemplate.SafeFileName((r.Prefix ?? "") + name + (r.Suffix ?? "")).Trim();
            }
            // Çizim, aynı adlı modelinin yeni adını alır.
            if (!opt.DrawingsFollowModel) return;
            // Included parts and assemblies are indexed by original name, ignoring case; when two
            // share a name, the first in list order wins.
            var models = list.Where(i => i.Include && i.Kind != CloneKind.Drawing)
                .GroupBy(i => i.OrigName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // This runs after all names are computed, so it overrides a drawing's own template
            // result. Example: Bracket.sldprt renamed B-001 makes Bracket.slddrw B-001 as well.
            foreach (var d in list.Where(i => i.Include && !i.ManualName && i.Kind == CloneKind.Drawing))
                if (models.TryGetValue(d.OrigName, out var m)) d.NewName = m.NewName;
        }

        private static string FindReplace(string name, RenameRule r)
        {
            if (string.IsNullOrEmpty(r.Find)) return name;
            if (r.UseRegex)
                return Regex.Replace(name, r.Find, r.Replace ?? "", r.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            // In plain mode both sides are made literal: Find is escaped and each $ in Replace is
            // doubled, so Find "A.1" with Replace "$x" turns "A.1-2" into "$x-2".
            return Regex.Replace(name, Regex.Escape(r.Find), (r.Replace ?? "").Replace("$", "$$"), r.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        }

        /// Hedef yollar ve durumlar. Düzleştirilmezse ilk (üst) belgenin klasörüne göre alt klasörler korunur;
        /// bu klasörün dışındakiler hedefin köküne gider. Sorun yoksa true.
        public static bool ComputeTargets(IEnumerable<CloneItem> items, CloneOptions opt, string folder, Func<string, bool> exists,
            string stDuplicate, string stExists, string stSkipped, string stEmpty)
        {
            var list = items.ToList();
            string root = list.Count > 0 ? list[0].Folder : "";
            var seen = new Dictionary<string, CloneItem>(StringComparer.OrdinalIgnoreCase);
            bool ok = true;
            foreach (var it in list)
            {
                if (!it.Include) { it.TargetPath = ""; it.Status = stSkipped; continue; }
                if (string.IsNullOrWhiteSpace(it.NewName)) { it.TargetPath = ""; it.Status = stEmpty; ok = false; continue; }
                string dir = folder ?? "";
                // Rows under the root keep their relative subfolder. For example, root C:\P,
                // source C:\P\sub\a.sldprt and folder D:\Out give D:\Out\sub\<NewName>.sldprt.
                // Rows outside the root, and all rows when flattened, go directly into the folder.
                if (!opt.Flatten && root.Length > 0 && IsUnder(it.SourcePath, root))
                    dir = Path.Combine(dir, it.Folder.Substring(root.Length).TrimStart('\\', '/'));
                it.TargetPath = Path.Combine(dir, it.NewName.Trim() + Path.GetExtension(it.SourcePath));
                it.Status = "";
                if (seen.TryGetValue(it.TargetPath, out var other))
                {
                    // Both this row and the row that first took the path are marked. Any later row
                    // with the same path marks that first row again.
                    it.Status = other.Status = stDuplicate;
                    ok = false;
                }
                else seen[it.TargetPath] = it;
                // Kaynağın kendisi hiçbir zaman üzerine yazılmaz.
                if (it.Status.Length == 0 && exists != null && exists(it.TargetPath)
                    && (!opt.Overwrite || string.Equals(Path.GetFullPath(it.TargetPath), Path.GetFullPath(it.SourcePath), StringComparison.OrdinalIgnoreCase)))
                {
                    it.Status = stExists;
                    ok = false;
                }
            }
            return ok;
        }

        /// Yol, klasörün içinde (veya altında) mı?
        public static bool IsUnder(string path, string folder)
        {
            // Trailing separators are dropped and a separator must follow the prefix, so C:\Pro
            // does not contain C:\Project\a.txt. A folder is not under itself, and the match
            // ignores case.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder)) return false;
            string f = folder.Trim().TrimEnd('\\', '/');
            return path.Length > f.Length && path.StartsWith(f, StringComparison.OrdinalIgnoreCase)
                && (path[f.Length] == '\\' || path[f.Length] == '/');
        }
    }
}
