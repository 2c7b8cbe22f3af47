/*
 * Defines two flow blocks. The mapping block reads one property from every non-drawing file in the
 * flow that has a model in memory. It looks each trimmed value up in a from/to table loaded from
 * Excel or CSV, reports values with no match, and passes changed values to PsEngine.Apply unless
 * only a preview is wanted. The quantity block checks that the flow model is an assembly, then
 * delegates the writing of quantities to PsTools with the flow's multiplier. Both blocks take
 * their defaults from the saved profile and invalidate the flow tree after writing.
 */
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Pdm;
using Sofa.Sw;
using Sofa.Core.UI;
using Sofa.Core.Localization;
using NorroBex.Host;

namespace NorroBex.Modules.PropertyStudio
{
    /// <summary>
    /// Bir özelliğin değerini (örn. "Stok Kodu") Excel/CSV eşleme tablosuna göre
    /// başka bir değere çevirip yazar.
    /// </summary>
    internal sealed class PsMappingBlock : IFlowBlock
    {
        public string Id { get { return "propertystudio.mapping"; } }
        public string ProductCode { get { return "PROPSTUDIO"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "PS.Block.Mapping"; } }
        public string DescriptionKey { get { return "PS.Block.MappingDesc"; } }
        public Type OptionsType { get { return typeof(Options); } }

        public sealed class Options
        {
            /// <summary>
            /// Default property name chosen by UI language. CreateDefaultOptions replaces it with
            /// the profile value.
            /// </summary>
            public string Property { get; set; } = L.IsTurkish ? "Stok Kodu" : "Stock Code";
            public string MapFile { get; set; } = "";
            public string FromColumn { get; set; } = "";
            public string ToColumn { get; set; } = "";
            public bool IncludeConfigs { get; set; } = true;
            public bool PreviewOnly { get; set; }
        }

        public object CreateDefaultOptions()
        {
            // Defaults come from the saved profile, so a new block starts with the last mapping
            // settings.
            PsProfile p = PsProfile.Load();
            return new Options
            {
                Property = p.MapProperty, MapFile = p.MapFile,
                FromColumn = p.MapFromColumn, ToColumn = p.MapToColumn,
                IncludeConfigs = p.MapIncludeConfigs
            };
        }

        public bool EditOptions(object options)
        {
            var o = (Options)options;
            var dlg = FormDialog.Ask(L.T("PS.Block.Mapping"),
                new FormField { Key = "prop", Label = L.T("PS.PropName"), Value = o.Property, Required = true },
                new FormField { Key = "file", Label = L.T("PS.Map.File"), Kind = FieldKind.FilePick, Value = o.MapFile,
                    Filter = L.T("Common.ExcelFilter") + "|*.xlsx;*.csv", Required = true },
                new FormField { Key = "from", Label = L.T("PS.Map.From"), Value = o.FromColumn, Hint = L.T("PS.Map.ColumnHint") },
                new FormField { Key = "to", Label = L.T("PS.Map.To"), Value = o.ToColumn },
                new FormField { Key = "cfg", Label = L.T("PS.Configs"), Kind = FieldKind.Check, Checked = o.IncludeConfigs },
                new FormField { Key = "dry", Label = L.T("PS.Map.DryRun"), Kind = FieldKind.Check, Checked = o.PreviewOnly });
            // A cancelled dialog returns false and leaves the options unchanged.
            if (dlg == null) return false;
            o.Property = dlg["prop"]; o.MapFile = dlg["file"];
            o.FromColumn = dlg["from"]; o.ToColumn = dlg["to"];
            o.IncludeConfigs = dlg.Checked("cfg"); o.PreviewOnly = dlg.Checked("dry");
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            var o = (Options)options;
            // The map is loaded before any file is read, so a bad map file or bad column names
            // stop the block before anything is changed.
            var map = PsTools.LoadMap(o.MapFile, o.FromColumn, o.ToColumn);
            PsProfile profile = PsProfile.Load();
            JobContext jc = ctx.Job;

            // Drawings are excluded since the mapped property is read from part and assembly
            // scopes.
            var files = ctx.AllFiles().Where(f => !SwDocs.IsDrawing(f)).ToList();
            SwNode tree = ctx.Tree;
            // Nodes are keyed by normalized path, keeping the first node for each file. Without a
            // tree the lookup is empty, and only the flow's own model can be processed.
            var nodes = tree == null
                ? new System.Collections.Generic.Dictionary<string, SwNode>()
                : tree.Descendants().GroupBy(n => SwDocs.Key(n.Path)).ToDictionary(g => g.Key, g => g.First());

            var changes = new System.Collections.Generic.List<PsChange>();
            var unmatched = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            jc.Total = files.Count;

            foreach (string path in files)
            {
                jc.Check();
                jc.SetCurrent(System.IO.Path.GetFileName(path));
                // A file is read only if it is the flow's model or has a tree node with a model.
                // Files with no model in memory are skipped.
                IModelDoc2 model = SwDocs.Key(path) == SwDocs.Key(ctx.Model.GetPathName())
                    ? ctx.Model
                    : (nodes.TryGetValue(SwDocs.Key(path), out SwNode n) ? n.Model() : null);
                if (model == null) { jc.Step(null); continue; }

                // Cut-list scopes are never included here (false).
                foreach (var scope in SwProps.Scopes(model, o.IncludeConfigs, false))
                {
                    var read = SwProps.Get(SwProps.Manager(model, scope), o.Property);
                    // The resolved value is preferred over the raw text, then trimmed. A value of
                    // "  ABC " is looked up as "ABC", and empty values are ignored.
                    string cur = ((read != null ? read.Resolved : null) ?? (read != null ? read.Raw : null) ?? "").Trim();
                    if (cur.Length == 0) continue;

                    if (!map.TryGetValue(cur, out string target))
                    { unmatched[cur] = unmatched.TryGetValue(cur, out int k) ? k + 1 : 1; continue; }
                    // Already-mapped values produce no change.
                    if (cur == target) continue;

                    // read.Name is used so the write targets the property name exactly as it is
                    // stored.
                    changes.Add(new PsChange { Path = path, Scope = scope, Property = read.Name,
                                               Value = target, Kind = PsChangeKind.Set });
                    if (o.PreviewOnly)
                        jc.Ok(path, scope.Key + ": " + cur + " → " + target);
                }
                jc.Step(null);
            }

            foreach (var u in unmatched)
                jc.Warn(u.Key, L.F("PS.Map.Unmatched", u.Value));

            // Preview mode and an empty change list both end here, after the unmatched warnings.
            if (o.PreviewOnly || changes.Count == 0) return;
            // Apply needs a PsFile for each path so it can write through in-memory models and
            // treat virtual components as part of their assembly.
            var filesByPath = files.ToDictionary(f => f,
                f => { bool isActive = SwDocs.Key(f) == SwDocs.Key(ctx.Model.GetPathName());
                       SwNode nd; return new PsFile { Path = f,
                           InMemoryModel = isActive ? ctx.Model : (nodes.TryGetValue(SwDocs.Key(f), out nd) ? nd.Model() : null),
                           IsVirtual = nodes.TryGetValue(SwDocs.Key(f), out SwNode nd2) && nd2.IsVirtual }; },
                StringComparer.OrdinalIgnoreCase);
            PsEngine.Apply(changes, filesByPath, profile, jc);
            // Invalidated because property values in the cached tree are now stale.
            ctx.InvalidateTree();
        }
    }

