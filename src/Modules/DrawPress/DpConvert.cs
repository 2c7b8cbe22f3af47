/*
 * Exports SolidWorks parts, assemblies and drawings to the formats named by a list of enabled
 * rules, and supplies the dialog and flow-block plumbing around that export. The dialog edits the
 * convert settings, edits cloned rules, validates the chosen source, and on Run writes the
 * filtered rules back and closes with a true dialog result. The engine opens each request item
 * once and, for every rule that fits its document type, writes one file per sheet, per
 * configuration or per document. A single case-insensitive reserved-path set is passed to every
 * naming call of one run, so overwrite handling can account for paths chosen earlier in the same
 * run. The block base adapts untyped flow calls to typed options and offers helpers for output
 * roots and recording produced files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Core.Text;
using Sofa.Sw;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using NorroBex.Host;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>Backs the Convert step of DrawPress.</summary>
    internal static class DpConvertEngine
    {
        /// <summary>
        /// Returns the paths the exports reported, in item order and then rule order. Every branch
        /// of the loop calls job.Step exactly once per item, so progress ends at job.Total.
        /// </summary>
        public static List<string> Run(DpSettings s, DpConvertRequest req, JobContext job)
        {
            var produced = new List<string>();
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rules that are disabled or whose format string does not parse are dropped here. If
            // none remain, one warning is logged and the empty list is returned before any
            // progress is set up.
            var rules = req.Rules.Where(r => r.Enabled && SwExport.TryParse(r.Format, out _)).ToList();
            if (rules.Count == 0) { job.Warn("", L.T("DP.Conv.NoFormats")); return produced; }

            // Export options are built once and shared by every item and rule.
            var opt = DpSw.ExportOptions(s.Export);
            job.StepName = L.T("DP.Conv.Step");
            job.Total = req.Items.Count;

            foreach (var item in req.Items)
            {
                job.Check();
                job.SetCurrent(item.Path);
                try
                {
                    var docType = SwDocs.TypeFromPath(item.Path);
                    // Narrows the rules for this item: the rule's type flag must be on and the
                    // format must support the document type. For example, a rule with Parts off
                    // never touches a .sldprt item.
                    var rs = rules.Where(r => AppliesTo(r, docType) && SwExport.TryParse(r.Format, out var f) && SwExport.Supports(f, docType)).ToList();
                    if (rs.Count == 0)
                    {
                        job.Skip(item.Path, L.T("DP.Conv.NoRule"));
                        job.Step();
                        continue;
                    }
                    // Existence is checked after rule matching, so a missing file that has no
                    // matching rule is reported as having no rule.
                    if (!System.IO.File.Exists(item.Path))
                    {
                        job.Skip(item.Path, L.T("Sw.Missing"));
                        job.Step();
                        continue;
                    }

                    // The document is opened once for all of its rules, in a visible window if any
                    // one of them needs it.
                    bool needVisible = rs.Any(r => SwExport.TryParse(r.Format, out var f) && SwExport.NeedsVisibleWindow(f));
                    // The using block disposes the open result on every exit, including the
                    // continue statements inside it.
                    using (var res = SwDocs.Open(item.Path, true, false, "", needVisible))
                    {
                        var model = res.Model;
                        if (model == null) { job.Error(item.Path, L.F("Sw.OpenFailed", res.Errors)); job.Step(); continue; }
                        if (req.SkipToolbox && SwDocs.IsToolbox(model)) { job.Skip(item.Path, L.T("Sw.Toolbox")); job.Step(); continue; }
                        // Activation failures are swallowed and the error code in rec is ignored;
                        // the export still proceeds.
                        if (needVisible)
                        {
                            int rec = 0;
                            try { SwDocs.App.ActivateDoc3(item.Path, true, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref rec); } catch { }
                        }

                        foreach (var rule in rs)
                        {
                            // Parsing again recovers the enum value; the filter above has already
                            // ensured it parses.
                            if (!SwExport.TryParse(rule.Format, out var fmt)) continue;
                            produced.AddRange(ExportRule(model, item, rule, fmt, req, s, opt, reserved, job));
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { job.Error(item.Path, ex); }
                job.Step();
            }
            return produced;
        }

        /// <summary>
        /// Any document type other than assembly, part or drawing yields false.
        /// </summary>
        private static bool AppliesTo(DpFormatRule r, swDocumentTypes_e t)
        {
            if (t == swDocumentTypes_e.swDocASSEMBLY) return r.Assemblies;
            if (t == swDocumentTypes_e.swDocPART) return r.Parts;
            return t == swDocumentTypes_e.swDocDRAWING && r.Drawings;
        }

        /// <summary>
        /// Returns only the paths from successful exports of this one rule. Drawings are exported
        /// per sheet or whole; parts and assemblies are exported once per selected configuration.
        /// </summary>
        private static IEnumerable<string> ExportRule(IModelDoc2 model, DpItem item, DpFormatRule rule, SwExportFormat fmt, DpConvertRequest req, DpSettings s, SwExportOptions opt, HashSet<string> reserved, JobContext job)
        {
            var files = new List<string>();
            // The type comes from the opened document rather than from the path.
            var modelType = (swDocumentTypes_e)model.GetType();
            var ext = SwExport.Extension(fmt, modelType);

            // Builds folder, then template name, then suffix, then extension. Returns null when
            // overwrite handling refuses the path, and logs that as a skip.
            string TargetPath(DpNameContext ctx, string suffix = "")
            {
                var folder = DpNaming.OutputFolder(rule.FolderMode, rule.Folder, ctx, req.FixedRoot, req.OverrideRoot);
                var p = System.IO.Path.Combine(folder, DpNaming.FileName(rule.NameTemplate, ctx) + suffix + ext);
                var wanted = DpNaming.ApplyOverwrite(p, req.Overwrite, reserved);
                if (wanted == null) job.Skip(item.Path, L.F("DP.Conv.Exists", p));
                return wanted;
            }

            // On success, each file is logged and optionally stamped before the list is added to
            // the results. A stamping failure only warns, so the file still counts as produced.
            void Emit(SwExportResult r)
            {
                if (r.Success)
                {
                    foreach (var f in r.Files)
                    {
                        job.Ok(item.Path, fmt + " → " + f);
                        if (req.StampPdf && f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            DpConvertEngine.StampProduced(f, s, job);
                    }
                    files.AddRange(r.Files);
                    if (r.Warning != null) job.Warn(item.Path, r.Warning);
                }
                else job.Error(item.Path, fmt + ": " + r.Error);
            }

            if (modelType == swDocumentTypes_e.swDocDRAWING)
            {
                var baseCtx = DpSw.Context(model, item.Path, null, req.PropFromModel);
                baseCtx.Format = fmt.ToString();
                baseCtx.LevelNo = item.LevelNo;

                // Raster formats always go sheet by sheet; other formats do so only when the rule
                // asks and the format is a sheet format.
                bool perSheet = rule.PerSheet && SwExport.IsSheetFormat(fmt);
                bool raster = fmt == SwExportFormat.Jpg || fmt == SwExportFormat.Png || fmt == SwExportFormat.Tif;
                if (perSheet || raster)
                {
                    // JPG/PNG/TIF carry no pages — without this they would only ever yield sheet 1.
                    bool hasSheetToken = (rule.NameTemplate ?? "").IndexOf("{Sheet", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Each sheet gets its own copy of the base context. When the template has no
                    // {Sheet token, sheet 1 keeps the plain name and sheets 2 and 3 get "_2" and
                    // "_3", so sheets do not collide.
                    Emit(SwExport.ExportSheets(model, fmt, (sheet, no) =>
                    {
                        var c = baseCtx.Copy(); c.Sheet = sheet; c.SheetNo = no;
                        return TargetPath(c, !hasSheetToken && no > 1 ? "_" + no : "");
                    }, opt));
                }
                else
                {
                    // A null path means overwrite handling declined it, so nothing is exported.
                    var p = TargetPath(baseCtx);
                    if (p != null) Emit(SwExport.Export(model, p, fmt, opt));
                }
                return files;
            }

            // Uses every configuration, or the item's own configuration, falling back to the
            // active one when the item names none.
            var configs = rule.AllConfigs ? SwDocs.ConfigurationNames(model) : new[] { string.IsNullOrEmpty(item.Config) ? SwDocs.ActiveConfigurationName(model) : item.Config };
            // The suffix is added only when several configurations would otherwise share one name.
            // For example, configurations Default and Long with template {FileName} give
            // name_Default and name_Long, each passed through SafeFileName.
            bool addSuffix = rule.AllConfigs && configs.Length > 1 && (rule.NameTemplate ?? "").IndexOf("{Config", StringComparison.OrdinalIgnoreCase) < 0;
            foreach (var cfg in configs)
            {
                // Cancellation is checked between configurations, not only between items.
                job.Check();
                var ctx = DpSw.Context(model, item.Path, cfg, req.PropFromModel);
                ctx.Format = fmt.ToString();
                ctx.LevelNo = item.LevelNo;
                var p = TargetPath(ctx, addSuffix ? "_" + TokenTemplate.SafeFileName(cfg) : "");
                if (p != null) Emit(SwExport.Export(model, p, fmt, opt, cfg));
            }
            return files;
        }

        /// <summary>Stamps the exported PDF in place; a failure only warns.</summary>
        public static void StampProduced(string pdf, DpSettings s, JobContext job, Func<string, string, string> resolver = null)
        {
            // Input and output are the same path, so the PDF is overwritten in place. Only the
            // innermost exception's message reaches the warning.
            try { DpPdf.Stamp(pdf, pdf, s.Stamp, resolver); }
            catch (Exception ex) { job.Warn(pdf, L.F("DP.Stamp.Failed", ex.GetBaseException().Message)); }
        }
    }

    /// <summary>
    /// Edits the settings object it is given; rules are edited as clones and copied back only by a
    /// successful Run.
    /// </summary>
    internal sealed class DpConvertWindow : SofaWindow
    {
        private readonly DpSettings _s;
        private readonly DpConvertSettings _c;
        private readonly System.Collections.ObjectModel.ObservableCollection<DpFormatRule> _rules;
        private readonly CheckBox _saveDefault;
        private readonly TextBlock _filesInfo;

        /// <summary>
        /// Set only by the file picker. It starts as an empty array, so Length checks never see
        /// null.
        /// </summary>
        public string[] Files { get; private set; } = new string[0];

        public DpConvertWindow(DpSettings settings)
        {
            DrawPressModule.RegisterTexts();
            // A null argument falls back to a fresh, ensured settings object that this window
            // alone holds.
            _s = settings ?? DpSettings.Ensure(new DpSettings());
            _c = _s.Convert;
            Title = "DrawPress — " + L.T("DP.Cmd.Convert");
            Width = 1080; Height = 700; MinWidth = 820; MinHeight = 520;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            // Clones keep grid edits away from the stored rules until Run assigns them.
            _rules = new System.Collections.ObjectModel.ObservableCollection<DpFormatRule>(_c.Rules.Select(r => r.Clone()));

            // An active-document source is changed to Folder when no document is open, so the
            // dialog never opens on an unusable source.
            if (DpSw.ActiveDoc == null && (_c.Source == "Active" || _c.Source == "ActiveWithComponents")) _c.Source = "Folder";

            var f = new DpForm { LabelWidth = 200 };
            f.Add(new TextBlock { Text = L.T("DP.Cmd.Convert"), Style = (Style)Theme["Title"] });
            f.Add(new TextBlock { Text = L.T("DP.Conv.Desc"), Style = (Style)Theme["Subtitle"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) });

            f.Header("Sw.Source.Title");
            f.Combo(_c, "Source", "Sw.Source.Title", "Sw.Source.", "Active", "ActiveWithComponents", "Folder", "Files");
            f.Text(_c, "LastFolder", "Common.Folder", 520, "folder");
            var filesRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(f.LabelWidth, 2, 0, 2) };
            var pick = new Button { Content = L.T("DP.PickFiles"), Style = (Style)Theme["ToolButton"] };
            _filesInfo = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = (Brush)Theme["TextMuted"] };
            pick.Click += (s, e) =>
            {
                var files = FormDialog.PickOpenMany(L.T("Common.SwFilter") + "|*.sldprt;*.sldasm;*.slddrw");
                if (files == null) return;
                // Picking files also switches the source to Files. A cancelled picker returns null
                // and changes nothing.
                Files = files; _c.Source = "Files";
                _filesInfo.Text = L.F("DP.FilesPicked", files.Length);
            };
            filesRow.Children.Add(pick); filesRow.Children.Add(_filesInfo);
            f.Add(filesRow);

            var opts = new WrapPanel { Margin = new Thickness(f.LabelWidth, 0, 0, 0) };
            f.Add(opts);

            var checks = new DpForm();
            checks.Check(_c, "IncludeModels", "DP.Conv.IncludeModels");
            checks.Check(_c, "IncludeDrawings", "Sw.Source.IncludeDrawings");
            checks.Check(_c, "Recursive", "Sw.Source.IncludeSubfolders");
            checks.Check(_c, "SkipToolbox", "DP.Opt.SkipToolbox");
            // Moves the checkboxes out of the temporary form into the wrap panel so they flow side
            // by side. ToList snapshots the children because the loop removes from that same
            // collection.
            foreach (var cb in checks.Panel.Children.OfType<CheckBox>().ToList()) { checks.Panel.Children.Remove(cb); cb.Margin = new Thickness(0, 3, 18, 3); opts.Children.Add(cb); }

            f.Header("DP.Conv.Outputs");
            f.Add(DpForm.RulesGrid(_rules, 210));
            f.Add(new TextBlock { Text = L.T("DP.Tokens"), Style = (Style)Theme["Subtitle"], TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 8) });
            f.Combo(_c, "Overwrite", "DP.Opt.Overwrite", "DP.Overwrite.", "Overwrite", "Skip", "Rename");
            f.Text(_c, "FixedRoot", "DP.Conv.FixedRoot", 520, "folder");
            f.Check(_c, "PropFromModel", "DP.Conv.PropFromModel");
            f.Check(_c, "StampPdf", "DP.Opt.StampPdf");
            f.Check(_c, "SaveReport", "DP.Conv.SaveReport");

            // ── buttons ──
            var buttons = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            _saveDefault = new CheckBox { Content = L.T("DP.SaveAsDefault"), IsChecked = true, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var run = new Button { Content = L.T("Common.Run"), Style = (Style)Theme["PrimaryButton"], IsDefault = true };
            run.Click += (s, e) => Msg.Guard(() => Run());
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            // Right-docked children stack from the right edge in the order they are added. Cancel
            // is added first, so it sits rightmost and Run sits just left of it.
            DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(run, Dock.Right);
            buttons.Children.Add(_saveDefault); buttons.Children.Add(cancel); buttons.Children.Add(run);

            var root = new DockPanel();
            // The buttons are added before the form so they claim the bottom edge, and the form,
            // as the last child, fills the rest.
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            var form = f.Build(); ((FrameworkElement)form).Margin = new Thickness(16, 8, 8, 0);
            root.Children.Add(form);
            Content = root;
        }

        /// <summary>
        /// Each failed check shows a warning and returns, leaving the dialog open and the settings
        /// unchanged.
        /// </summary>
        private void Run()
        {
            // Rules with a blank format are dropped, while disabled rules are kept and saved.
            var rules = _rules.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Format)).ToList();
            if (!rules.Any(r => r.Enabled)) { Msg.Warn(L.T("DP.Conv.NoFormats")); return; }
            // A null folder becomes an empty string, which never exists, so the warning fires.
            if (_c.Source == "Folder" && !System.IO.Directory.Exists(_c.LastFolder ?? "")) { Msg.Warn(L.T("Sw.SelectFolder")); return; }
            if (_c.Source == "Files" && Files.Length == 0) { Msg.Warn(L.T("DP.NoSources")); return; }
            if (_c.Source == "Active" || _c.Source == "ActiveWithComponents") if (DpSw.ActiveDoc == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            // The missing-root warning applies only when an enabled Fixed rule's folder is
            // relative, judged by the text before the first "{". For example, "D:\Out\{Format}" is
            // rooted, while "{Format}" leaves an empty string, which is not rooted.
            if (rules.Any(r => r.Enabled && r.FolderMode == "Fixed") && string.IsNullOrWhiteSpace(_c.FixedRoot))
            {
                // Relative fixed folders need a root; absolute ones carry their own.
                if (rules.Any(r => r.Enabled && r.FolderMode == "Fixed" && !System.IO.Path.IsPathRooted((r.Folder ?? "").Split('{')[0]))) { Msg.Warn(L.T("DP.Conv.NeedFixedRoot")); return; }
            }
            // Rules are written back before saving, so a saved default includes the edited rules.
            _c.Rules = rules;
            if (_saveDefault.IsChecked == true) _s.Save();
            DialogResult = true;
        }
    }

    /// <summary>
    /// Options of the wrong type, or null, are replaced by new TOptions() in both Edit and Run. Run
    /// loads fresh settings on every call rather than caching them.
    /// </summary>
    internal abstract class DpBlockBase<TOptions> : IFlowBlock where TOptions : class, new()
    {
        public abstract string Id { get; }
        public abstract string TitleKey { get; }
        public string ProductCode { get { return "DRAWPRESS"; } }
        public virtual string Feature { get { return null; } }
        /// <summary>
        /// The description key is the title key with "Desc" appended.
        /// </summary>
        public string DescriptionKey { get { return TitleKey + "Desc"; } }
        public Type OptionsType { get { return typeof(TOptions); } }
        public object CreateDefaultOptions() { return new TOptions(); }
        public bool EditOptions(object options) { return Edit(options as TOptions ?? new TOptions()); }
        public void Run(FlowContext ctx, object options) { Execute(ctx, DpSettings.Load(), options as TOptions ?? new TOptions()); }

        protected abstract bool Edit(TOptions o);
        protected abstract void Execute(FlowContext ctx, DpSettings s, TOptions o);

        /// <summary>Working folder: the flow's output folder plus the resolved sub-folder.</summary>
        protected static string Root(FlowContext ctx, string sub)
        {
            // Without an output folder there is no root, and the caller receives null.
            if (string.IsNullOrWhiteSpace(ctx.OutputFolder)) return null;
            // With no model, the naming context gets an empty path.
            var rel = DpNaming.RelativeFolder(sub, new DpNameContext(ctx.Model?.GetPathName() ?? ""));
            // An empty relative folder means the flow's output folder is used directly.
            return string.IsNullOrEmpty(rel) ? ctx.OutputFolder : System.IO.Path.Combine(ctx.OutputFolder, rel);
        }

        /// <summary>
        ///   Records the outputs a block produced; PDFs are also collected under the bag key when one is given.
        /// </summary>
        protected static void Produced(FlowContext ctx, IEnumerable<string> files, string bagKey = null)
        {
            // Null and empty paths are dropped before anything is recorded.
            var all = files.Where(f => !string.IsNullOrEmpty(f)).ToList();
            ctx.ProducedFiles.AddRange(all);
            if (bagKey != null)
            {
                // Appends to an existing list under the key or starts a new one, then stores it
                // back. Only PDFs go to the bag, while every file goes to ProducedFiles.
                var acc = ctx.Get<List<string>>(bagKey) ?? new List<string>();
                acc.AddRange(all.Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)));
                ctx.Bag[bagKey] = acc;
            }
        }

        protected static List<DpItem> Drawings(FlowContext ctx)
        {
            return DpSw.DrawingsOf(ctx.Model, new DpSw.DrawingIndex(true, null, false, false), true, ctx.Job);
        }
    }

    /// <summary>DP.Convert — exports the model's drawings to the selected formats.</summary>
    public sealed class DpConvertBlockOptions
    {
        /// <summary>
        /// These defaults apply whenever a flow supplies no options or options of another type.
        /// </summary>
        public string Formats { get; set; } = "Pdf";
        public bool IncludeComponents { get; set; } = true;
        public bool IncludeDrawings { get; set; } = true;
        public string SubFolder { get; set; } = "{Format}";
        public string NameTemplate { get; set; } = "{FileName}";
        public bool PerSheet { get; set; }
        public bool AllConfigs { get; set; }
        public string Overwrite { get; set; } = "Overwrite";  // Overwrite | Skip | Rename
    }
}
