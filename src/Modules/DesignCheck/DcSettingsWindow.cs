/*
 * Builds a tabbed editor for a DcSettings object, covering rules, run options, save-time
 * automation with PDF output and property fills, and the settings location. The constructor copies
 * the rules and fills into observable collections, so the grids edit working copies rather than
 * the settings lists. Run and save controls are stored under short keys by Reg while the tabs are
 * built, and Collect reads them back by the same keys and writes everything into _s. The profile
 * bar's save action stores the location, then saves the collected settings and closes the dialog.
 * Import instead saves the imported file and closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using NorroBex.Modules.BomCraft;
using NorroBex.Modules.DesignCheck;

namespace NorroBex.Modules.DesignCheck
{
    /// <summary>DesignCheck 전용 설정 창 — 4탭: 규칙 / 실행 옵션 / 저장 연계 / 설정 위치.</summary>
    internal sealed class DcSettingsWindow : SofaWindow
    {
        /// <summary>
        /// The object Collect writes back into; each Collect call overwrites its fields and returns
        /// this same instance.
        /// </summary>
        private readonly DcSettings _s;
        /// <summary>
        /// Working copies shown in the grids; they reach _s.Rules and _s.SaveFills only when
        /// Collect runs.
        /// </summary>
        private readonly ObservableCollection<DcRule> _rules;
        private readonly ObservableCollection<DcFill> _fills;
        /// <summary>
        /// Maps keys such as "comp", "smode" and "spdff" to their controls; Collect indexes it
        /// directly, so a key read there but never passed to Reg throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _c = new Dictionary<string, FrameworkElement>();
        private readonly UiKit.LocationEditor _location = new UiKit.LocationEditor("NorroBex", "DesignCheck");
        /// <summary>
        /// Assigned while RulesTab and SaveTab run inside the constructor; Collect still guards
        /// them with ?. before committing edits.
        /// </summary>
        private DataGrid _rulesGrid, _fillsGrid;
        public DcSettingsWindow(DcSettings settings)
        {
            // A null argument is replaced by a fresh DcSettings before Ensure, so _s is never
            // built from null.
            _s = DcSettings.Ensure(settings ?? new DcSettings());
            Title = "DesignCheck — " + L.T("Common.Settings");
            Width = 1100; Height = 680;
            MinWidth = 820; MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            // Each rule is cloned so that grid and parameter edits do not change _s.Rules until
            // Collect replaces the list.
            _rules = new ObservableCollection<DcRule>(_s.Rules.Select(r => r.Clone()));
            // Fills are copied property by property into new DcFill objects for the same reason
            // rules are cloned.
            _fills = new ObservableCollection<DcFill>(_s.SaveFills.Select(f => new DcFill
            {
                Enabled = f.Enabled, Name = f.Name, Template = f.Template,
                Scope = f.Scope, Mode = f.Mode,
                Part = f.Part, Assembly = f.Assembly, Drawing = f.Drawing
            }));

            // Only the run-options tab is wrapped in a scroll viewer; the rules and save tabs
            // contain grids that handle their own scrolling.
            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("DC.Set.Rules"),   Content = RulesTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DC.Set.Run"),     Content = UiKit.Scroll(RunTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("DC.Set.Save"),    Content = SaveTab() });
            tabs.Items.Add(new TabItem { Header = L.T("Common.SettingsLocation"), Content = _location.Build(L.T("BC.Set.LocationHelp")) });
            // Callbacks passed in order: the export source (a fresh Collect), the import handler,
            // and the save action. The save action writes the location first, then the collected
            // settings, then sets DialogResult to close the dialog.
            var profile = UiKit.ProfileBar(this, "DesignCheck-profile.json",
                () => Collect(), Import,
                () => { _location.Save(); Collect().Save(); DialogResult = true; });

            // The profile bar is docked to the bottom and added first, so the tabs, as the last
            // child, fill the remaining space.
            var root = new DockPanel();
            DockPanel.SetDock(profile, Dock.Bottom);
            root.Children.Add(profile);
            root.Children.Add(tabs);
            Content = root;
        }

        /// <summary>설정 창 안에서 가져오면 파일로 저장해 닫는다.</summary>
        private void Import(string path)
        {
            // The imported file is normalised by Ensure and saved directly, so any unsaved edits
            // in this window are discarded when it closes.
            DcSettings.Ensure(SettingsStore.Import<DcSettings>(path)).Save();
            Msg.Info(L.T("BC.Set.Imported"));
            DialogResult = true;
        }

        /// <summary>
        /// Returns the control it registers so it can sit inline inside collection initializers and
        /// Row calls.
        /// </summary>
        private T Reg<T>(string key, T control) where T : FrameworkElement { _c[key] = control; return control; }

        /// <summary>규칙 종류 ID를 번역한 라벨로 보여준다.</summary>
        private sealed class RuleTypeLabelConverter : IValueConverter
        {
            /// <summary>
            /// Builds the lookup key "DC.Type." plus the stored type ID. ConvertBack does nothing
            /// because the column is read-only.
            /// </summary>
            public object Convert(object value, Type t, object p, CultureInfo c) => L.T("DC.Type." + value);
            public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
        }

        /// <summary>파라미터 딕셔너리를 "라벨: 값  ·  …" 한 줄 텍스트로 보여준다.</summary>
        private sealed class ParamsConverter : IValueConverter
        {
            public object Convert(object value, Type t, object p, CultureInfo c)
            {
                // A null or non-dictionary value shows as empty. Entries with empty values are
                // dropped, so {a:"1", b:""} shows only "<label of a>: 1".
                if (!(value is IDictionary<string, string> d)) return "";
                return string.Join("  ·  ", d.Where(kv => !string.IsNullOrEmpty(kv.Value))
                    .Select(kv => L.T("DC.Param." + kv.Key) + ": " + kv.Value));
            }
            public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
        }

        private UIElement RulesTab()
        {
            _rulesGrid = new DataGrid
            {
                ItemsSource = _rules, AutoGenerateColumns = false, CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow
            };
            // Enabled updates its source on every click; the other check columns rely on the row
            // commits in EditParams and Collect.
            _rulesGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("Common.Enabled"), Binding = new Binding("Enabled") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 60 });
            _rulesGrid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new Binding("Name"), Width = 200 });
            // 종류 — 번역한 라벨로 보여주는 읽기 전용 컬럼.
            _rulesGrid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Type"), Binding = new Binding("Type") { Converter = new RuleTypeLabelConverter() }, IsReadOnly = true, Width = 190 });
            // The combo stores the Key of each pair in Severity and shows the pair's translated
            // Value.
            _rulesGrid.Columns.Add(new DataGridComboBoxColumn { Header = L.T("DC.Col.Severity"), ItemsSource = UiKit.Pairs("DC.Severity.", "Error", "Warning"), SelectedValuePath = "Key", DisplayMemberPath = "Value", SelectedValueBinding = new Binding("Severity"), Width = 90 });
            _rulesGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("DC.Kind.Part"),     Binding = new Binding("Part"),     Width = 55 });
            _rulesGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("DC.Kind.Assembly"), Binding = new Binding("Assembly"), Width = 60 });
            _rulesGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("DC.Kind.Drawing"),  Binding = new Binding("Drawing"),  Width = 75 });
            _rulesGrid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("DC.Col.OnSave"),    Binding = new Binding("OnSave"),   Width = 70 });
            // 설정된 값 한눈에 보기(읽기 전용) — 파라미터 창을 안 열어도 규칙이 어떻게 잡혔는지 확인된다.
            _rulesGrid.Columns.Add(new DataGridTextColumn { Header = L.T("DC.Col.Params"), Binding = new Binding("Params") { Converter = new ParamsConverter() }, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

            // 더블클릭은 읽기 전용 텍스트 컬럼(종류·파라미터)에서만 파라미터 창을 연다.
            _rulesGrid.MouseDoubleClick += (s, e) => { if (_rulesGrid.CurrentColumn is DataGridTextColumn tc && tc.IsReadOnly) Msg.Guard(EditParams); };

            var bar = UiKit.Toolbar(
                UiKit.Tool(L.T("DC.Set.AddRule"), AddRule),
                UiKit.Tool(L.T("DC.Set.EditParams"), EditParams),
                UiKit.Tool(L.T("Common.Copy"), () =>
                {
                    // Does nothing without a selection. The clone gets a new 32-hex-digit Id and a
                    // fixed " (2)" suffix, so copying the same rule twice gives two rules with the
                    // same name. It is inserted directly after the original.
                    if (!(_rulesGrid.SelectedItem is DcRule r)) return;
                    var copy = r.Clone();
                    copy.Id = Guid.NewGuid().ToString("N");
                    copy.Name = r.Name + " (2)";
                    _rules.Insert(_rules.IndexOf(r) + 1, copy);
                }),
                UiKit.Tool(L.T("Common.Delete"), () => { if (_rulesGrid.SelectedItem is DcRule r && Msg.Confirm(L.T("Common.ConfirmDelete"))) _rules.Remove(r); }),
                UiKit.Tool(L.T("Common.Up"), () => UiKit.Move(_rules, _rulesGrid.SelectedItem as DcRule, -1)),
                UiKit.Tool(L.T("Common.Down"), () => UiKit.Move(_rules, _rulesGrid.SelectedItem as DcRule, +1)),
                UiKit.Gap(10),
                UiKit.Tool(L.T("DC.Set.Starter"), () => { if (Msg.Confirm(L.T("DC.Set.StarterConfirm"))) foreach (var r in DcSettings.StarterRules()) _rules.Add(r); }));

            // The help text and toolbar dock to the top, and the grid, added last, fills the rest.
            var p = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var help = UiKit.Help(L.T("DC.Set.RulesHelp"));
            DockPanel.SetDock(help, Dock.Top); DockPanel.SetDock(bar, Dock.Top);
            p.Children.Add(help); p.Children.Add(bar); p.Children.Add(_rulesGrid);
            return p;
        }

        private void AddRule()
        {
            // Translated labels in the same index order as DcRuleTypes.All; types[0] as the
            // default requires at least one rule type.
            var types = DcRuleTypes.All.Select(t => L.T("DC.Type." + t)).ToList();
            var r = FormDialog.Ask(L.T("DC.Set.AddRule"), null, 480,
                new FormField { Key = "type", Label = L.T("Common.Type"), Kind = FieldKind.Combo, Options = types, Value = types[0] },
                new FormField { Key = "name", Label = L.T("Common.Name"), Value = "" });
            if (r == null) return;
            // The chosen label is mapped back by index. An unmatched label gives -1, which is
            // clamped to 0, the first type. If two types share a label, IndexOf picks the first.
            var id = DcRuleTypes.All[Math.Max(0, types.IndexOf(r["type"]))];
            // A blank name falls back to the translated type label; other names are trimmed.
            var rule = DcRuleTypes.Create(id, string.IsNullOrWhiteSpace(r["name"]) ? L.T("DC.Type." + id) : r["name"].Trim());
            _rules.Add(rule);
            // Selecting the new rule is needed because EditParams works on SelectedItem. The
            // dialog opens only for types that define parameters.
            _rulesGrid.SelectedItem = rule;
            if (DcRuleTypes.Params(id).Count > 0) EditParams();
        }

        /// <summary>선택한 규칙의 파라미터를 편집 — 규칙 종류가 정의한 입력창을 띄운다.</summary>
        private void EditParams()
        {
            if (!(_rulesGrid.SelectedItem is DcRule r)) return;
            // Commits any pending cell edit first, so typed values are not lost when the grid is
            // refreshed at the end.
            _rulesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var defs = DcRuleTypes.Params(r.Type);
            if (defs.Count == 0) { Msg.Info(L.T("DC.Set.NoParams")); return; }
            var fields = new List<FormField>();
            foreach (var d in defs)
            {
                var label = L.T("DC.Param." + d.Key);
                // The rule's stored value, or the definition's default when it has none.
                var cur = r.P(d.Key, d.Default);
                switch (d.Kind)
                {
                    case "Check":
                        // Any stored value that does not parse as true shows unchecked.
                        fields.Add(new FormField { Key = d.Key, Label = label, Kind = FieldKind.Check, Checked = bool.TryParse(cur, out var b) && b });
                        break;
                    case "Combo":
                        // 옵션은 저장값을 키로 두고, 화면에는 번역한 라벨로 보인다.
                        var labels = d.Options.Select(o => L.Has("DC.Opt." + o) ? L.T("DC.Opt." + o) : o).ToList();
                        // The stored option is located by its index. An unknown value preselects
                        // the first label, which assumes Options is non-empty.
                        var ci = Array.IndexOf(d.Options, cur);
                        fields.Add(new FormField { Key = d.Key, Label = label, Kind = FieldKind.Combo, Options = labels, Value = ci >= 0 ? labels[ci] : labels[0] });
                        break;
                    case "EditableCombo":
                        // 허용 목록이 있지만 직접 입력도 허용
                        fields.Add(new FormField { Key = d.Key, Label = label, Kind = FieldKind.EditableCombo, Options = d.Options, Value = cur });
                        break;
                    case "Number":
                        fields.Add(new FormField { Key = d.Key, Label = label, Kind = FieldKind.Number, Value = cur });
                        break;
                    default:
                        fields.Add(new FormField { Key = d.Key, Label = label, Value = cur,
                            Hint = L.Has("DC.ParamHint." + d.Key) ? L.T("DC.ParamHint." + d.Key) : null });
                        break;
                }
            }
            // The dialog title comes from DcEngine.RuleName, and the description comes from the
            // key "DC.Type.<type>Desc". A null result means the dialog was cancelled, and nothing
            // is written.
            var f = FormDialog.Ask(DcEngine.RuleName(r), L.T("DC.Type." + r.Type + "Desc"), 600, fields.ToArray());
            if (f == null) return;
            // Write-back mirrors the field kinds: checks become "true" or "false", and combos map
            // labels back to options.
            foreach (var d in defs)
            {
                switch (d.Kind)
                {
                    case "Check":
                        r.Params[d.Key] = f.Checked(d.Key) ? "true" : "false";
                        break;
                    case "Combo":
                        // The labels are rebuilt in the same way as above, so the selected label's
                        // index matches d.Options. An unmatched label stores d.Default.
                        var labels = d.Options.Select(o => L.Has("DC.Opt." + o) ? L.T("DC.Opt." + o) : o).ToList();
                        var ci = labels.IndexOf(f[d.Key]);
                        r.Params[d.Key] = ci >= 0 ? d.Options[ci] : d.Default;
                        break;
                    default:
                        // EditableCombo, Number and text fields all store the trimmed text; null
                        // becomes an empty string.
                        r.Params[d.Key] = (f[d.Key] ?? "").Trim();
                        break;
                }
            }
            // Changing entries in Params raises no change notification, so the grid is refreshed
            // to rerun ParamsConverter for the summary column.
            _rulesGrid.Items.Refresh();
        }

        /// <summary>
        /// Each checkbox starts from the current setting and is registered under the key that
        /// Collect reads.
        /// </summary>
        private UIElement RunTab() => new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                UiKit.Help(L.T("DC.Set.RunHelp")),
                Reg("comp",  UiKit.Check(L.T("DC.Opt.IncludeComponents"), _s.IncludeComponents)),
                Reg("drw",   UiKit.Check(L.T("DC.Opt.IncludeDrawings"), _s.IncludeDrawings)),
                Reg("tb",    UiKit.Check(L.T("DC.Opt.SkipToolbox"), _s.SkipToolbox)),
                Reg("virt",  UiKit.Check(L.T("DC.Opt.SkipVirtual"), _s.SkipVirtual)),
                Reg("sup",   UiKit.Check(L.T("DC.Opt.IncludeSuppressed"), _s.IncludeSuppressed))
            }
        };

        private UIElement SaveTab()
        {
            var p = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            p.Children.Add(UiKit.Help(L.T("DC.Set.SaveHelp")));

            // ── 연계 자동화 ─────────────────────────────────────
            p.Children.Add(Reg("sen", UiKit.Check(L.T("DC.Set.SaveEnabled"), _s.SaveEnabled)));
            // The chosen save mode is stored as the pair key (Off, Report, Ask or Block).
            p.Children.Add(UiKit.Row(L.T("DC.Set.SaveMode"),
                Reg("smode", UiKit.Combo(UiKit.Pairs("DC.SaveMode.", "Off", "Report", "Ask", "Block"), _s.SaveMode)),
                hint: L.T("DC.Set.SaveModeHint")));
            p.Children.Add(Reg("swarn", UiKit.Check(L.T("DC.Set.SaveWarnings"), _s.SaveIncludeWarnings)));

            // ── PDF 도면 출력 ────────────────────────────────────
            p.Children.Add(Reg("spdf", UiKit.Check(L.T("DC.Set.SavePdf"), _s.SavePdf)));
            p.Children.Add(UiKit.Row(L.T("DC.Set.PdfFolder"),
                Reg("spdff", UiKit.Text(_s.SavePdfFolder, 360)),
                hint: L.T("DC.Set.TemplateHint")));
            p.Children.Add(UiKit.Row(L.T("DC.Set.PdfName"),
                Reg("spdfn", UiKit.Text(_s.SavePdfName, 360))));

            // ── 속성 채움 규칙 ───────────────────────────────────
            p.Children.Add(UiKit.Section(L.T("DC.Set.Fills")));
            p.Children.Add(UiKit.Hint(L.T("DC.Set.FillsHelp")));
            // CanUserAddRows lets users add fills through the blank last row; Collect later drops
            // rows left without a property name.
            var grid = _fillsGrid = new DataGrid { ItemsSource = _fills, AutoGenerateColumns = false, CanUserAddRows = true, MinHeight = 140 };
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("Common.Enabled"), Binding = new Binding("Enabled"), Width = 60 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("DC.Col.Property"), Binding = new Binding("Name"), Width = 170 });
            grid.Columns.Add(new DataGridTextColumn { Header = L.T("DC.Col.Template"), Binding = new Binding("Template"), Width = 260 });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = L.T("BC.ScopeLabel"), ItemsSource = UiKit.Pairs("BC.Scope.", "File", "Config"), SelectedValuePath = "Key", DisplayMemberPath = "Value", SelectedValueBinding = new Binding("Scope"), Width = 120 });
            grid.Columns.Add(new DataGridComboBoxColumn { Header = L.T("DC.Col.Mode"), ItemsSource = UiKit.Pairs("DC.FillMode.", "IfEmpty", "Always"), SelectedValuePath = "Key", DisplayMemberPath = "Value", SelectedValueBinding = new Binding("Mode"), Width = 110 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("DC.Kind.Part"),     Binding = new Binding("Part"),     Width = 55 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("DC.Kind.Assembly"), Binding = new Binding("Assembly"), Width = 60 });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = L.T("DC.Kind.Drawing"),  Binding = new Binding("Drawing"),  Width = 75 });
            // Removes the selected fill immediately without asking.
            var bar = UiKit.Toolbar(UiKit.Tool(L.T("Common.Delete"), () => { if (grid.SelectedItem is DcFill f) _fills.Remove(f); }));
            var page = new DockPanel();
            // The settings panel and toolbar dock to the top, so the fills grid, added last, takes
            // the remaining height.
            DockPanel.SetDock(p, Dock.Top); DockPanel.SetDock(bar, Dock.Top);
            page.Children.Add(p); page.Children.Add(bar); page.Children.Add(grid);
            return page;
        }

        private DcSettings Collect()
        {
            // Reads a registered text box; a missing TextBox or null text becomes an empty string.
            string T(string k) => (_c[k] as TextBox)?.Text ?? "";
            // Pending row edits are committed so that values still being typed in either grid are
            // included.
            _rulesGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            _fillsGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            var s = _s;
            // Rules are saved in the grid's current order, which the Up and Down buttons change.
            s.Rules = _rules.ToList();
            // Null entries and fills with a blank property name are dropped, so empty added rows
            // are never saved.
            s.SaveFills = _fills.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Name)).ToList();
            s.IncludeComponents = Cb("comp"); s.IncludeDrawings = Cb("drw");
            s.SkipToolbox = Cb("tb"); s.SkipVirtual = Cb("virt"); s.IncludeSuppressed = Cb("sup");
            // When the combo has no selected value, the save mode falls back to "Ask".
            s.SaveEnabled = Cb("sen"); s.SaveMode = UiKit.Value(_c["smode"] as ComboBox) ?? "Ask";
            s.SaveIncludeWarnings = Cb("swarn");

            // PDF 도면 출력
            s.SavePdf = Cb("spdf");
            // The PDF folder and file name templates are saved trimmed.
            s.SavePdfFolder = T("spdff").Trim();
            s.SavePdfName = T("spdfn").Trim();
            return s;
        }

        /// <summary>
        /// True only for a checked CheckBox; an indeterminate state or another control type counts
        /// as false.
        /// </summary>
        private bool Cb(string k) => (_c[k] as CheckBox)?.IsChecked == true;
    }
}
