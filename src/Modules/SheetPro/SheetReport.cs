/*
 * Builds the sheet-metal report. Collect scans sheet-metal targets and makes one SpItem per sheet
 * body. Measure fills in its sizes from custom properties, mass data and, when needed, a temporary
 * DXF export. Write turns the items into an xlsx with a detail sheet and a summary per material
 * and thickness. Collect owns one temp folder that Measure creates only on demand, and Collect
 * deletes it when the scan ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using NorroBex.Modules.SheetPro.Engine;
using Sofa.Core.Excel;
using Sofa.Core.UI;
using Sofa.Core.Localization;

namespace NorroBex.Modules.SheetPro
{
    internal static class SheetReport
    {
        public static List<SpItem> Collect(List<SpTarget> targets, SpSettings s, JobContext ctx)
        {
            var result = new List<SpItem>();
            // Unique per run. The finally below removes it even when the scan throws or is
            // cancelled, and ignores any deletion error.
            var tmpDir = Path.Combine(Path.GetTempPath(), "SheetPro_" + Guid.NewGuid().ToString("N"));
            ctx.StepName = L.T("SP.Report.Title");
            try
            {
                SpScan.Run(targets, s, ctx, SpScanFilter.SheetMetal, item =>
                {
                    var infos = SwSheet.SheetBodies(item.Model, item.Config, s);
                    // A part with no sheet bodies produces one skip entry and no items.
                    if (infos.Count == 0) { ctx.Skip(FlatExporter.Label(item, null, 1), L.T("SP.NoSheetBody")); return; }
                    var toMm = SwSheet.DocLengthToMm(item.Model);
                    // Rendered once per part and configuration and shared by all its bodies. Size
                    // is clamped to at least 32.
                    var th = s.ReportThumbnails ? SwSheet.Thumbnail(item.Path, item.Config, Math.Max(32, s.ThumbnailSize)) : null;
                    for (int bi = 0; bi < infos.Count; bi++)
                    {
                        ctx.Check();
                        var info = infos[bi];
                        var it = FlatExporter.NewItem(item, info, infos.Count);
                        it.Thumbnail = th;
                        Measure(item, info, infos.Count, it, toMm, s, tmpDir, ctx);
                        it.Status = "Ok";
                        result.Add(it);
                        ctx.Ok(FlatExporter.Label(item, info, infos.Count),
                            L.F("SP.Report.Line", s.Num(it.ThicknessMm), s.Num(it.FlatLengthMm), s.Num(it.FlatWidthMm)));
                    }
                });
            }
            finally
            {
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            }
            return result;
        }

        /// <summary>
        /// Returns 0 when the property name is blank, missing from the body, or not parseable.
        /// Measure reads 0 as "unknown". Otherwise it scales to millimetres: the value 2 with a
        /// factor of 25.4 gives 50.8.
        /// </summary>
        static double PropMm(SmBody b, string name, double toMm)
        {
            string v;
            if (string.IsNullOrWhiteSpace(name) || !b.Props.TryGetValue(name.Trim(), out v)) return 0;
            double d;
            if (!SpNum.TryParse(v, out d)) return 0;
            return d * toMm;
        }

        /// <summary>
        /// Fills the item from properties first. A dimension that stays at 0 or below can be filled
        /// from the exported flat pattern when ReportMeasureFromDxf is on.
        /// </summary>
        static void Measure(SpScanItem item, SmBody b, int bodyCount, SpItem it, double toMm, SpSettings s, string tmpDir, JobContext ctx)
        {
            it.FlatLengthMm = PropMm(b, s.PropFlatLength, toMm);
            it.FlatWidthMm = PropMm(b, s.PropFlatWidth, toMm);
            // If only one of the two cut properties exists, the other adds 0.
            it.CutLengthMm = PropMm(b, s.PropCutOuter, toMm) + PropMm(b, s.PropCutInner, toMm);

            string bs;
            double bv;
            // A bend property such as 3.6 rounds to 4. Without a usable property, the bends are
            // counted from the flat pattern.
            if (!string.IsNullOrWhiteSpace(s.PropBends) && b.Props.TryGetValue(s.PropBends.Trim(), out bs) && SpNum.TryParse(bs, out bv))
                it.Bends = (int)Math.Round(bv);
            else
                it.Bends = SwSheet.BendCount(b.FlatPattern);

            // Passes just this body when one is known, otherwise null.
            var mass = SwSheet.Mass(item.Model, b.Body != null ? new IBody2[] { b.Body } : null);
            it.MassKg = mass.Item1;
            // Item2 is divided by the thickness in metres: 0.0002 with 2 mm thickness gives 0.1.
            // AreaM2 is left untouched when either value is 0 or less.
            if (b.ThicknessMm > 0 && mass.Item2 > 0) it.AreaM2 = mass.Item2 / (b.ThicknessMm / 1000.0);

            // The swap in the else branch runs only when this branch is not taken.
            if ((it.FlatLengthMm <= 0 || it.FlatWidthMm <= 0 || it.CutLengthMm <= 0) && s.ReportMeasureFromDxf)
            {
                // Created here only, the first time a body needs the DXF route.
                Directory.CreateDirectory(tmpDir);
                var tmp = Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + ".dxf");
                string err;
                if (FlatExporter.Export(item.Model, b, bodyCount, tmp, 1, out err))
                {
                    try
                    {
                        var d = DxfReader.Read(tmp).ToMm();
                        var bnd = d.Bounds();
                        // Both dimensions are replaced even if only one was missing. Bounds of 120
                        // by 300 give length 300 and width 120.
                        if (it.FlatLengthMm <= 0 || it.FlatWidthMm <= 0)
                        {
                            it.FlatLengthMm = Math.Max(bnd.Width, bnd.Height);
                            it.FlatWidthMm = Math.Min(bnd.Width, bnd.Height);
                        }
                        // Uses the total length of all geometry in the export.
                        if (it.CutLengthMm <= 0) it.CutLengthMm = d.TotalLength();
                    }
                    catch (Exception ex) { ctx.Warn(FlatExporter.Label(item, b, bodyCount), L.F("SP.Report.DxfFailed", ex.GetBaseException().Message)); }
                    finally { try { File.Delete(tmp); } catch { } }
                }
                else ctx.Warn(FlatExporter.Label(item, b, bodyCount), L.F("SP.Report.DxfFailed", err));
            }
            else if (it.FlatLengthMm < it.FlatWidthMm)
            {
                // Keeps length at least as large as width when both came from properties.
                var t = it.FlatLengthMm; it.FlatLengthMm = it.FlatWidthMm; it.FlatWidthMm = t;
            }
        }

        /// <summary>
        /// Writes one row per item on the first sheet, then a summary sheet grouped by material and
        /// thickness, and saves to path.
        /// </summary>
        public static void Write(List<SpItem> items, SpSettings s, string path, string title)
        {
            var x = new XlsxWriter();
            var sh = x.AddSheet(L.T("SP.Report.Sheet"));
            // The image column exists only when thumbnails are enabled and at least one item has
            // one. When it does, every header and row shifts right by one.
            bool img = s.ReportThumbnails && items.Any(i => i.Thumbnail != null);
            var headers = new List<string>();
            if (img) headers.Add(L.T("SP.Col.Image"));
            headers.AddRange(new[] {
                L.T("Common.File"), L.T("SP.Col.Config"), L.T("SP.Col.Body"), L.T("SP.Col.Qty"), L.T("SP.Col.Material"), L.T("SP.Col.Thickness"),
                L.T("SP.Col.FlatL"), L.T("SP.Col.FlatW"), L.T("SP.Col.Area"), L.T("SP.Col.TotalArea"),
                L.T("SP.Col.Bends"), L.T("SP.Col.Mass"), L.T("SP.Col.TotalMass"),
                L.T("SP.Col.CutLength"), L.T("SP.Col.TotalCut"), L.T("SP.Col.Radius"), L.T("SP.Col.K"), L.T("Common.Path") });
            sh.Header(headers.ToArray());
            foreach (var it in items)
            {
                // The empty leading cell keeps the image column free for sh.Image. Body is blank
                // for single-body parts, and negative bends show as blank. Each total column
                // multiplies by Qty.
                int r = sh.AppendRow(
                    (img ? new object[] { "" } : new object[0]).Concat(new object[] {
                    it.FileName, it.Config, it.BodyCount > 1 ? it.Body : "", it.Qty, it.Material, R(it.ThicknessMm, 3),
                    R(it.FlatLengthMm, 1), R(it.FlatWidthMm, 1), R(it.AreaM2, 4), R(it.AreaM2 * it.Qty, 3),
                    it.Bends >= 0 ? (object)it.Bends : "", R(it.MassKg, 3), R(it.MassKg * it.Qty, 3),
                    R(it.CutLengthMm, 1), R(it.CutLengthMm * it.Qty, 1), R(it.BendRadiusMm, 3), R(it.KFactor, 4), it.Path }).ToArray());
                if (img && it.Thumbnail != null) sh.Image(r, 0, it.Thumbnail, Math.Max(32, s.ThumbnailSize), Math.Max(32, s.ThumbnailSize));
            }
            sh.AutoFit(60);
            // Column width comes from pixel size: 64 gives 64 / 7 + 2, about 11.1.
            if (img) sh.ColumnWidth(0, Math.Max(32, s.ThumbnailSize) / 7.0 + 2);

            var sum = x.AddSheet(L.T("SP.Summary"));
            sum.Header(new[] { L.T("SP.Col.Material"), L.T("SP.Col.Thickness"), L.T("SP.Col.Items"), L.T("SP.Col.Qty"), L.T("SP.Col.TotalArea"), L.T("SP.Col.TotalMass"), L.T("SP.Col.TotalCut"), L.T("SP.Col.Bends") });
            // The key joins material with thickness rounded to 3 places, so 1.9999 and 2.0001 fall
            // into the same group.
            foreach (var g in items.GroupBy(i => i.Material + "|" + Math.Round(i.ThicknessMm, 3)).OrderBy(g => g.Key))
                sum.AppendRow(new object[] {
                    g.First().Material, R(g.First().ThicknessMm, 3), g.Count(), g.Sum(i => i.Qty),
                    R(g.Sum(i => i.AreaM2 * i.Qty), 3), R(g.Sum(i => i.MassKg * i.Qty), 3), R(g.Sum(i => i.CutLengthMm * i.Qty), 1),
                    g.Sum(i => Math.Max(0, i.Bends) * i.Qty) });
            // A blank row, then the title and the time of writing.
            sum.AppendRow(new object[0]);
            sum.AppendRow(new object[] { title, DateTime.Now });
            sum.AutoFit(60);

            x.Save(path);
        }

        static double R(double v, int d) { return Math.Round(v, d); }
    }
}
