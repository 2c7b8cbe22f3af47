/*
 * Stamps QR codes on the flow's drawings. A non-blank block template replaces s.Qr.Template, then
 * DpQrEngine runs on the drawings from Drawings(ctx).
 */
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    public sealed class DpQrBlockOptions
    {
        public string Template { get; set; } = "";
    }

    /// <summary>Блок: QR-код на чертежах; шаблон блока перекрывает сохранённый.</summary>
    internal sealed class DpQrBlock : DpBlockBase<DpQrBlockOptions>
    {
        public override string Id { get { return "drawpress.qr"; } }
        public override string TitleKey { get { return "DP.Block.Qr"; } }

        /// <summary>
        /// Cancelling returns false and keeps the old template. An empty template saved here means
        /// the stored template is used at run time.
        /// </summary>
        protected override bool Edit(DpQrBlockOptions o)
        {
            var f = global::Sofa.Core.UI.FormDialog.Ask(L.T(TitleKey), L.T("DP.Block.QrDesc"), 560,
                new FormField { Key = "tpl", Label = L.T("DP.Qr.Template"), Value = o.Template, Hint = L.T("DP.Tokens") });
            if (f == null) return false;
            o.Template = f["tpl"];
            return true;
        }

        protected override void Execute(FlowContext ctx, DpSettings s, DpQrBlockOptions o)
        {
            // A blank or whitespace-only template leaves the saved template in s.Qr unchanged.
            if (!string.IsNullOrWhiteSpace(o.Template)) s.Qr.Template = o.Template;
            DpQrEngine.Run(s, s.Qr, Drawings(ctx), ctx.Job);
        }
    }
}
