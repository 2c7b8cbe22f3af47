/*
 * Builds the themed WPF pieces of the SheetPro windows. SpForm stacks labelled editors in one
 * vertical panel. Each editor reads its starting value from a getter once, when it is created, and
 * queues a setter that writes it back. Nothing reaches the caller's data until Commit runs those
 * queued setters, in the order the editors were added. SpUi supplies buttons whose clicks run
 * through Msg.Guard, header, tool and status bars, text for custom drawing, a shared palette of
 * frozen brushes, and helpers that pick a default folder or open a folder or file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.SheetPro
{
    internal sealed class SpForm
    {
        /// <summary>
        /// Every style and brush key used below is looked up in this shared dictionary at creation
        /// time.
        /// </summary>
        ResourceDictionary Theme { get { return SofaWindow.Theme; } }
        public StackPanel Panel { get; } = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        public double LabelWidth = 250;
        /// <summary>
        /// One write-back action per editor, filled as editors are added and replayed by Commit.
        /// </summary>
        readonly List<Action> _commit = new List<Action>();

        /// <summary>
        /// Editors that were never committed leave the bound values untouched, so closing a form
        /// without calling this discards all edits.
        /// </summary>
        public void Commit() { foreach (var a in _commit) a(); }

        /// <summary>Bölüm başlığı; büyük harfle gösterilir.</summary>
        public void Header(string text)
            => Panel.Children.Add(new TextBlock { Text = text.ToUpper(L.Culture), Style = (Style)Theme["SectionHeader"] });

        /// <summary>Bağlamı söyler: uygulanınca neyin olacağını, neyin etkilenmeyeceğini, eksik aracın ne işe yaradığını.</summary>
        public void Note(string text)
            => Panel.Children.Add(new TextBlock { Text = text, Foreground = (System.Windows.Media.Brush)Theme["TextMuted"], TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 6), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left });

        /// <summary>
        /// The initial state comes from get; the box's later state is written by set only on
        /// Commit, and an indeterminate state counts as false.
        /// </summary>
        public CheckBox Check(string label, Func<bool> get, Action<bool> set, string tip = null)
        {
            var c = new CheckBox { Content = label, IsChecked = get(), Margin = new Thickness(0, 3, 0, 3), ToolTip = tip };
            _commit.Add(() => set(c.IsChecked == true));
            Panel.Children.Add(c);
            return c;
        }

        /// <summary>
        /// Lays out a fixed-width label, the editor and an optional hint on one horizontal line and
        /// adds that line to Panel. Each labelled editor goes through this method.
        /// </summary>
        StackPanel Row(string label, FrameworkElement editor, string hint)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            // Genişlik sabit ama kelime SONLARINDA sarılır; uzun etiketler hiçbir şeyi ezmez.
            row.Children.Add(new TextBlock { Text = label, Width = LabelWidth, Style = (Style)Theme["FieldLabel"],
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            editor.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(editor);
            // A null or empty hint adds no third element, so the editor ends the row.
            if (!string.IsNullOrEmpty(hint))
                row.Children.Add(new TextBlock { Text = hint, Foreground = (System.Windows.Media.Brush)Theme["TextSubtle"],
                    FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 380 });
            Panel.Children.Add(row);
            return row;
        }

        public TextBox Text(string label, Func<string> get, Action<string> set, double width = 320, string hint = null)
        {
            // A null from get shows as an empty box, and a null Text is committed as an empty
            // string.
            var tb = new TextBox { Text = get() ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            _commit.Add(() => set(tb.Text ?? ""));
            Row(label, tb, hint);
            return tb;
        }

        public TextBox Number(string label, Func<double> get, Action<double> set, double width = 110, string hint = null)
        {
            // Shows up to three decimals with a dot whatever the user's locale, e.g. 2.5 shows as
            // "2.5" and 1.23456 as "1.235".
            var tb = new TextBox { Text = get().ToString("0.###", CultureInfo.InvariantCulture), Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            // If SpNum cannot parse the text, set is skipped and the old value stays, so bad input
            // is dropped without a message.
            _commit.Add(() => { if (Engine.SpNum.TryParse(tb.Text, out double v)) set(v); });
            Row(label, tb, hint);
            return tb;
        }

        public TextBox Integer(string label, Func<int> get, Action<int> set, double width = 80, string hint = null)
        {
            var tb = new TextBox { Text = get().ToString(CultureInfo.InvariantCulture), Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            // The text is trimmed before parsing; non-numeric or overflowing input skips set, as
            // in Number.
            _commit.Add(() => { if (int.TryParse((tb.Text ?? "").Trim(), out int v)) set(v); });
            Row(label, tb, hint);
            return tb;
        }

        public ComboBox Combo(string label, string[] values, string[] display, Func<string> get, Action<string> set, double width = 200, string hint = null)
        {
            var cb = new ComboBox { Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            for (int i = 0; i < values.Length; i++)
                cb.Items.Add(new ComboBoxItem { Content = (display != null && i < display.Length) ? display[i] : values[i], Tag = values[i] });
            var cur = get();
            // The current value is matched ignoring case; an unknown value gives index -1, which
            // becomes 0, e.g. get returning "xyz" selects the first item.
            cb.SelectedIndex = Math.Max(0, Array.FindIndex(values, v => string.Equals(v, cur, StringComparison.OrdinalIgnoreCase)));
            // With no selected item, the first value is committed instead, or null when values is
            // empty.
            _commit.Add(() => set(((cb.SelectedItem as ComboBoxItem)?.Tag as string) ?? values.FirstOrDefault()));
            Row(label, cb, hint);
            return cb;
        }

        /// <summary>Düzenlenebilir liste: öneri + serbest metin (şablon etiketleri için).</summary>
        public ComboBox Editable(string label, IEnumerable<string> presets, Func<string> get, Action<string> set, double width = 320, string hint = null)
        {
            // presets is enumerated once here, and the typed text, which may not be one of the
            // presets, is what gets committed.
            var cb = new ComboBox { IsEditable = true, Width = width, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = presets.ToList(), Text = get() ?? "" };
            _commit.Add(() => set(cb.Text ?? ""));
            Row(label, cb, hint);
            return cb;
        }

        /// <summary>
        /// Returns the text box rather than the row, so callers can read or change the path
        /// directly.
        /// </summary>
        public TextBox Folder(string label, Func<string> get, Action<string> set, double width = 420)
        {
            var row = new DockPanel { Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            var browse = new Button { Content = "…", MinWidth = 28, Margin = new Thickness(4, 0, 0, 0) };
            DockPanel.SetDock(browse, Dock.Right);
            var tb = new TextBox { Text = get() ?? "" };
            // The picker opens at the current text; a null result (nothing picked) leaves the text
            // as it was.
            browse.Click += (s, e) => { var f = FormDialog.PickFolder(tb.Text); if (f != null) tb.Text = f; };
            row.Children.Add(browse);
            row.Children.Add(tb);
            _commit.Add(() => set(tb.Text ?? ""));
            Row(label, row, null);
            return tb;
        }

        /// <summary>
        /// Wraps the same Panel instance, so call this after the fields have been added or in place
        /// of adding Panel elsewhere.
        /// </summary>
        public ScrollViewer Scroll() => new ScrollViewer { Content = Panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4, 0, 12, 0) };
    }

    internal static class SpUi
    {
        /// <summary>
        /// Every button from SpUi routes its action through Msg.Guard rather than calling it
        /// directly.
        /// </summary>
        public static Button Tool(string text, Action a, string tip = null)
        {
            var b = new Button { Content = text, Style = (Style)SofaWindow.Theme["ToolButton"], ToolTip = tip };
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }
        public static Button Primary(string text, Action a)
        {
            var b = new Button { Content = text, Style = (Style)SofaWindow.Theme["PrimaryButton"] };
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }
        public static Button Plain(string text, Action a)
        {
            var b = new Button { Content = text, Margin = new Thickness(6, 0, 0, 0) };
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        /// <summary>
        /// The right-hand items are docked right and added first, so the title stack, added last,
        /// fills the remaining width.
        /// </summary>
        public static Border HeaderBar(string title, string subtitle, params UIElement[] right)
        {
            var dock = new DockPanel();
            var rp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var r in right) rp.Children.Add(r);
            DockPanel.SetDock(rp, Dock.Right);
            dock.Children.Add(rp);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, Style = (Style)SofaWindow.Theme["Title"] });
            // An empty subtitle adds no second line, leaving only the title.
            if (!string.IsNullOrEmpty(subtitle)) stack.Children.Add(new TextBlock { Text = subtitle, Style = (Style)SofaWindow.Theme["Subtitle"], TextWrapping = TextWrapping.Wrap });
            dock.Children.Add(stack);
            return new Border { Child = dock, Background = (System.Windows.Media.Brush)SofaWindow.Theme["Surface"], BorderBrush = (System.Windows.Media.Brush)SofaWindow.Theme["Border"],
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 12, 16, 12) };
        }

        /// <summary>
        /// A WrapPanel moves items onto a new line when the bar is too narrow, rather than clipping
        /// them.
        /// </summary>
        public static Border Toolbar(params UIElement[] items)
        {
            var wrap = new WrapPanel();
            foreach (var it in items) wrap.Children.Add(it);
            return new Border { Child = wrap, Background = (System.Windows.Media.Brush)SofaWindow.Theme["SurfaceMuted"], BorderBrush = (System.Windows.Media.Brush)SofaWindow.Theme["Border"], BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 6, 12, 6) };
        }

        public static Border StatusBar(TextBlock text)
            => new Border { Child = text, Background = (System.Windows.Media.Brush)SofaWindow.Theme["Surface"], BorderBrush = (System.Windows.Media.Brush)SofaWindow.Theme["Border"], BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(14, 6, 14, 6) };

        /// <summary>Çizim üzerinde metin.</summary>
        public static System.Windows.Media.FormattedText Text(System.Windows.Media.Visual v, string s, double size, System.Windows.Media.Brush brush, bool bold = false)
        {
            // Defaults to 1 so the text still builds if the DPI lookup throws.
            double dpi = 1;
            try { dpi = System.Windows.Media.VisualTreeHelper.GetDpi(v).PixelsPerDip; } catch { }
            return new System.Windows.Media.FormattedText(s ?? "", System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal), size, brush, dpi);
        }

        /// <summary>
        /// Eight fixed colours; all are frozen, so one static array can be shared by all drawings
        /// without copies.
        /// </summary>
        public static readonly System.Windows.Media.Brush[] Palette = { Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(147,197,253))),
            Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253,186,116))), Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(134,239,172))),
            Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(216,180,254))), Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252,165,165))),
            Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253,224,71))), Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(94,234,212))),
            Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(249,168,212))) };
        /// <summary>
        /// A frozen brush can no longer be changed and may be used from any thread.
        /// </summary>
        public static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b) { b.Freeze(); return b; }

        /// <summary>
        /// Uses the document's own folder; a null document or an unsaved one with an empty path
        /// falls back to the user's Documents folder.
        /// </summary>
        public static string DefaultFolder(SolidWorks.Interop.sldworks.IModelDoc2 doc)
        {
            var p = doc?.GetPathName();
            if (!string.IsNullOrEmpty(p)) return System.IO.Path.GetDirectoryName(p);
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        public static void OpenFolder(string folder)
        {
            // The folder is quoted so a path with spaces reaches Explorer as one argument; a
            // missing folder or any start error is ignored.
            try { if (System.IO.Directory.Exists(folder)) System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); } catch { }
        }

        public static void OpenFile(string file)
        {
            // Opens the file with the program the shell associates with it; a missing file or any
            // failure does nothing.
            try { if (System.IO.File.Exists(file)) System.Diagnostics.Process.Start(file); } catch { }
        }
    }
}
