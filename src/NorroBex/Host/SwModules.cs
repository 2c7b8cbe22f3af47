/*
 * Defines the parts each product module is made of and the shared task pane. A module derives from
 * SwModule, fills Commands through Cmd during Register (which Attach calls after setting Host),
 * and may offer a panel. SwHost turns the Commands into menu and tab items and passes the modules
 * to TaskPaneHost. TaskPaneHost builds one WPF tab per module that has a PanelTitle, inside a
 * WinForms container hosted in the SolidWorks task pane. It creates each tab's content only when
 * the tab is first selected, and shows a locked view when the module's product is not licensed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using SolidWorks.Interop.sldworks;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using WF = System.Windows.Forms;

namespace NorroBex.Host
{
    /// <summary>Bir menü komutu.</summary>
    internal sealed class SwCommand
    {
        /// <summary>
        /// Combined with the module's GroupId into the callback id, so ids stay distinct only while
        /// this is between 0 and 99 and unique within the module.
        /// </summary>
        public int Id;
        public string TitleKey;
        public string HintKey;
        public string Abbrev;
        /// <summary>
        /// Decides which document types enable the command and show it on the tab. DocMask.Always
        /// stays only when a command is made directly rather than through Cmd.
        /// </summary>
        public DocMask Docs = DocMask.Always;
        public bool ShowInTab = true;
        /// <summary>
        /// Checked together with the module's ProductCode before Execute runs; null when Cmd is
        /// called without one.
        /// </summary>
        public string Feature;
        public Action Execute;
    }

    /// <summary>Bir SW+ ürün modülü.</summary>
    internal abstract class SwModule
    {
        /// <summary>
        /// Null means the module needs no license: its commands run and its panel builds without a
        /// check.
        /// </summary>
        public abstract string ProductCode { get; }
        public abstract string Title { get; }
        public abstract int GroupId { get; }
        public abstract Color Color { get; }
        public List<SwCommand> Commands { get; } = new List<SwCommand>();
        protected SwHost Host { get; private set; }

        public virtual string PanelTitle => null;
        public virtual object CreatePanel() => null;   // UIElement; object so that a module loads where WPF is absent

        /// <summary>
        /// Host is set before Register, so commands created there can capture it.
        /// </summary>
        public void Attach(SwHost host) { Host = host; Register(); }
        protected abstract void Register();

        public virtual void OnActiveDocChanged() { }
        public virtual void Detach() { }

        protected SwCommand Cmd(int id, string titleKey, string abbrev, DocMask docs, Action execute, string feature = null)
        {
            // HintKey is derived from the title key, e.g. "Bom.Export" gives "Bom.ExportHint".
            var c = new SwCommand { Id = id, TitleKey = titleKey, HintKey = titleKey + "Hint", Abbrev = abbrev, Docs = docs, Execute = execute, Feature = feature };
            Commands.Add(c);
            return c;
        }
    }

    /// <summary>Görev bölmesi: ürün sekmeleri.</summary>
    internal sealed class TaskPaneHost : IDisposable
    {
        private readonly SwHost _host;
        private ITaskpaneView _view;
        private WF.UserControl _container;
        private TabControl _tabs;

        public TaskPaneHost(SwHost host)
        {
            _host = host;
            // Only modules with a PanelTitle get a tab. With none, no view is created, and Show
            // and Dispose do nothing because _view stays null.
            var panels = host.Modules.Where(m => m.PanelTitle != null).ToList();
            if (panels.Count == 0) return;

            var icon = IconFactory.Strip("pane", Color.FromArgb(30, 58, 138), new[] { "S+" }, host.Version);
            _view = host.App.CreateTaskpaneView3(icon, "SW+");
            _tabs = new TabControl { Margin = new Thickness(0), Padding = new Thickness(0, 6, 0, 0) };
            foreach (var m in panels)
            {
                var item = new TabItem { Header = m.PanelTitle, Tag = m };
                // An empty ContentControl marks a tab whose panel has not been built yet;
                // EnsureContent fills it on first selection.
                item.Content = new ContentControl();
                _tabs.Items.Add(item);
            }
            _tabs.SelectionChanged += (s, e) => EnsureContent(_tabs.SelectedItem as TabItem);

            var root = new DockPanel { Background = (System.Windows.Media.Brush)SofaWindow.Theme["SurfaceMuted"] };
            // Merging the theme at the root lets panels created later resolve its resources.
            root.Resources.MergedDictionaries.Add(SofaWindow.Theme);
            root.Children.Add(_tabs);

            var elementHost = new ElementHost { Dock = WF.DockStyle.Fill, Child = root };
            _container = new WF.UserControl();
            _container.Controls.Add(elementHost);
            // The container needs a window handle before its Handle is passed to the task pane
            // view.
            _container.CreateControl();
            _view.DisplayWindowFromHandlex64(_container.Handle.ToInt64());

            // Setting the index may already raise SelectionChanged. The explicit call is harmless
            // because EnsureContent returns once content exists.
            _tabs.SelectedIndex = 0;
            EnsureContent(_tabs.SelectedItem as TabItem);
        }

        private void EnsureContent(TabItem tab)
        {
            if (!(tab?.Content is ContentControl cc) || cc.Content != null) return;
            try
            {
                var m = (SwModule)tab.Tag;
                if (m.ProductCode != null && !_host.License.IsEnabled(m.ProductCode))
                { cc.Content = LockedPanel(m); return; }
                cc.Content = m.CreatePanel();
            }
            catch (Exception ex)
            {
                Log.Error("Panel oluşturulamadı", ex);
                // The error text takes the panel's place, so this tab is not retried and the other
                // tabs still work.
                cc.Content = new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
            }
        }

        private UIElement LockedPanel(SwModule m)
        {
            var sp = new StackPanel { Margin = new Thickness(12) };
            sp.Children.Add(new TextBlock { Text = m.Title, FontSize = 15, FontWeight = FontWeights.SemiBold });
            sp.Children.Add(new TextBlock { Text = L.F("License.Gate.NotIncluded", m.Title), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) });
            var btn = new Button { Content = L.T("Common.License"), HorizontalAlignment = HorizontalAlignment.Left };
            btn.Click += (s, e) =>
            {
                _host.ShowLicense();
                // The tab with this button is the selected one. Clearing its content lets
                // EnsureContent build the real panel now that the product is enabled.
                if (_host.License.IsEnabled(m.ProductCode)) { var t = _tabs.SelectedItem as TabItem; if (t?.Content is ContentControl cc) { cc.Content = null; EnsureContent(t); } }
            };
            sp.Children.Add(btn);
            return sp;
        }

        public void Show(string panelTitle)
        {
            if (_view == null) return;
            _view.ShowView();
            if (panelTitle != null)
            {
                // Matches the header text exactly. With no match, the pane is shown on whatever
                // tab was already selected.
                var t = _tabs.Items.OfType<TabItem>().FirstOrDefault(x => (string)x.Header == panelTitle);
                if (t != null) _tabs.SelectedItem = t;
            }
        }

        public void Dispose()
        {
            // Errors from DeleteView are swallowed so the COM release and the container disposal
            // still run.
            try { _view?.DeleteView(); } catch { }
            if (_view != null && Marshal.IsComObject(_view)) Marshal.ReleaseComObject(_view);
            _view = null;
            _container?.Dispose();
        }
    }
}
