/*
 * Edits BOM column templates in a modal window that works on cloned copies of the settings'
 * templates, so nothing reaches the settings until Save. Selecting a template in the left list
 * copies its columns into an observable collection bound to the right grid, and the grid's Tag
 * remembers which template those rows belong to. CommitColumns writes the grid back into that
 * owner before every switch, copy, rename and save. Save validates the templates, stores them and
 * the active name in the settings, and can also write the settings to disk.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.BomCraft
{
    // Column set editor: a list of templates on the left, the column layout
    // of the selected template on the right.
    internal sealed class BcColumnsWindow : SofaWindow
    {
        /// <summary>
        /// Settings that Save writes the edited templates back to; a default is created when none
        /// is passed.
        /// </summary>
        private readonly BcSettings _s;
        /// <summary>
        /// When false, Save only updates the in-memory settings and leaves persisting them to the
        /// caller.
        /// </summary>
        private readonly bool _saveOnOk;

        /// <summary>
        /// Working copies of the settings' templates; the list, the name checks and Save all
        /// operate on these.
        /// </summary>
        private readonly ObservableCollection<BomTemplate> _templates;
        private readonly ListBox _list;
        private readonly DataGrid _grid;
        /// <summary>
        /// Holds the same column objects as the shown template, so cell edits change them at once,
        /// but added, removed or reordered rows reach the template only through CommitColumns.
        /// </summary>
        private ObservableCollection<BomColumn> _columns; // grid of the selected template

        public BcColumnsWindow(BcSettings settings, bool saveOnOk)
        {
            _s = BcSettings.Ensure(settings ?? BcSettings.CreateDefault());
            _saveOnOk = saveOnOk;

            Title = L.T("BC.ColEditor.Title") + " — SW+";
            Width = 1040;
            Height = 600;
            MinWidth = 760;
            MinHeight = 420;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            // Clone each template so that Cancel discards every change made in this window.
            _templates = new ObservableCollection<BomTemplate>(_s.Templates.Select(t => t.Clone()));

            // ---- template list + its management buttons ----
            _list = new ListBox { ItemsSource = _templates, DisplayMemberPath = "Name", Width = 220, Margin = new Thickness(0, 0, 12, 0) };
            _list.SelectionChanged += (s, e) => ShowTemplate();
            var listBar = UiKit.Toolbar(
                UiKit.Tool(L.T("Common.New"), () =>
                {
                    // New templates start from the first starter template's columns; AddTemplate
                    // clones them so the starter's column objects are not shared.
                    AddTemplate(new BomTemplate { Name = UniqueName(L.T("BC.ColEditor.NewName")),
                        Columns = BcSettings.StarterTemplates()[0].Columns });
                }),
                UiKit.Tool(L.T("Common.Copy"), () =>
                {
                    if (!(_list.SelectedItem is BomTemplate t)) return;
                    // Commit first so the copy includes values still being typed in the grid.
                    CommitColumns();
                    var copy = t.Clone();
                    copy.Name = UniqueName(t.Name);
                    AddTemplate(copy);
                }),
                UiKit.Tool(L.T("BC.Rename"), Rename),
                UiKit.Tool(L.T("Common.Delete"), () =>
                {
                    // Deleting is refused while only one template remains, and needs confirmation
                    // otherwise.
                    if (!(_list.SelectedItem is BomTemplate t) || _templates.Count <= 1) return;
                    if (Msg.Confirm(L.T("Common.ConfirmDelete"))) _templates.Remove(t);
                }));
            var left = new DockPanel();
            DockPanel.SetDock(listBar, Dock.Top);
            left.Children.Add(listBar);
            // The list is added last so it fills the space below its toolbar, since a DockPanel
            // stretches its last child.
            left.Children.Add(_list);

            // ---- column grid of the selected template + Up / Down / Delete ----
            _grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true,
                SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow };
            // Pairs each column kind key with its localized label; the combo column stores the key
            // in Kind and shows the label.
            var kindPairs = BomColumnKinds.All.Select(k => new System.Collections.Generic.KeyValuePair<string, string>(k, L.T("BC.Col." + k))).ToList();
            _grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = L.T("BC.ColEditor.Kind"), ItemsSource = kindPairs, SelectedValuePath = "Key", DisplayMemberPath = "Value",
                SelectedValueBinding = new Binding("Kind"), Width = new DataGridLength(170)
            });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("BC.ColEditor.Header"), Binding = new Binding("Header"), Width = new DataGridLength(170) });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("BC.ColEditor.Property"), Binding = new Binding("Property"), Width = new DataGridLength(170) });
            var scopePairs = UiKit.Pairs("BC.Scope.", new[] { "ConfigThenFile", "File", "Config" });
            _grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = L.T("BC.ScopeLabel"), ItemsSource = scopePairs, SelectedValuePath = "Key", DisplayMemberPath = "Value",
                SelectedValueBinding = new Binding("Scope"), Width = new DataGridLength(170)
            });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("BC.ColEditor.Width"), Binding = new Binding("Width"), Width = new DataGridLength(70) });

            var gridBar = UiKit.Toolbar(
                UiKit.Tool(L.T("Common.Up"), () => UiKit.Move(_columns, _grid.SelectedItem as BomColumn, -1)),
                UiKit.Tool(L.T("Common.Down"), () => UiKit.Move(_columns, _grid.SelectedItem as BomColumn, 1)),
                UiKit.Tool(L.T("Common.Delete"), () => { if (_grid.SelectedItem is BomColumn c) _columns.Remove(c); }));
            var right = new DockPanel();
            var help = UiKit.Help(L.T("BC.ColEditor.Help"));
            DockPanel.SetDock(help, Dock.Top);
            DockPanel.SetDock(gridBar, Dock.Top);
            right.Children.Add(help);
            right.Children.Add(gridBar);
            // The grid is added last so it takes the space left under the help text and its
            // toolbar.
            right.Children.Add(_grid);

            var body = new DockPanel { Margin = new Thickness(16, 12, 16, 0) };
            DockPanel.SetDock(left, Dock.Left);
            body.Children.Add(left);
            body.Children.Add(right);

            var save = UiKit.Primary(L.T("Common.Save"), Save);
            // Enter triggers Save; the Cancel button closes the dialog without writing anything to
            // the settings.
            save.IsDefault = true;
            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 10, 16, 14) };
            bar.Children.Add(save);
            bar.Children.Add(new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) });

            var root = new DockPanel();
            var band = UiKit.HeaderBand(L.T("BC.ColEditor.Title"), L.T("BC.ColEditor.Sub"));
            DockPanel.SetDock(band, Dock.Top);
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(band);
            root.Children.Add(bar);
            // The body is added last so it fills the space between the header band and the button
            // bar.
            root.Children.Add(body);
            Content = root;

            // Select the template named as active, matched ignoring case, or else the first one;
            // setting SelectedItem fires SelectionChanged, which fills the grid.
            var active = _templates.FirstOrDefault(t => string.Equals(t.Name, _s.ActiveTemplate, System.StringComparison.OrdinalIgnoreCase))
                         ?? _templates.FirstOrDefault();
            _list.SelectedItem = active;
        }

        /// <summary>
        /// Returns baseName if it is free, else appends a counter starting at 2: with "Standard"
        /// and "Standard (2)" taken, the loop yields "Standard (3)". Names compare ignoring case.
        /// </summary>
        private string UniqueName(string baseName)
        {
            string name = baseName;
            int n = 2;
            while (_templates.Any(t => string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase)))
            {
                name = baseName + " (" + n + ")";
                n++;
            }
            return name;
        }

        private void AddTemplate(BomTemplate t)
        {
            // Give the template its own column objects before it is listed.
            t.Columns = t.Columns.Select(c => c.Clone()).ToList();
            _templates.Add(t);
            // Selecting it fires ShowTemplate, which first commits the previously shown template.
            _list.SelectedItem = t;
        }

        private void Rename()
        {
            var t = _list.SelectedItem as BomTemplate;
            if (t == null) return;
            string name = FormDialog.Input(L.T("BC.Rename"), L.T("Common.Name"), t.Name);
            // A cancelled or blank entry leaves the name unchanged.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // The duplicate check skips the template itself, so changing only the letter case of
            // its own name is allowed.
            if (_templates.Any(x => !ReferenceEquals(x, t) && string.Equals(x.Name, name, System.StringComparison.OrdinalIgnoreCase)))
            {
                Msg.Warn(L.T("BC.NameExists"));
                return;
            }
            CommitColumns();
            t.Name = name;
            // Refresh so the list redraws the changed Name.
            _list.Items.Refresh();
        }

        // Finish any in-place edit inside the column grid and pull its rows
        // into the selected template, so switching templates or saving never
        // loses a value that is still being typed.
        private void CommitColumns()
        {
            // The grid's Tag, not the list selection, names the owner: when SelectionChanged
            // fires, the list already points at the newly chosen template.
            if (_columns == null || !(_grid.Tag is BomTemplate owner)) return;
            // End a pending cell or row edit so its value is in the column objects before they are
            // copied.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Null rows are dropped from the stored list.
            owner.Columns = _columns.Where(c => c != null).ToList();
        }

        private void ShowTemplate()
        {
            CommitColumns();
            var t = _list.SelectedItem as BomTemplate;
            // A new collection over the template's columns, so the template's own list changes
            // only when committed.
            _columns = t == null ? null : new ObservableCollection<BomColumn>(t.Columns);
            // Record the owner for the next CommitColumns.
            _grid.Tag = t;
            _grid.ItemsSource = _columns;
        }

        private void Save()
        {
            CommitColumns();
            if (_templates.Count == 0) { Msg.Warn(L.T("BC.ColEditor.NeedOne")); return; }
            // A Property column without a property name can never resolve
            // anything; refuse it with a useful message.
            foreach (var t in _templates)
                foreach (var c in t.Columns.Where(c => c.Kind == "Property" && string.IsNullOrWhiteSpace(c.Property)).ToList())
                {
                    // Stops at the first offending column and names the template it belongs to.
                    Msg.Warn(L.F("BC.ColEditor.PropMissing", t.Name));
                    return;
                }
            // The working copies replace the settings' templates, and the selected template
            // becomes the active one.
            _s.Templates = _templates.ToList();
            if (_list.SelectedItem is BomTemplate sel) _s.ActiveTemplate = sel.Name;
            if (_saveOnOk) _s.Save();
            // Setting DialogResult closes the dialog with a true result.
            DialogResult = true;
        }
    }
}
