/*
 * Builds a vertical WPF form in code, appending each control to one shared Panel, so controls
 * appear in the order the methods are called. Build then wraps that panel in a scroll viewer.
 * Labelled editors go through Row, which docks a fixed-width translated label on the left and lets
 * the editor fill the rest. Every editor is two-way bound to a named property of a caller-supplied
 * source object. The static members build DataGrid columns and GridEditor, which is a grid over an
 * ObservableCollection with a toolbar for up, down, delete and custom actions. RulesGrid combines
 * these for conversion rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.DrawPress
{
    /// Pomocník pro skládání WPF formulářových prvků do svislého panelu
    /// (popisek vlevo, editor vpravo), včetně tabulek s nástrojovou lištou.
    internal sealed class DpForm
    {
        /// <summary>
        /// Styles are looked up by key in the shared window theme at the moment each control is
        /// created.
        /// </summary>
        static ResourceDictionary Theme => SofaWindow.Theme;

        /// <summary>
        /// Every form method appends here and Build hosts this same instance, so Build belongs
        /// after all rows are added. A WPF element can have only one logical parent, so calling
        /// Build a second time cannot reuse the panel.
        /// </summary>
        public readonly StackPanel Panel = new StackPanel { Margin = new Thickness(0, 8, 8, 8) };
        /// <summary>
        /// Read when each row is created, so changing it affects only rows added afterwards.
        /// </summary>
        public double LabelWidth = 250;

        /// Seznam voleb pro combobox z překladových klíčů.
        public static KeyValuePair<string, string>[] Options(string prefix, params string[] keys)
        {
            // The key stays the stored value and the translation of prefix+key is the display
            // text, falling back to the raw key. For example, prefix "DP.FolderMode." with key
            // "Subfolder" looks up "DP.FolderMode.Subfolder".
            return keys
                .Select(k => new KeyValuePair<string, string>(k, L.Has(prefix + k) ? L.T(prefix + k) : k))
                .ToArray();
        }

        /// Nadpis sekce.
        public void Header(string key)
        {
            // Uppercases with L.Culture rather than the thread's current culture.
            Panel.Children.Add(new TextBlock { Text = L.T(key).ToUpper(L.Culture), Style = (Style)Theme["SectionHeader"] });
        }

        /// Vysvětlivka pod nadpisem.
        public void Help(string key)
        {
            Panel.Children.Add(new TextBlock
            {
                Text = L.T(key),
                Style = (Style)Theme["Subtitle"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        /// Libovolný vlastní prvek do panelu.
        public void Add(UIElement e)
        {
            Panel.Children.Add(e);
        }

        // ---------------------------------------------------------------- vazby

        static Binding Bind(object src, string prop,
            UpdateSourceTrigger trigger = UpdateSourceTrigger.PropertyChanged)
        {
            // The PropertyChanged default pushes each keystroke or toggle to the source
            // immediately. Callers pass LostFocus to commit only when focus leaves the editor.
            return new Binding(prop) { Source = src, Mode = BindingMode.TwoWay, UpdateSourceTrigger = trigger };
        }

        /// <summary>
        /// The label is docked left at LabelWidth, and the editor is added last so the DockPanel's
        /// last-child fill gives it the remaining width.
        /// </summary>
        DockPanel Row(string labelKey, UIElement editor)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var lbl = new TextBlock
            {
                Text = L.T(labelKey),
                Width = LabelWidth,
                Style = (Style)Theme["FieldLabel"],
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // The docking of the label and the order of adding both matter: if the editor were
            // added first, the label would be stretched instead.
            DockPanel.SetDock(lbl, Dock.Left);
            row.Children.Add(lbl);
            row.Children.Add(editor);
            Panel.Children.Add(row);
            return row;
        }

        /// <summary>
        /// The label is the checkbox's own content, so it spans the row and does not line up with
        /// the LabelWidth column used by Row.
        /// </summary>
        public CheckBox Check(object src, string prop, string labelKey)
        {
            var cb = new CheckBox
            {
                Content = L.T(labelKey),
                Margin = new Thickness(0, 3, 0, 3)
            };
            cb.SetBinding(ToggleButton.IsCheckedProperty, Bind(src, prop));
            Panel.Children.Add(cb);
            return cb;
        }

        /// Textové pole; volitelně s tlačítkem Procházet a multilineem.
        public TextBox Text(object src, string prop, string labelKey, double width = 420,
            string browse = null, string filter = null, bool multiline = false)
        {
            // With a browse button the box is auto-width so it stretches inside the fixed-width
            // wrapper built below; without one it gets the fixed width.
            var tb = new TextBox
            {
                MinWidth = 80,
                Width = browse != null ? double.NaN : width,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            if (multiline)
            {
                tb.AcceptsReturn = true;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.Height = 60;
                tb.VerticalContentAlignment = VerticalAlignment.Top;
            }
            // Multiline boxes commit on LostFocus, so the source is not rewritten on every typed
            // line. Single-line boxes commit per keystroke.
            tb.SetBinding(TextBox.TextProperty,
                Bind(src, prop, multiline ? UpdateSourceTrigger.LostFocus : UpdateSourceTrigger.PropertyChanged));

            if (browse == null)
            {
                Row(labelKey, tb);
                return tb;
            }

            // The wrapper takes the requested width, which the button and the text box then share.
            var row = new DockPanel { Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            var btn = new Button
            {
                Content = L.T("Common.Browse"),
                Margin = new Thickness(6, 0, 0, 0),
                MinWidth = 0
            };
            btn.Click += (s, e) =>
            {
                // "folder" opens a folder picker and any other non-null browse value opens a file
                // picker with filter; both start from the current text. A null result leaves the
                // text unchanged, and a chosen path reaches the source through the text binding.
                var path = browse == "folder"
                    ? FormDialog.PickFolder(tb.Text)
                    : FormDialog.PickOpen(tb.Text, filter);
                if (path != null)
                    tb.Text = path;
            };
            // The button is docked right and added before the text box, so the text box is the
            // last child and fills what is left.
            DockPanel.SetDock(btn, Dock.Right);
            row.Children.Add(btn);
            row.Children.Add(tb);
            Row(labelKey, row);
            return tb;
        }

        public ComboBox Combo(object src, string prop, string labelKey, string optionPrefix, params string[] keys)
        {
            // The keys become the stored values and their translations under optionPrefix become
            // the display texts.
            return ComboItems(src, prop, labelKey, Options(optionPrefix, keys));
        }

        public ComboBox ComboItems<TKey>(object src, string prop, string labelKey,
            KeyValuePair<TKey, string>[] items, double width = 260)
        {
            // The bound property receives the pair's Key while Value is displayed, so the
            // property's type has to match TKey for a selection to bind.
            var cb = new ComboBox
            {
                ItemsSource = items,
                SelectedValuePath = "Key",
                DisplayMemberPath = "Value",
                Width = width,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            cb.SetBinding(Selector.SelectedValueProperty, Bind(src, prop));
            Row(labelKey, cb);
            return cb;
        }

        public UIElement Build()
        {
            // The scroll bar appears only when the form is taller than the space the viewer gets.
            return new ScrollViewer { Content = Panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        // ---------------------------------------------------------------- tabulky

        public static DataGridComboBoxColumn ComboColumn(string headerKey, string prop,
            KeyValuePair<string, string>[] items, double width)
        {
            // The row's property is bound to the selected item's Key, and each change is committed
            // to the row as soon as the selection changes.
            return new DataGridComboBoxColumn
            {
                Header = L.T(headerKey),
                ItemsSource = items,
                SelectedValuePath = "Key",
                DisplayMemberPath = "Value",
                SelectedValueBinding = new Binding(prop)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = width
            };
        }

        public static DataGridTextColumn TextColumn(string headerKey, string prop, double width)
        {
            // The text is committed to the row object only when the cell loses focus, not per
            // keystroke.
            return new DataGridTextColumn
            {
                Header = L.T(headerKey),
                Binding = new Binding(prop)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                },
                Width = width
            };
        }

        public static DataGridCheckBoxColumn CheckColumn(string headerKey, string prop, double width)
        {
            return new DataGridCheckBoxColumn
            {
                Header = L.T(headerKey),
                Binding = new Binding(prop)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                },
                Width = width
            };
        }

        /// Tabulka ObservableCollection s nahoru/dolů/smazat.
        /// `extra` = libovolná další tlačítka.
        public static DockPanel GridEditor<T>(ObservableCollection<T> items, string helpKey,
            double height, System.Collections.Generic.IEnumerable<DataGridColumn> columns,
            params (string Label, Action Action)[] extra) where T : class
        {
            // CanUserAddRows shows the blank new-item row at the bottom, which WPF offers only
            // when its collection view can construct a new T.
            var grid = new DataGrid
            {
                ItemsSource = items,
                CanUserAddRows = true,
                AutoGenerateColumns = false,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                Margin = new Thickness(0, 4, 0, 0),
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            // Zero or a negative height leaves the grid sized by its content.
            if (height > 0)
                grid.Height = height;
            foreach (var c in columns)
                grid.Columns.Add(c);

            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Up and Down share Move and pass -1 and +1 as the index offset.
            bar.Children.Add(Tool("Common.Up", () => Move(items, grid, -1)));
            bar.Children.Add(Tool("Common.Down", () => Move(items, grid, +1)));
            bar.Children.Add(Tool("Common.Delete", () =>
            {
                // Only a selected T is removed; the blank new-item row is not a T, so deleting it
                // does nothing.
                if (grid.SelectedItem is T t)
                    items.Remove(t);
            }));
            // Extra buttons follow the three built-in ones in the order given. Their labels are
            // translation keys, like the built-in ones.
            foreach (var (label, action) in extra)
                bar.Children.Add(Tool(label, action));

            // The help text is docked top, the toolbar is docked top below it, and the grid is
            // added last so it fills the remaining space.
            var panel = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            if (helpKey != null)
            {
                var h = new TextBlock
                {
                    Text = L.T(helpKey),
                    Style = (Style)Theme["Subtitle"],
                    TextWrapping = TextWrapping.Wrap
                };
                DockPanel.SetDock(h, Dock.Top);
                panel.Children.Add(h);
            }
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);
            panel.Children.Add(grid);
            return panel;
        }

        static Button Tool(string key, Action a)
        {
            var b = new Button { Content = L.T(key), Style = (Style)Theme["ToolButton"] };
            // Each click runs the action through Msg.Guard rather than calling it directly.
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        static void Move<T>(ObservableCollection<T> items, DataGrid grid, int delta) where T : class
        {
            // Nothing happens when no T is selected, the item is not in the list, or the target
            // index is out of range. For example, with 3 items, moving index 0 by -1 gives j = -1
            // and returns.
            if (!(grid.SelectedItem is T t))
                return;
            var i = items.IndexOf(t);
            var j = i + delta;
            if (i < 0 || j < 0 || j >= items.Count)
                return;
            items.Move(i, j);
            // The moved item is reselected so repeated clicks keep moving the same row.
            grid.SelectedItem = t;
        }

        // ---------------------------------------------------------------- konkrétní tabulky

        /// Tabulka pravidel konverze.
        public static DockPanel RulesGrid(ObservableCollection<DpFormatRule> rules, double height)
        {
            // One option per SwExport.All entry, keyed by its ToString name and shown via
            // "DP.Format." plus that name.
            var formats = Options("DP.Format.",
                SwExport.All.Select(f => f.ToString()).ToArray());

            // The second argument of each column is used as a binding path on each DpFormatRule
            // row.
            var cols = new System.Collections.Generic.List<DataGridColumn>
            {
                CheckColumn("Common.Enabled", "Enabled", 50),
                ComboColumn("DP.Rule.Format", "Format", formats, 130),
                CheckColumn("DP.Rule.Parts", "Parts", 50),
                CheckColumn("DP.Rule.Assemblies", "Assemblies", 60),
                CheckColumn("DP.Rule.Drawings", "Drawings", 60),
                ComboColumn("DP.Rule.FolderMode", "FolderMode",
                    Options("DP.FolderMode.", "NextToFile", "Subfolder", "Fixed"), 120),
                TextColumn("DP.Rule.Folder", "Folder", 170),
                TextColumn("DP.Rule.NameTemplate", "NameTemplate", 190),
                CheckColumn("DP.Rule.PerSheet", "PerSheet", 70),
                CheckColumn("DP.Rule.AllConfigs", "AllConfigs", 70)
            };

            return GridEditor(rules, "DP.Rule.Help", height, cols,
                ("DP.Rule.Starter", () =>
                {
                    // Starter rules come from a fresh DpSettings and replace the contents of the
                    // same collection in place. The grid's ItemsSource and any other holder of
                    // this collection therefore see the new rules.
                    var s = new DpSettings();
                    s.ApplyStarterRules();
                    rules.Clear();
                    foreach (var r in s.Convert.Rules)
                        rules.Add(r);
                }));
        }
    }
}
