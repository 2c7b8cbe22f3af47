/*
 * Loads one grid row per sheet-metal target of the active SolidWorks document and lets the user
 * change thickness, bend radius, bend-allowance type, K-factor, allowance value and material,
 * either cell by cell or in bulk. Load scans the active document with SpScan.FromModel and fills
 * _rows through SheetVars.Load inside a JobRunner job. Fill and Revert act on Selected rows, and
 * Apply checks the changed rows before passing them to SheetVars.Apply. Each row's Changed flag is
 * the shared state: it colors the row, guards Load against discarding edits, and feeds the status
 * count that UpdateStatus rebuilds after every operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Host;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>
    /// Okno „Zmienne blach": masowe odczytanie i zmiana grubości, promienia gięcia,
    /// naddatku gięcia i materiału na blachach aktywnego dokumentu.
    /// </summary>
    internal sealed class SheetVarsWindow : SofaWindow
    {
        private readonly ISldWorks _app;
        private readonly SpSettings _s;
        private readonly DataGrid _grid;
        /// <summary>
        /// This is the grid's ItemsSource, so any Clear or Add on it refreshes the status bar
        /// through the CollectionChanged handler hooked below.
        /// </summary>
        private readonly ObservableCollection<SvRow> _rows = new ObservableCollection<SvRow>();
        private readonly TextBlock _status = new TextBlock();

        public SheetVarsWindow(ISldWorks app, SpSettings settings)
        {
            _app = app;
            // A null argument falls back to SpSettings.Load(). This one _s instance is then used
            // for scanning, loading, the material database hint and applying.
            _s = settings ?? SpSettings.Load();
            Title = L.T("SP.Vars.Title") + " — SheetPro";
            Width = 1180; Height = 680;
            MinWidth = 820; MinHeight = 420;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = true;

            _grid = new DataGrid
            {
                ItemsSource = _rows,
                AutoGenerateColumns = false,
                CanUserAddRows = false, CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                BorderThickness = new Thickness(0),
                FrozenColumnCount = 3            // File/Config/Feature stałe przy poziomym suwaku
            };
            // Zmienione wiersze — wyróżnione kolorem (DataTrigger na Changed)
            var rowStyle = new Style(typeof(DataGridRow));
            // While a row's Changed is true, its background takes the theme's "Changed" brush.
            // Once Changed is false again (for example after Revert), the trigger stops applying
            // and the row returns to its normal look.
            rowStyle.Triggers.Add(new DataTrigger
            {
                Binding = new Binding("Changed"), Value = true,
                Setters = { new Setter(Control.BackgroundProperty, Theme["Changed"]) }
            });
            _grid.RowStyle = rowStyle;
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.File"), Binding = new Binding("File"), IsReadOnly = true, Width = 200 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("SP.Col.Config"), Binding = new Binding("Config"), IsReadOnly = true, Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("SP.Col.Feature"), Binding = new Binding("Feature"), IsReadOnly = true, Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("SP.Col.Thickness") + " (mm)", Binding = new Binding("Thickness") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 110 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("SP.Col.Radius") + " (mm)", Binding = new Binding("Radius"), Width = 110 });
            // The combo stores the integer enum value in the row's BaType (SelectedValuePath
            // "Key") and shows the localized label (DisplayMemberPath "Value").
            _grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = L.T("SP.Col.BaType"), ItemsSource = BaTypes(), SelectedValuePath = "Key", DisplayMemberPath = "Value",
                SelectedValueBinding = new Binding("BaType"), Width = 150
            });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("SP.Col.K"), Binding = new Binding("KFactor"), Width = 80 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("SP.Col.BaValue") + " (mm)", Binding = new Binding("BaValue"), Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("SP.Col.Material"), Binding = new Binding("Material"), Width = 180 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Status"), Binding = new Binding("Status"), IsReadOnly = true, Width = new DataGridLength(1.0, DataGridLengthUnitType.Star) });
            _rows.CollectionChanged += (s, e) => UpdateStatus();

            var header = SpUi.HeaderBar(L.T("SP.Vars.Title"), L.T("SP.Vars.Sub"),
                SpUi.Plain(L.T("SP.Load"), () => Load()),
                SpUi.Plain(L.T("Common.Settings"), () =>
                {
                    // The settings dialog edits a freshly loaded SpSettings, not _s. Because _s is
                    // readonly and assigned once, saved changes do not reach this open window.
                    new SpSettingsWindow(SpSettings.Load()).ShowDialogOwned(IntPtr.Zero);
                }));
            var bar = SpUi.Toolbar(
                SpUi.Tool(L.T("SP.Vars.SetThickness"), () => Fill("Thickness"), null),
                SpUi.Tool(L.T("SP.Vars.SetRadius"), () => Fill("Radius"), null),
                SpUi.Tool(L.T("SP.Vars.SetK"), () => Fill("K"), null),
                SpUi.Tool(L.T("SP.Vars.SetMaterial"), () => Fill("Material"), null),
                SpUi.Tool(L.T("SP.Vars.Revert"), () => { foreach (var r in Selected()) r.Revert(); UpdateStatus(); }, null),
                SpUi.Primary(L.T("SP.Apply"), Apply));
            var dock = new DockPanel();
            DockPanel.SetDock(header, Dock.Top); DockPanel.SetDock(bar, Dock.Top);
            var statusBar = SpUi.StatusBar(_status);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            dock.Children.Add(header); dock.Children.Add(bar); dock.Children.Add(statusBar);
            dock.Children.Add(_grid);
            Content = dock;

            // Po edycji komórki odświeżany jest pasek statusu
            _grid.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(UpdateStatus));
            Loaded += (s, e) =>
            {
                UpdateStatus();
                // Gdy jest aktywny dokument — wczytanie po opróżnieniu kolejki okna
                if (_app?.ActiveDoc != null)
                    Dispatcher.BeginInvoke(new Action(() => Msg.Guard(Load)));
            };
        }

        /// <summary>
        /// The order of this array is the order shown in the combo. Each key is the enum cast to
        /// int, and each label comes from the localization key returned by SwSheet.BaTypeKey.
        /// </summary>
        private static List<KeyValuePair<int, string>> BaTypes() =>
            new[]
            {
                swBendAllowanceTypes_e.swBendAllowanceKFactor,
                swBendAllowanceTypes_e.swBendAllowanceDirect,
                swBendAllowanceTypes_e.swBendAllowanceDeduction,
                swBendAllowanceTypes_e.swBendAllowanceBendTable,
                swBendAllowanceTypes_e.swBendAllowanceBendCalculationTable,
                swBendAllowanceTypes_e.swBendAllowanceGaugeTable
            }.Select(t => new KeyValuePair<int, string>((int)t, L.T(SwSheet.BaTypeKey((int)t)))).ToList();

        /// <summary>Zaznaczone wiersze; gdy brak zaznaczenia — wszystkie.</summary>
        private List<SvRow> Selected()
        {
            var sel = _grid.SelectedItems.OfType<SvRow>().ToList();
            // With no selection the whole list is returned, so the toolbar Fill and Revert actions
            // apply to every row.
            return sel.Count > 0 ? sel : _rows.ToList();
        }

        private void Load()
        {
            var doc = _app?.ActiveDoc as IModelDoc2;
            if (doc == null) { Msg.Info(L.T("Sw.NoActiveDoc")); return; }
            // If any row holds unapplied edits, the user must confirm before the reloaded rows
            // replace them.
            if (_rows.Any(r => r.Changed) && !Msg.Confirm(L.T("SP.Vars.DiscardChanges"))) return;
            List<SvRow> loaded = null;
            // The job's result is captured in loaded. If it stays null, the grid is simply cleared
            // and left empty.
            JobRunner.Run(L.T("SP.Vars.Title"), ctx =>
            {
                // The scan uses multiplier 1 and no tree, so each target is read once regardless
                // of any flow context.
                var targets = SpScan.FromModel(doc, _s, 1, false, null);
                loaded = SheetVars.Load(targets, _s, ctx);
            }, true, IntPtr.Zero);
            _rows.Clear();
            foreach (var r in loaded ?? new List<SvRow>()) _rows.Add(r);
            UpdateStatus();
        }

        /// <summary>Masowe ustawienie wartości na zaznaczonych — dialog zamiast InputBoxa.</summary>
        private void Fill(string what)
        {
            var sel = Selected();
            if (sel.Count == 0) return;
            // Besides setting K, this switches every selected row to the K-factor allowance type
            // so the value takes effect. The form defaults to 0.5, and 0.5 is also the fallback if
            // the number cannot be read.
            if (what == "K")
            {
                var r = FormDialog.Ask(L.T("SP.Vars.SetK"), L.F("SP.Vars.FillDesc", sel.Count), 480,
                    new FormField { Key = "v", Label = L.T("SP.Col.K"), Kind = FieldKind.Number, Value = "0.5", Required = true });
                if (r == null) return;
                double k = r.Number("v", 0.5);
                foreach (var row in sel) { row.BaType = (int)swBendAllowanceTypes_e.swBendAllowanceKFactor; row.KFactor = k; }
            }
            else if (what == "Material")
            {
                // The suggestions are the distinct, non-empty materials of all rows, not only the
                // selected ones, sorted by name.
                var r = FormDialog.Ask(L.T("SP.Vars.SetMaterial"), L.F("SP.Vars.FillDesc", sel.Count), 520,
                    new FormField
                    {
                        Key = "v", Label = L.T("SP.Col.Material"), Kind = FieldKind.EditCombo, Required = true,
                        Options = _rows.Select(r2 => r2.Material).Where(m => !string.IsNullOrEmpty(m)).Distinct().OrderBy(m => m).ToList()
                    },
                    new FormField { Kind = FieldKind.Info, Label = L.F("SP.Vars.MatDbInfo", _s.VarsMaterialDatabase) });
                if (r == null) return;
                foreach (var row in sel) row.Material = r["v"].Trim();
            }
            else
            {
                string label = what == "Thickness" ? L.T("SP.Col.Thickness") : L.T("SP.Col.Radius");
                var r = FormDialog.Ask(what == "Thickness" ? L.T("SP.Vars.SetThickness") : L.T("SP.Vars.SetRadius"),
                    L.F("SP.Vars.FillDesc", sel.Count), 480,
                    new FormField { Key = "v", Label = label + " (mm)", Kind = FieldKind.Number, Required = true });
                if (r == null) return;
                // Number falls back to 0, and the check below rejects anything not above zero. For
                // example, entering 0 or -1.5 shows a warning and leaves every row unchanged.
                double v = r.Number("v", 0);
                if (v <= 0) { Msg.Warn(L.F("Common.FieldNumber", label)); return; }
                foreach (var row in sel)
                    if (what == "Thickness") row.Thickness = v; else row.Radius = v;
            }
            UpdateStatus();
        }

        private void Apply()
        {
            // This commits a cell still being edited, so a value typed but not yet left is
            // included in the Changed filter below.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            var changed = _rows.Where(r => r.Changed).ToList();
            if (changed.Count == 0) { Msg.Info(L.T("SP.Vars.NoChanges")); return; }
            // A single invalid changed row blocks the whole apply. Thickness must be above 0 and
            // radius at least 0. K must lie in (0, 1] only when the type is K-factor, so K 1.2
            // blocks under K-factor but passes under Direct.
            if (changed.Any(r => r.Thickness <= 0 || r.Radius < 0 ||
                                  (r.BaType == (int)swBendAllowanceTypes_e.swBendAllowanceKFactor && (r.KFactor <= 0 || r.KFactor > 1))))
            { Msg.Warn(L.T("SP.Vars.Invalid")); return; }
            // The prompt shows the changed-row count and the number of distinct part paths,
            // compared case-insensitively. For example, 5 rows spread over 2 parts gives 5 and 2.
            if (!Msg.Confirm(L.F("SP.Vars.ConfirmApply", changed.Count, changed.Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count())))
                return;
            // Only rows marked Changed are handed over; unchanged rows are never sent to
            // SheetVars.Apply.
            JobRunner.Run(L.T("SP.Vars.Applying"), ctx => SheetVars.Apply(changed, _s, ctx), false, IntPtr.Zero);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            int ch = _rows.Count(r => r.Changed);
            // The status shows total rows, distinct file paths and changed rows. Paths differing
            // only in case, such as "A.SLDPRT" and "a.sldprt", count as one file.
            _status.Text = L.F("SP.Vars.Status", _rows.Count, _rows.Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count(), ch);
        }
    }
}
