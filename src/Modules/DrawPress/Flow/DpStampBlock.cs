/*
 * Stamps PDFs as a flow step. The files come either from those already produced by earlier steps
 * or from a chosen folder. A non-blank block text replaces the stamp text in s.Stamp before
 * DpStampEngine runs. Only files the engine returns that were not among its inputs are reported as
 * produced.
 */
using System.IO;
using System.Linq;
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    public sealed class DpStampBlockOptions
    {
        /// <summary>Непустой — перекрывает текст штампа из настроек.</summary>
        public string Text { get; set; } = "";
        /// <summary>Produced — PDF, созданные предыдущими шагами; Folder — PDF папки Folder.</summary>
        public string Source { get; set; } = "Produced";
        public string Folder { get; set; } = "";
    }

    /// <summary>Блок: штамп PDF — штампует PDF, созданные предыдущими шагами графика
    /// (конвертация, склейка), или PDF из указанной папки.</summary>
    internal sealed class DpStampBlock : DpBlockBase<DpStampBlockOptions>
    {
        public override string Id { get { return "drawpress.stamp"; } }
        public override string TitleKey { get { return "DP.Block.Stamp"; } }

        protected override bool Edit(DpStampBlockOptions o)
        {
            var f = global::Sofa.Core.UI.FormDialog.Ask(L.T(TitleKey), L.T("DP.Block.StampDesc"), 560,
                new FormField { Key = "text", Label = L.T("DP.Stamp.Text"), Kind = FieldKind.MultiLine, Value = o.Text, Hint = L.T("DP.Stamp.TokensHint") },
                DpUi.Combo("src", "DP.Block.StampSource", "DP.StampSrc.", o.Source, "Produced", "Folder"),
                new FormField { Key = "folder", Label = L.T("Common.Folder"), Kind = FieldKind.Folder, Value = o.Folder });
            if (f == null) return false;
            o.Text = f["text"];
            o.Source = DpUi.ComboKey(f, "src");
            o.Folder = f["folder"];
            return true;
        }

        protected override void Execute(FlowContext ctx, DpSettings s, DpStampBlockOptions o)
        {
            var ss = s.Stamp;
            if (!string.IsNullOrWhiteSpace(o.Text)) ss.Text = o.Text;
            // Source is compared ignoring case. Any value other than "Folder", including an empty
            // one, uses the files produced so far.
            var pdfs = string.Equals(o.Source, "Folder", System.StringComparison.OrdinalIgnoreCase)
                ? DpStampEngine.PdfsInFolder(o.Folder, true, ss).ToList()
                : ctx.ProducedFiles.Where(f => f.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase) && File.Exists(f))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            var stamped = DpStampEngine.Run(ss, pdfs, ctx.Job);
            // Returned paths already in the input list are not reported again, so PDFs stamped in
            // place add nothing. For input a.pdf and result {a.pdf, b.pdf}, only b.pdf is
            // reported.
            Produced(ctx, stamped.Where(p => !pdfs.Contains(p, System.StringComparer.OrdinalIgnoreCase)));
        }
    }
}
