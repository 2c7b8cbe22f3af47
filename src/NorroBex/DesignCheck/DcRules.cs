/*
 * Shows design-check findings in a resizable window and produces those findings by running one
 * rule against one document at a time. Check routes each rule by its type string to a private
 * checker. Each checker gets a callback that wraps a message into a DcIssue stamped with the
 * rule's severity and name and the document's path, configuration and kind. The window copies the
 * issues into a DataTable, errors first. It narrows the visible rows by rebuilding the view's row
 * filter from a severity choice and a search box. Double-clicking a row opens that document in
 * SolidWorks, and export writes every issue to an Excel report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;
using NorroBex.Modules.BomCraft;

namespace NorroBex.Modules.DesignCheck
{
    // ================================================================
    internal sealed class DcResultsWindow : SofaWindow
    {
        /// <summary>
        /// Backs the grid; filtering only changes the table's DefaultView, so the rows themselves
        /// never change after construction.
        /// </summary>
        private readonly System.Data.DataTable _table = new System.Data.DataTable();
        private readonly ComboBox _severity;
        private readonly TextBox _filter;
        private readonly TextBlock _count;

        private readonly ISldWorks _app;
        /// <summary>
        /// The full, unfiltered issue list, kept so export and the header counts ignore whatever
        /// filter is active.
        /// </summary>
        private readonly List<DcIssue> _issues;

        public DcResultsWindow(ISldWorks app, List<DcIssue> issues, string title)
        {
            _app = app;
            // A null list becomes empty, so the sort, counts and export below need no null checks.
            _issues = issues ?? new List<DcIssue>();
            Title = (title ?? L.T("DC.Results.Title")) + " — SW+";
            Width = 1180; Height = 660; MinWidth = 760; MinHeight = 380;
            ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = true;

            _table.Columns.Add("Sev").Caption = L.T("DC.Col.Severity");
            _table.Columns.Add("Rule").Caption = L.T("DC.Col.Rule");
            _table.Columns.Add("File").Caption = L.T("Common.File");
            _table.Columns.Add("Config").Caption = L.T("DC.Col.Config");
            _table.Columns.Add("Message").Caption = L.T("DC.Col.Message");
            _table.Columns.Add("Path").Caption = L.T("Common.Path");
            // Typed as bool so the row filters "_err = true" and "_err = false" compare booleans
            // rather than text.
            _table.Columns.Add("_err", typeof(bool));
            // Errors first, then by path.
            foreach (var i in _issues.OrderByDescending(i => i.IsError).ThenBy(i => i.Path))
            {
                // The File column gets an empty name when the path is null, while Path keeps the
                // raw value that OpenSelected reads back.
                _table.Rows.Add(i.SeverityText, i.Rule, Path.GetFileName(i.Path ?? ""), i.Config,
                    i.Message, i.Path, i.IsError);
            }

            var grid = UiKit.Table(_table, new Dictionary<string, double>
            {
                { "Sev", 80 }, { "Rule", 190 }, { "File", 210 }, { "Config", 110 }, { "Message", 420 }, { "Path", 300 },
            }, true);
            grid.MouseDoubleClick += (s, e) => Msg.Guard(() => OpenSelected(grid));

            // The option values "All", "Errors" and "Warnings" are the exact strings ApplyFilter
            // compares against.
            _severity = UiKit.Combo(UiKit.Pairs("DC.Filter.", "All", "Errors", "Warnings"), "All", 140);
            _severity.SelectionChanged += (s, e) => ApplyFilter();
            _filter = new TextBox { Width = 220, ToolTip = L.T("BC.FilterHint") };
            // Both the combo and the text box call ApplyFilter on every change, so the view
            // updates as the user types.
            _filter.TextChanged += (s, e) => ApplyFilter();
            var toolbar = UiKit.Toolbar(_severity, UiKit.Gap(8), _filter, UiKit.Gap(10),
                UiKit.Tool(L.T("DC.ExportReport"), Export));
            toolbar.Margin = new System.Windows.Thickness(16, 8, 16, 8);

            _count = new TextBlock { Foreground = UiKit.B("TextMuted"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var close = new System.Windows.Controls.Button { Content = L.T("Common.Close"), IsCancel = true, IsDefault = true };
            var bottom = new DockPanel { Margin = new System.Windows.Thickness(16, 10, 16, 14), LastChildFill = false };
            bottom.Children.Add(_count);
            DockPanel.SetDock(close, Dock.Right);
            bottom.Children.Add(close);

            int errors = _issues.Count(i => i.IsError);
            // Everything that is not an error counts as a warning; there is no third severity.
            int warnings = _issues.Count - errors;
            var band = UiKit.HeaderBand(title ?? L.T("DC.Results.Title"),
                (errors + warnings) == 0
                    ? L.T("DC.NoIssues")
                    : L.F("DC.Results.Sub", errors, warnings) + "  ·  " + L.T("DC.Results.DoubleClick"));

            // The band, toolbar and bottom bar are docked first, so the grid, added last, fills
            // the remaining space.
            var panel = new DockPanel();
            DockPanel.SetDock(band, Dock.Top);
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            panel.Children.Add(band);
            panel.Children.Add(toolbar);
            panel.Children.Add(bottom);
            panel.Children.Add(grid);
            Content = panel;

            // Run once at the end so the row-count label is filled before the window shows.
            ApplyFilter();
        }

        // --------------------------------------------------------------
        private void ApplyFilter()
        {
            // Each active condition becomes one clause, and the clauses are joined with AND; no
            // clauses means an empty filter that shows every row.
            var filters = new List<string>();
            string severity = UiKit.Value(_severity);
            // "All" adds no clause, so every severity stays visible.
            if (severity == "Errors") filters.Add("_err = true");
            else if (severity == "Warnings") filters.Add("_err = false");

            // The null-conditional allows for the box not being assigned yet; surrounding spaces
            // are trimmed, so a blank search adds no clause.
            string text = _filter?.Text.Trim() ?? "";
            if (text.Length > 0)
            {
                string e = BcFilter.Escape(text);
                // The escaped text is wrapped in wildcards and searched in four columns, so typing
                // "bolt" keeps rows whose rule, file name, message or configuration contains it.
                // The full Path column is not searched.
                filters.Add("(Rule LIKE '*" + e + "*' OR File LIKE '*" + e + "*' OR Message LIKE '*" + e + "*' OR Config LIKE '*" + e + "*')");
            }

            // An expression the DataView rejects falls back to no filter at all, so every row is
            // shown rather than the window failing.
            try { _table.DefaultView.RowFilter = string.Join(" AND ", filters); }
            catch { _table.DefaultView.RowFilter = ""; }
            // Counts only the rows that pass the current filter.
            if (_count != null) _count.Text = L.F("BC.RowCount", _table.DefaultView.Count);
        }

        private void OpenSelected(System.Windows.Controls.DataGrid grid)
        {
            // Needs a selected row and a running application; otherwise the double-click does
            // nothing.
            if (grid.SelectedItem is not System.Data.DataRowView row || _app == null) return;
            string path = row.Row["Path"] as string;
            // Rows with no path, or whose file has since disappeared from disk, are ignored.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            int err = 0, warn = 0;
            string config = row.Row["Config"] as string ?? "";
            // Opens silently in the row's configuration; the error and warning codes returned
            // through ref are not checked.
            _app.OpenDoc6(path, (int)SwDocs.TypeFromPath(path), (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                config, ref err, ref warn);
            // Activates the just-opened document by file name, without rebuilding it.
            _app.ActivateDoc3(Path.GetFileName(path), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
        }

        private void Export()
        {
            // The suggested file name carries the current date and time to the minute; a cancelled
            // dialog returns null and stops here.
            string file = FormDialog.PickSave("DesignCheck_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx", "Excel (*.xlsx)|*.xlsx");
            if (file == null) return;
            // Writes the whole issue list, not just the rows the filter currently shows.
            DcEngine.WriteReport(file, _issues, Title);
            UiKit.OpenFile(file);
        }
    }

    // ================================================================
    /// <summary>
    /// Evaluates one rule against one document. Each rule type appends zero or more messages.
    /// </summary>
    internal static class DcRules
    {
        /// <summary>
        /// Raw preference ids passed to GetUserPreferenceInteger and GetUserPreferenceString in
        /// Standard.
        /// </summary>
        private const int DetailingStandardPreference = 13;
        private const int DetailingStandardNamePreference = 65;

        /// <summary>
        /// A rule type not listed in the switch adds nothing, so an unknown type passes silently.
        /// </summary>
        public static void Check(DcRule r, DcDoc d, List<DcIssue> issues)
        {
            // Local callback closing over the rule and document, so checkers only supply the
            // message text.
            void add(string message) => issues.Add(new DcIssue
            {
                IsError = r.IsError, Rule = DcEngine.RuleName(r), RuleType = r.Type,
                Path = d.Path, Config = d.Config, DocKind = d.Kind, Message = message,
            });

            switch (r.Type)
            {
                case "RequiredProperty": RequiredProperty(r, d, add); break;
                case "MaterialAssigned": MaterialAssigned(r, d, add); break;
                case "FileNameRegex": FileName(r, d, add); break;
                case "ConfigNameRegex": ConfigNames(r, d, add); break;
                case "MissingReferences": MissingReferences(d, add); break;
                case "RebuildErrors": RebuildErrors(r, d, add); break;
                case "SuppressedFeatures": Suppressed(r, d, add); break;
                case "DanglingDimensions": Dangling(r, d, add); break;
                case "SheetFormat": SheetFormat(r, d, add); break;
                case "TitleBlockProperties": TitleBlock(r, d, add); break;
                case "Units": Units(r, d, add); break;
                case "DraftingStandard": Standard(r, d, add); break;
            }
        }

        /// <summary>Formats a failed value check through the shared "DC.Msg.Value.*" messages.</summary>
        private static string Reason(string reason, string name, string value, string pattern)
        {
            // The reason code returned by DcMatch becomes the key suffix; "NotInList" selects
            // "DC.Msg.Value.NotInList".
            return L.F("DC.Msg.Value." + reason, name, value, pattern);
        }

        // --------------------------------------------------------------
        private static void RequiredProperty(DcRule r, DcDoc d, Action<string> add)
        {
            // A rule with a blank property name is skipped instead of reporting a property called
            // "".
            string name = r.P("Property", "").Trim();
            if (name.Length == 0) return;
            // Drawings have no configurations of their own, so their file properties are read.
            string scope = d.Kind == "Drawing" ? "File" : r.P("Scope", "ConfigOrFile");
            // Any scope other than "File" or "Config", including the default "ConfigOrFile", reads
            // the configuration first and then falls back to the file.
            string source = scope == "File" ? "File"
                : scope == "Config" ? "Config" : "ConfigThenFile";
            string value = BcBomEngine.ReadProp(d.Model, d.Config, name, source);
            // DcMatch.Check returns null when the value passes; otherwise it returns a reason
            // code.
            string reason = DcMatch.Check(value, r.P("Mode", "NonEmpty"), r.P("Pattern", ""), r.PList("Values"), r.PBool("IgnoreCase", true));
            if (reason != null)
            {
                // For a list mismatch the allowed values are shown in place of the pattern.
                add(Reason(reason, name, value, reason == "NotInList" ? string.Join(", ", r.PList("Values")) : r.P("Pattern", "")));
            }
        }

        private static void MaterialAssigned(DcRule r, DcDoc d, Action<string> add)
        {
            // Only parts carry a material; assemblies and drawings pass this rule.
            if (!(d.Model is IPartDoc part)) return;
            // The material of the document's configuration.
            string database = part.GetMaterialPropertyName2(d.Config ?? "", out _) ?? "";
            if (database.Trim().Length == 0)
            {
                add(L.T("DC.Msg.NoMaterial"));
                return;
            }
            var allowed = r.PList("Values");
            // An empty Values list accepts any material; otherwise the trimmed name must match one
            // entry, ignoring case.
            if (allowed.Count > 0 && !allowed.Contains(database.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                add(L.F("DC.Msg.MaterialNotAllowed", database, string.Join(", ", allowed)));
            }
        }

        private static void FileName(DcRule r, DcDoc d, Action<string> add)
        {
            // An unsaved document has no file name to test, so it is reported as unsaved.
            if (string.IsNullOrEmpty(d.Path)) { add(L.T("DC.Msg.NotSaved")); return; }
            string name = Path.GetFileNameWithoutExtension(d.Path);
            // Only the name without folder or extension is matched, so "C:\x\BRK-001.SLDPRT" is
            // tested as "BRK-001".
            string reason = DcMatch.Check(name, "Regex", r.P("Pattern", ""), null, r.PBool("IgnoreCase", true));
            if (reason != null)
            {
                add(Reason(reason, L.T("Common.File"), name, r.P("Pattern", "")));
            }
        }

        private static void ConfigNames(DcRule r, DcDoc d, Action<string> add)
        {
            foreach (string config in SwDocs.ConfigurationNames(d.Model))
            {
                string reason = DcMatch.Check(config, "Regex", r.P("Pattern", ""), null, r.PBool("IgnoreCase", true));
                // A pattern that will not compile is reported once, and the loop stops instead of
                // repeating the same error for each configuration.
                if (reason == "BadRegex")
                {
                    add(Reason(reason, "", config, r.P("Pattern", ""))); // bad pattern — no point repeating per config
                    return;
                }
                if (reason != null)
                {
                    add(L.F("DC.Msg.ConfigName", config, r.P("Pattern", "")));
                }
            }
        }

        /// <summary>References whose file is no longer on disk.</summary>
        private static void MissingReferences(DcDoc d, Action<string> add)
        {
            // Dependencies are read from the saved file, so an unsaved or missing document is
            // skipped.
            if (string.IsNullOrEmpty(d.Path) || !File.Exists(d.Path)) return;
            // Only direct dependencies are listed; nested references are not checked here.
            foreach (string dependency in SwDocs.Dependencies(d.Path, nested: false))
            {
                if (dependency.Contains("^")) continue; // virtual component
                if (!File.Exists(dependency)) add(L.F("DC.Msg.MissingRef", dependency));
            }
        }

        /// <summary>
        /// Reads the model's What's Wrong list. Falls back to walking the feature tree if that
        /// call isn't usable.
        /// </summary>
        private static void RebuildErrors(DcRule r, DcDoc d, Action<string> add)
        {
            // Warnings are left out unless the rule asks for them.
            bool includeWarnings = r.PBool("IncludeWarnings", false);
            var ext = d.Model.Extension;
            bool viaWhatsWrong = false;
            try
            {
                // When the count is zero nothing is added, but the fallback walk below is still
                // skipped.
                int count = ext.GetWhatsWrongCount();
                if (count > 0 && ext.GetWhatsWrong(out object names, out object codes, out object isWarning))
                {
                    object[] inames = SwDocs.ToObjects(names);
                    // The SolidWorks interop may return typed arrays or object arrays, so both
                    // shapes are converted.
                    int[] icodes = codes as int[] ?? SwDocs.ToObjects(codes).Select(Convert.ToInt32).ToArray();
                    bool[] iwarns = isWarning as bool[] ?? SwDocs.ToObjects(isWarning).Select(Convert.ToBoolean).ToArray();
                    for (int i = 0; i < inames.Length; i++)
                    {
                        // Shorter warning or code arrays are read as "not a warning" and code 0,
                        // rather than going out of range.
                        bool warn = i < iwarns.Length && iwarns[i];
                        if (warn && !includeWarnings) continue;
                        add(L.F(warn ? "DC.Msg.RebuildWarning" : "DC.Msg.RebuildError",
                            (inames[i] as IFeature)?.Name ?? "?", ErrorName(i < icodes.Length ? icodes[i] : 0)));
                    }
                }
                // Reached only when no exception occurred; any exception leaves the flag false and
                // switches to the feature walk.
                viaWhatsWrong = true;
            }
            catch { }
            if (viaWhatsWrong) return;

            // Walks only top-level features through GetNextFeature; sub-features are not visited.
            for (var f = d.Model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
            {
                var errorCode = f.GetErrorCode2(out bool isWarning);
                // Reported when the feature has an error code, and the code is either not a
                // warning or warnings are wanted.
                if (errorCode != (int)swFeatureError_e.swFeatureErrorNone && (!isWarning || includeWarnings))
                {
                    add(L.F(isWarning ? "DC.Msg.RebuildWarning" : "DC.Msg.RebuildError", f.Name, ErrorName(errorCode)));
                }
            }
        }

        /// <summary>swFeatureError_e enumerator without its prefix; unknown → the number.</summary>
        private static string ErrorName(int code)
        {
            // A code missing from the enum keeps its number, so 999 becomes "999", which has no
            // prefix to strip.
            string name = Enum.IsDefined(typeof(swFeatureError_e), code) ? ((swFeatureError_e)code).ToString() : code.ToString();
            return name.StartsWith("swFeatureError") ? name.Substring("swFeatureError".Length) : name;
        }

        private static void Suppressed(DcRule r, DcDoc d, Action<string> add)
        {
            // With the default maximum of 0, a single suppressed feature is enough to report.
            int max = r.PInt("MaxCount", 0);
            int count = 0;
            var examples = new List<string>();
            var feature = d.Model.FirstFeature() as IFeature;
            // A configuration other than the active one is asked for by name.
            bool forConfig = !string.IsNullOrEmpty(d.Config)
                && !string.Equals(d.Config, SwDocs.ActiveConfigurationName(d.Model), StringComparison.OrdinalIgnoreCase);
            // The loop continues the walk from the first feature taken above.
            for (; feature != null; feature = feature.GetNextFeature() as IFeature)
            {
                string kind = feature.GetTypeName2() ?? "";
                // Folders, the mate group and origin profiles are structural entries, so counting
                // them would inflate the number.
                if (kind.EndsWith("Folder", StringComparison.OrdinalIgnoreCase)
                    || kind == "MateGroup" || kind == "OriginProfileFeature") continue; // folders and groups are not counted
                // The configuration is named explicitly only when it differs from the active one;
                // otherwise the current configuration is asked.
                object state = forConfig
                    ? feature.IsSuppressed2((int)swInConfigurationOpts_e.swSpecifyConfiguration, new[] { d.Config })
                    : feature.IsSuppressed2((int)swInConfigurationOpts_e.swThisConfiguration, null);
                // The result may be a bool array or an object array; only the first entry matters,
                // and anything else counts as not suppressed.
                bool suppressed = state is bool[] bits ? bits.Length > 0 && bits[0]
                    : state is object[] objs && objs.Length > 0 && objs[0] is bool b && b;
                if (suppressed)
                {
                    count++;
                    // At most five names are kept as examples, while the count keeps going.
                    if (examples.Count < 5) examples.Add(feature.Name);
                }
            }
            if (count > max)
            {
                // With 7 suppressed features and a maximum of 2, the message shows 7, 2 and five
                // names followed by ", …".
                add(L.F("DC.Msg.Suppressed", count, max, string.Join(", ", examples) + (count > examples.Count ? ", …" : "")));
            }
        }

        // --------------------------------------------------------------
        private static IEnumerable<IView> Views(IModelDoc2 model, bool includeSheetViews)
        {
            // A document that is not a drawing yields no views.
            var drawing = model as IDrawingDoc;
            if (drawing == null) yield break;
            foreach (object sheet in SwDocs.ToObjects(drawing.GetViews()))
            {
                var views = SwDocs.ToObjects(sheet); // first entry is the sheet itself
                for (int i = 0; i < views.Length; i++)
                {
                    // Index 0 of each sheet's entry is the sheet itself, and is skipped unless
                    // sheet-level views are wanted.
                    if (i == 0 && !includeSheetViews) continue;
                    if (views[i] is IView v) yield return v;
                }
            }
        }

        private static void Dangling(DcRule r, DcDoc d, Action<string> add)
        {
            bool dimsOnly = r.PBool("DimensionsOnly", false);
            // Sheet views are included, so annotations placed directly on a sheet are checked too.
            foreach (IView view in Views(d.Model, true))
            {
                int total = 0;
                var dangling = new List<string>();
                foreach (var annotation in SwDocs.ToObjects(view.GetAnnotations()).OfType<IAnnotation>())
                {
                    // With DimensionsOnly set, annotations that are not display dimensions are
                    // skipped.
                    if (dimsOnly && annotation.GetType() != (int)swAnnotationType_e.swDisplayDimension) continue;
                    bool isDangling;
                    // An annotation whose dangling state cannot be read is skipped instead of
                    // ending the whole check.
                    try { isDangling = annotation.IsDangling(); } catch { continue; }
                    if (isDangling)
                    {
                        total++;
                        // Up to five names are listed, while the total counts every dangling
                        // annotation in the view.
                        if (dangling.Count < 5) dangling.Add(annotation.GetName());
                    }
                }
                if (total > 0)
                {
                    // One message per view that has at least one dangling annotation.
                    add(L.F("DC.Msg.Dangling", total, view.GetName2(), string.Join(", ", dangling)));
                }
            }
        }

        private static void SheetFormat(DcRule r, DcDoc d, Action<string> add)
        {
            // Sheet formats exist only on drawings.
            if (!(d.Model is IDrawingDoc drawing)) return;
            string mode = r.P("Mode", "List");
            var allowed = r.PList("Values");
            foreach (string name in SwDocs.ToObjects(drawing.GetSheetNames()).OfType<string>())
            {
                var sheet = drawing.get_Sheet(name);
                // A missing sheet or template gives an empty name, which is reported as no sheet
                // format.
                string format = sheet?.GetTemplateName() ?? "";
                string file = Path.GetFileName(format);
                if (file.Length == 0) { add(L.F("DC.Msg.NoSheetFormat", name)); continue; }
                // In Regex mode only the file name is matched, ignoring case. In list mode an
                // empty list accepts anything, and an entry matches the file name with or without
                // its extension.
                bool ok = mode == "Regex"
                    ? DcMatch.RegexOk(file, r.P("Pattern", ""), true)
                    : allowed.Count == 0 || allowed.Any(x => string.Equals(x, file, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x, Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase));
                if (!ok) add(L.F("DC.Msg.SheetFormat", name, file));
            }
        }

        /// <summary>
        /// <c>Properties</c> — file properties of the drawing that must not be empty.
        /// <c>ModelProperties</c> — properties the model of the first model view must have.
        /// </summary>
        private static void TitleBlock(DcRule r, DcDoc d, Action<string> add)
        {
            foreach (string name in r.PList("Properties"))
            {
                // Title-block properties are read from the drawing's file properties, with no
                // configuration.
                string value = BcBomEngine.ReadProp(d.Model, "", name, "File");
                if (string.IsNullOrWhiteSpace(value))
                {
                    add(L.F("DC.Msg.TitleBlockEmpty", name));
                }
            }

            var modelProps = r.PList("ModelProperties");
            // Without ModelProperties, no model view is needed and the check ends here.
            if (modelProps.Count == 0) return;
            // The first non-sheet view that references a document supplies the model.
            var view = Views(d.Model, false).FirstOrDefault(v => v.ReferencedDocument != null);
            // A drawing with no such view is reported once, and model properties are not checked.
            if (view == null) { add(L.T("DC.Msg.NoModelView")); return; }
            var model = view.ReferencedDocument as IModelDoc2;
            // The view's referenced configuration drives the configuration-then-file lookup.
            string config = view.ReferencedConfiguration ?? "";
            foreach (string name in modelProps)
            {
                string value = BcBomEngine.ReadProp(model, config, name, "ConfigThenFile");
                if (string.IsNullOrWhiteSpace(value))
                {
                    add(L.F("DC.Msg.ModelPropEmpty", name, Path.GetFileName(model.GetPathName())));
                }
            }
        }

        private static void Units(DcRule r, DcDoc d, Action<string> add)
        {
            var ext = d.Model.Extension;
            int system = ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitSystem, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
            // A known value is shown without its enum prefix, so swUnitSystem_MMGS becomes "MMGS";
            // an unknown value is shown as its number.
            string current = Enum.IsDefined(typeof(swUnitSystem_e), system) ? ((swUnitSystem_e)system).ToString().Replace("swUnitSystem_", "") : system.ToString();
            string wanted = r.P("UnitSystem", "MMGS");
            // Compared ignoring case against the rule's UnitSystem, which defaults to MMGS.
            if (!string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
            {
                add(L.F("DC.Msg.Units", current, wanted));
            }
        }

        private static void Standard(DcRule r, DcDoc d, Action<string> add)
        {
            var ext = d.Model.Extension;
            int standardId = ext.GetUserPreferenceInteger(DetailingStandardPreference, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
            // The standard's enum name is shown without its prefix; an id outside the enum is
            // shown as its number.
            string enumName = Enum.IsDefined(typeof(swDetailingStandard_e), standardId) ? ((swDetailingStandard_e)standardId).ToString().Replace("swDetailingStandard", "") : standardId.ToString();
            string shown = "";
            // The display name is optional; a failed read leaves it empty, so only the enum name
            // can match.
            try { shown = ext.GetUserPreferenceString(DetailingStandardNamePreference, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified) ?? ""; } catch { }

            string wanted = r.P("Standard", "ISO").Trim();
            // Passes on an exact enum-name match, or a display name equal to or starting with the
            // wanted text, so "ISO custom" satisfies "ISO".
            bool ok = string.Equals(enumName, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(shown, wanted, StringComparison.OrdinalIgnoreCase)
                || (shown.Length > 0 && shown.StartsWith(wanted, StringComparison.OrdinalIgnoreCase));
            if (!ok)
            {
                // The display name is shown with the enum name in brackets when it exists, and the
                // enum name alone otherwise.
                add(L.F("DC.Msg.Standard", shown.Length > 0 ? shown + " (" + enumName + ")" : enumName, wanted));
            }
        }
    }
}
