/*
 * Turns each part or assembly into a new saved drawing. Run walks the batch, skipping drawings and
 * logging per-model failures; One opens the model read-only, picks a target name, creates the
 * drawing from the template and saves it; Build places the views, measures them, has DpViewLayout
 * choose the scale and positions, then adds annotations, a BOM and balloons. The reserved set
 * lives for the whole batch and is passed to DpNaming.ApplyOverwrite with every target name.
 * Build's steps run in a fixed order: create views, rebuild, measure, set the scale, then move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.DrawPress
{
    // For each model, open a new drawing off the chosen template and lay out the standard views -
    // front, top, side and isometric - scaled and placed to fit the sheet. Optionally: model annotations,
    // a bill of materials for assemblies, and auto-balloons.
    internal static class DpAutoDrawingEngine
    {
        const int CustomSheetTemplate = 12;
        const int ShadedWithEdgesMode = 7;
        const int ImportDimensionsFlag = 32768;
        const int ImportNotesFlag = 64;
        const int ImportHoleCalloutsFlag = 1048576;
        const int BomAnchor = 2;
        const int BomNumbering = 1;
        const int BalloonLayout = 1;

        /// <summary>
        /// Returns only the paths of drawings actually saved; skipped and failed models add
        /// nothing. Cancellation is rethrown so the whole batch stops, while any other exception is
        /// logged against that model and the loop goes on. A missing or null template ends the run
        /// before any model is opened.
        /// </summary>
        public static List<string> Run(DpSettings s, DpAutoDrawingSettings a, List<DpItem> models,
            JobContext job, string overrideRoot = null)
        {
            var outputs = new List<string>();
            job.StepName = L.T("DP.Auto.Step"); job.Total = models.Count;

            if (!File.Exists(a.DrawingTemplate ?? ""))
            { job.Error(a.DrawingTemplate ?? "", L.T("DP.Auto.NoTemplate")); return outputs; }

            // Scales are parsed once and shared by every model's layout.
            var scales = DpGeometry.ParseScales(a.Scales);
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in models)
            {
                job.Check(); job.SetCurrent(item.Path);
                if (item.IsDrawing) { job.Step(); continue; }                  // a drawing has nothing to drop onto
                try { var o = One(s, a, item, scales, reserved, job, overrideRoot); if (o != null) outputs.Add(o); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { job.Error(item.Path, ex); }
                // Reached after success, skip or a logged error alike, so progress counts every
                // model.
                job.Step();
            }
            return outputs;
        }

        /// <summary>
        /// Returns the saved drawing path, or null when the model will not open, is a Toolbox part,
        /// the target name is unavailable, the drawing cannot be created or the save fails; each
        /// case is reported to the job before returning.
        /// </summary>
        static string One(DpSettings s, DpAutoDrawingSettings a, DpItem item,
            IList<(double num, double den)> scales, HashSet<string> reserved, JobContext job, string overrideRoot)
        {
            using (var open = SwDocs.Open(item.Path, readOnly: true, silent: false))
            {
                var model = open.Model;
                if (model == null) { job.Error(item.Path, L.F("Sw.OpenFailed", open.Errors)); return null; }
                if (SwDocs.IsToolbox(model)) { job.Skip(item.Path, L.T("Sw.Toolbox")); return null; }
                var isAsm = DpSw.IsAssembly(model);
                // An empty item configuration falls back to the model's active one, and that name
                // is also what the views and the BOM reference.
                var cfg = string.IsNullOrEmpty(item.Config) ? SwDocs.ActiveConfigurationName(model) : item.Config;
                var ctx = DpSw.Context(model, item.Path, cfg, true); ctx.LevelNo = item.LevelNo;

                var folder = string.IsNullOrWhiteSpace(overrideRoot) ? Path.GetDirectoryName(item.Path) : overrideRoot;
                // A name counts as taken if the file exists on disk or a document with that path
                // is already open; a null result is reported as an existing file and the model is
                // skipped.
                var target = DpNaming.ApplyOverwrite(Path.Combine(folder, DpNaming.FileName(a.NameTemplate, ctx) + ".SLDDRW"),
                    a.Overwrite ? "Overwrite" : "Skip", reserved,
                    p => File.Exists(p) || SwDocs.App.GetOpenDocumentByName(p) != null);
                if (target == null) { job.Skip(item.Path, L.T("DP.Auto.Exists")); return null; }

                var dm = SwDocs.App.NewDocument(a.DrawingTemplate, 0, 0, 0) as IModelDoc2;
                var drw = dm as IDrawingDoc;
                if (drw == null) { job.Error(item.Path, L.T("DP.Auto.NewFailed")); return null; }

                // Set only when the save fails, so the finally block leaves that unsaved drawing
                // open rather than closing it.
                var closeIt = false;
                try
                {
                    var sheet = drw.GetCurrentSheet() as ISheet;
                    // The format is swapped in only when the file exists, and the sheet's current
                    // values from GetProperties2 are passed back so the rest of the sheet setup
                    // stays as the template made it.
                    if (!string.IsNullOrWhiteSpace(a.SheetFormat) && File.Exists(a.SheetFormat) && sheet != null)
                    {
                        var props = sheet.GetProperties2() as double[];
                        if (props != null && props.Length >= 7)
                            drw.SetupSheet5(sheet.GetName(), (int)props[0], CustomSheetTemplate,
                                props[2], props[3], props[4] != 0, a.SheetFormat, props[5], props[6], "", true);
                    }

                    var made = Build(dm, drw, sheet, model, item.Path, cfg, isAsm, a, scales, job);

                    // SaveAs reports error bits in er; a true return with a nonzero er still
                    // counts as a failure.
                    int er = 0, w = 0;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (!dm.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref er, ref w) || er != 0)
                    { job.Error(item.Path, SwExport.DescribeErrors(er)); closeIt = true; return null; }

                    // made is Build's log, joined onto one line after the file name.
                    job.Ok(item.Path, Path.GetFileName(target) + " · " + string.Join(" · ", made));
                    return target;
                }
                finally { if (a.CloseAfterSave && !closeIt) { try { SwDocs.App.CloseDoc(dm.GetPathName().Length > 0 ? dm.GetPathName() : dm.GetTitle()); } catch { } } }
            }
        }

        // The actual sheet work: views, scale, BOM, balloons, annotations. Returns a log of what it did.
        static List<string> Build(IModelDoc2 dm, IDrawingDoc drw, ISheet sheet, IModelDoc2 model, string modelPath,
            string cfg, bool isAsm, DpAutoDrawingSettings a, IList<(double num, double den)> scales, JobContext job)
        {
            var made = new List<string>();
            // Without a sheet a fixed 0.420 × 0.297 size in metres is assumed; every provisional
            // view position below is a fraction of this size.
            var (sw, sh) = sheet == null ? (0.420, 0.297) : DpSw.SheetSize(sheet);

            var sp = sheet?.GetProperties2() as double[];
            // Index 4 of the sheet properties is read as the projection flag and indices 2 and 3
            // as the scale numerator and denominator; missing or non-positive scale values fall
            // back to 1:1.
            var firstAngle = sp != null && sp.Length >= 5 && sp[4] != 0;
            var oldScale = (sp != null && sp.Length >= 4 && sp[2] > 0 && sp[3] > 0) ? (sp[2], sp[3]) : (1.0, 1.0);

            IView front = null, top = null, side = null, iso = null;
            // The front view is created whenever any of the three orthographic views is wanted,
            // because top and side are unfolded from it.
            if (a.FrontView || a.TopView || a.SideView)
            {
                front = drw.CreateDrawViewFromModelView3(modelPath, string.IsNullOrWhiteSpace(a.FrontViewName) ? "*Front" : a.FrontViewName, sw * 0.3, sh * 0.55, 0);
                if (front == null) job.Warn(modelPath, L.F("DP.Auto.ViewFailed", a.FrontViewName));
                else SetConfig(front, cfg);
            }
            // Top goes at 0.2 of the sheet height in first-angle projection and at 0.85 otherwise;
            // these spots are provisional until the layout moves the views.
            if (front != null && a.TopView) top = Projected(dm, drw, front, sw * 0.3, firstAngle ? sh * 0.2 : sh * 0.85);
            if (front != null && a.SideView) side = Projected(dm, drw, front, sw * 0.6, sh * 0.55);
            if (a.IsoView)
            {
                iso = drw.CreateDrawViewFromModelView3(modelPath, string.IsNullOrWhiteSpace(a.IsoViewName) ? "*Isometric" : a.IsoViewName, sw * 0.8, sh * 0.75, 0);
                if (iso == null) job.Warn(modelPath, L.F("DP.Auto.ViewFailed", a.IsoViewName));
                else
                {
                    SetConfig(iso, cfg);
                    if (a.IsoShaded) { try { iso.SetDisplayMode4(false, ShadedWithEdgesMode, false, true, false); } catch { } }
                }
            }

            // With neither a front nor an isometric view there is nothing to lay out, so Build
            // returns with only this note.
            if (front == null && iso == null) { made.Add(L.T("DP.Auto.NoViews")); return made; }
            made.Add(L.F("DP.Auto.Views", new[] { front, top, side, iso }.Count(v => v != null)));

            // The new views are rebuilt before their outlines are measured.
            try { dm.ForceRebuild3(false); } catch { }

            // View outlines are measured at the current sheet scale; divide it out to get the model size.
            var sheetScale = oldScale.Item1 / oldScale.Item2;
            // Example: a view outline 0.05 m wide on a 1:2 sheet gives 0.05 / 0.5 = 0.1 m of model
            // width.
            var df = front == null ? null : Outline(front, sheetScale);
            var dt = top == null ? null : Outline(top, sheetScale);
            var ds = side == null ? null : Outline(side, sheetScale);
            var di = iso == null ? null : Outline(iso, sheetScale);

            // Settings are in millimetres; the layout works in metres, like the sheet size.
            var m = a.MarginMm / 1000.0;
            var reserveBottom = a.ReserveBottomMm / 1000.0;
            var reserveRight = a.ReserveRightMm / 1000.0;
            var gap = a.GapMm / 1000.0;
            // A missing front outline is passed as (0, 0), while the other outlines stay nullable.
            var lay = DpViewLayout.Compute(sw, sh, m, reserveBottom, reserveRight, gap,
                df ?? (0, 0), dt, ds, di, firstAngle, scales, a.AutoScale, oldScale);

            // Scale is decided by the geometry, so it is set before anything is placed.
            if (a.AutoScale && sheet != null)
            { try { sheet.SetScale(lay.ScaleNum, lay.ScaleDen, true, false); made.Add(L.F("DP.Auto.Scale", lay.ScaleNum, lay.ScaleDen)); } catch { } try { dm.ForceRebuild3(false); } catch { } }

            if (front != null) Move(front, lay.Front);
            if (top != null) Move(top, lay.Top);
            if (side != null) Move(side, lay.Side);
            // Without a front view the isometric view is centred on the sheet instead of taking
            // the layout's slot.
            if (iso != null) Move(iso, front == null ? (sw / 2, sh / 2) : lay.Iso);

            // Bring the model's own dimensions / annotations / hole callouts onto the sheet.
            var opts = (a.ImportDimensions ? ImportDimensionsFlag : 0)
                     | (a.ImportNotes ? ImportNotesFlag : 0)
                     | (a.ImportHoleCallouts ? ImportHoleCalloutsFlag : 0);
            // Annotations are imported only when a front view exists; a failure becomes a warning
            // and the drawing is still saved.
            if (opts != 0 && front != null)
            {
                try
                {
                    var items = drw.InsertModelAnnotations3((int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel, opts, true, false, false, true);
                    made.Add(L.F("DP.Auto.Annotations", SwDocs.ToObjects(items).Length));
                }
                catch (Exception e) { job.Warn(modelPath, "InsertModelAnnotations3: " + e.GetBaseException().Message); }
            }

            // The BOM is anchored to the front view, or to the isometric view when there is no
            // front view.
            var host = front ?? iso;
            if (isAsm && a.InsertBom && host != null)
            {
                try
                {
                    // Any BomType other than PartsOnly or Indented, including null, gives a
                    // top-level-only BOM.
                    var btype = Is(a.BomType, "PartsOnly") ? (int)swBomType_e.swBomType_PartsOnly
                              : Is(a.BomType, "Indented") ? (int)swBomType_e.swBomType_Indented
                              : (int)swBomType_e.swBomType_TopLevelOnly;
                    var bom = host.InsertBomTable4(true, 0, 0, BomAnchor,
                        btype, cfg, a.BomTemplate ?? "", false, BomNumbering, false);
                    made.Add(bom != null ? L.T("DP.Auto.Bom") : L.T("DP.Auto.BomFailed"));

                    if (bom != null && a.Balloons)
                    {
                        // Auto-balloon works from the current selection, so the selection is
                        // cleared, the front and isometric views are appended to it, and it is
                        // cleared again afterwards.
                        dm.ClearSelection2(true);
                        foreach (var v in new[] { front, iso }.Where(v => v != null))
                            dm.Extension.SelectByID2(v.Name, "DRAWINGVIEW", 0, 0, 0, true, 0, null, 0);
                        var bo = drw.CreateAutoBalloonOptions();
                        bo.Layout = BalloonLayout;
                        bo.IgnoreMultiple = true;
                        var ballooned = SwDocs.ToObjects(drw.AutoBalloon5(bo));
                        made.Add(L.F("DP.Auto.BalloonsAdded", ballooned.Length));
                        dm.ClearSelection2(true);
                    }
                }
                catch (Exception e) { job.Warn(modelPath, "BOM: " + e.GetBaseException().Message); }
            }

            // Final rebuild after all inserts; as with the earlier rebuilds, a failure here is
            // ignored.
            try { dm.ForceRebuild3(false); } catch { }
            return made;
        }

        /// <summary>
        /// Null-tolerant, case-insensitive match of a setting against an option name.
        /// </summary>
        static bool Is(string v, string e) => string.Equals(v ?? "", e, StringComparison.OrdinalIgnoreCase);

        static void SetConfig(IView v, string cfg)
        {
            if (string.IsNullOrEmpty(cfg)) return;
            // Assigns only when the configuration differs; any error is swallowed and the view
            // keeps its current configuration.
            try { if (v.ReferencedConfiguration != cfg) v.ReferencedConfiguration = cfg; } catch { }
        }

        // Projected view unfolded off the selected parent view.
        static IView Projected(IModelDoc2 dm, IDrawingDoc drw, IView parent, double x, double y)
        {
            try
            {
                // The unfolded view is projected from whatever is selected, so the parent is
                // selected alone first; if it cannot be selected or any call throws, null comes
                // back and the caller simply has no view.
                dm.ClearSelection2(true);
                if (!dm.Extension.SelectByID2(parent.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0)) return null;
                var v = drw.CreateUnfoldedViewAt3(x, y, 0, false);
                dm.ClearSelection2(true);
                return v;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns width and height in model metres, or null when the outline is missing, too short
        /// or the call throws. Indices 0/2 and 1/3 are taken as opposite corners, and Abs keeps the
        /// size positive whatever their order.
        /// </summary>
        static (double w, double h)? Outline(IView v, double sheetScale)
        {
            try
            {
                var o = v.GetOutline() as double[];
                if (o == null || o.Length < 4) return null;
                return (Math.Abs(o[2] - o[0]) / sheetScale, Math.Abs(o[3] - o[1]) / sheetScale);
            }
            catch { return null; }
        }

        static void Move(IView v, (double x, double y) p)
        {
            // A failure leaves the view where it was created.
            try { v.Position = new double[] { p.x, p.y }; } catch { }
        }
    }
}
