/*
 * Hosts a grid editor for custom properties of many documents at once, filled from rows that
 * PsEngine.Load returns for the chosen source. BuildTable copies every row into a DataTable with
 * one value column and one state column per property, and remembers each original value in _orig.
 * Edits, bulk tools, paste and Excel import all go through SetCell and MarkDelete. Those writes
 * are recorded for undo and each cell's state is worked out again: empty, changed, or marked for
 * deletion. Apply turns every cell with a state into a PsChange, hands them to PsEngine.Apply, and
 * then reloads the last request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using SolidWorks.Interop.sldworks;
using Sofa.Core;
using Sofa.Core.Excel;
using Sofa.Core.UI;
using Sofa.Sw;
using System.Diagnostics;
using Sofa.Core.Localization;

namespace NorroBex.Modules.PropertyStudio
{
    public partial class PropertyStudioWindow : SofaWindow
    {
        /// <summary>
        /// ColKey holds PsRow.Key and is never shown; the other four names are fixed columns.
        /// Property columns use generated names such as p0 and p3, which IsPropColumn tells apart
        /// from these.
        /// </summary>
        private const string ColKey = "_k", ColFile = "File", ColScope = "Scope", ColLevel = "LevelNo", ColQty = "Qty";

        /// <summary>
        /// Host application; Load checks its ActiveDoc before any document-based source is read.
        /// </summary>
        private readonly ISldWorks _app;
        /// <summary>
        /// Rows from the last successful load. Edits never write back into them, so BuildTable can
        /// rebuild the original values from them.
        /// </summary>
        private List<PsRow> _rows = new List<PsRow>();
        /// <summary>
        /// Finds a PsRow from a table row's ColKey value; filled again by every BuildTable.
        /// </summary>
        private readonly Dictionary<string, PsRow> _rowByKey = new Dictionary<string, PsRow>();
        private readonly List<string> _props = new List<string>();                       // union of property names (column order)
        /// <summary>
        /// Maps a property name to its generated column name. The "_s" suffix on that name gives
        /// the matching state column.
        /// </summary>
        private readonly Dictionary<string, string> _propToCol = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Only property template columns are entered here, so the fixed File, Scope, Level and Qty
        /// columns never count as editable cells.
        /// </summary>
        private readonly Dictionary<DataGridColumn, string> _gridColToProp = new Dictionary<DataGridColumn, string>();
        /// <summary>
        /// A null entry means the property did not exist on that row, which is not the same as an
        /// existing empty value. RecomputeState and MarkDelete depend on this difference.
        /// </summary>
        private readonly Dictionary<(string KeyStr, string Prop), string> _orig = new Dictionary<(string, string), string>(); // (row, prop) → original raw
        /// <summary>
        /// Each entry is a batch of (row, column, old value, old state) tuples; Undo reverts one
        /// whole batch at a time.
        /// </summary>
        private readonly Stack<List<(DataRow, string, object, object)>> _undo = new Stack<List<(DataRow, string, object, object)>>();
        /// <summary>
        /// Non-null only while Batch runs. OnColumnChanging then adds to it instead of pushing
        /// single-entry batches.
        /// </summary>
        private List<(DataRow, string, object, object)> _undoBatch;
        private DataTable _table;
        /// <summary>
        /// While set, the table change handlers ignore writes. This keeps loading, state updates
        /// and undo replay from being recorded as user edits.
        /// </summary>
        private bool _suspend;
        private PsProfile _profile;
        /// <summary>
        /// Kept so that OnApply can reload the same source afterwards.
        /// </summary>
        private PsLoadRequest _lastRequest;
        private List<string> _pickedFiles = new List<string>();

        // Cell template: yellow when changed, red with strikethrough when marked for delete, otherwise plain binding.
        private const string CellTemplateXaml =
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
            "<Border x:Name='b' Padding='4,0' Background='Transparent'>" +
            "<TextBlock x:Name='t' Text='{Binding [{COL}]}' VerticalAlignment='Center' TextTrimming='CharacterEllipsis'/>" +
            "</Border>" +
            "<DataTemplate.Triggers>" +
            "<DataTrigger Binding='{Binding [{COL}_s]}' Value='1'><Setter TargetName='b' Property='Background' Value='#FEF08A'/></DataTrigger>" +
            "<DataTrigger Binding='{Binding [{COL}_s]}' Value='2'><Setter TargetName='b' Property='Background' Value='#FECACA'/><Setter TargetName='t' Property='TextDecorations' Value='Strikethrough'/></DataTrigger>" +
            "</DataTemplate.Triggers>" +
            "</DataTemplate>";

        /// <summary>
        /// Fills the source picker from the PsSource values and selects the item whose index equals
        /// the numeric value of initial. The three checkboxes are seeded from the profile.
        /// </summary>
        internal PropertyStudioWindow(ISldWorks app, PsProfile profile, PsSource initial)
        {
            InitializeComponent();
            _app = app;
            _profile = profile;
            Title = "PropertyStudio — SW+";

            foreach (PsSource s in Enum.GetValues(typeof(PsSource)))
                SourceBox.Items.Add(new ComboBoxItem { Content = L.T("Sw.Source." + s), Tag = s });
            SourceBox.SelectedIndex = (int)initial;

            ConfigsBox.IsChecked = profile.IncludeConfigs;
            CutListBox.IsChecked = profile.IncludeCutLists;
            DrawingsBox.IsChecked = profile.IncludeDrawings;
            UpdateStatus();

            // Loads right away only for document-based sources when a document is open. Folder and
            // Files sources wait until the user picks a folder or files and presses Load.
            Loaded += (s, e) =>
            {
                if (_app?.ActiveDoc != null && initial != PsSource.Folder && initial != PsSource.Files)
                    Load(BuildRequest());
            };
        }

        private PsSource SelectedSource => (PsSource)((ComboBoxItem)SourceBox.SelectedItem).Tag;

        private void OnSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            var s = SelectedSource;
            // The folder box and the recursive option appear only for the Folder source; the file
            // picker button appears only for Files.
            FolderPanel.Visibility = RecursiveBox.Visibility = s == PsSource.Folder ? Visibility.Visible : Visibility.Collapsed;
            FilesButton.Visibility = s == PsSource.Files ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            string folder = FormDialog.PickFolder(FolderBox.Text);
            if (folder != null) FolderBox.Text = folder;
        }

        private void OnPickFiles(object sender, RoutedEventArgs e)
        {
            // A cancelled dialog returns null, and the earlier pick is kept.
            string[] files = FormDialog.PickOpenMany(L.T("Common.SwFilter") + "|*.sldprt;*.sldasm;*.slddrw");
            if (files == null) return;
            _pickedFiles = files.ToList();
            FilesButton.Content = L.F("PS.FilesPicked", _pickedFiles.Count);
        }

        /// <summary>
        /// Combines the current UI choices with the settings that come only from the profile
        /// (toolbox skipping and Document Manager use with its key) into one request. That request
        /// can be replayed later.
        /// </summary>
        private PsLoadRequest BuildRequest()
        {
            return new PsLoadRequest
            {
                Source = SelectedSource,
                Folder = FolderBox.Text,
                Recursive = RecursiveBox.IsChecked == true,
                Files = _pickedFiles,
                IncludeConfigs = ConfigsBox.IsChecked == true,
                IncludeCutLists = CutListBox.IsChecked == true,
                IncludeDrawings = DrawingsBox.IsChecked == true,
                SkipToolbox = _profile.SkipToolbox,
                UseDocumentManager = _profile.UseDocumentManager,
                DmKey = _profile.DmLicenseKey
            };
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Loading throws away all buffered edits, so the user must confirm when any cell has a
            // state.
            if (PendingCount() > 0 && !Msg.Confirm(L.T("PS.DiscardChanges"))) return;
            Load(BuildRequest());
        }

        private void Load(PsLoadRequest req)
        {
            // Checks run before the job starts: the Folder source needs an existing directory, and
            // the four document-based sources need an open document.
            if (req.Source == PsSource.Folder && !Directory.Exists(req.Folder)) { Msg.Warn(L.T("Sw.SelectFolder")); return; }
            if ((req.Source == PsSource.Active || req.Source == PsSource.ActiveWithComponents ||
                 req.Source == PsSource.TopLevel || req.Source == PsSource.Selected) && _app?.ActiveDoc == null)
            { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }

            List<PsRow> rows = null;
            // Loading runs as a job. If rows is still null afterwards, the job produced nothing,
            // and the current table, undo history and _lastRequest stay as they were.
            JobRunner.Run(L.T("PS.Loading"), ctx => rows = PsEngine.Load(_app, req, ctx), true);
            if (rows == null) return;

            _lastRequest = req;
            _rows = rows;
            BuildTable();
        }

        // ────────────────── Table ──────────────────

        private void BuildTable()
        {
            // Suspended for the whole rebuild, so filling the new table records no undo and sets
            // no state.
            _suspend = true;
            _rowByKey.Clear(); _orig.Clear(); _undo.Clear();
            _props.Clear(); _propToCol.Clear();

            // Hidden list: settings may hide non-required union columns (required always show).
            var hidden = new HashSet<string>(_profile.HiddenProperties ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // Profile columns come first, in profile order, and are never hidden. Names found on
            // the rows are appended after them in case-insensitive culture order. Those names are
            // skipped when OnlyProfileColumns is set or when they are in the hidden list, which
            // compares case-insensitively.
            foreach (var f in _profile.Columns)
                if (!_props.Contains(f.Name)) _props.Add(f.Name);
            if (!_profile.OnlyProfileColumns)
                foreach (string n in _rows.SelectMany(r => r.Values.Keys).Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
                    if (!_props.Contains(n) && !hidden.Contains(n)) _props.Add(n);

            // A fresh table each time, so the ColumnChanging and ColumnChanged handlers below are
            // attached once per table and never stack up.
            _table = new DataTable();
            _table.Columns.Add(ColKey, typeof(string));
            _table.Columns.Add(ColFile, typeof(string));
            _table.Columns.Add(ColScope, typeof(string));
            _table.Columns.Add(ColLevel, typeof(string));
            _table.Columns.Add(ColQty, typeof(double));
            for (int i = 0; i < _props.Count; i++) AddDataColumns(_props[i]);

            foreach (PsRow r in _rows)
            {
                _rowByKey[r.Key] = r;
                var dr = _table.NewRow();
                dr[ColKey] = r.Key;
                // A lock prefix marks read-only files in the display text. Export and import use
                // File.Path rather than this text.
                dr[ColFile] = (r.File.ReadOnly ? "🔒 " : "") + r.File.FileName;
                dr[ColScope] = r.ScopeLabel;
                dr[ColLevel] = r.File.LevelNo;
                // Qty stays DBNull when zero or less, so the cell shows blank instead of 0.
                if (r.File.Qty > 0) dr[ColQty] = r.File.Qty;
                foreach (string prop in _props)
                {
                    r.Values.TryGetValue(prop, out var pv);
                    // pv is null when the row lacks the property; _orig then gets null and the
                    // cell shows an empty string with no state.
                    _orig[(r.Key, prop)] = pv?.Raw;
                    dr[_propToCol[prop]] = pv?.Raw ?? "";
                    dr[_propToCol[prop] + "_s"] = "";
                }
                _table.Rows.Add(dr);
            }
            // Accepting the freshly filled rows makes them the table's baseline; pending state
            // lives only in the "_s" columns.
            _table.AcceptChanges();
            _table.ColumnChanging += OnColumnChanging;
            _table.ColumnChanged += OnColumnChanged;

            BuildGridColumns();
            Grid.ItemsSource = _table.DefaultView;
            _suspend = false;
            // Passing nulls applies the current filter text to the new view; UpdateStatus then
            // shows the counts.
            OnFilter(null, null);
            UpdateStatus();
        }

        private void AddDataColumns(string prop)
        {
            // The column is named from the running map size, giving p0, p1 and so on. This keeps
            // arbitrary property names out of DataTable column names, binding paths and the XAML
            // template text. Example: with 3 properties mapped, a new one gets p3 and p3_s.
            string col = "p" + _propToCol.Count;
            _propToCol[prop] = col;
            _table.Columns.Add(col, typeof(string));
            _table.Columns.Add(col + "_s", typeof(string));
        }

        private void BuildGridColumns()
        {
            Grid.Columns.Clear(); _gridColToProp.Clear();
            Grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.File"), Binding = new Binding("[File]"), IsReadOnly = true, Width = 220 });
            Grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.Scope"), Binding = new Binding("[Scope]"), IsReadOnly = true, Width = 120 });
            // Level and Qty columns are shown only when at least one row has a level number, as
            // for rows that come with a level.
            if (_rows.Any(r => !string.IsNullOrEmpty(r.File.LevelNo)))
            {
                Grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.Level"), Binding = new Binding("[LevelNo]"), IsReadOnly = true, Width = 70 });
                Grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.Qty"), Binding = new Binding("[Qty]"), IsReadOnly = true, Width = 55 });
            }
            foreach (string prop in _props) AddGridColumn(prop);
        }

        /// <summary>
        /// The profile field is matched without regard to case. It supplies the display header, a "
        /// *" suffix for required fields, the width (140 when unset or not positive), read-only,
        /// and the editor kind.
        /// </summary>
        private void AddGridColumn(string prop)
        {
            string col = _propToCol[prop];
            PsField field = _profile.Columns.FirstOrDefault(f => string.Equals(f.Name, prop, StringComparison.OrdinalIgnoreCase));
            string header = field?.Display ?? prop;
            var c = new DataGridTemplateColumn
            {
                Header = field != null && field.Required ? header + " *" : header,
                SortMemberPath = col,
                Width = field != null && field.Width > 0 ? field.Width : 140,
                IsReadOnly = field?.ReadOnly ?? false,
                CellTemplate = (DataTemplate)XamlReader.Parse(CellTemplateXaml.Replace("{COL}", col)),
                CellEditingTemplate = EditTemplate(col, field)
            };
            Grid.Columns.Add(c);
            _gridColToProp[c] = prop;
        }

        /// <summary>
        /// Builds the in-cell editor. The value is written back through a TwoWay binding when focus
        /// leaves, and that write fires the table change handlers.
        /// </summary>
        private static DataTemplate EditTemplate(string col, PsField field)
        {
            FrameworkElementFactory fe;
            var bind = new Binding("[" + col + "]") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, Mode = BindingMode.TwoWay };
            if (field != null && (field.Type == "List" || field.Type == "YesNo"))
            {
                // Yes/No fields offer the localized Yes and No words. List fields offer the
                // profile's value list.
                var values = field.Type == "YesNo" ? new List<string> { L.T("Common.Yes"), L.T("Common.No") } : field.Values;
                fe = new FrameworkElementFactory(typeof(ComboBox));
                // A list combo can be typed into only when free text is allowed; Yes/No combos can
                // always be typed into.
                fe.SetValue(ComboBox.IsEditableProperty, field.AllowFreeText || field.Type == "YesNo");
                fe.SetValue(ComboBox.ItemsSourceProperty, values);
                fe.SetBinding(ComboBox.TextProperty, bind);
            }
            else if (field != null && field.Type == "Date")
            {
                fe = new FrameworkElementFactory(typeof(TextBox));
                fe.SetBinding(TextBox.TextProperty, bind);
                fe.SetValue(ToolTipProperty, L.T("PS.DateHint"));
            }
            else
            {
                fe = new FrameworkElementFactory(typeof(TextBox));
                fe.SetBinding(TextBox.TextProperty, bind);
                fe.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            }
            // When the editor appears, it takes focus and a TextBox selects all its text, so
            // typing replaces the old value.
            fe.AddHandler(LoadedEvent, new RoutedEventHandler((s, e) => { var c = s as Control; if (c != null) { c.Focus(); if (c is TextBox t) t.SelectAll(); } }));
            return new DataTemplate { VisualTree = fe };
        }

        private void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
        }

        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        // ────────────────── Editing & marks ──────────────────

        private void OnColumnChanging(object sender, DataColumnChangeEventArgs e)
        {
            // Only value columns are tracked. The old value and old state are captured before the
            // change, so Undo can restore both together.
            if (_suspend || !IsPropColumn(e.Column.ColumnName)) return;
            var old = (e.Row[e.Column], e.Row[e.Column.ColumnName + "_s"]);
            // Inside Batch the entry joins the current batch. A direct grid edit becomes its own
            // single-entry undo step.
            if (_undoBatch != null) _undoBatch.Add((e.Row, e.Column.ColumnName, old.Item1, old.Item2));
            else _undo.Push(new List<(DataRow, string, object, object)> { (e.Row, e.Column.ColumnName, old.Item1, old.Item2) });
        }

        private void OnColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            if (_suspend || !IsPropColumn(e.Column.ColumnName)) return;
            // After any user write to a value column, the state column is set from how the new
            // value compares with the original.
            RecomputeState(e.Row, e.Column.ColumnName);
            UpdateStatus();
        }

        /// <summary>
        /// Generated value columns are "p" followed by a digit and without the "_s" suffix; the
        /// state columns and the fixed columns fail this test.
        /// </summary>
        private static bool IsPropColumn(string name) => name.Length > 1 && name[0] == 'p' && !name.EndsWith("_s") && char.IsDigit(name[1]);

        /// <summary>
        /// Reverse lookup by linear search over the column map; gives null if no property has this
        /// column.
        /// </summary>
        private string PropOfCol(string col) => _propToCol.FirstOrDefault(kv => kv.Value == col).Key;

        /// <summary>
        /// Rules: an original that exists gives state "" when the text matches it exactly and "1"
        /// when it differs. A missing original gives "1" only when something was typed. Examples:
        /// original "A" and text "B" give "1"; original null and text "" give "".
        /// </summary>
        private void RecomputeState(DataRow row, string col)
        {
            string prop = PropOfCol(col);
            string key = (string)row[ColKey];
            _orig.TryGetValue((key, prop), out var orig);
            string cur = (row[col] as string) ?? "";
            string state = (row[col + "_s"] as string);
            // A delete mark is left as it is here. Only SetCell and Undo remove it.
            if (state == "2") return; // delete marks survive edits
            string next = orig == null ? (cur.Length > 0 ? "1" : "") : (string.Equals(cur, orig, StringComparison.Ordinal) ? "" : "1");
            // The state is written under suspension so the write itself does not start change
            // handling.
            _suspend = true;
            row[col + "_s"] = next;
            _suspend = false;
        }

        private void SetCell(DataRow row, string prop, string value)
        {
            string col = _propToCol[prop];
            // Any new value given to a cell marked for deletion cancels the mark. Inside a batch
            // the mark is recorded as an "_s" entry, so Undo puts it back.
            if ((row[col + "_s"] as string) == "2")
            {
                // clearing a delete also undoes the mark
                _undoBatch?.Add((row, col + "_s", "2", "2"));
                _suspend = true;
                row[col + "_s"] = "";
                _suspend = false;
            }
            // When the text is unchanged no change event fires. The state is still recomputed so
            // that a cleared delete mark becomes "" or "1" correctly.
            if (string.Equals(row[col] as string, value, StringComparison.Ordinal)) { RecomputeState(row, col); return; }
            row[col] = value ?? "";
        }

        /// <summary>
        /// Marking restores the original text in the buffer and sets state "2"; CollectChanges
        /// turns that into a Delete change.
        /// </summary>
        private void MarkDelete(DataRow row, string prop)
        {
            string col = _propToCol[prop];
            _orig.TryGetValue(((string)row[ColKey], prop), out var orig);
            if (orig == null)
            {
                // Never existed — just clear the buffer.
                SetCell(row, prop, "");
                return;
            }
            // Both writes happen under suspension and bypass OnColumnChanging, so the undo entry
            // is added here by hand. Outside a batch nothing is recorded.
            _undoBatch?.Add((row, col, row[col], row[col + "_s"]));
            _suspend = true;
            row[col] = orig;
            row[col + "_s"] = "2";
            _suspend = false;
        }

        /// <summary>
        /// Every bulk action runs through here so it is undone as one step.
        /// </summary>
        private void Batch(Action action)
        {
            // An open cell edit is committed first, so it is recorded as its own undo step and is
            // not mixed into this batch.
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
            _undoBatch = new List<(DataRow, string, object, object)>();
            try { action(); }
            finally { if (_undoBatch.Count > 0) _undo.Push(_undoBatch); _undoBatch = null; UpdateStatus(); }
        }

        private void OnUndo(object sender, RoutedEventArgs e) => Undo();

        private void Undo()
        {
            if (_undo.Count == 0) return;
            var batch = _undo.Pop();
            _suspend = true;
            // Entries are restored newest first, so a cell touched twice in one batch ends at its
            // earliest value. Value entries also restore their state column.
            for (int i = batch.Count - 1; i >= 0; i--)
            {
                var (row, col, oldV, oldS) = batch[i];
                row[col] = oldV ?? DBNull.Value;
                if (!col.EndsWith("_s")) row[col + "_s"] = oldS ?? "";
            }
            _suspend = false;
            // States are recomputed after restoring, from current text against the original.
            // Entries for "_s" columns are left out because they only brought back a delete mark.
            foreach (var (row, col, _, _) in batch)
                if (!col.EndsWith("_s")) RecomputeState(row, col);
            UpdateStatus();
        }

        private void OnRevertAll(object sender, RoutedEventArgs e)
        {
            if (_table == null || !Msg.Confirm(L.T("PS.ConfirmRevert"))) return;
            // Rebuilding from the loaded rows throws away every buffered edit and the undo history
            // without reading the files again.
            BuildTable();
        }

        // ────────────────── Selection helpers ──────────────────

        private List<(DataRow Row, string Prop)> SelectedPropCells()
        {
            var list = new List<(DataRow, string)>();
            foreach (DataGridCellInfo c in Grid.SelectedCells)
                if (c.Item is DataRowView drv && c.Column != null && _gridColToProp.TryGetValue(c.Column, out string prop))
                    list.Add((drv.Row, prop));
            // Distinct removes duplicate (row, property) pairs so no cell is processed twice.
            return list.Distinct().ToList();
        }

        private PsRow RowOf(DataRow dr) => _rowByKey[(string)dr[ColKey]];

        /// <summary>
        /// When the property has no grid column yet, the original raw value on the row is used
        /// instead. Templates can therefore refer to properties that are not in the grid.
        /// </summary>
        private string CellValue(DataRow dr, string prop) => _propToCol.TryGetValue(prop, out string col) ? ((dr[col] as string) ?? "") : (RowOf(dr).Values.TryGetValue(prop, out var pv) ? pv.Raw : "");

        private bool RequireSelection(out List<(DataRow Row, string Prop)> cells)
        {
            cells = SelectedPropCells();
            if (cells.Count == 0) Msg.Info(L.T("PS.SelectCells"));
            return cells.Count > 0;
        }

        // ────────────────── Bulk operations ──────────────────

        private void OnFill(object sender, RoutedEventArgs e)
        {
            if (!RequireSelection(out var cells)) return;
            var props = cells.Select(c => c.Prop).Distinct().ToList();
            // List values are offered only when all selected cells belong to one property and its
            // profile field has values. The first selected cell's value pre-fills the box.
            PsField field = props.Count == 1 ? _profile.Columns.FirstOrDefault(f => f.Name == props[0]) : null;
            string cur = CellValue(cells[0].Row, cells[0].Prop);
            var valueField = new FormField { Key = "v", Label = L.T("Common.Value"), Value = cur };
            if (field?.Values?.Count > 0) { valueField.Kind = FieldKind.ComboBox; valueField.Options = field.Values; }
            var dlg = FormDialog.Ask(L.T("PS.Fill"), L.F("PS.FillDesc", cells.Count), width: 480, valueField);
            if (dlg == null) return;
            Batch(() => { foreach (var (r, p) in cells) SetCell(r, p, dlg["v"] ?? ""); });
        }

        private void OnTemplate(object sender, RoutedEventArgs e)
        {
            if (!RequireSelection(out var cells)) return;
            var dlg = FormDialog.Ask(L.T("PS.Template"), L.T("PS.TemplateDesc"), width: 620,
                new FormField { Key = "t", Label = L.T("PS.TemplateLabel"), Value = "{FileName}", Required = true, Hint = L.T("PS.TemplateTokens") },
                new FormField { Key = "start", Label = L.T("PS.SeqStart"), Kind = FieldKind.Number, Value = "1" });
            if (dlg == null) return;
            // The counter rises once per selected cell in selection order. Example: start 5 with
            // three cells renders 5, 6 and 7.
            int seq = (int)dlg.Number("start", 1);
            string template = dlg["t"];
            Batch(() =>
            {
                foreach (var (dr, prop) in cells)
                {
                    var row = RowOf(dr);
                    // Tokens that refer to other properties read this row's buffered values,
                    // including edits not yet applied.
                    SetCell(dr, prop, PsEngine.Render(template, row.File, row.Scope, p => CellValue(dr, p), seq++));
                }
            });
        }

        // ────────────────── Find/Replace, Defaults, Convert ──────────────────

        // Auto-fill columns that have a DefaultTemplate: empty cells get the rendered template.
        private void OnFillDefaults(object sender, RoutedEventArgs e)
        {
            if (_table == null) return;
            var fields = _profile.Columns.Where(f => !string.IsNullOrWhiteSpace(f.DefaultTemplate) && _propToCol.ContainsKey(f.Name)).ToList();
            if (fields.Count == 0) { Msg.Info(L.T("PS.NoDefaults")); return; }
            int filled = 0;
            Batch(() =>
            {
                // Only rows that pass the current filter are touched.
                foreach (DataRowView drv in _table.DefaultView)
                {
                    var row = RowOf(drv.Row);
                    foreach (var f in fields)
                    {
                        // A cell is filled only when the field's scope fits the row and the
                        // current value is blank or whitespace. Existing values are never
                        // overwritten.
                        if (!ScopeMatches(f.Scope, row.Scope)) continue;
                        if (!string.IsNullOrWhiteSpace(CellValue(drv.Row, f.Name))) continue;
                        SetCell(drv.Row, f.Name, PsEngine.Render(f.DefaultTemplate, row.File, row.Scope, p => CellValue(drv.Row, p)));
                        filled++;
                    }
                }
            });
            StatusText.Text = L.F("PS.DefaultsFilled", filled);
        }

        /// <summary>
        /// "config" matches configuration rows, "both" matches file and configuration rows but not
        /// cut lists, and "cutlist" matches cut lists. Any other value, including null, matches
        /// only file-level rows.
        /// </summary>
        internal static bool ScopeMatches(string fieldScope, PropScope scope)
        {
            switch ((fieldScope ?? ColFile).ToLowerInvariant())
            {
                case "config": return scope.Kind == PropScopeKind.Config;
                case "both": return scope.Kind != PropScopeKind.CutList;
                case "cutlist": return scope.Kind == PropScopeKind.CutList;
                default: return scope.Kind == PropScopeKind.File;
            }
        }

        private void OnFindReplace(object sender, RoutedEventArgs e)
        {
            // Optionally limited to the selected cells; otherwise whole grid.
            if (_table == null) return;
            var dlg = FormDialog.Ask(L.T("PS.FindReplace"),
                new FormField { Key = "f", Label = L.T("PS.Find"), Required = true },
                new FormField { Key = "r", Label = L.T("PS.Replace") },
                new FormField { Key = "case", Label = L.T("PS.MatchCase"), Kind = FieldKind.Toggle },
                new FormField { Key = "regex", Label = L.T("PS.UseRegex"), Kind = FieldKind.Toggle },
                new FormField { Key = "sel", Label = L.T("PS.OnlySelection"), Kind = FieldKind.Toggle, Checked = SelectedPropCells().Count > 1 });
            if (dlg == null) return;
            // Without the toggle, every property of every visible row is searched.
            List<(DataRow Row, string Prop)> cells = dlg.Checked("sel")
                ? SelectedPropCells()
                : _table.DefaultView.Cast<DataRowView>().SelectMany(rv => _props.Select(p => (rv.Row, p))).ToList();
            var opts = dlg.Checked("case") ? RegexOptions.None : RegexOptions.IgnoreCase;
            Regex rx;
            // In plain mode the search text is escaped so it matches literally. An invalid pattern
            // shows the parser's message and nothing changes.
            try { rx = new Regex(dlg.Checked("regex") ? dlg["f"] : Regex.Escape(dlg["f"]), opts); } catch (ArgumentException ex) { Msg.Warn(ex.Message); return; }
            int count = 0;
            Batch(() =>
            {
                foreach (var (dr, prop) in cells)
                {
                    string cur = CellValue(dr, prop);
                    // Empty cells are skipped, so a pattern that matches the empty string cannot
                    // fill blank cells.
                    if (string.IsNullOrEmpty(cur) || !rx.IsMatch(cur)) continue;
                    // In plain mode "$" in the replacement is doubled so it is inserted literally.
                    // Example: replacing with "$1" becomes "$$1" and yields the text "$1", not a
                    // group reference.
                    SetCell(dr, prop, rx.Replace(cur, dlg.Checked("regex") ? dlg["r"] ?? "" : (dlg["r"] ?? "").Replace("$", "$$")));
                    count++;
                }
            });
            StatusText.Text = L.F("PS.Replaced", count);
        }

        private void OnCopyToConfigs(object sender, RoutedEventArgs e)
        {
            // Converts the File-level value for the selected column down into each config of the same doc.
            if (!RequireSelection(out var cells)) return;
            int n = 0;
            Batch(() =>
            {
                foreach (var (dr, prop) in cells)
                {
                    var src = RowOf(dr);
                    // Only selected file-level cells act as sources; selected configuration or
                    // cut-list cells are skipped.
                    if (src.Scope.Kind != PropScopeKind.File) continue;
                    string val = CellValue(dr, prop);
                    // All table rows are scanned, filtered or not. A configuration row is a target
                    // when its path gives the same SwDocs.Key as the source row.
                    foreach (DataRow d2 in _table.Rows)
                    {
                        var r2 = RowOf(d2);
                        if (r2.Scope.Kind != PropScopeKind.Config) continue;
                        if (SwDocs.Key(r2.File.Path) != SwDocs.Key(src.File.Path)) continue;
                        SetCell(d2, prop, val);
                        // The count is per target cell; two selected properties on a document with
                        // three configurations give 6.
                        n++;
                    }
                }
            });
            StatusText.Text = L.F("PS.CopiedToConfigs", n);
        }

        // ────────────────── Column & header management ──────────────────

        private void OnAddColumn(object sender, RoutedEventArgs e)
        {
            if (_table == null) return;
            // Offer profile columns that aren't in the table yet.
            var unionMissing = _profile.Columns.Select(c => c.Name).Where(n => !_propToCol.ContainsKey(n)).ToList();
            var dlg = FormDialog.Ask(L.T("PS.AddColumn"),
                new FormField { Key = "n", Label = L.T("PS.PropName"), Kind = FieldKind.ComboBox, Options = unionMissing, Required = true });
            string name = dlg?["n"]?.Trim();
            // A cancelled dialog, a blank name or a name already in the grid adds nothing.
            if (string.IsNullOrEmpty(name) || _propToCol.ContainsKey(name)) return;
            AddProperty(name);
        }

        /// <summary>
        /// Adds the column to the table and the grid. Each row gets its original value and no
        /// state, so the new column counts as unchanged. None of this goes into the undo history.
        /// </summary>
        private void AddProperty(string name)
        {
            _suspend = true;
            _props.Add(name);
            AddDataColumns(name);
            string col = _propToCol[name];
            foreach (DataRow dr in _table.Rows)
            {
                var r = RowOf(dr);
                r.Values.TryGetValue(name, out var pv);
                _orig[(r.Key, name)] = pv?.Raw;
                dr[col] = pv?.Raw ?? "";
                dr[col + "_s"] = "";
            }
            _suspend = false;
            AddGridColumn(name);
        }

        private void OnRenameProp(object sender, RoutedEventArgs e)
        {
            if (_table == null) return;
            var dlg = FormDialog.Ask(L.T("PS.RenameProp"), L.T("PS.RenameDesc"), width: 480,
                new FormField { Key = "o", Label = L.T("PS.OldName"), Kind = FieldKind.Dropdown, Options = _props.ToList(), Required = true },
                new FormField { Key = "n", Label = L.T("PS.NewName"), Required = true });
            if (dlg == null) return;
            string oldName = dlg["o"], newName = dlg["n"].Trim();
            if (oldName == newName) return;
            // The target property is created if missing. When it already exists, its buffered
            // values are overwritten for the rows handled below.
            if (!_propToCol.ContainsKey(newName)) AddProperty(newName);
            int n = 0;
            Batch(() =>
            {
                foreach (DataRowView drv in _table.DefaultView)
                {
                    // Only visible rows where the old property originally existed are renamed. The
                    // current buffered value, edits included, is copied before the old cell is
                    // marked for deletion.
                    _orig.TryGetValue(((string)drv.Row[ColKey], oldName), out string o);
                    if (o == null) continue;
                    // Copy value into the new property and mark the old one for deletion.
                    SetCell(drv.Row, newName, CellValue(drv.Row, oldName));
                    MarkDelete(drv.Row, oldName);
                    n++;
                }
            });
            StatusText.Text = L.F("PS.Renamed", n);
        }

        private void OnDeleteCells(object sender, RoutedEventArgs e)
        {
            if (!RequireSelection(out var cells)) return;
            // Each selected cell is marked for deletion from the document; cells that never
            // existed are only cleared.
            Batch(() => { foreach (var (r, p) in cells) MarkDelete(r, p); });
        }

        // ────────────────── Copy / paste / keys ──────────────────

        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            // While an editor has focus, keys keep their normal text-editing meaning and none of
            // the shortcuts below run.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox) return; // edit control has focus
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control) { Paste(); e.Handled = true; return; }
            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) { Undo(); e.Handled = true; return; }
            if (e.Key == Key.Delete)
            {
                var cells = SelectedPropCells();
                if (cells.Count > 0)
                {
                    // Delete clears the selected buffers, which becomes a Set to an empty value.
                    // It does not remove the property; OnDeleteCells does that.
                    Batch(() => { foreach (var (r, p) in cells) SetCell(r, p, ""); });
                    e.Handled = true;
                }
            }
        }

        private void Paste()
        {
            if (_table == null || !Clipboard.ContainsText()) return;
            // Trailing line breaks are trimmed so the final newline a spreadsheet copy adds does
            // not become an empty extra row. Lines split on CRLF or LF, and cells on tabs.
            string txt = Clipboard.GetText().TrimEnd('\r', '\n');
            var lines = txt.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => l.Split('\t')).ToArray();
            if (!(Grid.CurrentCell.Item is DataRowView) || Grid.CurrentCell.Column == null)
            {
                Msg.Info(L.T("PS.SelectCells")); return;
            }
            // Anchor at current cell; expand rectangularly. Single value onto multi-selection = fill.
            var visibleRows = _table.DefaultView.Cast<DataRowView>().ToList();
            int rowIndex = visibleRows.IndexOf((DataRowView)Grid.CurrentCell.Item);
            // Columns are taken in display order, so pasting follows what the user sees after
            // reordering columns.
            var orderedCols = Grid.Columns.OrderBy(c => c.DisplayIndex).ToList();
            int colIndex = orderedCols.IndexOf(Grid.CurrentCell.Column);
            var sel = SelectedPropCells();
            // One value pasted onto several selected cells fills every selected cell instead of
            // only the current one.
            if (lines.Length == 1 && lines[0].Length == 1 && sel.Count > 1)
            {
                Batch(() => { foreach (var (r, p) in sel) SetCell(r, p, lines[0][0]); });
                return;
            }
            Batch(() =>
            {
                // The block is anchored at the current cell. Example: a 2-by-3 block at visible
                // row 4 and display column 2 fills rows 4 and 5, columns 2 to 4. Anything past the
                // last visible row or column is dropped.
                for (int i = 0; i < lines.Length && rowIndex + i < visibleRows.Count; i++)
                {
                    var dr = visibleRows[rowIndex + i].Row;
                    var cells = lines[i];
                    for (int j = 0; j < cells.Length && colIndex + j < orderedCols.Count; j++)
                    {
                        // Fixed columns inside the block are skipped, but they still use up their
                        // position, so later values stay aligned with the source.
                        if (!_gridColToProp.TryGetValue(orderedCols[colIndex + j], out string prop)) continue;
                        SetCell(dr, prop, cells[j]);
                    }
                }
            });
        }

        // ────────────────── Filter ──────────────────

        private void OnFilter(object sender, TextChangedEventArgs e)
        {
            if (_table == null) return;
            // Escapes the text for DataView LIKE syntax. Quotes are doubled, and "[", "%" and "*"
            // are bracketed so they match literally.
            string q = (FilterBox.Text ?? "").Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
            // A row is kept when its File text or Scope label contains the text. Empty input
            // removes the filter.
            _table.DefaultView.RowFilter = q.Length == 0 ? "" : "File LIKE '%" + q + "%' OR Scope LIKE '%" + q + "%'";
            UpdateStatus();
        }

        // ────────────────── Import / export ──────────────────

        private void OnExportExcel(object sender, RoutedEventArgs e)
        {
            if (_table == null) return;
            string path = FormDialog.PickSave("PropertyStudio_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx", L.T("Common.ExcelFilter") + "|*.xlsx");
            if (path == null) return;
            Msg.Guard(() =>
            {
                var x = new XlsxWriter();
                var sh = x.AddSheet("PropertyStudio");
                // The leading "#Path" and "#Scope" columns hold the document path and scope key
                // that import uses to find rows again. Only visible rows are written, with their
                // buffered values.
                var header = new List<string> { "#Path", "#Scope", L.T("Common.File"), L.T("PS.Scope"), L.T("PS.Level"), L.T("PS.Qty") };
                header.AddRange(_props);
                sh.Header(header.ToArray());
                foreach (DataRowView drv in _table.DefaultView)
                {
                    var r = RowOf(drv.Row);
                    // Qty is written as an empty cell when not positive, as in the grid.
                    var row = new List<object> { r.File.Path, r.Scope.Key, r.File.FileName, r.ScopeLabel, r.File.LevelNo, r.File.Qty > 0 ? (object)r.File.Qty : null };
                    row.AddRange(_props.Select(p => CellValue(drv.Row, p)));
                    sh.AppendRow(row);
                }
                sh.ColumnWidth(0, 10); sh.ColumnWidth(1, 10); sh.AutoFit(60);
                x.Save(path);
                // The saved workbook is opened with the system's default handler for .xlsx.
                Process.Start(path);
            });
        }

        private void OnImportExcel(object sender, RoutedEventArgs e)
        {
            if (_table == null) { Msg.Info(L.T("PS.LoadFirst")); return; }
            string path = FormDialog.PickOpen(null, L.T("Common.ExcelFilter") + "|*.xlsx;*.csv");
            if (path == null) return;
            List<Dictionary<string, string>> data;
            try { data = XlsxReader.ReadTable(path); } catch (Exception ex) { Msg.Error(L.T("PS.ImportFailed"), ex); return; }
            // The first record must have a "#Path" column, or the file is rejected as not being an
            // export.
            if (!data.Any() || !data[0].ContainsKey("#Path")) { Msg.Warn(L.T("PS.ImportFormat")); return; }
            // The same names used in the export header are ignored as properties, including the
            // localized ones.
            var skip = new HashSet<string> { "#Path", "#Scope", L.T("Common.File"), L.T("PS.Scope"), L.T("PS.Level"), L.T("PS.Qty") };
            int changed = 0, unmatched = 0;
            Batch(() =>
            {
                foreach (var rec in data)
                {
                    // The lookup key is the document key, "|", and the scope key. Records with no
                    // matching row are only counted.
                    string key = SwDocs.Key(rec["#Path"]) + "|" + (rec.TryGetValue("#Scope", out string s) ? s : "");
                    var dr = _table.Rows.Cast<DataRow>().FirstOrDefault(x => (string)x[ColKey] == key);
                    if (dr == null) { unmatched++; continue; }
                    foreach (var kv in rec)
                    {
                        if (skip.Contains(kv.Key) || string.IsNullOrWhiteSpace(kv.Key)) continue;
                        // A column that is not yet in the grid becomes a new property, added
                        // outside undo. A cell is written, and counted, only when its value
                        // differs from the buffer.
                        if (!_propToCol.ContainsKey(kv.Key)) AddProperty(kv.Key);
                        if (CellValue(dr, kv.Key) != (kv.Value ?? "")) { SetCell(dr, kv.Key, kv.Value ?? ""); changed++; }
                    }
                }
            });
            Msg.Info(L.F("PS.Imported", changed, unmatched));
        }

        // ────────────────── Apply ──────────────────

        private int PendingCount()
        {
            if (_table == null) return 0;
            int n = 0;
            foreach (DataRow dr in _table.Rows)
                foreach (string col in _propToCol.Values)
                    if (!string.IsNullOrEmpty(dr[col + "_s"] as string)) n++;
            return n;
        }

        /// <summary>
        /// Walks every table row, filtered or not, and turns each cell with a state into a
        /// PsChange. Required fields are checked in the same pass.
        /// </summary>
        private List<PsChange> CollectChanges(out List<string> missingRequired)
        {
            var changes = new List<PsChange>();
            missingRequired = new List<string>();
            var requiredFields = _profile.Columns.Where(f => f.Required).ToList();
            foreach (DataRow dr in _table.Rows)
            {
                var row = RowOf(dr);
                foreach (string prop in _props)
                {
                    string col = _propToCol[prop];
                    string st = dr[col + "_s"] as string;
                    if (!string.IsNullOrEmpty(st))
                    {
                        PsField fd = _profile.Columns.FirstOrDefault(f => f.Name == prop);
                        changes.Add(new PsChange { Path = row.File.Path, Scope = row.Scope, Property = prop,
                                                Value = (dr[col] as string) ?? "", Kind = st == "2" ? PsChangeKind.Delete : PsChangeKind.Set,
                                                Type = row.Values.TryGetValue(prop, out _) || fd == null ? (int?)null
                                                       : SwProps.TypeFromName(fd.Type == "List" ? "Text" : fd.Type) });
                    }
                }
                // A required field is reported when its scope fits the row, it is in the grid, and
                // the buffered value is blank. The entry reads "file / scope → field".
                foreach (var f in requiredFields)
                    if (ScopeMatches(f.Scope, row.Scope) && _propToCol.ContainsKey(f.Name) && string.IsNullOrWhiteSpace(CellValue(dr, f.Name)))
                        missingRequired.Add(row.File.FileName + " / " + row.ScopeLabel + " → " + f.Display);
            }
            return changes;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Committing first makes an edit still open in a cell part of the changes.
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
            var changes = CollectChanges(out var missing);
            if (changes.Count == 0) return;
            // Up to 12 missing entries are listed; the user may still go on.
            if (missing.Count > 0 && !Msg.Confirm(L.F("PS.RequiredMissing", missing.Count, string.Join("\n", missing.Take(12))) + "\n\n" + L.T("PS.ContinueAnyway"))) return;
            // Files are counted by path without regard to case.
            int files = changes.Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (!Msg.Confirm(L.F("PS.ConfirmApply", changes.Count, files))) return;
            // One PsFile per path, the first loaded, taken without regard to case.
            var filesByPath = _rows.Select(r => r.File).GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            JobRunner.Run(L.T("PS.Applying"), ctx => PsEngine.Apply(changes, filesByPath, _profile, ctx), false);
            // Reloading the same request rebuilds the table from the saved documents, clearing
            // states, originals and undo.
            if (_lastRequest != null)
                Load(_lastRequest); // reload so nothing looks stuck-edited
        }

        private void UpdateStatus()
        {
            int n = PendingCount();
            ChangesText.Text = n > 0 ? L.F("PS.PendingChanges", n) : "";
            ApplyButton.IsEnabled = n > 0;
            if (_table == null) { StatusText.Text = L.T("PS.Ready"); return; }
            // Shows visible row count, distinct document paths among all loaded rows, and property
            // column count.
            StatusText.Text = L.F("PS.Status", _table.DefaultView.Count, _rows.Select(r => r.File.Path).Distinct().Count(), _props.Count);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (PendingCount() > 0)
            {
                // 3-way: Yes → apply then close; No → discard and close; Cancel → stay open.
                var r = Msg.Ask(L.T("PS.CloseUnsaved"));
                if (r == null) { e.Cancel = true; return; }
                if (r == true)
                {
                    // After Apply, the window closes only if no pending state is left. Declining
                    // either confirmation inside OnApply leaves the edits pending and keeps the
                    // window open.
                    OnApply(null, null);
                    if (PendingCount() > 0) { e.Cancel = true; return; }
                }
            }
            base.OnClosing(e);
        }

        private void OnSettings(object sender, RoutedEventArgs e)
        {
            if (new ProfileWindow(_profile).ShowDialogOwned() == true)
            {
                // The profile is read again after the dialog confirms. The table is rebuilt only
                // when nothing is pending; otherwise the new settings take effect at the next load
                // or revert.
                _profile = PsProfile.Load();
                if (_table != null && PendingCount() == 0) BuildTable();
            }
        }
    }
}
