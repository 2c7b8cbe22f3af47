/*
 * Builds WPF elements in code for the settings and tool windows. Brushes and styles are looked up
 * in SofaWindow.Theme by key, and every button click runs through Msg.Guard. Form rows, combo
 * boxes and data grids are put together from plain values. Visible texts come from L.T, and each
 * combo box keeps a stored key separate from the translated text it shows. Tables get their
 * columns from the DataTable's own column types and are bound to its DefaultView. LocationEditor
 * keeps the radio button and text box that Build creates, so Save can read them only after Build
 * has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace NorroBex.Modules.BomCraft
{
    /// <summary>
    /// Small building blocks for the code-built windows (BomCraft, DesignCheck, PackFlow):
    /// theme lookups, buttons, form rows, tables, the profile bar and the settings-location editor.
    /// </summary>
    internal static class UiKit
    {
        // ---- theme ----
        public static Brush B(string key) => SofaWindow.Theme[key] as Brush ?? Brushes.Black;
        /// <summary>
        /// Unlike B there is no fallback here. A missing key, or a resource that is not a Style,
        /// gives null, and WPF then uses the control's default style.
        /// </summary>
        public static Style S(string key) => SofaWindow.Theme[key] as Style;

        // ---- buttons and bars ----
        public static Button Tool(string text, Action click, string tip = null)
        {
            // The right margin of 6 spaces out buttons placed side by side in a Toolbar. A null
            // tip means no tooltip is shown.
            var b = new Button { Content = text, Style = S("ToolButton"), ToolTip = tip, Margin = new Thickness(0, 0, 6, 0) };
            // The action is not called directly; each click hands it to Msg.Guard.
            b.Click += (s, e) => Msg.Guard(click);
            return b;
        }

        /// <summary>
        /// Has no margin, unlike Tool, so any spacing around it is up to the caller.
        /// </summary>
        public static Button Primary(string text, Action click)
        {
            var b = new Button { Content = text, Style = S("PrimaryButton") };
            b.Click += (s, e) => Msg.Guard(click);
            return b;
        }

        /// <summary>
        /// Only the left margin can be set, which spaces a button from the element before it in a
        /// horizontal row.
        /// </summary>
        public static Button Plain(string text, Action click, double leftMargin = 0)
        {
            var b = new Button { Content = text, Margin = new Thickness(leftMargin, 0, 0, 0) };
            b.Click += (s, e) => Msg.Guard(click);
            return b;
        }

        public static StackPanel Toolbar(params UIElement[] items)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // Null entries are skipped, so callers can pass a conditional button as null instead
            // of building a separate array.
            foreach (var it in items) if (it != null) bar.Children.Add(it);
            return bar;
        }

        /// <summary>
        /// An empty Border of fixed width that acts as a horizontal spacer in a toolbar.
        /// </summary>
        public static FrameworkElement Gap(double width) => new Border { Width = width };

        /// <summary>
        /// The vertical scrollbar appears only when the content is taller than the viewer, and the
        /// right padding of 12 keeps the content clear of it.
        /// </summary>
        public static ScrollViewer Scroll(UIElement content)
            => new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 12, 0) };

        /// <summary>Coloured header band: title and a muted subtitle line.</summary>
        public static Border HeaderBand(string title, string subtitle)
        {
            // The subtitle is added only when it is non-empty, so a band without one shows just
            // the title line.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, Style = S("Title") });
            if (!string.IsNullOrEmpty(subtitle))
                stack.Children.Add(new TextBlock { Text = subtitle, Style = S("Subtitle"), TextWrapping = TextWrapping.Wrap });
            // Only the bottom edge gets a 1-pixel border, which separates the band from the
            // content below it.
            return new Border { Child = stack, Background = B("Surface"), BorderBrush = B("Border"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 12, 16, 12) };
        }

        // ---- texts ----
        public static TextBlock Section(string title)
            => new TextBlock { Text = (title ?? "").ToUpper(L.Culture), Style = S("SectionHeader"), Margin = new Thickness(0, 12, 0, 4) };

        /// <summary>
        /// MaxWidth 760 with left alignment makes long help text wrap at that width even in a wide
        /// window.
        /// </summary>
        public static TextBlock Help(string text)
            => new TextBlock { Text = text, Foreground = B("TextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };

        /// <summary>
        /// Smaller (11) and more muted than Help, for short remarks under a field.
        /// </summary>
        public static TextBlock Hint(string text)
            => new TextBlock { Text = text, Foreground = B("TextSubtle"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };

        // ---- form controls ----
        /// <summary>Label (fixed width) + control + optional hint on one line.</summary>
        public static StackPanel Row(string label, FrameworkElement control, double labelWidth = 200, string hint = null)
        {
            // The label has a fixed width (200 by default), so controls in consecutive rows that
            // use the same labelWidth line up in one column.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = label, Width = labelWidth, Style = S("FieldLabel"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            // This overwrites any VerticalAlignment the caller set on the control, centring it
            // against the label.
            control.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(control);
            // The hint is capped at 380 wide so it wraps beside the control instead of widening
            // the row.
            if (!string.IsNullOrEmpty(hint))
                row.Children.Add(new TextBlock { Text = hint, Foreground = B("TextSubtle"), FontSize = 11, Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 });
            return row;
        }

        public static CheckBox Check(string label, bool isChecked = false)
            => new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 3, 0, 3) };

        /// <summary>
        /// A null value becomes an empty text box rather than an unset Text.
        /// </summary>
        public static TextBox Text(string value, double width)
            => new TextBox { Text = value ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left };

        /// <summary>(stored key, translated label) pairs: label = L.T(prefix + key).</summary>
        public static KeyValuePair<string, string>[] Pairs(string prefix, params string[] keys)
            => keys.Select(k => new KeyValuePair<string, string>(k, L.T(prefix + k))).ToArray();

        /// <summary>
        /// Shows each pair's Value and reports its Key through SelectedValue, which is what
        /// Value(ComboBox) reads back.
        /// </summary>
        public static ComboBox Combo(IEnumerable<KeyValuePair<string, string>> items, string selectedKey, double width = 180)
        {
            // The items are enumerated once into a list, so the search below and the ItemsSource
            // see the same sequence.
            var list = items.ToList();
            var cb = new ComboBox { ItemsSource = list, SelectedValuePath = "Key", DisplayMemberPath = "Value", Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            // The key match ignores case.
            int i = list.FindIndex(p => string.Equals(p.Key, selectedKey, StringComparison.OrdinalIgnoreCase));
            // When there is no match (i = -1) or selectedKey is null, the first item is selected;
            // only an empty list gives -1. Example with keys mm and cm: "CM" selects index 1,
            // while "ft" falls back to index 0.
            cb.SelectedIndex = list.Count == 0 ? -1 : Math.Max(0, i);
            return cb;
        }

        /// <summary>
        /// Builds the pairs with Pairs, so each label is L.T(prefix + key).
        /// </summary>
        public static ComboBox Combo(string prefix, string[] keys, string selectedKey, double width)
            => Combo(Pairs(prefix, keys), selectedKey, width);

        /// <summary>The stored key of the selected pair, or null.</summary>
        public static string Value(ComboBox box) => box?.SelectedValue as string;

        /// <summary>
        /// delta is an index offset (-1 moves up one place, +1 down one place).
        /// </summary>
        public static void Move<T>(ObservableCollection<T> list, T item, int delta)
        {
            if (list == null || item == null) return;
            // i is -1 when the item is not in the list.
            int i = list.IndexOf(item), j = i + delta;
            // A missing item or a target outside the list does nothing. Example: with 3 items,
            // moving the first by -1 gives j = -1 and is ignored.
            if (i < 0 || j < 0 || j >= list.Count) return;
            list.Move(i, j);
        }

        // ---- tables ----
        public static DataGrid Table(DataTable table, IDictionary<string, double> widths, bool readOnly)
        {
            // Users can never add or delete rows here; readOnly only controls cell editing.
            // Extended mode allows selecting several rows with Ctrl and Shift.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false, IsReadOnly = readOnly, CanUserAddRows = false, CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended, HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, HorizontalGridLinesBrush = B("Border")
            };
            // A null table returns an empty grid, which can be filled later with Bind.
            if (table != null) Bind(grid, table, widths);
            return grid;
        }

        /// <summary>One column per DataTable column (caption as header); "_" columns are working data and stay hidden.</summary>
        public static void Bind(DataGrid grid, DataTable table, IDictionary<string, double> widths)
        {
            // Existing columns are removed first, so binding again to another table replaces them
            // instead of appending.
            grid.Columns.Clear();
            foreach (DataColumn c in table.Columns)
            {
                // Columns whose names start with "_" get no grid column, but their values stay in
                // the bound rows.
                if (c.ColumnName.StartsWith("_")) continue;
                // The indexer path "[name]" reads that column's value from each DataRowView of the
                // view.
                var binding = new Binding("[" + c.ColumnName + "]");
                DataGridColumn col;
                // bool columns become check boxes, columns of any ImageSource-compatible type
                // become Image cells, and everything else becomes a text column.
                if (c.DataType == typeof(bool))
                    col = new DataGridCheckBoxColumn { Binding = binding };
                else if (typeof(ImageSource).IsAssignableFrom(c.DataType))
                {
                    // The cell template is built in code with FrameworkElementFactory. Uniform
                    // stretch keeps the image's aspect ratio inside the cell.
                    var img = new FrameworkElementFactory(typeof(Image));
                    img.SetBinding(Image.SourceProperty, binding);
                    img.SetValue(Image.StretchProperty, Stretch.Uniform);
                    col = new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = img } };
                }
                else
                    col = new DataGridTextColumn { Binding = binding };
                // Falls back to ColumnName when the caption is empty.
                col.Header = string.IsNullOrEmpty(c.Caption) ? c.ColumnName : c.Caption;
                // Widths are looked up by ColumnName, not by caption; columns without an entry
                // keep the grid's default width.
                if (widths != null && widths.TryGetValue(c.ColumnName, out double w)) col.Width = new DataGridLength(w);
                grid.Columns.Add(col);
            }
            // Binding to DefaultView means sorting and filtering on that view show up in the grid.
            grid.ItemsSource = table.DefaultView;
        }

        // ---- profile bar ----
        /// <summary>Bottom bar of a settings window: export / import a JSON profile, Save and Cancel.</summary>
        public static DockPanel ProfileBar(Window owner, string defaultFileName, Func<object> collect, Action<string> import, Action save)
        {
            // LastChildFill is off so the last child added (Save) keeps its own size. Export and
            // Import use the default Left dock, while Save and Cancel are docked right.
            var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var export = new Button { Content = L.T("Common.ExportProfile") };
            export.Click += (s, e) =>
            {
                // A cancelled dialog gives null and nothing happens. collect is called only after
                // a path has been chosen, so the profile is gathered at export time.
                var path = FormDialog.PickSave(defaultFileName, L.T("Common.ProfileFilter") + "|*.json");
                if (path != null) Msg.Guard(() => SettingsStore.Export(collect(), path));
            };
            var imp = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            imp.Click += (s, e) =>
            {
                var path = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
                // The import action receives only the chosen path; reading the file and applying
                // it are up to the caller.
                if (path != null) Msg.Guard(() => import(path));
            };
            // IsDefault lets Enter trigger Save.
            var ok = new Button { Content = L.T("Common.Save"), Style = S("PrimaryButton"), IsDefault = true };
            ok.Click += (s, e) => Msg.Guard(save);
            // Cancel has no click handler. Its IsCancel flag makes it the window's cancel button,
            // which Escape also triggers.
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // Right-docked children are placed from the right edge in the order they are added.
            // Because cancel is added before ok, Cancel ends up rightmost and Save sits to its
            // left.
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(ok, Dock.Right);
            bar.Children.Add(export);
            bar.Children.Add(imp);
            bar.Children.Add(cancel);
            bar.Children.Add(ok);
            return bar;
        }

        // ---- plain helpers ----
        /// <summary>Lines / ";"-separated items, trimmed, empties dropped.</summary>
        public static List<string> SplitList(string text)
            => (text ?? "").Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        /// <summary>
        /// Reads the trimmed text with invariant culture. Null, empty, non-integer or overflowing
        /// text all give the fallback. Example: " 12 " gives 12, while "1.5" gives the fallback.
        /// </summary>
        public static int ParseInt(string s, int fallback)
            => int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;

        /// <summary>Accepts both "1.5" and "1,5".</summary>
        public static double ParseDouble(string s, double fallback)
            => double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;

        /// <summary>
        /// A path that does not exist does nothing, and any exception from Process.Start is
        /// swallowed, so the caller never learns whether the file opened.
        /// </summary>
        public static void OpenFile(string file)
        {
            try { if (File.Exists(file)) System.Diagnostics.Process.Start(file); } catch { }
        }

        public static void OpenFolder(string folder)
        {
            // The folder is wrapped in quotes so that a path with spaces reaches explorer.exe as
            // one argument.
            try { if (Directory.Exists(folder)) System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); } catch { }
        }

        public static ImageSource ToImage(byte[] png)
        {
            // Null or empty input gives null without trying to decode it.
            if (png == null || png.Length == 0) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole stream at EndInit, so the image no longer needs the
                // MemoryStream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(png);
                bmp.EndInit();
                // Freezing makes the bitmap read-only, which lets it be shared across threads. Any
                // decoding error is caught below and gives null.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>Settings-location tab: local folder or a shared (network) folder for the whole team.</summary>
        internal sealed class LocationEditor
        {
            /// <summary>
            /// Identifies the settings set passed to SettingsLocation; _name is used only in the
            /// section title.
            /// </summary>
            private readonly string _product;
            private readonly string _name;
            /// <summary>
            /// Both fields stay null until Build runs, and Save relies on that to tell whether the
            /// tab was ever shown.
            /// </summary>
            private RadioButton _shared;
            private TextBox _folder;

            public LocationEditor(string product, string name) { _product = product; _name = name; }

            public UIElement Build(string helpText)
            {
                var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                // The section title combines the translated caption with this editor's name.
                panel.Children.Add(Section(L.T("Common.SettingsLocation") + " · " + _name));
                panel.Children.Add(Help(helpText));
                // The stored shared folder is read once, when the tab is built. Null or empty
                // means the local folder is in use.
                var shared = SettingsLocation.GetSharedFolder(_product);
                // The local option is not kept in a field. Save only checks whether _shared is
                // checked, because radio buttons in the "loc" group exclude each other.
                panel.Children.Add(new RadioButton
                {
                    Content = L.T("Common.SettingsLocal") + "  (" + SettingsLocation.DefaultFolder(_product) + ")",
                    IsChecked = string.IsNullOrEmpty(shared), GroupName = "loc", Margin = new Thickness(0, 3, 0, 3)
                });
                _shared = new RadioButton { Content = L.T("Common.SettingsShared"), IsChecked = !string.IsNullOrEmpty(shared), GroupName = "loc", Margin = new Thickness(0, 3, 0, 3) };
                panel.Children.Add(_shared);
                var row = new DockPanel { Margin = new Thickness(22, 6, 0, 0), Width = 560, HorizontalAlignment = HorizontalAlignment.Left };
                var browse = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
                DockPanel.SetDock(browse, Dock.Right);
                // Starts with the stored shared folder, or empty text when there is none.
                _folder = new TextBox { Text = shared ?? "" };
                browse.Click += (s, e) =>
                {
                    // The folder picker opens at the folder currently typed in. A null result
                    // (cancelled) leaves both the text and the selected option unchanged.
                    var path = FormDialog.PickFolder(_folder.Text);
                    if (path == null) return;
                    _folder.Text = path;
                    // Choosing a folder also switches the choice to shared, so the picked path is
                    // actually used on Save.
                    _shared.IsChecked = true;
                };
                row.Children.Add(browse);
                row.Children.Add(_folder);
                panel.Children.Add(row);
                return panel;
            }

            /// <summary>Stores the choice; nothing happens when the tab was never built.</summary>
            public void Save()
            {
                // The tab was never built, so the stored location is left as it is.
                if (_shared == null) return;
                // The local option, or shared with a blank or whitespace-only path, stores null,
                // which means the local folder. Otherwise the trimmed path is stored.
                var folder = _shared.IsChecked == true ? _folder.Text.Trim() : null;
                SettingsLocation.SetSharedFolder(_product, string.IsNullOrWhiteSpace(folder) ? null : folder);
            }
        }
    }
}
