/*
 * Runs the DrawPress commands, each as one method that asks for options and then starts a
 * background job. Most commands load DpSettings, show a FormDialog prefilled from the saved
 * section, write the answers back into that section and call settings.Save, then pass a lambda to
 * JobRunner.Run that gathers targets and calls the matching engine. Convert instead uses
 * DpConvertWindow and collects its sources inside the job. Template and QR share DefaultTarget and
 * the Targets keys. AutoTargets builds the path and configuration list for automatic drawings, and
 * DpConvertRequest carries the chosen conversion options to DpConvertEngine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// DrawPress의 커맨드별 Ask+실행 쌍.
    /// </summary>
    internal static class DpCommands
    {
        // ---------------------------------------------------------------- Convert

        public static void Convert(ISldWorks app)
        {
            // Settings are loaded fresh for every command, so changes saved by one command are
            // seen by the next.
            DpSettings settings = DpSettings.Load();
            var win = new DpConvertWindow(settings);
            // ShowDialogOwned returns a nullable bool, so both false and null count as cancel.
            if (win.ShowDialogOwned() != true) return;

            // The section is read after the window closes, so it reflects whatever the window
            // stored in the shared settings object.
            DpConvertSettings saved = settings.Convert;
            // Holds the output paths the engine returns. Its count feeds the summary, and its
            // first entry picks the report folder.
            var produced = new List<string>();
            JobRunner.Run(L.T("DP.Cmd.Convert"), ctx =>
            {
                // Collection runs inside the job, so progress and warnings go to ctx. The window's
                // Files list is passed along with the source, type, folder and toolbox options.
                List<DpItem> items = DpSw.Collect(DpSw.ParseSource(saved.Source), saved.IncludeModels,
                    saved.IncludeDrawings, saved.LastFolder, saved.Recursive, win.Files,
                    saved.SkipToolbox, ctx);
                // With nothing collected, the job ends with a warning, and neither the engine nor
                // the report runs.
                if (items.Count == 0)
                {
                    ctx.Warn("", L.T("DP.NoSources"));
                    return;
                }
                // Only the listed options are copied. OverrideRoot is left unset, so it keeps its
                // null default.
                var request = new Modules.DrawPress.DpConvertRequest
                {
                    Items = items, Rules = saved.Rules, Overwrite = saved.Overwrite, FixedRoot = saved.FixedRoot,
                    PropFromModel = saved.PropFromModel, SkipToolbox = saved.SkipToolbox, StampPdf = saved.StampPdf
                };
                produced.AddRange(DpConvertEngine.Run(settings, request, ctx));
                ctx.Info(L.F("DP.Conv.Summary", produced.Count));
                // A report is written only when at least one file was produced. It goes next to
                // the first output, so an output at out\A.pdf puts the report in out.
                if (saved.SaveReport && produced.Count > 0)
                {
                    string folder = Path.GetDirectoryName(produced[0]);
                    SaveReport(ctx, folder);
                }
            });
        }

        /// <summary>
        /// Exports the job log as a workbook named with the local time. Any exception becomes a
        /// warning, so a failed report does not fail a job whose files were already written.
        /// </summary>
        private static void SaveReport(JobContext ctx, string folder)
        {
            try
            {
                // Invariant culture keeps the time stamp in fixed digits, and the year-first
                // pattern makes the names sort in time order.
                string path = Path.Combine(folder, "DrawPress-" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".xlsx");
                ctx.ExportReport(path, L.T("DP.Cmd.Convert"));
                ctx.Info(L.F("DP.ReportSaved", path));
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost cause rather than a wrapper message.
                ctx.Warn("", ex.GetBaseException().Message);
            }
        }

        // ---------------------------------------------------------------- Merge

        public static void Merge()
        {
            var model = DpSw.ActiveDoc;
            // Merging works from an open part or assembly. A drawing or no document stops here
            // with a message.
            if (model == null || DpSw.IsDrawing(model))
            {
                Msg.Info(L.T("Sw.NeedModel"));
                return;
            }
            DpSettings settings = DpSettings.Load();
            DpMergeSettings saved = settings.Merge;
            // Ask returns null on cancel. The description is formatted with the current group
            // property so the user sees what grouping will be used.
            var dlg = FormDialog.Ask(L.T("DP.Cmd.Merge"), L.F("DP.Merge.Desc", saved.GroupProperty), 620,
                new FormField { Key = "prop", Label = L.T("DP.Merge.GroupProperty"), Value = saved.GroupProperty, Required = true },
                new FormField { Key = "search", Label = L.T("DP.Merge.SearchFolder"), Kind = FieldKind.Folder,
                    Value = saved.SearchFolder, Hint = L.T("DP.Merge.SearchHint") },
                DpUi.Combo("mode", "DP.Merge.OutputMode", "DP.OutMode.", saved.OutputMode, "PerGroup", "Single", "Both"),
                DpUi.Combo("order", "DP.Merge.Order", "DP.Order.", saved.Order, "Level", "FileName", "Property"),
                DpUi.Check("cover", "DP.Merge.Cover", saved.CoverPage),
                DpUi.Check("toc", "DP.Merge.Toc", saved.TocPage),
                DpUi.Check("keep", "DP.Merge.KeepPdfs", saved.KeepIndividualPdfs),
                DpUi.Check("stamp", "DP.Opt.StampPdf", saved.StampPdf),
                new FormField { Kind = FieldKind.Info,
                    Label = L.F("DP.Merge.Info", saved.Groups.Count, saved.RequiredFields.Count) });
            if (dlg == null) return;

            // Assigning into saved changes settings.Merge itself, so the following Save persists
            // the choices and the engine reads them from settings.
            saved.GroupProperty = dlg["prop"];
            saved.SearchFolder = dlg["search"];
            saved.OutputMode = DpUi.ComboKey(dlg, "mode");
            saved.Order = DpUi.ComboKey(dlg, "order");
            saved.CoverPage = dlg.Checked("cover");
            saved.TocPage = dlg.Checked("toc");
            saved.KeepIndividualPdfs = dlg.Checked("keep");
            saved.StampPdf = dlg.Checked("stamp");
            settings.Save();

            JobRunner.Run(L.T("DP.Cmd.Merge"), ctx =>
            {
                // The model captured before the dialog is passed in, so the merge uses the
                // document that was active when the command started.
                List<string> outputs = DpMergeEngine.Run(settings, model, ctx);
                ctx.Info(L.F("DP.Conv.Summary", outputs.Count));
            });
        }

        // ---------------------------------------------------------------- Template

        public static void Template()
        {
            DpSettings settings = DpSettings.Load();
            DpTemplateSettings saved = settings.Template;
            // The target default comes from DefaultTarget, so the active document can override the
            // stored target.
            var dlg = FormDialog.Ask(L.T("DP.Cmd.Template"), L.T("DP.Tpl.Desc"), 640,
                DpUi.Combo("target", "DP.Opt.Target", "DP.Target.", DefaultTarget(saved.Target), Targets),
                new FormField { Key = "folder", Label = L.T("Common.Folder"), Kind = FieldKind.Folder, Value = saved.Folder },
                DpUi.Check("rec", "Sw.Source.IncludeSubfolders", saved.Recursive),
                new FormField { Key = "fmt", Label = L.T("DP.Tpl.Format"), Kind = FieldKind.File,
                    Value = saved.DefaultFormat, Filter = "Sheet format (*.slddrt)|*.slddrt",
                    Hint = L.F("DP.Tpl.MappingHint", saved.SizeMappings.Count(x => !string.IsNullOrWhiteSpace(x.Path))) },
                DpUi.Check("replace", "DP.Tpl.ReplaceFormat", saved.ReplaceFormat),
                DpUi.Check("reload", "DP.Tpl.ReloadOnly", saved.ReloadOnly),
                DpUi.Check("notes", "DP.Tpl.RemoveNotes", saved.RemoveModifiedNotes),
                DpUi.Check("std", "DP.Tpl.LoadStandard", saved.LoadStandard),
                new FormField { Key = "stdfile", Label = L.T("DP.Tpl.Standard"), Kind = FieldKind.File,
                    Value = saved.DraftingStandard, Filter = "Drafting standard (*.sldstd)|*.sldstd" },
                DpUi.Check("save", "DP.Opt.Save", saved.Save));
            if (dlg == null) return;

            saved.Target = DpUi.ComboKey(dlg, "target");
            saved.Folder = dlg["folder"];
            saved.Recursive = dlg.Checked("rec");
            saved.DefaultFormat = dlg["fmt"];
            saved.ReplaceFormat = dlg.Checked("replace");
            saved.ReloadOnly = dlg.Checked("reload");
            saved.RemoveModifiedNotes = dlg.Checked("notes");
            saved.LoadStandard = dlg.Checked("std");
            saved.DraftingStandard = dlg["stdfile"];
            saved.Save = dlg.Checked("save");
            settings.Save();

            JobRunner.Run(L.T("DP.Cmd.Template"), ctx =>
            {
                // Drawings are resolved inside the job from the saved target, folder and recursion
                // flag.
                List<DpItem> targets = DpSw.TargetDrawings(saved.Target, saved.Folder, saved.Recursive, ctx);
                // An empty target list ends the job with a warning before the engine runs.
                if (targets.Count == 0) { ctx.Warn("", L.T("DP.NoDrawings")); return; }
                DpTemplateEngine.Run(settings, saved, targets, ctx);
            });
        }

        /// <summary>활성 문서에 맞춰 대상 기본값을 고른다 — 문서가 없으면 폴더, 도면이면 활성 도면, 어셈블리면 어셈블리 도면, 그 외엔 저장된 값.</summary>
        private static string DefaultTarget(string saved)
        {
            var model = DpSw.ActiveDoc;
            if (model == null) return "Folder";
            if (DpSw.IsDrawing(model)) return "ActiveDrawing";
            if (DpSw.IsAssembly(model)) return "AssemblyDrawings";
            // This is reached when a part is active. The stored target is used, or ActiveDrawing
            // if none is stored.
            return string.IsNullOrEmpty(saved) ? "ActiveDrawing" : saved;
        }

        /// <summary>
        /// The order here is the combo order. The keys must match those DefaultTarget returns and
        /// those that TargetDrawings receives.
        /// </summary>
        private static readonly string[] Targets = { "ActiveDrawing", "AssemblyDrawings", "Folder" };

        // ---------------------------------------------------------------- QR

        public static void Qr()
        {
            DpSettings settings = DpSettings.Load();
            DpQrSettings saved = settings.Qr;
            var dlg = FormDialog.Ask(L.T("DP.Cmd.Qr"), L.T("DP.Qr.Desc"), 640,
                DpUi.Combo("target", "DP.Opt.Target", "DP.Target.", DefaultTarget(saved.Target), Targets),
                new FormField { Key = "folder", Label = L.T("Common.Folder"), Kind = FieldKind.Folder, Value = saved.Folder },
                DpUi.Check("rec", "Sw.Source.IncludeSubfolders", saved.Recursive),
                new FormField { Key = "tpl", Label = L.T("DP.Qr.Template"), Value = saved.Template,
                    Required = true, Hint = L.T("DP.Tokens") },
                DpUi.Combo("corner", "DP.Qr.Corner", "DP.Corner.", saved.Corner, "TopLeft", "TopRight", "BottomLeft", "BottomRight"),
                DpUi.Number("ox", "DP.Qr.OffsetX", saved.OffsetXMm),
                DpUi.Number("oy", "DP.Qr.OffsetY", saved.OffsetYMm),
                DpUi.Number("size", "DP.Qr.Size", saved.SizeMm),
                DpUi.Check("all", "DP.Qr.AllSheets", saved.AllSheets),
                DpUi.Check("fmt", "DP.Qr.OnSheetFormat", saved.OnSheetFormat),
                DpUi.Check("save", "DP.Opt.Save", saved.Save));
            if (dlg == null) return;

            saved.Target = DpUi.ComboKey(dlg, "target");
            saved.Folder = dlg["folder"];
            saved.Recursive = dlg.Checked("rec");
            saved.Template = dlg["tpl"];
            saved.Corner = DpUi.ComboKey(dlg, "corner");
            // Number takes the saved value as its fallback, so the stored offset is kept when no
            // number is read.
            saved.OffsetXMm = dlg.Number("ox", saved.OffsetXMm);
            saved.OffsetYMm = dlg.Number("oy", saved.OffsetYMm);
            // The QR size has a floor of 5. An entry of 3 becomes 5, and 12 stays 12.
            saved.SizeMm = Math.Max(5, dlg.Number("size", saved.SizeMm));
            saved.AllSheets = dlg.Checked("all");
            saved.OnSheetFormat = dlg.Checked("fmt");
            saved.Save = dlg.Checked("save");
            settings.Save();

            JobRunner.Run(L.T("DP.Cmd.Qr"), ctx =>
            {
                List<DpItem> targets = DpSw.TargetDrawings(saved.Target, saved.Folder, saved.Recursive, ctx);
                if (targets.Count == 0) { ctx.Warn("", L.T("DP.NoDrawings")); return; }
                DpQrEngine.Run(settings, saved, targets, ctx);
            });
        }

        // ---------------------------------------------------------------- Stamp

        public static void Stamp()
        {
            DpSettings settings = DpSettings.Load();
            DpStampSettings saved = settings.Stamp;
            var dlg = FormDialog.Ask(L.T("DP.Cmd.Stamp"), L.T("DP.Stamp.Desc"), 640,
                new FormField { Key = "folder", Label = L.T("Common.Folder"), Kind = FieldKind.Folder,
                    Value = saved.LastFolder, Required = true },
                DpUi.Check("rec", "Sw.Source.IncludeSubfolders", saved.Recursive),
                new FormField { Key = "text", Label = L.T("DP.Stamp.Text"), Kind = FieldKind.Text,
                    Value = saved.Text, Required = true, Hint = L.T("DP.Stamp.TokensHint") },
                DpUi.Number("size", "DP.Stamp.FontSize", saved.FontSize),
                DpUi.Number("angle", "DP.Stamp.Angle", saved.Angle),
                DpUi.Number("opacity", "DP.Stamp.Opacity", saved.Opacity, L.T("DP.Stamp.OpacityHint")),
                new FormField { Key = "color", Label = L.T("DP.Stamp.Color"), Value = saved.Color, Hint = "#RRGGBB" },
                DpUi.Combo("pos", "DP.Stamp.Position", "DP.Pos.", saved.Position,
                    "Center", "TopLeft", "Top", "TopRight", "BottomLeft", "Bottom", "BottomRight"),
                DpUi.Combo("pages", "DP.Stamp.Pages", "DP.Pages.", saved.Pages, "All", "First", "Last"),
                DpUi.Combo("out", "DP.Stamp.Output", "DP.StampOut.", saved.OutputMode, "Suffix", "Subfolder", "Overwrite"));
            if (dlg == null) return;

            saved.LastFolder = dlg["folder"];
            saved.Recursive = dlg.Checked("rec");
            saved.Text = dlg["text"];
            saved.FontSize = dlg.Number("size", saved.FontSize);
            saved.Angle = dlg.Number("angle", saved.Angle);
            // Opacity is clamped to the range 0.02 to 1. An entry of 0 becomes 0.02, and 1.5
            // becomes 1.
            saved.Opacity = Math.Max(0.02, Math.Min(1, dlg.Number("opacity", saved.Opacity)));
            saved.Color = dlg["color"];
            saved.Position = DpUi.ComboKey(dlg, "pos");
            saved.Pages = DpUi.ComboKey(dlg, "pages");
            saved.OutputMode = DpUi.ComboKey(dlg, "out");
            // Overwriting the source PDFs needs confirmation. Declining returns before Save, so
            // the edited values stay only in memory and nothing runs.
            if (saved.OutputMode == "Overwrite" && !Msg.Confirm(L.T("DP.Stamp.ConfirmOverwrite"))) return;
            settings.Save();

            JobRunner.Run(L.T("DP.Cmd.Stamp"), ctx =>
            {
                // PdfsInFolder also receives the whole stamp settings. The result is turned into a
                // list once so it can be counted and then passed on.
                var pdfs = DpStampEngine.PdfsInFolder(saved.LastFolder, saved.Recursive, saved).ToList();
                // The warning is tagged with the folder that held no PDFs.
                if (pdfs.Count == 0) { ctx.Warn(saved.LastFolder, L.T("DP.Stamp.NoPdfs")); return; }
                DpStampEngine.Run(saved, pdfs, ctx);
            });
        }

        // ---------------------------------------------------------------- AutoDrawing

        public static void AutoDrawing()
        {
            var model = DpSw.ActiveDoc;
            if (model == null || DpSw.IsDrawing(model))
            {
                Msg.Info(L.T("Sw.NeedModel"));
                return;
            }
            DpSettings settings = DpSettings.Load();
            DpAutoDrawingSettings saved = settings.AutoDrawing;
            // Only an assembly offers a real choice. For a part, the combo defaults to Active
            // whatever target was stored.
            bool assembly = DpSw.IsAssembly(model);
            var dlg = FormDialog.Ask(L.T("DP.Cmd.AutoDrawing"), L.T("DP.Auto.Desc"), 640,
                DpUi.Combo("target", "DP.Opt.Target", "DP.AutoTarget.",
                    assembly ? saved.Target : "Active", "Active", "Components"),
                DpUi.Check("parts", "DP.Auto.PartsOnly", saved.PartsOnly),
                new FormField { Key = "tpl", Label = L.T("DP.Auto.Template"), Kind = FieldKind.File,
                    Value = saved.DrawingTemplate, Filter = "Drawing template (*.drwdot)|*.drwdot", Required = true },
                DpUi.Check("front", "DP.Auto.Front", saved.FrontView),
                DpUi.Check("top", "DP.Auto.Top", saved.TopView),
                DpUi.Check("side", "DP.Auto.Side", saved.SideView),
                DpUi.Check("iso", "DP.Auto.Iso", saved.IsoView),
                DpUi.Check("scale", "DP.Auto.AutoScale", saved.AutoScale),
                DpUi.Check("dims", "DP.Auto.ImportDims", saved.ImportDimensions),
                DpUi.Check("bom", "DP.Auto.InsertBom", saved.InsertBom),
                DpUi.Check("balloons", "DP.Auto.Balloons", saved.Balloons),
                DpUi.Check("ow", "DP.Auto.Overwrite", saved.Overwrite),
                new FormField { Kind = FieldKind.Info, Label = L.T("DP.Auto.Limits") });
            if (dlg == null) return;

            saved.Target = DpUi.ComboKey(dlg, "target");
            saved.PartsOnly = dlg.Checked("parts");
            saved.DrawingTemplate = dlg["tpl"];
            saved.FrontView = dlg.Checked("front");
            saved.TopView = dlg.Checked("top");
            saved.SideView = dlg.Checked("side");
            saved.IsoView = dlg.Checked("iso");
            saved.AutoScale = dlg.Checked("scale");
            saved.ImportDimensions = dlg.Checked("dims");
            saved.InsertBom = dlg.Checked("bom");
            saved.Balloons = dlg.Checked("balloons");
            saved.Overwrite = dlg.Checked("ow");
            settings.Save();

            // Batch mode means drawing every component instead of just the active document.
            bool batch = saved.Target == "Components";
            // The run copy takes every public property of the saved settings by reflection, so
            // changing CloseAfterSave for this run leaves the stored settings untouched.
            var run = new DpAutoDrawingSettings();
            foreach (var p in typeof(DpAutoDrawingSettings).GetProperties())
                p.SetValue(run, p.GetValue(saved));
            // In batch mode each new drawing is closed after saving.
            run.CloseAfterSave = batch;

            JobRunner.Run(L.T("DP.Cmd.AutoDrawing"), ctx =>
            {
                // AutoTargets falls back to the active document alone when Components is chosen
                // but the model is not an assembly.
                List<DpItem> targets = AutoTargets(model, batch, saved.PartsOnly);
                DpAutoDrawingEngine.Run(settings, run, targets, ctx);
            });
        }

        /// <summary>자동 도면 대상 (경로, 구성) 목록 — 활성 문서 하나이거나, 최상위 어셈블리와 펼쳐진 트리의 부품·서브어셈블리들.</summary>
        public static List<DpItem> AutoTargets(IModelDoc2 model, bool components, bool partsOnly)
        {
            // A null model gives an empty list.
            var result = new List<DpItem>();
            if (model == null) return result;
            // A single item is returned for the active document, with its path and active
            // configuration. partsOnly has no effect in this case.
            if (!components || !DpSw.IsAssembly(model))
            {
                result.Add(new DpItem { Path = model.GetPathName(), Config = SwDocs.ActiveConfigurationName(model) });
                return result;
            }
            // Sequence numbers follow insertion order. With partsOnly off, the top assembly gets 0
            // and tree nodes get 1, 2 and so on. With it on, the first part gets 0.
            int seq = 0;
            if (!partsOnly)
                result.Add(new DpItem { Path = model.GetPathName(),
                    Config = SwDocs.ActiveConfigurationName(model), Sequence = seq++ });
            // Each node adds its own path, configuration and level number to the list.
            foreach (SwNode n in DpSw.TreeNodes(model, true))
            {
                // With partsOnly set, subassembly nodes are skipped but their parts are still
                // listed.
                if (partsOnly && n.IsAssembly) continue;
                result.Add(new DpItem { Path = n.Path, Config = n.Config, LevelNo = n.LevelNo, Sequence = seq++ });
            }
            return result;
        }
    }

    /// <summary>
    /// Carries one conversion's inputs from Convert to DpConvertEngine.Run. The list defaults are
    /// empty rather than null.
    /// </summary>
    internal sealed class DpConvertRequest
    {
        public List<DpItem> Items = new List<DpItem>();
        public List<DpFormatRule> Rules = new List<DpFormatRule>();
        /// <summary>
        /// Holds the overwrite mode as a key string, which is "Overwrite" unless Convert copies
        /// another value in.
        /// </summary>
        public string Overwrite = "Overwrite";
        public string FixedRoot;
        /// <summary>
        /// Convert does not set this, so it stays null on requests built there.
        /// </summary>
        public string OverrideRoot;
        public bool PropFromModel = true;
        public bool SkipToolbox = true;
        public bool StampPdf;
    }
}
