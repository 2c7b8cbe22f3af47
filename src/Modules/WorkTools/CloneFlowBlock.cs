/*
 * Defines a flow step that copies the documents collected from the context's model into a target
 * folder under new names. CreateDefaultOptions fills CloneFlowOptions from the saved clone
 * settings, and EditOptions edits them in a form dialog. Run turns these options into CloneOptions
 * with a RenameRule and checks the rule. It then collects the items, computes their new names and
 * target paths, and copies them with CloneEngine. Produced files go to the context, and the top
 * document's new path is stored in the context bag.
 */
using System;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Host;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>Flow-Optionen für Clone &amp; Rename.</summary>
    public sealed class CloneFlowOptions
    {
        /// <summary>
        /// Prefix, Suffix, Find, Replace, Template and CounterStart are copied one-to-one into the
        /// RenameRule built by Run, which always sets CounterStep to 1.
        /// </summary>
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Find { get; set; } = "";
        public string Replace { get; set; } = "";
        public string Template { get; set; } = "";
        public int CounterStart { get; set; } = 1;
        public bool Flatten { get; set; }
        /// <summary>
        /// Run resolves a relative folder against the flow's output folder, or against the model's
        /// directory when there is none, so the default 'Clone' becomes a subfolder there.
        /// </summary>
        public string TargetFolder { get; set; } = "Clone";
        public bool IncludeDrawings { get; set; } = true;
        public bool SkipToolbox { get; set; } = true;
        public bool SkipLibrary { get; set; } = true;
        public bool Overwrite { get; set; }
        /// <summary>
        /// One Name=Template pair per line. Run drops lines whose first '=' is missing or at
        /// position 0, and lines starting with '#'.
        /// </summary>
        public string PropertyUpdates { get; set; } = "";
    }

    /// <summary>Flow-Baustein: Baugruppe mit frei umbenennbaren Teilen duplizieren.</summary>
    internal sealed class WorkToolsCloneBlock : IFlowBlock
    {
        public string Id { get { return "worktools.clone"; } }
        public string ProductCode { get { return "WORKTOOLS"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "WT.Flow.Clone"; } }
        public string DescriptionKey { get { return "WT.Flow.CloneDesc"; } }
        public Type OptionsType { get { return typeof(CloneFlowOptions); } }

        /// <summary>
        /// TargetFolder and Overwrite are not taken from the settings and keep their class defaults
        /// ('Clone', false).
        /// </summary>
        public object CreateDefaultOptions()
        {
            var s = WtSettings.Load().Clone;
            return new CloneFlowOptions
            {
                Prefix = s.Rule.Prefix,
                Suffix = s.Rule.Suffix,
                Find = s.Rule.Find,
                Replace = s.Rule.Replace,
                Template = s.Rule.Template,
                CounterStart = s.Rule.CounterStart,
                Flatten = s.Flatten,
                IncludeDrawings = s.IncludeDrawings,
                SkipToolbox = s.SkipToolbox,
                SkipLibrary = s.SkipLibrary,
                PropertyUpdates = string.Join("\n", s.PropertyUpdates
                    .Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Name))
                    .Select(p => p.Name + "=" + p.Template))
            };
        }

        public bool EditOptions(object options)
        {
            // Anything other than a CloneFlowOptions instance is replaced by a fresh default
            // instance.
            var o = options as CloneFlowOptions ?? new CloneFlowOptions();
            var d = FormDialog.Ask(L.T("WT.Flow.Clone"), L.T("WT.Flow.CloneDesc"), 600,
                new FormField { Key = "target", Label = L.T("WT.Clone.Target"), Value = o.TargetFolder, Hint = L.T("WT.Flow.TargetHint"), Required = true },
                new FormField { Key = "prefix", Label = L.T("WT.Rule.Prefix"), Value = o.Prefix },
                new FormField { Key = "suffix", Label = L.T("WT.Rule.Suffix"), Value = o.Suffix },
                new FormField { Key = "find", Label = L.T("WT.Rule.Find"), Value = o.Find },
                new FormField { Key = "replace", Label = L.T("WT.Rule.Replace"), Value = o.Replace },
                new FormField { Key = "template", Label = L.T("WT.Rule.Template"), Value = o.Template, Hint = L.T("WT.Rule.TemplateHint") },
                new FormField { Key = "start", Label = L.T("WT.Rule.Start"), Kind = FieldKind.Number, Value = o.CounterStart.ToString() },
                new FormField { Key = "flatten", Label = L.T("WT.Clone.Flatten"), Kind = FieldKind.Check, Checked = o.Flatten },
                new FormField { Key = "drw", Label = L.T("WT.Clone.IncludeDrawings"), Kind = FieldKind.Check, Checked = o.IncludeDrawings },
                new FormField { Key = "tb", Label = L.T("WT.Clone.SkipToolbox"), Kind = FieldKind.Check, Checked = o.SkipToolbox },
                new FormField { Key = "lib", Label = L.T("WT.Clone.SkipLibrary"), Kind = FieldKind.Check, Checked = o.SkipLibrary },
                new FormField { Key = "ow", Label = L.T("WT.Clone.Overwrite"), Kind = FieldKind.Check, Checked = o.Overwrite },
                new FormField { Key = "props", Label = L.T("WT.Clone.PropUpdates"), Kind = FieldKind.LongText, Value = o.PropertyUpdates, Hint = L.T("WT.Clone.PropUpdatesHint") });
            // When the dialog returns null, the options are left unchanged and false tells the
            // caller nothing was edited.
            if (d == null) return false;
            o.TargetFolder = d["target"];
            o.Prefix = d["prefix"];
            o.Suffix = d["suffix"];
            o.Find = d["find"];
            o.Replace = d["replace"];
            o.Template = d["template"];
            // 1 is passed to Number as the fallback for the counter start.
            o.CounterStart = (int)d.Number("start", 1);
            o.Flatten = d.Checked("flatten");
            o.IncludeDrawings = d.Checked("drw");
            o.SkipToolbox = d.Checked("tb");
            o.SkipLibrary = d.Checked("lib");
            o.Overwrite = d.Checked("ow");
            o.PropertyUpdates = d["props"];
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            var o = options as CloneFlowOptions ?? new CloneFlowOptions();
            var jc = ctx.Job;
            // A model without a path name counts as no active document; the error is logged with
            // an empty path and nothing runs.
            if (ctx.Model == null || string.IsNullOrEmpty(ctx.Model.GetPathName()))
            {
                jc.Error("", L.T("Sw.NoActiveDoc"));
                return;
            }
            var s = WtSettings.Load();
            // A null folder becomes empty, and Path.Combine with an empty second part returns the
            // base folder itself.
            var target = o.TargetFolder ?? "";
            if (!System.IO.Path.IsPathRooted(target))
                target = System.IO.Path.Combine(ctx.OutputFolder ?? System.IO.Path.GetDirectoryName(ctx.Model.GetPathName()), target);
            var opt = new Modules.WorkTools.CloneOptions
            {
                Rule = new RenameRule
                {
                    Prefix = o.Prefix, Suffix = o.Suffix, Find = o.Find, Replace = o.Replace,
                    Template = o.Template, CounterStart = o.CounterStart, CounterStep = 1
                },
                TargetFolder = target,
                Flatten = o.Flatten,
                IncludeDrawings = o.IncludeDrawings,
                IncludeSuppressed = s.Clone.IncludeSuppressed,
                SkipToolbox = o.SkipToolbox,
                SkipLibrary = o.SkipLibrary,
                LibraryFolders = s.Clone.LibraryFolders,
                DrawingsFollowModel = true,
                Overwrite = o.Overwrite,
                OpenResult = false
            };
            // Lines are trimmed before filtering; e.g. ' Desc = copy ' yields Name 'Desc' and
            // Template 'copy'. Only the first '=' splits, so 'A=b=c' gives Template 'b=c', and
            // '=x' is dropped because '=' sits at index 0.
            var propLines = (o.PropertyUpdates ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.IndexOf('=') > 0 && !l.StartsWith("#"));
            opt.PropertyUpdates = propLines.Select(l => new Modules.WorkTools.PropUpdate
            {
                Name = l.Substring(0, l.IndexOf('=')).Trim(),
                Template = l.Substring(l.IndexOf('=') + 1).Trim()
            }).ToList();

            string err;
            // The rename rule is validated before any document is collected; on failure its
            // message is logged and the step ends.
            if (!RenameEngine.Validate(opt.Rule, out err)) { jc.Error("", err); return; }
            jc.StepName = L.T("WT.Flow.Clone");

            var src = CloneEngine.Collect(ctx.Model, opt);
            // Names are computed before targets; ComputeTargets gets File.Exists and the localized
            // status texts for duplicates, existing files, skipped and empty entries.
            ClonePlan.ComputeNames(src.Items, opt, CloneEngine.PropToken);
            if (!ClonePlan.ComputeTargets(src.Items, opt, target,
                System.IO.File.Exists,
                L.T("WT.Clone.StDuplicate"),
                L.T("WT.Clone.StExists"),
                L.T("WT.Clone.StSkipped"),
                L.T("WT.Clone.StEmpty")))
            {
                // When target computation fails, every included item with a non-empty Status is
                // logged against its source path, and nothing is copied.
                foreach (var bad in src.Items.Where(i => i.Include && i.Status.Length > 0))
                    jc.Error(bad.SourcePath, bad.Status);
                return;
            }
            // The document-manager license key is passed only when the settings report one;
            // otherwise null.
            var results = CloneEngine.Run(src, opt, target, s.HasDmKey ? s.DmLicenseKey : null, jc);
            ctx.ProducedFiles.AddRange(results);
            // The top-level item is found by a case-insensitive path match, and its target path is
            // kept in the bag under 'worktools.clone.top' only if one was assigned.
            var top = src.Items.FirstOrDefault(i => string.Equals(i.SourcePath, src.TopPath, StringComparison.OrdinalIgnoreCase));
            if (top != null && !string.IsNullOrEmpty(top.TargetPath))
                ctx.Bag["worktools.clone.top"] = top.TargetPath;
        }
    }
}
