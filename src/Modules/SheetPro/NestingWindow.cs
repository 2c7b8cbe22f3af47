/*
 * Collects flat-pattern DXF parts into an editable queue, lets the user edit stock sheets and
 * packing parameters, runs the nesting engine and shows every resulting sheet in a list with a
 * preview. Parts arrive through LoadFolder or AddDxf, which both hand manifest entries to
 * AddEntries to fill _rows. RunNest writes row and sheet-grid edits back into the parts and _s,
 * then stores the engine result in _groups. ShowResult and Export both read _groups, which stays
 * null until a run and is reset by Clear. SaveDefaults persists only the nesting fields into
 * freshly loaded settings, so _s itself is never saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>
    /// Nesting / cutting layout — pack flat patterns onto stock sheets.
    /// A DXF folder and the settings can be handed over on construction; results are exported to a folder.
    /// </summary>
    internal sealed class NestingWindow : SofaWindow
    {
        /// <summary>
        /// Working settings for this window; the parameter form writes into it and RunNest replaces
        /// its Sheets list.
        /// </summary>
        private readonly SpSettings _s;
        /// <summary>
        /// One row per distinct DXF path; each row keeps the loaded part in Part, which RunNest
        /// updates from the row's edited values.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<NestRow> _rows = new System.Collections.ObjectModel.ObservableCollection<NestRow>();
        /// <summary>
        /// Grid source for stock sheets; holds copies, so edits and new rows do not touch _s.Sheets
        /// until RunNest or SaveDefaults.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SpSheet> _sheets;
        private readonly SpForm _params = new SpForm { LabelWidth = 170 };
        private readonly ListBox _list = new ListBox { BorderThickness = new Thickness(0) };
        private readonly NestPreview _preview = new NestPreview();
        private readonly TextBlock _status = new TextBlock();
        /// <summary>
        /// Result of the last run: null before any run and after Clear.
        /// </summary>
        private List<NestGroup> _groups;
        /// <summary>
        /// Last folder loaded, used as the start of the folder picker and as the base for the
        /// default export folder.
        /// </summary>
        private string _lastFolder;

        /// <summary>
        /// Loads settings from storage and starts with an empty parts queue.
        /// </summary>
        public NestingWindow() : this(null, null) { }

        public NestingWindow(SpSettings settings, string folder)
        {
            _s = SpSettings.Ensure(settings ?? SpSettings.Load());
            Title = L.T("SP.Nest.Title") + " — SheetPro";
            Width = 1280; Height = 800; MinWidth = 960; MinHeight = 560;
            ResizeMode = ResizeMode.CanResizeWithGrip; ShowInTaskbar = true;

            // Each sheet is copied field by field, so editing the grid cannot alter the settings'
            // own sheet objects.
            _sheets = new System.Collections.ObjectModel.ObservableCollection<SpSheet>(
                _s.Sheets.Select(x => new SpSheet { Name = x.Name, Width = x.Width, Height = x.Height, Available = x.Available, Material = x.Material, Thickness = x.Thickness }));

            // ---- Left: parts queue
            var partsGrid = new DataGrid
            {
                ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = false, BorderThickness = new Thickness(0),
                Columns =
                {
                    new DataGridCheckBoxColumn { Header = "", Binding = new System.Windows.Data.Binding("Include") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 30 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Part"), Binding = new System.Windows.Data.Binding("Name"), IsReadOnly = true, Width = 150 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Material"), Binding = new System.Windows.Data.Binding("Material"), Width = 100 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Thickness"), Binding = new System.Windows.Data.Binding("Thickness"), Width = 60 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Qty"), Binding = new System.Windows.Data.Binding("Qty"), Width = 50 },
                    new DataGridTextColumn { Header = L.T("SP.Col.FlatL"), Binding = new System.Windows.Data.Binding("Width") { StringFormat = "0.#" }, IsReadOnly = true, Width = 60 },
                    new DataGridTextColumn { Header = L.T("SP.Col.FlatW"), Binding = new System.Windows.Data.Binding("Height") { StringFormat = "0.#" }, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) }
                }
            };

            // ---- Left: stock sheets
            var sheetGrid = new DataGrid
            {
                ItemsSource = _sheets, AutoGenerateColumns = false, CanUserAddRows = true, BorderThickness = new Thickness(0),
                Columns =
                {
                    new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new System.Windows.Data.Binding("Name"), Width = 100 },
                    new DataGridTextColumn { Header = L.T("SP.Col.SheetW"), Binding = new System.Windows.Data.Binding("Width"), Width = 70 },
                    new DataGridTextColumn { Header = L.T("SP.Col.SheetH"), Binding = new System.Windows.Data.Binding("Height"), Width = 70 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Available"), Binding = new System.Windows.Data.Binding("Available"), Width = 60 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Material"), Binding = new System.Windows.Data.Binding("Material"), Width = 80 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Thickness"), Binding = new System.Windows.Data.Binding("Thickness"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) }
                }
            };

            // ---- Parameters
            _params.Number(L.T("SP.Opt.Spacing"), () => _s.NestSpacing, v => _s.NestSpacing = Math.Max(0, v), 110, "mm");
            // Spacing and margin are clamped at zero, so entering -2 stores 0.
            _params.Number(L.T("SP.Opt.Margin"), () => _s.NestMargin, v => _s.NestMargin = Math.Max(0, v), 110, "mm");
            // RunNest and SaveDefaults call _params.Commit() before they read these values.
            _params.Check(L.T("SP.Nest.Rotate"), () => _s.NestRotate, v => _s.NestRotate = v);
            _params.Check(L.T("SP.Nest.Labels"), () => _s.NestLabels, v => _s.NestLabels = v);
            _params.Note(L.T("SP.Nest.RectNote"));

            var leftTabs = new TabControl { Margin = new Thickness(12, 8, 6, 8) };
            leftTabs.Items.Add(new TabItem { Header = L.T("SP.Nest.Parts"), Content = partsGrid });
            var sheetPanel = new DockPanel();
            var paramBorder = new Border { Child = _params.Panel, Padding = new Thickness(6, 0, 6, 0) };
            DockPanel.SetDock(paramBorder, Dock.Top);
            sheetPanel.Children.Add(paramBorder);
            // Added last, so the DockPanel gives the sheet grid all space below the docked
            // parameters.
            sheetPanel.Children.Add(sheetGrid);
            leftTabs.Items.Add(new TabItem { Header = L.T("SP.Nest.Sheets"), Content = sheetPanel });

            // ---- Right: preview + sheet list
            _list.SelectionChanged += (s, e) => { _preview.Entry = _list.SelectedItem as NestSheetEntry; };
            var rightGrid = new Grid { Margin = new Thickness(6, 8, 12, 8) };
            // The sheet list keeps a fixed 300 px; the preview takes the remaining width.
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var listBorder = new Border { BorderBrush = (Brush)SofaWindow.Theme["Border"], BorderThickness = new Thickness(1), Child = _list, Margin = new Thickness(0, 0, 6, 0) };
            var previewBorder = new Border { BorderBrush = (Brush)SofaWindow.Theme["Border"], BorderThickness = new Thickness(1), Child = _preview, Background = Brushes.White };
            Grid.SetColumn(listBorder, 0); Grid.SetColumn(previewBorder, 1);
            rightGrid.Children.Add(listBorder); rightGrid.Children.Add(previewBorder);

            var split = new Grid();
            // The left tabs keep a fixed 520 px and the result area takes the rest.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(520) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(leftTabs, 0); Grid.SetColumn(rightGrid, 1);
            split.Children.Add(leftTabs); split.Children.Add(rightGrid);

            var toolbar = SpUi.Toolbar(
                SpUi.Primary(L.T("SP.Nest.Run"), RunNest),
                SpUi.Plain(L.T("SP.Nest.Export"), Export));
            // Clear drops rows and results; ShowResult then empties the list and preview because
            // _groups is null.
            var header = SpUi.HeaderBar(L.T("SP.Nest.Title"), L.T("SP.Nest.Sub"),
                SpUi.Plain(L.T("SP.Nest.LoadFolder"), () => LoadFolder(null)),
                SpUi.Plain(L.T("SP.Nest.AddDxf"), AddDxf),
                SpUi.Plain(L.T("SP.Opt.Clear"), () => { _rows.Clear(); _groups = null; ShowResult(); }),
                SpUi.Plain(L.T("SP.Opt.SaveDefaults"), SaveDefaults));
            var statusBar = SpUi.StatusBar(_status);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            root.Children.Add(header);
            root.Children.Add(toolbar);
            root.Children.Add(statusBar);
            // Added last so the split fills the space between the header, toolbar and status bar.
            root.Children.Add(split);
            Content = root;

            _status.Text = L.T("SP.Nest.Hint");

            // A handed-over folder is loaded only once the window has loaded, queued through the
            // dispatcher; a missing or empty path leaves the hint in the status bar.
            if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() => Msg.Guard(() => LoadFolder(folder))));
        }

        // -------------------- Actions

        private void LoadFolder(string folder)
        {
            // A null argument means ask the user, starting at the last folder or the settings'
            // flat output folder; cancelling returns null and ends here.
            folder = folder ?? FormDialog.PickFolder(_lastFolder ?? _s.FlatOutputFolder);
            if (folder == null) return;
            _lastFolder = folder;
            var manifest = SpManifest.Load(folder);
            List<SpManifestEntry> entries;
            // With a manifest, only its entries whose file exists and ends in .dxf are used,
            // keeping manifest quantities; without one, every .dxf in the folder and its
            // subfolders is taken with quantity 1.
            if (manifest != null)
                entries = manifest.Entries.Where(e => System.IO.File.Exists(e.File) && e.File.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)).ToList();
            else
                entries = System.IO.Directory.EnumerateFiles(folder, "*.dxf", System.IO.SearchOption.AllDirectories)
                    .Select(f => new SpManifestEntry { File = f, Qty = 1 }).ToList();
            // The flag adds a no-manifest note to the status text.
            AddEntries(entries, manifest == null);
        }

        private void AddDxf()
        {
            // A cancelled picker returns null; chosen files are handled like a folder without a
            // manifest.
            var files = FormDialog.PickOpenMany("DXF|*.dxf");
            if (files == null) return;
            var entries = files.Select(f => new SpManifestEntry { File = f, Qty = 1 }).ToList();
            AddEntries(entries, true);
        }

        private void AddEntries(List<SpManifestEntry> entries, bool noManifest)
        {
            var warnings = new List<string>();
            // Load problems are gathered into warnings rather than stopping the load.
            var parts = NestOutput.LoadParts(entries, warnings);
            foreach (var p in parts)
            {
                // Paths are compared case-insensitively, so loading the same folder twice adds no
                // rows, although the status count still includes the skipped parts.
                if (_rows.Any(r => string.Equals(r.Path, p.Path, StringComparison.OrdinalIgnoreCase))) continue;
                // Quantity is at least 1, and Width holds the longer side: a part of 80 × 200
                // shows L 200 and W 80.
                _rows.Add(new NestRow
                {
                    Name = p.Name, Path = p.Path, Material = p.Material, Thickness = p.Thickness,
                    Qty = Math.Max(1, p.Qty), Width = Math.Max(p.Width, p.Height), Height = Math.Min(p.Width, p.Height), Part = p
                });
            }
            _status.Text = L.F("SP.Nest.Loaded", parts.Count, warnings.Count) + (noManifest ? "  ·  " + L.T("SP.Nest.NoManifest") : "");
            // Only the first 20 warnings are shown.
            if (warnings.Count > 0) Msg.Warn(string.Join("\n", warnings.Take(20)));
        }

        private void SaveDefaults()
        {
            _params.Commit();
            // Settings are reloaded from storage and only the nesting fields are copied in, so
            // other stored values stay as they were.
            var c = SpSettings.Load();
            c.NestSpacing = _s.NestSpacing;
            c.NestMargin = _s.NestMargin;
            c.NestRotate = _s.NestRotate;
            c.NestLabels = _s.NestLabels;
            // Sheets that are null or have a non-positive dimension, such as a fresh blank grid
            // row, are dropped.
            c.Sheets = _sheets.Where(x => x != null && x.Width > 0 && x.Height > 0).ToList();
            c.Save();
            Msg.Info(L.T("Common.SavedOk"));
        }

        private void RunNest()
        {
            _params.Commit();
            // The same filter as SaveDefaults; the engine's sheet lookup through _s then sees the
            // grid edits.
            _s.Sheets = _sheets.Where(x => x != null && x.Width > 0 && x.Height > 0).ToList();
            // Only checked rows with positive quantity and a loaded part take part; edited
            // material, thickness and quantity are written into the part, with a null material
            // becoming "".
            var parts = _rows.Where(r => r.Include && r.Qty > 0 && r.Part != null).Select(r => {
                r.Part.Material = r.Material ?? ""; r.Part.Thickness = r.Thickness; r.Part.Qty = r.Qty; return r.Part;
            }).ToList();
            if (parts.Count == 0) { Msg.Info(L.T("SP.Nest.NoParts")); return; }
            if (_s.Sheets.Count == 0) { Msg.Info(L.T("SP.Nest.NoSheets")); return; }

            // The wait cursor is restored in finally; if Run throws, _groups keeps its previous
            // value and ShowResult is not reached.
            var prev = Cursor; Cursor = Cursors.Wait;
            try
            {
                // For each material and thickness the engine asks for matching stock sheets
                // through this callback.
                _groups = NestEngine.Run(parts,
                    (mat, thk) => _s.SheetsFor(mat, thk).ToList(),
                    _s.PackOptions());
            }
            finally { Cursor = prev; }
            ShowResult();
        }

        private void ShowResult()
        {
            // Clearing first keeps repeated runs from stacking entries.
            _list.Items.Clear();
            _preview.Entry = null;
            if (_groups == null) return;
            foreach (var g in _groups)
            {
                // Numbering restarts at 1 in each group, so entries read as sheet 1 to n of their
                // group.
                int idx = 0;
                foreach (var sh in g.Result.Sheets)
                    _list.Items.Add(new NestSheetEntry { Group = g, Sheet = sh, Index = ++idx });
            }
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;

            // Utilisation sums over all groups: 1.5 m² used on 2 m² of sheet gives 75.0; zero
            // sheet area reports 0 instead of dividing.
            int n = _groups.Sum(g => g.Result.Sheets.Count);
            int unplaced = _groups.Sum(g => g.Result.Unplaced.Count);
            double area = _groups.Sum(g => g.Result.SheetArea), used = _groups.Sum(g => g.Result.UsedArea);
            _status.Text = L.F("SP.Nest.Result", _groups.Count, n, SpNum.Format(area > 0 ? used / area * 100 : 0, 1, "."), unplaced);
            if (unplaced > 0)
                Msg.Warn(L.F("SP.Nest.UnplacedWarn", unplaced,
                    string.Join(", ", _groups.SelectMany(g => g.Result.Unplaced.Select(x => x.Item1.Id)).Distinct().Take(15))));
        }

        private void Export()
        {
            // Export needs a finished run with at least one group.
            if (_groups == null || _groups.Count == 0) { Msg.Info(L.T("SP.Opt.RunFirst")); return; }
            // The picker starts in a localized subfolder of the last loaded folder, or with no
            // start folder when nothing was loaded.
            var folder = FormDialog.PickFolder(_lastFolder != null ? System.IO.Path.Combine(_lastFolder, L.T("SP.Nest.Folder")) : null);
            if (folder == null) return;
            string summary;
            var files = NestOutput.Export(_groups, folder, _s, L.T("SP.Nest.Title"), out summary);
            // The status reports how many files were written and where.
            _status.Text = L.F("SP.Nest.Exported", files.Count, folder);
            if (Msg.Confirm(L.T("SP.OpenFolder"))) SpUi.OpenFolder(folder);
        }
    }
}
