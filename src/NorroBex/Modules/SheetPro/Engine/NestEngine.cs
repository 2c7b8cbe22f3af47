/*
 * Packs flat parts read from DXF onto stock sheets as rectangles and builds a drawing for each
 * filled sheet. Load turns a DXF into a NestPart sized by its non-text bounding box. Run groups
 * parts by material and thickness, expands quantities into one PackItem per piece and calls Pack
 * with the sheets the caller supplies for that group. Pack repeatedly trial-fills every sheet type
 * that still has stock, keeps the best-utilised result and removes its items, until nothing is
 * left or nothing fits. BuildSheet then draws each part at its PackPlacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>Stok levha: boyut ve eldeki adet (0 = sınırsız).</summary>
    internal sealed class PackSheet
    {
        public string Name = "";
        public double Width, Height;
        /// <summary>
        /// 0 or less means no limit; Pack counts positive values down as sheets are used.
        /// </summary>
        public int Available;
        public override string ToString() => string.IsNullOrEmpty(Name) ? SpNum.Format(Width, 2) + "x" + SpNum.Format(Height, 2) : Name;
    }

    internal sealed class PackOptions
    {
        /// <summary>Parçalar arası boşluk ve levha kenar payı (mm).</summary>
        public double Spacing, Margin;
        public bool AllowRotate = true;
    }

    /// <summary>Yerleştirilecek tek dikdörtgen; Tag kaynağı (NestPart) taşır.</summary>
    internal sealed class PackItem
    {
        public string Id = "";
        public object Tag;
        public double Width, Height;
    }

    /// <summary>Levhadaki yer; Width/Height levha üzerindeki izdir (döndürülmüşse yer değiştirmiş).</summary>
    internal sealed class PackPlacement
    {
        public PackItem Item;
        /// <summary>
        /// Width and Height exclude the spacing added during packing.
        /// </summary>
        public double X, Y, Width, Height;
        public bool Rotated;
    }

    internal sealed class PackedSheet
    {
        public PackSheet Sheet;
        public readonly List<PackPlacement> Placements = new List<PackPlacement>();
        /// <summary>
        /// Areas are footprints only, so spacing and margin count as waste in Utilization; a
        /// zero-area sheet reports 0.
        /// </summary>
        public double UsedArea => Placements.Sum(p => p.Width * p.Height);
        public double Utilization => Sheet.Width * Sheet.Height > 0 ? UsedArea / (Sheet.Width * Sheet.Height) : 0;
    }

    internal sealed class PackResult
    {
        public readonly List<PackedSheet> Sheets = new List<PackedSheet>();
        /// <summary>Yerleşmeyen her adet; Reason "NoFit" (hiçbir levhaya sığmaz) veya "NoStock" (levha kalmadı).</summary>
        public readonly List<(PackItem Item, string Reason)> Unplaced = new List<(PackItem Item, string Reason)>();
        public double SheetArea => Sheets.Sum(s => s.Sheet.Width * s.Sheet.Height);
        public double UsedArea => Sheets.Sum(s => s.UsedArea);
        public double Utilization => SheetArea > 0 ? UsedArea / SheetArea : 0;
    }

    /// <summary>DXF'ten okunan parça; ölçüler çizimin sınır kutusundan (mm).</summary>
    internal sealed class NestPart
    {
        public string Name = "", Path = "", Material = "";
        public double Thickness, Width, Height;
        public int Qty = 1;
        public DxfBounds Bounds;
        public DxfDrawing Drawing;
    }

    /// <summary>Aynı malzeme + kalınlıktaki parçalar ve yerleşimleri.</summary>
    internal sealed class NestGroup
    {
        public string Material = "";
        public double Thickness;
        public readonly List<NestPart> Parts = new List<NestPart>();
        public PackResult Result = new PackResult();
    }

    internal sealed class NestDrawOptions
    {
        public bool SheetOutline = true, Labels = true;
        public double LabelHeight = 10;
    }

    /// <summary>
    /// Dikdörtgen yerleşim (MaxRects, en kısa kenar uyumu). Her parça sınır kutusu + boşluk ile
    /// yer kaplar; levhalar malzeme/kalınlık grubuna göre seçilir, her yeni levhada en iyi dolan tür alınır.
    /// </summary>
    internal static class NestEngine
    {
        const double Eps = 1e-6;

        public static NestPart Load(string dxf)
        {
            var d = DxfReader.Read(dxf).ToMm();
            // Text is left out of the bounds so labels and notes do not enlarge the part.
            var b = d.Bounds(e => e.Kind != DxfKind.Text);
            return new NestPart
            {
                Name = System.IO.Path.GetFileNameWithoutExtension(dxf), Path = dxf,
                Width = b.Width, Height = b.Height, Bounds = b, Drawing = d
            };
        }

        public static List<NestGroup> Run(List<NestPart> parts, Func<string, double, List<PackSheet>> sheetsFor, PackOptions opt)
        {
            opt = opt ?? new PackOptions();
            var groups = new List<NestGroup>();
            // Parts with Qty 0 or less are skipped. The key trims and upper-cases material and
            // rounds thickness to 3 decimals, so "s235 " at 2.0 and "S235" at 2.0004 share a
            // group. The group takes the first part's spelling and thickness.
            foreach (var g in parts.Where(p => p.Qty > 0)
                         .GroupBy(p => (p.Material ?? "").Trim().ToUpperInvariant() + "|" + Math.Round(p.Thickness, 3)))
            {
                var ng = new NestGroup { Material = (g.First().Material ?? "").Trim(), Thickness = g.First().Thickness };
                ng.Parts.AddRange(g);
                // Each piece becomes its own PackItem, and all pieces of a part share that
                // NestPart through Tag.
                var items = new List<PackItem>();
                foreach (var p in ng.Parts)
                    for (int i = 0; i < p.Qty; i++) items.Add(new PackItem { Id = p.Name, Tag = p, Width = p.Width, Height = p.Height });
                // A null sheet list from sheetsFor counts as no stock, so every item of the group
                // ends up NoFit.
                ng.Result = Pack(items, sheetsFor(ng.Material, ng.Thickness) ?? new List<PackSheet>(), opt);
                groups.Add(ng);
            }
            return groups;
        }

        /// <summary>Büyükten küçüğe levha levha doldurur. Levha türü sınırlıysa (Available) adedi düşer.</summary>
        public static PackResult Pack(List<PackItem> items, List<PackSheet> sheets, PackOptions opt)
        {
            var res = new PackResult();
            var left = new Dictionary<PackSheet, int>();
            // left holds the remaining count per sheet type; Available 0 or less is stored as
            // int.MaxValue and never decremented.
            foreach (var s in sheets) left[s] = s.Available > 0 ? s.Available : int.MaxValue;
            // Sorted by largest area first, then longest side, so big parts claim space before
            // small ones fill gaps.
            var todo = items.OrderByDescending(i => i.Width * i.Height).ThenByDescending(i => Math.Max(i.Width, i.Height)).ToList();

            // Hiçbir levhaya sığmayanlar baştan ayrılır.
            foreach (var it in todo.Where(i => !sheets.Any(s => Fits(i, s, opt))).ToList())
            { res.Unplaced.Add((it, "NoFit")); todo.Remove(it); }

            // Each pass trial-fills every stocked type with all remaining items. A later type must
            // beat the best by more than Eps, so ties go to the earlier entry in sheets. With no
            // margin, types 2000x1000 and 1000x500 and only a 900x400 part left, the small sheet
            // scores 0.72 against 0.18 and wins.
            while (todo.Count > 0)
            {
                PackedSheet best = null;
                foreach (var s in sheets.Where(s => left[s] > 0))
                {
                    var ps = Fill(s, todo, opt);
                    if (ps.Placements.Count > 0 && (best == null || ps.Utilization > best.Utilization + Eps)) best = ps;
                }
                // When no stocked sheet took any item, the remaining items are reported as NoStock
                // after the loop.
                if (best == null) break;
                if (left[best.Sheet] != int.MaxValue) left[best.Sheet]--;
                res.Sheets.Add(best);
                // Placed items are removed by reference, which keeps separate pieces of the same
                // part distinct.
                var placed = new HashSet<PackItem>(best.Placements.Select(p => p.Item));
                todo = todo.Where(i => !placed.Contains(i)).ToList();
            }
            foreach (var it in todo) res.Unplaced.Add((it, "NoStock"));
            return res;
        }

        static bool Fits(PackItem i, PackSheet s, PackOptions o)
        {
            // Spacing is left out because Fill adds it to both the item and the usable area, where
            // it cancels; Eps absorbs rounding at an exact fit.
            double w = s.Width - 2 * o.Margin + Eps, h = s.Height - 2 * o.Margin + Eps;
            return (i.Width <= w && i.Height <= h) || (o.AllowRotate && i.Height <= w && i.Width <= h);
        }

        // MaxRects: boş dikdörtgenler listesi; her parça boşluk kadar büyütülüp yerleştirilir.
        static PackedSheet Fill(PackSheet sheet, List<PackItem> items, PackOptions o)
        {
            var ps = new PackedSheet { Sheet = sheet };
            // The starting free area is grown by one spacing because each part reserves its size
            // plus spacing on its right and top, so a part can still end flush with the margin.
            double sp = Math.Max(0, o.Spacing);
            var free = new List<(double X, double Y, double W, double H)>
                { (o.Margin, o.Margin, sheet.Width - 2 * o.Margin + sp, sheet.Height - 2 * o.Margin + sp) };
            // Items are tried in the given order; one that fits nowhere on this sheet is skipped
            // and stays for later sheets.
            foreach (var it in items)
            {
                double bestShort = double.MaxValue, bestLong = double.MaxValue;
                (double X, double Y, double W, double H) at = default;
                bool rot = false, found = false;
                foreach (var f in free)
                    for (int r = 0; r < (o.AllowRotate ? 2 : 1); r++)
                    {
                        double w = (r == 0 ? it.Width : it.Height) + sp, h = (r == 0 ? it.Height : it.Width) + sp;
                        if (w > f.W + Eps || h > f.H + Eps) continue;
                        // Best short side fit picks the candidate with the smallest smaller
                        // leftover, using the larger leftover as a tie-break. In a 1000x500 free
                        // area a 300x200 part leaves 300 unrotated but only 200 rotated, so it
                        // goes in rotated.
                        double s1 = Math.Min(f.W - w, f.H - h), s2 = Math.Max(f.W - w, f.H - h);
                        if (s1 < bestShort - Eps || (Math.Abs(s1 - bestShort) <= Eps && s2 < bestLong - Eps))
                        { bestShort = s1; bestLong = s2; at = (f.X, f.Y, w, h); rot = r == 1; found = true; }
                    }
                if (!found) continue;
                // The stored footprint drops the spacing and swaps sides when rotated, while Split
                // receives the inflated rectangle.
                ps.Placements.Add(new PackPlacement
                {
                    Item = it, X = at.X, Y = at.Y, Rotated = rot,
                    Width = rot ? it.Height : it.Width, Height = rot ? it.Width : it.Height
                });
                free = Split(free, at);
            }
            return ps;
        }

        static List<(double X, double Y, double W, double H)> Split(List<(double X, double Y, double W, double H)> free, (double X, double Y, double W, double H) u)
        {
            var next = new List<(double X, double Y, double W, double H)>();
            foreach (var f in free)
            {
                // Free areas that do not overlap the used rectangle are kept unchanged.
                if (u.X >= f.X + f.W - Eps || u.X + u.W <= f.X + Eps || u.Y >= f.Y + f.H - Eps || u.Y + u.H <= f.Y + Eps) { next.Add(f); continue; }
                // An overlapped area is replaced by up to four maximal strips left, right, below
                // and above the used rectangle, and these strips may overlap. For free
                // (0,0,1000,500) and used (0,0,300,200), only the right strip (300,0,700,500) and
                // the top strip (0,200,1000,300) remain.
                if (u.X > f.X + Eps) next.Add((f.X, f.Y, u.X - f.X, f.H));
                if (u.X + u.W < f.X + f.W - Eps) next.Add((u.X + u.W, f.Y, f.X + f.W - u.X - u.W, f.H));
                if (u.Y > f.Y + Eps) next.Add((f.X, f.Y, f.W, u.Y - f.Y));
                if (u.Y + u.H < f.Y + f.H - Eps) next.Add((f.X, u.Y + u.H, f.W, f.Y + f.H - u.Y - u.H));
            }
            // Başka bir boş alanın içinde kalanlar atılır (eşitlerden ilki kalır).
            bool In((double X, double Y, double W, double H) a, (double X, double Y, double W, double H) b)
                => a.X >= b.X - Eps && a.Y >= b.Y - Eps && a.X + a.W <= b.X + b.W + Eps && a.Y + a.H <= b.Y + b.H + Eps;
            // Pruning compares every pair, so its cost grows with the square of the free-list
            // length.
            return next.Where((a, i) => !next.Where((b, j) => j != i && In(a, b) && (!In(b, a) || j < i)).Any()).ToList();
        }

        /// <summary>
        /// Levha çizimi: SHEET katmanında levha sınırı, parçalar yerlerinde (döndürülen 90° CCW),
        /// LABELS katmanında parça adı.
        /// </summary>
        public static DxfDrawing BuildSheet(PackedSheet sheet, NestDrawOptions o)
        {
            o = o ?? new NestDrawOptions();
            var d = new DxfDrawing { InsUnits = 4 };
            if (o.SheetOutline)
                d.Entities.Add(new DxfEntity
                {
                    Kind = DxfKind.Polyline, Layer = "SHEET", Closed = true,
                    Vertices = new List<DxfVertex> { new DxfVertex(0, 0), new DxfVertex(sheet.Sheet.Width, 0), new DxfVertex(sheet.Sheet.Width, sheet.Sheet.Height), new DxfVertex(0, sheet.Sheet.Height) }
                });
            foreach (var pl in sheet.Placements)
            {
                // Items whose Tag is not a NestPart with a drawing still get a label, but no
                // geometry.
                if (pl.Item.Tag is NestPart np && np.Drawing != null)
                {
                    // Unrotated parts are shifted so their bounds' lower-left corner lands on the
                    // placement. The rotated offsets match a 90° counter-clockwise turn about the
                    // origin: (x, y) goes to (-y, x), the box's lower-left becomes (-MaxY, MinX),
                    // and adding these offsets moves it to (pl.X, pl.Y).
                    var t = pl.Rotated
                        ? np.Drawing.Transformed(90, pl.X + np.Bounds.MaxY, pl.Y - np.Bounds.MinX)
                        : np.Drawing.Transformed(0, pl.X - np.Bounds.MinX, pl.Y - np.Bounds.MinY);
                    d.Entities.AddRange(t.Entities);
                }
                // The label is roughly centred by estimating its width as 0.6 × height per
                // character and subtracting half from the centre; a 4-letter name at height 10
                // starts 12 left of centre.
                if (o.Labels)
                    d.Entities.Add(new DxfEntity
                    {
                        Kind = DxfKind.Text, Layer = "LABELS", Text = pl.Item.Id, Height = o.LabelHeight,
                        X1 = pl.X + pl.Width / 2 - pl.Item.Id.Length * o.LabelHeight * 0.3, Y1 = pl.Y + pl.Height / 2 - o.LabelHeight / 2
                    });
            }
            return d;
        }
    }
}
