/*
 * A WPF control that hosts three tabs, and it builds each tab's panel only the first time that tab
 * is selected. A panel that fails to build is logged and replaced by a text block that shows the
 * error message. Every panel gets the same settings delegate. Callers switch tabs with Select and
 * forward document and settings changes to the panels that already exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Sofa.Core.Localization;
using Sofa.Core.Logging;

namespace NorroBex.Modules.WorkTools
{
    // Iş Araçları Paneli
    //  Tab 0 - Dosya Bilgisi
    //  Tab 1 - Renk Hiyerarşisi
    //  Tab 2 - Arama
    internal sealed class WorkToolsPanel : UserControl
    {
        public const int TabInfo = 0;
        public const int TabColors = 1;
        public const int TabSearch = 2;

        /// <summary>
        /// This holds a delegate rather than a snapshot, so each panel can fetch the current
        /// settings when it needs them.
        /// </summary>
        private readonly Func<WtSettings> _settings;

        // Paneller sekme ilk seçildiğinde kurulur.
        private FileInfoPanel _info;
        private ColorPanel _colors;
        private SearchPanel _search;

        private readonly TabControl _tabs = new TabControl
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 0)
        };

        public WorkToolsPanel(Func<WtSettings> settings)
        {
            _settings = settings;

            _tabs.Items.Add(new TabItem { Header = L.T("WT.Tab.Info") });
            _tabs.Items.Add(new TabItem { Header = L.T("WT.Tab.Colors") });
            _tabs.Items.Add(new TabItem { Header = L.T("WT.Tab.Search") });
            _tabs.SelectionChanged += (s, e) =>
            {
                // SelectionChanged is a routed event, so selectors inside a tab's content bubble
                // it up here too; without this check a nested list could trigger Ensure with its
                // own index.
                if (e.Source != _tabs) return;
                Ensure(_tabs.SelectedIndex);
            };
            Content = _tabs;

            _tabs.SelectedIndex = TabInfo;
            // Ensure does nothing for a built tab, so this call builds the first panel whether or
            // not setting the index raised the event.
            Ensure(TabInfo);
        }

        // Sekmeyi ilk seçildiğinde kurar.
        private void Ensure(int index)
        {
            // A tab whose content is set, either a panel or an error text, is never rebuilt, so a
            // failed tab keeps its error message.
            if (!(_tabs.Items[index] is TabItem item) || item.Content != null) return;
            try
            {
                switch (index)
                {
                    case TabInfo:   item.Content = _info = new FileInfoPanel(_settings); break;
                    case TabColors: item.Content = _colors = new ColorPanel(_settings); break;
                    case TabSearch: item.Content = _search = new SearchPanel(_settings); break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("WorkTools paneli", ex);
                item.Content = new TextBlock
                {
                    Text = ex.Message,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8)
                };
            }
        }

        // Dış çağrı: belirli sekmeyi göster.
        public void Select(int index)
        {
            // An out-of-range index is ignored silently instead of throwing.
            if (index < 0 || index >= _tabs.Items.Count) return;
            _tabs.SelectedIndex = index;
            Ensure(index);
        }

        // Etkin belge değiştiğinde panele yeniden okuma zorla.
        public void OnActiveDocChanged()
        {
            // A panel that has not been built yet is skipped here.
            _info?.MarkDirty();
        }

        // Ayarlar kaydedildikten sonra tetiklenir.
        public void OnSettingsChanged()
        {
            // The color and search panels reload their settings, while the info panel is only
            // marked dirty.
            _colors?.ReloadSettings();
            _search?.ReloadSettings();
            _info?.MarkDirty();
        }
    }
}
