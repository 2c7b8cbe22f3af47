/*
 * Shows a modal profile editor that works on copies of a PsProfile and writes them back only when
 * the user saves, exports or imports. The constructor clones the column, card and
 * automatic-property lists into observable collections that the DataGrids edit directly, and
 * records option controls in _opts under string keys. Collect later rebuilds a full profile from
 * those collections and controls, on top of a JSON copy of the original. Save stores the settings
 * location first and then the collected profile. Import replaces the profile from a file and
 * ignores the edits made in the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using SolidWorks.Interop.sldworks;

namespace NorroBex.Modules.PropertyStudio
{
    /// <summary>Profile editor: columns, card, automatic properties, options, settings location.</summary>
    internal sealed class ProfileWindow : SofaWindow
    {
        /// <summary>
        /// The profile as passed in; it supplies the initial option values and the base that
        /// Collect copies, and it is never written to directly.
        /// </summary>
        private readonly PsProfile _p;
        /// <summary>
        /// Cloned rows edited by the Columns tab; Collect hands these same row objects to the saved
        /// profile.
        /// </summary>
        private readonly ObservableCollection<PsField> _columns;
        private readonly ObservableCollection<PsField> _card;
        private readonly ObservableCollection<PsAutoProp> _auto;
        /// <summary>
        /// Option controls keyed by the same strings Check/Text register and GetCheck/T read, so a
        /// key renamed in Options must also be renamed in Collect.
        /// </summary>
        private readonly Dictionary<string, Control> _opts = new Dictionary<string, Control>();
        private TextBox _sharedFolder;
        /// <summary>
        /// Both radio buttons share the "loc" group, so checking one clears the other; SaveLocation
        /// reads only _locShared.
        /// </summary>
        private RadioButton _locLocal, _locShared;

        public ProfileWindow(PsProfile profile)
        {
            _p = profile;
            Title = "PropertyStudio — " + L.T("Common.Settings");
            Width = 980; Height = 660; MinWidth = 760; MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            // Cloning means grid edits do not touch the caller's profile, so closing with Cancel
            // discards them.
            _columns = new ObservableCollection<PsField>(profile.Columns.Select(Clone));
            _card = new ObservableCollection<PsField>(profile.CardFields.Select(Clone));
            // Automatic properties are copied field by field for the same reason as the cloned
            // fields.
            _auto = new ObservableCollection<PsAutoProp>(profile.AutoProps.Select(a => new PsAutoProp
            {
                Name = a.Name, Template = a.Template, Scope = a.Scope, Mode = a.Mode, Enabled = a.Enabled
            }));

            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("PS.Prof.Columns"), Content = FieldsEditor(_columns, L.T("PS.Prof.ColumnsHelp")) });
            // The card tab gets _columns as its copy source, which adds a button that replaces the
            // card fields with clones of the current, possibly unsaved, column rows.
            tabs.Items.Add(new TabItem { Header = L.T("PS.Prof.Card"), Content = FieldsEditor(_card, L.T("PS.Prof.CardHelp"), _columns) });
            tabs.Items.Add(new TabItem { Header = L.T("PS.Prof.Auto"), Content = AutoEditor() });
            tabs.Items.Add(new TabItem { Header = L.T("PS.Prof.Options"), Content = Options() });
            tabs.Items.Add(new TabItem { Header = L.T("Common.SettingsLocation"), Content = Location() });

            var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var export = new Button { Content = L.T("Common.ExportProfile") };
            export.Click += (s, e) =>
            {
                // Export writes the collected state, unsaved edits included, but does not call
                // SaveLocation or save the profile.
                var p = FormDialog.PickSave("PropertyStudio-profile.json", L.T("Common.ProfileFilter") + "|*.json");
                if (p != null) Msg.Guard(() => SettingsStore.Export(Collect(), p));
            };
            var import = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            import.Click += (s, e) =>
            {
                var p = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
                if (p == null) return;
                // The imported profile is saved as it comes from the file and the dialog closes
                // with true; nothing edited in this window is kept.
                Msg.Guard(() => { SettingsStore.Import<PsProfile>(p).Save(); Msg.Info(L.T("PS.Prof.Imported")); DialogResult = true; });
            };
            var save = new Button { Content = L.T("Common.Save"), Style = (Style)Theme["PrimaryButton"], IsDefault = true };
            save.Click += (s, e) => Msg.Guard(() =>
            {
                // SaveLocation runs before Collect().Save(), so the shared-folder setting is
                // already updated when the profile is saved.
                SaveLocation();
                Collect().Save();
                DialogResult = true;
            });
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // Right-docked children are laid out from the right edge in insertion order, so Cancel
            // ends up at the far right and Save sits just to its left.
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(save, Dock.Right);
            // Export/import sit on the FAR left — far from the right-docked Save,
            // so neither can be misclicked for the other.
            bar.Children.Add(export);
            bar.Children.Add(import);
            bar.Children.Add(cancel);
            bar.Children.Add(save);

            // The bar is added before the tabs and docked to the bottom; the DockPanel's default
            // last-child fill lets the tabs take the remaining space.
            DockPanel.SetDock(bar, Dock.Bottom);
            Content = new DockPanel { Children = { bar, tabs } };
        }

        // ---------------------------------------------------------------- fields

        private static PsField Clone(PsField f) => new PsField
        {
            Name = f.Name, Label = f.Label, Type = f.Type, Values = new List<string>(f.Values ?? new List<string>()),
            AllowFreeText = f.AllowFreeText, Required = f.Required, DefaultTemplate = f.DefaultTemplate,
            Scope = f.Scope, Width = f.Width, ReadOnly = f.ReadOnly
        };

        /// <summary>
        /// Builds a grid over one field list, with a toolbar whose buttons change that same
        /// collection; copyFrom is only passed for the card tab.
        /// </summary>
        private UIElement FieldsEditor(ObservableCollection<PsField> items, string help, ObservableCollection<PsField> copyFrom = null)
        {
            // CanUserAddRows gives a blank new row at the end; rows left without a Name are
            // dropped later by Collect.
            var grid = new DataGrid
            {
                ItemsSource = items,
                CanUserAddRows = true,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                SelectionMode = DataGridSelectionMode.Single,
                Margin = new Thickness(0, 8, 0, 0)
            };
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.PropName"), Binding = new System.Windows.Data.Binding("Name"), Width = 160 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.Prof.Label"), Binding = new System.Windows.Data.Binding("Label"), Width = 140 });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = L.T("Common.Type"), SelectedItemBinding = new System.Windows.Data.Binding("Type"), ItemsSource = new[] { "Text", "List", "Date", "Number", "YesNo", "Multiline" }, Width = 90 });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = L.T("PS.Prof.Values"),
                Binding = new System.Windows.Data.Binding("Values") { Converter = new ListConverter() },
                Width = 200
            });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = L.T("PS.Scope"), SelectedItemBinding = new System.Windows.Data.Binding("Scope"), ItemsSource = new[] { "File", "Config", "Both" }, Width = 80 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PS.Prof.Required"), Binding = new System.Windows.Data.Binding("Required"), Width = 70 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PS.Prof.FreeText"), Binding = new System.Windows.Data.Binding("AllowFreeText"), Width = 70 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.Prof.Default"), Binding = new System.Windows.Data.Binding("DefaultTemplate"), Width = 170 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("PS.Prof.ReadOnly"), Binding = new System.Windows.Data.Binding("ReadOnly"), Width = 70 });
            // Width is typed in a text column; the binding converts the entered text back to the
            // property's type.
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.Prof.Width"), Binding = new System.Windows.Data.Binding("Width"), Width = 60 });

            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            tools.Children.Add(Tool(L.T("Common.Up"), () => Move(items, grid, -1)));
            tools.Children.Add(Tool(L.T("Common.Down"), () => Move(items, grid, 1)));
            tools.Children.Add(Tool(L.T("Common.Delete"), () => { if (grid.SelectedItem is PsField f) items.Remove(f); }));
            tools.Children.Add(Tool(L.T("PS.Prof.FromActive"), () => FromActiveDoc(items)));
            if (copyFrom != null) tools.Children.Add(Tool(L.T("PS.Prof.CopyColumns"), () =>
            {
                // Clearing first makes this a replacement, not a merge; each copied row is cloned
                // so later edits in either tab stay separate.
                items.Clear();
                foreach (var f in copyFrom) items.Add(Clone(f));
            }));
            // The same starter button appears in both tabs and always loads the starter's Columns,
            // even into the card list.
            tools.Children.Add(Tool(L.T("PS.Prof.Starter"), () =>
            {
                // Built-in starter series, replacing the profile's fields.
                var t = new PsProfile();
                t.ApplyStarterTemplate();
                items.Clear();
                foreach (var f in t.Columns) items.Add(f);
            }));

            var dock = new DockPanel();
            var hint = new TextBlock { Text = help, Style = (Style)Theme["Subtitle"], Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(hint, Dock.Top);
            DockPanel.SetDock(tools, Dock.Top);
            dock.Children.Add(hint);
            dock.Children.Add(tools);
            dock.Children.Add(grid);
            return dock;
        }

        /// <summary>
        /// Every toolbar action runs through Msg.Guard when clicked.
        /// </summary>
        private static Button Tool(string text, Action a)
        {
            var b = new Button { Content = text, Style = (Style)Theme["ToolButton"] };
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        /// <summary>
        /// Moves the selected row by delta positions; e.g. with 3 rows and row 1 selected, delta +1
        /// gives j = 2 and moves it to the end, while row 0 with delta −1 gives j = −1 and nothing
        /// happens.
        /// </summary>
        private static void Move<T>(ObservableCollection<T> items, DataGrid grid, int delta)
        {
            // A selection that is not a T, such as the blank new-row placeholder, leaves the list
            // unchanged.
            if (!(grid.SelectedItem is T item)) return;
            int i = items.IndexOf(item), j = i + delta;
            if (i < 0 || j < 0 || j >= items.Count) return;
            items.Move(i, j);
            // Re-selecting the moved item keeps it selected, so repeated Up/Down clicks keep
            // moving the same row.
            grid.SelectedItem = item;
        }

        /// <summary>
        /// Adds one field per property name found in the active document, skipping names already
        /// present in the list.
        /// </summary>
        private static void FromActiveDoc(ObservableCollection<PsField> items)
        {
            var doc = Sofa.Sw.SwDocs.App?.ActiveDoc as IModelDoc2;
            if (doc == null) { Msg.Info(L.T("Sw.NoActiveDoc")); return; }
            // Distinct uses the default case-sensitive comparison, so names differing only in case
            // can both reach the loop below.
            var names = Sofa.Sw.SwProps.Scopes(doc, true, false)
                .SelectMany(s => Sofa.Sw.SwProps.ReadAll(Sofa.Sw.SwProps.Manager(doc, s)).Select(v => v.Name))
                .Distinct();
            foreach (var n in names)
            {
                // The case-insensitive check runs against the list as it grows; if the document
                // has "Material" and "MATERIAL", the first is added and the second is skipped.
                if (items.Any(i => string.Equals(i.Name, n, StringComparison.OrdinalIgnoreCase))) continue;
                // New fields get only Name and Label, both set to the property name; every other
                // setting keeps the PsField default.
                items.Add(new PsField { Name = n, Label = n });
            }
        }

        // ------------------------------------------------------------- automatic

        private UIElement AutoEditor()
        {
            // Edits _auto in place; as with the fields, rows without a Name are dropped in
            // Collect.
            var grid = new DataGrid { ItemsSource = _auto, CanUserAddRows = true, Margin = new Thickness(0, 8, 0, 0) };
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("Common.Enabled"), Binding = new System.Windows.Data.Binding("Enabled"), Width = 60 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.PropName"), Binding = new System.Windows.Data.Binding("Name"), Width = 180 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("PS.TemplateLabel"), Binding = new System.Windows.Data.Binding("Template"), Width = 320 });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = L.T("PS.Scope"), SelectedItemBinding = new System.Windows.Data.Binding("Scope"), ItemsSource = new[] { "File", "Config", "Both" }, Width = 90 });
            // Mode offers only "IfEmpty" and "Always" as choices.
            grid.Columns.Add(new DataGridComboBoxColumn { Header = L.T("PS.Prof.Mode"), SelectedItemBinding = new System.Windows.Data.Binding("Mode"), ItemsSource = new[] { "IfEmpty", "Always" }, Width = 90 });
            var dock = new DockPanel();
            var hint = new TextBlock { Text = L.T("PS.Prof.AutoHelp"), Style = (Style)Theme["Subtitle"] };
            DockPanel.SetDock(hint, Dock.Top);
            dock.Children.Add(hint);
            dock.Children.Add(grid);
            return dock;
        }

        // ---------------------------------------------------------------- options

        private UIElement Options()
        {
            // Initial values come from _p, not from edits in other tabs; list options are shown
            // joined with "; " and split again by SplitList in Collect.
            var sp = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            Group("PS.Prof.GridOptions", sp);
            Check("OnlyProfileColumns", "PS.Prof.OnlyProfileColumns", _p.OnlyProfileColumns, sp);
            Check("IncludeConfigs", "PS.Configs", _p.IncludeConfigs, sp);
            Check("IncludeCutLists", "PS.CutLists", _p.IncludeCutLists, sp);
            Check("IncludeDrawings", "PS.Drawings", _p.IncludeDrawings, sp);
            Check("SkipToolbox", "PS.Prof.SkipToolbox", _p.SkipToolbox, sp);
            Text("HiddenProperties", "PS.Prof.Hidden", string.Join("; ", _p.HiddenProperties), 480, sp);
            Group("PS.Prof.PdmOptions", sp);
            Check("PdmAutoCheckOut", "PS.Prof.PdmCheckOut", _p.PdmAutoCheckOut, sp);
            Check("PdmCheckInAfter", "PS.Prof.PdmCheckIn", _p.PdmCheckInAfter, sp);
            Text("PdmCheckInComment", "PS.Prof.PdmComment", _p.PdmCheckInComment, 320, sp);

            Group("PS.Prof.DmOptions", sp);
            Check("UseDocumentManager", "PS.Prof.UseDm", _p.UseDocumentManager, sp);
            Text("DmLicenseKey", "PS.Prof.DmKey", _p.DmLicenseKey, 480, sp);

            Group("PS.Prof.QtyOptions", sp);
            Text("QtyProperty", "PS.Prof.QtyProperty", _p.QtyProperty, 180, sp);
            Check("QtyPerConfig", "PS.Prof.QtyPerConfig", _p.QtyPerConfig, sp);
            Check("QtyWriteZeroForUncounted", "PS.Prof.QtyZero", _p.QtyWriteZeroForUncounted, sp);
            Check("QtyTopAssemblyOne", "PS.Prof.QtyTop", _p.QtyTopAssemblyOne, sp);
            Check("QtyRespectBomSettings", "PS.Prof.QtyBom", _p.QtyRespectBomSettings, sp);

            // The clean options come after the quantity group without a header of their own.
            Text("CleanKeepProperties", "PS.Prof.CleanKeep", string.Join("; ", _p.CleanKeepProperties), 480, sp);
            Check("CleanConfigs", "PS.Prof.CleanConfigs", _p.CleanConfigs, sp);
            Check("CleanDrawings", "PS.Prof.CleanDrawings", _p.CleanDrawings, sp);

            return new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Section headers are upper-cased with the localization culture, not the thread's current
        /// culture.
        /// </summary>
        private void Group(string key, Panel sp)
            => sp.Children.Add(new TextBlock { Text = L.T(key).ToUpper(L.Culture), Style = (Style)Theme["SectionHeader"] });

        private void Check(string key, string label, bool value, Panel sp)
        {
            var c = new CheckBox { Content = L.T(label), IsChecked = value };
            // A repeated key would overwrite the earlier control, and GetCheck would read only the
            // later one.
            _opts[key] = c;
            sp.Children.Add(c);
        }

        private void Text(string key, string label, string value, double width, Panel sp)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var lb = new TextBlock { Text = L.T(label), Width = 260, Style = (Style)Theme["FieldLabel"] };
            var tb = new TextBox { Text = value ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            row.Children.Add(lb);
            row.Children.Add(tb);
            // Only the text box is registered; the label stays outside _opts.
            _opts[key] = tb;
            sp.Children.Add(row);
        }

        /// <summary>
        /// Counts only an explicitly checked box as true; a control under that key that is not a
        /// CheckBox also gives false.
        /// </summary>
        private bool GetCheck(string key)
            => _opts[key] is CheckBox c && c.IsChecked == true;

        /// <summary>
        /// Splits on ';' and newlines, trims, and drops blanks; e.g. "A;B\n ; C" gives [A, B, C],
        /// with the " " entry removed by the Where step after trimming.
        /// </summary>
        internal static List<string> SplitList(string s)
            => s.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        /// <summary>Folder setting: local profile folder XOR a shared folder.</summary>
        private UIElement Location()
        {
            var sp = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            sp.Children.Add(new TextBlock
            {
                Text = L.T("PS.Prof.LocationHelp"),
                Style = (Style)Theme["Subtitle"],
                Margin = new Thickness(0, 0, 0, 12)
            });
            // A null or empty shared folder means the local default folder is in use, which sets
            // which radio button starts checked.
            var current = SettingsLocation.GetSharedFolder("NorroBex");
            _locLocal = new RadioButton
            {
                Content = L.T("Common.SettingsLocal") + "  (" + SettingsLocation.DefaultFolder("NorroBex") + ")",
                IsChecked = string.IsNullOrEmpty(current), GroupName = "loc"
            };
            _locShared = new RadioButton
            {
                Content = L.T("Common.SettingsShared"),
                IsChecked = !string.IsNullOrEmpty(current), GroupName = "loc"
            };
            var row = new DockPanel { Margin = new Thickness(22, 6, 0, 0) };
            var browse = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(browse, Dock.Right);
            _sharedFolder = new TextBox { Text = current ?? "" };
            browse.Click += (s, e) =>
            {
                // The folder picker opens at the current text, and choosing a folder also switches
                // to the shared option.
                var f = FormDialog.PickFolder(_sharedFolder.Text);
                if (f != null) { _sharedFolder.Text = f; _locShared.IsChecked = true; }
            };
            row.Children.Add(browse);
            row.Children.Add(_sharedFolder);
            sp.Children.Add(_locLocal);
            sp.Children.Add(_locShared);
            sp.Children.Add(row);
            return sp;
        }

        private void SaveLocation()
        {
            // A null want means the local folder; SetSharedFolder receives null in that case.
            string want = _locShared.IsChecked == true ? _sharedFolder.Text.Trim() : null;
            string had = SettingsLocation.GetSharedFolder("NorroBex");
            SettingsLocation.SetSharedFolder("NorroBex", want);
            // Treats null and "" as equal and ignores case; the message appears only when a new
            // shared folder is chosen that has no PropertyStudio.json in it yet.
            if (!string.Equals(had ?? "", want ?? "", StringComparison.OrdinalIgnoreCase) && want != null
                && !System.IO.File.Exists(System.IO.Path.Combine(want, "PropertyStudio.json")))
                Msg.Info(L.T("PS.Prof.SharedCreated"));
        }

        private PsProfile Collect()
        {
            // Returns "" for a missing text value, so SplitList and Trim below never get null from
            // a TextBox entry.
            string T(string k) => (_opts[k] as TextBox)?.Text ?? "";
            var p = Sofa.Core.Util.Json.Deserialize<PsProfile>(Sofa.Core.Util.Json.Serialize(_p));   // a copy: Export must not change the caller's profile
            // Rows with a blank or whitespace-only Name are dropped, which also discards the empty
            // rows the grids add.
            p.Columns = _columns.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
            p.CardFields = _card.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
            p.AutoProps = _auto.Where(a => !string.IsNullOrWhiteSpace(a.Name)).ToList();
            p.OnlyProfileColumns = GetCheck("OnlyProfileColumns");
            p.IncludeConfigs = GetCheck("IncludeConfigs");
            p.IncludeCutLists = GetCheck("IncludeCutLists");
            p.IncludeDrawings = GetCheck("IncludeDrawings");
            p.SkipToolbox = GetCheck("SkipToolbox");
            p.HiddenProperties = SplitList(T("HiddenProperties"));
            p.PdmAutoCheckOut = GetCheck("PdmAutoCheckOut");
            p.PdmCheckInAfter = GetCheck("PdmCheckInAfter");
            p.PdmCheckInComment = T("PdmCheckInComment");
            p.UseDocumentManager = GetCheck("UseDocumentManager");
            // The key and the quantity property name are trimmed, while the check-in comment is
            // kept as typed.
            p.DmLicenseKey = T("DmLicenseKey").Trim();
            p.QtyProperty = T("QtyProperty").Trim();
            p.QtyPerConfig = GetCheck("QtyPerConfig");
            p.QtyWriteZeroForUncounted = GetCheck("QtyWriteZeroForUncounted");
            p.QtyTopAssemblyOne = GetCheck("QtyTopAssemblyOne");
            p.QtyRespectBomSettings = GetCheck("QtyRespectBomSettings");
            p.CleanKeepProperties = SplitList(T("CleanKeepProperties"));
            p.CleanConfigs = GetCheck("CleanConfigs");
            p.CleanDrawings = GetCheck("CleanDrawings");
            return p;
        }

        /// <summary>
        /// Shows a string list as one "; "-separated string and turns edited text back into a list
        /// for the Values column.
        /// </summary>
        private sealed class ListConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type t, object p, CultureInfo c)
                => value is IEnumerable<string> l ? string.Join("; ", l) : "";
            /// <summary>
            /// Splits only on ';', unlike SplitList; e.g. "a; b;;c " gives [a, b, c] and null gives
            /// an empty list.
            /// </summary>
            public object ConvertBack(object value, Type t, object p, CultureInfo c)
                => (value as string ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
