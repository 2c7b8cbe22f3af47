/*
 * Edits a set of automation flows, where each flow is an ordered list of steps that refer to
 * blocks in a catalog by Id. The window works on clones of the saved flows held in _flows. The
 * selected flow's steps are copied into a separate collection, _steps, which the grid binds to;
 * Sync writes that collection back to the flow, so every action that reads flows calls it first.
 * Nothing reaches disk until SaveAll merges the flows into freshly loaded settings. An
 * exported-JSON snapshot taken at load and save is compared on close to decide whether to ask
 * about unsaved changes.
 */
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using SolidWorks.Interop.sldworks;
using NorroBex.Host;
using NorroBex.Modules.BomCraft;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NorroBex.Modules.PackFlow {
    /// <summary>Блок-дизайнер автоматизации: слева палитра блоков, в центре шаги выбранного флоу (чекбокс = шаг
    /// включён), справа — настройки флоу и описание блока, снизу — кнопки.
    /// Импорт/экспорт — файл *.packflow.json.</summary>
    internal sealed class PfDesignerWindow : SofaWindow {
        /// <summary>
        /// Passed through to PfRunner when running; when it is null, closing skips the
        /// unsaved-changes check entirely.
        /// </summary>
        private readonly ISldWorks _app;
        /// <summary>
        /// Settings this window was opened with, replaced after SaveAll and after the settings
        /// dialog; only LastFlow is read here, to pick the initially selected flow.
        /// </summary>
        private PfSettings _s;
        /// <summary>
        /// Block catalog used for every Id lookup, the palette and the step titles; stays empty if
        /// building the catalog throws.
        /// </summary>
        private readonly List<IFlowBlock> _catalog;
        /// <summary>
        /// Working copies shown in the flow combo box; edits here stay separate from settings until
        /// SaveAll stores them.
        /// </summary>
        private readonly ObservableCollection<PfFlow> _flows;
        /// <summary>
        /// Steps of the selected flow, rebuilt on each flow switch; adding, removing or reordering
        /// here reaches the flow only through Sync.
        /// </summary>
        private ObservableCollection<PfStep> _steps;
        /// <summary>
        /// Exported JSON of all flows as of the last load or save, compared against a fresh
        /// Snapshot on close.
        /// </summary>
        private string _snapshot;

        private readonly ComboBox _flowBox;
        private readonly ListBox _blocks;
        private readonly DataGrid _stepsGrid;
        private readonly TextBlock _blockInfo;
        private readonly FrameworkElement _flowForm;
        /// <summary>
        /// Set while renaming so the refresh of the combo box does not rebuild the steps grid
        /// through ShowFlow.
        /// </summary>
        private bool _suspend;

        public PfDesignerWindow(ISldWorks app, PfSettings settings) {
            _app = app;
            // Null settings or a null flow list are replaced so the code below can enumerate flows
            // without checks.
            _s = settings ?? new PfSettings();
            if (_s.Flows == null) _s.Flows = new List<PfFlow>();
            try { _catalog = FlowBlockCatalog.All(); } catch { _catalog = new List<IFlowBlock>(); }
            Title = L.T("PF.Designer.Title") + " — SW+";
            Width = 1280; Height = 760; MinWidth = 980; MinHeight = 520;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = true;

            // Flows are cloned so that cancelling or closing without saving leaves the caller's
            // settings untouched.
            _flows = new ObservableCollection<PfFlow>(_s.Flows.Select(PfJson.Clone));
            if (_flows.Count == 0) _flows.Add(DefaultFlow());
            // Taken after the default flow may have been added, so an untouched default flow does
            // not count as an unsaved change.
            _snapshot = Snapshot();

            _flowBox = new ComboBox { Width = 240, ItemsSource = _flows, DisplayMemberPath = "Name" };
            _flowBox.SelectionChanged += (s, e) => { if (!_suspend) ShowFlow(); };
            var flowBar = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            flowBar.Children.Add(new TextBlock { Text = L.T("PF.Flow"), Style = UiKit.S("FieldLabel"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            flowBar.Children.Add(_flowBox);
            flowBar.Children.Add(UiKit.Gap(8));
            flowBar.Children.Add(UiKit.Tool(L.T("Common.New"), NewFlow));
            flowBar.Children.Add(UiKit.Tool(L.T("Common.Copy"), CopyFlow));
            flowBar.Children.Add(UiKit.Tool(L.T("BC.Rename"), RenameFlow));
            flowBar.Children.Add(UiKit.Tool(L.T("Common.Delete"), DeleteFlow));
            flowBar.Children.Add(UiKit.Gap(8));
            flowBar.Children.Add(UiKit.Tool(L.T("PF.Designer.ImportJson"), ImportJson));
            flowBar.Children.Add(UiKit.Tool(L.T("PF.Designer.ExportJson"), ExportJson));
            flowBar.Children.Add(UiKit.Gap(8));
            flowBar.Children.Add(UiKit.Tool(L.T("Common.Settings"), OpenSettings));

            var header = new StackPanel();
            header.Children.Add(UiKit.HeaderBand(L.T("PF.Designer.Title"), L.T("PF.Designer.Sub")));
            header.Children.Add(new Border {
                Background = UiKit.B("SurfaceMuted"), BorderBrush = UiKit.B("Border"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 8, 16, 8), Child = flowBar
            });

            _blocks = new ListBox { HorizontalContentAlignment = HorizontalAlignment.Stretch };
            foreach (var b in _catalog) _blocks.Items.Add(BlockItem(b));
            _blocks.SelectionChanged += (s, e) => {
                if (_blocks.SelectedItem is ListBoxItem it && it.Tag is IFlowBlock b) ShowBlockInfo(b);
            };
            _blocks.MouseDoubleClick += (s, e) => Msg.Guard(AddSelectedBlock);
            var addBtn = UiKit.Primary(L.T("PF.Designer.AddBlock"), AddSelectedBlock);
            addBtn.Margin = new Thickness(0, 6, 0, 0); addBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            var palette = new DockPanel { Width = 280, Margin = new Thickness(0, 0, 12, 0) };
            var palHead = UiKit.Section(L.T("PF.Designer.Blocks"));
            DockPanel.SetDock(palHead, Dock.Top);
            DockPanel.SetDock(addBtn, Dock.Bottom);                 // кнопка — НИЖЕ всего списка блоков
            palette.Children.Add(palHead);
            palette.Children.Add(addBtn);
            // Added last so the list fills the space left between the header and the bottom-docked
            // button.
            palette.Children.Add(_blocks);

            _stepsGrid = new DataGrid {
                AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
                CanUserSortColumns = false
            };
            // PropertyChanged makes a checkbox click update the step at once instead of waiting
            // for the row edit to commit.
            _stepsGrid.Columns.Add(new DataGridCheckBoxColumn {
                Header = L.T("Common.Enabled"), Binding = new Binding("Enabled") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 60
            });
            // Shows the block title instead of the raw Id; read-only, so the converter never has
            // to convert back.
            _stepsGrid.Columns.Add(new DataGridTextColumn { Header = L.T("PF.Designer.Block"), Binding = new Binding("BlockId") { Converter = new TitleConverter(_catalog) }, IsReadOnly = true, Width = 230 });
            _stepsGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PF.Designer.StopOnError"), Binding = new Binding("StopOnError") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 95 });
            _stepsGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PF.Designer.PauseBefore"), Binding = new Binding("PauseBefore") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 95 });
            _stepsGrid.Columns.Add(new DataGridTextColumn { Header = L.T("PF.Designer.Note"), Binding = new Binding("Note"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            // One-based row numbers in the row header, so the first step shows "1".
            _stepsGrid.LoadingRow += (s, e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString();
            _stepsGrid.SelectionChanged += (s, e) => {
                if (_stepsGrid.SelectedItem is PfStep st) { var b = Find(st.BlockId); if (b != null) ShowBlockInfo(b); }
            };
            _stepsGrid.MouseDoubleClick += (s, e) => {           // двойной клик по имени блока — его опции
                // Only the Block column is a read-only text column, so double-clicking the
                // editable Note column does not open the options.
                if (_stepsGrid.CurrentColumn is DataGridTextColumn tc && tc.IsReadOnly) Msg.Guard(EditStepOptions);
            };
            var stepBar = UiKit.Toolbar(UiKit.Tool(L.T("Common.Up"), () => MoveStep(-1)),
                UiKit.Tool(L.T("Common.Down"), () => MoveStep(1)),
                UiKit.Tool(L.T("Common.Remove"), RemoveStep),
                UiKit.Tool(L.T("PF.Designer.Options"), EditStepOptions),
                UiKit.Gap(10), UiKit.Tool(L.T("PF.Designer.RunStep"), RunSelectedStep, L.T("PF.Designer.RunStepHint")));
            var mid = new DockPanel();
            var stepsHead = UiKit.Section(L.T("PF.Designer.Steps"));
            DockPanel.SetDock(stepsHead, Dock.Top);
            DockPanel.SetDock(stepBar, Dock.Top);
            mid.Children.Add(stepsHead);
            mid.Children.Add(stepBar);
            mid.Children.Add(_stepsGrid);

            _flowForm = BuildFlowForm();
            _blockInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = UiKit.B("TextMuted"), Margin = new Thickness(0, 4, 0, 0) };
            var right = new StackPanel();
            right.Children.Add(_flowForm);
            right.Children.Add(UiKit.Section(L.T("PF.Designer.BlockInfo")));
            right.Children.Add(_blockInfo);
            var rightScroll = new ScrollViewer { Width = 330, Margin = new Thickness(12, 0, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = right };

            var body = new DockPanel { Margin = new Thickness(16, 12, 16, 0) };
            DockPanel.SetDock(palette, Dock.Left);
            DockPanel.SetDock(rightScroll, Dock.Right);
            body.Children.Add(palette);
            body.Children.Add(rightScroll);
            // Added last so the steps area takes whatever width the palette and right panel leave.
            body.Children.Add(mid);

            // With LastChildFill off, Save stays at the left; Close is docked right first, so Run
            // ends up just to its left.
            var footer = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var runBtn = UiKit.Primary(L.T("PF.Designer.RunFlow"), RunFlow);
            var save = UiKit.Plain(L.T("Common.Save"), SaveAll);
            var closeBtn = new Button { Content = L.T("Common.Close"), Margin = new Thickness(8, 0, 0, 0) };
            closeBtn.Click += (s, e) => Close();
            DockPanel.SetDock(closeBtn, Dock.Right);
            DockPanel.SetDock(runBtn, Dock.Right);
            footer.Children.Add(save);
            footer.Children.Add(closeBtn);
            footer.Children.Add(runBtn);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(header);
            root.Children.Add(footer);
            root.Children.Add(body);
            Content = root;
            // Case-insensitive match on the saved LastFlow, else the first flow. Setting the
            // selection fires ShowFlow, which creates _steps; until this point _steps is null. The
            // closing handler is attached only after setup.
            _flowBox.SelectedItem = _flows.FirstOrDefault(f => string.Equals(f.Name, _s.LastFlow, StringComparison.OrdinalIgnoreCase)) ?? _flows.FirstOrDefault();
            Closing += OnClosingWindow;
        }

        private PfFlow Current => _flowBox.SelectedItem as PfFlow;
        /// <summary>
        /// Returns null for an Id that is not in the catalog, for example a step imported from a
        /// file with blocks this build does not know.
        /// </summary>
        private IFlowBlock Find(string id) => _catalog.FirstOrDefault(b => b.Id == id);

        /// <summary>
        /// Locked blocks are still listed, at half opacity and with their lock reason before the
        /// Id; Tag carries the block so selection handlers can get it back.
        /// </summary>
        private ListBoxItem BlockItem(IFlowBlock b) {
            bool unlocked = PfRunner.IsUnlocked(b);
            var sp = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
            sp.Children.Add(new TextBlock { Text = L.T(b.TitleKey), FontWeight = FontWeights.SemiBold });
            sp.Children.Add(new TextBlock { Text = (unlocked ? "" : "🔒 " + PfRunner.LockReason(b) + " · ") + b.Id, FontSize = 11, Foreground = UiKit.B("TextSubtle"), TextWrapping = TextWrapping.Wrap });
            return new ListBoxItem { Content = sp, Tag = b, Opacity = unlocked ? 1 : 0.5, ToolTip = L.T(b.DescriptionKey) };
        }

        private void ShowBlockInfo(IFlowBlock b) {
            string lines = L.T(b.TitleKey) + "\n" + L.T(b.DescriptionKey) + "\n\n" + b.Id;
            if (!PfRunner.IsUnlocked(b)) lines += "\n\n🔒 " + PfRunner.LockReason(b);
            _blockInfo.Text = lines;
        }

        /// <summary>
        /// A locked block can still be added once the user confirms. The new step goes right after
        /// the selected step or at the end: with the step at index 2 selected it is inserted at 3,
        /// and with no selection it is appended. Sync pushes the change to the flow before the new
        /// step is selected.
        /// </summary>
        private void AddSelectedBlock() {
            if (Current == null || !(_blocks.SelectedItem is ListBoxItem it) || !(it.Tag is IFlowBlock b)) return;
            if (!PfRunner.IsUnlocked(b)
                && !Msg.Confirm(PfRunner.LockReason(b) + "\n\n" + L.T("PF.Designer.AddLockedQuestion"))) return;
            var step = new PfStep { BlockId = b.Id, Options = b.CreateDefaultOptions() };
            int at = _stepsGrid.SelectedItem is PfStep sel ? _steps.IndexOf(sel) + 1 : _steps.Count;
            _steps.Insert(at, step);
            Sync();
            _stepsGrid.SelectedItem = step;
        }

        /// <summary>
        /// Replaces the flow's step list with a new list built from _steps. The grid refresh
        /// redraws rows so titles and numbering follow the new order.
        /// </summary>
        private void Sync() {
            if (Current != null && _steps != null) Current.Steps = _steps.ToList();
            _stepsGrid.Items.Refresh();
        }

        private void MoveStep(int delta) {
            if (!(_stepsGrid.SelectedItem is PfStep step)) return;
            // Commits any pending cell edit before the row moves.
            _stepsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            UiKit.Move(_steps, step, delta);
            Sync();
            _stepsGrid.SelectedItem = step;
        }

        private void RemoveStep() {
            if (!(_stepsGrid.SelectedItem is PfStep step)) return;
            _steps.Remove(step);
            Sync();
        }

        /// <summary>
        /// Unknown block Ids only produce a warning. Otherwise the options object comes from
        /// PfRunner.OptionsFor and is handed to the block's own editor.
        /// </summary>
        private void EditStepOptions() {
            if (!(_stepsGrid.SelectedItem is PfStep step)) return;
            var b = Find(step.BlockId);
            if (b == null) { Msg.Warn(L.F("PF.Designer.UnknownBlock", step.BlockId)); return; }
            object opts = PfRunner.OptionsFor(b, step);
            b.EditOptions(opts);
        }

        /// <summary>
        /// Builds a starter flow from six fixed block Ids, skipping any that are not in the
        /// catalog. Level numbering starts disabled and the design check stops the flow on error. A
        /// block whose default options throw gets null options instead of breaking the window.
        /// </summary>
        private PfFlow DefaultFlow() {
            var f = new PfFlow { Name = PfJson.DefaultFlowName, Description = L.T("PF.Designer.DefaultDesc") };
            foreach (var id in new[] { "designcheck.run", "bomcraft.levelnumber", "bomcraft.bomexcel", "bomcraft.erpexport", "packflow.collect", "packflow.note" }) {
                var b = Find(id);
                if (b == null) continue;
                object opts;
                try { opts = b.CreateDefaultOptions(); } catch { opts = null; }
                f.Steps.Add(new PfStep { BlockId = id, Options = opts, Enabled = id != "bomcraft.levelnumber", StopOnError = id == "designcheck.run" });
            }
            return f;
        }

        private void ShowFlow() {
            // Commits the edit still open in the grid before its rows are replaced.
            _stepsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var f = Current;
            // With no flow selected the grid gets an empty collection and the settings form is
            // disabled.
            _steps = f == null ? new ObservableCollection<PfStep>() : new ObservableCollection<PfStep>(f.Steps);
            _stepsGrid.ItemsSource = _steps;
            _flowForm.DataContext = f;
            _flowForm.IsEnabled = f != null;
        }

        private string UniqueName(string baseName) => PfJson.UniqueName(_flows.Select(x => x.Name), baseName);

        /// <summary>
        /// Selecting the added flow fires SelectionChanged, which shows its steps.
        /// </summary>
        private void AddFlow(PfFlow f) {
            _flows.Add(f);
            _flowBox.SelectedItem = f;
        }

        private void NewFlow() {
            var name = FormDialog.Input(L.T("PF.Designer.NewFlow"), L.T("Common.Name"), UniqueName(L.T("PF.Designer.NewFlowName")));
            if (string.IsNullOrWhiteSpace(name)) return;
            // The typed name is made unique again, so entering an existing name still yields a
            // distinct flow.
            AddFlow(new PfFlow { Name = UniqueName(name.Trim()) });
        }

        private void CopyFlow() {
            if (Current == null) return;
            // Sync first so the clone includes step changes not yet written back to the flow.
            Sync();
            var c = PfJson.Clone(Current);
            c.Name = UniqueName(Current.Name);
            AddFlow(c);
        }

        private void RenameFlow() {
            var f = Current;
            if (f == null) return;
            var name = FormDialog.Input(L.T("BC.Rename"), L.T("Common.Name"), f.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Duplicate check is case-insensitive and skips the flow being renamed; unlike
            // NewFlow, a clash is refused with a warning instead of being renamed.
            if (_flows.Any(x => !ReferenceEquals(x, f) && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) {
                Msg.Warn(L.T("BC.NameExists")); return;
            }
            f.Name = name;
            // The refresh redraws the Name shown through DisplayMemberPath. _suspend keeps the
            // reselection from rebuilding the steps grid.
            _suspend = true; _flowBox.Items.Refresh(); _flowBox.SelectedItem = f; _suspend = false;
        }

        private void DeleteFlow() {
            var f = Current;
            if (f == null || !Msg.Confirm(L.T("Common.ConfirmDelete"))) return;
            _flows.Remove(f);
            // At least one flow is kept; if the last one is deleted, an empty flow with the
            // default name takes its place, without the default steps.
            if (_flows.Count == 0) _flows.Add(new PfFlow { Name = PfJson.DefaultFlowName });
            _flowBox.SelectedIndex = 0;
        }

        private void ImportJson() {
            var file = FormDialog.PickOpen(null, L.T("PF.Designer.JsonFilter") + "|*.json");
            if (file == null) return;
            var flow = PfJson.Import(File.ReadAllText(file, Encoding.UTF8));
            // Steps with unknown block Ids are kept in the imported flow and reported in one
            // warning after it is added.
            var unknown = flow.Steps.Where(st => Find(st.BlockId) == null).Select(st => st.BlockId).Distinct().ToList();
            // A missing name falls back to the file name without its last extension, so
            // "pack.packflow.json" gives "pack.packflow", then is made unique.
            flow.Name = UniqueName(string.IsNullOrWhiteSpace(flow.Name) ? Path.GetFileNameWithoutExtension(file) : flow.Name);
            AddFlow(flow);
            if (unknown.Count > 0) Msg.Warn(L.F("PF.Designer.UnknownBlocks", string.Join(", ", unknown)));
        }

        private void ExportJson() {
            if (Current == null) return;
            // Sync and materialize before exporting so the file holds the current step order and
            // options.
            Sync();
            MaterializeAll(Current);
            var file = FormDialog.PickSave(TokenTemplate.SafeFileName(Current.Name) + ".packflow.json",
                L.T("PF.Designer.JsonFilter") + "|*.json");
            if (file == null) return;
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(file, PfJson.Export(Current), new UTF8Encoding(true));
        }

        /// <summary>
        /// Calls PfRunner.OptionsFor on each step whose block is known and discards the result. A
        /// failure on one step is swallowed so the remaining steps are still processed.
        /// </summary>
        private void MaterializeAll(PfFlow f) {
            foreach (var st in f.Steps) {
                var b = Find(st.BlockId);
                if (b == null) continue;
                try { PfRunner.OptionsFor(b, st); } catch { }
            }
        }

        /// <summary>
        /// If export throws, a fresh GUID is returned, which never equals the stored snapshot, so
        /// closing will then always ask about saving.
        /// </summary>
        private string Snapshot() { try { return string.Join("\n", _flows.Select(PfJson.Export)); } catch { return Guid.NewGuid().ToString(); } }

        /// <summary>
        /// Loads current settings and replaces only Flows and LastFlow, so other values in the
        /// loaded settings are kept as loaded. The new snapshot makes the window count as saved.
        /// </summary>
        private void SaveAll() {
            _stepsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Sync();
            foreach (var f in _flows) MaterializeAll(f);
            var s = PfSettings.Load();
            s.Flows = _flows.ToList();
            s.LastFlow = Current?.Name ?? "";
            s.Save();
            _s = s;
            _snapshot = Snapshot();
        }

        /// <summary>
        /// Msg.Ask gives three outcomes: null cancels the close, true saves and closes, and false
        /// closes without saving. An exception is reported and the window still closes, because
        /// Cancel is not set.
        /// </summary>
        private void OnClosingWindow(object sender, CancelEventArgs e) {
            try {
                _stepsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                Sync();
                if (_app == null || Snapshot() == _snapshot) return;
                var a = Msg.Ask(L.T("Common.Unsaved"));
                if (a == null) { e.Cancel = true; return; }
                if (a == true) SaveAll();
            } catch (Exception ex) { Msg.Error(L.T("Common.UnexpectedError"), ex); }
        }

        private void OpenSettings() {
            // Saves first so the settings window loads the flows as edited here.
            SaveAll();
            var w = new PfSettingsWindow(PfSettings.Load());
            // If the dialog is not confirmed, the working flows are left as they are.
            if (w.ShowDialogOwned() != true) return;
            _s = PfSettings.Load();
            _flows.Clear();
            // Flows are reloaded from the settings the dialog saved and cloned again, falling back
            // to the default flow if there are none.
            foreach (var f in _s.Flows.Select(PfJson.Clone)) _flows.Add(f);
            if (_flows.Count == 0) _flows.Add(DefaultFlow());
            _flowBox.SelectedIndex = 0;
            _snapshot = Snapshot();
        }

        private void RunFlow() {
            _stepsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Sync();
            if (Current == null) return;
            // Runs with a temporary settings object built from the working flows, so unsaved edits
            // are included in the run.
            PfRunner.RunInteractive(_app, new PfSettings { Flows = _flows.ToList(), LastFlow = Current.Name }, Current);
        }

        private void RunSelectedStep() {
            _stepsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            Sync();
            if (Current == null || !(_stepsGrid.SelectedItem is PfStep step)) { Msg.Info(L.T("PF.Designer.SelectStep")); return; }
            // Same as RunFlow, but passes a list holding only the selected step.
            PfRunner.RunInteractive(_app, new PfSettings { Flows = _flows.ToList(), LastFlow = Current.Name }, Current, new List<PfStep> { step });
        }

        // ---- панель выбранного флоу ----
        private FrameworkElement BuildFlowForm() {
            CheckBox Ck(string path, string label) {
                var ck = UiKit.Check(label);
                ck.SetBinding(CheckBox.IsCheckedProperty, new Binding(path));
                return ck;
            }
            TextBlock Lbl(string text) =>
                new TextBlock { Text = text, Style = UiKit.S("FieldLabel"), Margin = new Thickness(0, 6, 0, 2) };
            var sp = new StackPanel {
                Children = {
                    UiKit.Section(L.T("PF.Designer.FlowSettings")),
                    Lbl(L.T("Common.Description")), BoundText("Description", 310, true),
                    Lbl(L.T("PF.Designer.OutputFolder")), BoundText("OutputFolder", 310),
                    UiKit.Hint(L.T("PF.Designer.OutputFolderHint")),
                    Lbl(L.T("BC.Multiplier"))
                }
            };
            var mult = BoundText("Multiplier", 80);
            sp.Children.Add(mult);
            sp.Children.Add(Ck("AskMultiplier", L.T("PF.Designer.AskMultiplier")));
            sp.Children.Add(Ck("OpenFolderAtEnd", L.T("PF.Designer.OpenFolder")));
            sp.Children.Add(Ck("SaveReport", L.T("PF.Designer.SaveReport")));
            sp.Children.Add(Lbl(L.T("PF.Designer.ReportName")));
            sp.Children.Add(BoundText("ReportName", 220));
            return sp;
        }

        /// <summary>
        /// LostFocus means the flow property is updated only when the box loses focus. The
        /// multiline variant has a fixed height and its own vertical scroll bar.
        /// </summary>
        internal static TextBox BoundText(string path, double width = 300, bool multiline = false) {
            var t = new TextBox { Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            if (multiline) { t.AcceptsReturn = true; t.Height = 54; t.TextWrapping = TextWrapping.Wrap; t.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
            t.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            return t;
        }

        /// <summary>
        /// Turns a step's BlockId into its display title: unknown Ids appear as a warning sign plus
        /// the raw Id, and locked blocks get a lock prefix. ConvertBack does nothing because the
        /// column is read-only.
        /// </summary>
        private sealed class TitleConverter : IValueConverter {
            private readonly List<IFlowBlock> _catalog;
            public TitleConverter(List<IFlowBlock> catalog) { _catalog = catalog; }
            public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) {
                var b = _catalog.FirstOrDefault(x => x.Id == value as string);
                return b == null ? "⚠ " + value : (PfRunner.IsUnlocked(b) ? "" : "🔒 ") + L.T(b.TitleKey);
            }
            public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
                => Binding.DoNothing;
        }
    }
}
