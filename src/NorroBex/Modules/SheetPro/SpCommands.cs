/*
 * Four SolidWorks commands for sheet-metal work: flat-pattern export, a sheet report, a weld cut
 * list and a bounding-box tool. Each one loads SpSettings, reads the active document and builds a
 * FormDialog seeded from those settings. If the dialog is cancelled (null), the command returns.
 * Otherwise it writes the choices back to settings and saves them, ignoring save failures. It then
 * runs a JobRunner job whose delegate resolves SpTarget lists through Targets (folder scan or
 * active model) and passes them to the matching worker. Locals set inside the delegate decide the
 * follow-up step after the job: opening a folder or file, or showing the optimizer window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>
    /// SheetPro commands: Flat Pattern DXF export, sheet-metal report, weld cut-list, bounding box.
    /// Every command has its own options dialog (→ that dialog's checkbox = that command's parameters).
    /// </summary>
    internal static class SpCommands
    {
        /// <summary>
        /// Yields null when there is no application or when the active document is not an
        /// IModelDoc2, so every caller must cope with a null document.
        /// </summary>
        static IModelDoc2 Active
        {
            get
            {
                var app = SwDocs.App;
                return (app == null ? null : app.ActiveDoc) as IModelDoc2;
            }
        }

        /// <summary>
        /// True only for parts and assemblies, so null documents and drawings count as "no model"
        /// and lose the active-model source option.
        /// </summary>
        static bool IsModel(IModelDoc2 d) { return d != null && (d.GetType() == (int)swDocumentTypes_e.swDocPART || d.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY); }

        /// <summary>First field when the target can be the active model.</summary>
        static FormField SourceField(IModelDoc2 doc)
        {
            bool model = IsModel(doc);
            // The options are display strings, so the chosen source is later identified by
            // comparing against the same localized folder text rather than by an index.
            string active = model ? L.T("SP.Src.Active") + " (" + doc.GetTitle() + ")" : null;
            string folder = L.T("Sw.Source.Folder");
            // Without an open model the list holds only the folder entry, which forces folder
            // mode.
            return new FormField
            {
                Key = "src", Label = L.T("Sw.Source.Title"), Kind = FieldKind.Choice,
                Options = model ? new[] { active, folder } : new[] { folder },
                Value = model ? active : folder
            };
        }

        /// <summary>
        /// Any value other than the localized folder label, including null, means the active model
        /// is the source.
        /// </summary>
        static bool UseFolder(FormDialog f) { return f["src"] == L.T("Sw.Source.Folder"); }

        /// <summary>Resolve the file list from whichever source the dialog selected.</summary>
        static List<SpTarget> Targets(FormDialog f, IModelDoc2 doc, SpSettings s, double mult,
            bool allConfigs, bool recursive)
        {
            if (UseFolder(f))
            {
                // The folder field is read only in folder mode; a blank or nonexistent path
                // throws, and because Targets is called inside the job delegates, the exception is
                // raised within the job.
                string folder = (f["folder"] ?? "").Trim();
                if (!Directory.Exists(folder)) throw new InvalidOperationException(L.T("Sw.SelectFolder"));
                return SpScan.FromFolder(folder, recursive, allConfigs, mult);
            }
            // In model mode the recursive flag has no effect; allConfigs and the multiplier are
            // passed through.
            return SpScan.FromModel(doc, s, mult, allConfigs, null);
        }

        // ==================================================================
        #region Flat Pattern export

        public static void Flat()
        {
            var s = SpSettings.Load();
            var doc = Active;
            // A saved output folder wins; otherwise the default is a "DXF" subfolder of
            // SpUi.DefaultFolder for the current document.
            string defOut = !string.IsNullOrWhiteSpace(s.FlatOutputFolder)
                ? s.FlatOutputFolder
                : Path.Combine(SpUi.DefaultFolder(doc), "DXF");

            var fields = new List<FormField>
            {
                SourceField(doc),
                new FormField { Key = "folder", Label = L.T("SP.Src.Folder"), Kind = FieldKind.Folder, Hint = L.T("SP.Src.FolderHint") },
                new FormField { Key = "sub",    Label = L.T("Sw.Source.IncludeSubfolders"), Kind = FieldKind.Check, Checked = s.FlatIncludeSubfolders },
                new FormField { Key = "allcfg", Label = L.T("SP.Flat.AllConfigs"), Kind = FieldKind.Check, Checked = IsModel(doc) ? s.FlatAllConfigsForPart : s.FlatFolderAllConfigs, Hint = L.T("SP.Flat.AllConfigsHint") }
            };
            if (s.FlatMultiplyQty)
                fields.Add(new FormField { Key = "mult", Label = L.T("SP.Multiplier"), Kind = FieldKind.Money, Value = "1", Hint = L.T("SP.MultiplierHint") });
            fields.AddRange(new[]
            {
                new FormField { Key="out",  Label=L.T("SP.Flat.Output"), Kind=FieldKind.Folder, Value=defOut, Required=true },
                new FormField { Key="fmt",  Label=L.T("SP.Flat.Format"), Kind=FieldKind.Choice, Options=new[]{"DXF","DWG"}, Value=(s.FlatFormat ?? "DXF").ToUpperInvariant() },
                new FormField { Key="name", Label=L.T("SP.Flat.NameTemplate"), Kind=FieldKind.Combo, Options=SpSettingsWindow.NamePresets, Value=s.FlatFileNameTemplate },
                new FormField { Key="dir",  Label=L.T("SP.Flat.FolderTemplate"), Kind=FieldKind.Combo, Options=SpSettingsWindow.FolderPresets, Value=s.FlatFolderTemplate, Hint=L.T("SP.Flat.FolderHint") },
                new FormField { Key="suffix", Label=L.T("SP.Flat.AppendSuffix"), Kind=FieldKind.Check, Checked=s.FlatAppendSuffix },
                new FormField { Key="suffixT", Label=L.T("SP.Flat.SuffixTemplate"), Value=s.FlatSuffixTemplate },
                new FormField { Key="bend", Label=L.T("SP.Flat.BendLines"), Kind=FieldKind.Check, Checked=s.FlatBendLines },
                new FormField { Key="open", Label=L.T("SP.Flat.OpenFolder"), Kind=FieldKind.Check, Checked=s.FlatOpenFolder },
                new FormField { Kind=FieldKind.Note, Label=L.T("SP.Flat.Tokens") }
            });

            var f = FormDialog.Ask(L.T("SP.Flat.Title"), L.T("SP.Flat.Desc"), 680, fields.ToArray());
            if (f == null) return;

            // In folder mode the all-configurations choice is stored in the folder setting, and in
            // model mode in the part setting.
            bool folderMode = UseFolder(f);
            s.FlatFormat = f["fmt"];
            s.FlatFileNameTemplate = f["name"];
            s.FlatFolderTemplate = f["dir"];
            s.FlatAppendSuffix = f.Checked("suffix");
            s.FlatSuffixTemplate = f["suffixT"];
            s.FlatBendLines = f.Checked("bend");
            s.FlatOpenFolder = f.Checked("open");
            s.FlatIncludeSubfolders = f.Checked("sub");
            if (folderMode) s.FlatFolderAllConfigs = f.Checked("allcfg");
            else s.FlatAllConfigsForPart = f.Checked("allcfg");

            string outDir = f["out"].Trim();
            string defaultOut = Path.Combine(SpUi.DefaultFolder(doc), "DXF");
            // An output equal to the default (case-insensitive) is stored as "", so the next run
            // recomputes the default for whatever document is active then. For example, with a
            // document in C:\Jobs\A, an output of C:\Jobs\A\DXF is saved as empty, and a later run
            // with a document in C:\Jobs\B proposes C:\Jobs\B\DXF.
            s.FlatOutputFolder = string.Equals(outDir, defaultOut, StringComparison.OrdinalIgnoreCase) ? "" : outDir;
            // A failed save is swallowed, and the command continues with the in-memory values.
            try { s.Save(); } catch { }

            // The clamp keeps the multiplier positive: an entry of 0 or -3 becomes 1e-9, and 1 is
            // the fallback given to f.Number.
            double mult = s.FlatMultiplyQty ? Math.Max(1e-9, f.Number("mult", 1)) : 1;
            var opt = new FlatJobOptions
            {
                OutputFolder = outDir, Format = s.FlatFormat, FileNameTemplate = s.FlatFileNameTemplate,
                FolderTemplate = s.FlatFolderTemplate, AppendSuffix = s.FlatAppendSuffix,
                SuffixTemplate = s.FlatSuffixTemplate, WriteReport = s.FlatWriteReport,
                WriteManifest = s.FlatWriteManifest
            };

            // Assigned inside the delegate and read after Run returns; it stays null when no
            // targets are found or the exporter does not return.
            FlatResult result = null;
            JobRunner.Run(L.T("SP.Flat.Title"), delegate(JobContext ctx)
            {
                // The checkbox values are re-read from the dialog here instead of from the saved
                // settings fields.
                var targets = Targets(f, doc, s, mult, f.Checked("allcfg"), f.Checked("sub"));
                if (targets.Count == 0) { ctx.Warn("", L.T("SP.NoTargets")); return; }
                result = FlatExporter.Run(targets, s, opt, ctx);
                ctx.Info(L.F("SP.Flat.Done", result.Files.Count, outDir));
            });

            // The folder is remembered and optionally opened only when at least one file was
            // written.
            if (result != null && result.Files.Count > 0)
            {
                LastFlatFolder = outDir;
                if (s.FlatOpenFolder) SpUi.OpenFolder(outDir);
            }
        }

        /// <summary>
        /// Set only by Flat after an export that wrote files; it is null until then.
        /// </summary>
        public static string LastFlatFolder;

        #endregion

        // ==================================================================
        #region Report

        public static void Report()
        {
            var s = SpSettings.Load();
            var doc = Active;
            string defFile = Path.Combine(SpUi.DefaultFolder(doc),
                (doc == null ? "" : Path.GetFileNameWithoutExtension(doc.GetPathName()) + "_") +
                L.T("SP.Report.File") + ".xlsx");

            var f = FormDialog.Ask(L.T("SP.Report.Title"), L.T("SP.Report.Desc"), 640,
                SourceField(doc),
                new FormField { Key = "folder", Label = L.T("SP.Src.Folder"), Kind = FieldKind.Folder, Hint = L.T("SP.Src.FolderHint") },
                new FormField { Key = "sub",   Label = L.T("Sw.Source.IncludeSubfolders"), Kind = FieldKind.Check, Checked = s.FlatIncludeSubfolders },
                new FormField { Key = "mult",  Label = L.T("SP.Multiplier"), Kind = FieldKind.Money, Value = "1", Hint = L.T("SP.MultiplierHint") },
                new FormField { Key = "thumb", Label = L.T("SP.Report.Thumbnails"), Kind = FieldKind.Check, Checked = s.ReportThumbnails },
                new FormField { Key = "dxf",   Label = L.T("SP.Report.MeasureDxf"), Kind = FieldKind.Check, Checked = s.ReportMeasureFromDxf, Hint = L.T("SP.Report.MeasureDxfHint") },
                new FormField { Key = "out",   Label = L.T("SP.Report.Output"), Kind = FieldKind.Save, Value = defFile,
                    Filter = L.T("Common.ExcelFilter") + "|*.xlsx", Required = true });
            if (f == null) return;

            s.ReportThumbnails = f.Checked("thumb");
            s.ReportMeasureFromDxf = f.Checked("dxf");
            try { s.Save(); } catch { }

            string path = f["out"].Trim();
            bool ok = false;
            JobRunner.Run(L.T("SP.Report.Title"), delegate(JobContext ctx)
            {
                // All-configurations is fixed to false for the report in both source modes.
                var targets = Targets(f, doc, s, Math.Max(1e-9, f.Number("mult", 1)), false, f.Checked("sub"));
                if (targets.Count == 0) { ctx.Warn("", L.T("SP.NoTargets")); return; }

                var items = SheetReport.Collect(targets, s, ctx);
                // Two separate warnings distinguish "no files or models found" from "targets found
                // but none yielded report items".
                if (items.Count == 0) { ctx.Warn("", L.T("SP.Report.Empty")); return; }

                // The title uses the active document's title whenever one was open at start, even
                // in folder mode, and falls back to the folder text only when no document was
                // active.
                SheetReport.Write(items, s, path, L.T("SP.Report.Title") + " — " + (doc?.GetTitle() ?? f["folder"]));
                ctx.Info(L.F("SP.ReportWritten", path));
                ok = true;
            });

            // ok is set only after Write returns, so the open prompt appears only after a
            // completed write.
            if (ok && Msg.Confirm(L.T("SP.OpenReport"))) SpUi.OpenFile(path);
        }

        #endregion

        // ==================================================================
        #region Cut list

        public static void CutList()
        {
            var s = SpSettings.Load();
            var doc = Active;
            // The cut list works only on an open part or assembly; it has no folder mode, which is
            // why doc is safe to dereference below.
            if (!IsModel(doc)) { Msg.Info(L.T("Sw.NeedModel")); return; }

            string defFile = Path.Combine(SpUi.DefaultFolder(doc),
                Path.GetFileNameWithoutExtension(doc.GetPathName()) + "_" + L.T("SP.Cut.File") + ".xlsx");

            var f = FormDialog.Ask(L.T("SP.Cut.Title"), L.T("SP.Cut.Desc"), 620,
                new FormField { Key = "mult", Label = L.T("SP.Multiplier"), Kind = FieldKind.Money, Value = "1", Hint = L.T("SP.MultiplierHint") },
                new FormField { Key = "out", Label = L.T("SP.Report.Output"), Kind = FieldKind.Save, Value = defFile,
                    Filter = L.T("Common.ExcelFilter") + "|*.xlsx", Required = true },
                new FormField { Key = "detail", Label = L.T("SP.Cut.WriteDetail"), Kind = FieldKind.Check, Checked = true },
                new FormField { Key = "opt", Label = L.T("SP.Cut.OpenOptimizer"), Kind = FieldKind.Check, Checked = true });
            if (f == null) return;

            string path = f["out"].Trim();
            List<CutRow> rows = null;
            JobRunner.Run(L.T("SP.Cut.Title"), delegate(JobContext ctx)
            {
                // The detail list exists only when the checkbox is ticked; the same list, or null,
                // is passed to both Collect and Write.
                var detail = f.Checked("detail") ? new List<CutRow>() : null;
                // All-configurations is fixed to false and the last argument to FromModel is null,
                // as in the other model-mode calls.
                rows = WeldCutList.Collect(SpScan.FromModel(doc, s, Math.Max(1e-9, f.Number("mult", 1)), false, null), s, ctx, detail);
                if (rows.Count == 0) { ctx.Warn("", L.T("SP.Cut.Empty")); return; }
                WeldCutList.Write(rows, detail, path, L.T("SP.Cut.Title") + " — " + doc.GetTitle());
                ctx.Info(L.F("SP.ReportWritten", path));
            });

            // rows stays null if the delegate never assigned it; an empty result skips both
            // follow-up actions.
            if (rows == null || rows.Count == 0) return;

            // Choosing the optimizer replaces the open-report prompt; the window receives pieces
            // converted from the collected rows.
            if (f.Checked("opt"))
            {
                var w = new CutOptimizerWindow(s, WeldCutList.ToPieces(rows));
                w.ShowDialogOwned();
                return;
            }
            if (Msg.Confirm(L.T("SP.OpenReport"))) SpUi.OpenFile(path);
        }

        #endregion

        // ==================================================================
        #region Bounding box

        public static void BoundingBox()
        {
            var s = SpSettings.Load();
            var doc = Active;

            var f = FormDialog.Ask(L.T("SP.BBox.Title"), L.T("SP.BBox.Desc"), 660,
                SourceField(doc),
                new FormField { Key = "folder", Label = L.T("SP.Src.Folder"), Kind = FieldKind.Folder, Hint = L.T("SP.Src.FolderHint") },
                new FormField { Key = "sub",   Label = L.T("Sw.Source.IncludeSubfolders"), Kind = FieldKind.Check, Checked = s.FlatIncludeSubfolders },
                new FormField { Key = "insert", Label = L.T("SP.BBox.Insert"), Kind = FieldKind.Check, Checked = s.BBoxInsertFeature },
                new FormField { Key = "write",  Label = L.T("SP.BBox.WriteProps"), Kind = FieldKind.Check, Checked = s.BBoxWriteProps },
                new FormField { Key = "source", Label = L.T("SP.BBox.Source"), Kind = FieldKind.Choice,
                    Options = new[] { L.T("SP.BBox.SourceBody"), L.T("SP.BBox.SourceFeature") },
                    Value = s.BBoxSource == "Feature" ? L.T("SP.BBox.SourceFeature") : L.T("SP.BBox.SourceBody") },
                new FormField { Key = "prop", Label = L.T("SP.BBox.Prop"), Value = s.BBoxSizeProp, Required = true },
                new FormField { Key = "tpl", Label = L.T("SP.BBox.Template"), Value = s.BBoxTemplate, Hint = "{L} {W} {T} {Unit}" },
                new FormField { Key = "unit", Label = L.T("SP.BBox.Unit"), Kind = FieldKind.Choice, Options = new[] { "mm", "cm", "m", "in" }, Value = s.BBoxUnit },
                new FormField { Key = "dec", Label = L.T("SP.Set.Decimals"), Kind = FieldKind.Money, Value = s.BBoxDecimals.ToString() },
                new FormField { Key = "up", Label = L.T("SP.BBox.RoundUp"), Kind = FieldKind.Check, Checked = s.BBoxRoundUp },
                new FormField { Key = "scope", Label = L.T("SP.BBox.Scope"), Kind = FieldKind.Choice,
                    Options = new[] { L.T("SP.BBox.ScopeConfig"), L.T("SP.BBox.ScopeFile") },
                    Value = s.BBoxScope == "File" ? L.T("SP.BBox.ScopeFile") : L.T("SP.BBox.ScopeConfig") });
            if (f == null) return;

            s.BBoxInsertFeature = f.Checked("insert");
            s.BBoxWriteProps = f.Checked("write");
            // The source and scope are stored as the fixed tokens "Feature"/"Body" and
            // "File"/"Config" rather than as display text, and the dialog maps those tokens back
            // to localized labels when it seeds its fields.
            s.BBoxSource = f["source"] == L.T("SP.BBox.SourceFeature") ? "Feature" : "Body";
            s.BBoxSizeProp = f["prop"].Trim();
            s.BBoxTemplate = f["tpl"];
            s.BBoxUnit = f["unit"];
            // The decimals value is truncated and clamped to 0 to 6: 9 becomes 6, -2 becomes 0 and
            // 2.7 becomes 2.
            s.BBoxDecimals = Math.Max(0, Math.Min(6, (int)f.Number("dec", 1)));
            s.BBoxRoundUp = f.Checked("up");
            s.BBoxScope = f["scope"] == L.T("SP.BBox.ScopeFile") ? "File" : "Config";
            try { s.Save(); } catch { }

            // With both insert and write turned off there is nothing to do, so the command returns
            // after the settings have been saved.
            if (!s.BBoxInsertFeature && !s.BBoxWriteProps) return;
            if (!Msg.Confirm(L.T("SP.BBox.Confirm"))) return;

            var opt = new BBoxJobOptions
            {
                InsertFeature = s.BBoxInsertFeature,
                WriteProps = s.BBoxWriteProps,
                Source = s.BBoxSource
            };

            JobRunner.Run(L.T("SP.BBox.Title"), delegate(JobContext ctx)
            {
                // The quantity multiplier is fixed at 1. All configurations are used only in
                // folder mode and follow the saved FlatFolderAllConfigs setting, since this dialog
                // has no checkbox for it.
                var targets = Targets(f, doc, s, 1, UseFolder(f) && s.FlatFolderAllConfigs,
                    f.Checked("sub"));
                if (targets.Count == 0) { ctx.Warn("", L.T("SP.NoTargets")); return; }
                // opt carries only the insert, write and source choices; the unit, template,
                // decimals, rounding, scope and property name reach the tool through s.
                BoundingBoxTool.Run(targets, s, opt, ctx);
            });
        }

        #endregion
    }
}
