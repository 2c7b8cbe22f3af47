/*
 * Runs checks and automatic property fills around each save of the SolidWorks models it watches,
 * and can export the active drawing sheet to PDF after the save. Attach wraps a document in a
 * Hook, which is kept only when its Subscribe succeeds; a document's destroy callback removes its
 * own hook, and Dispose unsubscribes them all. Before a save, the hook reloads DcSettings, applies
 * fill rules and runs the on-save rules. Depending on SaveMode it then cancels the save, asks the
 * user, or stores the issues; after the save it exports the PDF and shows any stored issues. The
 * shared _busy flag makes save callbacks fired during this work return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.DesignCheck
{
    /// <summary>"Gelişmiş Kaydet": izlenen her modelde Kaydet öncesi/sonrası kancaları.
    /// Belge kapanınca kanca kendini listeden çıkarır; Dispose tüm kancaları söker.</summary>
    internal sealed partial class DcSaveWatcher : IDisposable
    {
        /// <summary>
        /// Application factory, invoked at each use inside the save callbacks rather than captured
        /// once.
        /// </summary>
        private readonly Func<ISldWorks> _app;
        private readonly List<Hook> _hooks = new List<Hook>();
        /// <summary>
        /// True while a pre-save pass or a PDF export runs; pre- and post-save callbacks that see
        /// it return 0 at once, so nested save events, such as those from the PDF SaveAs, do
        /// nothing.
        /// </summary>
        private bool _busy;

        public DcSaveWatcher(Func<ISldWorks> app) { _app = app; }

        public int Count { get { return _hooks.Count; } }

        public void Attach(IModelDoc2 doc)
        {
            if (doc == null) return;
            // Duplicates are detected by object reference, so attaching the same document instance
            // twice keeps a single hook.
            if (_hooks.Any(h => ReferenceEquals(h.Doc, doc))) return;
            var h = new Hook(this, doc);
            // A hook whose subscription fails is dropped and never counted in Count.
            if (h.Subscribe()) _hooks.Add(h);
        }

        /// <summary>
        /// Called from a hook's own destroy callback, so a closed document unsubscribes and leaves
        /// the list.
        /// </summary>
        private void Remove(Hook h) { h.Unsubscribe(); _hooks.Remove(h); }

        public void Dispose()
        {
            // Iterates over a snapshot so the list may change during the loop; a failing
            // unsubscribe is swallowed so the remaining hooks are still released.
            foreach (var h in _hooks.ToList()) { try { h.Unsubscribe(); } catch { } }
            _hooks.Clear();
        }

        private static string Summary(List<DcIssue> issues)
        {
            // At most 12 issue lines, each marked as an error or a warning; with 15 issues this
            // yields 12 lines plus a final "… +3".
            var lines = issues.Take(12).Select(i => (i.IsError ? "✖ " : "⚠ ") + i.Rule + ": " + i.Message).ToList();
            if (issues.Count > 12) lines.Add("… +" + (issues.Count - 12));
            return string.Join("\n", lines);
        }

        /// <summary>Kaydet-ayarındaki dolum kuralları: özellik zaten doluysa dokunmaz —
        /// Always modunda şablon farklıysa yazar.</summary>
        public static void ApplyFills(IModelDoc2 doc, DcSettings s)
        {
            // The document kind string selects which of the fill's Part/Assembly/Drawing flags
            // applies.
            var kind = DcEngine.KindOf(doc);
            string cfg = SwDocs.ActiveConfigurationName(doc);
            foreach (var f in s.SaveFills.Where(f => f.Enabled && !string.IsNullOrWhiteSpace(f.Name)))
            {
                if (kind == "Part" && !f.Part) continue;
                if (kind == "Assembly" && !f.Assembly) continue;
                if (kind == "Drawing" && !f.Drawing) continue;
                try
                {
                    // File scope is used for drawings, for any fill not set to "Config", and when
                    // there is no active configuration name; only otherwise is the
                    // configuration-specific manager used.
                    var scope = kind == "Drawing" || f.Scope != "Config" || cfg.Length == 0 ? PropScope.FileScope : PropScope.Config(cfg);
                    var pm = SwProps.Manager(doc, scope);
                    var cur = SwProps.Get(pm, f.Name);
                    // Outside "Always" mode, a property whose resolved value (or raw value, if
                    // there is no resolved one) is non-blank is left alone; a missing or blank
                    // property gets filled.
                    if (f.Mode != "Always" && cur != null && !string.IsNullOrWhiteSpace(cur.Resolved ?? cur.Raw)) continue;
                    string val = Render(f.Template, doc, cfg);
                    // Writes only when the raw text differs, so an unchanged value is not set
                    // again; with a missing property, cur counts as "" and any non-empty rendering
                    // is written.
                    if ((cur == null ? "" : cur.Raw) != val) SwProps.Set(pm, f.Name, val, null);
                }
                catch (Exception ex) { Log.Warn("Özellik doldurulamadı: " + f.Name + ": " + ex.Message); }
            }
        }

        public static string Render(string template, IModelDoc2 doc, string cfg)
        {
            // An unsaved document has no path, so the path-based tokens work on an empty string.
            string path = doc.GetPathName() ?? "";
            return Sofa.Core.Text.TokenTemplate.Render(template ?? "", (n, a) =>
            {
                // Token names match case-insensitively, so {FileName} and {filename} behave the
                // same; unknown names yield null.
                switch (n.ToLowerInvariant())
                {
                    case "filename": return Path.GetFileNameWithoutExtension(path);
                    case "folder": return Path.GetDirectoryName(path);
                    case "foldername": return Path.GetFileName(Path.GetDirectoryName(path) ?? "");
                    case "path": return path;
                    case "config": return cfg;
                    // {Prop} needs an argument naming the property; it is read from the
                    // configuration first and then from the file.
                    case "prop": return a == null ? null : BomCraft.BcBomEngine.ReadProp(doc, cfg, a, "ConfigThenFile");
                    default: return null;
                }
            });
        }

        /// <summary>PDF: IExportPdfData ile yalnız aktif sayfa,
        /// doc.Extension.SaveAs(path, 0, 1, pdfData, ...).</summary>
        public static string ExportPdf(ISldWorks app, IModelDoc2 doc, DcSettings s)
        {
            string path = doc.GetPathName();
            // Returns null for a document that has never been saved, since the PDF location is
            // derived from its path.
            if (string.IsNullOrEmpty(path)) return null;
            // Rendered with an empty configuration, so a {Config} token here produces an empty
            // string.
            string folder = Render(string.IsNullOrWhiteSpace(s.SavePdfFolder) ? "{Folder}" : s.SavePdfFolder, doc, "");
            string name = Sofa.Core.Text.TokenTemplate.SafeFileName(Render(string.IsNullOrWhiteSpace(s.SavePdfName) ? "{FileName}" : s.SavePdfName, doc, ""));
            if (string.IsNullOrWhiteSpace(folder)) folder = Path.GetDirectoryName(path);
            // A relative folder is resolved against the document's own directory: with the setting
            // "PDF" and the drawing in folder D, the file goes to D\PDF\name.pdf.
            if (!Path.IsPathRooted(folder)) folder = Path.Combine(Path.GetDirectoryName(path), folder);
            Directory.CreateDirectory(folder);
            string dest = Path.Combine(folder, name + ".pdf");
            object pdfData = null;
            try
            {
                // If export data cannot be obtained, pdfData stays null and SaveAs runs without
                // selecting a sheet.
                var ex = app?.GetExportFileData((int)swExportDataFileType_e.swExportPdfData) as IExportPdfData;
                if (ex != null) { ex.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportCurrentSheet, null); pdfData = ex; }   // yalnız aktif sayfa
            }
            catch { }
            int errs = 0, warns = 0;
            bool ok = doc.Extension.SaveAs(dest, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent, pdfData, ref errs, ref warns);
            // Treated as a failure when SaveAs returns false or reports any error code; in that
            // case the method logs and returns null instead of a path.
            if (!ok || errs != 0) { Log.Warn("PDF kaydedilemedi: " + dest + " (" + errs + ")"); return null; }
            Log.Info("PDF: " + dest);
            return dest;
        }

        private sealed partial class Hook
        {
            private readonly DcSaveWatcher _owner;
            public readonly IModelDoc2 Doc;
            private PartDoc _part;
            private AssemblyDoc _asm;
            private DrawingDoc _drw;
            private List<DcIssue> _pendingReport;   // PreSave'de toplananı PostSave'te göstermek için

            public Hook(DcSaveWatcher owner, IModelDoc2 doc) { _owner = owner; Doc = doc; }

            /// <summary>
            /// Returns 0 whether or not removal succeeds; exceptions are swallowed.
            /// </summary>
            private int OnDestroy(int destroyType) { try { _owner.Remove(this); } catch { } return 0; }

            /// <summary>0 = devam, 1 = kaydetmeyi iptal et.</summary>
            private int OnPreSave(string fileName)
            {
                // A nested pre-save during an ongoing pass or PDF export lets the save proceed
                // unchecked.
                if (_owner._busy) return 0;
                _owner._busy = true;
                try
                {
                    // Settings are reloaded on every save, so edits take effect without
                    // reattaching hooks.
                    var s = DcSettings.Load();
                    if (!s.SaveEnabled) return 0;
                    // Fills run before the mode check, so they apply even when SaveMode is "Off",
                    // as long as saving features are enabled.
                    DcSaveWatcher.ApplyFills(Doc, s);
                    if (s.SaveMode == "Off") return 0;
                    var rules = s.Rules.Where(r => r.OnSave).ToList();
                    if (rules.Count == 0) return 0;
                    string cfg = SwDocs.ActiveConfigurationName(Doc);
                    // Only rules flagged OnSave run; warnings are kept only when
                    // SaveIncludeWarnings is set.
                    var issues = DcEngine.CheckDoc(new DcDoc { Model = Doc, Path = Doc.GetPathName(), Kind = DcEngine.KindOf(Doc), Config = cfg, App = _owner._app() }, rules)
                        .Where(i => i.IsError || s.SaveIncludeWarnings).ToList();
                    if (issues.Count == 0) return 0;
                    int errs = issues.Count(i => i.IsError);
                    string summary = DcSaveWatcher.Summary(issues);
                    switch (s.SaveMode)
                    {
                        case "Block":
                            // Only errors block: with 2 errors the save is cancelled, while
                            // warnings alone fall through and are reported after the save.
                            if (errs > 0) { Msg.Warn(L.F("DC.Save.Blocked", errs) + "\n\n" + summary); return 1; }
                            break;
                        case "Ask":
                            // Confirming lets the save proceed (0); declining cancels it (1).
                            // Nothing is stored for a later report.
                            return Msg.Confirm(L.F("DC.Save.Ask", errs, issues.Count - errs) + "\n\n" + summary + "\n\n" + L.T("DC.Save.AskQuestion")) ? 0 : 1;
                        case "Report":   // "Sonuçları göster" (veya eski değerler)
                        default:
                            // Any unrecognised mode value is treated like "Report": the save
                            // continues and the issues are shown afterwards.
                            _pendingReport = issues;
                            return 0;
                    }
                    _pendingReport = issues;   // Block'ta hata yoksa uyarılar kayıttan sonra raporlanır
                    return 0;
                }
                catch (Exception ex) { Log.Error("Gelişmiş Kaydet (öncesi) hatası", ex); return 0; }
                finally { _owner._busy = false; }
            }

            private int OnPostSave(int saveType, string fileName)
            {
                // Skips the post-save that the PDF export itself triggers, along with any that
                // fires during a pre-save pass.
                if (_owner._busy) return 0;
                try
                {
                    // The stored report is taken and cleared before any early return, so it cannot
                    // be shown again on a later save.
                    var report = _pendingReport;
                    _pendingReport = null;
                    var s = DcSettings.Load();
                    if (!s.SaveEnabled) return 0;
                    // A PDF is exported only for drawings, and not when the save was a
                    // save-as-copy.
                    if (s.SavePdf && Doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING
                        && saveType != (int)swFileSaveTypes_e.swFileSaveAsCopy)
                    {
                        // Sets the guard so the callbacks fired by the PDF SaveAs do nothing; the
                        // finally block clears it even if the export throws.
                        _owner._busy = true;
                        try { DcSaveWatcher.ExportPdf(_owner._app(), Doc, s); } finally { _owner._busy = false; }
                    }
                    if (report != null && report.Count > 0)
                    {
                        var app = _owner._app();
                        // The results window is queued at background priority on the current
                        // dispatcher, so it opens after this callback has returned rather than
                        // inside it.
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                            (Action)(() => Msg.Guard(() => new DcResultsWindow(app, report, L.T("DC.Save.ReportTitle")).ShowDialogOwned(System.IntPtr.Zero))),
                            System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                catch (Exception ex) { Log.Error("Gelişmiş Kaydet (sonrası) hatası", ex); }
                // Always returns 0; errors here are only logged.
                return 0;
            }
        }
    }
}
