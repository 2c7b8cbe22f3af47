/*
 * Gathers the files a DrawPress job works on, links models to their drawings, reads properties for
 * naming, and prepares documents for writing. Collect, DrawingsOf and TargetDrawings each build a
 * de-duplicated list of DpItem entries, number them with a running Sequence, and take the assembly
 * LevelNo from TreeNodes. DrawingIndex maps a model path to a drawing path for DrawingsOf and
 * TargetDrawings. Context combines DrawingModel, PropReader and CfgPropReader into a name context
 * whose lookups fall back from configuration to file properties and, when asked, from a drawing to
 * its model. OpenWritable has to succeed before a document is changed, and SaveAndCheckIn finishes
 * that cycle.
 */
namespace NorroBex.Modules.DrawPress;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.Sw;

/// <summary>
/// DrawPress 专属逻辑：从源收集图纸、从模型跳到图纸、把图纸引用的模型定下来、
/// 取属性（含模型属性回退）、写前准备（只读/PDM）、保存与检入。
/// 不碰 UI、不碰绘图图纸本体（模板变更在 <see cref="DpTemplateEngine"/>）。
/// </summary>
static class DpSw
{
    /// <summary>
    /// This is null when there is no application or the active document does not cast to
    /// IModelDoc2, and callers treat null as nothing being open.
    /// </summary>
    public static SolidWorks.Interop.sldworks.IModelDoc2 ActiveDoc =>
        Sofa.Sw.SwDocs.App?.ActiveDoc as SolidWorks.Interop.sldworks.IModelDoc2;

