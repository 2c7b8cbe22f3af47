/*
 * Registers the DrawPress module with the host: its product code, title, group and colour,
 * followed by seven commands. Each command has a text key, a short label, the documents it is
 * enabled for and a handler, and the auto-drawing command also carries "PREMIUM". Texts are
 * registered before any command is added.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using Sofa.Core.Localization;
using NorroBex.Host;

namespace NorroBex.Modules.DrawPress
{
    internal sealed class DrawPressModule : SwModule
    {
        public override string ProductCode { get { return "DRAWPRESS"; } }
        public override string Title { get { return "DrawPress"; } }
        public override int GroupId { get { return 9400; } }
        public override Color Color { get { return Color.FromArgb(14, 116, 144); } }

        protected override void Register()
        {
            RegisterTexts();

            // Convert needs the host application, so it is wrapped in a lambda; the other handlers
            // are passed directly.
            Cmd(1, "DP.Cmd.Convert", "TD", DocMask.Always, () => DpCommands.Convert(Host.App), null);
            Cmd(2, "DP.Cmd.Merge", "PB", DocMask.Models, DpCommands.Merge, null);
            Cmd(3, "DP.Cmd.Template", "AŞ", DocMask.Always, DpCommands.Template, null);
            Cmd(4, "DP.Cmd.Qr", "QR", DocMask.Always, DpCommands.Qr, null);
            Cmd(5, "DP.Cmd.Stamp", "FD", DocMask.Always, DpCommands.Stamp, null);
            Cmd(6, "DP.Cmd.AutoDrawing", "OT", DocMask.Models, DpCommands.AutoDrawing, "PREMIUM");
            // The settings window loads fresh settings each time it opens.
            Cmd(7, "DP.Cmd.Settings", "⚙", DocMask.Always, () => new DpSettingsWindow(DpSettings.Load()).ShowDialogOwned(IntPtr.Zero), null);
        }

        // Registers the module's texts with the host's catalog, including the
        // satellite assemblies that are deployed.
        internal static void RegisterTexts()
        {
            Assembly a = typeof(DrawPressModule).Assembly;
            L.Register(a, "NorroBex.i18n.DrawPress");
            // The neutral resources come first, then one satellite per supported culture; a
            // culture without a satellite throws here, and the error is ignored so that culture
            // keeps the neutral text.
            foreach (string c in L.Supported)
            {
                try { L.Register(a.GetSatelliteAssembly(new CultureInfo(c)), "NorroBex.i18n.DrawPress"); }
                catch { /* satellite absent - English fallback */ }
            }
        }
    }
}
