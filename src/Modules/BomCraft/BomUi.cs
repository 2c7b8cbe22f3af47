/*
 * Provides the BomCraft settings window, a grid window for viewing and exporting a bill of
 * materials, and the filter and Excel helpers behind that grid. The settings window builds one tab
 * per option group and registers each input control under a string key. On save, Collect reads
 * every key back and writes the values into the settings object the window holds, which is then
 * persisted. Column templates, level numbering and ERP mapping open their own editors, and each of
 * those editors gets that same object. The table window filters its DataTable's default view as
 * the user types. Excel export writes only the rows that view shows and the columns the naming and
 * type rules allow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Core.Util;
using SolidWorks.Interop.sldworks;

namespace NorroBex.Modules.BomCraft
{
    // ====================================================== BomCraft settings window
    // Every BomCraft option lives here (organised under tabs), in addition to the
    // lighter per-command windows — edit whichever is more convenient.
    internal sealed class BcSettingsWindow : SofaWindow
    {
        private readonly ISldWorks _app;
        private readonly BcSettings _s;
        /// <summary>
        /// Created in LevelTab and refreshed by UpdateLevelSummary, so LevelTab must run before any
        /// summary update.
        /// </summary>
        private TextBlock _levelSummary;
        /// <summary>
        /// Maps the keys passed to Reg to their input controls. Collect looks each key up with the
        /// indexer, so a key used there but never registered throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _c = new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// Holds where settings are stored. The profile bar's save action saves it separately from
        /// BcSettings, and before it.
        /// </summary>
        private readonly UiKit.LocationEditor _location = new UiKit.LocationEditor("NorroBex", "BomCraft");

        public BcSettingsWindow(ISldWorks app, BcSettings settings)
        {
            _app = app;
            // Null input falls back to defaults. Every tab reads its starting values from _s, and
            // Collect writes back into the same object.
            _s = BcSettings.Ensure(settings ?? BcSettings.CreateDefault());
            Title = "BomCraft — " + L.T("Common.Settings");
            Width = 900; Height = 660; MinWidth = 720; MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("BC.Set.Bom"), Content = UiKit.Scroll(BomTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("BC.Set.Level"), Content = UiKit.Scroll(LevelTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("BC.Set.Erp"), Content = UiKit.Scroll(ErpTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("BC.Set.Add"), Content = UiKit.Scroll(AddTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("BC.Set.Pdm"), Content = UiKit.Scroll(PdmTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("Common.SettingsLocation"), Content = _location.Build(L.T("BC.Set.LocationHelp")) });

            // The save action stores the location first, then collects and saves the settings,
            // then closes with a true result. Collect and Import are also passed to the profile
            // bar along with the profile file name.
            var bar = UiKit.ProfileBar(this, "BomCraft-profile.json", Collect, Import, delegate
            {
                _location.Save();
                Collect().Save();
                DialogResult = true;
            });
            var root = new DockPanel();
            // The bar is docked and added before the tabs, so the tab control, as the last child,
            // fills the remaining space.
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);
            root.Children.Add(tabs);
            Content = root;
        }

        /// <summary>
        /// Saves the imported file directly and closes the window. The controls are never
        /// collected, so any edits made in this window are dropped.
        /// </summary>
        private void Import(string path)
        {
            var imported = BcSettings.Ensure(SettingsStore.Import<BcSettings>(path));
            imported.Save();
            Msg.Info(L.T("BC.Set.Imported"));
            DialogResult = true;
        }

        /// <summary>
        /// Stores a control under a key and returns it, so it can be nested inline in the layout.
        /// Reusing a key replaces the earlier control.
        /// </summary>
        private T Reg<T>(string key, T control) where T : FrameworkElement
        {
            _c[key] = control;
            return control;
        }

        private UIElement BomTab()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(UiKit.Section(L.T("BC.Set.Bom")));
            // The combo's values are the BomType enum names. Collect parses the selected name back
            // and falls back to TopLevel.
            panel.Children.Add(UiKit.Row(L.T("BC.Set.DefaultType"), Reg("type", UiKit.Combo("BC.BomType.", Enum.GetNames(typeof(BomType)), _s.DefaultBomType.ToString(), 220))));
            panel.Children.Add(Reg("respect", UiKit.Check(L.T("BC.RespectBom"), _s.RespectBomChildDisplay)));
            panel.Children.Add(Reg("toolbox", UiKit.Check(L.T("BC.Set.IncludeToolbox"), _s.IncludeToolbox)));
            panel.Children.Add(Reg("excluded", UiKit.Check(L.T("BC.Set.IncludeExcluded"), _s.IncludeExcludedFromBom)));
            panel.Children.Add(UiKit.Row(L.T("BC.Set.DescriptionProperty"), Reg("desc", UiKit.Text(_s.DescriptionProperty, 220))));
            panel.Children.Add(UiKit.Row(L.T("BC.Set.MaterialProperty"), Reg("mat", UiKit.Text(_s.MaterialProperty, 220)), 240, L.T("BC.Set.MaterialPropertyHint")));
            panel.Children.Add(UiKit.Row(L.T("BC.Set.MassUnit"), Reg("massu", UiKit.Combo(UiKit.Pairs("BC.Unit.", "kg", "g"), _s.MassUnit, 100))));
            panel.Children.Add(UiKit.Row(L.T("BC.Set.MassDecimals"), Reg("massd", UiKit.Text(_s.MassDecimals.ToString(), 60))));
            panel.Children.Add(UiKit.Row(L.T("BC.Set.ThumbSize"), Reg("thumb", UiKit.Text(_s.ThumbnailSize.ToString(), 60))));
            panel.Children.Add(UiKit.Row(L.T("BC.Set.BomFileName"), Reg("bomfile", UiKit.Text(_s.BomFileName, 360)), 240, L.T("BC.Set.FileNameHint")));
            panel.Children.Add(UiKit.Section(L.T("BC.Set.Templates")));
            panel.Children.Add(UiKit.Help(L.T("BC.Set.TemplatesHelp")));
            // The column editor gets _s itself, so any change it makes to that object is included
            // when Save later persists it.
            var templates = UiKit.Plain(L.T("BC.Set.EditTemplates"), delegate { new BcColumnsWindow(_s, false).ShowDialogOwned(); });
            templates.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(templates);
            return panel;
        }

        private UIElement LevelTab()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Children = { UiKit.Help(L.T("BC.Set.LevelHelp")) } };
            _levelSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10), Foreground = UiKit.B("TextMuted") };
            UpdateLevelSummary();
            panel.Children.Add(_levelSummary);
            var edit = UiKit.Plain(L.T("BC.Set.EditLevel"), delegate
            {
                // The level editor works on _s.Level. The summary is rebuilt only when the editor
                // returns true.
                if (BcLevelEngine.EditOptions(_s.Level, false, out _)) UpdateLevelSummary();
            });
            edit.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(edit);
            return panel;
        }

        private void UpdateLevelSummary()
        {
            var l = _s.Level;
            // Formats the sample levels 1, 2, 3 with the current options to show the resulting
            // number style.
            var sample = LevelLogic.Format(new[] { 1, 2, 3 }, l);
            // The quantity property shows as a dash when WriteQty is off. Scope and duplicate mode
            // are shown through localized keys built from their values.
            _levelSummary.Text = L.F("BC.Set.LevelSummary", l.LevelProperty, sample,
                l.WriteQty ? l.QtyProperty : "—", L.T("BC.Scope." + l.Scope), L.T("BC.Dup." + l.DuplicateMode));
        }

        private UIElement ErpTab()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Children = { UiKit.Help(L.T("BC.Set.ErpHelp")) } };
            var folder = new DockPanel { Width = 480, HorizontalAlignment = HorizontalAlignment.Left };
            // A null folder shows as empty, and Collect trims whatever is typed.
            var box = Reg("erpfolder", new TextBox { Text = _s.ErpOutputFolder ?? "" });
            var browse = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            browse.Click += delegate
            {
                var chosen = FormDialog.PickFolder(box.Text);
                // A null result means the folder dialog was cancelled, so the typed path is kept.
                if (chosen != null) box.Text = chosen;
            };
            DockPanel.SetDock(browse, Dock.Right);
            folder.Children.Add(browse);
            folder.Children.Add(box);
            panel.Children.Add(UiKit.Row(L.T("BC.Set.ErpFolder"), folder, 240, L.T("BC.Set.ErpFolderHint")));
            var map = UiKit.Plain(L.T("BC.Set.EditErp"), delegate { new BcErpWindow(_app, _s, false).ShowDialogOwned(); });
            map.HorizontalAlignment = HorizontalAlignment.Left;
            map.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(map);
            return panel;
        }

        private UIElement AddTab()
        {
            var a = _s.Add;
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(UiKit.Help(L.T("BC.Set.AddHelp")));
            panel.Children.Add(UiKit.Row(L.T("BC.Add.CodeColumn"), Reg("acode", UiKit.Text(a.CodeColumn, 200))));
            panel.Children.Add(UiKit.Row(L.T("BC.Add.QtyColumn"), Reg("aqty", UiKit.Text(a.QtyColumn, 200))));
            panel.Children.Add(UiKit.Row(L.T("BC.Add.ConfigColumn"), Reg("acfg", UiKit.Text(a.ConfigColumn, 200))));
            panel.Children.Add(UiKit.Row(L.T("BC.Add.MatchBy"), Reg("amatch", UiKit.Combo(new[]
            {
                new KeyValuePair<string, string>("FileName", L.T("BC.Add.MatchFileName")),
                new KeyValuePair<string, string>("Property", L.T("BC.Add.MatchProperty"))
            }, a.MatchBy, 220))));
            panel.Children.Add(UiKit.Row(L.T("BC.Add.MatchProperty"), Reg("aprop", UiKit.Text(a.MatchProperty, 200))));
            // Folders are shown one per line and split back into a list by UiKit.SplitList on
            // collect. A null list shows as empty.
            var folders = Reg("afolders", new TextBox { Text = string.Join("\r\n", a.SearchFolders ?? new List<string>()), AcceptsReturn = true, Height = 80, Width = 480, HorizontalAlignment = HorizontalAlignment.Left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            panel.Children.Add(UiKit.Row(L.T("BC.Add.Folders"), folders, 240, L.T("BC.Add.FoldersHint")));
            panel.Children.Add(Reg("arec", UiKit.Check(L.T("Sw.Source.IncludeSubfolders"), a.Recursive)));
            panel.Children.Add(Reg("aasm", UiKit.Check(L.T("BC.Add.IncludeAssemblies"), a.IncludeAssemblies)));
            panel.Children.Add(Reg("afirst", UiKit.Check(L.T("BC.Add.UseFirst"), a.UseFirstOnAmbiguous)));
            // Written with the invariant culture, so a spacing of 250.5 appears with a dot in any
            // locale.
            panel.Children.Add(UiKit.Row(L.T("BC.Add.Spacing"), Reg("aspace", UiKit.Text(a.SpacingMm.ToString(CultureInfo.InvariantCulture), 80))));
            panel.Children.Add(UiKit.Row(L.T("BC.Add.PerRow"), Reg("arow", UiKit.Text(a.PerRow.ToString(), 80))));
            return panel;
        }

        private UIElement PdmTab()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    UiKit.Section(L.T("BC.Set.Pdm")),
                    Reg("pco", UiKit.Check(L.T("BC.Set.PdmCheckOut"), _s.PdmAutoCheckOut)),
                    Reg("pci", UiKit.Check(L.T("BC.Set.PdmCheckIn"), _s.PdmCheckInAfter)),
                    UiKit.Row(L.T("BC.Set.PdmComment"), Reg("pcomment", UiKit.Text(_s.PdmCheckInComment, 260)))
                }
            };
            panel.Children.Add(UiKit.Section(L.T("BC.Set.Dm")));
            panel.Children.Add(UiKit.Help(L.T("BC.Set.DmHelp")));
            panel.Children.Add(UiKit.Row(L.T("BC.Set.DmKey"), Reg("dmkey", UiKit.Text(_s.DmLicenseKey, 480))));
            return panel;
        }

        private BcSettings Collect()
        {
            // T returns an empty string when the key's control is not a TextBox. V returns the
            // combo's value, which may be null; in that case a default is used below.
            string T(string k) { var t = _c[k] as TextBox; return t == null ? "" : t.Text; }
            string V(string k) { return UiKit.Value(_c[k] as ComboBox); }
            // Writes into the window's settings object in place and returns that same object.
            var s = _s;
            BomType bt;
            // Unparsable or missing type text falls back to TopLevel.
            s.DefaultBomType = Enum.TryParse(V("type"), out bt) ? bt : BomType.TopLevel;
            s.RespectBomChildDisplay = Flag("respect");
            s.IncludeToolbox = Flag("toolbox");
            s.IncludeExcludedFromBom = Flag("excluded");
            s.DescriptionProperty = T("desc").Trim();
            s.MaterialProperty = T("mat").Trim();
            s.MassUnit = V("massu") ?? "kg";
            // Clamped to 0..6, with 3 when the text does not parse. A parsed 9 becomes 6.
            s.MassDecimals = Math.Max(0, Math.Min(6, UiKit.ParseInt(T("massd"), 3)));
            // Clamped to 24..256, with 64 when the text does not parse. A parsed 10 becomes 24 and
            // 500 becomes 256.
            s.ThumbnailSize = Math.Max(24, Math.Min(256, UiKit.ParseInt(T("thumb"), 64)));
            s.BomFileName = T("bomfile").Trim();
            s.ErpOutputFolder = T("erpfolder").Trim();

            s.Add.CodeColumn = T("acode").Trim();
            s.Add.QtyColumn = T("aqty").Trim();
            s.Add.ConfigColumn = T("acfg").Trim();
            s.Add.MatchBy = V("amatch") ?? "FileName";
            s.Add.MatchProperty = T("aprop").Trim();
            s.Add.SearchFolders = UiKit.SplitList(T("afolders"));
            s.Add.Recursive = Flag("arec");
            s.Add.IncludeAssemblies = Flag("aasm");
            s.Add.UseFirstOnAmbiguous = Flag("afirst");
            // Spacing and per-row count are floored at 1, with defaults of 250 and 10 when the
            // text does not parse. A parsed 0 spacing becomes 1.
            s.Add.SpacingMm = Math.Max(1, UiKit.ParseDouble(T("aspace"), 250));
            s.Add.PerRow = Math.Max(1, UiKit.ParseInt(T("arow"), 10));

            s.PdmAutoCheckOut = Flag("pco");
            s.PdmCheckInAfter = Flag("pci");
            // The check-in comment is kept untrimmed, unlike the other text fields.
            s.PdmCheckInComment = T("pcomment");
            s.DmLicenseKey = T("dmkey").Trim();
            return s;
        }

        /// <summary>
        /// True only for a checked CheckBox. An unchecked or indeterminate box, or a control that
        /// is not a CheckBox, counts as false.
        /// </summary>
        private bool Flag(string k) { var c = _c[k] as CheckBox; return c != null && c.IsChecked == true; }
    }

    // The editable bill of materials. Columns prefixed with an underscore are
    // working data and are excluded from export.
    internal sealed class BcTableWindow : SofaWindow
    {
        /// <summary>
        /// The grid shows and filters this table through its default view, and export reads the
        /// same view.
        /// </summary>
        private readonly DataTable _table;
        private readonly TextBox _filter;

        /// <summary>
        /// With applyText null the window is view-only, with a single Close button. Otherwise that
        /// button reads Cancel, and an apply button, enabled according to canApply, closes with a
        /// true result.
        /// </summary>
        public BcTableWindow(string title, string subtitle, DataTable table, string applyText = null, bool canApply = true)
        {
            // A null table becomes an empty one, so the grid, filter and count still work.
            _table = table ?? new DataTable();
            Title = title + " — SW+";
            Width = 1100; Height = 640; MinWidth = 640; MinHeight = 360;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var grid = UiKit.Table(_table, null, true);
            _filter = new TextBox { Width = 220, ToolTip = L.T("BC.FilterHint") };
            _filter.TextChanged += delegate { ApplyFilter(); };
            var toolbar = UiKit.Toolbar(_filter, UiKit.Gap(10), UiKit.Tool(L.T("BC.ExportExcel"), ExportExcel));
            toolbar.Margin = new Thickness(16, 8, 16, 8);

            var footer = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            // The count is taken once here, so it shows the total number of rows, not those left
            // after filtering.
            footer.Children.Add(new TextBlock { Text = L.F("BC.RowCount", _table.Rows.Count), Foreground = UiKit.B("TextMuted"), VerticalAlignment = VerticalAlignment.Center });
            var close = new Button { Content = applyText == null ? L.T("Common.Close") : L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(close, Dock.Right);
            footer.Children.Add(close);
            if (applyText != null)
            {
                var apply = new Button { Content = applyText, Style = UiKit.S("PrimaryButton"), IsDefault = true, IsEnabled = canApply };
                apply.Click += delegate { DialogResult = true; };
                DockPanel.SetDock(apply, Dock.Right);
                footer.Children.Add(apply);
            }

            var root = new DockPanel();
            var band = UiKit.HeaderBand(title, subtitle);
            DockPanel.SetDock(band, Dock.Top);
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(band);
            root.Children.Add(toolbar);
            root.Children.Add(footer);
            // The docked children are added first, so the grid, added last, fills the remaining
            // area.
            root.Children.Add(grid);
            Content = root;
        }

        /// <summary>
        /// Builds a RowFilter that matches rows where any string column contains the text. For
        /// example, typing it's with a Name column gives [Name] LIKE '*it''s*'. Columns of other
        /// types are not searched.
        /// </summary>
        private void ApplyFilter()
        {
            var text = _filter.Text.Trim();
            // Empty text clears the filter instead of building a match-all expression.
            if (text.Length == 0) { _table.DefaultView.RowFilter = ""; return; }
            var esc = BcFilter.Escape(text);
            var parts = _table.Columns.Cast<DataColumn>()
                .Where(c => c.DataType == typeof(string))
                .Select(c => "[" + c.ColumnName + "] LIKE '*" + esc + "*'");
            // With no string columns the joined expression is empty and nothing is filtered. If
            // the view rejects the expression, the filter is cleared and the exception goes no
            // further.
            try { _table.DefaultView.RowFilter = string.Join(" OR ", parts); }
            catch { _table.DefaultView.RowFilter = ""; }
        }

        private void ExportExcel()
        {
            // Suggests a file name from the window title without its " — SW+" suffix, passed
            // through SafeFileName. A null path means the dialog was cancelled.
            var path = FormDialog.PickSave(TokenTemplate.SafeFileName(Title.Replace(" — SW+", "")) + ".xlsx", "Excel (*.xlsx)|*.xlsx");
            if (path == null) return;
            // Exports the table's current view, so an active filter limits the rows that are
            // written.
            BcFilter.ExportTable(_table, path, L.T("BC.Report"));
            UiKit.OpenFile(path);
        }
    }

    internal static class BcFilter
    {
        /// <summary>
        /// Escapes text for a LIKE pattern in a DataColumn expression. Each *, %, [ and ] is
        /// wrapped in brackets so it matches literally, and a single quote is doubled so it stays
        /// inside the string literal. For example, 50%*a'b becomes 50[%][*]a''b.
        /// </summary>
        public static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']') { sb.Append('[').Append(c).Append(']'); }
                else if (c == '\'') { sb.Append("''"); }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public static void ExportTable(DataTable table, string path, string sheetName)
        {
            var xlsx = new XlsxWriter();
            var sheet = xlsx.AddSheet(sheetName);
            // Leaves out columns whose names start with an underscore and any column whose type is
            // an ImageSource.
            var cols = table.Columns.Cast<DataColumn>().Where(c => !c.ColumnName.StartsWith("_") && !typeof(ImageSource).IsAssignableFrom(c.DataType)).ToList();
            // The header uses the column's caption when one is set, otherwise its name.
            sheet.Header(cols.Select(c => string.IsNullOrEmpty(c.Caption) ? c.ColumnName : c.Caption).ToArray());
            // Iterates the default view, so the current sort and row filter decide which rows are
            // written and in what order.
            foreach (DataRowView rv in table.DefaultView)
                sheet.AppendRow(cols.Select(c => rv.Row[c] == DBNull.Value ? null : rv.Row[c]).ToArray());
            sheet.AutoFit(60);
            xlsx.Save(path);
        }
    }
}
