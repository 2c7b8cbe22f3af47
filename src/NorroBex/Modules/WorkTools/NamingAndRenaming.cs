/*
 * Builds file names from naming schemes and uses them to save the active document under a new name
 * or to rename it. Resolver supplies the token values: type code, original name, parent folder,
 * active configuration and custom properties. NamingEngine fills these into a scheme, with
 * counters kept by CounterStore in a JSON file in the configured folder. SaveAsNext asks for a
 * scheme, folder and mode, takes the next free name and saves the document, optionally as a copy.
 * It also copies a same-named drawing and relinks it, then stores the user's choices back into the
 * settings. Rename either renames one selected assembly component through the rename command, or
 * recreates the active document under the new name through the clone engine and reopens it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Logging;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Sw;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>
    /// Ad bileşenleri: {Type} {OrigName} {Folder} {Config} {Prop:Ad};
    /// sayaçlar diskte (<c>WorkTools.counters.json</c>) tutulur.
    /// </summary>
    internal static class NamingTools
    {
        /// <summary>Güncel modele göre bileşen çözücüsü.</summary>
        public static Func<string, string, string> Resolver(IModelDoc2 model)
        {
            // The path is read once when the resolver is built; an unsaved document gives an empty
            // path.
            string path = model?.GetPathName() ?? "";
            // n is the token name and a its argument (the property name for Prop). Unknown tokens
            // return null.
            return (n, a) =>
            {
                switch ((n ?? "").ToLowerInvariant())
                {
                    case "type": return WtSw.IsAssembly(model) ? "ASM" : WtSw.IsDrawing(model) ? "DRW" : "PRT";
                    // For a model saved as C:\Work\Brackets\B-100.SLDPRT, OrigName gives "B-100"
                    // and Folder gives "Brackets". An unsaved document falls back to its title and
                    // an empty folder.
                    case "origname": return path.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(path) : model?.GetTitle();
                    case "folder": return path.Length > 0 ? System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)) : "";
                    case "config": return model != null ? SwDocs.ActiveConfigurationName(model) : "";
                    case "prop": return WtSw.Prop(model, a) ?? "";
                    default: return null;
                }
            };
        }

        private static string Ext(IModelDoc2 m) => WtSw.IsAssembly(m) ? ".SLDASM" : WtSw.IsDrawing(m) ? ".SLDDRW" : ".SLDPRT";

        /// <summary>
        /// Looks first for the requested name, then for ActiveScheme, then takes the first scheme.
        /// The result is null only when there are no schemes.
        /// </summary>
        private static NamingScheme Pick(WtSettings s, string name)
            => s.Schemes.FirstOrDefault(x => x.Name == name) ?? s.Schemes.FirstOrDefault(x => x.Name == s.ActiveScheme) ?? s.Schemes.FirstOrDefault();

        // ── Sonrakine kopyala veya kaydet
        public static void SaveAsNext(WtSettings s)
        {
            IModelDoc2 model = WtSw.Active;
            if (model == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            if (s.Schemes.Count == 0) { Msg.Warn(L.T("WT.Name.NoSchemes")); return; }

            var store = new CounterStore(s.ResolveCounterFolder(), "WorkTools.counters.json");
            var res = Resolver(model);
            string path0 = model.GetPathName();
            bool saved = !string.IsNullOrEmpty(path0);
            // A same-named drawing is looked for only for saved models that are not drawings.
            string drw0 = saved && !WtSw.IsDrawing(model) ? SwDocs.SameNameDrawing(path0) : null;
            // Cannot be null here, because the empty-scheme case returned above.
            NamingScheme def = Pick(s, null);

            var modes = new[] { L.T("WT.Name.ModeCopy"), L.T("WT.Name.ModeSaveAs") };
            string desc = L.F("WT.Name.Preview", NamingEngine.Preview(store, def, res)) + "\n" + L.F("WT.Name.CounterFile", store.FilePath);
            if (saved && CloneEngine.InVault(path0)) desc += "\n\n" + L.T("WT.PdmRecommend");

            var fields = new List<FormField>
            {
                new FormField { Key = "scheme", Label = L.T("WT.Name.Scheme"), Kind = FieldKind.Select, Options = s.Schemes.Select(x => x.Name).ToList(), Value = def.Name },
                new FormField { Key = "folder", Label = L.T("Common.Folder"), Kind = FieldKind.Folder, Value = !string.IsNullOrWhiteSpace(def.TargetFolder) ? def.TargetFolder : (saved ? System.IO.Path.GetDirectoryName(path0) : ""), Required = true, Hint = L.T("WT.Name.FolderHint") },
            };
            // Mode and open options appear only for saved documents; an unsaved one always takes a
            // plain Save As.
            if (saved) fields.Add(new FormField { Key = "mode", Label = L.T("WT.Name.Mode"), Kind = FieldKind.Select, Options = modes, Value = modes[0] });
            if (drw0 != null) fields.Add(new FormField { Key = "drw", Label = L.T("WT.Name.IncludeDrawing"), Kind = FieldKind.Bool, Checked = s.NamingIncludeDrawing });
            if (saved) fields.Add(new FormField { Key = "open", Label = L.T("WT.Name.OpenCopy"), Kind = FieldKind.Bool, Checked = s.NamingOpenResult });

            var a = FormDialog.Ask(L.T("WT.Name.SaveNextTitle"), desc, 600, fields.ToArray());
            if (a == null) return;

            NamingScheme scheme = Pick(s, a["scheme"]);
            string folder = (a["folder"] ?? "").Trim();
            // The mode field is read only when it was added, because saved is checked first.
            bool copy = saved && a["mode"] == modes[0];
            bool withDrawing = drw0 != null && a.Checked("drw");

            // The folder must exist before the collision checks and the save.
            System.IO.Directory.CreateDirectory(folder);
            string ext = Ext(model);
            // A candidate name is rejected when the model file exists, or when the drawing is
            // included and a drawing of that name exists. usedN is reported if the save fails.
            var (name, usedN) = NamingEngine.Next(store, scheme, res, n =>
                System.IO.File.Exists(System.IO.Path.Combine(folder, n + ext)) || (withDrawing && System.IO.File.Exists(System.IO.Path.Combine(folder, n + ".SLDDRW"))), 1000);

            string target = System.IO.Path.Combine(folder, name + ext);
            int err = 0, warn = 0;
            // Silent is always set; Copy is added only in copy mode, so otherwise the open
            // document itself moves to the new path.
            int opts = (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | (copy ? swSaveAsOptions_e.swSaveAsOptions_Copy : 0));
            // The save counts as failed on a false return or on any nonzero error code.
            if (!model.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, opts, null, ref err, ref warn) || err != 0)
            {
                Msg.Error(L.F("WT.Name.SaveFailed", target, err) + "\n" + L.F("WT.Name.NumberUsed", usedN), null);
                return;
            }

            // aynı adlı çizimi de kopyala ve yeni modele bağla
            string drwTarget = null;
            if (withDrawing)
            {
                drwTarget = System.IO.Path.Combine(folder, name + ".SLDDRW");
                try
                {
                    // The name search has already ruled out an existing drawing at this path.
                    System.IO.File.Copy(drw0, drwTarget);
                    // Clears read-only, which the copy may carry over from the source file.
                    System.IO.File.SetAttributes(drwTarget, System.IO.File.GetAttributes(drwTarget) & ~System.IO.FileAttributes.ReadOnly);
                    // Points the copied drawing from the old model to the new one; if this fails
                    // the user is only warned.
                    if (!SwDocs.App.ReplaceReferencedDocument(drwTarget, path0, target))
                        Msg.Warn(L.F("WT.Name.DrawingRefFailed", drwTarget));
                }
                catch (Exception ex) { Msg.Error(L.F("WT.Name.DrawingCopyFailed", drwTarget), ex); drwTarget = null; }
            }

            s.ActiveScheme = scheme.Name;
            // Stores the checkbox when a drawing was offered, and keeps the earlier setting when
            // there was no drawing to offer.
            s.NamingIncludeDrawing = withDrawing || (s.NamingIncludeDrawing && drw0 == null);
            if (saved) s.NamingOpenResult = a.Checked("open");
            try { s.Save(); } catch { /* yok say */ }

            // Opens the result only for copies, since a plain Save As already leaves the model at
            // the new path.
            if (copy && a.Checked("open")) WtSw.OpenVisible(target, "");
            Msg.Info(L.F("WT.Name.Saved", target) + (drwTarget != null ? "\n" + drwTarget : ""));
        }

        // ── Yeniden adlandır: montajda seçili tek bileşen ya da etkin belge
        public static void Rename(WtSettings s)
        {
            IModelDoc2 a = WtSw.Active;
            if (a == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            var comps = WtSw.SelectedComponents(a);
            // Goes to component renaming only with exactly one selected component in an assembly.
            // With none selected, or in any other document type, the active document is renamed.
            if (WtSw.IsAssembly(a) && comps.Count > 1) { Msg.Warn(L.T("WT.Ren.OneComponent")); return; }
            if (WtSw.IsAssembly(a) && comps.Count == 1) { RenameComponent(a, comps[0], s); return; }
            RenameActive(a, s);
        }

        /// <summary>"Şemadan" / "Elle" seçimi; geri <c>null</c> = vazgeçildi. Çıktıda <c>drawing</c>/<c>delete</c> doldurulur.</summary>
        private static string AskName(WtSettings s, IModelDoc2 target, string folder, string currentName, string ext,
            string title, string desc, bool askDrawing, bool askDelete, out bool drawing, out bool delete)
        {
            drawing = delete = false;
            var modes = new[] { L.T("WT.Ren.FromScheme"), L.T("WT.Ren.Manual") };
            var fields = new List<FormField>
            {
                new FormField { Key = "mode", Label = L.T("WT.Name.Mode"), Kind = FieldKind.Select, Options = modes, Value = s.Schemes.Count > 0 ? modes[0] : modes[1] },
                new FormField { Key = "scheme", Label = L.T("WT.Name.Scheme"), Kind = FieldKind.Select, Options = s.Schemes.Select(x => x.Name).ToList(), Value = Pick(s, null)?.Name },
                new FormField { Key = "name", Label = L.T("WT.Ren.NewName"), Value = currentName, Hint = L.T("WT.Ren.ManualHint") },
            };
            if (askDrawing) fields.Add(new FormField { Key = "drw", Label = L.T("WT.Name.IncludeDrawing"), Kind = FieldKind.Bool, Checked = true });
            if (askDelete) fields.Add(new FormField { Key = "del", Label = L.T("WT.Ren.DeleteOld"), Kind = FieldKind.Bool, Checked = false });

            var a = FormDialog.Ask(title, desc, 600, fields.ToArray());
            if (a == null) return null;

            drawing = askDrawing && a.Checked("drw");
            delete = askDelete && a.Checked("del");
            bool withDrw = drawing;
            // Scheme mode returns the engine's next free name with the same collision rule as
            // SaveAsNext; it does not compare that name with the current one.
            if (a["mode"] == modes[0])
            {
                NamingScheme sch = Pick(s, a["scheme"]);
                if (sch == null) { Msg.Warn(L.T("WT.Name.NoSchemes")); return null; }
                return NamingEngine.Next(new CounterStore(s.ResolveCounterFolder(), "WorkTools.counters.json"), sch, Resolver(target),
                    n => System.IO.File.Exists(System.IO.Path.Combine(folder, n + ext)) || (withDrw && System.IO.File.Exists(System.IO.Path.Combine(folder, n + ".SLDDRW"))), 1000).Item1;
            }
            string newName = TokenTemplate.SafeFileName((a["name"] ?? "").Trim());
            // A manual name is sanitised first. An empty result, or one equal to the current name
            // ignoring case, returns null and is treated as cancelled.
            if (newName.Length == 0 || string.Equals(newName, currentName, StringComparison.OrdinalIgnoreCase)) return null;
            // Only the model file is checked for a clash here, not a drawing.
            if (System.IO.File.Exists(System.IO.Path.Combine(folder, newName + ext)))
            { Msg.Warn(L.F("WT.Ren.Exists", newName + ext)); return null; }
            return newName;
        }

        private static void RenameComponent(IModelDoc2 asm, IComponent2 comp, WtSettings s)
        {
            string path = WtSw.SafePath(comp);
            // A component without a path is skipped without a message.
            if (string.IsNullOrEmpty(path)) return;
            if (CloneEngine.InVault(path)) { Msg.Warn(L.T("WT.Ren.PdmBlocked")); return; }

            var sub = comp.GetModelDoc2() as IModelDoc2;
            string folder = System.IO.Path.GetDirectoryName(path);
            // The resolver reads the component's own document when it is loaded, and the assembly
            // otherwise. No drawing or delete options are offered.
            string name = AskName(s, sub ?? asm, folder, System.IO.Path.GetFileNameWithoutExtension(path), System.IO.Path.GetExtension(path),
                L.T("WT.Ren.Title"), L.F("WT.Ren.CompDesc", System.IO.Path.GetFileName(path)), false, false, out _, out _);
            if (name == null) return;

            // The rename acts on the current selection, so the selection is cleared and the
            // component is selected on its own first.
            asm.ClearSelection2(true);
            comp.Select4(false, null, false);
            int err = asm.Extension.RenameDocument(name);
            if (err != 0)
            {
                // The code is shown as its enum name; code 17 also adds the PDM recommendation.
                Msg.Warn(L.F("WT.Ren.Failed", (swRenameDocumentError_e)err) + (err == 17 ? "\n" + L.T("WT.PdmRecommend") : ""));
                return;
            }
            // The component's drawing is not renamed; the user is only told it exists.
            string drw = SwDocs.SameNameDrawing(path);
            Msg.Info(L.F("WT.Ren.CompDone", System.IO.Path.GetFileNameWithoutExtension(path), name) + (drw != null ? "\n\n" + L.F("WT.Ren.DrawingNote", System.IO.Path.GetFileName(drw)) : ""));
        }

        private static void RenameActive(IModelDoc2 model, WtSettings s)
        {
            // The document must be saved, because the old path drives the rename.
            if (!CloneEngine.EnsureSaved(model)) return;
            string oldPath = model.GetPathName();
            if (CloneEngine.InVault(oldPath)) { Msg.Warn(L.T("WT.Ren.PdmBlocked")); return; }
            string folder = System.IO.Path.GetDirectoryName(oldPath);
            string drw = WtSw.IsDrawing(model) ? null : SwDocs.SameNameDrawing(oldPath);
            string name = AskName(s, model, folder, System.IO.Path.GetFileNameWithoutExtension(oldPath), System.IO.Path.GetExtension(oldPath),
                L.T("WT.Ren.Title"), L.T("WT.Ren.ActiveDesc"), drw != null, true, out bool drawing, out bool delete);
            if (name == null) return;

            // Klon motoruyla yalnız model (ve istenirse çizimi) yeni adla aynı klasöre üretilir
            var opt = new CloneOptions { IncludeDrawings = drawing, IncludeSuppressed = true, SkipToolbox = true, Flatten = true, DrawingsFollowModel = true };
            var src = CloneEngine.Collect(model, opt);
            // Only the model and, if requested, its drawing are included; every other item keeps
            // its original name. ManualName marks the new name as given explicitly.
            foreach (CloneItem i in src.Items)
            {
                bool isModel = string.Equals(i.SourcePath, oldPath, StringComparison.OrdinalIgnoreCase);
                bool isDrw = drawing && drw != null && string.Equals(i.SourcePath, drw, StringComparison.OrdinalIgnoreCase);
                i.Include = isModel || isDrw;
                i.NewName = i.Include ? name : i.OrigName;
                i.ManualName = i.Include;
            }
            // If targets cannot be computed, the status of each included item is listed and
            // nothing is written.
            if (!ClonePlan.ComputeTargets(src.Items, opt, folder,
                mp => System.IO.File.Exists(mp),
                L.T("WT.Clone.StDuplicate"), L.T("WT.Clone.StExists"), L.T("WT.Clone.StSkipped"), L.T("WT.Clone.StEmpty")))
            {
                Msg.Warn(string.Join("\n", src.Items.Where(i => i.Include && i.Status.Length > 0).Select(i => i.FileName + ": " + i.Status)));
                return;
            }

            if (!Msg.Confirm(L.F("WT.Ren.Confirm", System.IO.Path.GetFileName(oldPath), name))) return;

            List<string> produced = new List<string>();
            // produced is assigned inside the job and read after Run.
            JobRunner.Run(L.T("WT.Ren.Title"), ctx =>
            {
                produced = CloneEngine.Run(src, opt, folder, s.HasDmKey ? s.DmLicenseKey : null, ctx);
            });
            // First expects the model's own item to be in the collected list, and throws if it is
            // missing.
            string newTop = src.Items.First(i => string.Equals(i.SourcePath, oldPath, StringComparison.OrdinalIgnoreCase)).TargetPath;
            // If the new model was not produced, the method stops without closing or deleting
            // anything.
            if (!produced.Any(p => string.Equals(p, newTop, StringComparison.OrdinalIgnoreCase))) return;

            // Eski dosya kapatılır, sonra yeni dosya açılır
            try { SwDocs.App.CloseDoc(oldPath); if (drw != null && drawing) SwDocs.App.CloseDoc(drw); } catch { /* yok say */ }
            WtSw.OpenVisible(newTop, "");

            string newDrw = drw != null ? src.Items.FirstOrDefault(i => string.Equals(i.SourcePath, drw, StringComparison.OrdinalIgnoreCase))?.TargetPath : null;
            bool drwMade = newDrw != null && produced.Any(p => string.Equals(p, newDrw, StringComparison.OrdinalIgnoreCase));
            if (delete)
            {
                // Always deletes the old model, but deletes the old drawing only when a new one
                // was actually produced; each failure is reported and the loop continues.
                foreach (string p in new[] { oldPath, drawing && drwMade ? drw : null }.Where(x => x != null))
                {
                    try { System.IO.File.Delete(p); }
                    catch (Exception ex) { Msg.Warn(L.F("WT.Ren.DeleteFailed", p, ex.Message)); }
                }
            }
            Msg.Info(L.F("WT.Ren.ActiveDone", newTop));
        }
    }
}
