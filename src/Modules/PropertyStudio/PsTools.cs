/*
 * Runs bulk custom-property jobs on SolidWorks documents: deleting properties outside a keep list,
 * writing assembly quantities into parts, applying enabled template rules, running a small
 * line-based edit language, and replacing values from a spreadsheet map. Each public entry point
 * shows a FormDialog, builds a file list (mostly through Targets) and hands a per-file loop to
 * JobRunner.Run. Every loop opens a document through OpenWritable (or ReadOnlyDoc in a dry run),
 * edits its scopes and calls Finish to save and report. A finally block then calls Release. The
 * static CheckedOut set links OpenWritable's PDM check-out to that later check-in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.Sw;

namespace NorroBex.Modules.PropertyStudio
{
    /// <summary>Property Studio tools: property cleanup, quantity writing, auto rules,
    /// batch editing and spreadsheet value maps.</summary>
    internal static class PsTools
    {
        /// <summary>Files this add-in checked out; only these are checked back in.</summary>
        private static readonly HashSet<string> CheckedOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Opens a model with PDM support (auto check-out for read-only files).</summary>
        private static IPropDocument OpenWritable(string path, PsProfile p, JobContext ctx, IModelDoc2 inMemory = null, bool allowDm = true)
        {
            // A caller-supplied in-memory model lets a path with no file on disk still be edited;
            // otherwise a missing file is reported as skipped and null returned, which every
            // caller treats as "step and continue".
            if (!File.Exists(path) && inMemory == null) { ctx.Skip(path, L.T("Sw.Missing")); return null; }
            if (SwDocs.IsFileReadOnly(path))
            {
                // A read-only file is only made writable through a PDM check-out when the profile
                // allows it and the file is in the vault; any other read-only file is skipped.
                if (p.PdmAutoCheckOut && PdmFiles.IsInVault(path))
                {
                    string err; if (!PdmFiles.CheckOut(path, out err)) { ctx.Error(path, L.F("PS.CheckOutFailed", err)); return null; }
                    // Recording the path here is what lets Release check the file back in later,
                    // and only files checked out by this code are ever checked in.
                    CheckedOut.Add(path);
                    // The in-memory model was loaded from the read-only file, so it is reloaded
                    // after check-out; a failed reload is swallowed and editing goes on with the
                    // model as it is.
                    if (inMemory != null) { try { inMemory.ReloadOrReplace(false, path, true); } catch { } }
                }
                else { ctx.Skip(path, L.T("Sw.ReadOnly")); return null; }
            }
            // An already-loaded model (the caller's or one open in SolidWorks) is wrapped in
            // KeepOpen so the callers' using blocks do not dispose a document they do not own.
            IModelDoc2 open = inMemory ?? SwDocs.App.GetOpenDocumentByName(path) as IModelDoc2;
            if (open != null)
            {
                if (SwDocs.IsToolbox(open) && p.SkipToolbox) { ctx.Skip(path, L.T("Sw.Toolbox")); return null; }
                return new KeepOpen(new SwPropDocument(open));
            }
            // Document Manager is used only when the caller allows it and a licence key is set;
            // Clean and WriteQuantities pass allowDm false so they always work through SolidWorks
            // models.
            if (allowDm && p.UseDocumentManager && !string.IsNullOrWhiteSpace(p.DmLicenseKey))
                return new DmPropDocument(path, p.DmLicenseKey, false);
            // Only this freshly opened document is owned here, so it is disposed before returning
            // null when the Toolbox check rejects it.
            var doc = new SwPropDocument(path, false);
            if (SwDocs.IsToolbox(doc.Model) && p.SkipToolbox) { doc.Dispose(); ctx.Skip(path, L.T("Sw.Toolbox")); return null; }
            return doc;
        }

        /// <summary>Saves a document, reports the result and optionally checks it back in to PDM.</summary>
        private static void Finish(IPropDocument doc, string path, string okMessage, PsProfile p, JobContext ctx)
        {
            string err;
            // A failed save is reported as an error but does not stop the PDM release that
            // follows.
            if (doc.Save(out err)) ctx.Ok(path, okMessage); else ctx.Error(path, L.F("Sw.SaveFailed", err));
            // Release runs whether or not the save worked, so a checked-out file is still checked
            // in after a failed save.
            Release(path, p, ctx);
        }

        /// <summary>Checks a file back in to PDM when it was checked out here (and not yet checked in).</summary>
        private static void Release(string path, PsProfile p, JobContext ctx)
        {
            // Remove returns true only the first time, so the double call (from Finish and again
            // from each job's finally block) checks a file in at most once. With check-in turned
            // off the path simply stays recorded.
            if (p.PdmCheckInAfter && CheckedOut.Remove(path))
            {
                string cerr;
                if (!PdmFiles.CheckIn(path, p.PdmCheckInComment, out cerr)) ctx.Warn(path, L.F("PS.CheckInFailed", cerr));
            }
        }

        // ---- clean + quantity (active assembly) -------------------------------------

        internal static IEnumerable<PropScope> TargetScopes(IPropDocument doc, string scope)
        {
            var all = doc.Scopes(true, false);
            // The scope name is matched case-insensitively, and null or any unrecognised text
            // falls back to file scope: "Config" gives configuration scopes only, "Both" gives
            // all, "Files" gives file scope.
            switch ((scope ?? "File").ToLowerInvariant())
            {
                case "config": return all.Where(s => s.Kind == PropScopeKind.Config);
                case "both": return all;
                default: return all.Where(s => s.Kind == PropScopeKind.File);
            }
        }

        /// <summary>The files a batch run covers: the active document (and its dependencies)
        /// or every SolidWorks document under a folder.</summary>
        internal static List<string> Targets(bool useActive, string folder, bool recursive, bool drawings)
        {
            var files = new List<string>();
            // Active mode reads the active document at call time and yields an empty list when
            // none is open; a missing folder in folder mode also yields an empty list.
            if (useActive)
            {
                var doc = SwDocs.App.ActiveDoc as IModelDoc2;
                if (doc == null) return files;
                files.Add(doc.GetPathName());
                if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                    files.AddRange(SwDocs.Dependencies(doc.GetPathName(), true));
                if (drawings)
                    files.AddRange(files.Select(SwDocs.SameNameDrawing).Where(d => d != null).ToList());
            }
            else if (Directory.Exists(folder))
            {
                files.AddRange(SwDocs.FilesInFolder(folder, recursive, ".sldprt", ".sldasm"));
                if (drawings)
                    files.AddRange(SwDocs.FilesInFolder(folder, recursive, ".slddrw"));
            }
            // Dependencies and drawings can repeat paths, so duplicates are removed ignoring case;
            // the first occurrence keeps its position.
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Batch and Mapping decide the mode by comparing the chosen text with the localized
        /// "active" label, so both must come from the same L.T key.
        /// </summary>
        private static FormField TargetField() => new FormField
        {
            Key = "target", Label = L.T("PS.Tools.Target"), Kind = FieldKind.Choice,
            Options = new[] { L.T("PS.Tools.TargetActive"), L.T("PS.Tools.TargetFolder") },
            Value = L.T("PS.Tools.TargetActive")
        };

        public static void CleanAndQuantity(PsProfile p)
        {
            var active = SwDocs.App.ActiveDoc as IModelDoc2;
            // False when no document is active, so the quantity box starts unchecked then.
            bool isAsm = active?.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY;

            var dlg = FormDialog.Ask(L.T("PS.Clean.Title"), L.T("PS.Clean.Desc"), 600,
                new FormField { Key = "clean", Label = L.T("PS.Clean.DoClean"), Kind = FieldKind.Check, Checked = false },
                new FormField { Key = "keep", Label = L.T("PS.Prof.CleanKeep"), Value = string.Join("; ", p.CleanKeepProperties), Hint = L.T("PS.Clean.KeepHint") },
                new FormField { Key = "cfg", Label = L.T("PS.Prof.CleanConfigs"), Kind = FieldKind.Check, Checked = p.CleanConfigs },
                new FormField { Key = "drw", Label = L.T("PS.Prof.CleanDrawings"), Kind = FieldKind.Check, Checked = p.CleanDrawings },
                new FormField { Key = "qty", Label = L.T("PS.Clean.DoQty"), Kind = FieldKind.Check, Checked = isAsm },
                new FormField { Key = "prop", Label = L.T("PS.Prof.QtyProperty"), Value = p.QtyProperty, Required = true },
                new FormField { Key = "mult", Label = L.T("PS.Clean.Multiplier"), Kind = FieldKind.Number, Value = "1", Hint = L.T("PS.Clean.MultiplierHint") },
                new FormField { Key = "percfg", Label = L.T("PS.Prof.QtyPerConfig"), Kind = FieldKind.Check, Checked = p.QtyPerConfig },
                new FormField { Key = "zero", Label = L.T("PS.Prof.QtyZero"), Kind = FieldKind.Check, Checked = p.QtyWriteZeroForUncounted },
                new FormField { Key = "bom", Label = L.T("PS.Prof.QtyBom"), Kind = FieldKind.Check, Checked = p.QtyRespectBomSettings },
                new FormField { Key = "auto", Label = L.T("PS.Clean.ApplyAuto"), Kind = FieldKind.Check, Checked = p.AutoProps.Any(a => a.Enabled) });
            if (dlg == null) return;
            bool doClean = dlg.Checked("clean"), doQty = dlg.Checked("qty");
            // Returning before the active-document checks means a dialog with nothing ticked does
            // nothing and shows no warning.
            if (!doClean && !doQty && !dlg.Checked("auto")) return;
            if (active == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            // Quantities need an assembly tree, while cleaning and auto rules also accept a part
            // or drawing.
            if (doQty && !isAsm) { Msg.Warn(L.T("Sw.NeedAssembly")); return; }
            if (doClean && !Msg.Confirm(L.T("PS.Clean.ConfirmClean"))) return;

            // The keep list is split on semicolons with blanks dropped and matched ignoring case,
            // e.g. "Material; ;weight" keeps Material and Weight.
            var keep = new HashSet<string>(dlg["keep"].Split(';').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            string qtyProp = dlg["prop"].Trim();
            // Steps run in a fixed order: clean, then quantities, then auto rules. Each saved path
            // goes into touched, and the auto rules use that list; when nothing was touched they
            // fall back to the active document and its dependencies without drawings.
            JobRunner.Run(L.T("PS.Clean.Title"), ctx =>
            {
                var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (doClean)
                    Clean(active, isAsm, keep, dlg.Checked("cfg"), dlg.Checked("drw"), p, touched, ctx);
                if (doQty)
                    WriteQuantities(active, p, qtyProp, dlg.Number("mult", 1), dlg.Checked("percfg"), dlg.Checked("zero"),
                        dlg.Checked("bom"), touched, ctx);
                if (dlg.Checked("auto"))
                    ApplyAutoProps(touched.Count > 0 ? touched.ToList() : Targets(true, null, false, false), p, ctx);
            });
        }

        /// <summary>Deletes every property not in the keep list from the active document, its components
        /// and (optionally) their drawings; each cleaned file is saved.</summary>
        internal static void Clean(IModelDoc2 active, bool isAsm, HashSet<string> keep, bool configs, bool drawings,
            PsProfile p, HashSet<string> touched, JobContext ctx)
        {
            ctx.StepName = L.T("PS.Clean.Cleaning");
            // The active document is re-read here, inside the job, and drawings are included only
            // when requested.
            var files = Targets(true, null, false, drawings);
            ctx.Total = files.Count;
            // Map each file to one representative in-memory model so virtual parts
            // are cleaned through SolidWorks.
            var models = isAsm ? SwTree.Build(active, new SwTreeOptions
            {
                IncludeSuppressed = true, IncludeExcludedFromBom = true, IncludeEnvelope = true
            }).Descendants().Where(n => n.Component != null)
                .GroupBy(n => SwDocs.Key(n.Path)).ToDictionary(g => g.Key, g => g.First().Model()) : null;
            foreach (var file in files)
            {
                ctx.Check(); ctx.SetCurrent(Path.GetFileName(file));
                // Stays null for a part run or a file absent from the tree, and OpenWritable then
                // loads the file itself.
                IModelDoc2 known = null; models?.TryGetValue(SwDocs.Key(file), out known);
                if (SwDocs.Key(file) == SwDocs.Key(active.GetPathName()))
                    known = active;
                try
                {
                    using (var doc = OpenWritable(file, p, ctx, inMemory: known, allowDm: false))
                    {
                        // continue skips the ctx.Step at the bottom, so each file advances
                        // progress exactly once; Release still runs in finally.
                        if (doc == null) { ctx.Step(); continue; }
                        var allScopes = doc.Scopes(configs, false);
                        int deleted = 0;
                        // Only properties whose delete succeeds are counted, so the message
                        // reports real deletions.
                        foreach (var scope in allScopes)
                            foreach (var v in doc.Read(scope))
                                if (!keep.Contains(v.Name) && doc.Delete(scope, v.Name)) deleted++;
                        // Saved here even when quantities follow: the quantity pass does not reach every cleaned file.
                        Finish(doc, file, L.F("PS.Clean.Deleted", deleted), p, ctx);
                        // The file is recorded even when Finish reported a save error.
                        touched.Add(file);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(file, ex); }
                finally { Release(file, p, ctx); }
                ctx.Step();
            }
        }

        /// <summary>Counts the (BOM-aware) assembly and writes a quantity property into every part.</summary>
        private static void WriteQuantities(IModelDoc2 asm, PsProfile p, string prop, double mult, bool perConfig,
            bool zero, bool respectBom, HashSet<string> touched, JobContext ctx)
        {
            ctx.StepName = L.T("PS.Clean.Counting"); ctx.SetCurrent(asm.GetTitle());
            // A multiplier of zero or less is treated as 1; the same rule is repeated for the
            // top-assembly value further down.
            var tree = SwTree.Build(asm, new SwTreeOptions { RespectBomChildDisplay = respectBom, Multiplier = mult <= 0 ? 1 : mult });
            var qty = SwTree.QuantitiesByFile(tree);

            // Optionally write 0 into files not reachable in this configuration.
            var all = new List<string>(qty.Keys);
            // With zero-filling on, dependencies missing from the counted tree are appended. For
            // them TryGetValue below returns the default entry (null node, null byConfig), so they
            // receive 0.
            if (zero)
                all.AddRange(SwDocs.Dependencies(asm.GetPathName(), true).Select(SwDocs.Key).Where(k => !qty.ContainsKey(k)));
            all = all.Distinct().ToList();

            // One extra step is reserved for the final save of dirty models after the loop.
            ctx.StepName = L.T("PS.Clean.Writing"); ctx.Total = all.Count + 1;
            var dirty = new HashSet<IModelDoc2>();
            foreach (var file in all)
            {
                ctx.Check();
                qty.TryGetValue(file, out var info);
                // Counted files use the tree node's path; zero-filled files have no node and fall
                // back to their key string.
                string path = info.node?.Path ?? file;
                ctx.SetCurrent(Path.GetFileName(path));
                try
                {
                    using (var doc = OpenWritable(path, p, ctx, inMemory: info.node?.Model(), allowDm: false))
                    {
                        if (doc == null) { ctx.Step(); continue; }
                        // A missing per-configuration breakdown means the file was not counted, so
                        // 0 is written rather than whatever total holds.
                        double total = info.byConfig == null ? 0 : info.total;
                        // The file scope always carries the file-level total.
                        doc.Set(PropScope.FileScope, prop, Fmt(total), (int)swCustomInfoType_e.swCustomInfoText);
                        if (perConfig && info.byConfig != null)
                            foreach (var kv in info.byConfig)
                                if (!string.IsNullOrEmpty(kv.Key))
                                    doc.Set(PropScope.Config(kv.Key), prop, Fmt(kv.Value), (int)swCustomInfoType_e.swCustomInfoText);
                        // Virtual components are not saved on their own; the assembly is marked
                        // dirty and saved once after the loop, and the file is reported as done
                        // here.
                        if (info.node != null && info.node.IsVirtual)
                        {
                            // Virtual components are saved together with their parent assembly.
                            dirty.Add(asm);
                            ctx.Ok(path, prop + " = " + Fmt(total));
                        }
                        else Finish(doc, path, prop + " = " + Fmt(total), p, ctx);
                        touched.Add(path);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(path, ex); }
                finally { Release(path, p, ctx); }
                ctx.Step();
            }
            // Optionally stamps the top assembly with the multiplier itself, e.g. a multiplier of
            // 3 writes "3" and 0 or less writes "1".
            if (p.QtyTopAssemblyOne)
            {
                SwProps.Set(SwProps.Manager(asm, PropScope.FileScope), prop, Fmt(mult <= 0 ? 1 : mult));
                dirty.Add(asm);
            }
            // The HashSet holds the assembly at most once, so it is saved once even when several
            // virtual parts and the top-assembly stamp all marked it.
            foreach (var modelDoc in dirty)
            {
                string err;
                if (SwDocs.Save(modelDoc, out err)) ctx.Ok(modelDoc.GetPathName(), L.T("Sw.Saved"));
                else ctx.Error(modelDoc.GetPathName(), err);
            }
            ctx.Step();
        }

        /// <summary>Used by flows: count + write quantities for an assembly, with optional progress context.</summary>
        public static void WriteQuantitiesForFlow(IModelDoc2 asm, PsProfile p, string prop, double mult, bool perConfig,
            bool zero, bool respectBom, JobContext ctx)
        {
            // Flows need no touched list, so a throwaway set is passed.
            WriteQuantities(asm, p, prop, mult, perConfig, zero, respectBom, new HashSet<string>(StringComparer.OrdinalIgnoreCase), ctx);
        }

        /// <summary>
        /// Invariant culture with at most three decimals, e.g. 4 gives "4", 2.5 gives "2.5" and 1/3
        /// gives "0.333", so output never depends on the user's decimal separator.
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // ---- auto rules --------------------------------------------------------------

        public static void ApplyAutoProps(List<string> files, PsProfile p, JobContext ctx)
        {
            // Rules need to be enabled and named; with none left the method returns before
            // touching progress.
            var rules = p.AutoProps.Where(a => a.Enabled && !string.IsNullOrWhiteSpace(a.Name)).ToList();
            if (rules.Count == 0) return;
            ctx.StepName = L.T("PS.Prof.Auto"); ctx.Total = files.Count;
            // Drawings are left out of the loop but are still counted in Total.
            foreach (var file in files.Where(x => !SwDocs.IsDrawing(x)))
            {
                ctx.Check(); ctx.SetCurrent(Path.GetFileName(file));
                try
                {
                    // Uses OpenWritable's defaults, so Document Manager may be chosen here when
                    // the profile enables it.
                    using (var doc = OpenWritable(file, p, ctx))
                    {
                        if (doc == null) { ctx.Step(); continue; }
                        int changed = 0;
                        // Render per scope so a template may reference the scope's other properties.
                        var info = new PsFile { Path = file };
                        foreach (var a in rules)
                            foreach (var scope in TargetScopes(doc, a.Scope))
                            {
                                // "IfEmpty" skips a scope whose property already holds non-blank
                                // text; every other mode overwrites.
                                if (a.Mode == "IfEmpty")
                                {
                                    var existing = doc.Read(scope).FirstOrDefault(v => string.Equals(v.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                                    if (existing != null && !string.IsNullOrWhiteSpace(existing.Raw)) continue;
                                }
                                // The values are re-read for each rule and scope, so a later
                                // rule's template sees values written by earlier rules; unknown
                                // names render as empty text.
                                var vals = doc.Read(scope).ToDictionary(v => v.Name, v => v.Raw, StringComparer.OrdinalIgnoreCase);
                                string value = PsEngine.Render(a.Template, info, scope, x => vals.TryGetValue(x, out var vv) ? vv : "");
                                if (doc.Set(scope, a.Name, value)) changed++;
                            }
                        // A document where no Set succeeded is neither saved nor reported.
                        if (changed > 0) Finish(doc, file, L.F("PS.Written", changed), p, ctx);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(file, ex); }
                finally { Release(file, p, ctx); }
                ctx.Step();
            }
        }

        // ---- batch editing with a small mini-language ---------------------------------

        /// <summary>One-line-per-op: SET Name={Template}, SETIFEMPTY Name=…, DELETE Name, RENAME Old>New.</summary>
        internal sealed class Op { public string Kind, Name, Arg; }

        public static void Batch(PsProfile p)
        {
            var dlg = FormDialog.Ask(L.T("PS.Batch.Title"), L.T("PS.Batch.Desc"), 680,
                TargetField(),
                new FormField { Key = "folder", Label = L.T("Common.Folder"), Kind = FieldKind.Folder },
                new FormField { Key = "rec", Label = L.T("Sw.Source.IncludeSubfolders"), Kind = FieldKind.Check, Checked = true },
                new FormField { Key = "drw", Label = L.T("Sw.Source.IncludeDrawings"), Kind = FieldKind.Check },
                new FormField { Key = "scope", Label = L.T("PS.Scope"), Kind = FieldKind.Choice, Options = new[] { "File", "Config", "Both" }, Value = "File" },
                new FormField { Key = "ops", Label = L.T("PS.Batch.Ops"), Kind = FieldKind.Multiline, Required = true,
                    Value = "SETIFEMPTY " + (L.IsTurkish ? "Çizen" : "DrawnBy") + "={User}\n",
                    Hint = L.T("PS.Batch.OpsHint") });
            if (dlg == null) return;

            string error;
            var ops = ParseOps(dlg["ops"], out error);
            // A parse error stops here, before any file list is built; ParseOps returns null in
            // that case.
            if (error != null) { Msg.Warn(error); return; }
            bool useActive = dlg["target"] == L.T("PS.Tools.TargetActive");
            var files = Targets(useActive, dlg["folder"], dlg.Checked("rec"), dlg.Checked("drw"));
            if (files.Count == 0) { Msg.Warn(L.T("PS.Tools.NoFiles")); return; }
            // The confirmation shows both the operation count and the file count before anything
            // is written.
            if (!Msg.Confirm(L.F("PS.Batch.Confirm", ops.Count, files.Count))) return;

            JobRunner.Run(L.T("PS.Batch.Title"), ctx => RunBatch(files, ops, dlg["scope"], p, ctx));
        }

        /// <summary>The batch job: every operation on every file, in the chosen scopes (File, Config or Both).</summary>
        internal static void RunBatch(List<string> files, List<Op> ops, string scopes, PsProfile p, JobContext ctx)
        {
            // Operations run in the order written, per scope, with the scope's values cached in
            // vals.
            ctx.Total = files.Count;
            foreach (var file in files)
            {
                ctx.Check(); ctx.SetCurrent(Path.GetFileName(file));
                try
                {
                    using (var doc = OpenWritable(file, p, ctx))
                    {
                        if (doc == null) { ctx.Step(); continue; }
                        int changed = 0;
                        var info = new PsFile { Path = file };
                        foreach (var scope in TargetScopes(doc, scopes))
                        {
                            // vals is updated after every successful operation, so later lines in
                            // the same scope see earlier results: "SET A=x" followed by
                            // "SETIFEMPTY A=y" leaves A at x.
                            var vals = doc.Read(scope).ToDictionary(v => v.Name, v => v.Raw, StringComparer.OrdinalIgnoreCase);
                            foreach (var op in ops)
                            {
                                if (op.Kind == "SET" || op.Kind == "SETIFEMPTY")
                                {
                                    string cur;
                                    if (op.Kind == "SETIFEMPTY" && vals.TryGetValue(op.Name, out cur) && !string.IsNullOrWhiteSpace(cur)) continue;
                                    string value = PsEngine.Render(op.Arg, info, scope, x => vals.TryGetValue(x, out var vv) ? vv : "");
                                    if (doc.Set(scope, op.Name, value)) { vals[op.Name] = value; changed++; }
                                }
                                else if (op.Kind == "DELETE")
                                {
                                    // DELETE acts only on names present in the cache, so deleting
                                    // an absent property is not counted as a change.
                                    if (vals.ContainsKey(op.Name) && doc.Delete(scope, op.Name)) { vals.Remove(op.Name); changed++; }
                                }
                                else // RENAME
                                {
                                    string value;
                                    // When old and new names differ only in case, the old property
                                    // is deleted before the new one is written, since a delete
                                    // after the write would hit the same name. Otherwise the new
                                    // one is written first, so a failed write leaves the old
                                    // property in place.
                                    if (vals.TryGetValue(op.Name, out value) && (string.Equals(op.Name, op.Arg, StringComparison.OrdinalIgnoreCase)
                                            ? doc.Delete(scope, op.Name) && doc.Set(scope, op.Arg, value)
                                            : doc.Set(scope, op.Arg, value) && doc.Delete(scope, op.Name)))
                                    { vals.Remove(op.Name); vals[op.Arg] = value; changed++; }
                                }
                            }
                        }
                        if (changed > 0) Finish(doc, file, L.F("PS.Written", changed), p, ctx);
                        else ctx.Skip(file, L.T("PS.Batch.NoChange"));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(file, ex); }
                finally { Release(file, p, ctx); }
                ctx.Step();
            }
        }

        internal static List<Op> ParseOps(string text, out string error)
        {
            error = null;
            var ops = new List<Op>();
            // Blank and comment lines are still counted, so the number in an error message matches
            // the typed line.
            int line = 0;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                line++;
                // Trim also strips the '\r' left by Windows line endings after splitting on '\n'.
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                int sp = t.IndexOf(' ');
                // The keyword ends at the first space and is matched ignoring case; a line with no
                // space is taken as a bare keyword with empty arguments.
                string kind = (sp > 0 ? t.Substring(0, sp) : t).ToUpperInvariant();
                string rest = sp > 0 ? t.Substring(sp + 1).Trim() : "";
                switch (kind)
                {
                    case "SET":
                    case "SETIFEMPTY":
                        int eq = rest.IndexOf('=');
                        // The name must come before a '=', so "SET =x" and "SET Title" are both
                        // errors. Any error aborts the whole parse with null, not just the bad
                        // line.
                        if (eq <= 0) { error = L.F("PS.Batch.ParseError", line, t); return null; }
                        // Only the name is trimmed, e.g. "SET Title = {Name}" gives Name "Title"
                        // and template " {Name}" with its leading space kept.
                        ops.Add(new Op { Kind = kind, Name = rest.Substring(0, eq).Trim(), Arg = rest.Substring(eq + 1) });
                        break;
                    case "DELETE":
                        if (rest.Length == 0) { error = L.F("PS.Batch.ParseError", line, t); return null; }
                        ops.Add(new Op { Kind = kind, Name = rest });
                        break;
                    case "RENAME":
                        int arrow = rest.IndexOf('>');
                        if (arrow <= 0) { error = L.F("PS.Batch.ParseError", line, t); return null; }
                        // Split at the first '>', e.g. "RENAME Old No > New No" gives "Old No" and
                        // "New No"; an empty target name is accepted.
                        ops.Add(new Op { Kind = kind, Name = rest.Substring(0, arrow).Trim(), Arg = rest.Substring(arrow + 1).Trim() });
                        break;
                    default:
                        error = L.F("PS.Batch.ParseError", line, t);
                        return null;
                }
            }
            // An input with no operations returns an empty list plus an error text, so callers
            // check error rather than the list.
            if (ops.Count == 0) error = L.T("PS.Batch.NoOps");
            return ops;
        }

        // ---- CSV part-number map -------------------------------------------------------

        public static void Mapping(PsProfile p)
        {
            var dlg = FormDialog.Ask(L.T("PS.Map.Title"), L.T("PS.Map.Desc"), 640,
                TargetField(),
                new FormField { Key = "folder", Label = L.T("Common.Folder"), Kind = FieldKind.Folder },
                new FormField { Key = "prop", Label = L.T("PS.PropName"), Value = p.MapProperty, Required = true },
                new FormField { Key = "file", Label = L.T("PS.Map.File"), Kind = FieldKind.File, Value = p.MapFile, Filter = L.T("Common.ExcelFilter") + "|*.xlsx;*.csv", Required = true },
                new FormField { Key = "from", Label = L.T("PS.Map.From"), Value = p.MapFromColumn, Hint = L.T("PS.Map.ColumnHint") },
                new FormField { Key = "to", Label = L.T("PS.Map.To"), Value = p.MapToColumn },
                new FormField { Key = "cfg", Label = L.T("PS.Configs"), Kind = FieldKind.Check, Checked = p.MapIncludeConfigs },
                new FormField { Key = "dry", Label = L.T("PS.Map.DryRun"), Kind = FieldKind.Check, Checked = true });
            if (dlg == null) return;
            Dictionary<string, string> map;
            try { map = LoadMap(dlg["file"], dlg["from"], dlg["to"]); }
            catch (Exception ex) { Msg.Error(L.T("PS.ImportFailed"), ex); return; }
            // An empty map stops the run before any settings are stored.
            if (map.Count == 0) { Msg.Warn(L.T("PS.Map.Empty")); return; }
            // The dialog values are stored in the profile before the run; a failed profile save is
            // ignored.
            p.MapProperty = dlg["prop"]; p.MapFile = dlg["file"]; p.MapFromColumn = dlg["from"]; p.MapToColumn = dlg["to"];
            p.MapIncludeConfigs = dlg.Checked("cfg");
            try { p.Save(); } catch { }

            bool useActive = dlg["target"] == L.T("PS.Tools.TargetActive");
            // Folder mode always recurses and never includes drawings here.
            var files = Targets(useActive, dlg["folder"], true, false);
            bool dry = dlg.Checked("dry");
            string prop = dlg["prop"];
            JobRunner.Run(L.T("PS.Map.Title") + (dry ? " (" + L.T("Common.Preview") + ")" : ""), ctx => RunMapping(files, map, prop, dlg.Checked("cfg"), dry, p, ctx));
        }

        /// <summary>The mapping job: each value of <paramref name="prop"/> found in the map is replaced (only listed in a dry run).</summary>
        internal static void RunMapping(List<string> files, Dictionary<string, string> map, string prop, bool configs, bool dry, PsProfile p, JobContext ctx)
        {
            ctx.Total = files.Count;
            var unmatched = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                ctx.Check(); ctx.SetCurrent(Path.GetFileName(file));
                try
                {
                    // A dry run uses ReadOnlyDoc, which never checks anything out, so Release in
                    // finally has nothing to check in for it.
                    using (var doc = dry ? ReadOnlyDoc(file, p) : OpenWritable(file, p, ctx))
                    {
                        if (doc == null) { ctx.Step(); continue; }
                        int changed = 0;
                        foreach (var scope in doc.Scopes(configs, false))
                        {
                            var current = doc.Read(scope).FirstOrDefault(v => string.Equals(v.Name, prop, StringComparison.OrdinalIgnoreCase));
                            // The resolved value is preferred over the raw text, so a property
                            // holding an expression is looked up by what it evaluates to.
                            string value = current?.Resolved ?? current?.Raw ?? "";
                            string key = value.Trim();
                            if (key.Length == 0) continue;
                            string newValue;
                            // Unmatched values are tallied across all files and scopes, e.g. a
                            // value "X-1" in three scopes with no map row gives one warning with
                            // count 3.
                            if (!map.TryGetValue(key, out newValue)) { int n; unmatched[key] = unmatched.TryGetValue(key, out n) ? n + 1 : 1; continue; }
                            // The map lookup ignores case but this check does not, so a row
                            // mapping "ab-1" to "AB-1" still rewrites "ab-1", while an identical
                            // value is skipped.
                            if (string.Equals(key, newValue, StringComparison.Ordinal)) continue;
                            if (dry) ctx.Ok(file, scope.Key + ": " + key + " → " + newValue);
                            else if (doc.Set(scope, current.Name, newValue)) { changed++; ctx.Info(Path.GetFileName(file) + " " + scope.Key + ": " + key + " → " + newValue); }
                        }
                        if (!dry && changed > 0) Finish(doc, file, L.F("PS.Written", changed), p, ctx);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(file, ex); }
                finally { Release(file, p, ctx); }
                ctx.Step();
            }
            // Unmatched values are reported once, after all files, most frequent first.
            foreach (var kv in unmatched.OrderByDescending(k => k.Value))
                ctx.Warn(kv.Key, L.F("PS.Map.Unmatched", kv.Value));
        }

        /// <summary>In a dry run prefer the live open document so unsaved virtual subcomponents
        /// are read through SolidWorks; disk loading is only the fallback.</summary>
        private static IPropDocument ReadOnlyDoc(string file, PsProfile p)
        {
            // An open document comes first, so its in-memory state (including unsaved virtual
            // subcomponents) is what gets read.
            IModelDoc2 open = SwDocs.App.GetOpenDocumentByName(file) as IModelDoc2;
            if (open != null) return new KeepOpen(new SwPropDocument(open));
            // Document Manager gets true as its last argument here, where OpenWritable passes
            // false.
            if (p.UseDocumentManager && !string.IsNullOrWhiteSpace(p.DmLicenseKey)) return new DmPropDocument(file, p.DmLicenseKey, true);
            return new SwPropDocument(file, readOnly: true);
        }

        /// <summary>Wraps a document whose lifetime belongs to someone else (already open in SOLIDWORKS).</summary>
        private sealed class KeepOpen : IPropDocument
        {
            private readonly IPropDocument _d;
            public KeepOpen(IPropDocument d) { _d = d; }
            public string Path { get { return _d.Path; } }
            public bool IsReadOnly { get { return _d.IsReadOnly; } }
            public List<PropScope> Scopes(bool c, bool k) { return _d.Scopes(c, k); }
            public List<PropValue> Read(PropScope s) { return _d.Read(s); }
            public bool Set(PropScope s, string n, string v, int? t = null) { return _d.Set(s, n, v, t); }
            public bool Delete(PropScope s, string n) { return _d.Delete(s, n); }
            public bool Save(out string e) { return _d.Save(out e); }
            /// <summary>
            /// Disposal is a no-op so that a using block over the wrapper never closes the model
            /// that SolidWorks or the caller still holds.
            /// </summary>
            public void Dispose() { /* the owner disposes it */ }
        }

        /// <summary>Reads "key → new value" pairs from a workbook.</summary>
        /// <param name="fromCol">Header of the key column (both blank = first column, no header row).</param>
        /// <param name="toCol">Header of the value column (both blank = second column, no header row).</param>
        public static Dictionary<string, string> LoadMap(string file, string fromCol, string toCol)
        {
            var rows = XlsxReader.Read(file);
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (rows.Count == 0) return map;
            int keyCol = 0, valCol = 1, first = 0;
            // Naming either column switches to header mode, so both names must then match a cell
            // of the first row (trimmed, ignoring case), and data starts at the second row. E.g.
            // headers "Old | New" with from "old" and to "NEW" give columns 0 and 1.
            if (!string.IsNullOrWhiteSpace(fromCol) || !string.IsNullOrWhiteSpace(toCol))
            {
                var head = rows[0];
                keyCol = Array.FindIndex(head, h => string.Equals(h?.Trim(), fromCol?.Trim(), StringComparison.OrdinalIgnoreCase));
                valCol = Array.FindIndex(head, h => string.Equals(h?.Trim(), toCol?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (keyCol < 0 || valCol < 0) throw new InvalidOperationException(L.F("PS.Map.ColumnsNotFound", fromCol, toCol));
                first = 1;
            }
            for (int i = first; i < rows.Count; i++)
            {
                string[] r = rows[i];
                // Rows too short to hold both columns are skipped.
                if (r.Length <= Math.Max(keyCol, valCol)) continue;
                string k = (r[keyCol] ?? "").Trim();
                // Blank keys are dropped and, for keys repeating ignoring case, the first row
                // wins; a blank value cell maps to empty text.
                if (k.Length > 0 && !map.ContainsKey(k)) map[k] = (r[valCol] ?? "").Trim();
            }
            return map;
        }
    }
}
