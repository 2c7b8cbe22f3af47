/*
 * Creates drawings for the flow's current model or its components as a flow step, then reports the
 * created files. Edit fills the options from a dialog with three checkboxes. Execute writes
 * Overwrite and CloseAfterSave into the auto-drawing settings, picks the targets from the model,
 * and runs DpAutoDrawingEngine on them.
 */
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    public sealed class DpAutoDrawingBlockOptions
    {
        /// <summary>Создать чертежи компонентам сборки.</summary>
        public bool Components { get; set; } = true;
        public bool PartsOnly { get; set; } = true;
        public bool Overwrite { get; set; }
    }

    /// <summary>Блок: автоматическое создание чертежей по модели или её компонентам;
    /// созданные чертежи сохраняются и закрываются.</summary>
    internal sealed class DpAutoDrawingBlock : DpBlockBase<DpAutoDrawingBlockOptions>
    {
        public override string Id { get { return "drawpress.autodrawing"; } }
        public override string Feature { get { return "PREMIUM"; } }
        public override string TitleKey { get { return "DP.Block.Auto"; } }

        /// <summary>
        /// A cancelled dialog returns null, so the method returns false and all three options keep
        /// their old values.
        /// </summary>
        protected override bool Edit(DpAutoDrawingBlockOptions o)
        {
            var f = global::Sofa.Core.UI.FormDialog.Ask(L.T(TitleKey), L.T("DP.Block.AutoDesc"), 520,
                new FormField { Key = "comp", Label = L.T("DP.Auto.Components"), Kind = FieldKind.Check, Checked = o.Components },
                new FormField { Key = "parts", Label = L.T("DP.Auto.PartsOnly"), Kind = FieldKind.Check, Checked = o.PartsOnly },
                new FormField { Key = "ow", Label = L.T("DP.Auto.Overwrite"), Kind = FieldKind.Check, Checked = o.Overwrite });
            if (f == null) return false;
            o.Components = f.Checked("comp");
            o.PartsOnly = f.Checked("parts");
            o.Overwrite = f.Checked("ow");
            return true;
        }

        protected override void Execute(FlowContext ctx, DpSettings s, DpAutoDrawingBlockOptions o)
        {
            var r = s.AutoDrawing;
            // Both flags are written into s.AutoDrawing itself, and that same object is passed to
            // the engine as r.
            r.Overwrite = o.Overwrite;
            r.CloseAfterSave = true;   // сохранить и закрыть
            // Components and PartsOnly only select the targets here; the engine gets the target
            // list, not the flags.
            var targets = DpCommands.AutoTargets(ctx.Model, o.Components, o.PartsOnly);
            var created = DpAutoDrawingEngine.Run(s, r, targets, ctx.Job);
            Produced(ctx, created);
        }
    }
}
