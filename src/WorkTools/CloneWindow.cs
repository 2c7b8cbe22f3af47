/*
 * Shows a clone plan for an assembly: the items of a CloneSource are listed in a grid, with rename
 * rule fields and option checkboxes above it and a status line with run and cancel buttons below
 * it. Every input control is registered in _f by key, and Collect reads them all back into a fresh
 * CloneOptions whenever one is needed. Recompute validates the rule, regenerates names through
 * ClonePlan.ComputeNames and then calls RecomputeTargetsOnly, which recalculates target paths,
 * statuses and the summary. Some checkboxes instead call Recollect, which rebuilds the item list
 * through the caller's callback and keeps names the user typed. Confirm repeats the checks and,
 * once the user agrees, sets Options and DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Core.Util;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>Clone an assembly as a renamed copy.</summary>
    internal sealed class CloneWindow : SofaWindow
    {
        /// <summary>
        /// Saved settings; their Clone options seed the controls, and Collect copies
        /// IncludeSuppressed and LibraryFolders from them unchanged.
        /// </summary>
        private readonly WtSettings _s;
        /// <summary>
        /// Takes the collected options and returns a rebuilt source; when it is null, Recollect
        /// only reapplies the skip flags to the current list.
        /// </summary>
        private readonly Func<CloneOptions, CloneSource> _recollect;
        /// <summary>
        /// Replaced on every Load, so it always describes the list currently shown in the grid.
        /// </summary>
        private CloneSource _src;
        /// <summary>
        /// Stays null until Confirm succeeds, and it is set just before DialogResult becomes true.
        /// </summary>
        public CloneOptions Options { get; private set; }
        public CloneSource Source { get { return _src; } }
        public string TargetFolder { get { return Text("target").Trim(); } }
        /// <summary>
        /// Bound to the grid, and Load attaches OnItemChanged to each item it adds.
        /// </summary>
        private readonly ObservableCollection<CloneItem> _items = new ObservableCollection<CloneItem>();
        private readonly DataGrid _grid = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            Margin = new Thickness(16, 8, 16, 0), HeadersVisibility = DataGridHeadersVisibility.Column
        };
        /// <summary>
        /// Keyed registry of the text boxes and checkboxes; Text and Bool look controls up here and
        /// return "" or false for a missing key.
        /// </summary>
        private readonly Dictionary<string, Control> _f = new Dictionary<string, Control>();
        private readonly TextBlock _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        public CloneWindow(WtSettings settings, CloneSource source, Func<CloneOptions, CloneSource> recollect)
        {
            _s = settings ?? new WtSettings();
            _src = source ?? new CloneSource();
            _recollect = recollect;
            // Starting values for every field and checkbox; when the settings hold no clone
            // options, the defaults of a new CloneOptions are used.
            var o = _s.Clone ?? new CloneOptions();
            Title = "WorkTools — " + L.T("WT.Clone.Title");
            Width = 1100; Height = 720; MinWidth = 820; MinHeight = 500;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var top = new StackPanel { Margin = new Thickness(16, 12, 16, 0) };
            top.Children.Add(new TextBlock
            {
                Text = L.T("WT.Clone.Title") + (string.IsNullOrEmpty(_src.TopPath) ? "" : ": " + Path.GetFileName(_src.TopPath)),
                Style = (Style)Theme["Title"]
            });
            top.Children.Add(new TextBlock
            {
                Text = L.T("WT.Clone.Desc"), Style = (Style)Theme["Subtitle"], TextWrapping = TextWrapping.Wrap
            });

            // Eight columns alternate between an Auto label column and a star-sized box column,
            // which gives four label and box pairs per row.
            var g = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            for (int k = 0; k < 8; k++) g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = k % 2 == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
            });
            for (int k = 0; k < 3; k++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Template spans columns 1 to 3 so that Start can sit at column 4, and the target box
            // spans columns 1 to 5, leaving columns 6 and 7 for the browse button.
            var r = o.Rule ?? new RenameRule();
            Field(g, 0, 0, "prefix", L.T("WT.Rule.Prefix"), r.Prefix);
            Field(g, 0, 2, "suffix", L.T("WT.Rule.Suffix"), r.Suffix);
            Field(g, 0, 4, "find", L.T("WT.Rule.Find"), r.Find);
            Field(g, 0, 6, "replace", L.T("WT.Rule.Replace"), r.Replace);
            Field(g, 1, 0, "template", L.T("WT.Rule.Template"), r.Template, 3, L.T("WT.Rule.TemplateHint"));
            Field(g, 1, 4, "start", L.T("WT.Rule.Start"), r.CounterStart.ToString());
            Field(g, 1, 6, "step", L.T("WT.Rule.Step"), r.CounterStep.ToString());
            Field(g, 2, 0, "target", L.T("WT.Clone.Target"), o.TargetFolder, 5);
            var browse = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 3, 0, 3) };
            browse.Click += (s, e) =>
            {
                // Only a non-null pick is applied, and a new folder triggers a full Recompute
                // rather than a targets-only pass.
                string p = FormDialog.PickFolder(Text("target"));
                if (p != null) { ((TextBox)_f["target"]).Text = p; Recompute(); }
            };
            Grid.SetRow(browse, 2); Grid.SetColumn(browse, 6); Grid.SetColumnSpan(browse, 2);
            browse.HorizontalAlignment = HorizontalAlignment.Left;
            g.Children.Add(browse);
            top.Children.Add(g);

            var flagRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Checkboxes passed true (drawings, toolbox, library) call Recollect when clicked; the
            // rest only call Recompute.
            Check(flagRow, "regex", L.T("WT.Rule.Regex"), r.UseRegex);
            Check(flagRow, "case", L.T("WT.Rule.MatchCase"), r.MatchCase);
            Check(flagRow, "flatten", L.T("WT.Clone.Flatten"), o.Flatten);
            Check(flagRow, "drawings", L.T("WT.Clone.IncludeDrawings"), o.IncludeDrawings, true);
            Check(flagRow, "follow", L.T("WT.Clone.DrawingsFollow"), o.DrawingsFollowModel);
            Check(flagRow, "toolbox", L.T("WT.Clone.SkipToolbox"), o.SkipToolbox, true);
            Check(flagRow, "library", L.T("WT.Clone.SkipLibrary"), o.SkipLibrary, true);
            Check(flagRow, "overwrite", L.T("WT.Clone.Overwrite"), o.Overwrite);
            Check(flagRow, "open", L.T("WT.Clone.OpenResult"), o.OpenResult);
            top.Children.Add(flagRow);

            var props = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var propHead = new TextBlock
            {
                Text = L.T("WT.Clone.PropUpdates"), Style = (Style)Theme["FieldLabel"], Width = 170,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 8, 0)
            };
            props.Children.Add(propHead);
            // Each update becomes one Name=Template line, with a leading # when it is disabled,
            // and entries with blank names are dropped; Collect parses this same format back.
            var propBox = new TextBox
            {
                AcceptsReturn = true, Height = 46, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Text = string.Join("\n", o.PropertyUpdates
                            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                            .Select(p => (p.Enabled ? "" : "#") + p.Name + "=" + p.Template)),
                ToolTip = L.T("WT.Clone.PropUpdatesHint")
            };
            _f["props"] = propBox;
            props.Children.Add(propBox);
            top.Children.Add(props);

            var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // Clearing ManualName on every item lets the next name pass overwrite names the user
            // typed.
            tools.Children.Add(Tool(L.T("WT.Clone.ApplyRules"), () => { foreach (var i in _items) i.ManualName = false; Recompute(); }, true));
            tools.Children.Add(Tool(L.T("WT.Clone.All"), () => { foreach (var i in _items) i.Include = true; Recompute(); }));
            // The first row is left as it is, so None can never exclude it.
            tools.Children.Add(Tool(L.T("WT.Clone.None"), () => { foreach (var i in _items.Skip(1)) i.Include = false; Recompute(); }));
            tools.Children.Add(Tool(L.T("WT.Clone.ToggleSelected"), () =>
            {
                // The selection is copied to a list before the Include flags are flipped; each
                // flip also reaches OnItemChanged, which queues one more deferred Recompute.
                foreach (var i in _grid.SelectedItems.OfType<CloneItem>().ToList()) i.Include = !i.Include;
                Recompute();
            }));
            top.Children.Add(tools);

            _grid.ItemsSource = _items;
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "✓", Binding = new Binding("Include") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 34 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Type"), Binding = new Binding("KindText"), IsReadOnly = true, Width = 46 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("WT.Clone.Original"), Binding = new Binding("FileName"), IsReadOnly = true, Width = 200 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("WT.Clone.NewName"), Binding = new Binding("NewName") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 200 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Status"), Binding = new Binding("Status"), IsReadOnly = true, Width = 130 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("WT.Clone.TargetPath"), Binding = new Binding("TargetPath"), IsReadOnly = true, Width = 300 });
            _grid.Columns.Add(new DataGridTextColumn { Header = L.T("WT.Clone.SourceFolder"), Binding = new Binding("Folder"), IsReadOnly = true, Width = 260 });
            _grid.CellEditEnding += (s, e) =>
            {
                // Only committed edits count. The Recompute is posted at Background priority
                // because the NewName binding updates on LostFocus, so the typed value is not yet
                // on the item while this event runs.
                var ci = e.Row.Item as CloneItem;
                if (ci == null || e.EditAction != DataGridEditAction.Commit) return;
                if (e.Column.SortMemberPath == "NewName") ci.ManualName = true;   // a typed name is protected
                Dispatcher.BeginInvoke(new Action(Recompute), System.Windows.Threading.DispatcherPriority.Background);
            };

            var bottom = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = true };
            // IsDefault stays false, so pressing Enter does not start the run.
            var run = new Button { Content = L.T("WT.Clone.Run"), Style = (Style)Theme["PrimaryButton"], IsDefault = false, Margin = new Thickness(8, 0, 0, 0) };
            run.Click += (s, e) => Msg.Guard(Confirm);
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // Cancel is docked right first, so it sits at the far right, Run sits just to its
            // left, and the status text fills the remaining width.
            DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(run, Dock.Right);
            bottom.Children.Add(cancel); bottom.Children.Add(run); bottom.Children.Add(_status);

            var dock = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            // The grid is added last and fills the space between the top and bottom panels.
            dock.Children.Add(top); dock.Children.Add(bottom); dock.Children.Add(_grid);
            Content = dock;

            // When no target was saved, it defaults to a sibling of the top file: for
            // C:\Work\Frame.asm it becomes C:\Work\Frame_ followed by the localized copy suffix.
            if (string.IsNullOrWhiteSpace(Text("target")) && !string.IsNullOrEmpty(_src.TopPath))
                ((TextBox)_f["target"]).Text = Path.Combine(Path.GetDirectoryName(_src.TopPath) ?? "",
                    Path.GetFileNameWithoutExtension(_src.TopPath) + "_" + L.T("WT.Clone.CopySuffix"));
            // Load already runs one Recompute, but _ready is still false, so LostFocus and
            // OnItemChanged stay inert until construction ends here.
            Load(_src);
            _ready = true;
        }

        private bool _ready;

        /// <summary>
        /// Places the label in column col and the box in col+1 spanning span columns; only labels
        /// in the first column drop the 12-pixel left margin.
        /// </summary>
        private void Field(Grid g, int row, int col, string key, string label, string value, int span = 1, string tip = null)
        {
            var lab = new TextBlock
            {
                Text = label, Style = (Style)Theme["FieldLabel"],
                Margin = new Thickness(col == 0 ? 0 : 12, 3, 6, 3), VerticalAlignment = VerticalAlignment.Center
            };
            var box = new TextBox { Text = value ?? "", Margin = new Thickness(0, 3, 0, 3), ToolTip = tip };
            // Leaving the target box only recalculates targets and statuses and keeps the current
            // names; leaving any other box regenerates the names.
            box.LostFocus += (s, e) => { if (_ready && key != "target") Recompute(); else if (_ready) RecomputeTargetsOnly(); };
            Grid.SetRow(lab, row); Grid.SetColumn(lab, col);
            Grid.SetRow(box, row); Grid.SetColumn(box, col + 1); Grid.SetColumnSpan(box, span);
            g.Children.Add(lab); g.Children.Add(box);
            _f[key] = box;
        }

        private void Check(Panel p, string key, string label, bool value, bool recollect = false)
        {
            var c = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 2, 14, 2) };
            // Msg.Guard wraps the handler so an exception from Recollect or Recompute goes through
            // the shared message helper instead of escaping the click.
            c.Click += (s, e) => Msg.Guard(() => { if (recollect) Recollect(); else Recompute(); });
            _f[key] = c; p.Children.Add(c);
        }

        private Button Tool(string text, Action a, bool primary = false)
        {
            var b = new Button { Content = text };
            b.Style = (Style)Theme[primary ? "PrimaryButton" : "ToolButton"];
            b.Margin = new Thickness(0, 0, 6, 0);
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        /// <summary>
        /// Text returns "" for a missing key or a non-TextBox control; Bool treats an unchecked or
        /// indeterminate state as false.
        /// </summary>
        private string Text(string key) { Control c; return (_f.TryGetValue(key, out c) ? (c as TextBox)?.Text : null) ?? ""; }
        private bool Bool(string key) { Control c; return _f.TryGetValue(key, out c) && (c as CheckBox)?.IsChecked == true; }
        /// <summary>
        /// Trims before parsing, so " 5 " gives 5, while "abc" or an empty box gives def.
        /// </summary>
        private static int Int(string s, int def) { int v; return int.TryParse((s ?? "").Trim(), out v) ? v : def; }

        /// <summary>
        /// Builds a new options object on every call from the current control values; the saved
        /// settings themselves are not modified.
        /// </summary>
        public CloneOptions Collect()
        {
            var o = _s.Clone ?? new CloneOptions();
            var props = new List<PropUpdate>();
            // Splitting on '\n' and trimming also drops a trailing '\r'. For example, "#Desc=x"
            // gives Enabled false, Name Desc and Template x, while "=x" or a line without '=' is
            // skipped because eq <= 0.
            foreach (string raw in Text("props").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                bool on = !line.StartsWith("#");
                // TrimStart removes every leading #, so "##A=b" is read the same way as "#A=b".
                line = line.TrimStart('#');
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                props.Add(new PropUpdate { Enabled = on, Name = line.Substring(0, eq).Trim(), Template = line.Substring(eq + 1).Trim() });
            }
            return new CloneOptions
            {
                Rule = new RenameRule
                {
                    Prefix = Text("prefix"), Suffix = Text("suffix"), Find = Text("find"), Replace = Text("replace"), Template = Text("template"),
                    CounterStart = Int(Text("start"), 1), CounterStep = Int(Text("step"), 1),
                    UseRegex = Bool("regex"), MatchCase = Bool("case")
                },
                TargetFolder = Text("target").Trim(),
                Flatten = Bool("flatten"), IncludeDrawings = Bool("drawings"), DrawingsFollowModel = Bool("follow"),
                SkipToolbox = Bool("toolbox"), SkipLibrary = Bool("library"),
                Overwrite = Bool("overwrite"), OpenResult = Bool("open"),
                IncludeSuppressed = o.IncludeSuppressed, LibraryFolders = o.LibraryFolders ?? new List<string>(), PropertyUpdates = props
            };
        }

        /// <summary>
        /// The old items are unhooked before the new ones are hooked, so each item shown has
        /// exactly one handler attached by this window.
        /// </summary>
        private void Load(CloneSource src)
        {
            _src = src ?? new CloneSource();
            foreach (var i in _items) i.PropertyChanged -= OnItemChanged;   // don't leak the old items' hook
            _items.Clear();
            foreach (var it in _src.Items) { _items.Add(it); it.PropertyChanged += OnItemChanged; }
            Recompute();
        }

        private bool _pending;
        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Include changes count, and the _pending flag merges a burst of them, such as
            // All setting many rows, into one deferred Recompute.
            if (e.PropertyName != "Include" || _pending || !_ready) return;
            _pending = true;
            Dispatcher.BeginInvoke(new Action(() => { _pending = false; Recompute(); }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Toolbox/library parts are excluded unless the options say otherwise.</summary>
        private void ApplySkips(CloneOptions opt)
        {
            // The first item is never touched. A flagged part is included only if no active skip
            // option applies to it, so a library part with SkipLibrary false becomes included
            // again.
            foreach (var it in _items.Skip(1))
                if (it.IsToolbox || it.IsLibrary)
                    it.Include = (!it.IsToolbox || !opt.SkipToolbox) && (!it.IsLibrary || !opt.SkipLibrary);
        }

        // Recollect() rebuilds the list through the caller and keeps any
        // name the user has already typed into the list.
        private void Recollect()
        {
            // Without a callback or a model the list cannot be rebuilt, so the skip flags are
            // reapplied to the current items instead.
            if (_recollect == null || _src.Model == null) { ApplySkips(Collect()); Recompute(); return; }
            var opt = Collect();
            // Typed names are keyed by source path with case-insensitive matching, and then copied
            // onto the matching items of the new list.
            var keep = _items.Where(i => i.ManualName)
                .ToDictionary(i => i.SourcePath, i => i.NewName, StringComparer.OrdinalIgnoreCase);
            var next = _recollect(opt);
            foreach (var it in next.Items)
            {
                string name;
                if (keep.TryGetValue(it.SourcePath, out name)) { it.NewName = name; it.ManualName = true; }
            }
            Load(next);
        }

        private void Recompute()
        {
            // With an invalid rule, only the status shows the error; names, targets and statuses
            // are left as they were.
            var opt = Collect();
            string err;
            if (!RenameEngine.Validate(opt.Rule, out err))
            {
                _status.Text = err;
                _status.Foreground = (System.Windows.Media.Brush)Theme["Danger"];
                return;
            }
            bool was = _ready;
            _ready = false;                 // no re-entry through NewName=
            try { ClonePlan.ComputeNames(_items, opt, CloneEngine.PropToken); }
            finally { _ready = was; }
            RecomputeTargetsOnly();
        }

        /// <summary>Recheck names/collisions for the current list without regenerating names.</summary>
        private bool RecomputeTargetsOnly()
        {
            var opt = Collect();
            // File.Exists serves as the existence check for targets, and the localized texts are
            // the statuses written for duplicates, existing files, skipped rows and empty names;
            // the result is false when any problem was found.
            bool ok = ClonePlan.ComputeTargets(_items, opt, opt.TargetFolder, File.Exists,
                L.T("WT.Clone.StDuplicate"), L.T("WT.Clone.StExists"), L.T("WT.Clone.StSkipped"), L.T("WT.Clone.StEmpty"));

            // Excluded toolbox / library rows get their own status.
            foreach (var i in _items.Where(i => !i.Include && (i.IsToolbox || i.IsLibrary)))
                i.Status = i.IsToolbox ? L.T("WT.Clone.StToolbox") : L.T("WT.Clone.StLibrary");

            // The summary shows the total, included and excluded counts, and adds the problems
            // notice when ok is false.
            int inc = _items.Count(i => i.Include);
            _status.Foreground = (System.Windows.Media.Brush)Theme[ok ? "TextMuted" : "Danger"];
            _status.Text = L.F("WT.Clone.Summary", _items.Count, inc, _items.Count - inc)
                + (ok ? "" : "  ·  " + L.T("WT.Clone.HasProblems"));
            return ok;
        }

        private void Confirm()
        {
            // Commits any cell that is still being edited, so a typed name reaches its item before
            // the checks read it.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (_items.Count == 0 || _src.Model == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            var opt = Collect();
            if (string.IsNullOrWhiteSpace(opt.TargetFolder)) { Msg.Warn(L.T("WT.Clone.NeedTarget")); return; }
            string err;
            if (!RenameEngine.Validate(opt.Rule, out err)) { Msg.Warn(err); return; }
            // Names are not regenerated here; only targets are rechecked, so any typed names
            // survive into the run.
            if (!RecomputeTargetsOnly()) { Msg.Warn(L.T("WT.Clone.FixProblems")); return; }
            int n = _items.Count(i => i.Include);
            if (!Msg.Confirm(L.F("WT.Clone.Confirm", n, opt.TargetFolder))) return;
            // Options is published only after the user confirms, so a cancelled confirmation
            // leaves it null and keeps the window open.
            Options = opt;
            DialogResult = true;
        }
    }
}
