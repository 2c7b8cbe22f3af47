/*
 * Shows a color picker that lists colors from a built-in RAL Classic catalog, a favorites view or
 * palettes imported from CSV, and applies the chosen color to the active SolidWorks model through
 * ColorApplier. The palette box, the search box and the list drive each other. Changing the
 * palette or the search text rebuilds the list through Fill, and picking a row updates the
 * selection area through Select. Favorites, user palettes and options live in the shared
 * WtSettings object, and every change is saved at once through Persist.
 */
using Sofa.Core.Localization;
using Sofa.Core.UI;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Dock = System.Windows.Controls.Dock;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace NorroBex.Modules.WorkTools
{
    // 颜色主题。支持内置 RAL Classic、用户 CSV 调色板（可导入多份）与上色。
    internal sealed class ColorPanel : UserControl
    {
        private const string FavoritesKey = "★";

        /// <summary>
        /// Kept so that ReloadSettings can fetch a fresh settings object. The handlers read the _s
        /// field when they run, so after a reload they work on the reloaded values.
        /// </summary>
        private readonly Func<WtSettings> _load;
        private WtSettings _s;
        private readonly ComboBox _palette = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _search = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly ListBox _list = new ListBox { Height = 260 };
        private readonly Border _swatch = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0) };
        private readonly TextBlock _selTitle = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _selInfo = WtUi.Muted("", true);
        private readonly Button _fav;
        private readonly ComboBox _target = new ComboBox { MinWidth = 150 };
        private readonly TextBlock _status = WtUi.Muted("", true);
        /// <summary>
        /// The entry shown in the selection area. It may be one built by Custom that belongs to no
        /// palette. Null means nothing is picked.
        /// </summary>
        private ColorEntry _selected;

        public ColorPanel(Func<WtSettings> load)
        {
            _load = load;
            _s = load();
            var root = new StackPanel { Margin = new Thickness(10) };

            var top = new DockPanel();
            var btnImport = WtUi.Btn(L.T("WT.Color.Import"), ImportCsv, false, true, L.T("WT.Color.ImportHint"));
            var btnDel = WtUi.Btn(L.T("Common.Delete"), DeletePalette, false, true);
            DockPanel.SetDock(btnImport, Dock.Right); DockPanel.SetDock(btnDel, Dock.Right);
            top.Children.Add(btnDel); top.Children.Add(btnImport);
            top.Children.Add(_palette);
            root.Children.Add(top);
            root.Children.Add(WtUi.Muted(L.T("WT.Color.SearchHint"), true));
            root.Children.Add(_search);
            root.Children.Add(_list);

            // 已选颜色 + 收藏
            var sel = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            _swatch.BorderBrush = WtUi.Brush("Border");
            DockPanel.SetDock(_swatch, Dock.Left);
            sel.Children.Add(_swatch);
            _fav = WtUi.Btn("☆", ToggleFavorite, false, true, L.T("WT.Color.Favorite"));
            _fav.FontSize = 16;
            DockPanel.SetDock(_fav, Dock.Right);
            sel.Children.Add(_fav);
            var selText = new StackPanel();
            selText.Children.Add(_selTitle);
            selText.Children.Add(_selInfo);
            sel.Children.Add(selText);
            root.Children.Add(sel);

            // 上色对象与选项
            root.Children.Add(WtUi.Header(L.T("WT.Color.ApplyTo"), 12));
            // One item is added for each ColorTarget value, tagged with that value so Target can
            // read it back. The first item is the default.
            foreach (ColorTarget t in Enum.GetValues(typeof(ColorTarget)))
                _target.Items.Add(new ComboBoxItem { Content = L.T("WT.Color.Target." + t), Tag = t });
            _target.SelectedIndex = 0;
            root.Children.Add(_target);

            var opts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Each option writes straight into the settings and saves at once.
            opts.Children.Add(WtUi.Check(L.T("WT.Color.AllConfigs"), _s.ColorAllConfigs, v => { _s.ColorAllConfigs = v; Persist(); }));
            opts.Children.Add(WtUi.Check(L.T("WT.Color.PartLevel"), _s.ColorPartLevel, v => { _s.ColorPartLevel = v; Persist(); }));
            var prop = WtUi.Check(L.T("WT.Color.WriteProp"), _s.ColorWriteProperty, v => { _s.ColorWriteProperty = v; Persist(); });
            prop.ToolTip = L.F("WT.Color.WritePropHint", _s.ColorProperty, _s.ColorPropertyTemplate);
            opts.Children.Add(prop);
            root.Children.Add(opts);

            var btns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            btns.Children.Add(WtUi.Btn(L.T("Common.Apply"), Apply, true));
            btns.Children.Add(WtUi.Btn(L.T("WT.Color.Remove"), Remove));
            btns.Children.Add(WtUi.Btn(L.T("WT.Color.Custom"), Custom));
            root.Children.Add(btns);
            root.Children.Add(_status);
            root.Children.Add(WtUi.Muted(L.T("WT.Color.Disclaimer"), true));

            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // A palette change and each keystroke in the search box both rebuild the whole list.
            _palette.SelectionChanged += (s, e) => Fill();
            _search.TextChanged += (s, e) => Fill();
            // Clearing the list inside Fill also fires this with no item, which resets the
            // selection area to its empty state.
            _list.SelectionChanged += (s, e) => Select((_list.SelectedItem as ListBoxItem)?.Tag as ColorEntry);
            // A double-click applies the color only when something is selected, and routes the
            // call through Msg.Guard.
            _list.MouseDoubleClick += (s, e) => { if (_selected != null) Msg.Guard(Apply, null); };
            // Selecting the built-in palette triggers the first Fill. Select(null) then shows the
            // pick-one prompt and disables the star button, so it must run after _fav has been
            // created.
            FillPalettes("RAL Classic");
            Select(null);
        }

        /// <summary>
        /// Save errors are swallowed so the panel stays usable. The change remains in the in-memory
        /// settings.
        /// </summary>
        private void Persist() { try { _s.Save(); } catch { } }

        // ---------- 调色板 ----------

        private void FillPalettes(string select)
        {
            // The box is rebuilt as the built-in palette, then the favorites entry, then each user
            // palette in stored order. If the requested name is gone, the first item is chosen.
            // The new selection fires SelectionChanged, and that refills the list.
            _palette.Items.Clear();
            _palette.Items.Add("RAL Classic");
            _palette.Items.Add("★ " + L.T("WT.Color.Favorites"));
            foreach (var p in _s.UserPalettes) _palette.Items.Add(p.Name);
            _palette.SelectedItem = _palette.Items.Contains(select) ? select : _palette.Items[0];
        }

        /// <summary>
        /// Falls back to the built-in palette while the box has no selection, for example while its
        /// items are being rebuilt.
        /// </summary>
        private string PaletteName => _palette.SelectedItem as string ?? "RAL Classic";
        /// <summary>
        /// The favorites entry is recognized only by its leading star.
        /// </summary>
        private bool IsFavorites => PaletteName.StartsWith("★");

        /// <summary>
        /// Yields each color to show, paired with the palette it came from. In the favorites view
        /// each stored key is split at its first bar: "Shop|A1" gives palette "Shop" and code "A1".
        /// Keys without a bar, or whose palette or code no longer exists, are skipped.
        /// </summary>
        private IEnumerable<(ColorEntry, string)> Current()
        {
            if (IsFavorites)
            {
                foreach (var key in _s.ColorFavorites)
                {
                    int i = key.IndexOf('|');
                    if (i < 0) continue;
                    string pal = key.Substring(0, i), code = key.Substring(i + 1);
                    var e = Colors(pal).FirstOrDefault(c => c.Code == code);
                    if (e != null) yield return (e, pal);
                }
                yield break;
            }
            foreach (var c in Colors(PaletteName)) yield return (c, PaletteName);
        }

        /// <summary>
        /// An unknown name, including the favorites entry, gives an empty list rather than null.
        /// </summary>
        private IEnumerable<ColorEntry> Colors(string palette)
        {
            if (palette == "RAL Classic") return ColorCatalog.RalClassic;
            var p = _s.UserPalettes.FirstOrDefault(x => x.Name == palette);
            return p?.Colors ?? new List<ColorEntry>();
        }

        private void Fill()
        {
            // Clearing the items drops any list selection, and through the list handler that
            // resets the selection area.
            _list.Items.Clear();
            string filter = _search.Text;
            foreach (var (e, pal) in Current())
            {
                // Rows that do not match the search text are left out; the count below reflects
                // only the rows that remain.
                if (!ColorCatalog.Matches(e, filter)) continue;
                var stack = new DockPanel();
                var sw = new Border
                {
                    Width = 34, Height = 18, CornerRadius = new CornerRadius(3),
                    Background = new System.Windows.Media.SolidColorBrush(WtUi.ToColor(e)),
                    BorderBrush = WtUi.Brush("Border"), BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 1, 8, 1),
                };
                DockPanel.SetDock(sw, Dock.Left);
                stack.Children.Add(sw);
                // Outside the favorites view, already favorited rows get a trailing star. Inside
                // it every row is a favorite, so the star is left off and the tooltip names the
                // source palette instead.
                bool fav = _s.ColorFavorites.Contains(ColorCatalog.FavoriteKey(pal, e));
                stack.Children.Add(new TextBlock
                {
                    Text = e.Code + "  " + e.Name + (fav && !IsFavorites ? "  ★" : ""),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                _list.Items.Add(new ListBoxItem
                {
                    Content = stack, Tag = e,
                    ToolTip = e.Hex + "  RGB " + e.R + ", " + e.G + ", " + e.B + (IsFavorites ? "  · " + pal : ""),
                });
            }
            _status.Text = L.F("WT.Color.Count", _list.Items.Count);
        }

        /// <summary>
        /// In the favorites view the source palette is found by matching the very same object that
        /// Colors returned, not by code, so equal codes in two palettes stay apart. An entry found
        /// nowhere, such as one from Custom, falls back to the selected palette name.
        /// </summary>
        private string PaletteOf(ColorEntry e)
        {
            if (!IsFavorites) return PaletteName;
            foreach (var (c, pal) in Current()) if (ReferenceEquals(c, e)) return pal;
            return PaletteName;
        }

        // ---------- 选择 / 收藏 ----------

        private void Select(ColorEntry e)
        {
            _selected = e;
            if (e == null)
            {
                _swatch.Background = System.Windows.Media.Brushes.Transparent;
                _selTitle.Text = L.T("WT.Color.PickOne");
                _selInfo.Text = "";
                _fav.IsEnabled = false;
                return;
            }
            _swatch.Background = new System.Windows.Media.SolidColorBrush(WtUi.ToColor(e));
            _selTitle.Text = e.Code + " " + e.Name;
            _selInfo.Text = e.Hex + " · RGB " + e.R + ", " + e.G + ", " + e.B;
            _fav.IsEnabled = true;
            // A filled star means this palette and code pair is already a favorite.
            _fav.Content = _s.ColorFavorites.Contains(ColorCatalog.FavoriteKey(PaletteOf(e), e)) ? "★" : "☆";
        }

        private void ToggleFavorite()
        {
            if (_selected == null) return;
            string key = ColorCatalog.FavoriteKey(PaletteOf(_selected), _selected);
            // Remove returns false when the key was absent, so this one line toggles the favorite.
            if (!_s.ColorFavorites.Remove(key)) _s.ColorFavorites.Add(key);
            Persist();
            // Fill resets the selection, so the entry is kept here and picked again. Only the
            // detail area is restored; no list row is highlighted.
            var last = _selected;
            Fill();
            // 在收藏视图里取消收藏后该行会消失，此时清空选择
            Select(IsFavorites && !_s.ColorFavorites.Contains(key) ? null : last);
        }

        // ---------- 上色 ----------

        private ColorTarget Target => (_target.SelectedItem is ComboBoxItem ci && ci.Tag is ColorTarget t) ? t : ColorTarget.Auto;

        /// <summary>
        /// Returns null, with a message in the status line, when no document is open or the active
        /// one is a drawing. Callers stop in that case.
        /// </summary>
        private IModelDoc2 Model()
        {
            var app = Sofa.Sw.SwDocs.App;
            var doc = app?.ActiveDoc as IModelDoc2;
            if (doc == null || WtSw.IsDrawing(doc)) { _status.Text = L.T("Sw.NeedModel"); return null; }
            return doc;
        }

        private void Apply()
        {
            if (_selected == null) { _status.Text = L.T("WT.Color.PickOne"); return; }
            var doc = Model();
            if (doc == null) return;
            // The source palette is passed along with the entry. The text that ColorApplier
            // reports becomes the status line.
            ColorApplier.Apply(doc, _selected, PaletteOf(_selected), Target, _s, out var msg);
            _status.Text = msg;
        }

        private void Remove()
        {
            var doc = Model();
            if (doc == null) return;
            // The status shows how many items ColorApplier reports as cleared for the chosen
            // target.
            int n = ColorApplier.Remove(doc, Target, _s);
            _status.Text = L.F("WT.Color.Removed", n);
        }

        /// <summary>
        /// The dialog opens at the current selection's color. The picked color becomes a new entry
        /// named RGB whose code is its hex text. It is shown and can be applied, but it is not
        /// added to any palette or to the list.
        /// </summary>
        private void Custom()
        {
            using (var d = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true })
            {
                if (_selected != null) d.Color = System.Drawing.Color.FromArgb(_selected.R, _selected.G, _selected.B);
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var e = new ColorEntry { R = d.Color.R, G = d.Color.G, B = d.Color.B, Name = "RGB" };
                e.Code = e.Hex;
                Select(e);
            }
        }

        // ---------- 调色板导入 / 删除 ----------

        private void ImportCsv()
        {
            string path = FormDialog.PickOpen(null, L.T("WT.Color.CsvFilter") + "|*.csv;*.txt;*.tsv");
            if (path == null) return;
            var errors = new List<string>();
            // Rows that ParseCsv cannot read are collected in errors. When nothing could be
            // imported, only the first ten are shown.
            var list = ColorCatalog.ParseCsv(File.ReadAllLines(path, Encoding.UTF8), errors);
            if (list.Count == 0)
            {
                Msg.Warn(L.T("WT.Color.ImportEmpty") + (errors.Count > 0 ? "\n" + string.Join("\n", errors.Take(10)) : ""));
                return;
            }
            // The name defaults to the file name without its extension, and a blank or cancelled
            // input stops the import. A name equal to the built-in palette or starting with the
            // star gets " (2)" appended.
            string name = FormDialog.Input(L.T("WT.Color.Import"), L.T("WT.Color.PaletteName"), Path.GetFileNameWithoutExtension(path));
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (name == "RAL Classic" || name.StartsWith("★")) name += " (2)";
            _s.UserPalettes.RemoveAll(p => p.Name == name);          // 同名覆盖
            _s.UserPalettes.Add(new ColorPalette { Name = name, Colors = list });
            Persist();
            // The new palette is selected, which fills the list with its colors.
            FillPalettes(name);
            Msg.Info(L.F("WT.Color.Imported", list.Count, name) + (errors.Count > 0 ? "\n" + L.F("WT.Color.ImportErrors", errors.Count) : ""));
        }

        private void DeletePalette()
        {
            string name = PaletteName;
            var pal = _s.UserPalettes.FirstOrDefault(p => p.Name == name);
            // Only user palettes can be deleted. The built-in and favorites entries are not in
            // UserPalettes, so they get a notice instead.
            if (pal == null) { Msg.Info(L.T("WT.Color.CannotDelete")); return; }
            if (!Msg.Confirm(L.T("Common.ConfirmDelete") + "\n" + name)) return;
            _s.UserPalettes.Remove(pal);
            // 顺手清掉属于这份调色板的收藏，否则收藏夹里会留下“幽灵”项
            _s.ColorFavorites.RemoveAll(k => k.StartsWith(name + "|"));
            Persist();
            // The view goes back to the built-in palette, since the deleted one can no longer be
            // selected.
            FillPalettes("RAL Classic");
        }

        // ---------- 设置页 ----------

        public void ReloadSettings() { _s = _load(); FillPalettes(PaletteName); }
    }
}
