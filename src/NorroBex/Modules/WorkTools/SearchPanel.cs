/*
 * A WPF panel that searches a saved index of SolidWorks files and acts on the chosen results. The
 * constructor builds the query box, type check boxes, property filter, results grid and action
 * buttons. The index is loaded from its JSON file only once, the first time the panel becomes
 * visible or a search or reindex runs. Reindex scans the configured folders inside a job, updates
 * and saves the index, then reruns the search if either box has text. ReloadSettings must run
 * after settings change so the grid columns and filter list match the new property list, because
 * result rows are built from that same list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>Part search over an indexed folder with property columns.</summary>
    internal sealed class SearchPanel : UserControl
    {
        /// <summary>
        /// Static and built from the shared index folder, so every panel instance reads and writes
        /// the same file.
        /// </summary>
        public static string IndexPath => Path.Combine(WtSettings.IndexFolder, "files.json");

        /// <summary>
        /// Called again by ReloadSettings; _s holds the snapshot currently in use.
        /// </summary>
        private readonly Func<WtSettings> _load;
        private WtSettings _s;
        /// <summary>
        /// Stays null until EnsureIndex runs; the visibility handler and EnsureIndex test this so
        /// the file is loaded once.
        /// </summary>
        private FileIndex _index;

        private readonly TextBox _query = new TextBox();
        private readonly ComboBox _prop = new ComboBox { MinWidth = 100, Margin = new Thickness(0, 0, 6, 0) };
        private readonly TextBox _propValue = new TextBox();
        private readonly CheckBox _prt, _asm, _drw;
        private readonly DataGrid _grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Extended, HeadersVisibility = DataGridHeadersVisibility.Column,
            Height = 320, Margin = new Thickness(0, 6, 0, 6), GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
        };
        private readonly TextBlock _status = WtUi.Muted("", true);

        public SearchPanel(Func<WtSettings> load)
        {
            _load = load;
            _s = load();

            var stack = new StackPanel { Margin = new Thickness(10) };

            var row = new DockPanel();
            var go = WtUi.Btn(L.T("Common.Search"), Search, primary: true);
            go.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(go, Dock.Right);
            row.Children.Add(go);
            row.Children.Add(_query);
            stack.Children.Add(row);
            stack.Children.Add(WtUi.Muted(L.T("WT.Search.Syntax"), true));

            var types = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            _prt = WtUi.Check(L.T("WT.Type.Part"), true);
            _asm = WtUi.Check(L.T("WT.Type.Assembly"), true);
            // Part and assembly start checked, while the drawings box starts from the saved
            // setting.
            _drw = WtUi.Check(L.T("WT.Type.Drawing"), _s.SearchIncludeDrawings);
            types.Children.Add(_prt); types.Children.Add(_asm); types.Children.Add(_drw);
            stack.Children.Add(types);

            var fil = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(_prop, Dock.Left);
            fil.Children.Add(_prop);
            fil.Children.Add(_propValue);
            stack.Children.Add(fil);

            stack.Children.Add(_grid);

            var btns = new WrapPanel();
            btns.Children.Add(WtUi.Btn(L.T("WT.Search.Open"), () => ForSelected(p => WtSw.OpenVisible(p), 10)));
            btns.Children.Add(WtUi.Btn(L.T("WT.Search.Insert"), Insert));
            btns.Children.Add(WtUi.Btn(L.T("WT.Info.OpenFolder"), () => ForSelected(WtSw.OpenFolder, 1)));
            btns.Children.Add(WtUi.Btn(L.T("WT.Info.CopyPath"), () => WtSw.CopyText(string.Join(Environment.NewLine, Selected().Select(r => r.Path)))));
            btns.Children.Add(WtUi.Btn(L.T("WT.Search.Reindex"), Reindex, tip: L.T("WT.Search.ReindexHint")));
            stack.Children.Add(btns);
            stack.Children.Add(_status);

            Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            _query.KeyDown += (s, e) => { if (e.Key == Key.Return) Msg.Guard(Search); };
            _propValue.KeyDown += (s, e) => { if (e.Key == Key.Return) Msg.Guard(Search); };
            // Opens only the single SelectedItem, unlike the Open button, which opens up to ten
            // selected rows.
            _grid.MouseDoubleClick += (s, e) =>
            {
                if (_grid.SelectedItem is SearchRow r) Msg.Guard(() => WtSw.OpenVisible(r.Path));
            };
            BuildColumns();
            // Loading is deferred until the panel is first shown, and is skipped once an index
            // exists.
            IsVisibleChanged += (s, e) => { if (IsVisible && _index == null) Msg.Guard(EnsureIndex); };
        }

        private void BuildColumns()
        {
            _grid.Columns.Clear();
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new System.Windows.Data.Binding("Name"), Width = 140 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Type"), Binding = new System.Windows.Data.Binding("Type"), Width = 40 });
            // Column i binds to V[i], so each SearchRow.V must follow the order of
            // SearchProperties, which Search keeps.
            for (int i = 0; i < _s.SearchProperties.Count; i++)
                _grid.Columns.Add(new DataGridTextColumn
                {
                    Header = _s.SearchProperties[i],
                    Binding = new System.Windows.Data.Binding("V[" + i + "]"),
                    Width = 110
                });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("WT.Info.Modified"), Binding = new System.Windows.Data.Binding("Modified"), Width = 110 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Folder"), Binding = new System.Windows.Data.Binding("Folder"), Width = 200 });

            // Entry 0 means any property; entry k maps to SearchProperties[k-1], and Search uses
            // the selected text as the property name.
            _prop.Items.Clear();
            _prop.Items.Add(L.T("WT.Search.AnyProp"));
            foreach (var p in _s.SearchProperties) _prop.Items.Add(p);
            _prop.SelectedIndex = 0;
        }

        public void ReloadSettings()
        {
            _s = _load();
            BuildColumns();
            UpdateStatus();
        }

        // ----------------------------------------------------------- index

        private void EnsureIndex()
        {
            if (_index != null) return;
            _index = FileIndex.Load(IndexPath);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Before the index is loaded there is nothing to report, so the existing text is kept.
            if (_index == null) return;
            if (_s.SearchFolders.Count == 0) _status.Text = L.T("WT.Search.NoFolders");
            else
                _status.Text = L.F("WT.Search.Status", _index.Count,
                    _index.Data.Updated == DateTime.MinValue ? "—" : WtUi.Date(_index.Data.Updated))
                    + (_s.HasDmKey ? "" : "  " + L.T("WT.Search.NamesOnly"));
        }

        /// <summary>
        /// Gathers the settings that shape index content: the folders plus an "#r" marker when
        /// subfolders are on, the property list only when a DM key exists, the drawings flag and
        /// config properties.
        /// </summary>
        private string Signature() => FileIndex.Signature(
            _s.SearchFolders.Concat(new[] { _s.SearchSubfolders ? "#r" : "" }),
            _s.HasDmKey ? _s.SearchProperties : new List<string>(),
            _s.SearchIncludeDrawings, _s.SearchConfigProperties);

        private void Reindex()
        {
            EnsureIndex();
            if (_s.SearchFolders.Count == 0) { Msg.Info(L.T("WT.Search.NoFolders")); return; }
            var exts = _s.SearchIncludeDrawings ? new[] { ".sldprt", ".sldasm", ".slddrw" } : new[] { ".sldprt", ".sldasm" };
            var props = _s.SearchProperties.ToList();
            // Stays null without a DM key or with an empty property list, so only file data is
            // indexed.
            Func<string, Dictionary<string, string>> read = null;
            if (_s.HasDmKey && props.Count > 0)
            {
                // Copied to locals so the delegate uses the values captured now, even if
                // ReloadSettings replaces _s during the job.
                var key = _s.DmLicenseKey;
                var cfg = _s.SearchConfigProperties;
                read = p => WtDm.ReadProps(p, key, props, cfg);
            }
            IndexStats stats = null;
            JobRunner.Run(L.T("WT.Search.Indexing"), ctx =>
            {
                ctx.StepName = L.T("WT.Info.Scanning");
                var files = FileStamp.Enumerate(_s.SearchFolders, _s.SearchSubfolders, exts).ToList();
                ctx.Total = files.Count;
                ctx.StepName = L.T("WT.Search.Reading");
                // The first callback calls ctx.Check and always returns false; the second reports
                // the current file name and advances progress once per file.
                stats = _index.Update(files, Signature(), read, () => { ctx.Check(); return false; },
                    (n, p) => { ctx.SetCurrent(Path.GetFileName(p)); ctx.Step(); });
                // Saved inside the job, right after Update returns, so the file holds the updated
                // entries.
                _index.Save(IndexPath);
                ctx.Info(L.F("WT.Search.Stats", _index.Count, stats));
            });
            UpdateStatus();
            // Refreshes the grid so results reflect the new index.
            if (!string.IsNullOrWhiteSpace(_query.Text) || !string.IsNullOrWhiteSpace(_propValue.Text)) Search();
        }

        // ----------------------------------------------------------- search

        private void Search()
        {
            EnsureIndex();
            // When the index is empty but folders exist, the user may build it now; Reindex may
            // itself run Search, and this call then continues with its own search.
            if (_index.Count == 0 && _s.SearchFolders.Count > 0 && Msg.Confirm(L.T("WT.Search.BuildNow")))
                Reindex();
            var types = new List<string>();
            if (_prt.IsChecked == true) types.Add("part");
            if (_asm.IsChecked == true) types.Add("asm");
            if (_drw.IsChecked == true) types.Add("drw");
            // All three boxes checked gives null (no type limit), none checked gives "none",
            // otherwise the checked names; for example, part and drawing give ["part", "drw"].
            var q = SearchQuery.Parse(_query.Text, types.Count == 3 ? null : (types.Count == 0 ? new[] { "none" } : types.ToArray()));
            // A chosen property becomes a property filter; otherwise the value text is quoted as
            // an extra term with its own quotes removed, so bolt plus M8 "x" becomes bolt "M8 x".
            if (_prop.SelectedIndex > 0) q.WithProperty((string)_prop.SelectedItem, _propValue.Text);
            else if (!string.IsNullOrWhiteSpace(_propValue.Text)) q = SearchQuery.Parse(_query.Text + " \"" + _propValue.Text.Replace("\"", "") + "\"",
                types.Count == 3 ? null : (types.Count == 0 ? new[] { "none" } : types.ToArray()));

            var hits = _index.Search(q, _s.SearchMaxResults);
            _grid.ItemsSource = hits.Select(e => new SearchRow
            {
                Entry = e, Path = e.P, Name = e.Name, Type = e.Ext.TrimStart('.').Replace("sld", "").ToUpperInvariant(),
                Folder = e.Folder, Modified = WtUi.Date(e.ModifiedLocal),
                V = _s.SearchProperties.Select(p => e.Prop(p)).ToArray()
            }).ToList();
            // The limit note appears when the hit count reaches SearchMaxResults, since more
            // matches may have been cut off.
            _status.Text = L.F("WT.Search.Found", hits.Count, _index.Count) + (hits.Count >= _s.SearchMaxResults ? "  " + L.F("WT.Search.Limited", _s.SearchMaxResults) : "");
        }

        private List<SearchRow> Selected() => _grid.SelectedItems.OfType<SearchRow>().ToList();

        /// <summary>
        /// Runs the action on at most max selected rows, in selection order, and sets a status hint
        /// when nothing is selected.
        /// </summary>
        private void ForSelected(Action<string> a, int max)
        {
            var rows = Selected();
            if (rows.Count == 0) { _status.Text = L.T("WT.Search.SelectFirst"); return; }
            foreach (var r in rows.Take(max)) a(r.Path);
        }

        private void Insert()
        {
            // The active document must be an assembly, because components are inserted into it.
            var model = (Sofa.Sw.SwDocs.App?.ActiveDoc) as IModelDoc2;
            if (!WtSw.IsAssembly(model)) { Msg.Warn(L.T("Sw.NeedAssembly")); return; }
            // Drawing files are dropped, since only parts and assemblies can be inserted as
            // components.
            var files = Selected().Select(r => r.Path).Where(p => !Sofa.Sw.SwDocs.IsDrawing(p)).ToList();
            if (files.Count == 0) { _status.Text = L.T("WT.Search.SelectFirst"); return; }
            int n = 0;
            JobRunner.Run(L.T("WT.Cmd.InsertMany"), ctx =>
            {
                // The pitch setting is in millimetres and is passed in metres; 250 mm becomes
                // 0.25.
                n = WtSw.InsertComponents(model, files, _s.InsertColumns, _s.InsertPitchMm / 1000.0, ctx);
            });
            // n stays 0 if the job does not reach the insert call.
            _status.Text = L.F("WT.Ins.Done", n);
        }
    }
}
