/*
 * Turns a nesting manifest into parts and writes the nesting results to disk. LoadParts reads each
 * entry's drawing through NestEngine and collects per-file problems in an error list instead of
 * throwing. Export writes one DXF per packed sheet, named by SheetFileName. It then writes an
 * Excel workbook of sheets, parts and summary, whose output column finds each sheet's DXF name
 * through a dictionary keyed by the packed sheet. The returned list holds every written path with
 * the report last, and the report path is also handed back separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    internal static class NestOutput
    {
        /// <summary>
        /// Returns only parts with non-empty bounds; each skipped or failing entry adds one message
        /// prefixed with its file name, and a null errors list simply drops those messages.
        /// </summary>
        public static List<NestPart> LoadParts(IEnumerable<SpManifestEntry> entries, List<string> errors)
        {
            var parts = new List<NestPart>();
            foreach (var e in entries)
            {
                // GetBaseException gives the innermost exception's message, so a wrapped load
                // error reports its root cause.
                try
                {
                    var part = NestEngine.Load(e.File);
                    part.Material = e.Material ?? "";
                    part.Thickness = e.Thickness;
                    // Rounds the quantity up, less a tiny tolerance so float noise adds no piece:
                    // 2.0000000001 gives 2, 2.3 gives 3, and any negative quantity gives 0.
                    part.Qty = Math.Max(0, (int)Math.Ceiling(e.Qty - 1e-9));
                    if (part.Bounds == null || part.Bounds.IsEmpty)
                    {
                        errors?.Add(Path.GetFileName(e.File) + ": " + Sofa.Core.Localization.L.T("SP.Nest.EmptyDxf"));
                        continue;
                    }
                    parts.Add(part);
                }
                catch (Exception ex) { errors?.Add(Path.GetFileName(e.File) + ": " + ex.GetBaseException().Message); }
            }
            return parts;
        }

        /// <summary>
        /// Builds the extension-less file name for one packed sheet; a blank or whitespace template
        /// falls back to the default Material_Thickness_Sheet pattern.
        /// </summary>
        public static string SheetFileName(string template, NestGroup g, PackedSheet sheet, int index, SpSettings s)
        {
            var t = Sofa.Core.Text.TokenTemplate.Render(string.IsNullOrWhiteSpace(template) ? "{Material}_{Thickness}mm_{Sheet:00}" : template,
                (n, a) =>
                {
                    switch (n.ToLowerInvariant())
                    {
                        // {Material}: empty falls back to "-"
                        case "material": return Sofa.Core.Text.TokenTemplate.SafeFileName(string.IsNullOrWhiteSpace(g.Material) ? "-" : g.Material);
                        case "thickness": return SpNum.Format(g.Thickness, s.Decimals, s.DecimalSeparator);
                        // The token's argument is used as a numeric format: {Sheet:00} with index
                        // 3 gives 03, while a plain {Sheet} gives 3.
                        case "sheet": return string.IsNullOrEmpty(a) ? index.ToString() : index.ToString(a);
                        case "sheetname": return Sofa.Core.Text.TokenTemplate.SafeFileName(sheet.Sheet.ToString());
                        case "w": return SpNum.Format(sheet.Sheet.Width, 2);
                        case "h": return SpNum.Format(sheet.Sheet.Height, 2);
                        // Unknown tokens return null, leaving their handling to
                        // TokenTemplate.Render.
                        default: return null;
                    }
                });
            // The whole rendered name is passed through SafeFileName, since literal template text
            // and the numeric tokens are not covered by the per-token calls.
            return Sofa.Core.Text.TokenTemplate.SafeFileName(t);
        }

        /// <summary>
        /// Sheets are numbered from 1 within each group in the order of g.Result.Sheets; the report
        /// loop repeats that numbering, so its sheet number column matches the numbers in the file
        /// names.
        /// </summary>
        public static List<string> Export(List<NestGroup> groups, string folder, SpSettings s, string title, out string reportPath)
        {
            Directory.CreateDirectory(folder);
            var files = new List<string>();
            // Shared across all groups so SpTemplate.Unique sees every path already chosen in this
            // export; comparison ignores case.
            var used = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var draw = new NestDrawOptions
            {
                SheetOutline = s.NestSheetOutline,
                Labels = s.NestLabels,
                LabelHeight = s.NestLabelHeight,
            };
            // Lets the workbook's output column show each sheet's DXF file name; a sheet with no
            // entry gets an empty cell.
            var sheetFiles = new Dictionary<PackedSheet, string>();
            foreach (var g in groups)
            {
                int no = 0;
                foreach (var sheet in g.Result.Sheets)
                {
                    var fn = SpTemplate.Unique(Path.Combine(folder,
                        SheetFileName(s.NestFileTemplate, g, sheet, ++no, s) + ".dxf"), used);
                    DxfWriter.Write(fn, NestEngine.BuildSheet(sheet, draw), new Dictionary<string, int> { { "SHEET", 8 }, { "LABELS", 3 } });
                    files.Add(fn);
                    sheetFiles[sheet] = fn;
                }
            }

            var x = new Sofa.Core.Excel.XlsxWriter();
            var sSheets = x.AddSheet(Sofa.Core.Localization.L.T("SP.Nest.SheetsSheet"));
            sSheets.Header(Sofa.Core.Localization.L.T("SP.Col.Material"), Sofa.Core.Localization.L.T("SP.Col.Thickness"), Sofa.Core.Localization.L.T("SP.Col.SheetNo"), Sofa.Core.Localization.L.T("SP.Col.Sheet"), Sofa.Core.Localization.L.T("SP.Col.SheetSize"), Sofa.Core.Localization.L.T("SP.Col.PieceCount"), Sofa.Core.Localization.L.T("SP.Col.Utilization"), Sofa.Core.Localization.L.T("SP.Col.Output"));
            foreach (var g in groups)
            {
                int no = 0;
                foreach (var sh in g.Result.Sheets)
                {
                    sSheets.AppendRow(new object[] { g.Material, g.Thickness, ++no, sh.Sheet.ToString(), SpNum.Format(sh.Sheet.Width, 2) + " x " + SpNum.Format(sh.Sheet.Height, 2),
                        sh.Placements.Count, Math.Round(sh.Utilization * 100, 1), sheetFiles.TryGetValue(sh, out var f) ? Path.GetFileName(f) : "" });
                }
            }
            sSheets.AutoFit(60);

            var sParts = x.AddSheet(Sofa.Core.Localization.L.T("SP.Nest.PartsSheet"));
            sParts.Header(Sofa.Core.Localization.L.T("SP.Col.Part"), Sofa.Core.Localization.L.T("SP.Col.Material"), Sofa.Core.Localization.L.T("SP.Col.Thickness"), Sofa.Core.Localization.L.T("SP.Col.Qty"), Sofa.Core.Localization.L.T("SP.Col.FlatL"), Sofa.Core.Localization.L.T("SP.Col.FlatW"), Sofa.Core.Localization.L.T("SP.Col.Placed"), Sofa.Core.Localization.L.T("SP.Opt.Unplaced"), Sofa.Core.Localization.L.T("Common.Path"));
            foreach (var g in groups)
                foreach (var p in g.Parts)
                {
                    // Placements and unplaced items point back to their part through Tag, compared
                    // by reference, so counts are per NestPart object, not per name.
                    int placed = g.Result.Sheets.Sum(sh => sh.Placements.Count(pl => pl.Item.Tag == p));
                    int unplaced = g.Result.Unplaced.Count(t => t.Item1.Tag == p);
                    sParts.AppendRow(new object[] { p.Name, p.Material, p.Thickness, p.Qty,
                        Math.Round(Math.Max(p.Width, p.Height), 1), Math.Round(Math.Min(p.Width, p.Height), 1),
                        placed, unplaced, p.Path });
                }
            sParts.AutoFit(60);

            var sm = x.AddSheet(Sofa.Core.Localization.L.T("SP.Summary"));
            sm.Header(Sofa.Core.Localization.L.T("SP.Col.Material"), Sofa.Core.Localization.L.T("SP.Col.Thickness"), Sofa.Core.Localization.L.T("SP.Col.Sheets"), Sofa.Core.Localization.L.T("SP.Col.SheetArea"), Sofa.Core.Localization.L.T("SP.Col.UsedArea"), Sofa.Core.Localization.L.T("SP.Col.Utilization"), Sofa.Core.Localization.L.T("SP.Opt.Unplaced"));
            // Areas are divided by 1e6 and rounded to three decimals; utilization becomes a
            // percentage with one decimal, so 0.8234 gives 82.3.
            foreach (var g in groups)
                sm.AppendRow(new object[] { g.Material, g.Thickness, g.Result.Sheets.Count, Math.Round(g.Result.SheetArea / 1e6, 3),
                    Math.Round(g.Result.UsedArea / 1e6, 3), Math.Round(g.Result.Utilization * 100, 1), g.Result.Unplaced.Count });
            // An empty row separates the group table from the note, the spacing and margin
            // settings, and the title with the export time.
            sm.AppendRow(new object[0]);
            sm.AppendRow(new object[] { Sofa.Core.Localization.L.T("SP.Nest.RectNote") });
            sm.AppendRow(new object[] { Sofa.Core.Localization.L.T("SP.Opt.Spacing"), s.NestSpacing, Sofa.Core.Localization.L.T("SP.Opt.Margin"), s.NestMargin });
            sm.AppendRow(new object[] { title, DateTime.Now });
            sm.AutoFit(80);

            // The report name comes from a localized string and, unlike the DXF files, is not
            // passed through SpTemplate.Unique.
            reportPath = Path.Combine(folder, Sofa.Core.Localization.L.T("SP.Nest.ReportFile") + ".xlsx");
            x.Save(reportPath); files.Add(reportPath);
            return files;
        }
    }
}
