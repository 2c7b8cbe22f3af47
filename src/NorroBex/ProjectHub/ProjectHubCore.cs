/*
 * Models a bill-of-materials tree in which each node stands for one file and carries per-format
 * output records, renders naming templates into folder names, relative subfolder paths and
 * sequence-numbered names, and rates output files as current, stale or missing. PhOutputRules uses
 * PhNaming.RelativePath to place outputs under a format's subfolder template, and the states it
 * evaluates are read back by IsProblem, Summarize and Jobs. Jobs turns nodes into export jobs
 * deduplicated per file id and format name. PhSql builds connection strings for the vault database
 * and quotes identifiers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sofa.Core.Text;

namespace Sofa.ProjectHub
{
    // ==============================================================
    // Document-Explorer-Schicht: ein BOM-Knoten je Datei, Ausgaben
    // (Outputs) und Unterknoten (Children).
    // ==============================================================
    internal sealed class PhOutputInfo
    {
        /// <summary>
        /// GetOutput matches this name against the requested format name, ignoring case.
        /// </summary>
        public string Format { get; set; }
        public PhOutputState State { get; set; }
        public bool Linked { get; set; }              // FM_FileReference
        public int FileId { get; set; }
        public int FolderId { get; set; }
        public string Path { get; set; }
        public int Version { get; set; }
        public DateTime? Date { get; set; }
        public int SourceVersion { get; set; }         // FM_FileReference.Version
        public string CheckedOutBy { get; set; }
    }

    /// <summary>
    /// Node trees can list the same file several times; Flatten reduces them to one node per
    /// FileId.
    /// </summary>
    internal sealed class PhBomNode
    {
        public int FileId { get; set; }
        public int FolderId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public PhFileKind Kind { get; set; }
        public string Configuration { get; set; }
        public int Quantity { get; set; }              // Instanzanzahl
        public string State { get; set; }
        public string Revision { get; set; }
        public DateTime? RevisionDate { get; set; }
        public int Version { get; set; }
        public DateTime? VersionDate { get; set; }
        public string CheckedOutBy { get; set; }
        /// <summary>
        /// Missing outputs only count as problems when this is true; see IsProblem, Summarize and
        /// Jobs.
        /// </summary>
        public bool InProject { get; set; }            // unter diesem Projekt-Ordner?
        /// <summary>
        /// Keys ignore case, so Value("Material") and Value("MATERIAL") reach the same entry.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<PhOutputInfo> Outputs { get; set; } = new List<PhOutputInfo>();
        public List<PhBomNode> Children { get; set; } = new List<PhBomNode>();

        public PhOutputInfo GetOutput(string format)
        {
            // Returns the first output whose format equals the argument, ignoring case, or null
            // when none exists; Jobs treats null as "no evaluated output".
            return Outputs.FirstOrDefault(o => string.Equals(o.Format, format, StringComparison.OrdinalIgnoreCase));
        }

        public string Value(string variable)
        {
            string v;
            // A null variable, an absent key and a stored null all yield "", so callers never
            // receive null.
            return variable != null && Values.TryGetValue(variable, out v) ? (v ?? "") : "";
        }

        public static PhFileKind KindOf(string path)
        {
            // The extension is lower-cased first, so "A.SLDPRT" is a Part; a null path or a path
            // without an extension gives Other.
            switch ((System.IO.Path.GetExtension(path ?? "") ?? "").ToLowerInvariant())
            {
                case ".sldasm": return PhFileKind.Assembly;
                case ".sldprt": return PhFileKind.Part;
                case ".slddrw": return PhFileKind.Drawing;
                default: return PhFileKind.Other;
            }
        }

        /// <summary>Eindeutige Liste aller Knoten (jede Datei einmal).</summary>
        public static List<PhBomNode> Flatten(PhBomNode root)
        {
            var seen = new HashSet<int>(); var list = new List<PhBomNode>();
            // Depth-first, parent before children; the first node seen for a FileId is kept and
            // later ones are dropped, though their children are still walked.
            void Walk(PhBomNode n) { if (n == null) return; if (seen.Add(n.FileId)) list.Add(n); foreach (var c in n.Children) { Walk(c); } }
            Walk(root);
            return list;
        }
    }

    // ==============================================================
    // Export → Job-Modell
    // ==============================================================
    internal sealed class PhExportJob
    {
        public PhBomNode Source { get; set; }
        public PhOutputFormat Format { get; set; }
    }

    internal sealed class PhExportResult
    {
        public PhExportJob Job { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public string OutputPath { get; set; }
    }

    // ==============================================================
    // Vault-Datei
    // ==============================================================
    internal sealed class PhVaultItem
    {
        public int Id { get; set; }
        public int FolderId { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// The trailing backslash is trimmed so that a folder path such as "X\Y\" yields "Y"
        /// instead of "".
        /// </summary>
        public string Name { get { return System.IO.Path.GetFileName((Path ?? "").TrimEnd('\\')); } }
        public bool IsFolder { get; set; }
        public string State { get; set; }
        public string Revision { get; set; }
        public int Version { get; set; }
        public int LocalVersion { get; set; }
        public string CheckedOutBy { get; set; }
        public override string ToString() { return Path; }
    }

    // ==============================================================
    // Naming — Vorlagen-Engine über Sofa.Core.Text.TokenTemplate.
    //   {Year} {Variable}  {Field:Name}  {Datumsvariable:yyyy-MM-dd}
    //   {Seq:000}
    // ==============================================================
    internal static class PhNaming
    {
        /// <summary>Auflösung: Extra-Werte > Year/Field > Projekt-Variablen.</summary>
        public static Func<string, string, string> Resolver(PhProject p, IDictionary<string, string> extra = null)
        {
            // Extra keys are scanned linearly, ignoring case, and win over everything, even Year;
            // a matching key with a null value yields "".
            return delegate (string name, string arg)
            {
                string v;
                if (extra != null)
                {
                    foreach (var kv in extra)
                    {
                        if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) { return kv.Value ?? ""; }
                    }
                }
                if (string.Equals(name, "Year", StringComparison.OrdinalIgnoreCase))
                {
                    // Without a project or a start date, the current local time is used; {Year}
                    // gives four digits, {Year:yy} two.
                    var d = p?.StartDate ?? DateTime.Now;
                    return d.ToString(string.IsNullOrEmpty(arg) ? "yyyy" : arg, System.Globalization.CultureInfo.InvariantCulture);
                }
                // {Field:Name} hands the argument to the project's Get; without a project the name
                // falls through and stays unresolved.
                if (string.Equals(name, "Field", StringComparison.OrdinalIgnoreCase) && p != null)
                {
                    return p.Get(arg);
                }
                if (p != null && p.Values != null && p.Values.TryGetValue(name, out v))
                {
                    // {Datumsvariable:format} → als Datum formatieren, wenn parsebar
                    if (!string.IsNullOrEmpty(arg))
                    {
                        var parsed = PhDates.Parse(v);
                        if (parsed.HasValue) { return parsed.Value.ToString(arg, System.Globalization.CultureInfo.InvariantCulture); }
                    }
                    return v ?? "";
                }
                return null; // nicht aufgelöst → Platzhalter bleibt stehen
            };
        }

        public static string Render(string template, PhProject p, IDictionary<string, string> extra = null)
        {
            // A null template renders as empty text.
            return TokenTemplate.Render(template ?? "", Resolver(p, extra));
        }

        /// <summary>Ermittelt den Ordnernamen zum Template (bereinigt; leer → null).</summary>
        public static string FolderName(string template, PhProject p)
        {
            // A blank template falls back to "{Code} - {Name}".
            var name = TokenTemplate.SafeFileName(Render(string.IsNullOrWhiteSpace(template) ? "{Code} - {Name}" : template, p));
            // Collapse and the trim clean up gaps left by empty fields: a result such as " - Beam"
            // ends as "Beam".
            name = Collapse(name).Trim(' ', '-', '_', '.');
            // null instead of "" tells the caller that no usable name remained.
            return string.IsNullOrEmpty(name) ? null : name;
        }

        /// <summary>Ordner-Unterstruktur: je Template einen relativen Pfad mit '\' (leere nicht enthalten, Duplikate entfernt).</summary>
        public static List<string> SubFolders(IEnumerable<string> templates, PhProject p)
        {
            var outList = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in templates ?? Enumerable.Empty<string>())
            {
                var rel = RelativePath(t, p);
                // Empty results are skipped; duplicates are compared ignoring case and the first
                // spelling is kept.
                if (rel.Length > 0 && seen.Add(rel)) { outList.Add(rel); }
            }
            return outList;
        }

        /// <summary>Relativer Unterordner-Pfad mit '\' (Leeres verworfen, „..“-Segmente ausgeschlossen, bereinigt).</summary>
        public static string RelativePath(string template, PhProject p, IDictionary<string, string> extra = null)
        {
            if (string.IsNullOrWhiteSpace(template)) { return ""; }
            // The template is split on both slash kinds before rendering, so each segment is
            // rendered on its own; segments that come out empty, "." or ".." are dropped, e.g.
            // "A/../{X}" with X empty gives "A".
            var parts = (template ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => TokenTemplate.SafeFileName(Render(part, p, extra)).Trim())
                .Where(part => part.Length > 0 && part != "." && part != "..");
            return string.Join("\\", parts);
        }

        // {Seq} / {Seq:000} / {Seq:000|Filter}
        private static readonly Regex SeqToken = new Regex(
            @"\{\s*Seq\s*(?::(?<fmt>[^}|]*))?(?<filters>\|[^}]*)?\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// True for {Seq}, {Seq:000} or {Seq:000|Filter}, with any casing and optional spaces
        /// around Seq.
        /// </summary>
        public static bool HasSequence(string template) { return !string.IsNullOrEmpty(template) && SeqToken.IsMatch(template); }

        public static string Next(string template, PhProject p, IEnumerable<string> existingNames, int start = 1, IDictionary<string, string> extra = null)
        {
            return Next(template, Resolver(p, extra), existingNames, start);
        }

        /// <summary>
        /// Only the first Seq token counts. The text before and after it is rendered, and each
        /// existing name that matches pre + digits + post adds its number as a candidate; the
        /// result uses the highest number + 1. Example: "{Code}-{Seq:000}" with Code "P7" and
        /// existing "P7-004", "p7-012", "P7-X" gives max 12 and returns "P7-013"; with no match and
        /// start 1 it returns "P7-001".
        /// </summary>
        public static string Next(string template, Func<string, string, string> resolver, IEnumerable<string> existingNames, int start = 1)
        {
            template = template ?? "";
            var m = SeqToken.Match(template);
            // Without a Seq token the template is simply rendered and existing names are ignored.
            if (!m.Success) { return TokenTemplate.Render(template, resolver); }
            var fmt = m.Groups["fmt"].Success ? m.Groups["fmt"].Value : "";

            // Rendering the parts around the token separately keeps the Seq token itself out of
            // the resolver.
            var pre = TokenTemplate.Render(template.Substring(0, m.Index), resolver);
            var post = TokenTemplate.Render(template.Substring(m.Index + m.Length), resolver);

            // Escaping makes rendered text such as "." or "(" match literally; the anchors require
            // the whole name to match, ignoring case.
            var rx = new Regex("^" + Regex.Escape(pre) + @"(\d+)" + Regex.Escape(post) + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // long keeps large existing numbers from overflowing; the floor of start - 1 means the
            // result is never below start, so smaller existing numbers have no effect.
            long max = start - 1;
            foreach (var name in existingNames ?? Enumerable.Empty<string>())
            {
                var mm = rx.Match(name ?? "");
                long v;
                // NumberStyles.None accepts digits only; numbers beyond the long range fail to
                // parse and are skipped.
                if (mm.Success && long.TryParse(mm.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out v))
                {
                    if (v > max) { max = v; }
                }
            }
            var seq = FormatSeq(max + 1, fmt);
            // {Seq:…|Filter} — Filter auf den eingesetzten Wert anwenden
            var filters = m.Groups["filters"].Success ? m.Groups["filters"].Value : "";
            if (filters.Length > 0)
            {
                // Filters are applied by rendering a synthetic "{V|…}" token whose resolver
                // answers only V, with the formatted number.
                seq = TokenTemplate.Render("{V" + filters + "}", (n, a) => n == "V" ? seq : null);
            }
            return pre + seq + post;
        }

        private static string FormatSeq(long value, string fmt)
        {
            // An empty format gives plain digits, e.g. 7 → "7".
            if (string.IsNullOrEmpty(fmt)) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            // Pad-Zeichen
            if (fmt.All(c => c == '0')) { return value.ToString(new string('0', fmt.Length), System.Globalization.CultureInfo.InvariantCulture); }
            // A format made only of zeros pads to its width ("000" with 7 → "007", 1234 stays
            // "1234"); any other format goes to long.ToString, and an invalid one falls back to
            // plain digits instead of throwing.
            try { return value.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        // Doppelte Leerzeichen / ungültige Kombis aus leeren Feldern glätten
        private static string Collapse(string s)
        {
            // Whitespace runs shrink to one space; then repeated " -" separators merge, e.g. "A -
            // - B" becomes "A - B".
            s = Regex.Replace(s ?? "", @"\s{2,}", " ");
            s = Regex.Replace(s, @"(?:\s-(?=\s)){2,}", " -");
            return s;
        }
    }

    // ==============================================================
    // Output-Abgleich (reine, testbare Regeln)
    //   - Ziel = Projektordner + Unterordnervorlage; mehrere verknüpfte
    //     Kandidaten -> höchste Quell-Version, dann neuester.
    // ==============================================================
    internal sealed class PhOutputCandidate
    {
        public bool Linked { get; set; }              // FM_FileReference?
        public int SourceVersionRef { get; set; }     // FM_FileReference.Version
        public DateTime? OutputDate { get; set; }
    }

    internal static class PhOutputRules
    {
        public static bool IsInFolder(string path, string folderPath)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folderPath)) { return false; }
            // The appended backslash keeps "C:\Proj" from matching "C:\Project\x"; the folder path
            // itself does not count as inside.
            return path.StartsWith(folderPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public static string NormalizeExt(string ext)
        {
            ext = (ext ?? "").Trim(); if (ext.Length == 0) { return ""; }
            // " PDF " → ".pdf", ".Step" → ".step"; blank input gives "".
            return (ext.StartsWith(".") ? ext : "." + ext).ToLowerInvariant();
        }

        public static bool IsSource(PhOutputFormat f, string path)
        {
            var ext = NormalizeExt(Path.GetExtension(path ?? ""));
            // A path without an extension yields "", which only matches a blank source-extension
            // entry.
            return f.SourceExtensions.Any(s => NormalizeExt(s) == ext);
        }

        public static bool MatchesExtension(PhOutputFormat f, string path)
        {
            var ext = NormalizeExt(Path.GetExtension(path ?? ""));
            // A path matches the format's main extension or any of its alternates, after
            // normalising both sides.
            return NormalizeExt(f.Extension) == ext || f.AlternateExtensions.Any(a => NormalizeExt(a) == ext);
        }

        /// <summary>Zielordner: Projektordner + Unterordnervorlage, wenn die Quelle dort liegt, sonst Quellordner.</summary>
        public static string TargetFolder(PhProject project, PhOutputFormat f, string sourcePath)
        {
            var projFolder = project?.FolderPath;
            // The subfolder template is only used for sources inside the project folder; "Format"
            // is passed as an extra value, so "{Format}" resolves to the format name ahead of
            // project values. Example: folder "D:\P\100", subfolder "Out\{Format}", format "PDF"
            // gives "D:\P\100\Out\PDF".
            if (!string.IsNullOrEmpty(projFolder) && IsInFolder(sourcePath, projFolder) && !string.IsNullOrWhiteSpace(f.Subfolder))
            {
                var rel = PhNaming.RelativePath(f.Subfolder, project, new Dictionary<string, string> { { "Format", f.Name } });
                if (rel.Length > 0) { return Path.Combine(projFolder, rel); }
            }
            // Otherwise, or when the subfolder renders empty, the output sits next to its source;
            // a root path has no directory and gives "".
            return Path.GetDirectoryName(sourcePath ?? "") ?? "";
        }

        public static string TargetPath(PhProject project, PhOutputFormat f, string sourcePath)
        {
            var folder = TargetFolder(project, f, sourcePath);
            // Keeps the source file's stem and swaps in the normalised main extension.
            return Path.Combine(folder, Path.GetFileNameWithoutExtension(sourcePath ?? "") + NormalizeExt(f.Extension));
        }

        public static IEnumerable<string> CandidatePaths(PhProject project, PhOutputFormat f, string sourcePath)
        {
            var folder = TargetFolder(project, f, sourcePath);
            var stem = Path.Combine(folder, Path.GetFileNameWithoutExtension(sourcePath ?? ""));
            // The main extension is yielded first, then distinct normalised alternates that differ
            // from it, lazily.
            yield return stem + NormalizeExt(f.Extension);
            foreach (var alt in f.AlternateExtensions.Select(NormalizeExt).Where(a => a.Length > 0).Distinct())
            {
                if (alt != NormalizeExt(f.Extension)) { yield return stem + alt; }
            }
        }

        /// <summary>Aktuell = Output nicht älter als Quell-Stand (Toleranz). Sonst veraltet.</summary>
        public static PhOutputState Evaluate(PhOutputCandidate c, int sourceVersion, DateTime? sourceVersionDate, int toleranceSeconds = 0)
        {
            // No candidate means Missing.
            if (c == null) { return PhOutputState.Missing; }
            if (c.Linked)
            {
                // For a referenced output, the recorded source version must reach the current one:
                // reference 3 against source 4 is Stale, 4 against 4 is Current; an unknown source
                // version (0 or less) always gives Stale.
                if (c.SourceVersionRef < sourceVersion || sourceVersion <= 0) { return PhOutputState.Stale; }
                return PhOutputState.Current;
            }
            // An unlinked output is judged by date: without an output date it is Stale, and
            // without a source date it is Current.
            if (!c.OutputDate.HasValue) { return PhOutputState.Stale; }
            if (!sourceVersionDate.HasValue) { return PhOutputState.Current; } // Quell-Version unbekannt
            // Negative tolerances count as 0. Example: output 10:00:00, source version 10:00:05,
            // tolerance 10 s gives a threshold of 09:59:55, so Current; with tolerance 0 it is
            // Stale.
            return c.OutputDate.Value >= sourceVersionDate.Value.AddSeconds(-System.Math.Max(0, toleranceSeconds))
                ? PhOutputState.Current : PhOutputState.Stale;
        }

        public static PhOutputCandidate Choose(PhOutputMatch mode, IEnumerable<PhOutputCandidate> linked, PhOutputCandidate byName)
        {
            // Outside NameOnly, the linked candidate with the highest SourceVersionRef wins, ties
            // going to the newest OutputDate, with null dates sorting last.
            var byRef = mode == PhOutputMatch.NameOnly ? null : (linked ?? Enumerable.Empty<PhOutputCandidate>())
                .OrderByDescending(c => c.SourceVersionRef).ThenByDescending(c => c.OutputDate).FirstOrDefault();
            if (byRef != null) { return byRef; }
            // ReferenceOnly returns null when nothing is linked, which Evaluate turns into
            // Missing; other modes fall back to the name match.
            return mode == PhOutputMatch.ReferenceOnly ? null : byName;
        }

        public static bool IsProblem(PhBomNode n)
        {
            // Stale outputs are always problems; missing ones only for files inside the project.
            return n.Outputs.Any(o => o.State == PhOutputState.Stale || (o.State == PhOutputState.Missing && n.InProject));
        }

        /// <summary>
        /// Counts outputs, not nodes, and skips missing outputs outside the project; nodes repeated
        /// in the input are counted again, hence the unique list.
        /// </summary>
        public static (int current, int stale, int missing) Summarize(IEnumerable<PhBomNode> unique)
        {
            int c = 0, s = 0, m = 0;
            foreach (var n in unique ?? Enumerable.Empty<PhBomNode>())
            {
                foreach (var o in n.Outputs)
                {
                    if (o.State == PhOutputState.Current) { c++; }
                    else if (o.State == PhOutputState.Stale) { s++; }
                    else if (o.State == PhOutputState.Missing && n.InProject) { m++; }
                }
            }
            return (c, s, m);
        }

        /// <summary>Eindeutige Exportjobs: pro (Datei [FileId], Format) genau einer; onlyProblems filtert.</summary>
        public static List<PhExportJob> Jobs(IEnumerable<PhBomNode> nodes, IEnumerable<PhOutputFormat> formats, bool onlyProblems)
        {
            var outList = new List<PhExportJob>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Formats are materialised once because they are enumerated again for every node.
            var fmts = formats.ToList();
            foreach (var n in nodes)
            {
                foreach (var f in fmts)
                {
                    // Only formats that list the node's extension as a source produce jobs.
                    if (!IsSource(f, n.Path)) { continue; }
                    var info = n.GetOutput(f.Name);
                    // With onlyProblems, the test mirrors IsProblem per format, and a node without
                    // an output record for the format is skipped.
                    if (onlyProblems && (info == null || (info.State != PhOutputState.Stale
                        && !(info.State == PhOutputState.Missing && n.InProject)))) { continue; }
                    // The key is FileId plus format name, ignoring case, so a file that appears
                    // several times gets one job per format.
                    if (seen.Add(n.FileId + "|" + f.Name))
                    {
                        outList.Add(new PhExportJob { Source = n, Format = f });
                    }
                }
            }
            return outList;
        }
    }

    // ==============================================================
    // SQL-Verbindung (Vault-DB).
    // ==============================================================
    internal static class PhSql
    {
        /// <summary>
        /// Sent as the application name on every connection built here.
        /// </summary>
        public const string AppName = "Sofa ProjectHub";

        public static string ConnectionString(PhSqlSettings s, string password, string database = null)
        {
            // An explicit database overrides the settings; server and database are trimmed; a
            // timeout of 0 or less becomes 10 seconds.
            var b = new SqlConnectionStringBuilder
            {
                DataSource = (s.Server ?? "").Trim(),
                InitialCatalog = (database ?? s.Database ?? "").Trim(),
                IntegratedSecurity = s.IntegratedSecurity,
                ConnectTimeout = s.ConnectTimeout > 0 ? s.ConnectTimeout : 10,
                ApplicationName = AppName,
                Encrypt = false
            };
            // User and password are only set for SQL authentication; the password comes in as an
            // argument, not from the settings.
            if (!s.IntegratedSecurity)
            {
                b.UserID = s.User ?? "";
                b.Password = password ?? "";
            }
            return b.ConnectionString;
        }

        public static string Describe(PhSqlSettings s)
        {
            // Shows the user but never the password; a missing server or database appears as "?".
            return (s.Server ?? "?") + " / " + (s.Database ?? "?") + (s.IntegratedSecurity ? " (Windows)" : " (" + s.User + ")");
        }

        /// <summary>Bezeichner escapen ('[' + Name + ']' mit Verdopplung).</summary>
        public static string QuoteName(string name) { return "[" + (name ?? "").Replace("]", "]]") + "]"; }
    }
}
