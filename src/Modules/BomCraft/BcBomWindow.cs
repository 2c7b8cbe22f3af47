/*
 * Shows the BOM of the active assembly as a grid in a window. Load reads the controls and settings
 * into a BcBomRequest, runs BcBomEngine.Build under JobRunner and keeps the result in _result.
 * Rebind arranges that result by the chosen BOM type into _rows and a DataTable bound to the grid.
 * ApplyFilter narrows the table's view and UpdateStatus summarises the result. A hidden _idx
 * column ties each table row back to _rows, and _suspend silences the combo handlers while they
 * are refilled. The toolbar adds Excel export, comparison with a spreadsheet, level numbering, ERP
 * export and settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.BomCraft
{
    /// <summary>BOM 브라우저 — 어셈블리 한 대를 선택한 BOM 유형대로 펼쳐 표로 보여준다.</summary>
    internal sealed class BcBomWindow : SofaWindow
    {
        private readonly ISldWorks _app;
        /// <summary>
        /// Replaced with a fresh BcSettings.Load() after the columns or settings dialog closes with
        /// OK.
        /// </summary>
        private BcSettings _s;
        /// <summary>
        /// The document that produced _result; ExportExcel uses it to render the default file name.
        /// </summary>
        private IModelDoc2 _model;
        /// <summary>
        /// Null until the first successful Load; Rebind, UpdateStatus, export and compare all check
        /// it first.
        /// </summary>
        private BcBomResult _result;

        /// <summary>
        /// Column i (named "c" + i) matches _result.Columns[i], followed by the hidden "_idx" and
        /// "_search" columns.
        /// </summary>
        private DataTable _table;
        /// <summary>
        /// Holds rows in arranged order; the "_idx" value of a table row is its position in this
        /// list, even after the grid sorts or filters the view.
        /// </summary>
        private List<BomRow> _rows = new List<BomRow>();

        private readonly ComboBox _typeBox;
        private readonly ComboBox _templateBox;
        private readonly TextBox _multBox;
        private readonly TextBox _filterBox;
        private readonly CheckBox _respectBox;
        private readonly DataGrid _grid;
        private readonly TextBlock _status;
        private readonly TextBlock _subtitle;
        /// <summary>
        /// Set while combos are built or refilled, so selection changes made by code do not trigger
        /// Rebind or OnTemplateChanged.
        /// </summary>
        private bool _suspend;

        public BcBomWindow(ISldWorks app, BcSettings settings)
        {
            _app = app;
            // A null settings object falls back to the defaults before Ensure runs.
            _s = BcSettings.Ensure(settings ?? BcSettings.CreateDefault());

            Title = L.T("BC.Bom.Title") + " — SW+"; Width = 1280; Height = 760; MinWidth = 900; MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip; ShowInTaskbar = true;

            _suspend = true;

            // Items are BomType enum names; SelectedType parses them back and uses Indented if
            // parsing fails.
            _typeBox = UiKit.Combo("BC.BomType.", Enum.GetNames(typeof(BomType)), _s.DefaultBomType.ToString(), 170);
            _typeBox.SelectionChanged += (s, e) => { if (!_suspend) Msg.Guard(Rebind); };

            _templateBox = new ComboBox { Width = 180 };
            FillTemplates();
            _templateBox.SelectionChanged += (s, e) => { if (!_suspend) Msg.Guard(OnTemplateChanged); };

            // The text is parsed only when Load runs, so editing it takes effect on the next load.
            _multBox = new TextBox { Width = 60, Text = "1", ToolTip = L.T("BC.MultiplierHint") };
            _respectBox = new CheckBox { Content = L.T("BC.RespectBom"), IsChecked = _s.RespectBomChildDisplay, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

            _suspend = false;

            var optionsRow = new StackPanel { Orientation = Orientation.Horizontal };
            optionsRow.Children.Add(new TextBlock { Text = L.T("Common.Type"), Style = UiKit.S("FieldLabel"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            optionsRow.Children.Add(_typeBox);
            optionsRow.Children.Add(new TextBlock { Text = L.T("BC.Template"), Style = UiKit.S("FieldLabel"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 6, 0) });
            optionsRow.Children.Add(_templateBox);
            optionsRow.Children.Add(UiKit.Plain(L.T("BC.Columns"), EditColumns, 6));
            optionsRow.Children.Add(new TextBlock { Text = L.T("BC.Multiplier"), Style = UiKit.S("FieldLabel"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 6, 0) });
            optionsRow.Children.Add(_multBox);
            optionsRow.Children.Add(_respectBox);
            var loadBtn = UiKit.Primary(L.T("BC.Load"), Load); loadBtn.Margin = new Thickness(14, 0, 0, 0);
            optionsRow.Children.Add(loadBtn);

            _filterBox = new TextBox { Width = 220, ToolTip = L.T("BC.FilterHint") };
            // Filtering only changes the view of the current table on each keystroke and never
            // rebuilds the BOM.
            _filterBox.TextChanged += (s, e) => ApplyFilter();

            var toolbar = UiKit.Toolbar(
                _filterBox,
                UiKit.Gap(12),
                UiKit.Tool(L.T("BC.ExportExcel"), ExportExcel, L.T("BC.ExportExcelHint")),
                UiKit.Tool(L.T("BC.CompareBtn"), Compare, L.T("BC.CompareHint")),
                UiKit.Gap(10),
                UiKit.Tool(L.T("BC.Cmd.Level"), LevelNumbering, L.T("BC.Cmd.LevelHint")),
                UiKit.Tool(L.T("BC.Cmd.Erp"), ErpExport, L.T("BC.Cmd.ErpHint")),
                UiKit.Gap(10),
                UiKit.Tool(L.T("Common.Settings"), OpenSettings, null));
            toolbar.Margin = new Thickness(0, 8, 0, 0);

            _subtitle = new TextBlock { Style = UiKit.S("Subtitle") };
            var headerStack = new StackPanel();
            var titleRow = new DockPanel();
            titleRow.Children.Add(new TextBlock { Text = L.T("BC.Bom.Title"), Style = UiKit.S("Title"), Margin = new Thickness(0, 0, 14, 0) });
            titleRow.Children.Add(_subtitle);
            headerStack.Children.Add(titleRow);
            headerStack.Children.Add(new Border { Height = 8 });
            headerStack.Children.Add(optionsRow);
            headerStack.Children.Add(toolbar);

            var header = new Border
            {
                Background = UiKit.B("Surface"), BorderBrush = UiKit.B("Border"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 10, 14, 10), Child = headerStack
            };

            _status = new TextBlock { Foreground = UiKit.B("TextMuted") };
            var footer = new Border
            {
                Background = UiKit.B("Surface"), BorderBrush = UiKit.B("Border"), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 6, 14, 6), Child = _status
            };

            _grid = UiKit.Table(null, null, true);
            _grid.FrozenColumnCount = 0;
            _grid.MouseDoubleClick += (s, e) => Msg.Guard(OpenSelected);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(header);
            root.Children.Add(footer);
            root.Children.Add(_grid);
            Content = root;

            // _result is still null here, so the footer shows the not-loaded message.
            UpdateStatus();

            Loaded += (s, e) =>
            {
                var doc = _app?.ActiveDoc as IModelDoc2;
                // Loads automatically only when an assembly is active, and defers the load through
                // the dispatcher so it runs after the Loaded handler returns.
                if (doc != null && doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                    Dispatcher.BeginInvoke(new Action(() => Msg.Guard(Load)));
            };
        }

        // ------------------------------------------------------------------
        // 컨트롤 헬퍼
        // ------------------------------------------------------------------

        private BomType SelectedType => Enum.TryParse(UiKit.Value(_typeBox), out BomType t) ? t : BomType.Indented;

        private BomTemplate SelectedTemplate
        {
            get
            {
                // The Tag holds the template name, so the lookup is by name. With nothing
                // selected, or a name no longer in Templates, the template from CurrentTemplate()
                // is used.
                var name = (_templateBox.SelectedItem as ComboBoxItem)?.Tag as string;
                return _s.Templates.FirstOrDefault(t => t.Name == name) ?? _s.CurrentTemplate();
            }
        }

        private void FillTemplates()
        {
            // Rebuilds the list from the settings and selects the item whose template is the same
            // object as CurrentTemplate(). If none matches, the first item is selected. Callers
            // after construction set _suspend because assigning the selection raises
            // SelectionChanged.
            _templateBox.Items.Clear();
            foreach (var t in _s.Templates)
            {
                var item = new ComboBoxItem { Content = t.Name, Tag = t.Name };
                _templateBox.Items.Add(item);
                if (ReferenceEquals(t, _s.CurrentTemplate())) _templateBox.SelectedItem = item;
            }
            if (_templateBox.SelectedIndex < 0 && _templateBox.Items.Count > 0) _templateBox.SelectedIndex = 0;
        }

        private void OnTemplateChanged()
        {
            // Saves the choice as the active template. A failed save is ignored and the window
            // keeps working with the in-memory settings.
            _s.ActiveTemplate = SelectedTemplate.Name;
            try { _s.Save(); } catch { /* 무시 */ }
            // Reloads only if a BOM is already shown, because the template's columns are read only
            // at load time.
            if (_result != null) Load();
        }

        // ------------------------------------------------------------------
        // 로드 · 바인딩
        // ------------------------------------------------------------------

        private void Load()
        {
            var doc = _app?.ActiveDoc as IModelDoc2;
            if (doc == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            if (doc.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) { Msg.Warn(L.T("Sw.NeedAssembly")); return; }

            // Falls back to 1 for unreadable text and forces zero or negative values to 1. For
            // example "-2" and "0" both become 1, while "2.5" keeps every quantity scaled by 2.5.
            var mult = UiKit.ParseDouble(_multBox.Text, 1d);
            if (mult <= 0) mult = 1d;

            var req = new BcBomRequest
            {
                Model = doc,
                Multiplier = mult,
                RespectBomChildDisplay = _respectBox.IsChecked == true,
                IncludeToolbox = _s.IncludeToolbox,
                IncludeExcludedFromBom = _s.IncludeExcludedFromBom,
                Columns = SelectedTemplate.Columns.Select(c => c.Clone()).ToList()
            };

            // 파일별 속성을 읽는 무거운 수집 단계 — 진행 표시.
            BcBomResult result = null;
            // result stays null unless the job's callback finishes Build. In that case the earlier
            // BOM, model and subtitle are left untouched.
            JobRunner.Run(L.T("BC.Bom.Loading"), ctx => { result = BcBomEngine.Build(_app, req, _s, ctx); }, true);
            if (result == null) return;

            // Window state is replaced only after a successful build, so a failed reload keeps the
            // previous grid.
            _model = doc;
            _result = result;
            _subtitle.Text = Path.GetFileName(doc.GetPathName()) + "  ·  " + SwDocs.ActiveConfigurationName(doc);
            Rebind();
        }

        private void Rebind()
        {
            // Works on the stored result only. Switching the BOM type rearranges the items already
            // read and never re-reads files.
            if (_result == null) { UpdateStatus(); return; }
            var type = SelectedType;
            _rows = BomLogic.Arrange(_result.Items, type);
            var cols = _result.Columns;

            _table = new DataTable();
            var widths = new Dictionary<string, double>();
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                var name = "c" + i;
                Type t = typeof(string);
                // Typed columns let the grid sort numerically. For example, a Mass column becomes
                // double, so 10 sorts after 9 rather than before it.
                if (c.Kind == "Thumbnail") t = typeof(ImageSource);
                else if (c.Kind == "QtyTotal" || c.Kind == "QtyPerParent" || c.Kind == "Mass") t = typeof(double);
                else if (c.Kind == "Level") t = typeof(int);
                else if (c.Kind == "SheetMetal") t = typeof(bool);
                var col = _table.Columns.Add(name, t);
                col.Caption = BcBomEngine.Header(c);
                // A width of zero or less falls back to 120.
                widths[name] = c.Width > 0 ? c.Width : 120;
            }
            _table.Columns.Add("_idx", typeof(int));
            _table.Columns.Add("_search", typeof(string));

            // Built fresh on each Rebind and keyed by item, so an item that appears in several
            // rows has its thumbnail converted only once.
            var thumbCache = new Dictionary<BomItem, ImageSource>();
            for (int r = 0; r < _rows.Count; r++)
            {
                var row = _rows[r];
                var dr = _table.NewRow();
                var search = new StringBuilder();
                for (int i = 0; i < cols.Count; i++)
                {
                    var c = cols[i];
                    if (c.Kind == "Thumbnail")
                    {
                        if (row.Item.Thumbnail != null)
                        {
                            if (!thumbCache.TryGetValue(row.Item, out var img)) thumbCache[row.Item] = img = UiKit.ToImage(row.Item.Thumbnail);
                            // A failed conversion (null image) is cached too and leaves the cell
                            // empty.
                            dr[i] = img is ImageSource ? (object)img : DBNull.Value;
                        }
                        // Thumbnails never add to the search text.
                        continue;
                    }
                    var val = BcBomEngine.Cell(row, c, type);
                    var dc = _table.Columns[i];
                    // Null values, and empty strings headed for a typed column, become empty cells
                    // instead of failing conversion. For example, an empty mass string gives
                    // DBNull in the double column.
                    if (val == null || (val is string sv && sv.Length == 0 && dc.DataType != typeof(string)))
                    {
                        dr[i] = DBNull.Value;
                        continue;
                    }
                    try
                    {
                        // String columns format with the current culture, while typed columns
                        // convert with the invariant culture. A value that cannot convert leaves
                        // the cell empty.
                        dr[i] = dc.DataType == typeof(string) ? Convert.ToString(val, CultureInfo.CurrentCulture) : Convert.ChangeType(val, dc.DataType, CultureInfo.InvariantCulture);
                    }
                    catch { dr[i] = DBNull.Value; }
                    // The raw value goes into the search text even if its cell conversion failed,
                    // so the filter still finds it.
                    search.Append(Convert.ToString(val, CultureInfo.CurrentCulture)).Append(' ');
                }
                // Records the position in _rows so VisibleRows and OpenSelected can map view rows
                // back after sorting or filtering.
                dr["_idx"] = r;
                dr["_search"] = search.ToString();
                _table.Rows.Add(dr);
            }

            UiKit.Bind(_grid, _table, widths);
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (_table == null) { UpdateStatus(); return; }
            var f = _filterBox.Text.Trim();
            // Matches anywhere in the joined row text. For example, typing abc gives _search LIKE
            // '*abc*'. If the escaped text still makes an invalid expression, the filter is
            // cleared instead of throwing.
            try { _table.DefaultView.RowFilter = f.Length == 0 ? "" : "_search LIKE '*" + BcFilter.Escape(f) + "*'"; }
            catch { _table.DefaultView.RowFilter = ""; }
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            if (_result == null) { _status.Text = L.T("BC.Bom.NotLoaded"); return; }
            // Only the visible count reflects the filter. The part and assembly counts are
            // distinct keys over all items, and the quantity sums TotalQty of non-assembly items.
            var visible = _table?.DefaultView.Count ?? 0;
            var parts = _result.Items.Where(i => !i.IsAssembly).Select(i => i.Key).Distinct().Count();
            var asms = _result.Items.Where(i => i.IsAssembly).Select(i => i.Key).Distinct().Count();
            var qty = _result.Items.Where(i => !i.IsAssembly).Sum(i => i.TotalQty);
            _status.Text = L.F("BC.Bom.Status", visible, _rows.Count, parts, asms, BomLogic.FormatQty(qty), BomLogic.FormatQty(_result.Multiplier));
        }

        /// <summary>현재 표시 순서(필터 적용) 그대로의 행 목록.</summary>
        private List<BomRow> VisibleRows()
        {
            if (_table == null) return new List<BomRow>();
            // Follows DefaultView, so both the current sort order and the filter carry into
            // exports.
            return _table.DefaultView.Cast<DataRowView>().Select(v => _rows[(int)v.Row["_idx"]]).ToList();
        }

        private void OpenSelected()
        {
            var view = _grid.SelectedItem as DataRowView;
            if (view == null || _app == null) return;
            var row = _rows[(int)view.Row["_idx"]];
            // Virtual items and paths missing on disk are ignored silently.
            if (row.Item.IsVirtual || !File.Exists(row.Item.Path)) return;
            int errors = 0, warnings = 0;
            // Opens silently in the row's configuration, or an empty name if none, then activates
            // the opened document by file name without rebuilding. The error and warning codes are
            // not examined.
            _app.OpenDoc6(row.Item.Path, (int)SwDocs.TypeFromPath(row.Item.Path), (int)swOpenDocOptions_e.swOpenDocOptions_Silent, row.Item.Config ?? "", ref errors, ref warnings);
            _app.ActivateDoc3(Path.GetFileName(row.Item.Path), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
        }

        // ------------------------------------------------------------------
        // 열 / 설정
        // ------------------------------------------------------------------

        private void EditColumns()
        {
            var win = new BcColumnsWindow(_s, true);
            if (win.ShowDialogOwned() != true) return;
            // Reloads settings from storage rather than reusing _s, then refills the templates
            // under _suspend and reloads the BOM if one is shown.
            _s = BcSettings.Load();
            _suspend = true;
            FillTemplates();
            _suspend = false;
            if (_result != null) Load();
        }

        private void ExportExcel()
        {
            if (_result == null) { Msg.Info(L.T("BC.Bom.NotLoaded")); return; }
            // The name pattern is rendered against the model, with {FileName}_BOM as the fallback,
            // and .xlsx is appended.
            var fileName = BcBomEngine.RenderName(_s.BomFileName, _model, "{FileName}_BOM") + ".xlsx";
            // The save dialog starts in the folder of the top-level assembly.
            var path = FormDialog.PickSave(Path.Combine(Path.GetDirectoryName(_result.Top.Path) ?? "", fileName), "Excel (*.xlsx)|*.xlsx");
            if (path == null) return;
            // Only the visible rows are exported, in their current grid order.
            BcBomEngine.ExportExcel(path, _result, VisibleRows(), SelectedType, _s, L.T("BC.Bom.Title"));
            UiKit.OpenFile(path);
        }

        // ------------------------------------------------------------------
        // 비교 (Excel vs 현재 BOM)
        // ------------------------------------------------------------------

        private void Compare()
        {
            if (_result == null) { Msg.Info(L.T("BC.Bom.NotLoaded")); return; }
            var path = FormDialog.PickOpen(null, L.T("Common.ExcelFilter") + "|*.xlsx;*.csv;*.txt");
            if (path == null) return;

            // Each returned row is a header-to-value map; the first row's keys serve as the list
            // of column choices.
            var list = Sofa.Core.Excel.XlsxReader.ReadTable(path, null, 0);
            if (list.Count == 0) { Msg.Warn(L.T("BC.Compare.Empty")); return; }
            var headers = list[0].Keys.ToList();

            // BOM 쪽 키 후보 — 파일명 또는 현재 열 템플릿의 속성 열
            var bomKeyChoices = new List<(string label, BomColumn col)> { (L.T("BC.Col.FileName"), new BomColumn { Kind = "FileName" }) };
            foreach (var c in _result.Columns.Where(c => c.Kind == "Property" || c.Kind == "Description" || c.Kind == "Material" || c.Kind == "FileNameExt"))
                bomKeyChoices.Add((BcBomEngine.Header(c), c));

            var win = FormDialog.Ask(L.T("BC.Compare.Title"), L.T("BC.Compare.Desc"), 560,
                new FormField { Key = "lk", Label = L.T("BC.Compare.ListKey"), Kind = FieldKind.Choice, Options = headers, Value = headers.FirstOrDefault() },
                new FormField { Key = "lq", Label = L.T("BC.Compare.ListQty"), Kind = FieldKind.Choice, Options = headers, Value = headers.Skip(1).FirstOrDefault() ?? headers.First() },
                new FormField { Key = "bk", Label = L.T("BC.Compare.BomKey"), Kind = FieldKind.Choice, Options = bomKeyChoices.Select(k => k.label).ToList(), Value = bomKeyChoices[0].label },
                new FormField { Key = "po", Label = L.T("BC.Compare.PartsOnly"), Kind = FieldKind.Toggle, Checked = true });
            if (win == null) return;

            var keyCol = bomKeyChoices.First(k => k.label == win["bk"]).col;
            // Quantities come from a fresh parts-only or flat arrangement, independent of the type
            // chosen in the window and of the filter.
            var bomKeyed = BomLogic.Arrange(_result.Items, win.Checked("po") ? BomType.PartsOnly : BomType.Flat).Select(r =>
            {
                string key = keyCol.Kind == "FileName" ? r.Item.FileName
                    : r.Item.Values.TryGetValue(keyCol.Id, out var v) ? Convert.ToString(v, CultureInfo.CurrentCulture) : "";
                return new KeyValuePair<string, double>(key, r.Qty);
            });
            var listKeyed = list.Select(row =>
            {
                row.TryGetValue(win["lk"], out var k);
                row.TryGetValue(win["lq"], out var q);
                // Quantities that cannot be parsed count as 0.
                return new KeyValuePair<string, double>(k, BomLogic.TryParseNumber(q, out var d) ? d : 0);
            });

            var lines = BomCompare.Compare(bomKeyed, listKeyed, 1e-6);
            var table = new DataTable();
            table.Columns.Add("Key").Caption = L.T("BC.Compare.Key");
            table.Columns.Add("Status").Caption = L.T("Common.Status");
            table.Columns.Add("Bom", typeof(double)).Caption = L.T("BC.Compare.BomQty");
            table.Columns.Add("List", typeof(double)).Caption = L.T("BC.Compare.ListQtyCol");
            table.Columns.Add("Diff", typeof(double)).Caption = L.T("BC.Compare.Diff");
            // Non-matching lines come first. OrderBy is stable, so each group keeps the order
            // returned by Compare.
            foreach (var l in lines.OrderBy(x => x.Status == CompareStatus.Match ? 1 : 0))
            {
                var r = table.NewRow();
                r["Key"] = l.Key;
                r["Status"] = L.T("BC.Compare.Status." + l.Status);
                // A quantity missing on one side shows as an empty cell.
                r["Bom"] = (object)l.BomQty ?? DBNull.Value;
                r["List"] = (object)l.ListQty ?? DBNull.Value;
                r["Diff"] = l.Difference;
                table.Rows.Add(r);
            }
            // The summary counts the lines with each of the four comparison statuses.
            var summary = L.F("BC.Compare.Summary", lines.Count(x => x.Status == CompareStatus.Match), lines.Count(x => x.Status == CompareStatus.QtyMismatch), lines.Count(x => x.Status == CompareStatus.MissingInAssembly), lines.Count(x => x.Status == CompareStatus.ExtraInAssembly));
            new BcTableWindow(L.T("BC.Compare.Title"), Path.GetFileName(path) + "  ·  " + summary, table, null, true).ShowDialogOwned();
        }

        // ------------------------------------------------------------------
        // BOM 기능(단계번호 / ERP)과 설정
        // ------------------------------------------------------------------

        private void LevelNumbering()
        {
            // Reloads the BOM only when the command reports true.
            if (BcCommands.LevelNumbering(_app, _s, false)) Load();
        }

        private void ErpExport()
        {
            BcCommands.ErpExport(_app, _s);
        }

        private void OpenSettings()
        {
            // The dialog gets settings freshly loaded from storage rather than the window's _s.
            var win = new BcSettingsWindow(_app, BcSettings.Load());
            if (win.ShowDialogOwned() != true) return;
            // Only the template list and the respect checkbox are refreshed here; other changed
            // settings apply on the next Load.
            _s = BcSettings.Load();
            _suspend = true;
            FillTemplates();
            _respectBox.IsChecked = _s.RespectBomChildDisplay;
            _suspend = false;
        }
    }
}
