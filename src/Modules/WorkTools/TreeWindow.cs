/*
 * Shows a part/assembly hierarchy as a zoomable, pannable diagram of cards joined by elbow lines,
 * and exports the same picture as PNG or PDF and the node list as an Excel sheet. Each toolbar
 * change, depth choice or expander click edits the nodes' Collapsed flags and then calls Rebuild,
 * which lays the visible nodes out again into a fresh Canvas. Every Canvas shares one
 * ScaleTransform, so the zoom level survives rebuilds, and the wheel, fit and pan handlers only
 * change that scale or the scroll offsets. Exports build a separate non-interactive canvas from
 * the same collapsed state, while the Excel sheet lists every node whatever its state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Path = System.Windows.Shapes.Path;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>
    /// Structure tree: hierarchical view with reorganizable layout
    /// (top-down / left-right), level depth, optional thumbnails and attribute fields,
    /// pan/zoom, expand/collapse, and export to PNG / PDF / Excel.
    /// </summary>
    internal sealed class TreeWindow : SofaWindow
    {
        /// <summary>
        /// Every card is CardWidth wide; its height comes from CardHeight. ThumbSize is the square
        /// thumbnail edge, which also sets the minimum card height when thumbnails are shown.
        /// </summary>
        const double CardWidth = 230, ThumbSize = 52;
        readonly WtSettings _s;
        readonly TreeNodeData _root;
        readonly CheckBox _thumbs;

        readonly ScrollViewer _scroll = new ScrollViewer
        { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly ScaleTransform _scale = new ScaleTransform(1, 1);
        readonly ComboBox _layout = new ComboBox { Width = 150, Margin = new Thickness(0, 0, 8, 0) };
        readonly ComboBox _depth = new ComboBox { Width = 90, Margin = new Thickness(0, 0, 8, 0) };
        readonly TextBlock _zoomText = new TextBlock
        { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0), MinWidth = 40 };
        /// <summary>
        /// Decoded thumbnails keyed by path and configuration; a failed decode is stored as null so
        /// it is not retried on later rebuilds.
        /// </summary>
        readonly Dictionary<string, BitmapSource> _imgCache = new Dictionary<string, BitmapSource>();
        Canvas _canvas;
        /// <summary>
        /// Mouse position where a drag started; null whenever no pan is in progress.
        /// </summary>
        Point? _panStart;
        /// <summary>
        /// Scroll offsets captured at the start of a drag, so each move is applied relative to them
        /// rather than accumulated.
        /// </summary>
        Point _panOffset;

        public TreeWindow(WtSettings settings, TreeNodeData root)
        {
            _s = settings ?? new WtSettings();
            _root = root ?? TreeNodeData.Sample();
            Title = "WorkTools — " + L.T("WT.Tree.Title") + " — " + _root.Name;
            Width = 1200; Height = 800;
            MinWidth = 700; MinHeight = 450;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var toolbar = new WrapPanel { Margin = new Thickness(12, 10, 12, 6) };
            _layout.Items.Add(L.T("WT.Tree.TopDown"));
            _layout.Items.Add(L.T("WT.Tree.LeftRight"));
            // The left-right item is chosen unless the setting is false.
            _layout.SelectedIndex = _s.TreeLeftToRight != false ? 1 : 0;

            // A tree with no children still gets one level entry, so the depth list is never just
            // the "All" item.
            int depth = Math.Max(1, _root.Depth());
            for (int i = 1; i <= depth; i++) _depth.Items.Add(L.F("WT.Tree.Levels", i));
            _depth.Items.Add(L.T("Common.All"));
            _depth.SelectedIndex = _depth.Items.Count - 1;

            _thumbs = new CheckBox { Content = L.T("WT.Tree.Thumbs"), IsChecked = _s.TreeThumbnails,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };

            toolbar.Children.Add(Label(L.T("WT.Tree.Layout"))); toolbar.Children.Add(_layout);
            toolbar.Children.Add(Label(L.T("WT.Tree.Depth"))); toolbar.Children.Add(_depth);
            toolbar.Children.Add(_thumbs);
            toolbar.Children.Add(Tool("−", () => Zoom(1 / 1.2)));
            toolbar.Children.Add(Tool("+", () => Zoom(1.2)));
            toolbar.Children.Add(Tool(L.T("WT.Tree.Fit"), Fit));
            toolbar.Children.Add(_zoomText);
            toolbar.Children.Add(Tool(L.T("WT.Tree.ExpandAll"), () =>
            {
                // Only the flags change here; the depth combo keeps its old selection, and picking
                // a depth again recollapses nodes.
                foreach (var d in _root.SelfAndDescendants()) d.Collapsed = false;
                Rebuild();
            }));
            toolbar.Children.Add(Tool("PNG", ExportPng));
            toolbar.Children.Add(Tool("PDF", ExportPdf));
            toolbar.Children.Add(Tool("Excel", ExportExcel));

            var hint = new TextBlock { Text = L.T("WT.Tree.Hint"), Style = (Style)Theme["Subtitle"],
                Margin = new Thickness(12, 0, 12, 6) };

            var grid = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(hint, Dock.Top);
            grid.Children.Add(toolbar);
            grid.Children.Add(hint);
            _scroll.Background = (Brush)Theme["SurfaceMuted"];
            grid.Children.Add(_scroll);
            Content = grid;

            _layout.SelectionChanged += (s, e) => Rebuild();
            // Depth changes reset every node's Collapsed flag before rebuilding, replacing any
            // expanders the user toggled by hand.
            _depth.SelectionChanged += (s, e) => { ApplyDepth(); Rebuild(); };
            _thumbs.Click += (s, e) => Rebuild();

            _scroll.PreviewMouseWheel += OnWheel;
            _scroll.PreviewMouseLeftButtonDown += OnPanStart;
            _scroll.PreviewMouseMove += OnPanMove;
            _scroll.PreviewMouseLeftButtonUp += (s, e) => { _panStart = null; _scroll.ReleaseMouseCapture(); };

            Rebuild();
            // The viewport has no size until the window is loaded, and Fit returns early before
            // then, so fitting waits for Loaded.
            Loaded += (s, e) => Fit();
        }

        TextBlock Label(string t) => new TextBlock
        { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

        Button Tool(string text, Action a)
        {
            var b = new Button { Content = text, Style = (Style)Theme["ToolButton"], Margin = new Thickness(0, 0, 4, 0), MinWidth = 30 };
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        bool LeftToRight => _layout.SelectedIndex == 1;
        bool ShowThumbs => _thumbs.IsChecked == true;

        void ApplyDepth()
        {
            // The last item ("All") gives int.MaxValue so nothing collapses; otherwise item index
            // i means i + 1 levels.
            int max = _depth.SelectedIndex == _depth.Items.Count - 1 ? int.MaxValue : _depth.SelectedIndex + 1;
            // A node with children collapses once Level + 1 reaches max; with index 1 (max 2), a
            // node at Level 1 collapses while one at Level 0 stays open. Leaves never collapse.
            foreach (var d in _root.SelfAndDescendants())
                d.Collapsed = d.Level + 1 >= max && d.Children.Count > 0;
        }

        void Rebuild()
        {
            // A new canvas is built on every change; reusing _scale keeps the current zoom.
            _canvas = BuildCanvas(interactive: true);
            _canvas.LayoutTransform = _scale;
            _scroll.Content = _canvas;
            _zoomText.Text = (_scale.ScaleX * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        double CardHeight(TreeNodeData n)
        {
            // One row for the title, one per configured property the node actually has, and one
            // for a non-empty configuration.
            int rows = 1 + _s.TreeProperties.Count(p => n.Props.ContainsKey(p))
                       + (string.IsNullOrEmpty(n.Config) ? 0 : 1);
            // Example: title, one property and a configuration give 3 rows, so 20 + 45 + 6 = 71;
            // with thumbnails on the minimum is 52 + 12 = 64, so 71 wins.
            double textH = 20 + rows * 15 + 6;
            return Math.Max(ShowThumbs ? ThumbSize + 12 : 0, textH);
        }

        Canvas BuildCanvas(bool interactive)
        {
            var map = new Dictionary<LayoutNode, TreeNodeData>();
            // Declared null first so the lambda can call itself through the variable while
            // recursing.
            Func<TreeNodeData, LayoutNode> make = null;
            make = w =>
            {
                var ln = new LayoutNode { Width = CardWidth, Height = CardHeight(w), Tag = w };
                map[ln] = w;
                // Children of a collapsed node get no layout nodes, so they take no space and draw
                // no lines or cards.
                if (!w.Collapsed)
                    foreach (var c in w.Children) ln.Children.Add(make(c));
                return ln;
            };
            var root = make(_root);
            // TreeLayout.Arrange positions the layout nodes and returns the overall canvas size;
            // the spacing passed depends on orientation.
            var (cw, ch) = TreeLayout.Arrange(root, LeftToRight, 18, LeftToRight ? 60 : 46, 20);

            var canvas = new Canvas { Width = cw, Height = ch, Background = (Brush)Theme["SurfaceMuted"] };
            var line = (Brush)Theme["BorderStrong"];
            // Connectors are added before any card, so cards later in the Canvas child order paint
            // over the line ends.
            foreach (var ln in root.SelfAndDescendants())
                foreach (var ch2 in ln.Children)
                {
                    var p = new Path { Stroke = line, StrokeThickness = 1.2 };
                    var pg = new PathGeometry();
                    var fig = new PathFigure();
                    if (LeftToRight)
                    {
                        // Left-right: the line leaves the middle of the parent's right edge and
                        // turns at the horizontal midpoint; with the parent's edge at x = 230 and
                        // the child at x = 290 the vertical run sits at x = 260.
                        var a = new Point(ln.X + ln.Width, ln.Y + ln.Height / 2);
                        var b = new Point(ch2.X, ch2.Y + ch2.Height / 2);
                        double mid = (a.X + b.X) / 2;
                        fig.StartPoint = a;
                        fig.Segments.Add(new PolyLineSegment(new[]
                        { new Point(mid, a.Y), new Point(mid, b.Y), b }, true));
                    }
                    else
                    {
                        // Top-down: the same elbow turned on its side, from the bottom-centre of
                        // the parent to the top-centre of the child, turning at the vertical
                        // midpoint.
                        var a = new Point(ln.X + ln.Width / 2, ln.Y + ln.Height);
                        var b = new Point(ch2.X + ch2.Width / 2, ch2.Y);
                        double mid = (a.Y + b.Y) / 2;
                        fig.StartPoint = a;
                        fig.Segments.Add(new PolyLineSegment(new[]
                        { new Point(a.X, mid), new Point(b.X, mid), b }, true));
                    }
                    pg.Figures.Add(fig);
                    p.Data = pg;
                    canvas.Children.Add(p);
                }

            foreach (var ln in root.SelfAndDescendants())
            {
                var card = Card(map[ln], ln.Width, ln.Height, interactive);
                Canvas.SetLeft(card, ln.X);
                Canvas.SetTop(card, ln.Y);
                canvas.Children.Add(card);
            }
            return canvas;
        }

        FrameworkElement Card(TreeNodeData d, double w, double h, bool interactive)
        {
            // Assemblies get the primary colour and a thicker border. The path tooltip is left off
            // export renders.
            var card = new Border
            {
                Width = w, Height = h,
                CornerRadius = new CornerRadius(6),
                Background = (Brush)Theme["Surface"],
                BorderBrush = d.IsAssembly ? (Brush)Theme["Primary"] : (Brush)Theme["Border"],
                BorderThickness = new Thickness(d.IsAssembly ? 1.6 : 1),
                Padding = new Thickness(6),
                ToolTip = interactive ? d.Path : null
            };

            var row = new DockPanel();

            if (ShowThumbs)
            {
                var bmp = ThumbOf(d);
                var thumb = new Border
                {
                    Width = ThumbSize, Height = ThumbSize, Margin = new Thickness(0, 0, 6, 0),
                    Background = Brushes.White, BorderBrush = (Brush)Theme["Border"], BorderThickness = new Thickness(.5),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // Without a decodable thumbnail the square shows a short type label instead, so
                // the text column keeps the same offset.
                if (bmp != null)
                    thumb.Child = new Image { Source = bmp, Stretch = Stretch.Uniform };
                else
                    thumb.Child = new TextBlock
                    {
                        Text = d.IsAssembly ? "ASM" : "PRT", Foreground = (Brush)Theme["TextSubtle"],
                        FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    };
                DockPanel.SetDock(thumb, Dock.Left);
                row.Children.Add(thumb);
            }

            var lines = new StackPanel();

            // Title row: expander (if any) + level no + name + quantity badge.
            var title = new DockPanel();
            // The root node has no parent and therefore no quantity badge.
            if (d.Parent != null)
            {
                // The badge shows the quantity in the direct parent; its tooltip shows TotalQty
                // formatted with up to three decimals in the UI culture.
                var qb = new Border
                {
                    Background = (Brush)Theme["PrimarySoft"],
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = "×" + d.QtyInParent.ToString(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = (Brush)Theme["Primary"]
                    }
                };
                qb.ToolTip = L.F("WT.Tree.TotalQty", d.TotalQty.ToString("0.###", L.Culture));
                // Badge and expander are docked first so the name, added last, fills the remaining
                // width and is the part trimmed with an ellipsis.
                DockPanel.SetDock(qb, Dock.Right);
                title.Children.Add(qb);
            }
            // Expanders appear only on screen; exported images show collapsed nodes through the
            // hidden-children line instead.
            if (d.Children.Count > 0 && interactive)
            {
                var exp = new TextBlock
                {
                    Text = d.Collapsed ? "⊞" : "⊟", FontSize = 13, Margin = new Thickness(0, -1, 4, 0),
                    Cursor = Cursors.Hand, Foreground = (Brush)Theme["Primary"],
                    ToolTip = L.T("WT.Tree.Toggle")
                };
                // Marking the event handled keeps the card's own mouse-down handler from treating
                // an expander click as a card click.
                exp.MouseLeftButtonDown += (s, e) => { d.Collapsed = !d.Collapsed; e.Handled = true; Rebuild(); };
                DockPanel.SetDock(exp, Dock.Left);
                title.Children.Add(exp);
            }
            title.Children.Add(new TextBlock
            {
                Text = (string.IsNullOrEmpty(d.LevelNo) ? "" : d.LevelNo + "  ") + d.Name,
                FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis
            });
            lines.Children.Add(title);

            if (!string.IsNullOrEmpty(d.Config)) lines.Children.Add(Line(d.Config, true));
            foreach (var p in _s.TreeProperties)
                if (d.Props.TryGetValue(p, out var v))
                    lines.Children.Add(Line(p + ": " + v, false));
            // Tells the user how many direct children are hidden under a collapsed node.
            if (d.Collapsed && d.Children.Count > 0)
                lines.Children.Add(Line(L.F("WT.Tree.Hidden", d.Children.Count), true));

            row.Children.Add(lines);
            card.Child = row;

            if (interactive)
            {
                card.MouseLeftButtonDown += (s, e) =>
                {
                    // A double-click opens the model only when its path exists on disk; other
                    // clicks fall through untouched.
                    if (e.ClickCount == 2 && File.Exists(d.Path))
                    {
                        e.Handled = true;
                        Msg.Guard(() => WtSw.OpenVisible(d.Path, d.Config));
                    }
                };
            }
            return card;
        }

        TextBlock Line(string text, bool muted) => new TextBlock
        {
            Text = text, FontSize = 11, Foreground = (Brush)Theme[muted ? "TextMuted" : "Text"],
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        BitmapSource ThumbOf(TreeNodeData d)
        {
            // Missing or empty thumbnail data returns null without touching the cache.
            if (d.Thumb == null || d.Thumb.Length == 0) return null;
            string key = d.Path + "|" + d.Config;
            if (_imgCache.TryGetValue(key, out var cached)) return cached;
            try
            {
                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(d.Thumb))
                {
                    bmp.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the stream can be disposed
                    // right after; Freeze then makes the bitmap immutable and shareable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze();
                cached = bmp;
            }
            catch { cached = null; }
            _imgCache[key] = cached;
            return cached;
        }

        // ----- view -----

        void Zoom(double factor)
        {
            // Zoom is clamped to 10 %–400 %; the label is refreshed here because Rebuild is not
            // called for zoom changes.
            double s = Math.Max(0.1, Math.Min(4, _scale.ScaleX * factor));
            _scale.ScaleX = _scale.ScaleY = s;
            _zoomText.Text = (s * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        void Fit()
        {
            // Returns early before layout, when the viewport width is still 0.
            if (_canvas == null || _scroll.ViewportWidth <= 0) return;
            // Example: viewport 1000×600 and canvas 2000×800 give min(0.5, 0.75) = 0.5, then 0.49
            // after the 2 % margin, shown as "49%". Fitting never enlarges past 150 %.
            double s = Math.Min(_scroll.ViewportWidth / _canvas.Width, _scroll.ViewportHeight / _canvas.Height);
            s = Math.Max(0.1, Math.Min(1.5, s * 0.98));
            _scale.ScaleX = _scale.ScaleY = s;
            _zoomText.Text = (s * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // With Shift held the event is left unhandled, so the ScrollViewer's own wheel
            // handling applies instead of zooming.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            e.Handled = true;
            var pos = e.GetPosition(_scroll);
            double old = _scale.ScaleX;
            // The ratio is read back from the scale after Zoom, so a clamped zoom uses the real
            // change rather than 1.15.
            Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15);
            double ratio = _scale.ScaleX / old;
            // The extent must reflect the new scale before scrolling, or the new offsets would be
            // clamped to the old size.
            _scroll.UpdateLayout();
            // Keeps the content point under the cursor fixed: offset 100, cursor 200 and ratio
            // 1.15 give (300 × 1.15) − 200 = 145.
            _scroll.ScrollToHorizontalOffset((_scroll.HorizontalOffset + pos.X) * ratio - pos.X);
            _scroll.ScrollToVerticalOffset((_scroll.VerticalOffset + pos.Y) * ratio - pos.Y);
        }

        void OnPanStart(object sender, MouseButtonEventArgs e)
        {
            // Panning starts only on empty background or connector lines, so clicks on cards and
            // expanders still reach their own handlers.
            if (e.OriginalSource is Canvas || e.OriginalSource is ScrollViewer || e.OriginalSource is Path)
            {
                _panStart = e.GetPosition(_scroll);
                _panOffset = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
                // Capturing the mouse keeps move events coming while the cursor leaves the
                // viewport; the button-up handler releases it.
                _scroll.CaptureMouse();
            }
        }

        void OnPanMove(object sender, MouseEventArgs e)
        {
            if (_panStart == null || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(_scroll);
            // Dragging right lowers the offset, so the content follows the cursor.
            _scroll.ScrollToHorizontalOffset(_panOffset.X - (pos.X - _panStart.Value.X));
            _scroll.ScrollToVerticalOffset(_panOffset.Y - (pos.Y - _panStart.Value.Y));
        }

        // ----- export -----

        /// <summary>Renders the whole tree (with selected levels, no scroll limits) to PNG bytes.</summary>
        byte[] RenderPng(double scale, out int pxW, out int pxH)
        {
            // The export canvas is not in the visual tree, so it is measured and arranged by hand;
            // without this it would render empty.
            var c = BuildCanvas(interactive: false);
            c.Measure(new Size(c.Width, c.Height));
            c.Arrange(new Rect(0, 0, c.Width, c.Height));
            c.UpdateLayout();

            // The longer side is capped near 12000 pixels: a 3000×1000 canvas keeps scale 2
            // (6000×2000 px), while an 8000-wide one drops to 1.5.
            scale = Math.Min(scale, 12000 / Math.Max(c.Width, c.Height));
            pxW = Math.Max(1, (int)Math.Ceiling(c.Width * scale));
            pxH = Math.Max(1, (int)Math.Ceiling(c.Height * scale));
            // Raising the DPI with the scale makes RenderTargetBitmap draw the canvas enlarged to
            // fill the larger pixel size.
            var rtb = new RenderTargetBitmap(pxW, pxH, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            rtb.Render(c);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        string SafeName => TokenTemplate.SafeFileName(_root.Name);

        void ExportPng()
        {
            // A null path ends the export without writing anything.
            string path = FormDialog.PickSave(SafeName + "-tree.png", "PNG|*.png");
            if (path == null) return;
            // Rendered at twice the canvas size for sharper output.
            File.WriteAllBytes(path, RenderPng(2, out _, out _));
            OfferOpen(path);
        }

        void ExportPdf()
        {
            string path = FormDialog.PickSave(SafeName + "-tree.pdf", "PDF|*.pdf");
            if (path == null) return;
            int pw, ph;
            var png = RenderPng(2, out pw, out ph);

            // Halving undoes the ×2 render to get canvas units at 96 per inch, and × 0.75 turns
            // them into 72-per-inch points: 6000 px become 2250 pt.
            double ptW = pw / 2.0 * 0.75, ptH = ph / 2.0 * 0.75;
            // Shrinks the image so its longer side stays within 14000 points; smaller images keep
            // their size.
            double fit = Math.Min(1.0, 14000.0 / Math.Max(ptW, ptH));
            ptW *= fit; ptH *= fit;

            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                doc.Info.Title = _root.Name;
                doc.Info.Creator = "SW+ WorkTools";
                var page = doc.AddPage();
                // The page adds 20 pt on left and right and 40 pt above (room for the title line
                // at y = 24) plus 20 pt below.
                page.Width = PdfSharp.Drawing.XUnit.FromPoint(ptW + 40);
                page.Height = PdfSharp.Drawing.XUnit.FromPoint(ptH + 60);
                using (var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
                using (var ms = new MemoryStream(png))
                {
                    var img = PdfSharp.Drawing.XImage.FromStream(ms);
                    g.DrawString(_root.Name + "  ·  " + DateTime.Now.ToString("g", L.Culture),
                        new PdfSharp.Drawing.XFont("Arial", 10), PdfSharp.Drawing.XBrushes.Gray,
                        new PdfSharp.Drawing.XPoint(20, 24));
                    g.DrawImage(img, 20, 40, ptW, ptH);
                }
                doc.Save(path);
            }
            OfferOpen(path);
        }

        void ExportExcel()
        {
            string path = FormDialog.PickSave(SafeName + "-tree.xlsx", L.T("Common.ExcelFilter") + "|*.xlsx");
            if (path == null) return;

            var book = new XlsxWriter();
            var sh = book.AddSheet(L.T("WT.Tree.Title"));
            var headers = new List<string> { L.T("WT.Tree.LevelNo") };
            // The image column appears only when thumbnails are switched on and at least one node
            // has thumbnail data.
            bool withImg = ShowThumbs && _root.SelfAndDescendants().Any(n => n.Thumb != null);
            if (withImg) headers.Add(L.T("WT.Tree.Image"));
            headers.AddRange(new[] { L.T("Common.Name"), L.T("WT.Tree.Qty"), L.T("WT.Tree.Total"),
                                     L.T("WT.Tree.Config"), L.T("Common.Type") });
            headers.AddRange(_s.TreeProperties);
            headers.Add(L.T("Common.Path"));
            sh.Header(headers.ToArray());
            sh.FreezeHeader = true;
            sh.AutoFilter = true;

            // r starts at 1 and rises with each appended row, so it tracks the data row just
            // written; column 1 is the cell left empty for the picture.
            int r = 1;
            // Unlike the diagram, the sheet lists every node, collapsed or not.
            foreach (var d in _root.SelfAndDescendants())
            {
                var cells = new List<object> { d.LevelNo };
                if (withImg) cells.Add("");
                // Names are indented three spaces per Level so the hierarchy stays readable in a
                // flat column.
                cells.Add(new string(' ', d.Level * 3) + d.Name);
                // The root has no parent, so both quantity cells are blank; the object cast lets
                // both branches share one type.
                cells.Add(d.Parent == null ? "" : (object)d.QtyInParent);
                cells.Add(d.Parent == null ? "" : (object)d.TotalQty);
                cells.Add(d.Config);
                cells.Add(d.IsAssembly ? L.T("WT.Type.Assembly") : L.T("WT.Type.Part"));
                foreach (var p in _s.TreeProperties)
                    cells.Add(d.Props.TryGetValue(p, out var v) ? v : "");
                cells.Add(d.Path);
                sh.AppendRow(cells);
                if (withImg && d.Thumb != null)
                {
                    sh.Image(r, 1, d.Thumb, 40, 40);
                    sh.RowHeight(r, 32);
                }
                r++;
            }
            sh.AutoFit(60);
            // Narrows the picture column after AutoFit.
            if (withImg) sh.ColumnWidth(1, 7);
            book.Save(path);
            OfferOpen(path);
        }

        static void OfferOpen(string f)
        { if (Msg.Confirm(L.F("WT.Tree.Saved", f))) Process.Start(f); }
    }
}
