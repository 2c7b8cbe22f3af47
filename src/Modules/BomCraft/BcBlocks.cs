/*
 * Defines three flow blocks that act on an assembly held in a FlowContext: one writes a BOM Excel
 * file, one applies level numbers, and one writes an ERP export. It also holds the option classes
 * these blocks edit and the request and result types passed to the BOM engine. Each block's
 * EditOptions fills a FormDialog from its options object and writes the answers back. Each Run
 * reloads BcSettings, checks that the document is an assembly, resolves the template or settings
 * and calls the matching engine. The file-producing blocks add their output to ctx.ProducedFiles
 * and ctx.Bag; the level block changes the model and invalidates the context's tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Host;

namespace NorroBex.Modules.BomCraft
{
    // ============================================================================
    // BOM AKIŞ BLOKLARI.
    // Hiçbir blok canlı pencere açmıyor, hepsi FlowContext üzerinden çalışıyor.
    // ============================================================================

    internal static class BcBlockUtil
    {
        /// <summary>
        /// Throws with a localized message unless the context holds a document of assembly type.
        /// Every Run calls this before loading settings, so a missing model, a part or a drawing
        /// stops the block early.
        /// </summary>
        public static void RequireAssembly(FlowContext ctx)
        {
            if (ctx.Model == null || ctx.Model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
                throw new InvalidOperationException(L.T("Sw.NeedAssembly"));
        }

        /// <summary>
        /// Uses the flow's OutputFolder when it is set, otherwise the folder of the model's saved
        /// file, and appends the trimmed subfolder unless it is blank. For example, with
        /// OutputFolder empty, a model saved in folder D and sub " BOM ", the result is D\BOM. The
        /// directory is created if it does not exist yet.
        /// </summary>
        public static string Folder(FlowContext ctx, string sub)
        {
            string parent = string.IsNullOrWhiteSpace(ctx.OutputFolder) ? Path.GetDirectoryName(ctx.Model.GetPathName()) : ctx.OutputFolder;
            string dir = string.IsNullOrWhiteSpace(sub) ? parent : Path.Combine(parent, sub.Trim());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // ------------------------------------------------------------------ BOM Excel
    public sealed class BcBomExcelOptions
    {
        public BomType BomType { get; set; }
        /// <summary>
        /// An empty name means Run falls back to the settings' current template.
        /// </summary>
        public string TemplateName { get; set; } = "";
        /// <summary>
        /// A pattern rendered by BcBomEngine.RenderName; the same text is also passed there as the
        /// fallback.
        /// </summary>
        public string FileName { get; set; } = "{FileName}_BOM";
        public string SubFolder { get; set; } = "BOM";
        public bool RespectBomChildDisplay { get; set; } = true;   // BoM alt-parça gizleme ayarı
    }

    /// <summary>BOM Excel — eski BomWizard'ın Excel aksiyonu, modalsız.</summary>
    internal sealed class BcBomExcelBlock : IFlowBlock
    {
        public string Id { get { return "bomcraft.bomexcel"; } }
        public string ProductCode { get { return "BOMCRAFT"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "BC.Block.BomExcel"; } }
        public string DescriptionKey { get { return "BC.Block.BomExcelDesc"; } }
        /// <summary>
        /// OptionsType and CreateDefaultOptions must agree, because EditOptions and Run cast the
        /// options object to BcBomExcelOptions.
        /// </summary>
        public Type OptionsType { get { return typeof(BcBomExcelOptions); } }
        public object CreateDefaultOptions() { return new BcBomExcelOptions(); }

        /// <summary>
        /// Returns false when the dialog gives null, leaving the options unchanged; on OK, every
        /// field is written back.
        /// </summary>
        public bool EditOptions(object options)
        {
            BcBomExcelOptions o = (BcBomExcelOptions)options;
            BcSettings s = BcSettings.Load();
            // Entry 0 is a localized "active template" label that stands for an empty
            // TemplateName; the saved template names follow it.
            List<string> tpls = new List<string> { L.T("BC.Block.ActiveTemplate") };
            tpls.AddRange(s.Templates.Select(delegate(BomTemplate t) { return t.Name; }));
            // Labels are built in Enum.GetNames order, so a label's index maps back to the enum
            // name at the same index.
            List<string> types = System.Enum.GetNames(typeof(BomType)).Select(delegate(string n) { return L.T("BC.BomType." + n); }).ToList();

            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 560,
                new FormField { Key = "tpl", Label = L.T("BC.Template"), Kind = FieldKind.Choice, Options = tpls, Value = string.IsNullOrEmpty(o.TemplateName) ? tpls[0] : o.TemplateName },
                new FormField { Key = "type", Label = L.T("Common.Type"), Kind = FieldKind.Choice, Options = types, Value = L.T("BC.BomType." + o.BomType) },
                new FormField { Key = "name", Label = L.T("BC.Block.FileName"), Value = o.FileName, Hint = L.T("BC.Set.FileNameHint") },
                new FormField { Key = "sub", Label = L.T("BC.Block.SubFolder"), Value = o.SubFolder },
                new FormField { Key = "bom", Label = L.T("BC.RespectBom"), Kind = FieldKind.Check, Checked = o.RespectBomChildDisplay });
            if (d == null) return false;
            // Picking the active-template entry stores an empty name.
            o.TemplateName = d["tpl"] == tpls[0] ? "" : d["tpl"];
            int ti = types.IndexOf(d["type"]);
            // Maps the chosen label back by position: picking the second label gives ti = 1, and
            // the second enum name is parsed. A label that matches nothing falls back to
            // default(BomType).
            o.BomType = ti >= 0 ? (BomType)Enum.Parse(typeof(BomType), Enum.GetNames(typeof(BomType))[ti]) : default(BomType);
            o.FileName = d["name"];
            o.SubFolder = d["sub"];
            o.RespectBomChildDisplay = d.Checked("bom");
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            // A null options object runs with default options.
            BcBomExcelOptions o = (BcBomExcelOptions)options ?? new BcBomExcelOptions();
            BcBlockUtil.RequireAssembly(ctx);
            BcSettings s = BcSettings.Load();
            // Template lookup ignores case; an empty or unknown name falls through to the
            // settings' current template.
            BomTemplate t = s.Templates.FirstOrDefault(delegate(BomTemplate x) { return string.Equals(x.Name, o.TemplateName, StringComparison.OrdinalIgnoreCase); })
                            ?? s.CurrentTemplate();
            BcBomRequest req = new BcBomRequest
            {
                Model = ctx.Model,
                Multiplier = ctx.Multiplier,
                RespectBomChildDisplay = o.RespectBomChildDisplay,
                IncludeToolbox = s.IncludeToolbox,
                IncludeExcludedFromBom = s.IncludeExcludedFromBom,
                Columns = t.Columns.Select(delegate(BomColumn c) { return c.Clone(); }).ToList()
            };
            BcBomResult res = BcBomEngine.Build(ctx.App, req, s, ctx.Job);
            // Orders the engine's items into rows for the chosen BOM type; the success message
            // reports this row count.
            List<BomRow> rows = BomLogic.Arrange(res.Items, o.BomType);
            string dir = BcBlockUtil.Folder(ctx, o.SubFolder);
            // The file name is the rendered pattern plus .xlsx, and the file goes into the
            // resolved output folder.
            string file = Path.Combine(dir, BcBomEngine.RenderName(o.FileName, ctx.Model, "{FileName}_BOM") + ".xlsx");
            ctx.Job.SetCurrent(Path.GetFileName(file));
            BcBomEngine.ExportExcel(file, res, rows, o.BomType, s, L.T("BC.Bom.Title"));
            ctx.ProducedFiles.Add(file);
            // Besides ProducedFiles, the path is published under the "bom.excel" bag key for other
            // code reading the context.
            ctx.Bag["bom.excel"] = file;
            ctx.Job.Ok(file, L.F("BC.Block.BomWritten", rows.Count));
        }
    }

    // ------------------------------------------------------------------ Level numarası
    public sealed class BcLevelBlockOptions
    {
        public bool UseSavedSettings { get; set; } = true;
        public BcLevelOptions Level { get; set; } = new BcLevelOptions();
    }

    /// <summary>Level-number — ayarlar kayıtlı kural tablosundan veya bloka gömülü kopyadan.</summary>
    internal sealed class BcLevelBlock : IFlowBlock
    {
        public string Id { get { return "bomcraft.levelnumber"; } }
        public string ProductCode { get { return "BOMCRAFT"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "BC.Block.Level"; } }
        public string DescriptionKey { get { return "BC.Block.LevelDesc"; } }
        public Type OptionsType { get { return typeof(BcLevelBlockOptions); } }
        /// <summary>
        /// New block options embed a clone of the saved level settings taken at creation time.
        /// </summary>
        public object CreateDefaultOptions() { return new BcLevelBlockOptions { Level = BcSettings.Load().Level.Clone() }; }

        public bool EditOptions(object options)
        {
            BcLevelBlockOptions o = (BcLevelBlockOptions)options;
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 520,
                new FormField { Key = "saved", Label = L.T("BC.Block.UseSaved"), Kind = FieldKind.Check, Checked = o.UseSavedSettings });
            if (d == null) return false;
            o.UseSavedSettings = d.Checked("saved");
            // The embedded copy is created if missing and edited in place only when saved settings
            // are off. The editor's out value is discarded, and the method still returns true.
            if (!o.UseSavedSettings)
            {
                if (o.Level == null) o.Level = BcSettings.Load().Level.Clone();
                BcLevelEngine.EditOptions(o.Level, false, out _);
            }
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            BcLevelBlockOptions o = (BcLevelBlockOptions)options ?? new BcLevelBlockOptions();
            BcBlockUtil.RequireAssembly(ctx);
            BcSettings s = BcSettings.Load();
            // Saved settings are used when selected or when there is no embedded copy. The chosen
            // object is cloned so the multiplier set next is not written into it.
            BcLevelOptions opt = (o.UseSavedSettings || o.Level == null ? s.Level : o.Level).Clone();
            // A non-positive flow multiplier becomes 1: 0 or -2 give 1, while 3 stays 3.
            opt.Multiplier = ctx.Multiplier <= 0 ? 1 : ctx.Multiplier;
            // The plan is built from the model first and then applied. Once the model has changed,
            // the context's tree is invalidated.
            BcLevelEngine.Apply(BcLevelEngine.Plan(ctx.Model, opt, ctx.Job), s, ctx.Job);
            ctx.InvalidateTree();
        }
    }

    // ------------------------------------------------------------------ ERP ihracı
    public sealed class BcErpBlockOptions
    {
        public string TemplateName { get; set; } = "";
        /// <summary>
        /// Passed unchanged to BcErpEngine.Export; an empty value is allowed.
        /// </summary>
        public string FileName { get; set; } = "";
        public string SubFolder { get; set; } = "ERP";
    }

    /// <summary>ERP ihracı — modalsız eşdeğeri.</summary>
    internal sealed class BcErpBlock : IFlowBlock
    {
        public string Id { get { return "bomcraft.erpexport"; } }
        public string ProductCode { get { return "BOMCRAFT"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "BC.Block.Erp"; } }
        public string DescriptionKey { get { return "BC.Block.ErpDesc"; } }
        public Type OptionsType { get { return typeof(BcErpBlockOptions); } }
        public object CreateDefaultOptions() { return new BcErpBlockOptions(); }

        public bool EditOptions(object options)
        {
            BcErpBlockOptions o = (BcErpBlockOptions)options;
            BcSettings s = BcSettings.Load();
            List<string> tpls = new List<string> { L.T("BC.Block.ActiveTemplate") };
            tpls.AddRange(s.ErpTemplates.Select(delegate(ErpTemplate t) { return t.Name; }));
            var d = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 560,
                new FormField { Key = "tpl", Label = L.T("BC.Erp.Template"), Kind = FieldKind.Choice, Options = tpls, Value = string.IsNullOrEmpty(o.TemplateName) ? tpls[0] : o.TemplateName },
                new FormField { Key = "name", Label = L.T("BC.Block.FileName"), Value = o.FileName, Hint = L.T("BC.Block.ErpFileNameHint") },
                new FormField { Key = "sub", Label = L.T("BC.Block.SubFolder"), Value = o.SubFolder });
            if (d == null) return false;
            o.TemplateName = d["tpl"] == tpls[0] ? "" : d["tpl"];
            o.FileName = d["name"];
            o.SubFolder = d["sub"];
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            BcErpBlockOptions o = (BcErpBlockOptions)options ?? new BcErpBlockOptions();
            BcBlockUtil.RequireAssembly(ctx);
            BcSettings s = BcSettings.Load();
            // Same lookup as the Excel block: the name is matched ignoring case, and otherwise the
            // current ERP template is used.
            ErpTemplate t = s.ErpTemplates.FirstOrDefault(delegate(ErpTemplate x) { return string.Equals(x.Name, o.TemplateName, StringComparison.OrdinalIgnoreCase); })
                            ?? s.CurrentErpTemplate();
            // Export writes into the resolved folder and returns the path, which is recorded in
            // ProducedFiles and under the "erp.file" bag key. Unlike the Excel block, this method
            // sets no job status itself.
            string file = BcErpEngine.Export(ctx.Model, t, ctx.Multiplier, BcBlockUtil.Folder(ctx, o.SubFolder), s, ctx.Job, o.FileName);
            ctx.ProducedFiles.Add(file);
            ctx.Bag["erp.file"] = file;
        }
    }

    // ------------------------------------------------------------------ BOM istek / sonuç
    internal sealed class BcBomRequest
    {
        public IModelDoc2 Model;
        public bool IncludeExcludedFromBom;
        /// <summary>
        /// Starts at 1; BcBomExcelBlock.Run overwrites it with the flow's multiplier.
        /// </summary>
        public double Multiplier = 1;
        public bool RespectBomChildDisplay = true;
        public bool IncludeToolbox = true;
        public List<BomColumn> Columns = new List<BomColumn>();
    }

    internal sealed class BcBomResult
    {
        public BomItem Top;
        public List<BomItem> Items = new List<BomItem>();
        public List<BomColumn> Columns = new List<BomColumn>();
        public double Multiplier = 1;
        /// <summary>
        /// Keys are BomItem instances, so lookups depend on BomItem's equality.
        /// </summary>
        public Dictionary<BomItem, Sofa.Sw.SwNode> Nodes = new Dictionary<BomItem, Sofa.Sw.SwNode>();
    }
}
