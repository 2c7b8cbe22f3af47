/*
 * Replaces sheet formats in the flow's drawings. A sheet format file set in the block becomes the
 * default format and clears the size-based mappings. ReloadOnly is always copied from the block.
 * Before DpTemplateEngine runs, the block checks that some format is available and reports an
 * error if not.
 */
using System.Linq;
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    public sealed class DpTemplateBlockOptions
    {
        /// <summary>.slddrt взамен формата по умолчанию. Пусто — формат берётся из настроек шаблона.</summary>
        public string SheetFormat { get; set; } = "";
        public bool ReloadOnly { get; set; }
    }

    /// <summary>Блок: шаблон — замена формата листа в чертежах. Формат, заданный в блоке,
    /// заменяет формат по умолчанию и соответствия по размерам листа.</summary>
    internal sealed class DpTemplateBlock : DpBlockBase<DpTemplateBlockOptions>
    {
        public override string Id { get { return "drawpress.template"; } }
        public override string TitleKey { get { return "DP.Block.Template"; } }

        /// <summary>
        /// Cancelling returns false; the file field is filtered to .slddrt files.
        /// </summary>
        protected override bool Edit(DpTemplateBlockOptions o)
        {
            var f = global::Sofa.Core.UI.FormDialog.Ask(L.T(TitleKey), L.T("DP.Block.TemplateDesc"), 560,
                new FormField { Key = "fmt", Label = L.T("DP.Tpl.Format"), Kind = FieldKind.File, Value = o.SheetFormat,
                    Filter = "Sheet format (*.slddrt)|*.slddrt", Hint = L.T("DP.Block.TemplateHint") },
                new FormField { Key = "reload", Label = L.T("DP.Tpl.ReloadOnly"), Kind = FieldKind.Check, Checked = o.ReloadOnly });
            if (f == null) return false;
            o.SheetFormat = f["fmt"];
            o.ReloadOnly = f.Checked("reload");
            return true;
        }

        protected override void Execute(FlowContext ctx, DpSettings s, DpTemplateBlockOptions o)
        {
            var ts = s.Template;
            if (!string.IsNullOrWhiteSpace(o.SheetFormat))
            {
                ts.DefaultFormat = o.SheetFormat;             // общий формат заменяет соответствия по размерам
                // Mappings are cleared so the block's format is used for every sheet size, not
                // just sizes with no mapping.
                ts.SizeMappings.Clear();
            }
            // Copied even when false, so an unchecked box turns off a reload-only mode set in the
            // saved settings.
            ts.ReloadOnly = o.ReloadOnly;
            // The run stops only when replacement is on, reload-only is off, the default format is
            // blank, and no mapping has a non-blank path. Example: ReplaceFormat true, ReloadOnly
            // false, DefaultFormat "", one mapping with an empty Path gives the error and no
            // engine run.
            if (ts.ReplaceFormat && !ts.ReloadOnly && string.IsNullOrWhiteSpace(ts.DefaultFormat)
                && !ts.SizeMappings.Any(x => !string.IsNullOrWhiteSpace(x.Path)))
            { ctx.Job.Error("", L.T("DP.Tpl.NoFormat")); return; }
            DpTemplateEngine.Run(s, ts, Drawings(ctx), ctx.Job);
        }
    }
}
