/*
 * Base window for the add-in's dialogs. It supplies one lazily built resource dictionary of frozen
 * brushes and sealed styles, and it applies that dictionary plus common font and layout defaults
 * to every window. It also shows windows modally over a native owner handle. ShowDialogOwned takes
 * the owner from the caller, else from the thread's active window or the process main window, and
 * centres the window on screen when it finds none.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Sofa.Core.UI
{
    /// <summary>Base of every SW+ window: the shared theme, and modal display over SolidWorks.</summary>
    public class SofaWindow : Window
    {
        /// <summary>
        /// Built on the first Theme read and then shared by every window.
        /// </summary>
        private static ResourceDictionary _theme;

        /// <summary>Brushes (Border, BorderStrong, Changed, Danger, Warning, Success, Primary, PrimarySoft, Surface,
        /// SurfaceMuted, Text, TextMuted, TextSubtle) and styles (TextBlock: Title, Subtitle, SectionHeader, FieldLabel;
        /// Button: PrimaryButton, ToolButton). One shared instance, brushes frozen.</summary>
        public static ResourceDictionary Theme => _theme ?? (_theme = BuildTheme());

        public SofaWindow()
        {
            // Merged so content inside the window can resolve the theme keys as resources.
            Resources.MergedDictionaries.Add(Theme);
            Background = (Brush)Theme["Surface"];
            Foreground = (Brush)Theme["Text"];
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            UseLayoutRounding = true;
            ShowInTaskbar = false;
            // CenterOwner needs an owner; ShowDialogOwned switches to CenterScreen when none is
            // found.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        }

        /// <summary>Shows the window modally over <paramref name="owner"/>; without one, over the active window of
        /// this thread (SolidWorks, or the SW+ window that opened this one).</summary>
        public bool? ShowDialogOwned(IntPtr owner = default)
        {
            // Example: called with no handle while another add-in window is active, that window
            // becomes the owner, so the new dialog stacks above it.
            if (owner == IntPtr.Zero) owner = ActiveOwner();
            // A WPF Owner already set by the caller wins and the handle is ignored; otherwise the
            // native handle becomes the Win32 owner through WindowInteropHelper, which also works
            // for a parent window that isn't WPF.
            if (Owner == null && owner != IntPtr.Zero) new WindowInteropHelper(this).Owner = owner;
            else if (Owner == null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return ShowDialog();
        }

        /// <summary>
        /// GetActiveWindow returns the active window attached to the calling thread's message
        /// queue, or zero when that thread has none.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        internal static IntPtr ActiveOwner()
        {
            try
            {
                IntPtr h = GetActiveWindow();
                // Falls back to the process's main window; any failure gives zero, which makes
                // ShowDialogOwned centre the window on screen.
                return h != IntPtr.Zero ? h : Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { return IntPtr.Zero; }
        }

        // ---------------------------------------------------------------- theme

        private static ResourceDictionary BuildTheme()
        {
            var d = new ResourceDictionary();
            // Each brush is frozen, which makes it immutable and lets every window use it from the
            // shared dictionary.
            void B(string key, byte r, byte g, byte b)
            {
                var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
                brush.Freeze();
                d[key] = brush;
            }
            B("Border", 0xD1, 0xD5, 0xDB);
            B("BorderStrong", 0x9C, 0xA3, 0xAF);
            B("Changed", 0xFE, 0xF3, 0xC7);
            B("Danger", 0xDC, 0x26, 0x26);
            B("Warning", 0xD9, 0x77, 0x06);
            B("Success", 0x16, 0xA3, 0x4A);
            B("Primary", 0x1E, 0x3A, 0x8A);
            B("PrimarySoft", 0xDB, 0xEA, 0xFE);
            B("Surface", 0xFF, 0xFF, 0xFF);
            B("SurfaceMuted", 0xF3, 0xF4, 0xF6);
            B("Text", 0x11, 0x18, 0x27);
            B("TextMuted", 0x4B, 0x55, 0x63);
            B("TextSubtle", 0x9C, 0xA3, 0xAF);

            // The styles take the brush objects themselves from d, not resource references, so
            // replacing a brush entry later would not reach the styles.
            d["Title"] = TextStyle(d, 18, FontWeights.SemiBold, "Text", new Thickness(0, 0, 0, 4));
            d["Subtitle"] = TextStyle(d, 12, FontWeights.Normal, "TextMuted", new Thickness(0, 0, 0, 8));
            d["SectionHeader"] = TextStyle(d, 13.5, FontWeights.SemiBold, "Primary", new Thickness(0, 12, 0, 4));
            d["FieldLabel"] = TextStyle(d, 13, FontWeights.Normal, "TextMuted", new Thickness(0, 0, 8, 0));
            ((Style)d["FieldLabel"]).Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            ((Style)d["Subtitle"]).Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));

            // Primary and tool buttons share one template and differ only in colours and padding.
            // The MinWidth below is written as 88.0 because a setter's value must match the
            // property's double type.
            d["PrimaryButton"] = ButtonStyle(d, (Brush)d["Primary"], Brushes.White, (Brush)d["Primary"], new Thickness(16, 6, 16, 6));
            d["ToolButton"] = ButtonStyle(d, (Brush)d["Surface"], (Brush)d["Text"], (Brush)d["Border"], new Thickness(10, 4, 10, 4));
            ((Style)d["ToolButton"]).Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0)));
            ((Style)d["PrimaryButton"]).Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 88.0));
            // Sealing makes each style read-only, so every extra setter above has to be added
            // before this loop.
            foreach (object s in d.Values) (s as Style)?.Seal();
            return d;
        }

        private static Style TextStyle(ResourceDictionary d, double size, FontWeight weight, string brush, Thickness margin)
        {
            var s = new Style(typeof(TextBlock));
            s.Setters.Add(new Setter(TextBlock.FontSizeProperty, size));
            s.Setters.Add(new Setter(TextBlock.FontWeightProperty, weight));
            s.Setters.Add(new Setter(TextBlock.ForegroundProperty, d[brush]));
            s.Setters.Add(new Setter(FrameworkElement.MarginProperty, margin));
            return s;
        }

        /// <summary>Flat button: rounded border, darker on hover, faded when disabled.</summary>
        private static Style ButtonStyle(ResourceDictionary d, Brush back, Brush fore, Brush border, Thickness padding)
        {
            // The border is named so the template's triggers can target it. Its background, border
            // and padding are template-bound, so values set by a style or locally on a button show
            // through.
            var bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = bd };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "bd"));
            var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7, "bd"));
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "bd"));
            // When several triggers are true, the later one wins for Opacity: pressed (0.7)
            // overrides hover (0.85), and disabled (0.45) overrides both.
            template.Triggers.Add(hover);
            template.Triggers.Add(pressed);
            template.Triggers.Add(disabled);

            var s = new Style(typeof(Button));
            s.Setters.Add(new Setter(Control.BackgroundProperty, back));
            s.Setters.Add(new Setter(Control.ForegroundProperty, fore));
            s.Setters.Add(new Setter(Control.BorderBrushProperty, border));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            s.Setters.Add(new Setter(Control.PaddingProperty, padding));
            s.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            s.Setters.Add(new Setter(Control.TemplateProperty, template));
            return s;
        }
    }
}
