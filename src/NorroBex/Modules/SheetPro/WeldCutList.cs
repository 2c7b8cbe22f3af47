/*
 * Scans weldment parts through SpScan and reads each cut-list folder's custom properties into rows
 * with a millimetre length, angles, material and a group name. Rows with the same group, material,
 * rounded length and angles merge into one row that sums quantities and keeps every source.
 * Collect's merged rows go either to Write, which builds an Excel workbook with list, summary and
 * optional provenance sheets, or to ToPieces, which turns them into optimizer demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Sw;
using SolidWorks.Interop.sldworks;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    // Cut list for weldment profiles, written to Excel or turned into pieces for
    // the bar-cutting optimizer. Cut members come from the body's Weldment
    // Cut-List folders; a folder without a length is reported and skipped.
    internal static class WeldCutList
    {
        // One pass over the weldments → merged cut rows: (group, material, length, angles)
        // The per-source `detail` rows (one per weldment × cut-list folder, in
        // scan order) are captured when requested, for provenance reports.
        public static List<CutRow> Collect(List<SpTarget> targets, SpSettings s, JobContext ctx,
            List<CutRow> detail = null)
        {
            // Keys ignore case, so profiles that differ only in letter case merge. The order list
            // keeps first-seen order, and the stable sort at the end preserves it for rows with
            // equal group and length.
            var map = new Dictionary<string, CutRow>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            ctx.StepName = L.T("SP.Cut.Title");

            SpScan.Run(targets, s, ctx, SpScanFilter.Weldment, item =>
            {
                SwSheet.UpdateCutLists(item.Model);
                double toMm = SwSheet.DocLengthToMm(item.Model);
                var folders = SwSheet.CutListFolders(item.Model, 3);
                int n = 0;
                foreach (var (f, bfo) in folders)
                {
                    var props = SwSheet.CutListProps(f);
                    // A blank setting name or a missing property both yield "". The setting name
                    // is trimmed before lookup.
                    string Prop(string name)
                        => !string.IsNullOrWhiteSpace(name) && props.TryGetValue(name.Trim(), out var v)
                            ? v : "";

                    // A non-numeric, zero or negative length skips the folder, and the folder is
                    // not counted in n.
                    if (!SpNum.TryParse(Prop(s.CutLengthProp), out double lenM) || lenM <= 0)
                    {
                        ctx.Warn(FlatExporter.Label(item, null) + " · " + f.Name,
                            L.F("SP.Cut.NoLength", s.CutLengthProp));
                        continue;
                    }
                    int bodies;
                    // Any failure of the body-count call falls back to 1, so a valid folder always
                    // yields at least one piece per scanned item.
                    try { bodies = Math.Max(1, bfo.GetBodyCount()); } catch { bodies = 1; }

                    string desc = Prop(s.CutDescProp);
                    string mat = Prop(s.CutMaterialProp);
                    // The material property is empty here, so the folder's first body goes to
                    // SwSheet.Material. That body is null when there are no bodies or the call
                    // throws.
                    if (string.IsNullOrWhiteSpace(mat))
                    {
                        object body = null;
                        try
                        {
                            body = SwDocs.ToObjects(bfo.GetBodies()).FirstOrDefault();
                        }
                        catch { }
                        mat = SwSheet.Material(item.Model, body as IBody2, item.Config, s, f);
                    }

                    // Decimals below 0 are clamped to 0: 1234.567 with one decimal becomes 1234.6.
                    // With 2 bodies and an item quantity of 3, Qty is 6.
                    var row = new CutRow
                    {
                        Description = desc,
                        Material = mat,
                        LengthMm = Math.Round(lenM * toMm, Math.Max(0, s.CutLengthDecimals)),
                        Angle1 = SpNum.Parse(Prop(s.CutAngle1Prop)),
                        Angle2 = SpNum.Parse(Prop(s.CutAngle2Prop)),
                        Qty = bodies * item.Qty
                    };
                    // Description and Material resolve directly. A prop token with an argument
                    // checks this folder's properties first, then SwSheet.Prop. Other names return
                    // null and are left to TokenTemplate.
                    row.Group = TokenTemplate.Render(s.CutGroupTemplate ?? "{Description}", (name, arg) =>
                    {
                        switch (name.ToLowerInvariant())
                        {
                            case "description": return desc;
                            case "material": return mat;
                            case "prop":
                                if (string.IsNullOrEmpty(arg)) return "";
                                return props.TryGetValue(arg, out var v) ? v : SwSheet.Prop(item.Model, item.Config, arg, f);
                        }
                        return null;
                    }).Trim();
                    if (string.IsNullOrEmpty(row.Group)) row.Group = string.IsNullOrEmpty(desc) ? f.Name : desc;

                    var src = FlatExporter.Label(item) + " · " + f.Name;
                    row.Sources.Add(src);
                    // A copy is stored because this row object may become the merged entry, whose
                    // Qty and Sources change later.
                    detail?.Add(Copy(row));

                    // The "0.###" format means lengths that agree to three decimals share a key:
                    // 1200.0004 and 1200.0001 both give "1200". Angles are compared after rounding
                    // to two decimals.
                    string key = row.Group + "|" + row.Material + "|" + row.LengthMm.ToString("0.###") + "|" +
                                 Math.Round(row.Angle1, 2) + "|" + Math.Round(row.Angle2, 2);
                    if (map.TryGetValue(key, out var ex))
                    {
                        ex.Qty += row.Qty;
                        ex.Sources.Add(src);
                    }
                    else { map[key] = row; order.Add(key); }
                    n++;
                }
                if (n > 0) ctx.Ok(FlatExporter.Label(item), L.F("SP.Cut.Items", n));
                else ctx.Skip(FlatExporter.Label(item), L.T("SP.Cut.NoItems"));
            });

            // Rows are ordered by group, ignoring case in the current culture, with the longest
            // length first within each group.
            return order.Select(k => map[k])
                        .OrderBy(r => r.Group, StringComparer.CurrentCultureIgnoreCase)
                        .ThenByDescending(r => r.LengthMm)
                        .ToList();
        }

        private static CutRow Copy(CutRow r)
        {
            // Sources gets a new list, so a detail row never shares its list with a merged row.
            var c = new CutRow
            {
                Group = r.Group, Description = r.Description, Material = r.Material,
                LengthMm = r.LengthMm, Angle1 = r.Angle1, Angle2 = r.Angle2, Qty = r.Qty
            };
            c.Sources.AddRange(r.Sources);
            return c;
        }

        /// <summary>
        /// Rows with no length or no quantity are dropped. A whole quantity stays the same, and any
        /// fractional part rounds up. Info is filled only when either angle is non-zero: 90 and 45
        /// give "90° / 45°".
        /// </summary>
        public static List<CutPiece> ToPieces(IEnumerable<CutRow> rows)
            => rows.Where(r => r.LengthMm > 0 && r.Qty > 0).Select(r => new CutPiece
            {
                Group = r.Group,
                Length = r.LengthMm,
                Qty = (int)Math.Ceiling(r.Qty - 1e-9),
                Label = r.Description,
                Info = Math.Abs(r.Angle1) > 1e-6 || Math.Abs(r.Angle2) > 1e-6
                    ? r.Angle1.ToString("0.#") + "° / " + r.Angle2.ToString("0.#") + "°"
                    : ""
            }).ToList();

        // ---- cut-list Excel ----
        public static void Write(List<CutRow> rows, List<CutRow> detail, string path, string title)
        {
            var doc = new XlsxWriter();
            var sh = doc.AddSheet(L.T("SP.Cut.Sheet"));
            sh.Header(L.T("SP.Col.Profile"), L.T("Common.Description"), L.T("SP.Col.Material"),
                      L.T("SP.Col.Length"), L.T("SP.Col.Angle1"), L.T("SP.Col.Angle2"),
                      L.T("SP.Col.Qty"), L.T("SP.Col.TotalLength"), L.T("SP.Col.Sources"));
            foreach (var r in rows)
                sh.AppendRow(new object[] { r.Group, r.Description, r.Material, r.LengthMm,
                    Math.Round(r.Angle1, 2), Math.Round(r.Angle2, 2), r.Qty,
                    Math.Round(r.LengthMm * r.Qty, 1), string.Join("; ", r.Sources.Distinct()) });
            sh.AutoFit();

            var sum = doc.AddSheet(L.T("SP.Summary"));
            sum.Header(L.T("SP.Col.Profile"), L.T("SP.Col.Material"), L.T("SP.Col.Qty"), L.T("SP.Col.TotalLength"));
            // This grouping is case-sensitive, unlike the merge key, and groups appear in the
            // order of rows. Total length is the sum of length × quantity, rounded to one decimal.
            foreach (var g in rows.GroupBy(r => r.Group + "|" + r.Material))
                sum.AppendRow(new object[] { g.First().Group, g.First().Material, g.Sum(r => r.Qty),
                    Math.Round(g.Sum(r => r.LengthMm * r.Qty), 1) });
            // An empty row separates the totals from the title and the local time of writing.
            sum.AppendRow(new object[0]);
            sum.AppendRow(new object[] { title, DateTime.Now });
            sum.AutoFit();

            // per-source detail (provenance): one row per pre-merge piece, in scan order
            if (detail != null && detail.Count > 0)
            {
                var dt = doc.AddSheet(L.T("SP.Cut.Detail"));
                dt.Header(L.T("SP.Col.Sources"), L.T("SP.Col.Profile"), L.T("Common.Description"),
                          L.T("SP.Col.Material"), L.T("SP.Col.Length"), L.T("SP.Col.Angle1"),
                          L.T("SP.Col.Angle2"), L.T("SP.Col.Qty"));
                // Sources here are not deduplicated, and rows keep scan order with their
                // quantities from before the merge.
                foreach (var r in detail)
                    dt.AppendRow(new object[] { string.Join("; ", r.Sources), r.Group, r.Description, r.Material,
                        r.LengthMm, Math.Round(r.Angle1, 2), Math.Round(r.Angle2, 2), r.Qty });
                dt.AutoFit();
            }
            // Nothing is written to disk until every sheet has been built.
            doc.Save(path);
        }
    }
}
