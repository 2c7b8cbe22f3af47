/*
 * Hosts a window where the user edits pieces and stock bars, runs the one-dimensional cut
 * optimizer, browses the result by profile group and exports it. Piece rows and copies of the
 * settings' stock bars live in observable collections bound to editable grids. RunPlan filters
 * these into pieces and stocks, stores the valid stocks in the window's settings and calls
 * CutOptimizer.Optimize. ShowResult rebuilds the group list from the plan, and selecting a group
 * hands it to CutBarsView to draw. Kerf, trim and minimum remnant are edited through an SpForm and
 * reach the settings only on Commit, which RunPlan and SaveDefaults call first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>Editable piece row of the optimizer (profile group, label, length, quantity).</summary>
    public sealed class CutPieceRow
    {
        /// <summary>
        /// Non-null defaults make a row added through the grid start with empty texts and quantity
        /// 1. The grid's new-row line relies on the implicit parameterless constructor.
        /// </summary>
        public string Group { get; set; } = "";
        public string Label { get; set; } = "";
        public double Length { get; set; }
        public int Qty { get; set; } = 1;
        public string Info { get; set; } = "";
    }

    /// <summary>
    /// 1-D bar cutting plan: pieces (typed in or handed over from the cut list) are cut from the
    /// stock bars of the settings; the plan is drawn bar by bar and exported to Excel.
    /// </summary>
    internal sealed class CutOptimizerWindow : SofaWindow
    {
        /// <summary>
        /// The settings object this window edits; RunPlan and the parameter form write into it.
        /// </summary>
        private readonly SpSettings _s;
        private readonly ObservableCollection<CutPieceRow> _pieces = new ObservableCollection<CutPieceRow>();
        /// <summary>
        /// Holds copies of the settings' stocks, so grid edits reach _s.Stocks only when RunPlan or
        /// SaveDefaults runs.
        /// </summary>
        private readonly ObservableCollection<SpStock> _stocks;
        private readonly SpForm _params = new SpForm { LabelWidth = 170 };
        private readonly ListBox _groups = new ListBox { BorderThickness = new Thickness(0) };
        private readonly CutBarsView _view = new CutBarsView();
        private readonly TextBlock _status = new TextBlock();
        /// <summary>
        /// Null until a plan has run, and set back to null by Clear; Export and ShowResult check
        /// for that.
        /// </summary>
        private CutPlan _plan;

        public CutOptimizerWindow(SpSettings settings) : this(settings, null) { }

        public CutOptimizerWindow(SpSettings settings, List<CutPiece> pieces)
        {
            // Falls back to the loaded settings when none are passed, and passes either through
            // SpSettings.Ensure.
            _s = SpSettings.Ensure(settings ?? SpSettings.Load());
            Title = L.T("SP.Opt.Title") + " — SheetPro";
            Width = 1240; Height = 780; MinWidth = 900; MinHeight = 520;
            ResizeMode = ResizeMode.CanResizeWithGrip; ShowInTaskbar = true;

            // Null pieces give an empty piece list.
            foreach (var p in pieces ?? new List<CutPiece>())
                _pieces.Add(new CutPieceRow { Group = p.Group, Label = p.Label, Length = p.Length, Qty = p.Qty, Info = p.Info });
            // Each stock is copied field by field, so the originals in _s.Stocks are not edited.
            _stocks = new ObservableCollection<SpStock>(_s.Stocks.Select(x => new SpStock { Name = x.Name, Length = x.Length, Available = x.Available, Cost = x.Cost, Group = x.Group }));

            // ---- Left: pieces + stock bars
            var pieceGrid = new DataGrid
            {
                ItemsSource = _pieces, AutoGenerateColumns = false, CanUserAddRows = true, BorderThickness = new Thickness(0),
                Columns =
                {
                    new DataGridTextColumn { Header = L.T("SP.Col.Profile"), Binding = new System.Windows.Data.Binding("Group"), Width = 140 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Label"), Binding = new System.Windows.Data.Binding("Label"), Width = 120 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Length"), Binding = new System.Windows.Data.Binding("Length"), Width = 80 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Qty"), Binding = new System.Windows.Data.Binding("Qty"), Width = 50 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Info"), Binding = new System.Windows.Data.Binding("Info"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) }
                }
            };
            var stockGrid = new DataGrid
            {
                ItemsSource = _stocks, AutoGenerateColumns = false, CanUserAddRows = true, BorderThickness = new Thickness(0),
                Columns =
                {
                    new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new System.Windows.Data.Binding("Name"), Width = 100 },
                    new DataGridTextColumn { Header = L.T("SP.Col.StockLength"), Binding = new System.Windows.Data.Binding("Length"), Width = 90 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Available"), Binding = new System.Windows.Data.Binding("Available"), Width = 70 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Cost"), Binding = new System.Windows.Data.Binding("Cost"), Width = 70 },
                    new DataGridTextColumn { Header = L.T("SP.Col.Profile"), Binding = new System.Windows.Data.Binding("Group"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) }
                }
            };
            // Negative kerf, trim or remnant entries are clamped to 0 when the form commits.
            _params.Number(L.T("SP.Opt.Kerf"), () => _s.Kerf, v => _s.Kerf = Math.Max(0, v), 110, "mm");
            _params.Number(L.T("SP.Opt.Trim"), () => _s.Trim, v => _s.Trim = Math.Max(0, v), 110, L.T("SP.Opt.TrimHint"));
            _params.Number(L.T("SP.Opt.MinRemnant"), () => _s.MinRemnant, v => _s.MinRemnant = Math.Max(0, v), 110, L.T("SP.Opt.MinRemnantHint"));
            _params.Note(L.T("SP.Opt.StocksHint"));

            var leftTabs = new TabControl { Margin = new Thickness(12, 8, 6, 8) };
            leftTabs.Items.Add(new TabItem { Header = L.T("SP.Opt.Pieces"), Content = pieceGrid });
            var stockPanel = new DockPanel();
            var paramBorder = new Border { Child = _params.Panel, Padding = new Thickness(6, 0, 6, 0) };
            DockPanel.SetDock(paramBorder, Dock.Top);
            stockPanel.Children.Add(paramBorder);
            stockPanel.Children.Add(stockGrid);
            leftTabs.Items.Add(new TabItem { Header = L.T("SP.Opt.Stocks"), Content = stockPanel });

            // ---- Right: profile groups + bars
            _groups.SelectionChanged += (s, e) => { _view.Group = (_groups.SelectedItem as ListBoxItem)?.Tag as CutGroupResult; };
            // The group list is 240 wide, and the bar drawing takes the remaining width.
            var rightGrid = new Grid { Margin = new Thickness(6, 8, 12, 8) };
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var listBorder = new Border { BorderBrush = (Brush)Theme["Border"], BorderThickness = new Thickness(1), Child = _groups, Margin = new Thickness(0, 0, 6, 0) };
            var viewBorder = new Border { BorderBrush = (Brush)Theme["Border"], BorderThickness = new Thickness(1), Background = Brushes.White,
                Child = new ScrollViewer { Content = _view, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            Grid.SetColumn(listBorder, 0); Grid.SetColumn(viewBorder, 1);
            rightGrid.Children.Add(listBorder); rightGrid.Children.Add(viewBorder);

            var split = new Grid();
            // The left editing area is fixed at 520 wide, and the results take the rest of the
            // window.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(520) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(leftTabs, 0); Grid.SetColumn(rightGrid, 1);
            split.Children.Add(leftTabs); split.Children.Add(rightGrid);

            var toolbar = SpUi.Toolbar(
                SpUi.Primary(L.T("SP.Opt.Run"), RunPlan),
                SpUi.Plain(L.T("SP.Opt.Export"), Export));
            // Clear empties the pieces and the plan, and ShowResult then resets the list, the view
            // and the status hint.
            var header = SpUi.HeaderBar(L.T("SP.Opt.Title"), L.T("SP.Opt.Sub"),
                SpUi.Plain(L.T("SP.Opt.Clear"), () => { _pieces.Clear(); _plan = null; ShowResult(); }),
                SpUi.Plain(L.T("SP.Opt.SaveDefaults"), SaveDefaults));
            var statusBar = SpUi.StatusBar(_status);

            // Top-docked children stack in the order added, so the header sits above the toolbar.
            // The split is added last and fills the remaining space.
            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            root.Children.Add(header);
            root.Children.Add(toolbar);
            root.Children.Add(statusBar);
            root.Children.Add(split);
            Content = root;

            _status.Text = L.T("SP.Opt.Hint");
            // When pieces are handed in, the plan runs by itself once the window has loaded.
            // BeginInvoke defers the run until the loading work has finished.
            if (_pieces.Count > 0) Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() => Msg.Guard(RunPlan)));
        }

        // -------------------- Actions

        private void RunPlan()
        {
            // Commit first so that values typed into the parameter form are used in this run.
            _params.Commit();
            // Stocks with no positive length are dropped. _s.Stocks then holds the same objects as
            // the grid, not copies.
            _s.Stocks = _stocks.Where(x => x != null && x.Length > 0).ToList();
            // Rows with non-positive length or quantity are ignored, and null texts become empty
            // strings.
            var pieces = _pieces.Where(r => r != null && r.Length > 0 && r.Qty > 0)
                .Select(r => new CutPiece { Group = r.Group ?? "", Label = r.Label ?? "", Length = r.Length, Qty = r.Qty, Info = r.Info ?? "" }).ToList();
            // Either message leaves the previous plan and its display unchanged.
            if (pieces.Count == 0) { Msg.Info(L.T("SP.Opt.NoPieces")); return; }
            if (_s.Stocks.Count == 0) { Msg.Info(L.T("SP.Opt.NoStocks")); return; }
            // The stock list and options are derived from _s, which now holds the committed
            // values.
            _plan = CutOptimizer.Optimize(pieces, _s.CutStocks(), _s.CutOptions());
            ShowResult();
        }

        private void ShowResult()
        {
            // The list is emptied and the view's group cleared first, so no bars from an earlier
            // plan stay on screen.
            _groups.Items.Clear();
            _view.Group = null;
            _view.Options = _plan?.Options;
            if (_plan == null) { _status.Text = L.T("SP.Opt.Hint"); return; }
            // Each list entry carries its group result in Tag, which the SelectionChanged handler
            // passes to the view. The label shows "-" for an empty group name and the waste with 1
            // decimal.
            foreach (var g in _plan.Groups)
                _groups.Items.Add(new ListBoxItem
                {
                    Tag = g,
                    Content = (string.IsNullOrEmpty(g.Group) ? "-" : g.Group) + "  ·  " + g.Bars.Count + " " + L.T("SP.Col.Bars") + "  ·  " + SpNum.Format(g.WastePercent, 1) + "%"
                });
            // Selecting the first group raises SelectionChanged, which draws its bars.
            if (_groups.Items.Count > 0) _groups.SelectedIndex = 0;
            // Total stock length is divided by 1000 before formatting with 2 decimals.
            _status.Text = L.F("SP.Opt.Total", _plan.BarCount, SpNum.Format(_plan.StockLength / 1000d, 2),
                SpNum.Format(_plan.WastePercent, 2), _plan.UnplacedCount, SpNum.Format(_plan.Cost, 2));
            // The warning lists each unplaced piece as label plus length (1 decimal), with
            // duplicates removed and at most 20 entries.
            if (_plan.UnplacedCount > 0)
                Msg.Warn(L.F("SP.Opt.UnplacedList", _plan.UnplacedCount, string.Join(", ", _plan.Groups.SelectMany(g => g.Unplaced)
                    .Select(i => (string.IsNullOrEmpty(i.Piece?.Label) ? "" : i.Piece.Label + " ") + SpNum.Format(i.Length, 1)).Distinct().Take(20))));
        }

        private void Export()
        {
            // Export works only on a plan that has already been run.
            if (_plan == null) { Msg.Info(L.T("SP.Opt.RunFirst")); return; }
            var path = FormDialog.PickSave(L.T("SP.Opt.PlanFile") + ".xlsx", L.T("Common.ExcelFilter") + "|*.xlsx");
            if (path == null) return;
            CutPlanReport.Write(_plan, path, L.T("SP.Opt.Title"));
            _status.Text = L.F("SP.ReportWritten", path);
            // The report is opened only if the user confirms.
            if (Msg.Confirm(L.T("SP.OpenReport"))) SpUi.OpenFile(path);
        }

        /// <summary>
        /// Loads fresh settings from storage and copies over only kerf, trim, minimum remnant and
        /// the valid stocks, so other stored values are not overwritten by this window's copy; _s
        /// itself is not saved.
        /// </summary>
        private void SaveDefaults()
        {
            _params.Commit();
            var c = SpSettings.Load();
            c.Kerf = _s.Kerf;
            c.Trim = _s.Trim;
            c.MinRemnant = _s.MinRemnant;
            c.Stocks = _stocks.Where(x => x != null && x.Length > 0).ToList();
            c.Save();
            Msg.Info(L.T("Common.SavedOk"));
        }
    }
}