    /// <summary>Montaj parça/alt montaj miktarlarını özelliğe yazar.</summary>
    internal sealed class PsQuantityBlock : IFlowBlock
    {
        public string Id { get { return "propertystudio.quantity"; } }
        public string ProductCode { get { return "PROPSTUDIO"; } }
        public string Feature { get { return null; } }
        public string TitleKey { get { return "PS.Block.Quantity"; } }
        public string DescriptionKey { get { return "PS.Block.QuantityDesc"; } }
        public Type OptionsType { get { return typeof(Options); } }

        public sealed class Options
        {
            /// <summary>
            /// The profile is loaded each time Options is constructed, so the default follows the
            /// latest saved quantity property.
            /// </summary>
            public string Property { get; set; } = PsProfile.Load().QtyProperty;
            public bool PerConfig { get; set; } = true;
            public bool WriteZero { get; set; } = true;
            public bool RespectBom { get; set; }
        }

        public object CreateDefaultOptions() { return new Options(); }

        public bool EditOptions(object options)
        {
            var o = (Options)options;
            var dlg = FormDialog.Ask(L.T("PS.Block.Quantity"),
                new FormField { Key = "prop", Label = L.T("PS.Prof.QtyProperty"), Value = o.Property, Required = true },
                new FormField { Key = "cfg", Label = L.T("PS.Prof.QtyPerConfig"), Kind = FieldKind.Check, Checked = o.PerConfig },
                new FormField { Key = "zero", Label = L.T("PS.Prof.QtyZero"), Kind = FieldKind.Check, Checked = o.WriteZero },
                new FormField { Key = "bom", Label = L.T("PS.Prof.QtyBom"), Kind = FieldKind.Check, Checked = o.RespectBom });
            if (dlg == null) return false;
            o.Property = dlg["prop"]; o.PerConfig = dlg.Checked("cfg"); o.WriteZero = dlg.Checked("zero"); o.RespectBom = dlg.Checked("bom");
            return true;
        }

        public void Run(FlowContext ctx, object options)
        {
            var o = (Options)options;
            // Anything other than an assembly is skipped with a message, and nothing is written.
            if (ctx.Model == null || ctx.Model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
            { ctx.Job.Skip("", L.T("Sw.NeedAssembly")); return; }
            // The flow's multiplier is passed through, so quantities can be scaled for multiple
            // assembly sets.
            PsTools.WriteQuantitiesForFlow(ctx.Model, PsProfile.Load(), o.Property, ctx.Multiplier,
                o.PerConfig, o.WriteZero, o.RespectBom, ctx.Job);
            ctx.InvalidateTree();
        }
    }
}