    /// <summary>
    /// Both type checks return false for null, so callers can pass documents they have not checked.
    /// </summary>
    public static bool IsAssembly(SolidWorks.Interop.sldworks.IModelDoc2 m) => m != null && m.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY;
    public static bool IsDrawing(SolidWorks.Interop.sldworks.IModelDoc2 m) => m != null && m.GetType() == (int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING;

    /// <summary>
    /// 把所有要处理的文件集中到一个列表（层级信息由 LevelNo 体现）。
    /// </summary>
    public static List<DpItem> Collect(DpSourceKind kind, bool includeModels, bool includeDrawings,
        string? folder, bool recursive, IEnumerable<string>? files, bool skipToolbox, JobContext? job = null)
    {
        // The seen set is used both by Add and by the later drawing lookup, so a file reached by
        // several routes is listed once and keeps its first LevelNo and Sequence. Its comparison
        // ignores case.
        var list = new List<DpItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // seq only counts accepted items, so rejected duplicates leave no gaps in Sequence.
        int seq = 0;
        void Add(string path, string? cfg = null, string level = "")
        {
            // Empty paths and paths already seen are dropped before anything is added.
            if (string.IsNullOrEmpty(path) || !seen.Add(path)) return;
            list.Add(new DpItem { Path = path, Config = cfg, LevelNo = level ?? "", Sequence = seq++ });
        }

        switch (kind)
        {
            case DpSourceKind.Active:
            case DpSourceKind.ActiveWithComponents:
            {
                var d = ActiveDoc;
                if (d != null)
                {
                    // The active document gets an empty level, which marks it as the root above
                    // its components.
                    Add(d.GetPathName(), SwDocs.ActiveConfigurationName(d), "");
                    if (kind == DpSourceKind.ActiveWithComponents && IsAssembly(d))
                    {
                        // Components come from TreeNodes in its order, and each one carries its
                        // own configuration and level number.
                        job?.SetCurrent(L.T("DP.Traversing"));
                        foreach (var n in TreeNodes(d, skipToolbox))
                            Add(n.Path, n.Config, n.LevelNo);
                    }
                }
                break;
            }
            case DpSourceKind.Folder:
            {
                // The ! only silences the nullable warning. Directory.Exists returns false for
                // null, so a missing folder gives an empty list.
                if (System.IO.Directory.Exists(folder!))
                {
                    // Paths are sorted with DpNaming.Natural before they are added, so Sequence
                    // follows that order rather than the order the file system returns.
                    job?.SetCurrent(L.T("DP.Scanning"));
                    foreach (var p in SwDocs.FilesInFolder(folder!, recursive,
                        [".sldprt", ".sldasm", ".slddrw"]).OrderBy(x => x, DpNaming.Natural))
                        Add(p);
                }
                break;
            }
            case DpSourceKind.Files:
            {
                // Paths that do not exist or fail SwDocs.IsSwFile are skipped without any message.
                foreach (var p in files ?? Enumerable.Empty<string>())
                    if (System.IO.File.Exists(p) && SwDocs.IsSwFile(p)) Add(p);
                break;
            }
        }

        // A folder scan already picks up .slddrw files, so drawings are looked up only for the
        // other sources. ToList takes a snapshot so the loop can append to list while it runs.
        // Each drawing inherits its model's LevelNo and is placed after all the models.
        if (includeDrawings && kind != DpSourceKind.Folder)
        {
            // 这里只补同名图纸。
            foreach (var it in list.Where(i => !i.IsDrawing).ToList())
            {
                var dp = SwDocs.SameNameDrawing(it.Path);
                if (dp != null && seen.Add(dp))
                    list.Add(new DpItem { Path = dp, LevelNo = it.LevelNo, Sequence = seq++ });
            }
        }
        // Filtering runs after the drawing lookup so that models can still be used to find their
        // drawings before they are removed. Example: ActiveWithComponents on an assembly with
        // includeModels=false and includeDrawings=true leaves only the drawings.
        if (!includeModels) list.RemoveAll(i => !i.IsDrawing);
        // Only the folder source needs this removal. For the other sources, a drawing named in the
        // file list or an active drawing stays even when includeDrawings is false.
        if (!includeDrawings && kind == DpSourceKind.Folder)
            list.RemoveAll(i => i.IsDrawing);
        return list;
    }

    /// <summary>
    /// 全部层级节点（组件；可选包含 Toolbox）。<see cref="SwNode.LevelNo"/> 即层级编号；
    /// 重复文件只保留首次出现。
    /// </summary>
    public static List<SwNode> TreeNodes(SolidWorks.Interop.sldworks.IModelDoc2 assembly, bool skipToolbox)
    {
        // TreeNodes works on the tree from SwTree.Build with virtual components left out.
        var root = SwTree.Build(assembly, new SwTreeOptions
        {
            IncludeToolbox = !skipToolbox, IncludeVirtual = false,
        });
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<SwNode>();
        // Nodes without a path are skipped. A file used in several places keeps the LevelNo of its
        // first appearance in Descendants order.
        foreach (var n in root.Descendants())
        {
            if (string.IsNullOrEmpty(n.Path)) continue;
            if (seen.Add(n.Path)) list.Add(n);
        }
        return list;
    }

    /// <summary>
    /// Case is ignored when parsing, and null, empty or unparsable text falls back to
    /// ActiveWithComponents.
    /// </summary>
    public static DpSourceKind ParseSource(string? s) =>
        Enum.TryParse<DpSourceKind>(s ?? "", true, out var v) ? v : DpSourceKind.ActiveWithComponents;

    /// <summary>
    /// 图纸索引：模型 → 图纸。一次性扫描搜索文件夹，
    /// 按图纸名（去扩展名）分组建立名称索引；命中时可选择再校验图纸引用确为
    /// 该模型（关闭时只比名称，对大库快得多）。
    /// </summary>
    internal sealed class DrawingIndex
    {
        private readonly bool _sameName;
        private readonly bool _verify;
        /// <summary>
        /// Keys are drawing file names without extension and ignore case. Each list holds every
        /// drawing with that name found under the search folder, in scan order.
        /// </summary>
        private readonly Dictionary<string, List<string>> _byName = new(StringComparer.OrdinalIgnoreCase);

        public DrawingIndex(bool sameName, string? searchFolder, bool recursive, bool verifyReference)
        {
            _sameName = sameName; _verify = verifyReference;
            // The folder is scanned once, here in the constructor. With no usable folder the index
            // stays empty and Find depends only on SameNameDrawing.
            if (!string.IsNullOrWhiteSpace(searchFolder) && System.IO.Directory.Exists(searchFolder))
                foreach (var p in SwDocs.FilesInFolder(searchFolder, recursive, [".slddrw"]))
                    (_byName.TryGetValue(Path.GetFileNameWithoutExtension(p), out var l)
                        ? l : _byName[Path.GetFileNameWithoutExtension(p)] = new List<string>()).Add(p);
        }

        /// <summary>
        /// Candidates are tried in order: the same-name drawing first when it is enabled, then the
        /// index hits. Distinct removes a path found both ways. Without verification the first
        /// candidate wins.
        /// </summary>
        public string? Find(string? modelPath)
        {
            if (string.IsNullOrEmpty(modelPath)) return null;
            var cands = new List<string>();
            if (_sameName)
            {
                var same = SwDocs.SameNameDrawing(modelPath);
                if (same != null) cands.Add(same);
            }
            if (_byName.TryGetValue(Path.GetFileNameWithoutExtension(modelPath), out var l))
                cands.AddRange(l);
            foreach (var c in cands.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!_verify) return c;
                try
                {
                    // A candidate passes if any dependency equals the model path or only has the
                    // same file name. So a drawing that references a same-named model in another
                    // folder is also accepted.
                    if (SwDocs.Dependencies(c, false)
                            .Any(p => string.Equals(p, modelPath, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(Path.GetFileName(p), Path.GetFileName(modelPath), StringComparison.OrdinalIgnoreCase)))
                        return c;
                }
                catch { /* 这张图纸引用不到，或无法判断——继续试下一个候选 */ }
            }
            // Find returns null when there are no candidates or none passes verification.
            return null;
        }
    }

    /// <summary>
    /// 模型（零件/组件）及其各层组件的图纸（经 <see cref="DrawingIndex"/> 匹配）；
    /// 模型本身是图纸就返回它自己。
    /// </summary>
    public static List<DpItem> DrawingsOf(SolidWorks.Interop.sldworks.IModelDoc2? model,
        DrawingIndex index, bool skipToolbox, JobContext? job = null)
    {
        var list = new List<DpItem>();
        if (model == null) return list;
        // A drawing passed in is returned by itself, with no level and Sequence 0.
        if (IsDrawing(model)) { list.Add(new DpItem { Path = model.GetPathName() }); return list; }
        // Several models can map to one drawing. seen keeps only the first, and models without a
        // drawing add nothing, so Sequence counts only the drawings found.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int seq = 0;
        void Add(string modelPath, string level)
        {
            var d = index.Find(modelPath);
            if (d != null && seen.Add(d)) list.Add(new DpItem { Path = d, LevelNo = level, Sequence = seq++ });
        }
        // The top model is looked up first with an empty level, then the components in TreeNodes
        // order.
        Add(model.GetPathName(), "");
        if (IsAssembly(model))
        {
            job?.SetCurrent(L.T("DP.Traversing"));
            foreach (var n in TreeNodes(model, skipToolbox)) Add(n.Path, n.LevelNo);
        }
        return list;
    }

    /// <summary>
    /// 修改/加载模板的处理范围：
    /// folder → 该文件夹图纸；assemblydrawings → 当前装配各层的同名图纸；
    /// 其它 → 当前文件自身（图纸）或其同名图纸。
    /// </summary>
    public static List<DpItem> TargetDrawings(string? target, string? folder, bool recursive,
        JobContext? job = null)
    {
        // Matching on target ignores case, and null or any other value falls through to default.
        switch ((target ?? "").ToLowerInvariant())
        {
            case "folder":
                // Sequence is the position after natural sorting. A null folder is passed on as an
                // empty string.
                return SwDocs.FilesInFolder(folder ?? "", recursive, [".slddrw"]).OrderBy(x => x, DpNaming.Natural)
                    .Select((p, i) => new DpItem { Path = p, Sequence = i }).ToList();
            case "assemblydrawings":
                // The index has no search folder and no verification, so only same-name drawings
                // count here, and Toolbox parts are always skipped.
                return DrawingsOf(ActiveDoc, new DrawingIndex(true, null, false, false), true, job);
            default:
            {
                var d = ActiveDoc;
                if (d == null) return new List<DpItem>();
                if (IsDrawing(d)) return new List<DpItem> { new DpItem { Path = d.GetPathName() } };
                // This uses the same index as the assembly case, but only for the active model.
                var own = new DrawingIndex(true, null, false, false).Find(d.GetPathName());
                return own != null ? new List<DpItem> { new DpItem { Path = own } } : new List<DpItem>();
            }
        }
    }

    /// <summary>图纸第一个视图引用的模型（含装配配置）。</summary>
    public static (SolidWorks.Interop.sldworks.IModelDoc2? model, string? config) DrawingModel(SolidWorks.Interop.sldworks.IModelDoc2? drawing)
    {
        // The loop starts after the sheet view and returns the first view that names a referenced
        // model, together with that view's referenced configuration.
        try
        {
            var v = (drawing as SolidWorks.Interop.sldworks.IDrawingDoc)?.GetFirstView() as SolidWorks.Interop.sldworks.IView;
            v = v?.GetNextView() as SolidWorks.Interop.sldworks.IView; // 第一个是图纸本身
            while (v != null)
            {
                var name = v.GetReferencedModelName();
                if (!string.IsNullOrEmpty(name))
                {
                    // GetOpenDocumentByName finds only documents that are already open. If the
                    // model is closed, m is null but the configuration is still returned.
                    var m = SwDocs.App.GetOpenDocumentByName(name) as SolidWorks.Interop.sldworks.IModelDoc2;
                    return (m, v.ReferencedConfiguration);
                }
                v = v.GetNextView() as SolidWorks.Interop.sldworks.IView;
            }
        }
        catch { /* 没有视图 / 未加载 */ }
        // An exception, or a drawing without any model view, gives (null, null).
        return (null, null);
    }

    /// <summary>
    /// 属性取值器：先取配置属性（非图纸；<paramref name="config"/> 为空时用激活配置），
    /// 没有再取文件属性；结果按名称缓存。
    /// </summary>
    public static Func<string, string?> PropReader(SolidWorks.Interop.sldworks.IModelDoc2? model, string? config)
    {
        // A null model gives a reader that returns null for every name.
        if (model == null) return _ => null;
        var file = SwProps.Manager(model, PropScope.FileScope);
        SolidWorks.Interop.sldworks.ICustomPropertyManager? cfg = null;
        // Drawings have no configuration properties, so they use only the file-scope manager.
        if (!IsDrawing(model))
        {
            // An empty config falls back to the active configuration. If that is also empty, cfg
            // stays null and every lookup falls through to file properties.
            var cfgName = string.IsNullOrEmpty(config) ? SwDocs.ActiveConfigurationName(model) : config;
            if (!string.IsNullOrEmpty(cfgName)) cfg = SwProps.Manager(model, PropScope.Config(cfgName));
        }
        var cache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        return name =>
        {
            if (string.IsNullOrEmpty(name)) return null;
            // With the cache, each name is read from the document only once per reader. Edits made
            // after the first read are not seen by that reader.
            if (cache.TryGetValue(name, out var v)) return v;
            // Example: a name that is empty in the configuration but set to "A1" in the file gives
            // "A1", because Value turns empty strings into null.
            v = Value(cfg, name) ?? Value(file, name);
            cache[name] = v;   // null 也记入缓存
            return v;
        };
    }

    /// <summary>
    /// 配置属性取值器：只取配置自身的属性；图纸没有配置属性。
    /// </summary>
    public static Func<string, string?> CfgPropReader(SolidWorks.Interop.sldworks.IModelDoc2? model, string? config)
    {
        if (model == null || IsDrawing(model)) return _ => null;
        var cfgName = string.IsNullOrEmpty(config) ? SwDocs.ActiveConfigurationName(model) : config;
        // Unlike PropReader, this reader has no file-scope fallback and no cache.
        var cpm = string.IsNullOrEmpty(cfgName) ? null : SwProps.Manager(model, PropScope.Config(cfgName));
        return name => Value(cpm, name);
    }

    private static string? Value(SolidWorks.Interop.sldworks.ICustomPropertyManager? cpm, string name)
    {
        // The resolved value is preferred over the raw text. Empty results and any exception both
        // become null, which lets callers chain lookups with ??.
        try { var v = SwProps.Get(cpm, name); var s = v?.Resolved ?? v?.Raw; return string.IsNullOrEmpty(s) ? null : s; }
        catch { return null; }
    }

    /// <summary>
    /// 构建给定条目的命名上下文：图纸取自身属性，<paramref name="propFromModel"/> 时
    /// 回退到所引用模型的属性；模型取配置与文件属性。
    /// </summary>
    public static DpNameContext Context(SolidWorks.Interop.sldworks.IModelDoc2? doc, string path, string? config, bool propFromModel)
    {
        // Config is never null, so later checks need only an empty-string test.
        var ctx = new DpNameContext(path) { Config = config ?? "" };
        if (doc == null) return ctx;
        if (IsDrawing(doc))
        {
            // For a drawing, ModelProp is always set to the model reader. propFromModel only
            // decides whether Prop falls back to it, and the drawing's own value wins when both
            // exist.
            var own = PropReader(doc, null);
            var (m, cfg) = DrawingModel(doc);
            var modelProp = m != null ? PropReader(m, cfg) : _ => null;
            ctx.ModelProp = modelProp;
            ctx.Prop = propFromModel ? (name => own(name) ?? modelProp(name)) : own;
            // An empty config is filled from the configuration of the first model view.
            if (string.IsNullOrEmpty(ctx.Config)) ctx.Config = cfg ?? "";
        }
        else
        {
            // Models get no ModelProp. CfgProp lets callers tell configuration-only values apart
            // from merged ones.
            ctx.Prop = PropReader(doc, config);
            ctx.CfgProp = CfgPropReader(doc, config);
        }
        return ctx;
    }

    /// <summary>
    /// 打开一个 SW 文件满足" 可写 "的先决条件（只读时按设置从 PDM 借出），
    /// 返回打开结果；遇到阻塞则记录原因并返回 null。
    /// </summary>
    public static SwDocs.OpenResult? OpenWritable(string path, DpSettings s, JobContext job, bool visible = false)
    {
        // The steps run in order: existence, then read-only handling, then opening. Each blocking
        // case logs one message on job and returns null.
        if (!System.IO.File.Exists(path)) { job.Skip(path, L.T("Sw.Missing")); return null; }
        // A read-only file becomes writable only by PDM check-out, when PdmAutoCheckOut is on and
        // the file is in the vault.
        if (SwDocs.IsFileReadOnly(path))
        {
            var unprotected = false;
            if (s.PdmAutoCheckOut)
            {
                try
                {
                    if (PdmFiles.IsInVault(path))
                    {
                        if (!PdmFiles.CheckOut(path, out var err)) { job.Error(path, L.F("DP.CheckOutFailed", err)); return null; }
                        unprotected = true;
                        // A copy that is already open is reloaded from disk so the session sees
                        // the checked-out file. Errors in that reload are ignored.
                        var sibling = SwDocs.App.GetOpenDocumentByName(path) as SolidWorks.Interop.sldworks.IModelDoc2;
                        if (sibling != null) { try { sibling.ReloadOrReplace(false, path, true); } catch { } }
                    }
                }
                catch (Exception ex) { job.Error(path, ex); return null; }
            }
            // unprotected stays false when auto check-out is off or the file is outside the vault.
            if (!unprotected) { job.Skip(path, L.T("Sw.ReadOnly")); return null; }
        }
        var r = SwDocs.Open(path, false, false, "", visible);
        if (r.Model == null) { job.Error(path, L.F("Sw.OpenFailed", r.Errors)); return null; }
        // The opened document can still report read-only. In that case the result is disposed
        // here, because the caller receives null.
        if (SwDocs.IsReadOnly(r.Model)) { r.Dispose(); job.Skip(path, L.T("Sw.ReadOnly")); return null; }
        // The caller owns the returned result and has to dispose it.
        return r;
    }

    /// <summary>保存并按配置自动检入。返回是否保存成功。</summary>
    public static bool SaveAndCheckIn(SolidWorks.Interop.sldworks.IModelDoc2 model, string path, DpSettings s, JobContext job, string okMessage)
    {
        // For the save itself, exactly one of Ok or Error is logged.
        var saved = SwDocs.Save(model, out var err);
        if (saved) job.Ok(path, okMessage); else job.Error(path, L.F("Sw.SaveFailed", err));
        // Check-in runs only after a successful save and only for files checked out by the current
        // user. Check-in problems are logged as warnings and do not change the return value.
        if (saved && s.PdmCheckInAfter)
        {
            try { if (PdmFiles.IsCheckedOutByMe(path) && !PdmFiles.CheckIn(path, s.PdmCheckInComment, out var ciErr)) job.Warn(path, L.F("DP.CheckInFailed", ciErr)); }
            catch (Exception ex) { job.Warn(path, ex.GetBaseException().Message); }
        }
        return saved;
    }

    public static SwExportOptions ExportOptions(DpExportPrefs p)
    {
        // A null prefs object is replaced by defaults, so callers may pass null.
        p ??= new DpExportPrefs();
        return new SwExportOptions
        {
            StepAp = p.StepAp, ParasolidVersion = p.ParasolidVersion,
            StlBinary = p.StlBinary, StlQuality = p.StlQuality, StlSingleFile = p.StlSingleFile,
            IgesSingleFile = p.IgesSingleFile, DxfVersion = p.DxfVersion,
            PdfEmbedFonts = p.PdfEmbedFonts, PdfHighQuality = p.PdfHighQuality, PdfInColor = p.PdfInColor,
            ImageDpi = p.ImageDpi,
        };
    }

    /// <summary>
    /// 当前图框实际尺寸（米）：GetSize；为 0 时回退到 GetProperties2 的第 6、7 项。
    /// </summary>
    public static (double w, double h) SheetSize(SolidWorks.Interop.sldworks.ISheet sheet)
    {
        double w = 0, h = 0;
        try { sheet.GetSize(ref w, ref h); } catch { }
        // Sizes are in metres. If both sources fail, zero or non-positive values come back, so
        // callers have to handle that.
        if (w <= 0 || h <= 0)
        {
            try { if (sheet.GetProperties2() is double[] p && p.Length >= 7) { w = p[5]; h = p[6]; } } catch { }
        }
        return (w, h);
    }
}
