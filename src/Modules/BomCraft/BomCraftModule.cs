/*
 * Registers the BomCraft module with the host by giving its product code, title, group id and
 * accent colour, and in Register it adds its string resources and five commands.
 */
using System.Drawing;
using NorroBex.Host;
using Sofa.Core.Localization;

namespace NorroBex.Modules.BomCraft
{
    // ========================================================= BomCraft module
    internal sealed class BomCraftModule : SwModule
    {
        public override string ProductCode { get { return "BOMCRAFT"; } }
        public override string Title { get { return "BomCraft"; } }
        public override int GroupId { get { return 9200; } }
        public override System.Drawing.Color Color { get { return System.Drawing.Color.FromArgb(5, 150, 105); } }

        protected override void Register()
        {
            // Adds the BomCraft string resources before any command is registered; the commands
            // use BC.Cmd.* keys.
            L.Register(typeof(BomCraftModule).Assembly, "NorroBex.i18n.BomCraft");
            // Four commands carry DocMask.Assembly and Settings carries DocMask.Always. Each
            // lambda calls BcSettings.Load() when it runs, so saved settings apply from the next
            // run on.
            Cmd(1, "BC.Cmd.Bom", "BM", DocMask.Assembly, () => BcCommands.OpenBom(Host.App), null);
            Cmd(2, "BC.Cmd.Level", "SN", DocMask.Assembly, () => BcCommands.LevelNumbering(Host.App, BcSettings.Load(), true), null);
            Cmd(3, "BC.Cmd.Erp", "ER", DocMask.Assembly, () => BcCommands.ErpExport(Host.App, BcSettings.Load()), null);
            Cmd(4, "BC.Cmd.ErpAdd", "EA", DocMask.Assembly, () => BcCommands.AddFromErp(Host.App, BcSettings.Load()), null);
            Cmd(5, "BC.Cmd.Settings", "⚙", DocMask.Always, () => BcCommands.Settings(Host.App), null);
        }
    }
}
