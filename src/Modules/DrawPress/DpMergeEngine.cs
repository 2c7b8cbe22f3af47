/*
 * Produces merged PDF books from the drawings of a model and its components. Run gets the drawing
 * list from Collect, hands each drawing to Export to read its properties and write a single PDF,
 * groups the exported drawings with DpGrouping, and calls Book for each group and/or once for all
 * groups, depending on OutputMode. It then optionally writes an xlsx report of missing title-block
 * fields and removes the temporary PDFs. Every output path of a run passes through one shared
 * reserved set, so later files never reuse an earlier path. The returned list holds only the books
 * that merged at least one drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Backs the Merge step of DrawPress: the drawings of a model and its components are found,
    /// their title-block fields checked, each exported to PDF, grouped by the route property and
    /// merged into one book per group and/or one book for all, with cover, contents and bookmarks.
    /// </summary>
    internal static class DpMergeEngine
    {
        /// <summary>
        /// Returns the written book paths, or an empty list when there is no model or no drawing is
        /// found; a non-blank overrideRoot replaces the configured output folder.
        /// </summary>
        public static List<string> Run(DpSettings s, IModelDoc2 model, JobContext job, string overrideRoot = null)
        {
            var m = s.Merge;
            var outputs = new List<string>();
            if (model == null) { job.Warn("", L.T("Sw.NoActiveDoc")); return outputs; }

            string asmPath = model.GetPathName();
            // AsmName is stored so that each drawing context (set again in Export) and the book
            // templates can use {AsmName}.
            var asmCtx = DpSw.Context(model, asmPath, null, true);
            asmCtx.Values["AsmName"] = asmCtx.Resolve("FileName");

            var docs = Collect(model, m, asmCtx, job);
            if (docs.Count == 0) { job.Warn(asmPath, L.T("DP.NoDrawings")); return outputs; }

            // Any OutputFolderMode other than Fixed (case-insensitive) is passed on as Subfolder.
            string outFolder = !string.IsNullOrWhiteSpace(overrideRoot) ? overrideRoot
                : DpNaming.OutputFolder(Is(m.OutputFolderMode, "Fixed") ? "Fixed" : "Subfolder", m.OutputFolder, asmCtx, null);
            // When single PDFs are not kept, they go to a new GUID-named temporary folder, which
            // is deleted at the end of the run.
            string pdfFolder = m.KeepIndividualPdfs
                ? Path.Combine(outFolder, DpNaming.RelativeFolder(m.IndividualSubfolder, asmCtx))
                : Path.Combine(Path.GetTempPath(), "DrawPress", "merge", Guid.NewGuid().ToString("N"));

            // 1) each drawing to its own PDF
            job.StepName = L.T("DP.Merge.Step");
            // Progress counts one step per drawing, and Step runs even after an error, so the
            // count reaches Total.
            job.Total = docs.Count;
            var opt = DpSw.ExportOptions(s.Export);
            // The case-insensitive set of paths claimed in this run; the PDFs, books and report
            // all go through it.
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in docs)
            {
                job.Check();
                job.SetCurrent(d.DrawingPath);
                // A failure on one drawing is logged and the loop goes on; cancellation is
                // rethrown so the whole run stops.
                try { Export(d, asmCtx.Values["AsmName"], s, opt, pdfFolder, reserved, job); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { job.Error(d.DrawingPath, ex); }
                job.Step();
            }

            // 2) groups, then the books
            var groups = DpGrouping.Group(docs.Where(d => d.PdfPath != null), m);
            string mode = (m.OutputMode ?? "PerGroup").ToLowerInvariant();
            // Any mode other than "single" builds per-group books, which includes "both" and
            // unknown values; only "single" and "both" build the combined book.
            if (mode != "single")
                foreach (var g in groups)
                {
                    // Copy gives the group its own Values dictionary, so setting Group here
                    // changes neither asmCtx nor the other groups.
                    var gc = asmCtx.Copy();
                    gc.Values["Group"] = g.Name;
                    // A group's own file template is used when it is not blank; otherwise the
                    // global GroupFileTemplate applies.
                    var name = DpNaming.FileName(string.IsNullOrWhiteSpace(g.FileTemplate) ? m.GroupFileTemplate : g.FileTemplate, gc);
                    Book(g.Docs.Select(d => Entry(d, null)).ToList(), Path.Combine(outFolder, name + ".pdf"), gc, m,
                        new List<string>(), reserved, outputs, job);
                }
            if (mode == "single" || mode == "both")
            {
                var sc = asmCtx.Copy();
                sc.Values["Group"] = "";
                // In the combined book each entry carries its group name as its section, and the
                // cover lists each group's text.
                var entries = groups.SelectMany(g => g.Docs.Select(d => Entry(d, g.Name))).ToList();
                Book(entries, Path.Combine(outFolder, DpNaming.FileName(m.SingleFileTemplate, sc) + ".pdf"), sc, m,
                    groups.Select(g => g.ToString()).ToList(), reserved, outputs, job);
            }

            // 3) title-block report, clean-up
            var missing = docs.Where(d => d.Missing.Count > 0).ToList();
            // The report uses every collected drawing with missing fields, including the ones
            // excluded from the books.
            if (m.SaveFieldReport && missing.Count > 0)
            {
                try
                {
                    // Going through the reserved set means a book already written under the same
                    // name makes the report a " (2)" file instead of overwriting it.
                    var path = DpNaming.ApplyOverwrite(Path.Combine(outFolder, asmCtx.Resolve("FileName") + "-fields.xlsx"), "Overwrite", reserved);
                    var x = new XlsxWriter();
                    var sh = x.AddSheet(L.T("DP.Set.Fields"));
                    sh.Header(L.T("DP.Merge.ColDrawing"), m.GroupProperty, L.T("DP.Merge.ColMissing"));
                    foreach (var d in missing) sh.AppendRow(d.DrawingPath, d.GroupValue ?? "", string.Join(", ", d.Missing));
                    sh.AutoFit();
                    Directory.CreateDirectory(outFolder);
                    x.Save(path);
                    job.Info(L.F("DP.ReportSaved", path));
                }
                catch (Exception ex) { job.Warn("", ex.GetBaseException().Message); }
            }
            // Errors while deleting the temporary folder are swallowed and do not fail the run.
            if (!m.KeepIndividualPdfs) { try { Directory.Delete(pdfFolder, true); } catch { } }
            return outputs;
        }

        /// <summary>Drawings of the model and, for an assembly, of its components, in tree order.</summary>
        private static List<DpMergeDoc> Collect(IModelDoc2 model, DpMergeSettings m, DpNameContext asmCtx, JobContext job)
        {
            var docs = new List<DpMergeDoc>();
            // Case-insensitive, so a drawing shared by several components is added once, at its
            // first position in tree order.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string drawing, string modelPath, string level)
            {
                if (drawing == null || !seen.Add(drawing)) return;
                // Sequence records the position in collection order at the moment of adding.
                docs.Add(new DpMergeDoc { DrawingPath = drawing, ModelPath = modelPath, LevelNo = level ?? "",
                    FileName = Path.GetFileNameWithoutExtension(drawing), Sequence = docs.Count });
            }

            // A drawing model stands for itself: only that one file is used, and no search or
            // traversal runs.
            if (DpSw.IsDrawing(model)) { Add(asmCtx.Path, null, ""); return docs; }
            var index = new DpSw.DrawingIndex(m.UseSameNameDrawings, m.SearchFolder, m.SearchRecursive, m.VerifyDrawingReference);
            bool asm = DpSw.IsAssembly(model);
            // The top model's drawing is always looked up for a part, but for an assembly only
            // when IncludeTopAssembly is set; a null result from Find is dropped by Add.
            if (m.IncludeTopAssembly || !asm) Add(index.Find(asmCtx.Path), asmCtx.Path, "");
            if (asm)
            {
                job.SetCurrent(L.T("DP.Traversing"));
                foreach (var n in DpSw.TreeNodes(model, m.SkipToolbox))
                    if (m.IncludeSubAssemblies || !n.IsAssembly) Add(index.Find(n.Path), n.Path, n.LevelNo);
            }
            return docs;
        }

        /// <summary>Opens one drawing, reads its fields and exports it; <see cref="DpMergeDoc.PdfPath"/> stays null when it is left out.</summary>
        private static void Export(DpMergeDoc d, string asmName, DpSettings s, SwExportOptions opt, string pdfFolder, HashSet<string> reserved, JobContext job)
        {
            var m = s.Merge;
            // A drawing file that no longer exists is skipped before any open is attempted.
            if (!File.Exists(d.DrawingPath)) { job.Skip(d.DrawingPath, L.T("Sw.Missing")); return; }
            using (var res = SwDocs.Open(d.DrawingPath, true, false, "", true))
            {
                var doc = res.Model;
                if (doc == null) { job.Error(d.DrawingPath, L.F("Sw.OpenFailed", res.Errors)); return; }
                int rec = 0;
                // Activation errors are ignored, and the drawing is activated without a rebuild.
                try { SwDocs.App.ActivateDoc3(d.DrawingPath, true, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref rec); } catch { }

                var ctx = DpSw.Context(doc, d.DrawingPath, null, false);
                var own = ctx.Prop;
                // A missing model reader is replaced by one that returns null, so the fallback
                // chain below still works.
                var model = ctx.ModelProp ?? (_ => null);
                string src = (m.PropertySource ?? "ModelThenDrawing").ToLowerInvariant();
                // "model" reads only the model, "drawing" only the drawing, and any other value
                // tries the model first; for example, the model gives null for Route and the
                // drawing gives "Paint", so the result is "Paint".
                ctx.Prop = src == "model" ? model : src == "drawing" ? own : (name => model(name) ?? own(name));
                ctx.LevelNo = d.LevelNo;
                ctx.Values["AsmName"] = asmName;
                d.Context = ctx;
                d.GroupValue = ctx.Prop(m.GroupProperty) ?? "";
                d.OrderValue = string.IsNullOrWhiteSpace(m.OrderProperty) ? "" : ctx.Prop(m.OrderProperty) ?? "";
                d.Title = DpNaming.Render(m.BookmarkTemplate, ctx).Trim();
                // The check gets the drawing's and the model's readers separately, not the
                // combined reader built above.
                d.Missing.AddRange(DpGrouping.MissingFields(m.RequiredFields, own, model, m.EmptyMarkers));

                if (d.Missing.Count > 0)
                {
                    var list = string.Join(", ", d.Missing);
                    // Exclude returns before PdfPath is set, so the drawing is left out of the
                    // books but still shows in the field report.
                    if (Is(m.MissingAction, "Exclude")) { job.Skip(d.DrawingPath, L.F("DP.Merge.MissingFields", list)); return; }
                    job.Warn(d.DrawingPath, L.F("DP.Merge.MissingFields", list));
                }

                // Each PDF is named after its drawing; two drawings named X from different folders
                // become X.pdf and X (2).pdf.
                var pdf = DpNaming.ApplyOverwrite(Path.Combine(pdfFolder, DpNaming.FileName("{FileName}", ctx) + ".pdf"), "Overwrite", reserved);
                var r = SwExport.ExportPdf(doc, pdf, null, opt);
                if (!r.Success) { job.Error(d.DrawingPath, "Pdf: " + r.Error); return; }
                // PdfPath is set only after a successful export, and Run uses it to decide what
                // gets grouped.
                d.PdfPath = pdf;

                // Flag mode stamps red text on the first page, with {Missing} set to the list of
                // missing fields.
                if (d.Missing.Count > 0 && Is(m.MissingAction, "Flag"))
                {
                    var fc = ctx.Copy();
                    fc.Values["Missing"] = string.Join(", ", d.Missing);
                    var flag = new DpStampSettings { Text = DpNaming.Render(m.FlagText, fc), FontSize = 14, Angle = 0,
                        Opacity = 1, Position = "Top", Pages = "First", Color = "#C00000" };
                    // The stamp is written back into the same file; if it fails, the job only
                    // warns and the PDF is kept.
                    try { DpPdf.Stamp(pdf, pdf, flag); }
                    catch (Exception ex) { job.Warn(pdf, L.F("DP.Stamp.Failed", ex.GetBaseException().Message)); }
                }
                if (m.StampPdf) DpConvertEngine.StampProduced(pdf, s, job);
            }
        }

        private static DpPdfEntry Entry(DpMergeDoc d, string section)
        {
            // The bookmark title falls back to the file name when the rendered template is blank;
            // per-group books pass a null section.
            return new DpPdfEntry { Pdf = d.PdfPath, Title = string.IsNullOrWhiteSpace(d.Title) ? d.FileName : d.Title, Section = section };
        }

        /// <summary>Merges one book; cover and contents follow the settings.</summary>
        private static void Book(List<DpPdfEntry> entries, string path, DpNameContext ctx, DpMergeSettings m,
            List<string> coverLines, HashSet<string> reserved, List<string> outputs, JobContext job)
        {
            // An empty entry list writes no file and adds nothing to outputs.
            if (entries.Count == 0) return;
            // In Overwrite mode a file already on disk is replaced, but a path already claimed in
            // this run gets a numbered suffix.
            path = DpNaming.ApplyOverwrite(path, "Overwrite", reserved);
            var o = new DpPdfMergeOptions
            {
                CoverPage = m.CoverPage, TocPage = m.TocPage, Bookmarks = m.Bookmarks,
                CoverTitle = DpNaming.Render(m.CoverTitle, ctx).Trim(),
                CoverSubtitle = DpNaming.Render(m.CoverSubtitle, ctx).Trim(),
                CoverLines = coverLines, TocTitle = L.T("DP.Merge.Toc"),
            };
            // The timestamp is appended to the caller's list, so in the combined book it follows
            // the group lines.
            o.CoverLines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            var r = DpPdf.Merge(entries, path, o);
            foreach (var e in r.Errors) job.Error(e.Item1, e.Item2);
            // A book in which nothing merged is neither returned nor reported as done, although
            // its path stays reserved.
            if (r.Merged == 0) return;
            outputs.Add(path);
            job.Ok(path, L.F("DP.Merge.Done", r.Merged, r.Pages));
        }

        /// <summary>
        /// A null value is compared as empty, so it matches no non-empty expected value.
        /// </summary>
        private static bool Is(string v, string e) => string.Equals(v ?? "", e, StringComparison.OrdinalIgnoreCase);
    }
}
