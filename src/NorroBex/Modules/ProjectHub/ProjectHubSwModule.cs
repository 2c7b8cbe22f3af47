/*
 * Registers the ProjectHub module and its commands for the task pane, the dashboard and the
 * settings. CreatePanel builds the panel and keeps its OpenDashboard, OpenSettings and Shutdown
 * methods as delegates, which the commands and Detach then use. Before a panel exists, the
 * dashboard is started through PhLauncher, with a warning if that fails, and settings opens the
 * task pane so the panel is created.
 */
using System;
using System.Drawing;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.ProjectHub;
using NorroBex.Host;

namespace NorroBex.Modules.ProjectHub
{
    sealed class ProjectHubSwModule : SwModule
    {
        Action _dashboard, _settings, _shutdown;   // the panel's OpenDashboard/OpenSettings/Shutdown; no WPF type in a field, so the module loads where WPF is missing

        public override string ProductCode => null;              // always visible
        public override string Title => "ProjectHub";
        public override int GroupId => 9800;
        public override Color Color => Color.FromArgb(0x0D, 0x94, 0x88);
        public override string PanelTitle => L.T("PH.Sw.Tab");

        protected override void Register()
        {
            PhText.Register(typeof(ProjectHubSwModule).Assembly, "NorroBex.i18n.ProjectHubSw");

            Cmd(1, "PH.Sw.Cmd.Panel", "PH", DocMask.Always, () => Host.ShowTaskPane(PanelTitle));
            Cmd(2, "PH.Sw.Cmd.Dashboard", "PD", DocMask.Always, OpenDashboard);
            Cmd(3, "PH.Sw.Cmd.Settings", "⚙", DocMask.Always, OpenSettings);
        }

        public override object CreatePanel()
        {
            var panel = new PhProjectsPanel(Host.Version);
            // Captured here so that later command calls reach this panel instance.
            _dashboard = panel.OpenDashboard; _settings = panel.OpenSettings; _shutdown = panel.Shutdown;
            return panel;
        }

        void OpenDashboard()
        {
            if (_dashboard != null) { _dashboard(); return; }
            // A false result from the launcher is shown to the user as a warning.
            if (!PhLauncher.Launch(null, new PhArgs(),
                                   typeof(ProjectHubSwModule).Assembly))
            {
                Msg.Warn(L.T("PH.Err.DashboardMissing"));
            }
        }

        void OpenSettings()
        {
            // Without a panel yet, showing the task pane constructs it.
            if (_settings != null) { _settings(); return; }
            Host.ShowTaskPane(PanelTitle);
        }

        /// <summary>
        /// Does nothing if no panel was ever created.
        /// </summary>
        public override void Detach()
        {
            _shutdown?.Invoke();
        }
    }
}
