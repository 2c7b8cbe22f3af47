/*
 * Converts the flow's current model into export formats and reports the output files under
 * "pdf.files". The model can be joined by its unique components and by drawings that share a name
 * with any collected item. Execute first builds the item list and then the rules. When the Formats
 * option yields no entries, the enabled rules from the saved settings are cloned. Otherwise one
 * rule is built for each format name that parses, using the block's own folder, naming and sheet
 * options. Items, rules and the converter settings go to DpConvertEngine in one request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>Блок: конвертация — документ (и/или его состав) во все настроенные форматы.</summary>
    internal sealed class DpConvertBlock : DpBlockBase<DpConvertBlockOptions>
    {
        public override string Id { get { return "drawpress.convert"; } }
        public override string TitleKey { get { return "DP.Block.Convert"; } }

        /// <summary>
        /// Cancelling returns false and leaves the options unchanged; the overwrite combo stores
        /// one of the keys Overwrite, Skip or Rename.
        /// </summary>
        protected override bool Edit(DpConvertBlockOptions o)
        {
            var f = global::Sofa.Core.UI.FormDialog.Ask(L.T(TitleKey), L.T("DP.Block.ConvertDesc"), 560,
                new FormField { Key = "fmt", Label = L.T("DP.Block.Formats"), Value = o.Formats, Hint = L.T("DP.Block.FormatsHint") },
                new FormField { Key = "comp", Label = L.T("Sw.Source.ActiveWithComponents"), Kind = FieldKind.Check, Checked = o.IncludeComponents },
                new FormField { Key = "drw", Label = L.T("Sw.Source.IncludeDrawings"), Kind = FieldKind.Check, Checked = o.IncludeDrawings },
                new FormField { Key = "sheet", Label = L.T("DP.Rule.PerSheet"), Kind = FieldKind.Check, Checked = o.PerSheet },
                new FormField { Key = "cfg", Label = L.T("DP.Rule.AllConfigs"), Kind = FieldKind.Check, Checked = o.AllConfigs },
                new FormField { Key = "sub", Label = L.T("DP.Block.SubFolder"), Value = o.SubFolder },
                new FormField { Key = "name", Label = L.T("DP.Rule.NameTemplate"), Value = o.NameTemplate, Hint = L.T("DP.Tokens") },
                DpUi.Combo("ow", "DP.Opt.Overwrite", "DP.Overwrite.", o.Overwrite, "Overwrite", "Skip", "Rename"));
            if (f == null) return false;
            o.Formats = f["fmt"];
            o.IncludeComponents = f.Checked("comp");
            o.IncludeDrawings = f.Checked("drw");
            o.PerSheet = f.Checked("sheet");
            o.AllConfigs = f.Checked("cfg");
            o.SubFolder = f["sub"];
            o.NameTemplate = f["name"];
            o.Overwrite = DpUi.ComboKey(f, "ow");
            return true;
        }

        protected override void Execute(FlowContext ctx, DpSettings s, DpConvertBlockOptions o)
        {
            // The root is taken with no subfolder. Whether it is null decides the folder mode of
            // rules built from format names, and it is also sent as OverrideRoot.
            var root = Root(ctx, null);
            var items = new List<DpItem>();
            // With no model, items stays empty and the request still runs with whatever rules are
            // built.
            if (ctx.Model != null)
            {
                var path = ctx.Model.GetPathName();
                items.Add(new DpItem { Path = path, Config = SwDocs.ActiveConfigurationName(ctx.Model) });
                if (o.IncludeComponents && ctx.Tree != null)
                {
                    // seen starts with the model's path, so the top document is not added a second
                    // time as a component. Paths are compared ignoring case, so "A.sldprt" and
                    // "a.SLDPRT" count once.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { path };
                    // Only components that are actually added take a number, so skipped nodes
                    // leave no gaps: the first new component gets 1.
                    int seq = 1;
                    foreach (var n in ctx.Tree.Descendants())
                    {
                        // Nodes without a path are skipped. For a repeated path the first node
                        // wins, and its Config and LevelNo are the ones kept.
                        if (string.IsNullOrEmpty(n.Path) || !seen.Add(n.Path)) continue;
                        items.Add(new DpItem { Path = n.Path, Config = n.Config, LevelNo = n.LevelNo, Sequence = seq++ });
                    }
                }
                if (o.IncludeDrawings)
                    foreach (var it in items.ToList())
                    {
                        var drw = SwDocs.SameNameDrawing(it.Path);
                        // A drawing is added only if no item already has its path (ignoring case).
                        // It takes the source item's LevelNo but no Config.
                        if (drw != null && !items.Any(x => string.Equals(x.Path, drw, StringComparison.OrdinalIgnoreCase)))
                            items.Add(new DpItem { Path = drw, LevelNo = it.LevelNo });
                    }
            }

            // Formats is split on semicolons, commas and spaces, so "pdf; dxf" is meant to give
            // two names.
            var fmts = DpNaming.SplitList(o.Formats, ";, ");
            List<DpFormatRule> rules;
            // When the saved rules are used, the block's SubFolder, NameTemplate, PerSheet and
            // AllConfigs have no effect.
            if (fmts.Count == 0)
                rules = s.Convert.Rules.Where(r => r.Enabled).Select(r => r.Clone()).ToList();
            else
                rules = fmts
                    .Where(x => { SwExportFormat f; return SwExport.TryParse(x, out f); })
                    .Select(x =>
                    {
                        // The name is parsed a second time because the Where filter keeps no
                        // result; the filter already ensures this parse succeeds.
                        SwExportFormat f; SwExport.TryParse(x, out f);
                        return new DpFormatRule
                        {
                            Format = f.ToString(),
                            FolderMode = root != null ? "Fixed" : "Subfolder",
                            Folder = o.SubFolder,
                            NameTemplate = o.NameTemplate,
                            PerSheet = o.PerSheet,
                            AllConfigs = o.AllConfigs,
                            Parts = SwExport.Supports(f, SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART),
                            Assemblies = SwExport.Supports(f, SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY),
                            Drawings = SwExport.Supports(f, SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING),
                        };
                    })
                    .ToList();

            var req = new DpConvertRequest
            {
                Items = items,
                Rules = rules,
                Overwrite = o.Overwrite,
                OverrideRoot = root,
                FixedRoot = s.Convert.FixedRoot,
                PropFromModel = s.Convert.PropFromModel,
                SkipToolbox = s.Convert.SkipToolbox,
                StampPdf = s.Convert.StampPdf,
            };
            var result = DpConvertEngine.Run(s, req, ctx.Job);
            Produced(ctx, result, "pdf.files");
        }
    }
}
