/*
 * Places QR code pictures on drawing sheets for a list of drawings. For each drawing it opens the
 * file for writing, deletes the QR pictures from earlier runs, and renders the QR content per
 * sheet from a template. It writes that content to a temporary PNG and inserts it through Place at
 * the configured corner. It then reactivates the sheet that was active before and saves or reports
 * the result. Failures stay with their own drawing or sheet, cancellation propagates, and the
 * method returns the paths that were saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// QR code placement on drawing sheets.
    ///
    /// Every item this engine creates is named with the configured prefix,
    /// and removal only deletes pictures carrying that prefix. Re-running
    /// therefore replaces the engine's own QR and leaves everything else on
    /// the sheet alone.
    ///
    /// A QR is a raster image, so it is placed as a sketch picture sized in
    /// metres. It goes on the sheet-format sketch when configured so, and on
    /// the sheet sketch otherwise.
    /// </summary>
    internal static class DpQrEngine
    {
        public static List<string> Run(DpSettings s, DpQrSettings q, List<DpItem> drawings, JobContext job)
        {
            List<string> saved = new List<string>();
            job.StepName = L.T("DP.Qr.Step");
            job.Total = drawings.Count;

            // One shared temp folder; each PNG gets a unique GUID name and is deleted right after
            // placement.
            string dir = Path.Combine(Path.GetTempPath(), "DrawPress", "qr");
            Directory.CreateDirectory(dir);

            foreach (DpItem item in drawings)
            {
                job.Check();
                job.SetCurrent(item.Path);
                try
                {
                    using (SwDocs.OpenResult o = DpSw.OpenWritable(item.Path, s, job, true))
                    {
                        // An open that yields no result is skipped; continue bypasses the Step at
                        // the loop's end, so Step is called here.
                        if (o == null) { job.Step(); continue; }
                        IModelDoc2 model = o.Model;
                        IDrawingDoc drw = model as IDrawingDoc;
                        if (drw == null)
                        {
                            job.Skip(item.Path, L.T("Sw.NeedDrawing"));
                            job.Step();
                            continue;
                        }

                        int e = 0;
                        // Activation failures are ignored; the sheet work below goes ahead
                        // regardless.
                        try { SwDocs.App.ActivateDoc3(item.Path, true, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref e); } catch { }

                        DpNameContext nc = DpSw.Context(model, item.Path, null, true);
                        // Removal walks the whole document before any placement, so old QR
                        // pictures go from every sheet, including sheets not processed in this
                        // run.
                        int removed = RemoveExisting(model, q.NamePrefix);

                        string[] sheets = SwExport.SheetNames(model);
                        if (!q.AllSheets) sheets = sheets.Take(1).ToArray();
                        string original = null;
                        // Remembered so the originally active sheet can be restored afterwards; if
                        // it cannot be read, no restore happens.
                        try { original = (drw.GetCurrentSheet() as ISheet)?.GetName(); } catch { }

                        int placed = 0;
                        string lastContent = null;
                        for (int i = 0; i < sheets.Length; i++)
                        {
                            DpNameContext sc = nc.Copy();
                            sc.Sheet = sheets[i];
                            sc.SheetNo = i + 1;
                            // Rendered per sheet with its name and 1-based number; the second of
                            // three sheets gets SheetNo 2.
                            string content = DpNaming.Render(q.Template, sc).Trim();
                            if (string.IsNullOrEmpty(content))
                            {
                                // Empty content either skips the sheet with a warning or falls
                                // back to the file name.
                                if (q.SkipEmpty) { job.Warn(item.Path, L.F("DP.Qr.Empty", sheets[i])); continue; }
                                content = sc.Resolve("FileName");
                            }

                            string png = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
                            File.WriteAllBytes(png, DpQrCode.Png(content, q.PixelsPerModule, q.Ecc));
                            try
                            {
                                string err = Place(model, drw, sheets[i], png, q, i + 1);
                                // Only successful placements count, and the last content placed
                                // goes into the summary message.
                                if (err == null) { placed++; lastContent = content; }
                                else job.Error(item.Path, sheets[i] + ": " + err);
                            }
                            finally
                            {
                                try { File.Delete(png); } catch { }
                            }
                        }

                        if (original != null) { try { drw.ActivateSheet(original); } catch { } }

                        // A drawing with nothing placed is neither saved nor reported as OK.
                        if (placed == 0) { job.Step(); continue; }
                        string message = L.F("DP.Qr.Placed", placed, removed, lastContent);
                        // With Save on, the path is listed only when saving succeeds; with Save
                        // off, the drawing only gets an OK line.
                        if (q.Save && DpSw.SaveAndCheckIn(model, item.Path, s, job, message))
                            saved.Add(item.Path);
                        else if (!q.Save)
                            job.Ok(item.Path, message);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { job.Error(item.Path, ex); }
                job.Step();
            }
            return saved;
        }

        /// <summary>Place one QR picture on one sheet. Returns an error or null.</summary>
        private static string Place(IModelDoc2 model, IDrawingDoc drw, string sheetName, string png, DpQrSettings q, int sheetNo)
        {
            if (!drw.ActivateSheet(sheetName)) return L.T("DP.Tpl.ActivateFailed");
            (double w, double h) size = DpSw.SheetSize(drw.GetCurrentSheet() as ISheet);
            double W = size.w, H = size.h;
            // A sheet without a positive size cannot be placed on.
            if (W <= 0 || H <= 0) return "Sheet size";

            // Example: SizeMm 25 gives 0.025 m, and the offsets are converted the same way.
            double mm = q.SizeMm / 1000.0; // SW works in metres
            (double x, double y) = DpGeometry.CornerOrigin(q.Corner, W, H, q.OffsetXMm / 1000.0, q.OffsetYMm / 1000.0, mm);

            model.ClearSelection2(true);
            // Editing the sheet format or the sheet decides which sketch receives the picture.
            if (q.OnSheetFormat) drw.EditTemplate();
            else drw.EditSheet();
            try
            {
                SketchPicture pic = model.SketchManager.InsertSketchPicture(png);
                if (pic == null) return L.T("DP.Qr.InsertFailed");
                // Width and height are both the QR size, so the picture is square.
                pic.SetSize(mm, mm, true);
                pic.SetOrigin(x, y);
                Feature f = pic.GetFeature() as Feature;
                if (f != null)
                {
                    // With the default prefix, the picture on sheet 2 is named "DP_QR-2";
                    // RemoveExisting looks for this prefix next time.
                    string name = Prefix(q.NamePrefix) + "-" + sheetNo;
                    try { f.Name = name; } catch { }
                }
                return null;
            }
            finally
            {
                // Only template editing needs undoing; the selection is cleared on every exit
                // path.
                if (q.OnSheetFormat) { try { drw.EditSheet(); } catch { } }
                model.ClearSelection2(true);
            }
        }

        private static string Prefix(string p)
        {
            // A blank prefix falls back to "DP_QR", and any other prefix is trimmed.
            return string.IsNullOrWhiteSpace(p) ? "DP_QR" : p.Trim();
        }

        /// <summary>Delete only the sketch pictures this engine itself created,
        /// recognised by their name prefix. Returns the number deleted.</summary>
        public static int RemoveExisting(IModelDoc2 model, string prefix)
        {
            // The match is a case-insensitive StartsWith, so any sketch picture whose name begins
            // with the prefix counts.
            prefix = Prefix(prefix);
            List<IFeature> hits = new List<IFeature>();

            // Top-level features advance with GetNextFeature and sub-features with
            // GetNextSubFeature, down to depth 4; an exception on one feature skips its checks but
            // not the advance.
            void walk(IFeature f, int depth)
            {
                while (f != null)
                {
                    try
                    {
                        if ((f.Name ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                            f.GetTypeName2() == "SketchBitmap")
                            hits.Add(f);
                        if (depth < 4) walk(f.GetFirstSubFeature() as IFeature, depth + 1);
                    }
                    catch { }
                    f = depth == 0 ? f.GetNextFeature() as IFeature : f.GetNextSubFeature() as IFeature;
                }
            }
            walk(model.FirstFeature() as IFeature, 0);
            if (hits.Count == 0) return 0;

            model.ClearSelection2(true);
            int selected = 0;
            foreach (IFeature f in hits)
            {
                // The first successful Select2 replaces the selection and later ones append to it,
                // so one EditDelete removes them all.
                if (f.Select2(selected > 0, 0)) selected++;
            }
            if (selected > 0) model.EditDelete();
            model.ClearSelection2(true);
            // The count is of pictures selected for deletion.
            return selected;
        }
    }
}
