/*
 * Applies template changes to a list of drawings inside a job. Run checks the settings once, then
 * opens each drawing through DpSw.OpenWritable, changes each sheet with ApplySheet and/or loads a
 * drafting standard, rebuilds, and saves through DpSw.SaveAndCheckIn. Progress advances once per
 * item whatever the outcome. Cancellation raised by job.Check leaves the loop, while other
 * exceptions are logged for that file and the loop goes on.
 */
namespace NorroBex.Modules.DrawPress;

using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

/// <summary>
/// 修改/加载图纸模板：共用打开 → 逐张图纸替换图框 / 重读图框 / 加载制图标准
/// → 保存并检入。图框按当前图纸的实际尺寸（mm，公差 2 mm）匹配
/// <see cref="DpTemplateSettings.SizeMappings"/>，未匹配用 Default Format。
/// 图框用 <c>IDrawingDoc.SetupSheet5</c> 换，沿用原图纸的大小、比例与视角。
/// </summary>
static class DpTemplateEngine
{
    /// <summary>
    /// Run returns only the paths that were saved successfully.
    /// </summary>
    public static List<string> Run(DpSettings s, DpTemplateSettings t, List<DpItem> drawings, JobContext job)
    {
        var done = new List<string>();
        job.StepName = L.T("DP.Tpl.Step");
        job.Total = drawings.Count;

        // Formats are required only when replacing without ReloadOnly. If there is no default and
        // no mapping with a path, the whole run stops before any file is opened.
        if (t.ReplaceFormat && !t.ReloadOnly && string.IsNullOrWhiteSpace(t.DefaultFormat)
            && !t.SizeMappings.Any(x => !string.IsNullOrWhiteSpace(x.Path)))
        {
            job.Error("", L.T("DP.Tpl.NoFormat"));
            return done;
        }
        // A missing drafting standard file also stops the whole run.
        if (t.LoadStandard && !System.IO.File.Exists(t.DraftingStandard ?? ""))
        {
            job.Error(t.DraftingStandard ?? "", L.T("DP.Tpl.NoStandard"));
            return done;
        }

        foreach (var item in drawings)
        {
            job.Check();
            job.SetCurrent(item.Path);
            try
            {
                // The using statement disposes the open result at the end of each iteration,
                // including when continue is taken.
                using var r = DpSw.OpenWritable(item.Path, s, job);
                // OpenWritable has already logged the reason.
                if (r == null) { job.Step(null); continue; }
                var doc = r.Model;
                if (doc is not SolidWorks.Interop.sldworks.IDrawingDoc drw)
                {
                    job.Skip(item.Path, L.T("Sw.NeedDrawing")); job.Step(null); continue;
                }
                var parts = new List<string>();
                // sheetFailed only suppresses the unsaved Ok message. Sheets that succeeded still
                // add to parts, so the file is saved even if another sheet failed.
                bool sheetFailed = false;

                if (t.ReplaceFormat || t.ReloadOnly)
                {
                    // 记下原激活图纸，最后切回
                    string? originalSheet = null;
                    // The active sheet is read before the loop because ApplySheet activates each
                    // sheet in turn.
                    try { originalSheet = (drw.GetCurrentSheet() as SolidWorks.Interop.sldworks.ISheet)?.GetName(); } catch { }
                    foreach (var name in SwExport.SheetNames(doc))
                    {
                        // A failing sheet is logged and the loop goes on with the remaining
                        // sheets.
                        var r2 = ApplySheet(drw, name, t);
                        if (r2.ok) parts.Add(name + ": " + r2.note);
                        else { sheetFailed = true; job.Error(item.Path, name + ": " + r2.note); }
                    }
                    if (originalSheet != null) { try { drw.ActivateSheet(originalSheet); } catch { } }
                }
                if (t.LoadStandard)
                {
                    if (doc.Extension.LoadDraftingStandard(t.DraftingStandard))
                        parts.Add(L.F("DP.Tpl.StandardOk", System.IO.Path.GetFileName(t.DraftingStandard)));
                    else { sheetFailed = true; job.Error(item.Path, L.T("DP.Tpl.StandardFailed")); }
                }
                // Rebuild errors are ignored.
                try { doc.ForceRebuild3(false); } catch { }
                // Saving needs at least one change note. With Save off, Ok is logged without
                // saving. With Save on and no notes, nothing is saved and only Ok is logged if
                // there was no failure.
                if (t.Save && parts.Count > 0)
                {
                    if (DpSw.SaveAndCheckIn(doc, item.Path, s, job, string.Join(" · ", parts))) done.Add(item.Path);
                }
                else if (!sheetFailed)
                    job.Ok(item.Path, string.Join(" · ", parts));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { job.Error(item.Path, ex); }
            job.Step(null);
        }
        return done;
    }

    /// <summary>
    /// 单张图纸：激活 → 仅重读，或按实际尺寸选图框 → 应用。
    /// 同一图框且保留已修改注解时只重读，否则用 SetupSheet5 换图框。
    /// </summary>
    private static (bool ok, string note) ApplySheet(
        SolidWorks.Interop.sldworks.IDrawingDoc drw, string name, DpTemplateSettings t)
    {
        // Activation comes first so the later calls work on this sheet.
        if (!drw.ActivateSheet(name)) return (false, L.T("DP.Tpl.ActivateFailed"));
        if (drw.GetCurrentSheet() is not SolidWorks.Interop.sldworks.ISheet sheet)
            return (false, L.T("DP.Tpl.ActivateFailed"));
        if (t.ReloadOnly)
        {
            // The argument means keep modified notes, hence the negation. A non-zero return code
            // counts as failure.
            int e = sheet.ReloadTemplate(!t.RemoveModifiedNotes);
            return e == 0 ? (true, L.T("DP.Tpl.Reloaded")) : (false, L.F("DP.Tpl.ReloadFailed", e));
        }

        // GetProperties2 至少 7 项：[0] 图纸大小、[2]/[3] 比例、[4] 视角、[5]/[6] 宽高(m)。
        if (sheet.GetProperties2() is not double[] p || p.Length < 7)
            return (false, "GetProperties2");
        var (sw, sh) = DpSw.SheetSize(sheet);
        // Example: a sheet of 0.42 × 0.297 m becomes 420 × 297 mm and goes to SizeKey with
        // tolerance 2. The key then selects a mapped format, or DefaultFormat.
        var key = DpGeometry.SizeKey(sw * 1000, sh * 1000, 2);
        var chosen = DpGeometry.PickTemplate(t.SizeMappings, key, t.DefaultFormat);
        if (string.IsNullOrWhiteSpace(chosen))
            return (false, L.F("DP.Tpl.NoMapping", key));
        if (!System.IO.File.Exists(chosen)) return (false, L.F("DP.Tpl.FormatMissing", chosen));
        // samePath decides between reloading the current format and calling SetupSheet5.
        // SetupSheet5 reuses size code p[0], scale p[2]/p[3], the projection flag p[4] and the
        // stored width and height.
        bool samePath = string.Equals(sheet.GetTemplateName() ?? "", chosen, StringComparison.OrdinalIgnoreCase);
        // 同一图框且保留已修改注解时只需重读。
        if (samePath && !t.RemoveModifiedNotes)
        {
            // A non-zero reload code is added to the note, but the result still counts as success.
            int e = sheet.ReloadTemplate(true);
            return (true, L.F("DP.Tpl.SameReloaded", System.IO.Path.GetFileName(chosen)) + (e != 0 ? " (" + e + ")" : ""));
        }
        // 12 = 自定义图框模板。
        if (!drw.SetupSheet5(name, (int)p[0], 12, p[2], p[3], p[4] != 0,
                chosen, p[5], p[6], sheet.CustomPropertyView ?? "", t.RemoveModifiedNotes))
            return (false, L.T("DP.Tpl.SetupFailed"));
        // The note pairs the size key with the file name of the chosen format.
        return (true, key + " → " + System.IO.Path.GetFileName(chosen));
    }
}
