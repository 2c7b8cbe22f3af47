/*
 * Builds a settings dialog that edits a WtSettings object across seven tabs and writes it back.
 * Each tab builder adds labelled inputs through shared helpers, and each helper registers its
 * control in a key-to-control dictionary. Collect later reads every value back by the same keys,
 * parses numbers with fallbacks, and writes them into the settings instance the window holds.
 * Naming schemes are edited as copies in an observable collection bound to a grid, and they
 * replace the settings list only in Collect. Save stores the settings location first and then
 * collects and saves, Export collects and writes to a file, and Import saves the loaded file
 * directly without reading the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>
    /// Settings of WorkTools: a tab per area (Clone, Naming, Information, Tree,
    /// Colours, Search, settings location). Schemes are edited in a table, rules
    /// and numbers in boxes.
    /// </summary>
    internal sealed class WtSettingsWindow : SofaWindow
    {
        /// <summary>
        /// Settings instance the form edits. Collect writes every field back into this same object
        /// rather than into a copy, so both Export and Save change it.
        /// </summary>
        private readonly WtSettings _s;
        /// <summary>
        /// Editable copies of the schemes, bound to the Naming grid. Edits here do not reach
        /// _s.Schemes until Collect replaces that list.
        /// </summary>
        private readonly ObservableCollection<NamingScheme> _schemes;
        /// <summary>
        /// Maps a short key such as "c.prefix" to its input control. Each helper stores its control
        /// here, and a later registration under the same key replaces the earlier one. T and B read
        /// values back by key, both in Collect and in button handlers.
        /// </summary>
        private readonly Dictionary<string, Control> _c = new Dictionary<string, Control>();

        public WtSettingsWindow(WtSettings settings)
        {
            // A null argument yields a fresh WtSettings. Ensure is applied before any tab reads
            // from the object.
            _s = WtSettings.Ensure(settings ?? new WtSettings());
            Title = "WorkTools — " + Sofa.Core.Localization.L.T("Common.Settings");
            Width = 960; Height = 680; MinWidth = 760; MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            // Each scheme is copied field by field, so rows added, edited or deleted in the grid
            // leave the original objects alone.
            _schemes = new ObservableCollection<NamingScheme>(
                _s.Schemes.Select(x => new NamingScheme
                {
                    Name = x.Name, Template = x.Template, CounterKey = x.CounterKey, Start = x.Start, Step = x.Step,
                    TargetFolder = x.TargetFolder, SkipExisting = x.SkipExisting, Description = x.Description
                }));

            // Every builder runs here and registers its controls in _c, so all keys exist before
            // any button can call Collect.
            var tabs = new TabControl { Margin = new Thickness(16, 10, 16, 0) };
            tabs.Items.Add(new TabItem { Header = Sofa.Core.Localization.L.T("WT.Set.Clone"), Content = CloneTab() });
            tabs.Items.Add(new TabItem { Header = Sofa.Core.Localization.L.T("WT.Set.Naming"), Content = NamingTab() });
            tabs.Items.Add(new TabItem { Header = Sofa.Core.Localization.L.T("WT.Set.Info"), Content = InfoTab() });
            tabs.Items.Add(new TabItem { Header = Sofa.Core.Localization.L.T("WT.Set.Tree"), Content = TreeTab() });
            tabs.Items.Add(new TabItem { Header = Sofa.Core.Localization.L.T("WT.Set.Colors"), Content = ColorTab() });
            tabs.Items.Add(new TabItem { Header = Sofa.Core.Localization.L.T("WT.Set.Search"), Content = SearchTab() });
            tabs.Items.Add(new TabItem { Header = Sofa.Core.Localization.L.T("Common.SettingsLocation"), Content = LocationTab() });

            // LastChildFill is off, so no button stretches. The two profile buttons have no dock
            // set and sit at the left.
            var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var exp = new Button { Content = Sofa.Core.Localization.L.T("Common.ExportProfile") };
            exp.Click += (s, e) =>
            {
                // A null path means the picker was cancelled, and nothing is exported. Collect
                // runs first, so an invalid clone rule throws inside Guard and no file is written.
                var p = FormDialog.PickSave("WorkTools-profile.json", Sofa.Core.Localization.L.T("Common.ProfileFilter") + "|*.json");
                if (p != null) Msg.Guard(() => SettingsStore.Export(Collect(), p), null);
            };
            var imp = new Button { Content = Sofa.Core.Localization.L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            imp.Click += (s, e) =>
            {
                var p = FormDialog.PickOpen(null, Sofa.Core.Localization.L.T("Common.ProfileFilter") + "|*.json");
                if (p == null) return;
                Msg.Guard(() =>
                {
                    // The imported file goes through Ensure and is saved at once. The open form is
                    // neither refilled nor collected, and DialogResult = true closes the window
                    // without saving the form's own values.
                    var loaded = SettingsStore.Import<WtSettings>(p);
                    WtSettings.Ensure(loaded).Save();
                    Msg.Info(Sofa.Core.Localization.L.T("WT.Set.Imported"));
                    DialogResult = true;
                }, null);
            };
            var save = new Button { Content = Sofa.Core.Localization.L.T("Common.Save"), Style = (Style)Theme["PrimaryButton"], IsDefault = true };
            save.Click += (s, e) =>
            {
                // The location choice is written first. If Collect then throws for an invalid
                // rule, the exception ends the lambda before Save and before DialogResult is set,
                // so the window stays open.
                Msg.Guard(() => { SaveLocation(); Collect().Save(); DialogResult = true; }, null);
            };
            var cancel = new Button { Content = Sofa.Core.Localization.L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // Right-docked children stack inward from the edge in the order they are added. Cancel
            // is added before Save, so Cancel sits at the far right with Save to its left.
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(save, Dock.Right);
            bar.Children.Add(exp); bar.Children.Add(imp); bar.Children.Add(cancel); bar.Children.Add(save);

            var root = new DockPanel();
            // The bar is added first and docked to the bottom, so the tab control, added last,
            // fills the remaining space.
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(bar);
            root.Children.Add(tabs);
            Content = root;
        }

        // ---- shared building of a tab page -------------------------------
        private StackPanel Page(string help)
        {
            // Margins give the page a little room from the tab edge. When help is null or empty,
            // no subtitle is added, so the first control sits at the top.
            var p = new StackPanel { Margin = new Thickness(0, 10, 8, 10) };
            if (!string.IsNullOrEmpty(help))
                p.Children.Add(new TextBlock { Text = help, Style = (Style)Theme["Subtitle"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            return p;
        }
        private static ScrollViewer Scroll(UIElement e)
        {
            // The vertical bar appears only when a page is taller than the window; most tabs are
            // wrapped this way.
            return new ScrollViewer { Content = e, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
        private void Header(Panel p, string key)
        {
            // The header text is translated and then uppercased using the localisation culture
            // rather than the thread culture.
            p.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.T(key).ToUpper(Sofa.Core.Localization.L.Culture), Style = (Style)Theme["SectionHeader"], Margin = new Thickness(0, 10, 0, 4) });
        }
        private TextBox Text(Panel p, string key, string label, string value, double width = 380, string hint = null)
        {
            // Builds a label-and-box row and registers the box under key. The label is a
            // localisation key translated here, while value and hint are shown as given, and a
            // null value shows as empty. The label has a fixed width of 250.
            var g = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            g.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.T(label), Width = 250, Style = (Style)Theme["FieldLabel"], VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            var tb = new TextBox { Text = value ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = hint };
            g.Children.Add(tb);
            _c[key] = tb;
            p.Children.Add(g);
            if (hint != null)
                p.Children.Add(new TextBlock { Text = hint, Foreground = (Brush)Theme["TextSubtle"], FontSize = 11, Margin = new Thickness(250, 0, 0, 4), TextWrapping = TextWrapping.Wrap });
            return tb;
        }
        private TextBox Folder(Panel p, string key, string label, string value)
        {
            // Works like Text, with a fixed-width box and a Browse button. The key registered is
            // the box's key, so T reads the folder path.
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.T(label), Width = 250, Style = (Style)Theme["FieldLabel"], VerticalAlignment = VerticalAlignment.Center });
            var tb = new TextBox { Text = value ?? "", Width = 380 };
            var b = new Button { Content = Sofa.Core.Localization.L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            // The picker starts at the box's current text. A null result, meaning the picker was
            // cancelled, leaves the text unchanged.
            b.Click += (s, e) => { var f = FormDialog.PickFolder(tb.Text); if (f != null) tb.Text = f; };
            row.Children.Add(tb); row.Children.Add(b);
            // With fill off, the box keeps its fixed width and the button stays right beside it.
            row.LastChildFill = false;
            _c[key] = tb;
            p.Children.Add(row);
            return tb;
        }
        private TextBox Lines(Panel p, string key, string label, IEnumerable<string> values, bool folders, string hint = null)
        {
            p.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.T(label), Style = (Style)Theme["FieldLabel"], Margin = new Thickness(0, 6, 0, 2) });
            // Each value goes on its own line, and a null list gives an empty box. Collect splits
            // this text back into a list.
            var tb = new TextBox { Text = string.Join(Environment.NewLine, values ?? new string[0]), AcceptsReturn = true, Height = 84,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Width = 630, HorizontalAlignment = HorizontalAlignment.Left };
            p.Children.Add(tb);
            if (folders)
            {
                var add = new Button { Content = Sofa.Core.Localization.L.T("WT.Set.AddFolder"), Style = (Style)Theme["ToolButton"],
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
                add.Click += (s, e) =>
                {
                    var f = FormDialog.PickFolder(null);
                    // Trimming avoids stray blank lines. For an empty box, NewLine + "C:\B" trims
                    // to "C:\B". For "C:\A" followed by two newlines, the trailing space is cut
                    // first, so the result is "C:\A", a newline, then "C:\B".
                    if (f != null) tb.Text = (tb.Text.TrimEnd() + Environment.NewLine + f).Trim();
                };
                p.Children.Add(add);
            }
            if (hint != null)
                p.Children.Add(new TextBlock { Text = hint, Foreground = (Brush)Theme["TextSubtle"], FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
            _c[key] = tb;
            return tb;
        }
        private CheckBox Check(Panel p, string key, string label, bool value)
        {
            // IsChecked starts at the given bool. B later reads true only from a checked state.
            var c = new CheckBox { Content = Sofa.Core.Localization.L.T(label), IsChecked = value, Margin = new Thickness(0, 3, 0, 3) };
            _c[key] = c;
            p.Children.Add(c);
            return c;
        }
        /// <summary>
        /// Returns "" for a missing key or for a control that is not a TextBox, so callers can Trim
        /// the result without a null check.
        /// </summary>
        private string T(string key) { Control c; return _c.TryGetValue(key, out c) ? (((c as TextBox)?.Text) ?? "") : ""; }
        /// <summary>
        /// Returns true only for a registered CheckBox that is checked. Unchecked, indeterminate
        /// (null) and missing keys all give false.
        /// </summary>
        private bool B(string key) { Control c; return _c.TryGetValue(key, out c) && (c as CheckBox)?.IsChecked == true; }
        /// <summary>
        /// Commas become dots before an invariant parse, so "0,5" and "0.5" both give 0.5.
        /// "1,000.5" becomes "1.000.5", fails to parse and returns def, and null or blank input
        /// also returns def.
        /// </summary>
        private static double D(string s, double def) { double d; return double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def; }
        /// <summary>
        /// Trims first and then parses with the current culture, so " 12 " gives 12, while "1.5" or
        /// "" returns def.
        /// </summary>
        private static int I(string s, int def) { int i; return int.TryParse((s ?? "").Trim(), out i) ? i : def; }
        /// <summary>
        /// Writes up to three decimals with a dot and no trailing zeros: 250 gives "250", 0.3 gives
        /// "0.3" and 0.12345 gives "0.123". D reads this format back.
        /// </summary>
        private static string F(double d) { return d.ToString("0.###", CultureInfo.InvariantCulture); }

        // ---- Clone ---------------------------------------------------------
        private UIElement CloneTab()
        {
            var o = _s.Clone; var r = o.Rule;
            var page = Page(Sofa.Core.Localization.L.T("WT.Set.CloneHelp"));
            Header(page, "WT.Set.Rules");
            Text(page, "c.prefix", "WT.Rule.Prefix", r.Prefix, 200);
            Text(page, "c.suffix", "WT.Rule.Suffix", r.Suffix, 200);
            Text(page, "c.find", "WT.Rule.Find", r.Find, 200);
            Text(page, "c.replace", "WT.Rule.Replace", r.Replace, 200);
            Check(page, "c.regex", "WT.Rule.Regex", r.UseRegex);
            Check(page, "c.case", "WT.Rule.MatchCase", r.MatchCase);
            Text(page, "c.template", "WT.Rule.Template", r.Template, 380, Sofa.Core.Localization.L.T("WT.Rule.TemplateHint"));
            Text(page, "c.start", "WT.Rule.Start", r.CounterStart.ToString(), 80);
            Text(page, "c.step", "WT.Rule.Step", r.CounterStep.ToString(), 80);
            Header(page, "WT.Set.Target");
            Folder(page, "c.target", "WT.Clone.Target", o.TargetFolder);
            Check(page, "c.flatten", "WT.Clone.Flatten", o.Flatten);
            Check(page, "c.drawings", "WT.Clone.IncludeDrawings", o.IncludeDrawings);
            Check(page, "c.follow", "WT.Clone.DrawingsFollow", o.DrawingsFollowModel);
            Check(page, "c.suppressed", "WT.Clone.IncludeSuppressed", o.IncludeSuppressed);
            Check(page, "c.toolbox", "WT.Clone.SkipToolbox", o.SkipToolbox);
            Check(page, "c.library", "WT.Clone.SkipLibrary", o.SkipLibrary);
            Check(page, "c.overwrite", "WT.Clone.Overwrite", o.Overwrite);
            Check(page, "c.open", "WT.Clone.OpenResult", o.OpenResult);
            Lines(page, "c.libs", "WT.Set.LibraryFolders", o.LibraryFolders, true, Sofa.Core.Localization.L.T("WT.Set.LibraryHelp"));
            // Each property update becomes one "Name=Template" line, prefixed with "#" when it is
            // disabled. For example, a disabled update named Desc with template abc shows as
            // "#Desc=abc". Collect parses this exact format back.
            Lines(page, "c.props", "WT.Clone.PropUpdates",
                o.PropertyUpdates.Select(x => (x.Enabled ? "" : "#") + x.Name + "=" + x.Template), false,
                Sofa.Core.Localization.L.T("WT.Clone.PropUpdatesHint"));
            return Scroll(page);
        }

        // ---- Naming --------------------------------------------------------
        private UIElement NamingTab()
        {
            var page = Page(Sofa.Core.Localization.L.T("WT.Set.NamingHelp"));
            // The grid is bound directly to _schemes. CanUserAddRows shows a blank new row, and
            // rows left with a blank name are dropped in Collect.
            var grid = new DataGrid
            {
                ItemsSource = _schemes, AutoGenerateColumns = false, CanUserAddRows = true,
                Height = 200, Margin = new Thickness(0, 0, 0, 6)
            };
            grid.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("Common.Name"), Binding = new System.Windows.Data.Binding("Name"), Width = 120 });
            grid.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("WT.Rule.Template"), Binding = new System.Windows.Data.Binding("Template"), Width = 170 });
            grid.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("WT.Set.CounterKey"), Binding = new System.Windows.Data.Binding("CounterKey"), Width = 110 });
            grid.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("WT.Rule.Start"), Binding = new System.Windows.Data.Binding("Start"), Width = 60 });
            grid.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("WT.Rule.Step"), Binding = new System.Windows.Data.Binding("Step"), Width = 50 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = Sofa.Core.Localization.L.T("WT.Set.SkipExisting"), Binding = new System.Windows.Data.Binding("SkipExisting"), Width = 70 });
            grid.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("WT.Set.SchemeFolder"), Binding = new System.Windows.Data.Binding("TargetFolder"), Width = 160 });
            grid.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("Common.Description"), Binding = new System.Windows.Data.Binding("Description"), Width = 160 });
            page.Children.Add(grid);
            var addRemove = new StackPanel { Orientation = Orientation.Horizontal };
            var del = new Button { Content = Sofa.Core.Localization.L.T("Common.Delete"), Style = (Style)Theme["ToolButton"] };
            // The as-cast gives null when nothing is selected or when the new-row placeholder is
            // selected, and then nothing is removed.
            del.Click += (s, e) => { var sel = grid.SelectedItem as NamingScheme; if (sel != null) _schemes.Remove(sel); };
            var starter = new Button { Content = Sofa.Core.Localization.L.T("WT.Set.Starter"), Style = (Style)Theme["ToolButton"] };
            starter.Click += (s, e) =>
            {
                // Adds the starter schemes whose names are not in the table yet.
                var canned = new WtSettings();
                // A fresh WtSettings supplies the starter list. The name check is an exact,
                // case-sensitive comparison on untrimmed names, and the starter objects themselves
                // are added, not copies.
                canned.ApplyStarterSchemes();
                foreach (var c in canned.Schemes)
                    if (_schemes.All(x => x.Name != c.Name))
                        _schemes.Add(c);
            };
            addRemove.Children.Add(del); addRemove.Children.Add(starter);
            page.Children.Add(addRemove);
            page.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.T("WT.Set.TokensNaming"), Foreground = (Brush)Theme["TextSubtle"], FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

            Header(page, "WT.Set.Counters");
            Folder(page, "n.counter", "WT.Set.CounterFolder", _s.CounterFolder);
            page.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.T("WT.Set.CounterHelp"), Foreground = (Brush)Theme["TextSubtle"], FontSize = 11, TextWrapping = TextWrapping.Wrap });
            // The grid is read-only and collapsed until Show or Set fills it.
            var counters = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Height = 120, Margin = new Thickness(0, 6, 0, 4), Visibility = Visibility.Collapsed };
            counters.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("WT.Set.CounterKey"), Binding = new System.Windows.Data.Binding("Key"), Width = 260 });
            counters.Columns.Add(new DataGridTextColumn { Header = Sofa.Core.Localization.L.T("WT.Set.NextValue"), Binding = new System.Windows.Data.Binding("Value"), Width = 120 });
            var cbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var show = new Button { Content = Sofa.Core.Localization.L.T("WT.Set.ShowCounters"), Style = (Style)Theme["ToolButton"] };
            show.Click += (s, e) => Msg.Guard(() =>
            {
                // The folder comes from the box's current text, not from the saved setting. A
                // blank box falls back to the folder a default WtSettings resolves. The file name
                // must match the one used in the Set handler below.
                var store = new CounterStore(
                    string.IsNullOrWhiteSpace(T("n.counter")) ? new WtSettings().ResolveCounterFolder() : T("n.counter").Trim(),
                    "WorkTools.counters.json");
                // Entries are sorted by key and copied into a list for the grid.
                counters.ItemsSource = store.All().OrderBy(k => k.Key).ToList();
                counters.Visibility = Visibility.Visible;
            }, null);
            var reset = new Button { Content = Sofa.Core.Localization.L.T("WT.Set.SetCounter"), Style = (Style)Theme["ToolButton"] };
            reset.Click += (s, e) => Msg.Guard(() =>
            {
                // If nothing is selected, or the selection is not a KeyValuePair<string, long>,
                // the form opens with an empty key and a next value of 1.
                var sel = counters.SelectedItem as KeyValuePair<string, long>? ?? new KeyValuePair<string, long>("", 1);
                var f = FormDialog.Ask(Sofa.Core.Localization.L.T("WT.Set.SetCounter"), Sofa.Core.Localization.L.T("WT.Set.SetCounterDesc"), 520,
                    new FormField { Key = "k", Label = Sofa.Core.Localization.L.T("WT.Set.CounterKey"), Value = sel.Key, Required = true },
                    new FormField { Key = "v", Label = Sofa.Core.Localization.L.T("WT.Set.NextValue"), Kind = FieldKind.Number, Value = sel.Value.ToString(), Required = true });
                // A null result means the form was cancelled, and the store is left untouched.
                if (f == null) return;
                var store = new CounterStore(
                    string.IsNullOrWhiteSpace(T("n.counter")) ? new WtSettings().ResolveCounterFolder() : T("n.counter").Trim(),
                    "WorkTools.counters.json");
                // The value from Number is cast to long, which drops any fraction toward zero, so
                // 7.9 becomes 7.
                store.Set(f["k"], (long)f.Number("v", 1));
                // The grid is reloaded from the store after the write, so it shows the stored
                // state, including any newly created key.
                counters.ItemsSource = store.All().OrderBy(k => k.Key).ToList();
                counters.Visibility = Visibility.Visible;
            }, null);
            cbar.Children.Add(show); cbar.Children.Add(reset);
            page.Children.Add(cbar);
            page.Children.Add(counters);

            Header(page, "WT.Set.NamingOptions");
            Check(page, "n.drawing", "WT.Name.IncludeDrawing", _s.NamingIncludeDrawing);
            Check(page, "n.open", "WT.Name.OpenCopy", _s.NamingOpenResult);
            return Scroll(page);
        }

        // ---- Information ---------------------------------------------------
        private UIElement InfoTab()
        {
            // The where-used folders accept several lines plus an Add folder button. The keys
            // start with "i." to match Collect.
            var page = Page(Sofa.Core.Localization.L.T("WT.Set.InfoHelp"));
            Header(page, "WT.Info.WhereUsed");
            Lines(page, "i.folders", "WT.Set.WhereUsedFolders", _s.WhereUsedFolders, true);
            Check(page, "i.sub", "Sw.Source.IncludeSubfolders", _s.WhereUsedSubfolders);
            Check(page, "i.byname", "WT.Set.MatchByName", _s.WhereUsedMatchByName);
            Check(page, "i.pdm", "WT.Set.ShowPdm", _s.FileInfoShowPdm);
            Header(page, "WT.Set.Dm");
            Check(page, "i.usedm", "WT.Set.UseDm", _s.UseDocumentManager);
            Text(page, "i.dmkey", "WT.Set.DmKey", _s.DmLicenseKey, 520, Sofa.Core.Localization.L.T("WT.Set.DmKeyHelp"));
            var test = new Button { Content = Sofa.Core.Localization.L.T("WT.Set.TestDm"), Style = (Style)Theme["ToolButton"], HorizontalAlignment = HorizontalAlignment.Left };
            test.Click += (s, e) => Msg.Guard(() =>
            {
                string why;
                // The test uses the key as currently typed and trimmed, not the saved one. On
                // failure, the reason returned in why is placed into the warning text.
                if (WtDm.IsAvailable(T("i.dmkey").Trim(), out why)) Msg.Info(Sofa.Core.Localization.L.T("WT.Set.DmOk"));
                else Msg.Warn(Sofa.Core.Localization.L.F("WT.Set.DmFailed", why));
            }, null);
            page.Children.Add(test);
            return Scroll(page);
        }

        // ---- Tree ----------------------------------------------------------
        private UIElement TreeTab()
        {
            var page = Page(Sofa.Core.Localization.L.T("WT.Set.TreeHelp"));
            // Tree properties are entered one per line and split back into a list by
            // WtSettings.SplitLines.
            Lines(page, "t.props", "WT.Set.TreeProps", _s.TreeProperties, false);
            Check(page, "t.ltr", "WT.Set.TreeLtr", _s.TreeLeftToRight);
            Check(page, "t.thumbs", "WT.Tree.Thumbs", _s.TreeThumbnails);
            Check(page, "t.toolbox", "WT.Set.TreeToolbox", _s.TreeIncludeToolbox);
            Check(page, "t.supp", "WT.Set.TreeSuppressed", _s.TreeIncludeSuppressed);
            Header(page, "WT.Set.Shortcuts");
            // Collect clamps columns to at least 1, with 5 when unparseable. It clamps pitch to at
            // least 1, with 250 when unparseable, so "0" columns saves as 1.
            Text(page, "k.cols", "WT.Set.InsertColumns", _s.InsertColumns.ToString(), 80);
            Text(page, "k.pitch", "WT.Set.InsertPitch", F(_s.InsertPitchMm), 80);
            return Scroll(page);
        }

        // ---- Colours -------------------------------------------------------
        private UIElement ColorTab()
        {
            var page = Page(Sofa.Core.Localization.L.T("WT.Set.ColorHelp"));
            Check(page, "o.write", "WT.Color.WriteProp", _s.ColorWriteProperty);
            Text(page, "o.prop", "WT.Set.ColorProp", _s.ColorProperty, 200);
            Text(page, "o.tpl", "WT.Set.ColorTemplate", _s.ColorPropertyTemplate, 260, Sofa.Core.Localization.L.T("WT.Set.ColorTemplateHint"));
            Check(page, "o.part", "WT.Color.PartLevel", _s.ColorPartLevel);
            Check(page, "o.all", "WT.Color.AllConfigs", _s.ColorAllConfigs);
            Header(page, "WT.Set.Material");
            // The material values are shown through F and read back through D. When a value does
            // not parse, the defaults are 1, 1, .3, .3, 0 and 0 in this order.
            Text(page, "o.amb", "WT.Set.Ambient", F(_s.ColorAmbient), 80);
            Text(page, "o.dif", "WT.Set.Diffuse", F(_s.ColorDiffuse), 80);
            Text(page, "o.spe", "WT.Set.Specular", F(_s.ColorSpecular), 80);
            Text(page, "o.shi", "WT.Set.Shininess", F(_s.ColorShininess), 80);
            Text(page, "o.tra", "WT.Set.Transparency", F(_s.ColorTransparency), 80);
            Text(page, "o.emi", "WT.Set.Emission", F(_s.ColorEmission), 80);
            // Palettes and favourites are only counted here. Collect does not touch them, so they
            // pass through unchanged.
            page.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.F("WT.Set.PalettesInfo", _s.UserPalettes.Count, _s.ColorFavorites.Count),
                Foreground = (Brush)Theme["TextSubtle"], Margin = new Thickness(0, 8, 0, 0) });
            return Scroll(page);
        }

        // ---- Search --------------------------------------------------------
        private UIElement SearchTab()
        {
            var page = Page(Sofa.Core.Localization.L.T("WT.Set.SearchHelp"));
            Lines(page, "s.folders", "WT.Set.SearchFolders", _s.SearchFolders, true);
            Check(page, "s.sub", "Sw.Source.IncludeSubfolders", _s.SearchSubfolders);
            Check(page, "s.drw", "WT.Set.SearchDrawings", _s.SearchIncludeDrawings);
            Lines(page, "s.props", "WT.Set.SearchProps", _s.SearchProperties, false, Sofa.Core.Localization.L.T("WT.Set.SearchPropsHelp"));
            Check(page, "s.cfg", "WT.Set.SearchConfigs", _s.SearchConfigProperties);
            // Collect raises this number to at least 10, so "3" saves as 10, and blank or
            // unparseable input saves as 500.
            Text(page, "s.max", "WT.Set.SearchMax", _s.SearchMaxResults.ToString(), 80);
            // The index folder is static and is only displayed here; no control is registered for
            // it.
            page.Children.Add(new TextBlock { Text = Sofa.Core.Localization.L.F("WT.Set.IndexLocation", WtSettings.IndexFolder),
                Foreground = (Brush)Theme["TextSubtle"], FontSize = 11, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
            return Scroll(page);
        }

        // ---- Which settings file this app uses -----------------------------
        private RadioButton _locLocal; private RadioButton _locShared; private TextBox _sharedFolder;

        /// <summary>
        /// The starting radio depends on whether a shared folder is currently set, and the local
        /// option shows the default folder in its label. Both radios share a group, so checking one
        /// clears the other. This page is not wrapped in Scroll.
        /// </summary>
        private UIElement LocationTab()
        {
            var page = Page(Sofa.Core.Localization.L.T("WT.Set.LocationHelp"));
            var shared = SettingsLocation.GetSharedFolder("NorroBex");
            _locLocal = new RadioButton { Content = Sofa.Core.Localization.L.T("Common.SettingsLocal") + "  (" + SettingsLocation.DefaultFolder("NorroBex") + ")",
                IsChecked = string.IsNullOrEmpty(shared), GroupName = "loc" };
            _locShared = new RadioButton { Content = Sofa.Core.Localization.L.T("Common.SettingsShared"),
                IsChecked = !string.IsNullOrEmpty(shared), GroupName = "loc" };
            var row = new DockPanel { Margin = new Thickness(22, 6, 0, 0) };
            var browse = new Button { Content = Sofa.Core.Localization.L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(browse, Dock.Right);
            _sharedFolder = new TextBox { Text = shared ?? "" };
            // Picking a folder also switches the choice to the shared option.
            browse.Click += (s, e) => { var f = FormDialog.PickFolder(_sharedFolder.Text); if (f != null) { _sharedFolder.Text = f; _locShared.IsChecked = true; } };
            row.Children.Add(browse); row.Children.Add(_sharedFolder);
            page.Children.Add(_locLocal);
            page.Children.Add(_locShared);
            page.Children.Add(row);
            return page;
        }
        private void SaveLocation()
        {
            // A shared choice with a blank or whitespace-only folder is saved as null, the same as
            // choosing local.
            string shared = _locShared.IsChecked == true ? _sharedFolder.Text.Trim() : null;
            if (string.IsNullOrEmpty(shared)) shared = null;
            SettingsLocation.SetSharedFolder("NorroBex", shared);
        }

        // ---- collect -------------------------------------------------------
        private WtSettings Collect()
        {
            // Writes into _s and returns that same instance. Fields with no control, such as
            // palettes and favourites, keep their current values.
            var set = _s;
            var o = set.Clone;
            // Each call builds a new rule. Counter start and step fall back to 1 when unparseable.
            o.Rule = new RenameRule
            {
                Prefix = T("c.prefix"), Suffix = T("c.suffix"), Find = T("c.find"), Replace = T("c.replace"),
                Template = T("c.template"), UseRegex = B("c.regex"), MatchCase = B("c.case"),
                CounterStart = I(T("c.start"), 1), CounterStep = I(T("c.step"), 1)
            };
            string err;
            // Validation runs before the other fields are read. A failure throws with the
            // validator's message, which the calling Guard receives.
            if (!RenameEngine.Validate(o.Rule, out err)) throw new InvalidOperationException(err);
            o.TargetFolder = T("c.target").Trim();
            o.Flatten = B("c.flatten"); o.IncludeDrawings = B("c.drawings"); o.DrawingsFollowModel = B("c.follow");
            o.IncludeSuppressed = B("c.suppressed"); o.SkipToolbox = B("c.toolbox"); o.SkipLibrary = B("c.library");
            o.Overwrite = B("c.overwrite"); o.OpenResult = B("c.open");
            o.LibraryFolders = WtSettings.SplitLines(T("c.libs"));
            // Split on '\n' and Trim also strip '\r'. A line is kept only when an '=' appears
            // after at least one character, once leading '#' are removed. "#Desc=abc" gives a
            // disabled Desc with template abc, "=x" is skipped, and "##A=b" is disabled because
            // every leading '#' is trimmed.
            o.PropertyUpdates = T("c.props").Split('\n').Select(l => l.Trim()).Where(l => l.TrimStart('#').IndexOf('=') > 0)
                .Select(l => { bool en = !l.StartsWith("#"); string body = l.TrimStart('#'); int i = body.IndexOf('='); return new PropUpdate { Enabled = en, Name = body.Substring(0, i).Trim(), Template = body.Substring(i + 1).Trim() }; })
                .ToList();
            // Blank names are dropped, and duplicates are grouped by trimmed name with the first
            // kept. For example, " A" and "A " both group as "A", and only the row listed first
            // survives.
            set.Schemes = _schemes.Where(x => !string.IsNullOrWhiteSpace(x.Name)).GroupBy(x => x.Name.Trim()).Select(g => g.First()).ToList();
            foreach (var x in set.Schemes)
            {
                x.Name = x.Name.Trim();
                // A step of 0 becomes 1, while negative steps are kept. An empty template gets the
                // default "{Seq:00000}".
                if (x.Step == 0) x.Step = 1;
                if (string.IsNullOrWhiteSpace(x.Template)) x.Template = "{Seq:00000}";
            }
            // When the active scheme's name is no longer in the list, the first remaining scheme
            // becomes active, or "" if none are left.
            if (!set.Schemes.Any(x => x.Name == set.ActiveScheme)) set.ActiveScheme = set.Schemes.FirstOrDefault()?.Name ?? "";
            // The counter folder is stored trimmed. A blank value is stored as empty, and the
            // counter buttons then fall back to the default folder.
            set.CounterFolder = T("n.counter").Trim();
            set.NamingIncludeDrawing = B("n.drawing"); set.NamingOpenResult = B("n.open");
            set.WhereUsedFolders = WtSettings.SplitLines(T("i.folders"));
            set.WhereUsedSubfolders = B("i.sub"); set.WhereUsedMatchByName = B("i.byname"); set.FileInfoShowPdm = B("i.pdm");
            set.UseDocumentManager = B("i.usedm"); set.DmLicenseKey = T("i.dmkey").Trim();
            set.TreeProperties = WtSettings.SplitLines(T("t.props")); set.TreeLeftToRight = B("t.ltr");
            set.TreeThumbnails = B("t.thumbs"); set.TreeIncludeToolbox = B("t.toolbox"); set.TreeIncludeSuppressed = B("t.supp");
            // Examples: "0" columns saves as 1, and "abc" saves as 5. A pitch of "0,5" parses to
            // 0.5 and is then raised to 1.
            set.InsertColumns = Math.Max(1, I(T("k.cols"), 5)); set.InsertPitchMm = Math.Max(1, D(T("k.pitch"), 250));
            set.ColorWriteProperty = B("o.write"); set.ColorProperty = T("o.prop").Trim(); set.ColorPropertyTemplate = T("o.tpl");
            set.ColorPartLevel = B("o.part"); set.ColorAllConfigs = B("o.all");
            // Unparseable material values take the listed defaults. No range limit is applied
            // here.
            set.ColorAmbient = D(T("o.amb"), 1); set.ColorDiffuse = D(T("o.dif"), 1); set.ColorSpecular = D(T("o.spe"), .3);
            set.ColorShininess = D(T("o.shi"), .3); set.ColorTransparency = D(T("o.tra"), 0); set.ColorEmission = D(T("o.emi"), 0);
            set.SearchFolders = WtSettings.SplitLines(T("s.folders")); set.SearchSubfolders = B("s.sub");
            set.SearchIncludeDrawings = B("s.drw"); set.SearchConfigProperties = B("s.cfg");
            // Search folders and properties are split one per line. The result cap has a floor of
            // 10 and a default of 500.
            set.SearchProperties = WtSettings.SplitLines(T("s.props")); set.SearchMaxResults = Math.Max(10, I(T("s.max"), 500));
            return set;
        }
    }
}
