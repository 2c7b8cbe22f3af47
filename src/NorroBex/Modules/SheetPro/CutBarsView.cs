/*
 * Draws a cut plan as a WPF element, one horizontal row per bar of the assigned CutGroupResult.
 * Each row holds a label, the stock drawn to a scale shared by all bars, the left trim, the pieces
 * in cut order with kerf slivers between them, and the utilization text. Setting Group invalidates
 * both measure and render. Options is a plain field that is read only during rendering, so
 * changing it alone does not trigger a redraw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    // Vizuální návrh střihu - každá tyč jako pruh s kusy v pořadí řezu a odpadem.
    internal sealed class CutBarsView : System.Windows.FrameworkElement
    {
        private CutGroupResult _group;
        private const double RowH = 30;
        private const double LabelW = 110;
        private const double Pad = 8;
        /// <summary>
        /// A null value means zero kerf and zero trim in OnRender.
        /// </summary>
        public CutOptions Options;

        public CutGroupResult Group
        {
            get { return _group; }
            set { _group = value; InvalidateMeasure(); InvalidateVisual(); }
        }

        protected override Size MeasureOverride(Size available)
        {
            // Each bar takes 30 px, plus padding at the top and bottom. For example, 5 bars give
            // 5*30+16 = 166 px, and an empty group gives 16 px, which the Max call below raises to
            // 60.
            double h = ((_group != null ? _group.Bars.Count : 0) * RowH) + 2 * Pad;
            // Under an unconstrained width, such as inside a horizontal scroller, a fixed 600 px
            // is requested.
            return new Size(double.IsInfinity(available.Width) ? 600 : available.Width, System.Math.Max(60, h));
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_group == null || _group.Bars.Count == 0)
                return;
            // The early return above guarantees at least one bar, which Max needs.
            double maxLen = _group.Bars.Max(b => b.Stock.Length);
            // Horizontal space left after the label column, the padding and 70 px reserved for the
            // percentage text, never less than 50 px, is spread over the longest stock. For
            // example, a width of 800 gives 604 px; with a 6000-long stock that is about 0.1 px
            // per unit.
            double scale = System.Math.Max(50, ActualWidth - LabelW - 2 * Pad - 70) / maxLen;
            var border = new Pen(Brushes.DimGray, 0.6);
            Brush kerfFill = Brushes.Black;
            Brush remFill = SpUi.Freeze(new SolidColorBrush(Color.FromRgb(187, 247, 208)));
            Brush trimFill = SpUi.Freeze(new SolidColorBrush(Color.FromRgb(226, 232, 240)));
            double kerf = Options != null ? Options.Kerf : 0;
            double trim = Options != null ? Options.Trim : 0;
            // Colors are keyed by piece length, so pieces of equal length share one color across
            // every bar. Once the palette runs out, colors repeat in a cycle.
            var colors = new Dictionary<double, Brush>();
            double y = Pad;
            int n = 0;
            foreach (CutBar bar in _group.Bars)
            {
                n++;
                // popisek
                dc.DrawText(SpUi.Text(this, n + ".  " + bar.Stock, 11, Brushes.Black), new Point(Pad, y + 7));
                double x0 = Pad + LabelW;
                double barW = bar.Stock.Length * scale;
                // The whole stock is filled first. Pieces are drawn over it, so the uncovered tail
                // shows green when the bar has a usable remnant and gray otherwise.
                dc.DrawRectangle(bar.UsableRemnant > 0 ? remFill : trimFill, border, new Rect(x0, y + 4, barW, 20));
                // odřez zleva
                double cx = x0 + (trim * scale);
                if (trim > 0)
                    dc.DrawRectangle(Brushes.Gray, null, new Rect(x0, y + 4, trim * scale, 20));
                foreach (CutItem it in bar.Items)
                {
                    Brush fill;
                    if (!colors.TryGetValue(it.Length, out fill))
                    {
                        fill = SpUi.Palette[colors.Count % SpUi.Palette.Length];
                        colors[it.Length] = fill;
                    }
                    // A minimum width of 0.5 px keeps tiny pieces visible, while the cursor below
                    // still advances by the true scaled length.
                    Rect r = new Rect(cx, y + 4, System.Math.Max(0.5, it.Length * scale), 20);
                    dc.DrawRectangle(fill, border, r);
                    FormattedText ft = SpUi.Text(this, SpNum.Format(it.Length, 1), 10, Brushes.Black);
                    // The length label is drawn only when it fits with a 4 px margin.
                    if (ft.Width + 4 < r.Width)
                        dc.DrawText(ft, new Point(r.X + (r.Width - ft.Width) / 2,
                            r.Y + (r.Height - ft.Height) / 2));
                    cx += it.Length * scale;
                    // A kerf sliver follows every piece, including the last one on the bar.
                    if (kerf > 0)
                    {
                        dc.DrawRectangle(kerfFill, null, new Rect(cx, y + 4, System.Math.Max(0.6, kerf * scale), 20));
                        cx += kerf * scale;
                    }
                }
                FormattedText u = SpUi.Text(this, SpNum.Format(bar.Utilization * 100, 1) + "%", 10, Brushes.DimGray);
                dc.DrawText(u, new Point(x0 + barW + 6, y + 8));
                y += RowH;
            }
        }
    }
}
