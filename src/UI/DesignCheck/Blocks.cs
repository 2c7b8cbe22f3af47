/*
 * Runs the design check as a step in a flow, with its scope and reporting set through
 * DcBlockOptions. EditOptions shows a form and copies the values back only when the dialog returns
 * a result. Run loads the saved settings, replaces only the component and drawing scope with the
 * block's options, and runs DcEngine.Run on the flow's model. It can then write an xlsx report,
 * and it always stores the error count in ctx.Bag. When FailOnErrors is set and errors exist, it
 * stops the flow through the "flow.stop" bag key and a job error rather than by throwing.
 */
using System;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using NorroBex.Host;
using NorroBex.Modules.BomCraft;

namespace NorroBex.Modules.DesignCheck
{
    /// <summary>Options for the flow block: the same checks and report as the
    /// command, optionally failing the run when errors are found.</summary>
    public sealed class DcBlockOptions
    {
        public bool IncludeComponents { get; set; } = true;
        public bool IncludeDrawings { get; set; }
        public bool FailOnErrors { get; set; }
        public bool WriteReport { get; set; } = true;
        /// <summary>
        /// A name template, not a literal file name: Run renders it through BcBomEngine.RenderName
        /// with this same text as the fallback and then appends ".xlsx".
        /// </summary>
        public string ReportName { get; set; } = "{FileName}_DesignCheck";
        public string SubFolder { get; set; } = "QC";
    }

    /// <summary>Flow block: run DesignCheck on the active document.</summary>
    internal sealed class DcRunBlock : IFlowBlock
    {
        public string Id { get { return "designcheck.run"; } }
        public string ProductCode { get { return "DESIGNCHECK"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "DC.Block.Run"; } }
        public string DescriptionKey { get { return "DC.Block.RunDesc"; } }
        public Type OptionsType { get { return typeof(DcBlockOptions); } }
        public object CreateDefaultOptions() { return new DcBlockOptions(); }

        public bool EditOptions(object options)
        {
            DcBlockOptions o = (DcBlockOptions)options;
            FormDialog f = FormDialog.Ask(L.T(TitleKey), L.T(DescriptionKey), 540,
                new FormField { Key = "comp", Label = L.T("DC.Opt.IncludeComponents"), Kind = FieldKind.Check, Checked = o.IncludeComponents },
                new FormField { Key = "drw", Label = L.T("DC.Opt.IncludeDrawings"), Kind = FieldKind.Check, Checked = o.IncludeDrawings },
                new FormField { Key = "fail", Label = L.T("DC.Block.FailOnErrors"), Kind = FieldKind.Check, Checked = o.FailOnErrors },
                new FormField { Key = "rep", Label = L.T("DC.Block.WriteReport"), Kind = FieldKind.Check, Checked = o.WriteReport },
                new FormField { Key = "name", Label = L.T("BC.Block.FileName"), Value = o.ReportName, Hint = L.T("BC.Set.FileNameHint") },
                new FormField { Key = "sub", Label = L.T("BC.Block.SubFolder"), Value = o.SubFolder });
            // A null dialog result leaves the options untouched and reports that nothing changed.
            if (f == null) return false;
            o.IncludeComponents = f.Checked("comp");
            o.IncludeDrawings = f.Checked("drw");
            o.FailOnErrors = f.Checked("fail");
            o.WriteReport = f.Checked("rep");
            o.ReportName = f["name"];
            // Both text values are stored as typed; an empty SubFolder later makes Run write the
            // report directly into the chosen folder.
            o.SubFolder = f["sub"];
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            // Missing options fall back to the defaults, so an unconfigured block behaves like a
            // fresh DcBlockOptions.
            DcBlockOptions o = (DcBlockOptions)options ?? new DcBlockOptions();
            if (ctx.Model == null) throw new InvalidOperationException(L.T("Sw.NoActiveDoc"));
            DcSettings s = DcSettings.Load();
            // The rules and the toolbox, virtual and suppressed filters still come from the saved
            // settings; only the next two scope flags come from the block.
            DcRunOptions ro = DcRunOptions.From(s);
            ro.IncludeComponents = o.IncludeComponents;
            ro.IncludeDrawings = o.IncludeDrawings;
            System.Collections.Generic.List<DcIssue> issues = DcEngine.Run(ctx.App, ctx.Model, s, ro, ctx.Job);
            // Only errors are counted, so a run with warnings alone never triggers FailOnErrors.
            int errors = issues.Count(i => i.IsError);
            if (o.WriteReport)
            {
                // The flow's output folder wins when set; otherwise the report sits beside the
                // model. Example: model C:\p\a.sldasm, no output folder, SubFolder " QC " gives
                // C:\p\QC\ plus the rendered name plus ".xlsx".
                string dir = string.IsNullOrWhiteSpace(ctx.OutputFolder)
                    ? System.IO.Path.GetDirectoryName(ctx.Model.GetPathName()) : ctx.OutputFolder;
                string folder = string.IsNullOrWhiteSpace(o.SubFolder) ? dir : System.IO.Path.Combine(dir, o.SubFolder.Trim());
                string report = System.IO.Path.Combine(folder,
                    BcBomEngine.RenderName(o.ReportName, ctx.Model, "{FileName}_DesignCheck") + ".xlsx");
                DcEngine.WriteReport(report, issues, L.T("DC.Block.Run"));
                ctx.ProducedFiles.Add(report);
                ctx.Job.Ok(report, L.T("DC.Block.ReportWritten"));
            }
            // Set on every run, even when it is zero or the report is off, so later blocks can
            // read the count.
            ctx.Bag["designcheck.errors"] = errors;
            if (o.FailOnErrors && errors > 0)
            {
                string reason = L.F("DC.Block.Failed", errors);
                // The block returns normally; stopping the flow is signalled through this bag key.
                ctx.Bag["flow.stop"] = reason;
                ctx.Job.Error(L.T("DC.Block.Run"), reason);
            }
        }
    }
}
