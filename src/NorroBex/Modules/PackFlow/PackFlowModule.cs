/*
 * Registers the PackFlow module: it loads its localized strings and adds three commands, for the
 * designer, running a flow, and settings, each of which loads the settings fresh when invoked.
 */
using System;
using System.Drawing;
using Sofa.Core.Localization;
using NorroBex.Host;

namespace NorroBex.Modules.PackFlow
{
    sealed class PackFlowModule : SwModule
    {
        public override string ProductCode => "PACKFLOW";
        public override string Title => "PackFlow";
        public override int GroupId => 9600;
        public override Color Color => Color.FromArgb(0x7C, 0x3A, 0xED);

        protected override void Register()
        {
            L.Register(typeof(PackFlowModule).Assembly, "NorroBex.i18n.PackFlow");

            Cmd(1, "PF.Cmd.Designer", "AK", DocMask.Always, () =>
                new PfDesignerWindow(Host.App, PfSettings.Load()).ShowDialogOwned(IntPtr.Zero));
            // Unlike the designer and settings commands, running needs an open document.
            Cmd(2, "PF.Cmd.Run", "▶", DocMask.AnyDoc, () =>
                PfRunner.RunInteractive(Host.App, PfSettings.Load(), null, null));
            Cmd(3, "PF.Cmd.Settings", "⚙", DocMask.Always, () =>
                new PfSettingsWindow(PfSettings.Load()).ShowDialogOwned(IntPtr.Zero));

        }
    }
}
