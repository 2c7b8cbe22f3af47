/*
 * Defines five workflow blocks that each pair an Edit step with a Run step. Edit shows a form
 * dialog and copies the answers into the block's options, returning false on cancel so the options
 * stay as they were. Run reads the options and the settings, calls an engine class, and adds every
 * file it writes to ctx.ProducedFiles. Blocks pass results to one another through ctx.Bag under
 * "sheetpro.*" keys. Nesting reuses a DXF export made earlier in the same flow when there is one;
 * otherwise it reads the manifest that the DXF block always writes into its folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using NorroBex.Host;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>Δέσμη DXF — επαναχρησιμοποιεί τον εξαγωγέα με το δικό της φάκελο.</summary>
    internal sealed class SpDxfBlock : SpBlockBase<SpDxfBlockOptions>
    {
        public override string Id => "sheetpro.dxf";
        public override string TitleKey => "SP.Block.Dxf";

        /// <summary>
        /// A null dialog result means the user cancelled, so the method returns false before
        /// touching any option. On OK it copies every field back.
        /// </summary>
        protected override bool Edit(SpDxfBlockOptions o)
        {
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 600,
                new FormField { Key = "sub", Label = L.T("SP.Block.Subfolder"), Value = o.Subfolder },
                new FormField { Key = "fmt", Label = L.T("SP.Flat.Format"), Kind = FieldKind.Choice,
                    Options = new[] { "", "DXF", "DWG" }, Value = o.Format ?? "" },
                new FormField { Key = "useS", Label = L.T("SP.Block.UseSettingsNames"), Kind = FieldKind.Check,
                    Checked = o.UseSettingsNames },
                new FormField { Key = "name", Label = L.T("SP.Flat.NameTemplate"), Kind = FieldKind.Text,
                    Options = SpSettingsWindow.NamePresets, Value = o.FileNameTemplate },
                new FormField { Key = "dir", Label = L.T("SP.Flat.FolderTemplate"), Kind = FieldKind.Text,
                    Options = SpSettingsWindow.FolderPresets, Value = o.FolderTemplate },
                new FormField { Key = "suffix", Label = L.T("SP.Flat.AppendSuffix"), Kind = FieldKind.Check,
                    Checked = o.AppendSuffix },
                new FormField { Key = "report", Label = L.T("SP.Flat.WriteReport"), Kind = FieldKind.Check,
                    Checked = o.WriteReport },
                new FormField { Kind = FieldKind.InfoText, Label = L.T("SP.Flat.Tokens") });
            if (d == null) return false;
            // The ?? "" keeps Format non-null. The empty choice is then caught by
            // IsNullOrWhiteSpace in Run, which falls back to the format in the settings.
            o.Subfolder = d["sub"]; o.Format = d["fmt"] ?? "";
            o.UseSettingsNames = d.Checked("useS"); o.FileNameTemplate = d["name"];
            o.FolderTemplate = d["dir"]; o.AppendSuffix = d.Checked("suffix"); o.WriteReport = d.Checked("report");
            return true;
        }

        /// <summary>
        /// Format falls back to s.FlatFormat only when o.Format is blank. For example, "" exports
        /// with the settings format and "DWG" exports DWG. When UseSettingsNames is on, the name
        /// template, folder template and suffix switch all come from the settings, and the values
        /// typed in the block are kept but ignored. SuffixTemplate always comes from the settings.
        /// </summary>
        protected override void Run(FlowContext ctx, SpDxfBlockOptions o, SpSettings s)
        {
            string folder = Folder(ctx, o.Subfolder);
            var opts = new FlatJobOptions
            {
                OutputFolder = folder,
                Format = string.IsNullOrWhiteSpace(o.Format) ? s.FlatFormat : o.Format,
                FileNameTemplate = o.UseSettingsNames ? s.FlatFileNameTemplate : o.FileNameTemplate,
                FolderTemplate = o.UseSettingsNames ? s.FlatFolderTemplate : o.FolderTemplate,
                AppendSuffix = o.UseSettingsNames ? s.FlatAppendSuffix : o.AppendSuffix,
                SuffixTemplate = s.FlatSuffixTemplate,
                WriteReport = o.WriteReport,
                WriteManifest = true,
            };
            // The report file is added to ProducedFiles separately, and only when the exporter
            // returns one.
            FlatResult res = FlatExporter.Run(Targets(ctx, s), s, opts, ctx.Job);
            ctx.ProducedFiles.AddRange(res.Files);
            if (res.ReportFile != null) ctx.ProducedFiles.Add(res.ReportFile);
            // SpNestBlock looks up this key first, so a nest block that runs later in the same
            // flow uses these results directly instead of a manifest. The folder is also kept in
            // the bag and in the static SpCommands.LastFlatFolder.
            ctx.Bag["sheetpro.flat"] = res;
            ctx.Bag["sheetpro.flat.folder"] = folder;
            SpCommands.LastFlatFolder = folder;
        }
    }

    /// <summary>Αποθήκευση XLSX — δικός της φάκελος / όνομα.</summary>
    internal sealed class SpReportBlock : SpBlockBase<SpReportBlockOptions>
    {
        public override string Id => "sheetpro.report";
        public override string TitleKey => "SP.Block.Report";

        protected override bool Edit(SpReportBlockOptions o)
        {
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 560,
                new FormField { Key = "sub", Label = L.T("SP.Block.Subfolder"), Value = o.Subfolder },
                new FormField { Key = "file", Label = L.T("SP.Block.FileName"), Value = o.FileName,
                    Hint = L.T("SP.Block.FileNameHint") },
                new FormField { Key = "thumb", Label = L.T("SP.Report.Thumbnails"), Kind = FieldKind.Check, Checked = o.Thumbnails });
            if (d == null) return false;
            o.Subfolder = d["sub"]; o.FileName = d["file"]; o.Thumbnails = d.Checked("thumb");
            return true;
        }

        protected override void Run(FlowContext ctx, SpReportBlockOptions o, SpSettings s)
        {
            // The block's thumbnail choice is written into s before Collect and Write, so both
            // calls use it instead of whatever value s held before.
            s.ReportThumbnails = o.Thumbnails;
            List<SpItem> items = SheetReport.Collect(Targets(ctx, s), s, ctx.Job);
            // With nothing collected the block warns and returns before it resolves a folder or
            // writes a file.
            if (items.Count == 0) { ctx.Job.Warn("", L.T("SP.Report.Empty")); return; }
            string folder = Folder(ctx, o.Subfolder);
            // The second argument to FileOr is the default name: a model named Frame gives Frame_,
            // then the localized SP.Report.File text, then .xlsx.
            string path = Path.Combine(folder, FileOr(o.FileName, ModelName(ctx) + "_" + L.T("SP.Report.File") + ".xlsx"));
            SheetReport.Write(items, s, path, L.T("SP.Report.Title") + " — " + ModelName(ctx));
            ctx.ProducedFiles.Add(path);
            ctx.Job.Info(L.F("SP.ReportWritten", path));
        }
    }

    /// <summary>Κατάλογος κοπής CUT + προαιρετικό bin packing.</summary>
    internal sealed class SpCutListBlock : SpBlockBase<SpCutListBlockOptions>
    {
        public override string Id => "sheetpro.cutlist";
        public override string TitleKey => "SP.Block.CutList";

        protected override bool Edit(SpCutListBlockOptions o)
        {
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 560,
                new FormField { Key = "sub", Label = L.T("SP.Block.Subfolder"), Value = o.Subfolder },
                new FormField { Key = "file", Label = L.T("SP.Block.FileName"), Value = o.FileName,
                    Hint = L.T("SP.Block.FileNameHint") },
                new FormField { Key = "opt", Label = L.T("SP.Block.Optimize"), Kind = FieldKind.Check, Checked = o.Optimize },
                new FormField { Key = "plan", Label = L.T("SP.Block.PlanFileName"), Value = o.PlanFileName,
                    Hint = L.T("SP.Block.FileNameHint") });
            if (d == null) return false;
            o.Subfolder = d["sub"]; o.FileName = d["file"]; o.Optimize = d.Checked("opt"); o.PlanFileName = d["plan"];
            return true;
        }

        /// <summary>
        /// WeldCutList.Collect returns the grouped rows and also fills detail, and Write receives
        /// both lists.
        /// </summary>
        protected override void Run(FlowContext ctx, SpCutListBlockOptions o, SpSettings s)
        {
            var detail = new List<CutRow>();
            List<CutRow> rows = WeldCutList.Collect(Targets(ctx, s), s, ctx.Job, detail);
            // The rows go into the bag before the empty check, so later blocks see the cut list
            // even when it is empty.
            ctx.Bag["sheetpro.cutlist"] = rows;
            if (rows.Count == 0) { ctx.Job.Warn("", L.T("SP.Cut.Empty")); return; }
            string folder = Folder(ctx, o.Subfolder);
            string path = Path.Combine(folder, FileOr(o.FileName, ModelName(ctx) + "_" + L.T("SP.Cut.File") + ".xlsx"));
            WeldCutList.Write(rows, detail, path, L.T("SP.Cut.Title") + " — " + ModelName(ctx));
            ctx.ProducedFiles.Add(path);

            // The optional optimisation packs the pieces made from the same rows into the stock
            // lengths given by the settings. It writes its plan file into the same folder as the
            // cut list.
            if (!o.Optimize) return;
            var plan = CutOptimizer.Optimize(WeldCutList.ToPieces(rows), s.CutStocks(), s.CutOptions());
            string pPath = Path.Combine(folder, FileOr(o.PlanFileName, ModelName(ctx) + "_" + L.T("SP.Opt.PlanFile") + ".xlsx"));
            CutPlanReport.Write(plan, pPath, L.T("SP.Opt.Title") + " — " + ModelName(ctx));
            ctx.ProducedFiles.Add(pPath);
            ctx.Bag["sheetpro.cutplan"] = plan;
            // StockLength is divided by 1000 and printed with two decimals, so 12000 appears as
            // 12.00. Waste percent and cost also use two decimals.
            ctx.Job.Info(L.F("SP.Opt.Total", plan.BarCount, SpNum.Format(plan.StockLength / 1000d, 2),
                SpNum.Format(plan.WastePercent, 2), plan.UnplacedCount, SpNum.Format(plan.Cost, 2)));
            // Each unplaced item is written as its label, a space, then its length with one
            // decimal. An item without a label shows only the length. Identical entries are listed
            // once because of Distinct.
            if (plan.UnplacedCount > 0) ctx.Job.Warn(Path.GetFileName(pPath),
                L.F("SP.Opt.UnplacedList", plan.UnplacedCount, string.Join(", ", plan.Groups.SelectMany(g => g.Unplaced)
                    .Select(i => (string.IsNullOrEmpty(i.Piece?.Label) ? "" : i.Piece.Label + " ") + SpNum.Format(i.Length, 1)).Distinct())));
        }
    }

    /// <summary>Περιβάλλον μέλους — property bar φορέα ή γεωμετρικί feature.</summary>
    internal sealed class SpBBoxBlock : SpBlockBase<SpBBoxBlockOptions>
    {
        public override string Id => "sheetpro.boundingbox";
        public override string TitleKey => "SP.Block.BBox";

        /// <summary>
        /// The dialog shows localized source names, but the option stores the fixed words "Feature"
        /// or "Body". Both directions of the mapping compare against L.T("SP.BBox.SourceFeature"),
        /// so any other answer, or any stored value other than "Feature", counts as Body.
        /// </summary>
        protected override bool Edit(SpBBoxBlockOptions o)
        {
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 560,
                new FormField { Key = "insert", Label = L.T("SP.BBox.Insert"), Kind = FieldKind.Check, Checked = o.InsertFeature },
                new FormField { Key = "write", Label = L.T("SP.BBox.WriteProps"), Kind = FieldKind.Check, Checked = o.WriteProps },
                new FormField { Key = "source", Label = L.T("SP.BBox.Source"), Kind = FieldKind.Choice,
                    Options = new[] { L.T("SP.BBox.SourceBody"), L.T("SP.BBox.SourceFeature") },
                    Value = o.Source == "Feature" ? L.T("SP.BBox.SourceFeature") : L.T("SP.BBox.SourceBody") },
                new FormField { Kind = FieldKind.InfoText, Label = L.T("SP.Block.BBoxInfo") });
            if (d == null) return false;
            o.InsertFeature = d.Checked("insert"); o.WriteProps = d.Checked("write");
            o.Source = d["source"] == L.T("SP.BBox.SourceFeature") ? "Feature" : "Body";
            return true;
        }

        protected override void Run(FlowContext ctx, SpBBoxBlockOptions o, SpSettings s)
        {
            // With both actions off the tool is never called and the tree is not invalidated.
            if (!o.InsertFeature && !o.WriteProps) return;
            BoundingBoxTool.Run(Targets(ctx, s), s, new BBoxJobOptions
            {
                InsertFeature = o.InsertFeature,
                WriteProps = o.WriteProps,
                Source = o.Source,
            }, ctx.Job);
            // This runs only when the tool was called, that is, when at least one of insert or
            // write is on.
            ctx.InvalidateTree();
        }
    }

    /// <summary>Nesting φύλλων (PREMIUM) — επαναχρησιμοποιεί όλη τη μηχανή.</summary>
    internal sealed class SpNestBlock : SpBlockBase<SpNestBlockOptions>
    {
        public override string Id => "sheetpro.nesting";
        public override string Feature => "PREMIUM";
        public override string TitleKey => "SP.Block.Nest";

        protected override bool Edit(SpNestBlockOptions o)
        {
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 560,
                new FormField { Key = "sub", Label = L.T("SP.Block.Subfolder"), Value = o.Subfolder },
                new FormField { Key = "src", Label = L.T("SP.Block.SourceSubfolder"), Value = o.SourceSubfolder,
                    Hint = L.T("SP.Block.SourceSubfolderHint") },
                new FormField { Kind = FieldKind.InfoText, Label = L.T("SP.Nest.RectNote") });
            if (d == null) return false;
            o.Subfolder = d["sub"]; o.SourceSubfolder = d["src"];
            return true;
        }

        /// <summary>
        /// A FlatResult in the bag takes precedence, and o.SourceSubfolder is then ignored. From
        /// that result only items with Status "Ok" and a .dxf output file are kept, with the
        /// extension compared case-insensitively, so DWG exports are skipped.
        /// </summary>
        protected override void Run(FlowContext ctx, SpNestBlockOptions o, SpSettings s)
        {
            // Συλλογή DXF: από προηγούμενο flat του ίδιου flow ή από το manifest του φακέλου.
            List<SpManifestEntry> entries;
            object fo;
            if (ctx.Bag.TryGetValue("sheetpro.flat", out fo) && fo is FlatResult fr)
                entries = fr.Items.Where(i => i.Status == "Ok" && i.OutputFile.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                    .Select(i => new SpManifestEntry { File = i.OutputFile, Qty = i.Qty, Thickness = i.ThicknessMm, Material = i.Material }).ToList();
            else
            {
                // The fallback reads the manifest in the source subfolder. A missing manifest is
                // an error that stops the block, and entries whose file no longer exists or is not
                // .dxf are dropped.
                string folder = Folder(ctx, o.SourceSubfolder);
                SpManifest man = SpManifest.Load(folder);
                if (man == null) { ctx.Job.Error(folder, L.T("SP.Block.NoManifest")); return; }
                entries = man.Entries.Where(e => File.Exists(e.File) && e.File.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // When no usable DXF remains, the block only warns and ends before loading parts.
            if (entries.Count == 0) { ctx.Job.Warn("", L.T("SP.Nest.NoParts")); return; }
            ctx.Job.StepName = L.T("SP.Nest.Title");

            var warnings = new List<string>();
            // LoadParts collects its problems in warnings, and each one is reported with an empty
            // key.
            List<NestPart> parts = NestOutput.LoadParts(entries, warnings);
            foreach (string w in warnings) ctx.Job.Warn("", w);
            // The engine asks for sheets per material and thickness through the lambda, which
            // turns the settings' SheetsFor sequence into a list. The packing options also come
            // from the settings.
            List<NestGroup> groups = NestEngine.Run(parts, (mat, t) => s.SheetsFor(mat, t).ToList(), s.PackOptions());
            string rep;
            List<string> files = NestOutput.Export(groups, Folder(ctx, o.Subfolder), s, L.T("SP.Nest.Title") + " — " + ModelName(ctx), out rep);
            ctx.ProducedFiles.AddRange(files);
            foreach (NestGroup g in groups)
            {
                // The key labels each material and thickness group, with "-" for an empty material
                // and the thickness given to two decimals, for example "- · 2.00 mm".
                string key = (string.IsNullOrEmpty(g.Material) ? "-" : g.Material) + " · " + SpNum.Format(g.Thickness, 2) + " mm";
                // At most ten distinct unplaced part ids are named. The Ok line below is still
                // written for the group, with utilization scaled to a percentage, so 0.873 shows
                // as 87.3.
                if (g.Result.Unplaced.Count > 0)
                    ctx.Job.Warn(key, L.F("SP.Nest.UnplacedWarn", g.Result.Unplaced.Count,
                        string.Join(", ", g.Result.Unplaced.Select(x => x.Item1.Id).Distinct().Take(10))));
                ctx.Job.Ok(key, L.F("SP.Nest.GroupLine", g.Result.Sheets.Count, SpNum.Format(g.Result.Utilization * 100, 1)));
            }
        }
    }
}
