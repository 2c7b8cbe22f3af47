/*
 * Builds the DrawPress options dialog, which edits a cloned settings object rather than the
 * caller's instance. The constructor copies the four list sections (format rules, merge groups,
 * required fields and size mappings) into observable collections for the grid editors. It then
 * builds nine tabs whose DpForm controls are tied to sub-objects of the clone by property name.
 * Save first stores the chosen settings location, then calls Collect, which writes the filtered
 * grid rows back into the clone, and saves it. Export writes the same collected object to a file,
 * while Import replaces everything with a loaded profile and closes the dialog. The shared-folder
 * fields are created by GeneralTab and read by SaveLocation, so the tabs must be built before
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>Módulo DRAWPRESS — cuadro Opciones: pestañas Conversor / Exportar / Mezcla /
    /// Campos / Plantilla / QR / Sello / Dibujo automático / General, editadas sobre una copia
    /// de DpSettings; exportar/importar perfil, Guardar + Cancelar, MinWidth 820 / MinHeight 520.</summary>
    internal sealed class DpSettingsWindow : SofaWindow
    {
        /// <summary>
        /// Working copy edited by every tab; Collect returns this same instance, so export and save
        /// act on one object.
        /// </summary>
        private readonly DpSettings _s;
        /// <summary>
        /// The grid editors change these collections, not the lists inside _s; their rows reach _s
        /// only when Collect runs.
        /// </summary>
        private readonly ObservableCollection<DpFormatRule> _rules;
        private readonly ObservableCollection<DpRouteGroup> _groups;
        private readonly ObservableCollection<DpRequiredField> _required;
        private readonly ObservableCollection<DpSizeTemplate> _sizes;

        /// <summary>
        /// A null argument yields default settings, and all edits happen on the clone, so Cancel
        /// has nothing to undo.
        /// </summary>
        public DpSettingsWindow(DpSettings settings)
        {
            // Registers the module texts before the first L.T lookup; the title, tab headers and
            // labels below depend on those keys.
            DrawPressModule.RegisterTexts();
            // The window keeps the object returned by Clone, so changes made here never touch the
            // settings instance passed in.
            _s = (settings ?? new DpSettings()).Clone();
            // Each collection is seeded from the clone's list; rows removed here stay in _s until
            // Collect overwrites the list.
            _rules = new ObservableCollection<DpFormatRule>(_s.Convert.Rules);
            _groups = new ObservableCollection<DpRouteGroup>(_s.Merge.Groups);
            _required = new ObservableCollection<DpRequiredField>(_s.Merge.RequiredFields);
            _sizes = new ObservableCollection<DpSizeTemplate>(_s.Template.SizeMappings);

            Title = "DrawPress — " + L.T("Common.Settings");
            Width = 1060;
            Height = 720;
            MinWidth = 820;
            MinHeight = 520;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            // Tab order here is the order shown; each tab method reads its own section of _s when
            // called, once, during construction.
            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Convert"), Content = ConvertTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Export"), Content = ExportTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Merge"), Content = MergeTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Fields"), Content = FieldsTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Template"), Content = TemplateTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Qr"), Content = QrTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Stamp"), Content = StampTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.Auto"), Content = AutoTab() });
            tabs.Items.Add(new TabItem { Header = L.T("DP.Set.General"), Content = GeneralTab() });

            var bottom = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var btnExport = new Button { Content = L.T("Common.ExportProfile") };
            // Export runs Collect first, so the file includes unsaved grid and field edits; it
            // neither saves the settings nor closes the dialog.
            btnExport.Click += (s, e) =>
            {
                var path = FormDialog.PickSave("DrawPress-profile.json", L.T("Common.ProfileFilter") + "|*.json");
                if (path == null) return;
                Msg.Guard(() => SettingsStore.Export(Collect(), path));
            };
            var btnImport = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            btnImport.Click += (s, e) =>
            {
                // Import ignores everything edited in this window: the loaded profile goes through
                // DpSettings.Ensure and is saved directly, and the shared-folder choice is not
                // stored.
                var path = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
                if (path == null) return;
                Msg.Guard(() =>
                {
                    var loaded = SettingsStore.Import<DpSettings>(path);
                    DpSettings.Ensure(loaded).Save();
                    Msg.Info(L.T("DP.Set.Imported"));
                    // Setting DialogResult closes the dialog right after an import, so the
                    // discarded edits can no longer be saved.
                    DialogResult = true;
                });
            };
            // IsDefault makes Enter trigger this button whenever no focused control handles the
            // key itself.
            var ok = new Button { Content = L.T("Common.Save"), Style = Theme["PrimaryButton"] as Style, IsDefault = true };
            ok.Click += (s, e) => Msg.Guard(() =>
            {
                // The settings location is stored before Collect().Save() runs, so the location
                // choice is written first even if the later save fails.
                SaveLocation();
                Collect().Save();
                DialogResult = true;
            });
            // IsCancel lets Escape close the dialog; since only the clone was edited, nothing is
            // saved.
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // In a DockPanel with LastChildFill off, right-docked children stack from the right
            // edge in the order added: Cancel is outermost, Save sits left of it, and
            // export/import stay on the left.
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(ok, Dock.Right);
            bottom.Children.Add(btnExport);
            bottom.Children.Add(btnImport);
            bottom.Children.Add(cancel);
            bottom.Children.Add(ok);

            var root = new DockPanel();
            // The button bar is added first and docked to the bottom, so the tab control, added
            // last, fills the remaining space.
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(tabs);
            Content = root;
        }

        /// <summary>
        /// Controls refer to settings members by name as strings, so renaming a property of the
        /// Convert section also means updating the matching string here.
        /// </summary>
        private UIElement ConvertTab()
        {
            var cv = _s.Convert;
            var f = new DpForm();
            // The rules grid is 230 units high and edits _rules; rows without a Format are dropped
            // when Collect runs.
            f.Add(DpForm.RulesGrid(_rules, 230));
            var tokens = new TextBlock { Text = L.T("DP.Tokens"), Style = Theme["Subtitle"] as Style, TextWrapping = TextWrapping.Wrap, FontSize = 11 };
            f.Add(tokens);
            f.Header("DP.Set.Options");
            f.Combo(cv, "Source", "Sw.Source.Title", "Sw.Source.",
                "Active", "ActiveWithComponents", "Folder", "Files");
            f.Check(cv, "IncludeModels", "DP.Conv.IncludeModels");
            f.Check(cv, "IncludeDrawings", "Sw.Source.IncludeDrawings");
            f.Check(cv, "Recursive", "Sw.Source.IncludeSubfolders");
            f.Check(cv, "SkipToolbox", "DP.Opt.SkipToolbox");
            f.Combo(cv, "Overwrite", "DP.Opt.Overwrite", "DP.Overwrite.", "Overwrite", "Skip", "Rename");
            f.Text(cv, "FixedRoot", "DP.Conv.FixedRoot", 520, "folder");
            f.Check(cv, "PropFromModel", "DP.Conv.PropFromModel");
            f.Check(cv, "StampPdf", "DP.Opt.StampPdf");
            f.Check(cv, "SaveReport", "DP.Conv.SaveReport");
            return f.Build();
        }

        /// <summary>
        /// Each ComboItems list stores the integer key of the chosen pair and shows only its label,
        /// so changing a key changes what existing saved profiles mean.
        /// </summary>
        private UIElement ExportTab()
        {
            var ex = _s.Export;
            var f = new DpForm();
            f.Help("DP.Exp.Help");
            f.Header("DP.Exp.Step");
            // For STEP, key 0 is the option shown as the software default; 203, 214 and 242 are
            // the protocols named by their labels.
            f.ComboItems(ex, "StepAp", "DP.Exp.StepAp",
                new[]
                {
                    new KeyValuePair<int, string>(0, L.T("DP.Exp.SwDefault")),
                    new KeyValuePair<int, string>(203, "AP203"),
                    new KeyValuePair<int, string>(214, "AP214"),
                    new KeyValuePair<int, string>(242, "AP242"),
                }, 260);
            f.Header("DP.Exp.Parasolid");
            // In this list the default uses -1 because 0 is already taken by the "latest" entry.
            f.ComboItems(ex, "ParasolidVersion", "DP.Exp.ParasolidVersion",
                new[]
                {
                    new KeyValuePair<int, string>(-1, L.T("DP.Exp.SwDefault")),
                    new KeyValuePair<int, string>(0, L.T("DP.Exp.Latest")),
                    new KeyValuePair<int, string>(18, "20.0"),
                    new KeyValuePair<int, string>(23, "25.0"),
                    new KeyValuePair<int, string>(28, "30.0"),
                    new KeyValuePair<int, string>(31, "33.0"),
                }, 260);
            f.Header("DP.Exp.Stl");
            f.Check(ex, "StlBinary", "DP.Exp.StlBinary");
            f.ComboItems(ex, "StlQuality", "DP.Exp.StlQuality",
                new[]
                {
                    new KeyValuePair<int, string>(0, L.T("DP.Exp.SwDefault")),
                    new KeyValuePair<int, string>(1, L.T("DP.Exp.Coarse")),
                    new KeyValuePair<int, string>(2, L.T("DP.Exp.Fine")),
                }, 260);
            f.Check(ex, "StlSingleFile", "DP.Exp.StlSingleFile");
            f.Header("DP.Exp.Iges");
            f.Check(ex, "IgesSingleFile", "DP.Exp.IgesSingleFile");
            f.Header("DP.Exp.Dxf");
            // DXF follows the same pattern: -1 stands for the default, and every other key is
            // shown with its release label.
            f.ComboItems(ex, "DxfVersion", "DP.Exp.DxfVersion",
                new[]
                {
                    new KeyValuePair<int, string>(-1, L.T("DP.Exp.SwDefault")),
                    new KeyValuePair<int, string>(0, "R12"),
                    new KeyValuePair<int, string>(3, "R2000"),
                    new KeyValuePair<int, string>(4, "R2004"),
                    new KeyValuePair<int, string>(5, "R2007"),
                    new KeyValuePair<int, string>(6, "R2010"),
                    new KeyValuePair<int, string>(7, "R2013"),
                    new KeyValuePair<int, string>(8, "R2018"),
                }, 260);
            f.Header("DP.Exp.Pdf");
            f.Check(ex, "PdfEmbedFonts", "DP.Exp.PdfEmbedFonts");
            f.Check(ex, "PdfHighQuality", "DP.Exp.PdfHighQuality");
            f.Check(ex, "PdfInColor", "DP.Exp.PdfInColor");
            f.Header("DP.Exp.Image");
            // The image resolution is entered as free text in a 100-wide box, like the other
            // numeric fields.
            f.Text(ex, "ImageDpi", "DP.Exp.ImageDpi", 100);
            return f.Build();
        }

        /// <summary>
        /// Holds grouping, source, ordering and output options of the Merge section; FieldsTab
        /// edits the same Merge object.
        /// </summary>
        private UIElement MergeTab()
        {
            var mg = _s.Merge;
            var f = new DpForm();
            f.Help("DP.Set.MergeHelp");
            f.Text(mg, "GroupProperty", "DP.Merge.GroupProperty", 240);
            f.Combo(mg, "PropertySource", "DP.Merge.PropertySource", "DP.PropSrc.",
                "ModelThenDrawing", "Model", "Drawing");
            // The group grid edits _groups with four text columns; the extra tuple adds a button
            // that loads the starter groups.
            f.Add(DpForm.GridEditor(_groups, "DP.Set.GroupsHelp", 170,
                new List<DataGridColumn>
                {
                    DpForm.TextColumn("DP.Grp.Name", "Name", 150),
                    DpForm.TextColumn("DP.Grp.Values", "Values", 300),
                    DpForm.TextColumn("DP.Grp.FileTemplate", "FileTemplate", 220),
                    DpForm.TextColumn("DP.Grp.Order", "Order", 60),
                },
                ("DP.Set.Starter", new Action(() =>
                {
                    // Starter groups are produced on a fresh default settings object, so only the
                    // groups are replaced and no other merge option changes.
                    var d = new DpSettings();
                    d.ApplyStarterMerge();
                    // The existing collection is cleared and refilled in place rather than
                    // replaced, so the grid bound to it shows the new rows.
                    _groups.Clear();
                    foreach (var g in d.Merge.Groups) _groups.Add(g);
                }))));
            f.Text(mg, "Separators", "DP.Merge.Separators", 120);
            f.Combo(mg, "MultiValueMode", "DP.Merge.MultiValue", "DP.Multi.", "Each", "Combined", "First");
            f.Text(mg, "CombinedJoiner", "DP.Merge.Joiner", 120);
            f.Combo(mg, "UnmatchedMode", "DP.Merge.Unmatched", "DP.Unmatched.", "Other", "Auto", "Skip");
            f.Text(mg, "OtherGroupName", "DP.Merge.OtherName", 200);
            f.Header("DP.Merge.SourceHeader");
            f.Check(mg, "IncludeTopAssembly", "DP.Merge.IncludeTop");
            f.Check(mg, "IncludeSubAssemblies", "DP.Merge.IncludeSub");
            f.Check(mg, "SkipToolbox", "DP.Opt.SkipToolbox");
            f.Check(mg, "UseSameNameDrawings", "DP.Merge.SameName");
            f.Text(mg, "SearchFolder", "DP.Merge.SearchFolder", 520, "folder");
            f.Check(mg, "SearchRecursive", "Sw.Source.IncludeSubfolders");
            f.Check(mg, "VerifyDrawingReference", "DP.Merge.Verify");
            f.Header("DP.Merge.OrderHeader");
            f.Combo(mg, "Order", "DP.Merge.Order", "DP.Order.", "Level", "FileName", "Property");
            f.Text(mg, "OrderProperty", "DP.Merge.OrderProperty", 240);
            f.Header("DP.Merge.OutputHeader");
            f.Combo(mg, "OutputMode", "DP.Merge.OutputMode", "DP.OutMode.", "PerGroup", "Single", "Both");
            f.Text(mg, "GroupFileTemplate", "DP.Merge.GroupFile", 320);
            f.Text(mg, "SingleFileTemplate", "DP.Merge.SingleFile", 320);
            f.Combo(mg, "OutputFolderMode", "DP.Merge.OutputFolderMode", "DP.OutFolder.", "NextToAssembly", "Fixed");
            f.Text(mg, "OutputFolder", "DP.Merge.OutputFolder", 520, "folder");
            f.Check(mg, "KeepIndividualPdfs", "DP.Merge.KeepPdfs");
            f.Text(mg, "IndividualSubfolder", "DP.Merge.IndividualSub", 240);
            f.Check(mg, "Bookmarks", "DP.Merge.Bookmarks");
            f.Text(mg, "BookmarkTemplate", "DP.Merge.BookmarkTemplate", 420);
            f.Check(mg, "CoverPage", "DP.Merge.Cover");
            f.Text(mg, "CoverTitle", "DP.Merge.CoverTitle", 320);
            f.Text(mg, "CoverSubtitle", "DP.Merge.CoverSubtitle", 320);
            f.Check(mg, "TocPage", "DP.Merge.Toc");
            f.Check(mg, "StampPdf", "DP.Opt.StampPdf");
            // The token hint from the Convert tab is repeated here for the file and bookmark
            // templates above.
            f.Add(new TextBlock { Text = L.T("DP.Tokens"), Style = Theme["Subtitle"] as Style, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
            return f.Build();
        }

        /// <summary>
        /// Edits the required-field list and the missing-field options, which all live in the same
        /// Merge section as MergeTab.
        /// </summary>
        private UIElement FieldsTab()
        {
            var mg = _s.Merge;
            var f = new DpForm();
            f.Help("DP.Set.FieldsHelp");
            // Passing null for the help key leaves the grid without its own help text; the Source
            // column restricts each row to Any, Drawing or Model.
            f.Add(DpForm.GridEditor(_required, null, 220,
                new List<DataGridColumn>
                {
                    DpForm.TextColumn("DP.Req.Name", "Name", 200),
                    DpForm.TextColumn("DP.Req.Label", "Label", 200),
                    DpForm.ComboColumn("DP.Req.Source", "Source", DpForm.Options("DP.ReqSrc.", "Any", "Drawing", "Model"), 160),
                }));
            // MissingAction chooses between Report, Flag and Exclude; FlagText and EmptyMarkers
            // below are plain text fields.
            f.Combo(mg, "MissingAction", "DP.Merge.MissingAction", "DP.Missing.", "Report", "Flag", "Exclude");
            f.Text(mg, "FlagText", "DP.Merge.FlagText", 520);
            f.Text(mg, "EmptyMarkers", "DP.Merge.EmptyMarkers", 200);
            f.Check(mg, "SaveFieldReport", "DP.Merge.SaveFieldReport");
            return f.Build();
        }

        private UIElement TemplateTab()
        {
            var tp = _s.Template;
            var f = new DpForm();
            f.Help("DP.Set.TemplateHelp");
            // The sheet format path can be chosen with an open-file dialog limited to .slddrt
            // files.
            f.Text(tp, "DefaultFormat", "DP.Tpl.Format", 560, "open", "Sheet format (*.slddrt)|*.slddrt");
            // Size mappings are kept by Collect only when Path is filled, so a row with a Size but
            // an empty Path is dropped on save.
            f.Add(DpForm.GridEditor(_sizes, "DP.Set.SizesHelp", 170,
                new List<DataGridColumn>
                {
                    DpForm.TextColumn("DP.Size.Size" , "Size", 100),
                    DpForm.TextColumn("DP.Size.Path", "Path", 560),
                }));
            f.Check(tp, "ReplaceFormat", "DP.Tpl.ReplaceFormat");
            f.Check(tp, "ReloadOnly", "DP.Tpl.ReloadOnly");
            f.Check(tp, "RemoveModifiedNotes", "DP.Tpl.RemoveNotes");
            f.Check(tp, "LoadStandard", "DP.Tpl.LoadStandard");
            f.Text(tp, "DraftingStandard", "DP.Tpl.Standard", 560, "open", "Drafting standard (*.sldstd)|*.sldstd");
            f.Check(tp, "Save", "DP.Opt.Save");
            return f.Build();
        }

        private UIElement QrTab()
        {
            var q = _s.Qr;
            var f = new DpForm();
            f.Help("DP.Qr.Desc");
            f.Text(q, "Template", "DP.Qr.Template", 520);
            f.Add(new TextBlock { Text = L.T("DP.Tokens"), Style = Theme["Subtitle"] as Style, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 6) });
            f.Combo(q, "Corner", "DP.Qr.Corner", "DP.Corner.", "TopLeft", "TopRight", "BottomLeft", "BottomRight");
            f.Text(q, "OffsetXMm", "DP.Qr.OffsetX", 100);
            f.Text(q, "OffsetYMm", "DP.Qr.OffsetY", 100);
            f.Text(q, "SizeMm", "DP.Qr.Size", 100);
            f.Check(q, "AllSheets", "DP.Qr.AllSheets");
            f.Check(q, "OnSheetFormat", "DP.Qr.OnSheetFormat");
            f.Text(q, "NamePrefix", "DP.Qr.NamePrefix", 160);
            f.Text(q, "PixelsPerModule", "DP.Qr.Pixels", 100);
            // Error correction is stored as the letter key; the labels show the usual recovery
            // share of the QR levels, from 7% for L to 30% for H.
            f.ComboItems(q, "Ecc", "DP.Qr.Ecc",
                new[]
                {
                    new KeyValuePair<string, string>("L", "L (7%)"),
                    new KeyValuePair<string, string>("M", "M (15%)"),
                    new KeyValuePair<string, string>("Q", "Q (25%)"),
                    new KeyValuePair<string, string>("H", "H (30%)"),
                }, 140);
            f.Check(q, "SkipEmpty", "DP.Qr.SkipEmpty");
            f.Check(q, "Save", "DP.Opt.Save");
            return f.Build();
        }

        private UIElement StampTab()
        {
            var st = _s.Stamp;
            var f = new DpForm();
            f.Help("DP.Stamp.Desc");
            // Stamp text is the only field here given the extra arguments null, null, true; the
            // hint below lists its tokens.
            f.Text(st, "Text", "DP.Stamp.Text", 520, null, null, true);
            f.Add(new TextBlock { Text = L.T("DP.Stamp.TokensHint"), Style = Theme["Subtitle"] as Style, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 6) });
            f.Text(st, "FontName", "DP.Stamp.Font", 200);
            f.Text(st, "FontSize", "DP.Stamp.FontSize", 100);
            f.Check(st, "Bold", "DP.Stamp.Bold");
            f.Text(st, "Angle", "DP.Stamp.Angle", 100);
            f.Text(st, "Opacity", "DP.Stamp.Opacity", 100);
            f.Text(st, "Color", "DP.Stamp.Color", 120);
            // Position offers the centre plus six edge positions; MarginMm sets the distance from
            // the edge.
            f.Combo(st, "Position", "DP.Stamp.Position", "DP.Pos.",
                "Center", "TopLeft", "Top", "TopRight", "BottomLeft", "Bottom", "BottomRight");
            f.Text(st, "MarginMm", "DP.Stamp.Margin", 100);
            f.Combo(st, "Pages", "DP.Stamp.Pages", "DP.Pages.", "All", "First", "Last");
            // OutputMode chooses between writing with a suffix, into a subfolder, or overwriting;
            // Suffix and Subfolder below hold the matching names.
            f.Combo(st, "OutputMode", "DP.Stamp.Output", "DP.StampOut.", "Suffix", "Subfolder", "Overwrite");
            f.Text(st, "Suffix", "DP.Stamp.Suffix", 160);
            f.Text(st, "Subfolder", "DP.Stamp.Subfolder", 160);
            return f.Build();
        }

        /// <summary>
        /// Binds the AutoDrawing section: template files, which views to place, scaling and
        /// margins, annotations and the BOM, and naming.
        /// </summary>
        private UIElement AutoTab()
        {
            var ad = _s.AutoDrawing;
            var f = new DpForm();
            f.Help("DP.Auto.Desc");
            f.Text(ad, "DrawingTemplate", "DP.Auto.Template", 560, "open", "Drawing template (*.drwdot)|*.drwdot");
            f.Text(ad, "SheetFormat", "DP.Auto.SheetFormat", 560, "open", "Sheet format (*.slddrt)|*.slddrt");
            f.Header("DP.Auto.ViewsHeader");
            f.Check(ad, "FrontView", "DP.Auto.Front");
            f.Text(ad, "FrontViewName", "DP.Auto.FrontName", 160);
            f.Check(ad, "TopView", "DP.Auto.Top");
            f.Check(ad, "SideView", "DP.Auto.Side");
            f.Check(ad, "IsoView", "DP.Auto.Iso");
            f.Text(ad, "IsoViewName", "DP.Auto.IsoName", 160);
            f.Check(ad, "IsoShaded", "DP.Auto.IsoShaded");
            f.Header("DP.Auto.ScaleHeader");
            f.Check(ad, "AutoScale", "DP.Auto.AutoScale");
            f.Text(ad, "Scales", "DP.Auto.Scales", 420);
            f.Text(ad, "MarginMm", "DP.Auto.Margin", 100);
            f.Text(ad, "ReserveBottomMm", "DP.Auto.ReserveBottom", 100);
            f.Text(ad, "ReserveRightMm", "DP.Auto.ReserveRight", 100);
            f.Text(ad, "GapMm", "DP.Auto.Gap", 100);
            f.Header("DP.Auto.AnnHeader");
            f.Check(ad, "ImportDimensions", "DP.Auto.ImportDims");
            f.Check(ad, "ImportNotes", "DP.Auto.ImportNotes");
            f.Check(ad, "ImportHoleCallouts", "DP.Auto.ImportHoles");
            f.Check(ad, "InsertBom", "DP.Auto.InsertBom");
            // BOM template, drawing template and sheet format each get a file picker filtered to
            // their own extension.
            f.Text(ad, "BomTemplate", "DP.Auto.BomTemplate", 560, "open", "BOM template (*.sldbomtbt)|*.sldbomtbt");
            f.Combo(ad, "BomType", "DP.Auto.BomType", "DP.Bom.", "TopLevel", "PartsOnly", "Indented");
            f.Check(ad, "Balloons", "DP.Auto.Balloons");
            f.Header("DP.Auto.SaveHeader");
            f.Text(ad, "NameTemplate", "DP.Auto.NameTemplate", 320);
            f.Check(ad, "Overwrite", "DP.Auto.Overwrite");
            // A closing note on limits is added after all options, without a font-size override,
            // unlike the other hints.
            f.Add(new TextBlock { Text = L.T("DP.Auto.Limits"), Style = Theme["Subtitle"] as Style, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            return f.Build();
        }

        /// <summary>
        /// Binds the PDM options directly on the root settings object, then builds the
        /// settings-location controls, which are saved separately by SaveLocation.
        /// </summary>
        private UIElement GeneralTab()
        {
            var f = new DpForm();
            f.Header("DP.Set.Pdm");
            f.Check(_s, "PdmAutoCheckOut", "DP.Set.PdmCheckOut");
            f.Check(_s, "PdmCheckInAfter", "DP.Set.PdmCheckIn");
            f.Text(_s, "PdmCheckInComment", "DP.Set.PdmComment", 320);
            f.Header("Common.SettingsLocation");
            f.Help("DP.Set.LocationHelp");
            // The current shared folder is read once, when the tab is built; a null or empty
            // result means settings are kept in the local default folder.
            var shared = SettingsLocation.GetSharedFolder("NorroBex");
            // The local option is not kept in a field; it shares the group name "loc" with the
            // shared option, so selecting one clears the other and SaveLocation only needs
            // _locShared.
            f.Add(new RadioButton
            {
                Content = L.T("Common.SettingsLocal") + "  (" + SettingsLocation.DefaultFolder("NorroBex") + ")",
                IsChecked = string.IsNullOrEmpty(shared), GroupName = "loc"
            });
            _locShared = new RadioButton { Content = L.T("Common.SettingsShared"), IsChecked = !string.IsNullOrEmpty(shared), GroupName = "loc" };
            f.Add(_locShared);
            var sp = new DockPanel { Margin = new Thickness(22, 6, 0, 0), Width = 560, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var browse = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(browse, Dock.Right);
            // A null shared folder shows as an empty box rather than null text.
            _sharedFolder = new TextBox { Text = shared ?? "" };
            // Cancelling the folder picker leaves the box unchanged; choosing a folder also
            // selects the shared option so the path takes effect on save.
            browse.Click += (s, e) =>
            {
                var path = FormDialog.PickFolder(_sharedFolder.Text);
                if (path == null) return;
                _sharedFolder.Text = path;
                _locShared.IsChecked = true;
            };
            sp.Children.Add(browse);
            sp.Children.Add(_sharedFolder);
            f.Add(sp);
            return f.Build();
        }
        /// <summary>
        /// Set only by GeneralTab and null before it runs; SaveLocation checks _locShared for that
        /// case.
        /// </summary>
        private TextBox _sharedFolder;
        private RadioButton _locShared;

        /// <summary>
        /// Stores the shared folder only when the shared option is checked and the trimmed path is
        /// not blank; otherwise it stores null, which selects the local folder.
        /// </summary>
        private void SaveLocation()
        {
            if (_locShared == null) return;
            // Example: shared checked with text "  " trims to an empty string, the blank check
            // below turns it into null, and settings revert to local.
            var folder = _locShared.IsChecked == true ? _sharedFolder.Text.Trim() : null;
            SettingsLocation.SetSharedFolder("NorroBex",
                string.IsNullOrWhiteSpace(folder) ? null : folder);
        }

        /// <summary>
        /// Writes the grid collections back into _s, dropping null rows and rows whose key column
        /// is blank, and returns _s itself rather than a copy.
        /// </summary>
        private DpSettings Collect()
        {
            // Example: three rule rows, one with an empty Format, leave two rules in _s while the
            // grid still shows all three rows.
            _s.Convert.Rules = _rules.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Format)).ToList();
            // Groups and required fields are kept only when Name is filled; size mappings are kept
            // only when Path is filled.
            _s.Merge.Groups = _groups.Where(g => g != null && !string.IsNullOrWhiteSpace(g.Name)).ToList();
            _s.Merge.RequiredFields = _required.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name)).ToList();
            _s.Template.SizeMappings = _sizes.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Path)).ToList();
            return _s;
        }
    }
}
