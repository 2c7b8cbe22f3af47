/*
 * Merges PDFs as a flow step and reports the results under "pdf.merged". Edit maps an empty
 * OutputMode to the combo entry "Settings" and maps it back again. Execute copies a non-blank
 * output mode and search folder into s.Merge. It then runs DpMergeEngine with the current model
 * and a root taken with the block's subfolder.
 */
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Options that can override the PDF merge settings for one flow step; an empty value keeps the
    /// setting as it is.
    /// </summary>
    public sealed class DpPdfMergeBlockOptions
    {
        public string SubFolder { get; set; } = "PDF";
        /// <summary>Пусто — режим из настроек склейки; иначе сохранённый ключ (PerGroup/Single/Both).</summary>
        public string OutputMode { get; set; } = "";
        /// <summary>Корень поиска; пусто — из настроек склейки.</summary>
        public string SearchFolder { get; set; } = "";
    }

    /// <summary>Блок: склейка PDF.</summary>
    internal sealed class DpPdfMergeBlock : DpBlockBase<DpPdfMergeBlockOptions>
    {
        public override string Id { get { return "drawpress.pdfmerge"; } }
        public override string TitleKey { get { return "DP.Block.Merge"; } }

        protected override bool Edit(DpPdfMergeBlockOptions o)
        {
            var f = global::Sofa.Core.UI.FormDialog.Ask(L.T(TitleKey), L.T("DP.Block.MergeDesc"), 560,
                new FormField { Key = "sub", Label = L.T("DP.Block.SubFolder"), Value = o.SubFolder },
                DpUi.Combo("mode", "DP.Merge.OutputMode", "DP.OutMode.",
                    string.IsNullOrEmpty(o.OutputMode) ? "Settings" : o.OutputMode,
                    "Settings", "PerGroup", "Single", "Both"),
                new FormField { Key = "search", Label = L.T("DP.Merge.SearchFolder"), Kind = FieldKind.Folder, Value = o.SearchFolder });
            if (f == null) return false;
            o.SubFolder = f["sub"];
            var mode = DpUi.ComboKey(f, "mode");
            o.OutputMode = mode == "Settings" ? "" : mode;    // «Settings» — режим берётся из настроек склейки
            o.SearchFolder = f["search"];
            return true;
        }

        protected override void Execute(FlowContext ctx, DpSettings s, DpPdfMergeBlockOptions o)
        {
            // Whitespace-only values count as unset, so a blank option never overwrites the saved
            // mode or folder.
            if (!string.IsNullOrWhiteSpace(o.OutputMode))
                s.Merge.OutputMode = o.OutputMode;            // блок задаёт режим
            if (!string.IsNullOrWhiteSpace(o.SearchFolder))
                s.Merge.SearchFolder = o.SearchFolder;
            // Unlike the convert block, the subfolder option is passed to Root here.
            var root = Root(ctx, o.SubFolder);
            var made = DpMergeEngine.Run(s, ctx.Model, ctx.Job, root);
            Produced(ctx, made, "pdf.merged");
        }
    }
}
