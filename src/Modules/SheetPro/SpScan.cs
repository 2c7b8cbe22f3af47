/*
 * Builds lists of SpTarget entries (file path, configuration, quantity, optional open model) from
 * an open part, from an assembly, or from a folder of .sldprt files. Run then makes one pass over
 * them. It groups targets by file key so each file is resolved or opened once, and passes each
 * file through part, Toolbox, sheet-metal or weldment guards. It merges quantities per
 * configuration and calls the work delegate once per configuration, reporting progress, skips and
 * errors to the JobContext. PrepareWritable narrows a target list to writable files, using
 * EnsureWritable to check read-only ones out of the PDM vault, and Save stores a document and can
 * check it back in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.Sw;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>
    /// Hedef kümesini seçimden veya klasörden kurar ve hedefler üzerinde tek döngüyle iş çalıştırır.
    /// </summary>
    internal static class SpScan
    {
        /// <summary>
        /// Cut-list folder type passed to SwSheet.CutListFolders by the fallback in IsWeldment.
        /// </summary>
        private const int WeldmentCutListType = 3;

        /// <summary>
        /// Seçimden hedef kümesi. Ağaç <paramref name="prebuiltTree"/> ile verilirse o kullanılır,
        /// verilmezse ayarlara göre burada kurulur.
        /// </summary>
        public static List<SpTarget> FromModel(IModelDoc2 doc, SpSettings s, double multiplier, bool allConfigsForPart, SwNode prebuiltTree = null)
        {
            var list = new List<SpTarget>();
            // A null document gives an empty list, and so does any document that is neither a part
            // nor an assembly, such as a drawing.
            if (doc == null) return list;
            // A zero or negative multiplier becomes 1, so the part branch and a tree built here
            // never get a quantity below 1 from it.
            if (multiplier <= 0) multiplier = 1;
            int t = doc.GetType();

            if (t == (int)swDocumentTypes_e.swDocPART)
            {
                // A part yields one target per configuration, either all of them or only the
                // active one. Each target has the full multiplier as its quantity and the document
                // itself as Model.
                var cfgs = allConfigsForPart ? SwDocs.ConfigurationNames(doc) : new[] { SwDocs.ActiveConfigurationName(doc) };
                foreach (var cfg in cfgs)
                    list.Add(new SpTarget { Path = doc.GetPathName(), Config = cfg, Qty = multiplier, Model = doc });
            }
            else if (t == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                // A caller-supplied tree is used as is, so its own multiplier and BOM options
                // apply and the settings below are not consulted.
                var tree = prebuiltTree
                    ?? SwTree.Build(doc, new SwTreeOptions
                    {
                        Multiplier = multiplier,
                        RespectBomChildDisplay = s.RespectBomSettings,
                        IncludeExcludedFromBom = s.IncludeExcludedFromBom,
                        IncludeToolbox = !s.SkipToolbox,
                    });
                // Flatten yields node and quantity pairs; only part nodes become targets, and
                // their quantity is kept unchanged.
                foreach (var (node, qty) in SwTree.Flatten(tree, true))
                {
                    // The extension check comes first so a part path needs no loaded model; only
                    // non-part paths ask node.Model() for their type, and a null model makes them
                    // skip.
                    bool partLike = SwDocs.IsPart(node.Path);   // uzantı, belgeyi açmadan
                    if (!partLike && node.Model()?.GetType() != (int)swDocumentTypes_e.swDocPART) continue;
                    // Model can be null when the component is not loaded, in which case Run opens
                    // the file by path; a null Config is stored as "", which Run reads as the
                    // active configuration.
                    list.Add(new SpTarget { Path = node.Path, Config = node.Config ?? "", Qty = qty, Model = node.Model() });
                }
            }
            return list;
        }

        public static List<SpTarget> FromFolder(string folder, bool recursive, bool allConfigs, double multiplier = 1)
        {
            // Folder targets carry no Model, so Run opens each file itself. Config null asks Run
            // for every configuration and "" for the active one, and a non-positive multiplier
            // becomes 1.
            return SwDocs.FilesInFolder(folder, recursive, new[] { ".sldprt" })
                .Select(p => new SpTarget { Path = p, Config = allConfigs ? null : "", Qty = multiplier <= 0 ? 1 : multiplier })
                .ToList();
        }

        // --- Oturum ---

        /// <summary>
        /// Tek hedef döngüsü: her dosya bir kez açılır (zaten açıksa o kullanılır), bekçilerden
        /// geçerse her configürasyon için <paramref name="work"/> çağrılır. Öğe hataları kaydedilir,
        /// iptal yayılır.
        /// </summary>
        public static void Run(List<SpTarget> targets, SpSettings s, JobContext ctx, SpScanFilter filter,
                               Action<SpScanItem> work, bool readOnlyOpen = true,
                               Action<IModelDoc2, string> afterFile = null)
        {
            // Grouping by SwDocs.Key makes progress count files, not targets: ctx.Total is the
            // group count, and every path through the body, except cancellation, ends in exactly
            // one ctx.Step.
            var groups = targets.GroupBy(t => SwDocs.Key(t.Path)).ToList();
            ctx.Total = groups.Count;
            foreach (var grp in groups)
            {
                // Checkpoint before each file; OperationCanceledException is rethrown below rather
                // than logged, so it ends the whole run.
                ctx.Check();
                string path = grp.First().Path;
                string name = Path.GetFileName(path);
                ctx.SetCurrent(name);

                SwDocs.OpenResult res = null;
                IModelDoc2 model = null;
                string keepCfg = null;
                try
                {
                    // Model lookup order is: the first non-null Model among the group's targets,
                    // then a document already open under this path, and only then opening from
                    // disk. res stays null unless this loop opened the file.
                    model = grp.Select(t => t.Model).FirstOrDefault(m => m != null)
                            ?? SwDocs.App.GetOpenDocumentByName(path) as IModelDoc2;
                    if (model == null)
                    {
                        // A missing file is logged as a skip, not as an error, and counts as one
                        // step.
                        if (!File.Exists(path)) { ctx.Skip(path, L.T("Sw.Missing")); ctx.Step(); continue; }
                        res = SwDocs.Open(path, readOnlyOpen, false, "");
                        model = res.Model;
                        if (model == null) { ctx.Error(path, L.F("Sw.OpenFailed", res.Errors)); ctx.Step(); continue; }
                    }

                    // --- Bekçiler ---
                    if (!SwSheet.IsPart(model)) { ctx.Skip(path, L.T("SP.NotPart")); ctx.Step(); continue; }
                    // Each guard logs one skip reason and steps progress; on continue the finally
                    // block still runs and disposes a file this loop opened.
                    if (s.SkipToolbox && SwDocs.IsToolbox(model)) { ctx.Skip(path, L.T("Sw.Toolbox")); ctx.Step(); continue; }
                    // The filter adds at most one extra guard: SheetMetal requires sheet metal and
                    // Weldment requires IsWeldment, while any other value applies neither.
                    if (filter == SpScanFilter.SheetMetal && !SwSheet.IsSheetMetal(model))
                    { ctx.Skip(path, L.T("SP.NotSheetMetal")); ctx.Step(); continue; }
                    if (filter == SpScanFilter.Weldment && !IsWeldment(model))
                    { ctx.Skip(path, L.T("SP.NotWeldment")); ctx.Step(); continue; }

                    // Aynı configürasyon birden çok kez geçiyorsa adetler toplanır.
                    var pairs = new List<(string cfg, double qty, SpTarget src)>();
                    // addPair merges entries by configuration name and keeps the first target as
                    // src. Example: two targets of one file with Config "" and quantities 2 and 3,
                    // and an active configuration Default, give one pair (Default, 5).
                    void addPair(string cfg, double qty, SpTarget src)
                    {
                        int i = pairs.FindIndex(x => x.cfg == cfg);
                        if (i >= 0) pairs[i] = (cfg, pairs[i].qty + qty, pairs[i].src);
                        else pairs.Add((cfg, qty, src));
                    }
                    foreach (var t in grp)
                    {
                        // A null Config expands to every configuration of the model, an empty one
                        // to the active configuration, and anything else is used as given.
                        var cfgs = t.Config == null
                            ? SwDocs.ConfigurationNames(model)
                            : new[] { string.IsNullOrEmpty(t.Config) ? SwDocs.ActiveConfigurationName(model) : t.Config };
                        foreach (var cfg in cfgs) addPair(cfg, t.Qty, t);
                    }

                    // The active configuration is captured before work activates others, so it can
                    // be restored for afterFile and in finally.
                    keepCfg = SwDocs.ActiveConfigurationName(model);
                    foreach (var (cfg, qty, src) in pairs)
                    {
                        ctx.Check();
                        SwSheet.Activate(model, cfg);
                        // Item errors are logged under the file name, with the configuration in
                        // brackets only when the file has several. The loop then continues with
                        // the next configuration.
                        try { work(new SpScanItem { Target = src, Model = model, Path = path, Config = cfg, Qty = qty, ConfigCount = pairs.Count }); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { ctx.Error(name + (pairs.Count > 1 ? " [" + cfg + "]" : ""), ex); }
                    }

                    if (afterFile != null)
                    {
                        // afterFile sees the model back in its original configuration, after every
                        // work call for this file.
                        SwSheet.Activate(model, keepCfg);
                        afterFile(model, path);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(path, ex); }
                finally
                {
                    // Oturumun açmadığı belgede etkin configürasyonu geri yükle.
                    if (model != null && keepCfg != null && !(res?.OpenedByUs ?? false)) SwSheet.Activate(model, keepCfg);
                    // keepCfg stays null when a guard skipped the file before any configuration
                    // was activated, so nothing is reactivated then; res is disposed for every
                    // file opened here, skipped ones included.
                    res?.Dispose();
                }
                // Also reached after a logged exception, so a failed file still counts as one
                // step.
                ctx.Step();
            }
        }

        /// <summary>
        /// <c>IPartDoc.IsWeldment</c>; olmazsa kaynaklı yapı kesim listesi klasörü varlığı.
        /// </summary>
        public static bool IsWeldment(IModelDoc2 model)
        {
            // Any exception from IsWeldment is swallowed and the cut-list check decides; a model
            // that is not an IPartDoc goes straight to that check.
            try { if (model is IPartDoc p && p.IsWeldment()) return true; } catch { }
            return SwSheet.CutListFolders(model, WeldmentCutListType).Count > 0;
        }

        // --- Yazma hazırlığı (toplu operasyonlar) ---

        /// <summary>
        /// Parçaların yazılabilir hale getirilmesi; yazılabilir yapılamayanlar atlanır.
        /// </summary>
        public static List<SpTarget> PrepareWritable(List<SpTarget> targets, SpSettings s, JobContext ctx)
        {
            // Holds targets that are writable or were made writable; a group that cannot be made
            // writable is dropped, with EnsureWritable logging why.
            var writable = new List<SpTarget>();
            foreach (var grp in targets.GroupBy(t => SwDocs.Key(t.Path)))
            {
                ctx.Check();
                string path = grp.First().Path;
                // Missing files pass through untouched; Run later logs them as missing.
                if (!File.Exists(path))
                {
                    writable.AddRange(grp);
                    continue;
                }
                var model = grp.Select(t => t.Model).FirstOrDefault(m => m != null)
                            ?? SwDocs.App.GetOpenDocumentByName(path) as IModelDoc2;

                // This is the same writability test EnsureWritable starts with, so
                // already-writable files skip the progress label and PDM work.
                if (!SwDocs.IsFileReadOnly(path) && (model == null || !SwDocs.IsReadOnly(model)))
                {
                    writable.AddRange(grp);
                    continue;
                }
                ctx.SetCurrent(Path.GetFileName(path));
                if (EnsureWritable(path, ref model, s, ctx))
                {
                    // Every target of the group gets the model returned by EnsureWritable, which
                    // may be a reloaded instance, so Run works on that one.
                    foreach (var t in grp) { t.Model = model; writable.Add(t); }
                }
            }
            return writable;
        }

        /// <summary>
        /// Dosya veya açık belge salt-okunursa, PDM kasasındaki dosyayı check-out ederek yazılabilir yapar.
        /// </summary>
        public static bool EnsureWritable(string path, ref IModelDoc2 model, SpSettings s, JobContext ctx)
        {
            // A file counts as writable when it is not read-only on disk and, if a document is
            // open, that document is not read-only either.
            if (!SwDocs.IsFileReadOnly(path) && (model == null || !SwDocs.IsReadOnly(model))) return true;
            // Check-out is attempted only when PdmAutoCheckOut is on and the file is in the vault;
            // otherwise a read-only file is skipped.
            if (s.PdmAutoCheckOut && PdmFiles.IsInVault(path))
            {
                if (!PdmFiles.CheckOut(path, out var why))
                {
                    ctx.Error(path, L.F("SP.CheckOutFailed", why));
                    return false;
                }
                if (model != null)
                {
                    // The open document is reloaded to pick up the checked-out file, and reload
                    // errors are ignored. It is then looked up by name again, falling back to the
                    // old reference when none is found.
                    try { model.ReloadOrReplace(false, path, true); } catch { }
                    model = SwDocs.App.GetOpenDocumentByName(path) as IModelDoc2 ?? model;
                }
                // A document still read-only after check-out is skipped; with no open model, a
                // successful check-out alone returns true.
                if (model != null && SwDocs.IsReadOnly(model)) { ctx.Skip(path, L.T("Sw.ReadOnly")); return false; }
                return true;
            }
            ctx.Skip(path, L.T("Sw.ReadOnly"));
            return false;
        }

        /// <summary>Belgeyi kaydet + PDM otomatik check-in.</summary>
        public static bool Save(IModelDoc2 model, string path, SpSettings s, JobContext ctx, string okMessage)
        {
            // A failed save logs an error and returns false without trying a check-in.
            if (!SwDocs.Save(model, out var why)) { ctx.Error(path, L.F("Sw.SaveFailed", why)); return false; }
            ctx.Ok(path, okMessage);
            // Check-in runs only when PdmCheckInAfter is on and the file is checked out by the
            // current user; a failed check-in is only a warning, and Save still returns true.
            if (s.PdmCheckInAfter && PdmFiles.IsCheckedOutByMe(path) && !PdmFiles.CheckIn(path, s.PdmCheckInComment, out var why2))
                ctx.Warn(path, L.F("SP.CheckInFailed", why2));
            return true;
        }
    }
}
