/*
 * Draws a scaled preview of one packed sheet and writes the Excel report for a bar cutting plan.
 * NestPreview repaints whenever Entry is set. It fits the sheet into the control, draws each
 * placement as a tinted rectangle and overlays the part's drawing, taken from a per-part cache of
 * tessellated outlines. CutPlanReport writes a workbook with plan, pieces, stock and summary
 * sheets, using Cuts to describe what is cut from one bar.
 */
using NorroBex.Modules.SheetPro.Engine;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NorroBex.Modules.SheetPro
{
    internal sealed class NestPreview : FrameworkElement
    {
        private NestSheetEntry _entry;
        /// <summary>
        /// Setting the entry, null included, schedules a repaint; with a null entry OnRender paints
        /// only the white background.
        /// </summary>
        public NestSheetEntry Entry { get => _entry; set { _entry = value; InvalidateVisual(); } }

        /// <summary>
        /// When offered infinite space, as inside a ScrollViewer, the control asks for 400 by 300;
        /// otherwise it takes all the space offered.
        /// </summary>
        protected override Size MeasureOverride(Size available)
            => new Size(double.IsInfinity(available.Width) ? 400 : available.Width,
                        double.IsInfinity(available.Height) ? 300 : available.Height);

        /// <summary>
        /// Tessellated outlines per part, filled on first use and reused on every later render, so
        /// a part placed many times is tessellated once.
        /// </summary>
        private readonly Dictionary<NestPart, List<List<DxfVertex>>> _cache
            = new Dictionary<NestPart, List<List<DxfVertex>>>();

        private List<List<DxfVertex>> Shapes(NestPart p)
        {
            if (_cache.TryGetValue(p, out var cached)) return cached;

            // Text entities are skipped and every other entity becomes a vertex list via
            // DxfGeom.Tessellate; lists with fewer than two vertices cannot form a line and are
            // dropped.
            var list = p.Drawing.Entities
                .Where(e => e.Kind != DxfKind.Text)
                .Select(e => DxfGeom.Tessellate(e, 10.0))
                .Where(v => v.Count > 1)
                .ToList();

            // Parts whose outlines total more than 20000 vertices are cached as an empty list, so
            // only their placement rectangle and label are drawn.
            if (list.Sum(l => l.Count) > 20000) list = new List<List<DxfVertex>>();

            _cache[p] = list;
            return list;
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var e = _entry; if (e == null) return;
            var sheet = e.Sheet.Sheet;
            double pad = 16;
            // Uniform scale fitting the sheet inside a 16-pixel margin: an 800 by 600 control and
            // a 3000 by 1500 sheet give min(768/3000, 568/1500) = 0.256.
            double scale = System.Math.Min((ActualWidth - 2 * pad) / sheet.Width,
                                           (ActualHeight - 2 * pad) / sheet.Height);
            // A control smaller than the padding gives a negative scale and a zero-sized sheet an
            // infinite one; either way nothing is drawn after the background.
            if (scale <= 0 || double.IsInfinity(scale))
                return;
            // Sheet coordinates have y pointing up, so P flips them, with oy the screen y of the
            // sheet's bottom edge; with the numbers above oy = 16 + 1500 × 0.256 = 400, and sheet
            // point (0,0) maps to (16,400).
            double ox = pad, oy = pad + sheet.Height * scale;
            Point P(double x, double y) => new Point(ox + x * scale, oy - y * scale);

            dc.DrawRectangle(SpUi.Freeze(new SolidColorBrush(Color.FromRgb(241, 245, 249))),
                new Pen(Brushes.DimGray, 1), new Rect(P(0, sheet.Height), P(sheet.Width, 0)));

            var edge = new Pen(SpUi.Freeze(new SolidColorBrush(Color.FromRgb(30, 58, 138))), 1);
            var slot = new Pen(SpUi.Freeze(new SolidColorBrush(Color.FromRgb(148, 163, 184))), 0.6) { DashStyle = DashStyles.Dash };
            int ci = 0;
            foreach (var pl in e.Sheet.Placements)
            {
                var np = pl.Item.Tag as NestPart;
                // Colours cycle through the palette by placement order; the brush is cloned so
                // setting its opacity leaves the shared palette entry unchanged.
                var brush = SpUi.Palette[ci++ % SpUi.Palette.Length].Clone();
                brush.Opacity = 0.35;
                dc.DrawRectangle(brush, slot, new Rect(P(pl.X, pl.Y + pl.Height), P(pl.X + pl.Width, pl.Y)));
                // Placements whose tag is not a NestPart keep only their dashed slot rectangle.
                if (np == null) continue;

                var geo = new StreamGeometry();
                using (var c = geo.Open())
                {
                    // Each vertex list becomes its own open, unfilled figure.
                    foreach (var list in Shapes(np))
                    {
                        bool first = true;
                        foreach (var v in list)
                        {
                            double wx, wy;
                            // Unrotated vertices shift so the bounds minimum lands on the
                            // placement origin. Rotated ones turn a quarter turn counterclockwise,
                            // (x, y) to (-y, x), shifted so the MaxY edge lands at pl.X: vertex
                            // (MinX, MinY) of a part 200 tall ends at (pl.X + 200, pl.Y).
                            if (!pl.Rotated) { wx = v.X - np.Bounds.MinX + pl.X; wy = v.Y - np.Bounds.MinY + pl.Y; }
                            else { wx = -(v.Y - np.Bounds.MaxY) + pl.X; wy = v.X - np.Bounds.MinX + pl.Y; }
                            if (first) { c.BeginFigure(P(wx, wy), false, false); first = false; }
                            else c.LineTo(P(wx, wy), true, false);
                        }
                    }
                }
                // Freezing makes the geometry read-only before it is handed to the drawing
                // context.
                geo.Freeze();
                dc.DrawGeometry(null, edge, geo);

                var ft = SpUi.Text(this, np.Name, 10.0, Brushes.Black, false);
                var center = P(pl.X + pl.Width / 2, pl.Y + pl.Height / 2);
                // The name is drawn centred only when it fits inside the placement's on-screen
                // rectangle in both directions.
                if (ft.Width < pl.Width * scale && ft.Height < pl.Height * scale)
                    dc.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2));
            }
            var title = SpUi.Text(this, e.ToString() + "  ·  " + e.Sheet.Placements.Count + " " + Sofa.Core.Localization.L.T("SP.Col.PieceCount"), 11, Brushes.DimGray, false);
            // The caption sits in the top padding strip, above the sheet.
            dc.DrawText(title, new Point(pad, 0));
        }
    }

    internal static class CutPlanReport
    {
        /// <summary>
        /// Groups the bar's pieces by length and label in order of first appearance; the count
        /// prefix appears only for repeated pieces, so three equal pieces labelled A and one
        /// unlabelled piece read roughly as 3 x 500 (A) + 250.
        /// </summary>
        public static string Cuts(CutBar b) => string.Join(" + ",
            b.Items.GroupBy(i => new { L = i.Length, P = i.Piece?.Label ?? "" })
                   .Select(g => (g.Count() > 1 ? g.Count() + " x " : "") + SpNum.Format(g.Key.L, 1, ".") +
                                (string.IsNullOrEmpty(g.Key.P) ? "" : " (" + g.Key.P + ")")));

        /// <summary>
        /// Writes the workbook to path with four sheets: one row per bar, one per piece, stock
        /// usage, and a summary with totals and cut settings.
        /// </summary>
        public static void Write(CutPlan plan, string path, string title)
        {
            var x = new Sofa.Core.Excel.XlsxWriter();
            var s = x.AddSheet(Sofa.Core.Localization.L.T("SP.Opt.PlanSheet"));
            s.Header(Sofa.Core.Localization.L.T("SP.Col.Profile"), Sofa.Core.Localization.L.T("SP.Col.Bar"), Sofa.Core.Localization.L.T("SP.Col.Stock"), Sofa.Core.Localization.L.T("SP.Col.StockLength"), Sofa.Core.Localization.L.T("SP.Col.Cuts"), Sofa.Core.Localization.L.T("SP.Col.PieceCount"),
                Sofa.Core.Localization.L.T("SP.Col.Used"), Sofa.Core.Localization.L.T("SP.Col.Remnant"), Sofa.Core.Localization.L.T("SP.Col.UsableRemnant"), Sofa.Core.Localization.L.T("SP.Col.Waste"), Sofa.Core.Localization.L.T("SP.Col.Utilization"));
            foreach (var gr in plan.Groups)
            {
                // Bar numbers restart at 1 for each group; the pieces sheet counts the same way,
                // so its bar column points at the matching plan row.
                int no = 0;
                foreach (var b in gr.Bars)
                    s.AppendRow(new object[] { gr.Group, ++no, b.Stock.ToString(), b.Stock.Length, Cuts(b), b.Items.Count,
                        R(b.PiecesLength), R(b.Remnant), R(b.UsableRemnant), R(b.Waste), R(b.Utilization * 100) });
            }
            s.AutoFit(90);
            var p = x.AddSheet(Sofa.Core.Localization.L.T("SP.Opt.PiecesSheet"));
            p.Header(Sofa.Core.Localization.L.T("SP.Col.Profile"), Sofa.Core.Localization.L.T("SP.Col.Label"), Sofa.Core.Localization.L.T("SP.Col.Length"), Sofa.Core.Localization.L.T("SP.Col.Info"), Sofa.Core.Localization.L.T("SP.Col.Bar"), Sofa.Core.Localization.L.T("SP.Col.Stock"));
            foreach (var gr in plan.Groups)
            {
                int no = 0;
                foreach (var b in gr.Bars)
                {
                    no++;
                    foreach (var it in b.Items)
                        p.AppendRow(new object[] { gr.Group, it.Piece?.Label, it.Length, it.Piece?.Info, no, b.Stock.ToString() });
                }
                // Pieces that fit no bar are listed after the group's bars, with the unplaced
                // label in the bar column.
                foreach (var it in gr.Unplaced)
                    p.AppendRow(new object[] { gr.Group, it.Piece?.Label, it.Length, it.Piece?.Info, Sofa.Core.Localization.L.T("SP.Opt.Unplaced"), "" });
            }
            p.AutoFit(60);
            var st = x.AddSheet(Sofa.Core.Localization.L.T("SP.Opt.StockSheet"));
            st.Header(Sofa.Core.Localization.L.T("SP.Col.Profile"), Sofa.Core.Localization.L.T("SP.Col.Stock"), Sofa.Core.Localization.L.T("SP.Col.StockLength"), Sofa.Core.Localization.L.T("SP.Col.Count"), Sofa.Core.Localization.L.T("SP.Col.TotalLength"), Sofa.Core.Localization.L.T("SP.Col.Cost"));
            foreach (var gr in plan.Groups)
                foreach (var g2 in gr.Bars.GroupBy(b => b.Stock).OrderByDescending(k => k.Key.Length))
                    st.AppendRow(new object[] { gr.Group, g2.Key.ToString(), g2.Key.Length, g2.Count(), g2.Sum(b => b.Stock.Length), R(g2.Sum(b => b.Stock.Cost)) });
            st.AutoFit(60);
            var sm = x.AddSheet(Sofa.Core.Localization.L.T("SP.Summary"));
            sm.Header(Sofa.Core.Localization.L.T("SP.Col.Profile"), Sofa.Core.Localization.L.T("SP.Col.Bars"), Sofa.Core.Localization.L.T("SP.Col.StockLengthTotal"), Sofa.Core.Localization.L.T("SP.Col.PiecesLength"), Sofa.Core.Localization.L.T("SP.Col.UsableRemnant"), Sofa.Core.Localization.L.T("SP.Col.Waste"), Sofa.Core.Localization.L.T("SP.Col.WastePct"), Sofa.Core.Localization.L.T("SP.Col.Cost"), Sofa.Core.Localization.L.T("SP.Opt.Unplaced"), Sofa.Core.Localization.L.T("SP.Col.Strategy"));
            foreach (var gr in plan.Groups)
                sm.AppendRow(new object[] { gr.Group, gr.Bars.Count, R(gr.StockLength), R(gr.PiecesLength), R(gr.UsableRemnant), R(gr.Waste), R(gr.WastePercent), R(gr.Cost), gr.Unplaced.Count, gr.Strategy });
            // The totals row uses the plan's own aggregates rather than summing the group rows
            // above.
            sm.AppendRow(new object[] { Sofa.Core.Localization.L.T("SP.Total"), plan.BarCount, R(plan.StockLength), R(plan.PiecesLength), R(plan.UsableRemnant), R(plan.Waste), R(plan.WastePercent), R(plan.Cost), plan.UnplacedCount, "" });
            sm.AppendRow(new object[0]);
            // Without stored options the settings rows show the values of a new CutOptions.
            var op = plan.Options ?? new CutOptions();
            sm.AppendRow(new object[] { Sofa.Core.Localization.L.T("SP.Opt.Kerf"), op.Kerf });
            sm.AppendRow(new object[] { Sofa.Core.Localization.L.T("SP.Opt.Trim"), op.Trim });
            sm.AppendRow(new object[] { Sofa.Core.Localization.L.T("SP.Opt.MinRemnant"), op.MinRemnant });
            sm.AppendRow(new object[] { title, System.DateTime.Now });
            sm.AutoFit(60);
            x.Save(path);
        }

        /// <summary>
        /// Rounds report values to two decimals.
        /// </summary>
        private static double R(double v) => System.Math.Round(v, 2);
    }
}
