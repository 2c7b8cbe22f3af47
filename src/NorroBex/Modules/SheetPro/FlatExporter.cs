/*
 * Exports flat patterns of sheet-metal parts in batch and reports the results. Run scans the
 * targets and collects the sheet bodies of each model and configuration. For each body it builds
 * an output path from the templates and calls Export, recording one SpItem per body. Options set
 * in FlatJobOptions override SpSettings wherever they are non-null. A run-wide sequence counter
 * and a set of used paths are shared across all bodies. After the scan, an optional JSON manifest
 * of the successful files and an xlsx report are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    // Údaje o jednom exportovaném kusu.
    internal sealed class SpItem
    {
        public string Path = "", Config = "", Body = "", Material = "", OutputFile = "", Status = "", Message = "";
        public int BodyCount = 1, ConfigCount = 1, Bends = -1;
        public double Qty, ThicknessMm, BendRadiusMm, KFactor;
        public double FlatLengthMm, FlatWidthMm, AreaM2, MassKg, CutLengthMm;
        public byte[] Thumbnail;
        /// <summary>
        /// Derived from Path without its extension, and used as the first report column.
        /// </summary>
        public string FileName { get { return System.IO.Path.GetFileNameWithoutExtension(Path); } }
    }

    // Nastavení výstupu - lze přepsat pro celou dávku.
    internal sealed class FlatJobOptions
    {
        public string OutputFolder = "";
        /// <summary>
        /// Null template and format fields fall back to SpSettings in Run. OutputFolder has no
        /// fallback and is used directly.
        /// </summary>
        public string Format;
        public string FileNameTemplate, FolderTemplate;
        public bool AppendSuffix;
        public string SuffixTemplate;
        public bool WriteReport = true, WriteManifest = true;
    }

    internal sealed class FlatResult
    {
        public readonly List<SpItem> Items = new List<SpItem>();
        public readonly List<string> Files = new List<string>();
        public string OutputFolder, ReportFile, ManifestFile;
    }

    // Hromadný export plechových dílů do rozvinu.
    internal static class FlatExporter
    {
        public static FlatResult Run(List<SpTarget> targets, SpSettings s, FlatJobOptions o, JobContext ctx)
        {
            FlatResult res = new FlatResult { OutputFolder = o.OutputFolder };
            // The root folder is created up front, so an invalid folder fails the whole run before
            // any part is scanned.
            System.IO.Directory.CreateDirectory(o.OutputFolder);
            // Paths are compared case-insensitively and passed to SpTemplate.Unique, so two bodies
            // that resolve to the same name do not overwrite each other in one run.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only "DWG", in any case, gives .dwg. Any other value, for example "svg", gives .dxf,
            // and a null value in both places defaults to DXF.
            string ext = ((o.Format ?? s.FlatFormat ?? "DXF").ToUpperInvariant() == "DWG") ? ".dwg" : ".dxf";
            int optionsMask = s.FlatOptionsMask();
            // The counter rises for every body across all parts before its export, so failed
            // exports still use up a number.
            int seq = 0;
            ctx.StepName = L.T("SP.Flat.Title");
            SpScan.Run(targets, s, ctx, SpScanFilter.SheetMetal, (SpScanItem item) =>
            {
                List<SmBody> bodies = SwSheet.SheetBodies(item.Model, item.Config, s);
                // A model without sheet bodies is logged as skipped and adds no row.
                if (bodies.Count == 0)
                {
                    ctx.Skip(Label(item), L.T("SP.NoSheetBody"));
                    return;
                }
                foreach (SmBody b in bodies)
                {
                    // Called outside the try, so anything it throws ends the whole run instead of
                    // being stored on a row.
                    ctx.Check();
                    SpItem row = NewItem(item, b, bodies.Count);
                    seq++;
                    NorroBex.Modules.SheetPro.Engine.FlatNameData nd = NameData(item, b, bodies.Count, row.Qty, seq, s);
                    string file = NorroBex.Modules.SheetPro.Engine.SpTemplate.FileName(o.FileNameTemplate ?? s.FlatFileNameTemplate, nd, s.Decimals, s.DecimalSeparator);
                    // The suffix is added only when it is enabled and the effective template is
                    // not blank. It is rendered from the same name data, straight after the file
                    // name.
                    if (o.AppendSuffix && !string.IsNullOrWhiteSpace(o.SuffixTemplate ?? s.FlatSuffixTemplate))
                        file += NorroBex.Modules.SheetPro.Engine.SpTemplate.FileName(o.SuffixTemplate ?? s.FlatSuffixTemplate, nd, s.Decimals, s.DecimalSeparator);
                    string folder = NorroBex.Modules.SheetPro.Engine.SpTemplate.Folder(o.FolderTemplate ?? s.FlatFolderTemplate, nd, s.Decimals, s.DecimalSeparator);
                    // The result is OutputFolder/folder/file plus the extension, made unique
                    // against the paths already used.
                    string outFile = NorroBex.Modules.SheetPro.Engine.SpTemplate.Unique(System.IO.Path.Combine(o.OutputFolder, folder, file + ext), used);
                    try
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outFile));
                        string err;
                        if (!Export(item.Model, b, bodies.Count, outFile, optionsMask, out err))
                        {
                            row.Status = "Error"; row.Message = err;
                            ctx.Error(Label(item, b, bodies.Count), err);
                        }
                        else
                        {
                            row.Status = "Ok"; row.OutputFile = outFile;
                            res.Files.Add(outFile);
                            ctx.Ok(Label(item, b, bodies.Count), System.IO.Path.GetFileName(outFile) + " · " + L.F("SP.Flat.QtyThk", s.Num(row.Qty), s.Num(row.ThicknessMm)));
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    { row.Status = "Error"; row.Message = ex.GetBaseException().Message; ctx.Error(Label(item, b, bodies.Count), ex); }
                    // The row is added whether the export succeeded or failed, so the report lists
                    // every body.
                    res.Items.Add(row);
                }
            });
            // Only rows with status Ok become manifest entries. Body is left blank for single-body
            // parts.
            if (o.WriteManifest && res.Files.Count > 0)
            {
                SpManifest man = new SpManifest();
                foreach (SpItem i in res.Items.Where(x => x.Status == "Ok"))
                    man.Entries.Add(new NorroBex.Modules.SheetPro.Engine.SpManifestEntry
                    {
                        File = i.OutputFile, Source = i.Path, Config = i.Config,
                        Body = i.BodyCount > 1 ? i.Body : "", Qty = i.Qty, Thickness = i.ThicknessMm, Material = i.Material
                    });
                // ManifestFile is set only after Save succeeds. A failure is reduced to a warning
                // and does not fail the run.
                try { man.Save(o.OutputFolder); res.ManifestFile = System.IO.Path.Combine(o.OutputFolder, "sheetpro-flat.json"); }
                catch (Exception ex) { ctx.Warn("sheetpro-flat.json", ex.GetBaseException().Message); }
            }
            // The report is written even when every item failed, as long as any row exists.
            if (o.WriteReport && res.Items.Count > 0)
            {
                string rep = System.IO.Path.Combine(o.OutputFolder, L.T("SP.Flat.ReportFile") + ".xlsx");
                try { WriteReport(res, s, rep); res.ReportFile = rep; ctx.Info(L.F("SP.ReportWritten", rep)); }
                catch (Exception ex) { ctx.Warn(rep, ex.GetBaseException().Message); }
            }
            return res;
        }

        internal static SpItem NewItem(SpScanItem item, SmBody b, int bodyCount)
        {
            return new SpItem
            {
                Path = item.Path, Config = item.Config, Body = b.BodyName, BodyCount = bodyCount,
                ConfigCount = item.ConfigCount, Qty = item.Qty * b.Count,
                ThicknessMm = b.ThicknessMm, BendRadiusMm = b.BendRadiusMm, KFactor = b.KFactor, Material = b.Material
            };
        }

        internal static NorroBex.Modules.SheetPro.Engine.FlatNameData NameData(SpScanItem item, SmBody b, int bodyCount, double qty, int seq, SpSettings s)
        {
            return new NorroBex.Modules.SheetPro.Engine.FlatNameData
            {
                FileName = item.FileName, Config = item.Config, ConfigCount = item.ConfigCount,
                Body = b.BodyName, BodyCount = bodyCount, ThicknessMm = b.ThicknessMm, Material = b.Material, Qty = qty, Seq = seq,
                Prop = (n) => SwSheet.Prop(item.Model, item.Config, n, b.CutList)
            };
        }

        internal static string Label(SpScanItem item, SmBody b = null, int bodyCount = 1)
        {
            // For example, "part.sldprt [Default] · Body2". The configuration appears only when
            // the part has several, and the body only when one is given and there are several.
            return System.IO.Path.GetFileName(item.Path) + (item.ConfigCount > 1 ? " [" + item.Config + "]" : "")
                + (b != null && bodyCount > 1 ? " · " + b.BodyName : "");
        }

        // Exportuje jednu plochu do DXF/DWG.
        public static bool Export(IModelDoc2 model, SmBody b, int bodyCount, string outPath, int mask, out string error)
        {
            error = null;
            IPartDoc part = model as IPartDoc;
            if (part == null) { error = L.T("SP.NotPart"); return false; }
            try
            {
                model.ClearSelection2(true);
                bool selected = false;
                if (b.FlatPattern != null)
                {
                    // The flat-pattern feature is tried first, then the body. Selection errors are
                    // swallowed and count as not selected.
                    try { selected = b.FlatPattern.Select2(false, -1); } catch { }
                }
                if (!selected && b.Body != null)
                {
                    try { selected = b.Body.Select2(false, null); } catch { }
                }
                // With a single body, a failed selection does not stop the export; with several
                // bodies it does.
                if (!selected && bodyCount > 1) { error = L.T("SP.Flat.SelectFailed"); return false; }
                // Deleting any old file first lets the File.Exists check below prove that this
                // call wrote it.
                if (File.Exists(outPath)) File.Delete(outPath);
                bool ok = false;
                // Up to three attempts are made, and each retry clears and redoes the selection
                // before exporting again.
                for (int attempt = 1; attempt <= 3 && !ok; attempt++)
                {
                    if (attempt > 1)
                    {
                        model.ClearSelection2(true);
                        bool again = false; if (b.FlatPattern != null) { try { again = b.FlatPattern.Select2(false, -1); } catch { } }
                        if (!again && b.Body != null) { try { b.Body.Select2(false, null); } catch { } }
                    }
                    // Success needs both a true return value and the file on disk.
                    ok = part.ExportToDWG2(outPath, model.GetPathName(), 1, true, null, false, false, mask, null) && File.Exists(outPath);
                }
                if (!ok) { error = L.T("SP.Flat.ExportFailed"); return false; }
                return true;
            }
            finally
            {
                // The selection is cleared on every exit path. Errors here are swallowed so they
                // cannot hide the export result.
                try { model.ClearSelection2(true); } catch { }
            }
        }

        /// <summary>
        /// Writes three sheets: one row per item, a summary of successful items, and the list of
        /// output paths.
        /// </summary>
        public static void WriteReport(FlatResult r, SpSettings s, string path)
        {
            XlsxWriter xl = new XlsxWriter();
            XlsxSheet sh = xl.AddSheet(L.T("SP.Flat.Sheet"));
            sh.Header(L.T("Common.File"), L.T("SP.Col.Config"), L.T("SP.Col.Body"), L.T("SP.Col.Qty"), L.T("SP.Col.Thickness"),
                L.T("SP.Col.Material"), L.T("SP.Col.Output"), L.T("Common.Status"), L.T("SP.Col.Message"), L.T("Common.Path"));
            foreach (SpItem i in r.Items)
                sh.AppendRow((IEnumerable<object>)new object[] { i.FileName, i.Config, i.BodyCount > 1 ? i.Body : "", i.Qty, Math.Round(i.ThicknessMm, 3),
                    i.Material, string.IsNullOrEmpty(i.OutputFile) ? "" : System.IO.Path.GetFileName(i.OutputFile),
                    i.Status == "Ok" ? L.T("Job.Status.Ok") : L.T("Job.Status.Error"), i.Message, i.Path }, default(XlsxStyle));
            sh.AutoFit(60);
            // celkový přehled - skupiny materiál + tloušťka
            XlsxSheet sh2 = xl.AddSheet(L.T("SP.Summary"));
            sh2.Header(L.T("SP.Col.Material"), L.T("SP.Col.Thickness"), L.T("SP.Col.Items"), L.T("SP.Col.Qty"));
            // Groups are keyed on material and thickness rounded to three decimals, so "Steel" at
            // 1.9999 and at 2.0001 both fall into "Steel|2". Groups are sorted by that key string.
            foreach (var g in r.Items.Where(i => i.Status == "Ok").GroupBy(i => i.Material + "|" + Math.Round(i.ThicknessMm, 3)).OrderBy(g => g.Key))
                sh2.AppendRow((IEnumerable<object>)new object[] { g.First().Material, Math.Round(g.First().ThicknessMm, 3), g.Count(), g.Sum(i => i.Qty) }, default(XlsxStyle));
            sh2.AutoFit(60);
            XlsxSheet sh3 = xl.AddSheet(L.T("SP.Col.Output"));
            sh3.Header(L.T("Common.Path"));
            foreach (string f in r.Files) sh3.AppendRow((IEnumerable<object>)new object[] { f }, default(XlsxStyle));
            sh3.AutoFit(120);
            xl.Save(path);
        }
    }
}
