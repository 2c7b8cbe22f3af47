/*
 * Builds a package folder of files for the active model, inside the flow's output folder or the
 * model's folder, and can also zip it. Run gathers candidates from up to three sources: files the
 * flow already produced, pattern matches in the folder of each referenced file, and the model
 * files with their same-name drawings. It then drops anything already inside the destination and
 * removes duplicates by full path. Each file is copied into a subfolder built by RenderRule, and
 * name clashes get a number. CreateZip packs the result, and the folder and zip paths are left in
 * the context bag for later blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Sw;
using NorroBex.Host;
using NorroBex.Modules.BomCraft;

// PfCollectBlock — one folder with every file the build is going to need
// (and optionally a zip of it).

namespace NorroBex.Modules.PackFlow
{
    /// <summary>
    /// Settings edited by EditOptions and read by Run; every field is copied back from the dialog
    /// on confirm.
    /// </summary>
    public sealed class PfCollectOptions
    {
        /// <summary>Subfolder created next to the model for the package.</summary>
        public string SubFolder { get; set; } = "Package";
        /// <summary>Take the files the flow produced itself.</summary>
        public bool IncludeProduced { get; set; } = true;
        /// <summary>Search-based collection: walk the assembly tree and pick
        /// files matching the patterns inside each component's own folder.</summary>
        public bool SearchComponentFolders { get; set; } = true;
        /// <summary>semicolon-separated patterns, relative to the component folder</summary>
        public string Patterns { get; set; } = "*.pdf; *.dxf; *.dwg; *.step; *.stp";
        /// <summary>keep only files whose name starts with the component name</summary>
        public bool OnlyComponentNames { get; set; } = true;
        /// <summary>Also copy the SolidWorks files themselves (model + same-name drawing).</summary>
        public bool IncludeSwFiles { get; set; }
        /// <summary>Subfolder placement RULE evaluated per file: {Ext}\{Source} or
        /// {Ext}\{Component} — builds a directory tree under the package.</summary>
        public string FolderRule { get; set; } = "{Ext}";
        /// <summary>
        /// When false, a target that already exists on disk is reported as skipped instead of being
        /// replaced.
        /// </summary>
        public bool Overwrite { get; set; } = true;
        /// <summary>Produce a .zip next to the package folder.</summary>
        public bool Zip { get; set; }
        /// <summary>Zip name template — {FileName} is the model name.</summary>
        public string ZipName { get; set; } = "{FileName}_Package";
        /// <summary>
        /// Only acts when Zip is set, and is ignored when the package folder is the base folder
        /// itself.
        /// </summary>
        public bool DeleteFolderAfterZip { get; set; }
    }

    sealed class PfCollectBlock : IFlowBlock
    {
        public string Id { get { return "packflow.collect"; } }
        public string ProductCode { get { return "PACKFLOW"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "PF.Block.Collect"; } }
        public string DescriptionKey { get { return "PF.Block.CollectDesc"; } }
        public Type OptionsType { get { return typeof(PfCollectOptions); } }

        public object CreateDefaultOptions() { return new PfCollectOptions(); }

        /// <summary>
        /// Shows one dialog for all options; a cancelled dialog returns false and leaves the
        /// options object unchanged.
        /// </summary>
        public bool EditOptions(object options)
        {
            var o = (PfCollectOptions)options;
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 620, new FormField[]
            {
                new FormField { Key = "sub", Label = L.T("BC.Block.SubFolder"), Value = o.SubFolder },
                new FormField { Key = "prod", Label = L.T("PF.Collect.Produced"), Kind = FieldKind.Check, Checked = o.IncludeProduced },
                new FormField { Key = "search", Label = L.T("PF.Collect.Search"), Kind = FieldKind.Check, Checked = o.SearchComponentFolders },
                new FormField { Key = "pat", Label = L.T("PF.Collect.Patterns"), Value = o.Patterns, Hint = L.T("PF.Collect.PatternsHint") },
                new FormField { Key = "names", Label = L.T("PF.Collect.OnlyNames"), Kind = FieldKind.Check, Checked = o.OnlyComponentNames },
                new FormField { Key = "sw", Label = L.T("PF.Collect.SwFiles"), Kind = FieldKind.Check, Checked = o.IncludeSwFiles },
                new FormField { Key = "rule", Label = L.T("PF.Collect.FolderRule"), Value = o.FolderRule, Hint = L.T("PF.Collect.FolderRuleHint") },
                new FormField { Key = "over", Label = L.T("PF.Collect.Overwrite"), Kind = FieldKind.Check, Checked = o.Overwrite },
                new FormField { Key = "zip", Label = L.T("PF.Collect.Zip"), Kind = FieldKind.Check, Checked = o.Zip },
                new FormField { Key = "zipname", Label = L.T("PF.Collect.ZipName"), Value = o.ZipName },
                new FormField { Key = "del", Label = L.T("PF.Collect.DeleteAfterZip"), Kind = FieldKind.Check, Checked = o.DeleteFolderAfterZip },
            });
            if (d == null) return false;
            o.SubFolder = d["sub"];
            o.IncludeProduced = d.Checked("prod");
            o.SearchComponentFolders = d.Checked("search");
            o.Patterns = d["pat"];
            o.OnlyComponentNames = d.Checked("names");
            o.IncludeSwFiles = d.Checked("sw");
            o.FolderRule = d["rule"];
            o.Overwrite = d.Checked("over");
            o.Zip = d.Checked("zip");
            o.ZipName = d["zipname"];
            o.DeleteFolderAfterZip = d.Checked("del");
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            // A null options object runs with the defaults.
            var o = (PfCollectOptions)options ?? new PfCollectOptions();
            if (ctx.Model == null) throw new InvalidOperationException(L.T("Sw.NoActiveDoc"));
            var job = ctx.Job;
            // The flow's output folder wins; without one, the package goes beside the model file.
            string baseDir = string.IsNullOrWhiteSpace(ctx.OutputFolder)
                ? Path.GetDirectoryName(ctx.Model.GetPathName()) : ctx.OutputFolder;
            // An empty SubFolder packages straight into the base folder, which the zip and delete
            // steps below account for.
            string dest = string.IsNullOrWhiteSpace(o.SubFolder)
                ? baseDir : Path.Combine(baseDir, o.SubFolder.Trim());
            string topName = Path.GetFileNameWithoutExtension(ctx.Model.GetPathName());

            // ---- 1. candidate files ----------------------------------
            job.SetCurrent(L.T("PF.Collect.Scanning"));
            // Produced files carry an empty component, so a {Component} segment in the folder rule
            // disappears for them.
            var candidates = new List<(string File, string Component)>();
            if (o.IncludeProduced)
                candidates.AddRange(ctx.ProducedFiles.Where(File.Exists).Select(f => (f, "")));

            // component's own folder(s)
            var allPaths = ctx.AllFiles().Where(p => !string.IsNullOrEmpty(p) && !p.Contains("^")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (o.SearchComponentFolders)
            {
                var patterns = UiKit.SplitList(o.Patterns).ToList();
                // Grouping by folder means each directory is scanned once per pattern, and the
                // names of the files referenced from that folder become the prefixes to match.
                foreach (var byDir in allPaths.GroupBy(p => Path.GetDirectoryName(p) ?? "", StringComparer.OrdinalIgnoreCase))
                {
                    job.Check();
                    if (!Directory.Exists(byDir.Key)) continue;
                    // Longest names come first so the most specific prefix wins: with "Bracket"
                    // and "Bracket-2" in one folder, "Bracket-2_rev.pdf" is assigned to
                    // "Bracket-2".
                    var compNames = byDir.Select(Path.GetFileNameWithoutExtension)
                        .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(n => n.Length).ToList();
                    foreach (var pat in patterns)
                    {
                        List<string> found;
                        // A pattern that cannot be enumerated in this folder is skipped without
                        // stopping the scan.
                        try { found = Directory.EnumerateFiles(byDir.Key, pat, SearchOption.TopDirectoryOnly).ToList(); }
                        catch { continue; }
                        foreach (var f in found)
                        {
                            string fn = Path.GetFileNameWithoutExtension(f);
                            string comp = compNames.FirstOrDefault(n => fn.StartsWith(n, StringComparison.OrdinalIgnoreCase));
                            // With the name filter off, unmatched files are still collected with
                            // an empty component.
                            if (o.OnlyComponentNames && comp == null) continue;
                            candidates.Add((f, comp ?? ""));
                        }
                    }
                }
            }

            // the SolidWorks files themselves (model + same-name drawing)
            if (o.IncludeSwFiles)
                foreach (var src in allPaths)
                {
                    // A model file is its own component, so {Component} resolves to its own name.
                    if (File.Exists(src)) candidates.Add((src, Path.GetFileNameWithoutExtension(src)));
                    // A null result means there is no drawing to add.
                    string draw = SwDocs.SameNameDrawing(src);
                    if (draw != null) candidates.Add((draw, Path.GetFileNameWithoutExtension(src)));
                }

            // don't collect what already lives in the destination (a second
            // run would otherwise pull our own output back in)
            string destFull = Path.GetFullPath(dest).TrimEnd('\\') + "\\";
            // Grouping keeps the first occurrence, so a file found by several routes keeps the
            // component from the earliest source: produced files first, then the folder search,
            // then the model files.
            candidates = candidates
                .Where(c => !Path.GetFullPath(c.File).StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                .GroupBy(c => Path.GetFullPath(c.File), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();

            // ---- 2. copy ---------------------------------------------
            job.Total = candidates.Count;
            Directory.CreateDirectory(dest);
            int copied = 0;
            // Holds the targets claimed in this run; clashes with files left from earlier runs are
            // handled by Overwrite instead.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in candidates)
            {
                job.Check();
                job.SetCurrent(Path.GetFileName(c.File));
                try
                {
                    string rel = RenderRule(o.FolderRule, c.File, c.Component, topName);
                    string target = string.IsNullOrWhiteSpace(rel) ? dest : Path.Combine(dest, rel);
                    Directory.CreateDirectory(target);
                    string dst = Path.Combine(target, Path.GetFileName(c.File));
                    // Two "A.pdf" files from different folders that land in the same subfolder
                    // become "A.pdf" and "A (2).pdf", and a third becomes "A (3).pdf".
                    for (int n = 2; used.Contains(dst); n++)
                        dst = Path.Combine(target, Path.GetFileNameWithoutExtension(c.File) + " (" + n + ")" + Path.GetExtension(c.File));
                    // The name stays claimed even if the copy is skipped or fails, so later files
                    // never reuse it.
                    used.Add(dst);
                    // Step is called here because continue bypasses the Step at the end of the
                    // loop.
                    if (File.Exists(dst) && !o.Overwrite) { job.Skip(c.File, L.T("PF.Collect.Exists")); job.Step(); continue; }
                    // The overwrite flag is passed as true because the Overwrite option was
                    // already checked above.
                    File.Copy(c.File, dst, true);
                    // Clearing read-only lets a later run overwrite or delete the copy; a failure
                    // here does not count against the copy.
                    try { File.SetAttributes(dst, File.GetAttributes(dst) & ~FileAttributes.ReadOnly); } catch { }
                    copied++;
                }
                catch (Exception ex) { job.Error(c.File, ex); }
                job.Step();
            }
            job.Ok(dest, L.F("PF.Collect.Copied", copied));

            // ---- 3. zip ----------------------------------------------
            if (o.Zip)
            {
                // Only {FileName} is resolved in the zip name; if the result is blank,
                // "<model>_Package" is used.
                string zipName = TokenTemplate.SafeFileName(RenderTop(o.ZipName, topName));
                if (string.IsNullOrWhiteSpace(zipName)) zipName = topName + "_Package";
                // The zip goes in the base folder, beside the package folder; when both are the
                // same folder, CreateZip leaves the zip out of its own entries.
                string zip = Path.Combine(baseDir, zipName + ".zip");
                job.SetCurrent(Path.GetFileName(zip));
                CreateZip(dest, zip);
                ctx.ProducedFiles.Add(zip);
                ctx.Bag["collect.zip"] = zip;
                job.Ok(zip, L.T("PF.Collect.Zipped"));
                // The path comparison prevents deletion when the package was written straight into
                // the base folder, since that would remove the model's folder.
                if (o.DeleteFolderAfterZip &&
                    !string.Equals(Path.GetFullPath(dest).TrimEnd('\\'), Path.GetFullPath(baseDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete is only a warning, because the zip has already been written.
                    try { Directory.Delete(dest, true); } catch (Exception ex) { job.Warn(dest, ex.GetBaseException().Message); }
                }
            }
            ctx.Bag["collect.folder"] = dest;
        }

        /// <summary>
        /// Resolves only {FileName} to the model name; every other token is passed back to
        /// TokenTemplate as null.
        /// </summary>
        static string RenderTop(string template, string topName)
        {
            return TokenTemplate.Render(template ?? "", (n, _) =>
                string.Equals(n, "FileName", StringComparison.OrdinalIgnoreCase) ? topName : null);
        }

        /// <summary>{Ext} / {Source} / {Component} / {FileName} → one relative path (may be empty).</summary>
        public static string RenderRule(string rule, string file, string component, string topName)
        {
            // An empty rule places files directly in the package folder.
            if (string.IsNullOrWhiteSpace(rule)) return "";
            // Example: rule "{Ext}\{Component}", file "C:\Work\Frame\Bracket-2_rev.pdf" and
            // component "Bracket-2" give "PDF\Bracket-2". The result is split on both slash kinds,
            // each segment is made file-name safe, and empty, "." and ".." segments are dropped.
            var parts = TokenTemplate.Render(rule, (n, _) =>
            {
                switch (n.ToLowerInvariant())
                {
                    case "ext":       return Path.GetExtension(file).TrimStart('.').ToUpperInvariant();
                    // Name of the folder that directly holds the file.
                    case "source":    return Path.GetFileName(Path.GetDirectoryName(file) ?? "");
                    case "component": return component ?? "";
                    case "filename":  return topName;
                    default:          return null;
                }
            }).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
              .Select(TokenTemplate.SafeFileName)
              .Where(p => !string.IsNullOrWhiteSpace(p) && p != "." && p != "..");
            return string.Join("\\", parts);
        }

        /// <summary>
        /// Zips every file under the folder, with entry paths relative to it; an existing zip at
        /// the target path is deleted first so that CreateNew can succeed.
        /// </summary>
        public static void CreateZip(string folder, string zipPath)
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // Example: for "C:\Out\Package" (14 characters) the prefix is 15, so
            // "C:\Out\Package\PDF\A.pdf" becomes the entry "PDF/A.pdf".
            int prefix = Path.GetFullPath(folder).TrimEnd('\\').Length + 1;
            using (var fs = new FileStream(zipPath, FileMode.CreateNew))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, false, System.Text.Encoding.UTF8))
                foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // Skips the archive itself when it is written inside the folder being zipped.
                    if (string.Equals(Path.GetFullPath(f), Path.GetFullPath(zipPath), StringComparison.OrdinalIgnoreCase)) continue;
                    // Zip entry names use forward slashes as separators.
                    var entry = zip.CreateEntry(Path.GetFullPath(f).Substring(prefix).Replace('\\', '/'), CompressionLevel.Optimal);
                    // Keeps each file's modification time in the archive.
                    entry.LastWriteTime = File.GetLastWriteTime(f);
                    using (var src = File.OpenRead(f)) using (var dst = entry.Open()) src.CopyTo(dst);
                }
        }
    }
}
