/*
 * A settings dialog that edits one SpSettings object through six SpForm pages, two editable grids
 * and a settings-location page. The constructor normalizes the incoming settings and copies the
 * stock and sheet rows into working collections. It then has each Build method register
 * getter/setter pairs on its form, and wraps the forms in tabs above a button footer. Save writes
 * the location choice first; then Collect commits every form, filters the grid rows back into the
 * settings, and the result is saved. Export goes through Collect without saving. Import replaces
 * the stored settings from a file and closes the dialog without reading the current edits.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>SheetPro settings: tabbed (General / Flat pattern / Report / Optimizer /
    /// Bounding box / Nesting / Settings location).</summary>
    internal sealed class SpSettingsWindow : SofaWindow
    {
        /// <summary>
        /// The one settings object that every form getter and setter reads and writes; Collect
        /// fills in its row lists and returns it normalized.
        /// </summary>
        private readonly SpSettings _s;
        /// <summary>
        /// Working copies of the stock rows shown in the optimizer grid; _s.Stocks is replaced from
        /// this collection only in Collect.
        /// </summary>
        private readonly ObservableCollection<SpStock> _stocks;
        private readonly ObservableCollection<SpSheet> _sheets;
        /// <summary>
        /// Assigned in Location(), which the constructor calls while building the tabs;
        /// SaveLocation reads it, so Save works only after construction has finished.
        /// </summary>
        private TextBox _sharedFolder;
        /// <summary>
        /// Also assigned in Location(); its checked state decides whether SaveLocation stores a
        /// shared folder or clears it.
        /// </summary>
        private RadioButton _locShared;

        /// <summary>
        /// One form per tab; Collect calls Commit on all six before the settings are exported or
        /// saved.
        /// </summary>
        private readonly SpForm _general = new SpForm();
        private readonly SpForm _flat = new SpForm();
        private readonly SpForm _report = new SpForm();
        private readonly SpForm _opt = new SpForm();
        private readonly SpForm _bbox = new SpForm();
        private readonly SpForm _nest = new SpForm();

        public SpSettingsWindow(SpSettings settings)
        {
            // A null argument falls back to a fresh SpSettings, and Ensure normalizes it before
            // the row copies below and the form getters read from _s.
            _s = SpSettings.Ensure(settings ?? new SpSettings());
            Title = "SheetPro — " + L.T("Common.Settings");
            Width = 980; Height = 700; MinWidth = 760; MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            // Each row is copied field by field into a new SpStock, so editing or adding grid rows
            // never changes the objects held in _s.Stocks.
            _stocks = new ObservableCollection<SpStock>(_s.Stocks.Select(x => new SpStock
            {
                Name = x.Name, Length = x.Length, Available = x.Available, Cost = x.Cost, Group = x.Group,
            }));
            // Same copy for sheets; all six fields are carried over, so an unchanged row
            // round-trips as-is through Collect.
            _sheets = new ObservableCollection<SpSheet>(_s.Sheets.Select(x => new SpSheet
            {
                Name = x.Name, Width = x.Width, Height = x.Height, Available = x.Available,
                Material = x.Material, Thickness = x.Thickness,
            }));

            // The forms must be filled before the tab list below, because Scroll() and WithGrid
            // wrap whatever the forms hold at that moment.
            BuildGeneral(); BuildFlat(); BuildReport(); BuildOpt(); BuildBBox(); BuildNest();

            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("SP.Set.General"), Content = _general.Scroll() });
            tabs.Items.Add(new TabItem { Header = L.T("SP.Set.Flat"), Content = _flat.Scroll() });
            tabs.Items.Add(new TabItem { Header = L.T("SP.Set.Report"), Content = _report.Scroll() });
            // The optimizer and nesting tabs combine a form with an editable grid; the other forms
            // are wrapped in Scroll() instead.
            tabs.Items.Add(new TabItem { Header = L.T("SP.Set.Opt"), Content = WithGrid(_opt, StockGrid()) });
            tabs.Items.Add(new TabItem { Header = L.T("SP.Set.BBox"), Content = _bbox.Scroll() });
            tabs.Items.Add(new TabItem { Header = L.T("SP.Set.Nest"), Content = WithGrid(_nest, SheetGrid()) });
            // Building this tab creates _sharedFolder and _locShared, which the Save handler
            // depends on.
            tabs.Items.Add(new TabItem { Header = L.T("Common.SettingsLocation"), Content = Location() });

            var footer = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var export = new Button { Content = L.T("Common.ExportProfile") };
            export.Click += (s, e) =>
            {
                // A null path means the picker was cancelled and nothing is exported. Otherwise
                // Collect commits the forms and filters the grid rows into _s, but neither the
                // settings nor the location are saved.
                var p = FormDialog.PickSave("SheetPro-profile.json", L.T("Common.ProfileFilter") + "|*.json");
                if (p != null) Msg.Guard(() => SettingsStore.Export(Collect(), p));
            };
            var import = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            import.Click += (s, e) =>
            {
                var p = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
                if (p == null) return;
                // The imported profile is normalized and saved directly, ignoring unsaved edits in
                // this dialog. The steps run in order, so the info message and DialogResult =
                // true, which closes the dialog, come only after Save returns.
                Msg.Guard(() => { SpSettings.Ensure(SettingsStore.Import<SpSettings>(p)).Save(); Msg.Info(L.T("SP.Set.Imported")); DialogResult = true; });
            };
            var ok = new Button { Content = L.T("Common.Save"), Style = (Style)Theme["PrimaryButton"], IsDefault = true };
            // The location choice is stored before the collected settings are saved. DialogResult
            // is set only after both calls return inside the guard.
            ok.Click += (s, e) => Msg.Guard(() => { SaveLocation(); Collect().Save(); DialogResult = true; });
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // With LastChildFill off, right-docked children stack from the right edge in insertion
            // order: cancel is added before ok, so Cancel is rightmost and Save sits to its left.
            // Export and Import keep the default left dock.
            DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(ok, Dock.Right);
            footer.Children.Add(export); footer.Children.Add(import); footer.Children.Add(cancel); footer.Children.Add(ok);

            var root = new DockPanel();
            // The footer is added first and docked to the bottom, so the tab control, added last,
            // fills the remaining space.
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            root.Children.Add(tabs);
            Content = root;
        }

        // ==================================================================== tabs
        private void BuildGeneral()
        {
            var f = _general;
            f.Header(L.T("SP.Set.General"));
            // Decimals are clamped to 0..6, for example 9 is stored as 6 and -1 as 0.
            f.Integer(L.T("SP.Set.Decimals"), () => _s.Decimals, v => _s.Decimals = Math.Max(0, Math.Min(6, v)));
            // The first array holds the stored values "." and ","; the second holds the labels
            // shown to the user in the same order.
            f.Combo(L.T("SP.Set.DecimalSep"), new[] { ".", "," }, new[] { ". (1.5)", ", (1,5)" },
                () => _s.DecimalSeparator, v => _s.DecimalSeparator = v, 120);
            // Property names are trimmed before storing, so surrounding spaces typed into the
            // field are not kept.
            f.Text(L.T("SP.Set.MaterialProp"), () => _s.MaterialProperty, v => _s.MaterialProperty = v.Trim(), 220,
                L.T("SP.Set.MaterialPropHint"));
            f.Check(L.T("SP.Set.SkipToolbox"), () => _s.SkipToolbox, v => _s.SkipToolbox = v);
            f.Check(L.T("SP.Set.RespectBom"), () => _s.RespectBomSettings, v => _s.RespectBomSettings = v);
            f.Check(L.T("SP.Set.IncludeExcluded"), () => _s.IncludeExcludedFromBom, v => _s.IncludeExcludedFromBom = v);

            f.Header(L.T("SP.Set.Pdm"));
            f.Check(L.T("SP.Set.PdmCheckOut"), () => _s.PdmAutoCheckOut, v => _s.PdmAutoCheckOut = v);
            f.Check(L.T("SP.Set.PdmCheckIn"), () => _s.PdmCheckInAfter, v => _s.PdmCheckInAfter = v);
            f.Text(L.T("SP.Set.PdmComment"), () => _s.PdmCheckInComment, v => _s.PdmCheckInComment = v, 320);

            // Vars section (material database, gauge table, material parameters).
            f.Header(L.T("SP.Vars.Title"));
            // The database path is trimmed like the property names.
            f.Text(L.T("SP.Set.MatDb"), () => _s.VarsMaterialDatabase,
                v => _s.VarsMaterialDatabase = v.Trim(), 320);
            f.Check(L.T("SP.Set.DisableGauge"), () => _s.VarsDisableGaugeTable, v => _s.VarsDisableGaugeTable = v);
            f.Check(L.T("SP.Set.DisableMatParams"), () => _s.VarsDisableMaterialParams,
                v => _s.VarsDisableMaterialParams = v);
        }

        private void BuildFlat()
        {
            var f = _flat;
            f.Header(L.T("SP.Set.FlatNames"));
            f.Combo(L.T("SP.Flat.Format"), new[] { "DXF", "DWG" }, null, () => _s.FlatFormat, v => _s.FlatFormat = v, 120);
            // The output folder is trimmed; the template fields below are stored exactly as typed.
            f.Folder(L.T("SP.Flat.Output"), () => _s.FlatOutputFolder, v => _s.FlatOutputFolder = v.Trim(), 420);
            f.Note(L.T("SP.Set.OutputHint"));
            // The name and folder templates use editable combos seeded from NamePresets and
            // FolderPresets, so a preset can be picked or any text entered.
            f.Editable(L.T("SP.Flat.NameTemplate"), NamePresets, () => _s.FlatFileNameTemplate,
                v => _s.FlatFileNameTemplate = v, 320);
            f.Editable(L.T("SP.Flat.FolderTemplate"), FolderPresets, () => _s.FlatFolderTemplate,
                v => _s.FlatFolderTemplate = v, 320);
            f.Check(L.T("SP.Flat.AppendSuffix"), () => _s.FlatAppendSuffix, v => _s.FlatAppendSuffix = v);
            // The suffix template, unlike the property names, is stored without trimming.
            f.Text(L.T("SP.Flat.SuffixTemplate"), () => _s.FlatSuffixTemplate, v => _s.FlatSuffixTemplate = v, 320);
            f.Note(L.T("SP.Flat.Tokens"));

            f.Header(L.T("SP.Set.FlatContent"));
            f.Check(L.T("SP.Flat.BendLines"), () => _s.FlatBendLines, v => _s.FlatBendLines = v);
            f.Check(L.T("SP.Flat.Sketches"), () => _s.FlatSketches, v => _s.FlatSketches = v);
            f.Check(L.T("SP.Flat.HiddenEdges"), () => _s.FlatHiddenEdges, v => _s.FlatHiddenEdges = v);
            f.Check(L.T("SP.Flat.Merge"), () => _s.FlatMergeCoplanar, v => _s.FlatMergeCoplanar = v);
            f.Check(L.T("SP.Flat.Library"), () => _s.FlatLibraryFeatures, v => _s.FlatLibraryFeatures = v);
            f.Check(L.T("SP.Flat.Forming"), () => _s.FlatFormingTools, v => _s.FlatFormingTools = v);
            f.Check(L.T("SP.Flat.BBox"), () => _s.FlatBoundingBox, v => _s.FlatBoundingBox = v);
            f.Note(L.T("SP.Set.LayerHint"));

            f.Header(L.T("SP.Set.FlatSources"));
            f.Check(L.T("SP.Flat.AllConfigs"), () => _s.FlatAllConfigsForPart, v => _s.FlatAllConfigsForPart = v);
            f.Check(L.T("SP.Flat.FolderAllConfigs"), () => _s.FlatFolderAllConfigs, v => _s.FlatFolderAllConfigs = v);
            f.Check(L.T("Sw.Source.IncludeSubfolders"), () => _s.FlatIncludeSubfolders, v => _s.FlatIncludeSubfolders = v);
            f.Check(L.T("SP.Flat.Multiply"), () => _s.FlatMultiplyQty, v => _s.FlatMultiplyQty = v);
            f.Check(L.T("SP.Flat.WriteReport"), () => _s.FlatWriteReport, v => _s.FlatWriteReport = v);
            f.Check(L.T("SP.Flat.WriteManifest"), () => _s.FlatWriteManifest, v => _s.FlatWriteManifest = v);
            f.Check(L.T("SP.Flat.OpenFolder"), () => _s.FlatOpenFolder, v => _s.FlatOpenFolder = v);
        }

        private void BuildReport()
        {
            var f = _report;
            f.Header(L.T("SP.Report.Title"));
            f.Check(L.T("SP.Report.Thumbnails"), () => _s.ReportThumbnails, v => _s.ReportThumbnails = v);
            // Thumbnail size is clamped to 32..256, for example 500 becomes 256 and 10 becomes 32.
            f.Integer(L.T("SP.Report.ThumbSize"), () => _s.ThumbnailSize,
                v => _s.ThumbnailSize = Math.Max(32, Math.Min(256, v)));
            f.Check(L.T("SP.Report.MeasureDxf"), () => _s.ReportMeasureFromDxf, v => _s.ReportMeasureFromDxf = v);
            f.Note(L.T("SP.Set.CutPropsHint"));
            // Each cut-list property name is trimmed before storing.
            f.Text(L.T("SP.Col.FlatL"), () => _s.PropFlatLength, v => _s.PropFlatLength = v.Trim(), 260);
            f.Text(L.T("SP.Col.FlatW"), () => _s.PropFlatWidth, v => _s.PropFlatWidth = v.Trim(), 260);
            f.Text(L.T("SP.Col.Bends"), () => _s.PropBends, v => _s.PropBends = v.Trim(), 260);
            f.Text(L.T("SP.Set.CutOuter"), () => _s.PropCutOuter, v => _s.PropCutOuter = v.Trim(), 260);
            f.Text(L.T("SP.Set.CutInner"), () => _s.PropCutInner, v => _s.PropCutInner = v.Trim(), 260);

            // Weld/profile cut list properties.
            f.Header(L.T("SP.Cut.Title"));
            f.Note(L.T("SP.Set.WeldPropsHint"));
            f.Text(L.T("Common.Description"), () => _s.CutDescProp, v => _s.CutDescProp = v.Trim(), 260);
            f.Text(L.T("SP.Col.Length"), () => _s.CutLengthProp, v => _s.CutLengthProp = v.Trim(), 260);
            f.Text(L.T("SP.Col.Angle1"), () => _s.CutAngle1Prop, v => _s.CutAngle1Prop = v.Trim(), 260);
            f.Text(L.T("SP.Col.Angle2"), () => _s.CutAngle2Prop, v => _s.CutAngle2Prop = v.Trim(), 260);
            f.Text(L.T("SP.Col.Material"), () => _s.CutMaterialProp, v => _s.CutMaterialProp = v.Trim(), 260);
            // The group template is stored untrimmed, so spacing inside it is kept as typed.
            f.Text(L.T("SP.Set.GroupTemplate"), () => _s.CutGroupTemplate, v => _s.CutGroupTemplate = v, 260,
                "{Description} {Material} {Prop:Ad}");
            // Length decimals are clamped to 0..4, a narrower range than the general decimals.
            f.Integer(L.T("SP.Set.LengthDecimals"), () => _s.CutLengthDecimals,
                v => _s.CutLengthDecimals = Math.Max(0, Math.Min(4, v)));
        }

        private void BuildOpt()
        {
            var f = _opt;
            f.Header(L.T("SP.Set.Opt"));
            // Negative kerf, trim and remnant values are raised to 0; positive values are stored
            // unchanged.
            f.Number(L.T("SP.Opt.Kerf"), () => _s.Kerf, v => _s.Kerf = Math.Max(0, v), 110, "mm");
            f.Number(L.T("SP.Opt.Trim"), () => _s.Trim, v => _s.Trim = Math.Max(0, v), 110, L.T("SP.Opt.TrimHint"));
            f.Number(L.T("SP.Opt.MinRemnant"), () => _s.MinRemnant, v => _s.MinRemnant = Math.Max(0, v), 110,
                L.T("SP.Opt.MinRemnantHint"));
            // Only a header and note here; the stock grid is placed beneath this form by WithGrid
            // in the constructor.
            f.Header(L.T("SP.Opt.Stocks"));
            f.Note(L.T("SP.Opt.StocksHint"));
        }

        private void BuildBBox()
        {
            var f = _bbox;
            f.Header(L.T("SP.BBox.Title"));
            f.Check(L.T("SP.BBox.Insert"), () => _s.BBoxInsertFeature, v => _s.BBoxInsertFeature = v);
            f.Check(L.T("SP.BBox.WriteProps"), () => _s.BBoxWriteProps, v => _s.BBoxWriteProps = v);
            // Stored values are "Body" or "Feature", shown with localized labels in the same
            // order.
            f.Combo(L.T("SP.BBox.Source"), new[] { "Body", "Feature" },
                new[] { L.T("SP.BBox.SourceBody"), L.T("SP.BBox.SourceFeature") },
                () => _s.BBoxSource, v => _s.BBoxSource = v, 300);
            f.Text(L.T("SP.BBox.Prop"), () => _s.BBoxSizeProp, v => _s.BBoxSizeProp = v.Trim(), 220);
            // The size template is kept untrimmed, while the property names around it are trimmed.
            f.Text(L.T("SP.BBox.Template"), () => _s.BBoxTemplate, v => _s.BBoxTemplate = v, 220,
                "{L} {W} {T} {Unit}");
            // The unit combo passes null labels, and the stored values are "mm", "cm", "m" or
            // "in".
            f.Combo(L.T("SP.BBox.Unit"), new[] { "mm", "cm", "m", "in" }, null,
                () => _s.BBoxUnit, v => _s.BBoxUnit = v, 90);
            // This writes BBoxDecimals, separate from the general Decimals setting, with the same
            // 0..6 clamp.
            f.Integer(L.T("SP.Set.Decimals"), () => _s.BBoxDecimals, v => _s.BBoxDecimals = Math.Max(0, Math.Min(6, v)));
            f.Check(L.T("SP.BBox.RoundUp"), () => _s.BBoxRoundUp, v => _s.BBoxRoundUp = v);
            // Scope is stored as "Config" or "File".
            f.Combo(L.T("SP.BBox.Scope"), new[] { "Config", "File" },
                new[] { L.T("SP.BBox.ScopeConfig"), L.T("SP.BBox.ScopeFile") },
                () => _s.BBoxScope, v => _s.BBoxScope = v, 220);
            f.Text(L.T("SP.BBox.PropL"), () => _s.BBoxPropL, v => _s.BBoxPropL = v.Trim(), 220, L.T("SP.BBox.OptionalHint"));
            f.Text(L.T("SP.BBox.PropW"), () => _s.BBoxPropW, v => _s.BBoxPropW = v.Trim(), 220);
            f.Text(L.T("SP.BBox.PropT"), () => _s.BBoxPropT, v => _s.BBoxPropT = v.Trim(), 220);
            f.Check(L.T("SP.BBox.Hidden"), () => _s.BBoxIncludeHidden, v => _s.BBoxIncludeHidden = v);
            f.Check(L.T("SP.BBox.Surfaces"), () => _s.BBoxIncludeSurfaces, v => _s.BBoxIncludeSurfaces = v);
            // Feature-source property receivers.
            f.Header(L.T("SP.BBox.FeatureProps"));
            // These three fields write separate BBoxFeatureProp* settings even though they reuse
            // the L/W/T labels of the fields above.
            f.Text(L.T("SP.BBox.PropL"), () => _s.BBoxFeaturePropL, v => _s.BBoxFeaturePropL = v.Trim(), 260);
            f.Text(L.T("SP.BBox.PropW"), () => _s.BBoxFeaturePropW, v => _s.BBoxFeaturePropW = v.Trim(), 260);
            f.Text(L.T("SP.BBox.PropT"), () => _s.BBoxFeaturePropT, v => _s.BBoxFeaturePropT = v.Trim(), 260);
        }

        private void BuildNest()
        {
            var f = _nest;
            f.Header(L.T("SP.Set.Nest"));
            f.Note(L.T("SP.Nest.RectNote"));
            // Spacing and margin are floored at 0.
            f.Number(L.T("SP.Opt.Spacing"), () => _s.NestSpacing, v => _s.NestSpacing = Math.Max(0, v), 110, "mm");
            f.Number(L.T("SP.Opt.Margin"), () => _s.NestMargin, v => _s.NestMargin = Math.Max(0, v), 110, "mm");
            f.Check(L.T("SP.Nest.Rotate"), () => _s.NestRotate, v => _s.NestRotate = v);
            f.Check(L.T("SP.Nest.Outline"), () => _s.NestSheetOutline, v => _s.NestSheetOutline = v);
            f.Check(L.T("SP.Nest.Labels"), () => _s.NestLabels, v => _s.NestLabels = v);
            // Label height is floored at 1, so 0 or a negative entry is stored as 1.
            f.Number(L.T("SP.Nest.LabelHeight"), () => _s.NestLabelHeight, v => _s.NestLabelHeight = Math.Max(1, v), 110, "mm");
            f.Text(L.T("SP.Nest.FileTemplate"), () => _s.NestFileTemplate, v => _s.NestFileTemplate = v, 300,
                "{Material} {Thickness} {Sheet:00} {SheetName} {W} {H}");
            // The sheet grid is added below this form by WithGrid.
            f.Header(L.T("SP.Nest.Sheets"));
            f.Note(L.T("SP.Nest.SheetsHint"));
        }

        // ==================================================================== grids
        private static UIElement WithGrid(SpForm form, DataGrid grid)
        {
            // The form panel is docked to the top and the grid, added last, fills the rest. Unlike
            // the other tabs the form is not wrapped in Scroll(), and the grid's MinHeight of 160
            // keeps it usable in a short window.
            var p = new DockPanel();
            DockPanel.SetDock(form.Panel, Dock.Top);
            p.Children.Add(form.Panel);
            grid.MinHeight = 160;
            p.Children.Add(grid);
            return p;
        }

        /// <summary>
        /// The stock grid binds directly to _stocks, and CanUserAddRows adds a blank row for new
        /// entries. Rows left with a Length of 0 or less are dropped later by Collect.
        /// </summary>
        private DataGrid StockGrid() => new DataGrid
        {
            ItemsSource = _stocks, CanUserAddRows = true, AutoGenerateColumns = false,
            Margin = new Thickness(0, 0, 0, 8),
            Columns =
            {
                new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new System.Windows.Data.Binding("Name"), Width = 140 },
                new DataGridTextColumn { Header = L.T("SP.Col.StockLength"), Binding = new System.Windows.Data.Binding("Length"), Width = 110 },
                new DataGridTextColumn { Header = L.T("SP.Col.Available"), Binding = new System.Windows.Data.Binding("Available"), Width = 110 },
                new DataGridTextColumn { Header = L.T("SP.Col.Cost"), Binding = new System.Windows.Data.Binding("Cost"), Width = 90 },
                new DataGridTextColumn { Header = L.T("SP.Col.Profile"), Binding = new System.Windows.Data.Binding("Group"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
            },
        };

        /// <summary>
        /// Same layout for sheets; Collect keeps only rows whose Width and Height are both
        /// positive.
        /// </summary>
        private DataGrid SheetGrid() => new DataGrid
        {
            ItemsSource = _sheets, CanUserAddRows = true, AutoGenerateColumns = false,
            Margin = new Thickness(0, 0, 0, 8),
            Columns =
            {
                new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new System.Windows.Data.Binding("Name"), Width = 140 },
                new DataGridTextColumn { Header = L.T("SP.Col.SheetW"), Binding = new System.Windows.Data.Binding("Width"), Width = 100 },
                new DataGridTextColumn { Header = L.T("SP.Col.SheetH"), Binding = new System.Windows.Data.Binding("Height"), Width = 100 },
                new DataGridTextColumn { Header = L.T("SP.Col.Available"), Binding = new System.Windows.Data.Binding("Available"), Width = 100 },
                new DataGridTextColumn { Header = L.T("SP.Col.Material"), Binding = new System.Windows.Data.Binding("Material"), Width = 140 },
                new DataGridTextColumn { Header = L.T("SP.Col.Thickness"), Binding = new System.Windows.Data.Binding("Thickness"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
            },
        };

        /// <summary>Where the settings live: the local default folder or a shared folder
        /// chosen here.</summary>
        private UIElement Location()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = L.T("SP.Set.LocationHelp"),
                Style = (Style)Theme["Subtitle"], Margin = new Thickness(0, 0, 0, 12),
                TextWrapping = TextWrapping.Wrap,
            });
            // A null or empty shared folder means the local option starts checked; both radios
            // share the group "loc", so checking one unchecks the other.
            var currentShared = SettingsLocation.GetSharedFolder("NorroBex");
            var local = new RadioButton
            {
                Content = L.T("Common.SettingsLocal") + "  ("
                    + SettingsLocation.DefaultFolder("NorroBex") + ")",
                IsChecked = string.IsNullOrEmpty(currentShared), GroupName = "loc",
            };
            _locShared = new RadioButton
            {
                Content = L.T("Common.SettingsShared"),
                IsChecked = !string.IsNullOrEmpty(currentShared), GroupName = "loc",
            };
            var row = new DockPanel { Margin = new Thickness(22, 6, 0, 0) };
            var pick = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(pick, Dock.Right);
            // A null shared folder shows as an empty box.
            _sharedFolder = new TextBox { Text = currentShared ?? "" };
            pick.Click += (s, e) =>
            {
                // The folder picker opens at whatever path is currently typed.
                var p = FormDialog.PickFolder(_sharedFolder.Text);
                // Picking a folder also switches the choice to shared, so the chosen path is not
                // ignored on save.
                if (p != null) { _sharedFolder.Text = p; _locShared.IsChecked = true; }
            };
            row.Children.Add(pick); row.Children.Add(_sharedFolder);
            panel.Children.Add(local); panel.Children.Add(_locShared); panel.Children.Add(row);
            return panel;
        }

        private void SaveLocation()
        {
            // When local is selected, folder is null; when shared is selected, the typed path is
            // trimmed.
            var folder = _locShared.IsChecked == true ? _sharedFolder.Text.Trim() : null;
            // A shared choice with a blank or whitespace path is stored as null, the same as
            // choosing local.
            SettingsLocation.SetSharedFolder("NorroBex",
                string.IsNullOrWhiteSpace(folder) ? null : folder);
        }

        private SpSettings Collect()
        {
            // Every form is committed first so pending field edits reach _s before the row lists
            // are replaced.
            _general.Commit(); _flat.Commit(); _report.Commit(); _opt.Commit(); _bbox.Commit(); _nest.Commit();
            // Null rows and rows with Length <= 0 are dropped, such as a new grid row left with
            // Length 0; Available, Cost and Name are not checked.
            _s.Stocks = _stocks.Where(x => x != null && x.Length > 0).ToList();
            // A sheet needs both sides positive, so a 1250 by 0 row is discarded.
            _s.Sheets = _sheets.Where(x => x != null && x.Width > 0 && x.Height > 0).ToList();
            // The settings are normalized again after the lists are replaced, and that result is
            // what Save and Export receive.
            return SpSettings.Ensure(_s);
        }

        // Offered as editable-combo choices.
        internal static readonly string[] FolderPresets =
        {
            "",
            "{Thickness}mm",
            "{Material}",
            "{Material}\\{Thickness}mm",
            "{Material}_{Thickness}mm",
            "{Thickness}mm\\{Material}",
        };

        /// <summary>
        /// File-name choices for the flat-pattern name template combo; unlike FolderPresets the
        /// list has no empty entry.
        /// </summary>
        internal static readonly string[] NamePresets =
        {
            "{FileName}{ConfigSuffix}{BodySuffix}", "{FileName}-{Config}",
            "{Prop:PartNo}{ConfigSuffix}", "{FileName}_{Thickness}mm_{Qty}",
        };
    }
}
