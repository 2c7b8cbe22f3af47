/*
 * Loads custom property rows from SolidWorks documents and writes edits back to them. Load asks
 * CollectFiles for a deduplicated file list from the requested source, then opens each file
 * through OpenForRead and builds one PsRow for each file and scope, with its properties keyed by
 * name. Apply groups PsChange entries by path. For each file it checks out read-only PDM files
 * when the profile allows, applies the changes, saves, and can check the file back in. Assemblies
 * recorded for virtual components are saved at the end. Resolver and Render fill template tokens
 * from file, scope, quantity and sequence values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.Sw;
using Sofa.Core.Localization;

namespace NorroBex.Modules.PropertyStudio
{
    /// <summary>
    /// Options for Load. Source selects the CollectFiles branch. Folder and Recursive are read only
    /// for the folder source, and Files only for the explicit-list source.
    /// </summary>
    internal sealed class PsLoadRequest
    {
        public PsSource Source;
        public string Folder;
        public bool Recursive = true;
        public List<string> Files = new List<string>();
        public bool IncludeConfigs = true;
        public bool IncludeCutLists;
        public bool IncludeDrawings;
        /// <summary>
        /// Excludes Toolbox parts from the assembly tree build. It also drops collected files whose
        /// in-memory model is Toolbox.
        /// </summary>
        public bool SkipToolbox = true;
        /// <summary>
        /// Document Manager is used only when this is set, DmKey is non-blank and cut lists are not
        /// requested. Otherwise the file is opened through SolidWorks.
        /// </summary>
        public bool UseDocumentManager;
        public string DmKey;
    }

    /// <summary>Yüklemeden sonra bir dosya + ağaçtaki bulunduğu yer + ad miktarı.</summary>
    internal sealed class PsFile
    {
        public string Path;
        /// <summary>
        /// Set during Load when either the opened document or the file attribute reports read-only.
        /// </summary>
        public bool ReadOnly;
        public double Qty;                 // 0 = tek kullanımlık / bilinmiyor
        /// <summary>
        /// Virtual components are not saved on their own. Apply records the active document so it
        /// can be saved instead.
        /// </summary>
        public bool IsVirtual;
        public IModelDoc2 InMemoryModel;   // açık dokümandan geldiyse
        /// <summary>
        /// Set by OpenForRead when Document Manager read the file. Apply writes back the same way
        /// only if the profile still enables it with a key.
        /// </summary>
        public bool LoadedWithDm;
        /// <summary>
        /// Holds the innermost exception message when reading failed.
        /// </summary>
        public string Error;

        public string FileName { get { return System.IO.Path.GetFileName(Path); } }

        /// <summary>Ağaçtaki seviye yolu ("1.2").</summary>
        public string LevelNo = "";
    }

    /// <summary>Bir satır: hangi dosya, hangi kapsam ve okunmuş özellikler.</summary>
    internal sealed class PsRow
    {
        public PsFile File;
        public PropScope Scope;
        /// <summary>
        /// Ordinal comparison makes property names case-sensitive, and a later read with the same
        /// name replaces an earlier one.
        /// </summary>
        public Dictionary<string, PropValue> Values = new Dictionary<string, PropValue>(StringComparer.Ordinal);

        /// <summary>
        /// Joins the normalized path key and the scope key with "|", so the same file under two
        /// configurations gives two distinct keys.
        /// </summary>
        public string Key { get { return SwDocs.Key(File.Path) + "|" + Scope.Key; } }
        /// <summary>
        /// The file scope gets localized text and a configuration shows its own name. Any other
        /// scope kind, such as a cut list, is prefixed with scissors.
        /// </summary>
        public string ScopeLabel
        {
            get
            {
                switch (Scope.Kind)
                {
                    case PropScopeKind.File:   return L.T("Sw.FileScope");
                    case PropScopeKind.Config: return Scope.Name;
                    default:                   return "✂ " + Scope.Name;
                }
            }
        }
    }

    /// <summary>
    /// One pending edit. For a Delete, Value and Type are ignored; otherwise Type is handed to Set
    /// unchanged.
    /// </summary>
    internal sealed class PsChange
    {
        public string Path;
        public PropScope Scope;
        public string Property;
        public string Value;
        public int? Type;
        public PsChangeKind Kind;
    }

    internal static class PsEngine
    {
        // ---- Yükleme -----------------------------------------------------

        public static List<PsRow> Load(ISldWorks app, PsLoadRequest req, JobContext ctx)
        {
            // Collection runs before Total is set because assembly traversal and folder scanning
            // change StepName themselves.
            var files = CollectFiles(app, req, ctx);
            var rows = new List<PsRow>();
            ctx.Total = files.Count;
            ctx.StepName = L.T("PS.Reading");

            foreach (var f in files)
            {
                // Called before each file, so a stop it signals is seen between files rather than
                // mid-file.
                ctx.Check();
                ctx.SetCurrent(f.FileName);
                try
                {
                    using (IPropDocument doc = OpenForRead(f, req))
                    {
                        // Null means the file no longer exists on disk. Step is still called so
                        // progress reaches Total.
                        if (doc == null) { ctx.Skip(f.Path, L.T("Sw.Missing")); ctx.Step(null); continue; }
                        f.ReadOnly = doc.IsReadOnly || SwDocs.IsFileReadOnly(f.Path);

                        // One row is produced for each scope: the file scope, plus configurations
                        // and cut lists as requested.
                        var scopes = doc.Scopes(req.IncludeConfigs, req.IncludeCutLists);
                        foreach (var s in scopes)
                        {
                            var row = new PsRow { File = f, Scope = s };
                            foreach (var prop in doc.Read(s))
                                row.Values[prop.Name] = prop;
                            rows.Add(row);
                        }
                    }
                }
                catch (Exception ex) { f.Error = ex.GetBaseException().Message; ctx.Error(f.Path, ex); }
                // Runs after both success and failure, so every file advances progress once.
                ctx.Step(null);
            }
            return rows;
        }

        /// <summary>Açık bir doküman varsa ONUNLA çalış (bellekte değiştirilmiş
        /// olabilir — diskten okumak yanlış değer verir); yoksa dosyayı aç.</summary>
        private static IPropDocument OpenForRead(PsFile f, PsLoadRequest req)
        {
            // Wrapped in NonDisposingDoc so the using block in Load leaves the user's document
            // open. The disk check below is skipped here, so an in-memory model is read even if
            // its path is not on disk.
            if (f.InMemoryModel != null)
                return new NonDisposingDoc(new SwPropDocument(f.InMemoryModel));
            if (!File.Exists(f.Path)) return null;

            // A file the user already has open is read from that session, not from disk, for the
            // same reason as the in-memory model.
            var open = FindOpenDocument(f.Path);
            if (open != null) return new NonDisposingDoc(new SwPropDocument(open));

            // Document Manager is avoided when cut lists are wanted, so cut-list scopes always
            // come from a SolidWorks document.
            if (req.UseDocumentManager && !string.IsNullOrWhiteSpace(req.DmKey) && !req.IncludeCutLists)
            {
                f.LoadedWithDm = true;
                return new DmPropDocument(f.Path, req.DmKey, true);
            }
            return new SwPropDocument(f.Path, true);
        }
        private static IModelDoc2 FindOpenDocument(string path) { return SwDocs.App.GetOpenDocumentByName(path) as IModelDoc2; }

        /// <summary>Kaynağa göre dosya listesi.</summary>
        private static List<PsFile> CollectFiles(ISldWorks app, PsLoadRequest req, JobContext ctx)
        {
            var result = new List<PsFile>();
            // Case-insensitive so "A.SLDPRT" and "a.sldprt" count as one file. The set also stops
            // the same-name drawing from being added twice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IModelDoc2 active = app.ActiveDoc as IModelDoc2;

            // Empty paths (unsaved documents) and duplicates are skipped. With drawings requested,
            // a model's same-name drawing is placed right after it in the list.
            void Add(PsFile f)
            {
                if (string.IsNullOrEmpty(f.Path) || !seen.Add(f.Path)) return;
                result.Add(f);
                if (req.IncludeDrawings && !SwDocs.IsDrawing(f.Path))
                {
                    string drw = SwDocs.SameNameDrawing(f.Path);
                    if (drw != null && seen.Add(drw)) result.Add(new PsFile { Path = drw });
                }
            }

            switch (req.Source)
            {
                case PsSource.Active:
                    // Only the active document is taken, with Qty left at 0, which the qty token
                    // renders as empty.
                    if (active != null) Add(new PsFile { Path = active.GetPathName(), InMemoryModel = active });
                    break;

                case PsSource.ActiveWithComponents:
                case PsSource.TopLevel:
                {
                    if (active == null) break;
                    // The root gets quantity 1. For parts and drawings nothing else is collected.
                    Add(new PsFile { Path = active.GetPathName(), InMemoryModel = active, Qty = 1 });
                    if (active.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) break;

                    ctx.StepName = L.T("PS.Traversing");
                    ctx.SetCurrent(active.GetTitle());
                    // BOM-excluded components are kept in the tree. Toolbox inclusion follows the
                    // request.
                    var root = SwTree.Build(active, new SwTreeOptions
                    {
                        IncludeToolbox = !req.SkipToolbox,
                        IncludeExcludedFromBom = true
                    });
                    bool topOnly = req.Source == PsSource.TopLevel;
                    // TopLevel takes only direct children of the root; the other source walks
                    // every descendant.
                    var nodes = topOnly ? root.Children.AsEnumerable() : root.Descendants();
                    var qtyByFile = SwTree.QuantitiesByFile(root);

                    foreach (var n in nodes)
                    {
                        var model = n.Model();
                        string key = SwDocs.Key(n.Path);
                        (double q, Dictionary<string, double> perCfg, SwNode any) qv;
                        Add(new PsFile
                        {
                            Path = n.Path,
                            InMemoryModel = model,
                            LevelNo = n.LevelNo,
                            Qty = qtyByFile.TryGetValue(key, out qv) ? qv.q : n.TotalQty,
                            IsVirtual = n.IsVirtual
                        });
                    }
                    break;
                }

                case PsSource.Selected:
                {
                    if (active == null) break;
                    ISelectionMgr sel = active.SelectionManager as ISelectionMgr;
                    // With no selection manager the count is 0, so the loop is skipped and the
                    // fallback below takes the active document.
                    int n = sel != null ? sel.GetSelectedObjectCount2(-1) : 0;
                    for (int i = 1; i <= n; i++)
                    {
                        // Selection indexes start at 1. Selected items that resolve to no
                        // component, such as faces of the active part, are skipped.
                        IComponent2 comp = sel.GetSelectedObjectsComponent4(i, -1) as IComponent2;
                        if (comp == null) continue;
                        Add(new PsFile { Path = comp.GetPathName(),
                                         InMemoryModel = comp.GetModelDoc2() as IModelDoc2,
                                         IsVirtual = comp.IsVirtual });
                    }
                    if (n == 0 && active != null)
                        Add(new PsFile { Path = active.GetPathName(), InMemoryModel = active });
                    break;
                }

                case PsSource.Folder:
                    if (!string.IsNullOrEmpty(req.Folder))
                    {
                        ctx.StepName = L.T("PS.Scanning");
                        // Without drawings, .sldprt is passed a second time, so no drawing
                        // extension enters the scan; duplicates are also removed by Add.
                        foreach (string f in SwDocs.FilesInFolder(req.Folder, req.Recursive,
                            ".sldprt", ".sldasm", req.IncludeDrawings ? ".slddrw" : ".sldprt"))
                            Add(new PsFile { Path = f });
                    }
                    break;

                case PsSource.Files:
                    foreach (string f in req.Files) Add(new PsFile { Path = f });
                    break;

                case PsSource.OpenDocs:
                    for (IModelDoc2 d = app.GetFirstDocument() as IModelDoc2; d != null; d = d.GetNext() as IModelDoc2)
                    {
                        string p = d.GetPathName();
                        // Documents without a saved path and hidden documents, such as those
                        // loaded only as assembly references, are left out.
                        if (!string.IsNullOrEmpty(p) && d.Visible)
                            Add(new PsFile { Path = p, InMemoryModel = d });
                    }
                    break;
            }

            if (req.SkipToolbox)
                result.RemoveAll(f => f.InMemoryModel != null && SwDocs.IsToolbox(f.InMemoryModel));
            return result;
        }

        // ---- Yazma -------------------------------------------------------

        public static void Apply(IList<PsChange> changes, IDictionary<string, PsFile> files,
                                 PsProfile profile, JobContext ctx)
        {
            // One group per path, case-insensitive, so progress counts files rather than
            // individual changes.
            var byFile = changes.GroupBy(c => c.Path, StringComparer.OrdinalIgnoreCase).ToList();
            ctx.Total = byFile.Count;
            ctx.StepName = L.T("PS.Applying");
            // Assemblies that must be saved for virtual components. The set saves each one only
            // once, after all files.
            var touched = new HashSet<IModelDoc2>();

            foreach (var group in byFile)
            {
                ctx.Check();
                string path = group.Key;
                ctx.SetCurrent(System.IO.Path.GetFileName(path));
                PsFile f;
                // f may stay null when the caller has no PsFile for the path. The file is then
                // treated as non-virtual with no in-memory model.
                files.TryGetValue(path, out f);

                try
                {
                    // 1) Check-out: salt-okunur PDM dosyası
                    bool checkedOut = false;
                    // Read-only is detected either from the file attribute or from the open
                    // model's state.
                    if (SwDocs.IsFileReadOnly(path) || (f != null && f.InMemoryModel != null && SwDocs.IsReadOnly(f.InMemoryModel)))
                    {
                        if (profile.PdmAutoCheckOut && PdmFiles.IsInVault(path))
                        {
                            string e; 
                            // A failed check-out records an error and skips the whole file without
                            // attempting any change.
                            if (!PdmFiles.CheckOut(path, out e)) { ctx.Error(path, L.F("PS.CheckOutFailed", e)); ctx.Step(null); continue; }
                            checkedOut = true;
                            // Reloads the open model so it picks up write access after the
                            // check-out.
                            if (f != null && f.InMemoryModel != null) TryReloadWritable(f.InMemoryModel);
                        }
                        else if (f == null || !f.IsVirtual)
                        {
                            // Read-only files outside the vault are skipped, except virtual
                            // components, which are saved through their assembly instead.
                            ctx.Skip(path, L.T("Sw.ReadOnly")); ctx.Step(null); continue;
                        }
                    }

                    // 2) Aç (açık dokümansa onu kullanmaya çalış)
                    IPropDocument doc;
                    // Model lookup order: the PsFile's in-memory model, then any document open
                    // under that path, then a fresh open from disk.
                    IModelDoc2 open = f != null ? f.InMemoryModel : null;
                    if (open == null) open = SwDocs.App.GetOpenDocumentByName(path) as IModelDoc2;
                    if (open != null)
                    {
                        doc = new NonDisposingDoc(new SwPropDocument(open));
                    }
                    else if (f != null && f.LoadedWithDm && profile.UseDocumentManager && !string.IsNullOrWhiteSpace(profile.DmLicenseKey))
                    {
                        doc = new DmPropDocument(path, profile.DmLicenseKey, false);
                    }
                    else
                    {
                        doc = new SwPropDocument(path, false);
                    }

                    using (doc)
                    {
                        int done = 0, failed = 0;
                        foreach (var c in group)
                        {
                            bool ok = c.Kind == PsChangeKind.Delete
                                ? doc.Delete(c.Scope, c.Property)
                                : doc.Set(c.Scope, c.Property, c.Value, c.Type);
                            // Each change is tried on its own. A failure is warned and counted but
                            // does not stop the remaining changes.
                            if (ok) done++; else { failed++; ctx.Warn(path, L.F("PS.PropFailed", c.Property, c.Scope.Key)); }
                        }

                        if (f != null && f.IsVirtual)
                        {
                            // montaj içindeki parça kendi kendine kaydedilemez:
                            // parçayı etkin yap, çağıran montajı kaydedecek
                            IModelDoc2 act = SwDocs.App.ActiveDoc as IModelDoc2;
                            // The active document is assumed to be the assembly that contains the
                            // virtual part. It is saved after the loop.
                            if (act != null) touched.Add(act);
                            ctx.Ok(path, L.F("PS.Written", done));
                        }
                        else if (doc.Save(out string err))
                        {
                            // The failure count is appended only when some changes failed, for
                            // example "5 written · 1 failed" when one of six failed.
                            ctx.Ok(path, L.F("PS.Written", done) + (failed > 0 ? " · " + L.F("PS.FailedCount", failed) : ""));
                        }
                        else ctx.Error(path, L.F("Sw.SaveFailed", err));
                    }

                    // 3) PDM check-in
                    if (checkedOut && profile.PdmCheckInAfter)
                    {
                        string e;
                        if (!PdmFiles.CheckIn(path, profile.PdmCheckInComment, out e))
                            ctx.Warn(path, L.F("PS.CheckInFailed", e));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(path, ex); }
                ctx.Step(null);
            }

            foreach (IModelDoc2 top in touched)
            {
                string err;
                if (SwDocs.Save(top, out err)) ctx.Ok(top.GetPathName(), L.T("Sw.Saved"));
                else ctx.Error(top.GetPathName(), err);
            }
        }

        private static void TryReloadWritable(IModelDoc2 model)
        {
            // Reload errors are swallowed. Writing then proceeds and any remaining read-only state
            // shows up as a save failure.
            try { model.ReloadOrReplace(false, model.GetPathName(), true); } catch { }
        }

        // ---- Şablon çözümleyici -----------------------------------------

        /// <summary>Standart + dosya + özellik token'ları.</summary>
        public static Func<string, string, string> Resolver(PsFile file, PropScope scope,
                                                            Func<string, string> propValue, int seq)
        {
            // Token names are matched case-insensitively. Unknown tokens, and prop without an
            // argument, return null. For "C:\Work\Shaft.SLDPRT", filename gives "Shaft", ext gives
            // "SLDPRT" and folder gives "Work". Qty 0 renders as empty, and seq 7 with argument
            // "000" gives "007".
            return (name, arg) =>
            {
                switch (name.ToLowerInvariant())
                {
                    case "filename":    return System.IO.Path.GetFileNameWithoutExtension(file.Path);
                    case "filenameext": return System.IO.Path.GetFileName(file.Path);
                    case "ext":         return System.IO.Path.GetExtension(file.Path).TrimStart('.').ToUpperInvariant();
                    case "folder":      return System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(file.Path));
                    case "path":        return file.Path;
                    case "config":      return scope.Kind == PropScopeKind.Config ? scope.Name : "";
                    case "scope":       return scope.Kind == PropScopeKind.File ? "" : scope.Name;
                    case "levelno":     return file.LevelNo;
                    case "qty":         return file.Qty > 0 ? file.Qty.ToString(L.Culture) : "";
                    case "seq":         return string.IsNullOrEmpty(arg) ? seq.ToString() : seq.ToString(arg);
                    case "prop":        return arg == null ? null : propValue(arg);
                }
                return null;
            };
        }

        public static string Render(string template, PsFile file, PropScope scope,
                                    Func<string, string> propValue, int seq = 1)
        {
            // seq defaults to 1, so a template rendered once gets {Seq} as "1".
            return TokenTemplate.Render(template, Resolver(file, scope, propValue, seq));
        }

        /// <summary>Açık dokümanı saran; caller'ın belgesini KAPATMAZ.</summary>
        private sealed class NonDisposingDoc : IPropDocument
        {
            /// <summary>
            /// Forwards every member, including Save, to the wrapped document. Only Dispose is
            /// withheld.
            /// </summary>
            private readonly IPropDocument _inner;
            public NonDisposingDoc(IPropDocument inner) { _inner = inner; }
            public string Path { get { return _inner.Path; } }
            public bool IsReadOnly { get { return _inner.IsReadOnly; } }
            public System.Collections.Generic.List<PropScope> Scopes(bool c, bool k) { return _inner.Scopes(c, k); }
            public System.Collections.Generic.List<PropValue> Read(PropScope s) { return _inner.Read(s); }
            public bool Set(PropScope s, string n, string v, int? t = null) { return _inner.Set(s, n, v, t); }
            public bool Delete(PropScope s, string n) { return _inner.Delete(s, n); }
            public bool Save(out string e) { return _inner.Save(out e); }
            public void Dispose() { /* açık doküman caller'a aittir */ }
        }
    }
}
