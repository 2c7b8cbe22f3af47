/*
 * Registers the sheet-metal module with the host: its product code, title, group id and colour,
 * and one command for each tool. Each command gets a slot number, a text key, a short label, a
 * document mask and the action that runs when it is invoked. The module's localized texts are
 * loaded first, inside Register.
 */
using System;
using System.Drawing;
using System.Reflection;
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.Logging;

namespace NorroBex.Modules.SheetPro
{
    internal sealed class SheetProModule : SwModule
    {
        public override string ProductCode => "SHEETPRO";
        public override string Title => "SheetPro";
        public override int GroupId => 9300;
        public override Color Color => Color.FromArgb(234, 88, 12);

        protected override void Register()
        {
            // Runs before any Cmd call, so the SP.* keys used by the commands are registered by
            // then.
            RegisterTexts();
            Cmd(1, "SP.Cmd.Flat",     "DX", DocMask.Always, SpCommands.Flat);
            // The window commands call SpSettings.Load inside the lambda, so each invocation reads
            // the settings at that moment rather than at registration.
            Cmd(2, "SP.Cmd.Vars",     "SV", DocMask.Models, () => new SheetVarsWindow(Host.App, SpSettings.Load()).ShowDialogOwned());
            Cmd(3, "SP.Cmd.Report",   "SR", DocMask.Always, SpCommands.Report);
            Cmd(4, "SP.Cmd.CutList",  "KL", DocMask.Models, SpCommands.CutList);
            Cmd(5, "SP.Cmd.Optimize", "KO", DocMask.Always, () => new CutOptimizerWindow(SpSettings.Load()).ShowDialogOwned());
            Cmd(6, "SP.Cmd.BBox",     "BB", DocMask.Always, SpCommands.BoundingBox);
            Cmd(7, "SP.Cmd.Nesting",  "NS", DocMask.Always, () => new NestingWindow(SpSettings.Load(), SpCommands.LastFlatFolder).ShowDialogOwned(), "PREMIUM");
            Cmd(9, "SP.Cmd.Settings", "⚙", DocMask.Always, () => new SpSettingsWindow(SpSettings.Load()).ShowDialogOwned());
        }

        /// <summary>
        /// Registers the module's resources from the main assembly. If the flat-export key then
        /// resolves, it stops there. Otherwise it tries a satellite assembly for each culture in
        /// L.Supported, logging a warning for any culture that fails and going on to the next.
        /// </summary>
        internal static void RegisterTexts()
        {
            var asm = typeof(SheetProModule).Assembly;
            L.Register(asm, "NorroBex.i18n.SheetPro");
            if (L.Has("SP.Cmd.Flat")) return;
            foreach (var c in L.Supported)
                try { L.Register(asm.GetSatelliteAssembly(new System.Globalization.CultureInfo(c)), "NorroBex.i18n.SheetPro"); }
                catch (Exception ex) { Log.Warn("SheetPro metinleri yüklenemedi (" + c + "): " + ex.Message); }
        }
    }
}
