/*
 * Builds a fixed-size dialog that shows the license state and, for every product in the catalog, a
 * row with its name and whether the license enables it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sofa.Core.Catalog;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace Sofa.Core.Licensing
{
    /// <summary>The license state of this computer and, for each product, whether it is enabled.</summary>
    public sealed class LicenseWindow : SofaWindow
    {
        public LicenseWindow(LicenseManager license)
        {
            // With no license given, a new manager is used, whose state is None, so every row
            // reads as not enabled.
            license = license ?? new LicenseManager();
            Title = L.T("Common.License") + " — SW+";
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            var root = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            root.Children.Add(new TextBlock { Text = "SW+", Style = (Style)Theme["Title"] });
            // The key is built from the enum member name, e.g. "License.State.TrialActive"; a
            // missing text shows the key itself.
            root.Children.Add(new TextBlock { Text = L.T("License.State." + license.State), Style = (Style)Theme["Subtitle"] });

            var grid = new Grid { Margin = new Thickness(0, 4, 0, 12) };
            // Names take the remaining width and the status column sizes to its text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foreach (ProductInfo p in ProductCatalog.Instance.Products)
            {
                bool on = license.IsEnabled(p.Code);
                // The row index is read before the row is added, so the first product gets row 0
                // and each later one the next.
                int row = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var name = new TextBlock { Text = p.Name, Margin = new Thickness(0, 3, 12, 3) };
                var state = new TextBlock
                {
                    Text = L.T(on ? "License.Enabled" : "License.NotEnabled"),
                    Foreground = (Brush)Theme[on ? "Success" : "TextSubtle"],
                    Margin = new Thickness(0, 3, 0, 3),
                };
                Grid.SetRow(name, row);
                Grid.SetRow(state, row);
                Grid.SetColumn(state, 1);
                grid.Children.Add(name);
                grid.Children.Add(state);
            }
            root.Children.Add(new Border { BorderBrush = (Brush)Theme["Border"], BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(0, 6, 0, 6), Child = grid });

            // IsDefault and IsCancel let both Enter and Esc activate this button, and its click
            // closes the window.
            var close = new Button { Content = L.T("Common.Close"), IsCancel = true, IsDefault = true, Style = (Style)Theme["PrimaryButton"], HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (s, e) => Close();
            root.Children.Add(close);
            Content = root;
        }
    }
}
