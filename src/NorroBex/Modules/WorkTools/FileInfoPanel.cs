/*
 * Task pane view that shows facts about the selected component or active document and lists the
 * assemblies and drawings that use it. Refresh rebuilds everything from the current selection and
 * reloads settings. It stores the path, its drawing and the settings in fields that the buttons
 * and WhereUsed read afterwards. The dirty flag defers reading until the panel is visible.
 * WhereUsed updates a reference index on disk inside a job, saves it, and fills the list with
 * parent hits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolidWorks.Interop.sldworks;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>Seçili bileşenin ya da etkin belgenin dosya bilgisi ve kullanıldığı yerler.</summary>
    internal sealed class FileInfoPanel : UserControl
    {
        /// <summary>
        /// The reference index is kept in a file so that later scans can update it instead of
        /// starting over.
        /// </summary>
        public static string RefIndexPath => Path.Combine(WtSettings.IndexFolder, "refs.json");

        private readonly Func<WtSettings> _load;
        private WtSettings _s;
        private string _path;
        private string _drawing;
        /// <summary>
        /// Starts true so that the first time the panel becomes visible it reads the document.
        /// </summary>
        private bool _dirty = true;

        private readonly TextBlock _title = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        private readonly WtUi.KeyValues _kv = new WtUi.KeyValues();
        private readonly Button _openDrawing;
        private readonly ListBox _used = new ListBox { Height = 180, Margin = new Thickness(0, 4, 0, 4) };
        private readonly TextBlock _status = WtUi.Muted("", true);

        public FileInfoPanel(Func<WtSettings> load)
        {
            _load = load;
            var stack = new StackPanel { Margin = new Thickness(10) };
            stack.Children.Add(_title);
            stack.Children.Add(_kv.Grid);

            var btns = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            btns.Children.Add(WtUi.Btn(L.T("Common.Refresh"), Refresh, tool: true));
            btns.Children.Add(WtUi.Btn(L.T("WT.Info.OpenFolder"), () => WtSw.OpenFolder(_path), tool: true));
            btns.Children.Add(WtUi.Btn(L.T("WT.Info.CopyPath"), () => WtSw.CopyText(_path), tool: true));
            _openDrawing = WtUi.Btn(L.T("WT.Info.OpenDrawing"), () => WtSw.OpenVisible(_drawing), tool: true);
            btns.Children.Add(_openDrawing);
            stack.Children.Add(btns);

            stack.Children.Add(WtUi.Header(L.T("WT.Info.WhereUsed")));
            stack.Children.Add(WtUi.Btn(L.T("WT.Info.FindParents"), WhereUsed, primary: true));
            stack.Children.Add(_used);
            stack.Children.Add(_status);
            Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // Each list entry holds its full path in Tag, and double-clicking opens that path.
            _used.MouseDoubleClick += (s, e) =>
            {
                if ((_used.SelectedItem as ListBoxItem)?.Tag is string p) Msg.Guard(() => WtSw.OpenVisible(p));
            };
            IsVisibleChanged += (s, e) => { if (IsVisible && _dirty) Msg.Guard(Refresh); };
        }

        // Etkin belge ya da ayarlar değişti: görünürse hemen, değilse ilk gösterimde yeniden oku.
        public void MarkDirty()
        {
            _dirty = true;
            if (IsVisible) Msg.Guard(Refresh);
        }

        private void Refresh()
        {
            // The flag is cleared first, so a refresh that fails is not retried every time the
            // panel is shown.
            _dirty = false;
            _s = _load();
            _kv.Clear();
            _used.Items.Clear();
            _status.Text = "";
            var model = SwDocs.App?.ActiveDoc as IModelDoc2;
            _path = model != null ? WtSw.SelectedOrActivePaths(model).FirstOrDefault() : null;
            _drawing = null;
            _openDrawing.IsEnabled = false;
            if (string.IsNullOrEmpty(_path))
            {
                // Without a path, the title shows the document title or a no-document message, and
                // the drawing button stays disabled.
                _title.Text = model == null ? L.T("Sw.NoActiveDoc") : model.GetTitle();
                return;
            }

            _title.Text = Path.GetFileName(_path);
            _kv.Add(L.T("Common.Type"), SwDocs.IsAssembly(_path) ? L.T("WT.Type.Assembly") : SwDocs.IsDrawing(_path) ? L.T("WT.Type.Drawing") : L.T("WT.Type.Part"));
            _kv.Add(L.T("Common.Folder"), Path.GetDirectoryName(_path));
            if (File.Exists(_path))
            {
                var fi = new FileInfo(_path);
                _kv.Add(L.T("WT.Info.Size"), WtUi.Size(fi.Length));
                _kv.Add(L.T("WT.Info.Modified"), WtUi.Date(fi.LastWriteTime));
            }
            // The configuration row appears only when the shown file is the active document itself
            // and not a drawing, because the configuration is read from that model.
            if (string.Equals(_path, model.GetPathName(), StringComparison.OrdinalIgnoreCase) && !WtSw.IsDrawing(model))
                _kv.Add(L.T("WT.Info.Config"), SwDocs.ActiveConfigurationName(model));
            if (!SwDocs.IsDrawing(_path))
            {
                // Only models look for a drawing. It is searched for in the where-used folders,
                // and its path is attached to the row.
                _drawing = WtSw.FindDrawing(_path, _s.WhereUsedFolders);
                _kv.Add(L.T("WT.Type.Drawing"), _drawing != null ? Path.GetFileName(_drawing) : "—", _drawing);
                _openDrawing.IsEnabled = _drawing != null;
            }
            if (_s.FileInfoShowPdm)
                _kv.Add("PDM", CloneEngine.InVault(_path) ? L.T("WT.Info.InVault") : L.T("WT.Info.NotInVault"));
            // Document Manager rows are added only when a key is set. Empty values are skipped,
            // and a failure goes to the status line while keeping the rows added before it.
            if (_s.HasDmKey)
            {
                try
                {
                    foreach (var kv in WtDm.Summary(_path, _s.DmLicenseKey))
                        if (!string.IsNullOrEmpty(kv.Value)) _kv.Add(kv.Key, kv.Value);
                }
                catch (Exception ex) { _status.Text = ex.Message; }
            }
        }

        // Kullanıldığı yerler: klasörlerdeki montaj/çizimlerin referansları (Document Manager) dizinlenir.
        private void WhereUsed()
        {
            // Refreshes first when stale, so _path and _s match the current document and settings.
            // Each following check stops with a message in the status line.
            if (_dirty || _s == null) Refresh();
            if (string.IsNullOrEmpty(_path)) { _status.Text = L.T("Sw.NoActiveDoc"); return; }
            if (_s.WhereUsedFolders.Count == 0) { _status.Text = L.T("WT.Info.NoFolders"); return; }
            if (!_s.HasDmKey) { _status.Text = L.T("WT.Info.NeedDm"); return; }

            var s = _s;
            var target = _path;
            List<WhereUsedHit> hits = null;
            JobRunner.Run(L.T("WT.Info.WhereUsed"), ctx =>
            {
                ctx.StepName = L.T("WT.Info.Scanning");
                // Only assemblies and drawings are scanned, since they are the candidate parents.
                var files = FileStamp.Enumerate(s.WhereUsedFolders, s.WhereUsedSubfolders, ".sldasm", ".slddrw").ToList();
                ctx.Total = files.Count;
                var index = WhereUsedIndex.Load(RefIndexPath);
                // The signature joins the folder list with a #r marker when subfolders are
                // included, so a change to either shows up. References are read per file with the
                // Document Manager key, and each file advances the progress.
                var stats = index.Update(files, FileIndex.Signature(s.WhereUsedFolders.Concat(new[] { s.WhereUsedSubfolders ? "#r" : "" }), null, true, false),
                    p => WtDm.ExternalReferences(p, s.DmLicenseKey), () => { ctx.Check(); return false; },
                    (n, p) => { ctx.SetCurrent(Path.GetFileName(p)); ctx.Step(); });
                index.Save(RefIndexPath);
                ctx.Info(stats.ToString());
                hits = index.Parents(target, s.WhereUsedMatchByName, true);
            }, true);
            // hits stays null when the job ends before the index lookup, and the list is then left
            // empty.
            if (hits == null) return;

            // Each level below the first indents by three spaces, so a level-3 hit gets six; hits
            // matched only by name carry a label.
            foreach (var h in hits)
                _used.Items.Add(new ListBoxItem
                {
                    Content = new string(' ', (h.Level - 1) * 3) + Path.GetFileName(h.Path) + (h.ByNameOnly ? "  (" + L.T("WT.Info.ByName") + ")" : ""),
                    Tag = h.Path, ToolTip = h.Path
                });
            _status.Text = hits.Count == 0 ? L.T("WT.Info.NoParents") : L.F("WT.Info.Parents", hits.Count);
        }
    }
}
