/*
 * Static helpers build consistently styled WPF controls for tabs. Brushes and styles are looked up
 * in SofaWindow.Theme. The helpers create uppercase section headers, muted text, buttons whose
 * clicks run through Msg.Guard, and checkboxes that report their state. KeyValues is a two-column
 * label/value grid, and further helpers format file sizes, dates and colors.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>Minimale Bausteine für einheitliche Tabs: Überschriften, App-Buttons, Key→Wert-Grid.</summary>
    internal static class WtUi
    {
        public static Brush Brush(string key)
        {
            // A missing or non-brush theme entry falls back to black, so this never returns null.
            return SofaWindow.Theme[key] as Brush ?? Brushes.Black;
        }

        public static Style Style(string key)
        {
            // Unlike Brush, this returns null for a missing key; assigning a null Style leaves the
            // control's default look.
            return SofaWindow.Theme[key] as Style;
        }

        public static TextBlock Header(string text, double top = 12)
        {
            // Null text becomes empty, and the text is uppercased with L.Culture before display.
            return new TextBlock { Text = (text ?? "").ToUpper(L.Culture), Style = Style("SectionHeader"), Margin = new Thickness(0, top, 0, 4) };
        }

        public static TextBlock Muted(string text, bool wrap = true)
        {
            return new TextBlock { Text = text ?? "", Foreground = Brush("TextMuted"), TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, FontSize = 11 };
        }

        public static Button Btn(string text, Action click, bool primary = false, bool tool = false, string tip = null)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), ToolTip = tip };
            if (primary) b.Style = Style("PrimaryButton");
            else if (tool) b.Style = Style("ToolButton");
            // The click action is not invoked directly but through Msg.Guard, with null as the
            // second argument.
            b.Click += (s, e) => Msg.Guard(click, null);
            return b;
        }

        public static CheckBox Check(string text, bool value, Action<bool> changed = null)
        {
            var c = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 2, 12, 2), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Without a callback no handlers are attached; Checked and Unchecked both feed the
            // same callback with true or false.
            if (changed != null)
            {
                c.Checked += (s, e) => changed(true);
                c.Unchecked += (s, e) => changed(false);
            }
            return c;
        }

        /// <summary>2-Spalten-Grid Label → wählbarer Wert (Key→Wert-Darstellung).</summary>
        public sealed class KeyValues
        {
            /// <summary>
            /// Column 0 has the fixed label width, and column 1 takes the remaining space.
            /// </summary>
            public readonly Grid Grid = new Grid();

            public KeyValues(double labelWidth = 110)
            {
                Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
                Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            /// <summary>
            /// Rows and children are cleared together, so the next Add starts again at row 0.
            /// </summary>
            public void Clear() { Grid.Children.Clear(); Grid.RowDefinitions.Clear(); }

            public TextBox Add(string label, string value, string tip = null)
            {
                // The new row index equals the current row count, so each Add appends below the
                // previous pair.
                int row = Grid.RowDefinitions.Count;
                Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { Text = label, Foreground = Brush("TextMuted"), Margin = new Thickness(0, 2, 6, 2), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Top };
                // A read-only, borderless, transparent TextBox lets the value text be selected
                // while looking like plain text; null shows as empty.
                var v = new TextBox { Text = value ?? "", IsReadOnly = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(0), Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap, ToolTip = tip };
                Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
                Grid.Children.Add(l); Grid.Children.Add(v);
                return v;
            }
        }

        public static string Size(long bytes)
        {
            // Examples: 512 gives '512 B', 1536 gives '1.5 KB', 1048576 gives '1 MB'. The decimal
            // separator comes from L.Culture.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#", L.Culture) + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.##", L.Culture) + " MB";
        }

        public static string Date(DateTime d)
        {
            // DateTime.MinValue is shown as empty text; any other date uses the general short 'g'
            // pattern of L.Culture.
            return d == DateTime.MinValue ? "" : d.ToString("g", L.Culture);
        }

        public static System.Windows.Media.Color ToColor(ColorEntry c)
        {
            // Color.FromRgb always yields an opaque color with alpha 255.
            return System.Windows.Media.Color.FromRgb((byte)c.R, (byte)c.G, (byte)c.B);
        }
    }
}
