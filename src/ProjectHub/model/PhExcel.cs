/*
 * Writes a project report workbook with three sheets: project fields, the BOM tree flattened into
 * rows, and a list of outputs that need attention. Export reads the active formats and the BOM
 * columns that have a non-blank variable once. The BOM header and every row are built from those
 * same lists, so their columns line up. Row and Walk are local functions that append rows to the
 * BOM sheet depth first from the root. StateText turns an output's state into the cell text used
 * on both the BOM and problem sheets.
 */
using Sofa.Core.Excel;
using Sofa.Core.Logging;
using Sofa.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sofa.ProjectHub
{
    /// <summary>Excel çıktısı — proje bilgileri + BOM sayfası + sorunlu çıktılar sayfası.</summary>
    internal static class PhExcel
    {
        public static void Export(string path, PhProject project, PhBomNode root, PhSettings settings)
        {
            var formats = settings.ActiveFormats.ToList();
            // Columns with a blank variable are dropped here, so neither the header nor any row
            // gets a cell for them.
            var cols = settings.BomColumns.Where(c => !string.IsNullOrWhiteSpace(c.Variable)).ToList();

            var book = new XlsxWriter();

            // 1) proje
            var info = book.AddSheet(Sofa.Core.Localization.L.T("PH.Xl.Project"));
            info.Header(Sofa.Core.Localization.L.T("PH.Xl.Field"), Sofa.Core.Localization.L.T("Common.Value"));
            // A null project still yields every label row, with empty value cells.
            info.AppendRow(new object[] { Sofa.Core.Localization.L.T("PH.Field.Folder"), project?.FolderPath });
            // Card fields whose key is blank are skipped; the rest appear in settings order.
            foreach (var f in settings.CardFields.Where(x => !string.IsNullOrWhiteSpace(x.Key)))
                info.AppendRow(new object[] { f.Display, project?.Get(f.Key) });
            info.AppendRow(new object[] { Sofa.Core.Localization.L.T("PH.Field.MainAssembly"), project?.MainAssemblyPath });
            info.AppendRow(new object[] { Sofa.Core.Localization.L.T("PH.Xl.ExportedAt"), DateTime.Now });
            info.ColumnWidth(0, 28);
            info.ColumnWidth(1, 70);

            // 2) BOM
            var bom = book.AddSheet(Sofa.Core.Localization.L.T("PH.Xl.Bom"));
            // The header order must match the value order in Row: ten fixed columns, the BOM
            // columns, the checked-out user, one column per active format, then location and path,
            // which are added further down before Header is called.
            var header = new List<string>
            {
                Sofa.Core.Localization.L.T("PH.Col.Level"), Sofa.Core.Localization.L.T("PH.Col.File"), Sofa.Core.Localization.L.T("PH.Col.Type"), Sofa.Core.Localization.L.T("PH.Col.Qty"),
                Sofa.Core.Localization.L.T("PH.Col.Config"), Sofa.Core.Localization.L.T("PH.Col.State"), Sofa.Core.Localization.L.T("PH.Col.Rev"),
                Sofa.Core.Localization.L.T("PH.Col.RevDate"), Sofa.Core.Localization.L.T("PH.Col.Version"), Sofa.Core.Localization.L.T("PH.Col.VersionDate")
            };
            header.AddRange(cols.Select(c => c.Display));
            header.Add(Sofa.Core.Localization.L.T("PH.Col.CheckedOut"));
            header.AddRange(formats.Select(f => f.Name));

            void Row(PhBomNode n, string level)
            {
                // Drawings get an empty quantity cell; every other kind shows its quantity.
                var vals = new List<object>
                {
                    level, n.Name, Sofa.Core.Localization.L.T("PH.Kind." + n.Kind), n.Kind == PhFileKind.Drawing ? null : (object)n.Quantity,
                    n.Configuration, n.State, n.Revision, n.RevisionDate, n.Version, n.VersionDate
                };
                vals.AddRange(cols.Select(c => n.Value(c.Variable)));
                vals.Add(n.CheckedOutBy);
                // One cell per active format, blank when the node has no output for it or the
                // output is not applicable.
                vals.AddRange(formats.Select(f => StateText(n.GetOutput(f.Name))));
                // The location cell is empty for nodes inside the project and holds a localized
                // marker for nodes outside it.
                vals.Add(n.InProject ? "" : Sofa.Core.Localization.L.T("PH.OutsideProject"));
                vals.Add(n.Path);
                bom.AppendRow(vals);
            }
            void Walk(PhBomNode n, string level)
            {
                Row(n, level);
                int c = 0;
                // Each child's level is the parent's level plus its 1-based position, so root "1"
                // gives "1.1" and "1.2", and the second child's first child becomes "1.2.1".
                foreach (var ch in n.Children) Walk(ch, level + "." + (++c));
            }
            header.Add(Sofa.Core.Localization.L.T("PH.Col.Location")); header.Add(Sofa.Core.Localization.L.T("Common.Path"));
            bom.Header(header.ToArray());
            bom.FreezeHeader = true;
            bom.AutoFilter = true;
            // With a null root the BOM sheet keeps only its header.
            if (root != null) Walk(root, "1");
            bom.AutoFit(60);

            // 3) sorunlar — eksik / eski
            var probs = book.AddSheet(Sofa.Core.Localization.L.T("PH.Xl.Problems"));
            probs.Header(Sofa.Core.Localization.L.T("PH.Col.File"), Sofa.Core.Localization.L.T("PH.Col.Format"), Sofa.Core.Localization.L.T("Common.Status"), Sofa.Core.Localization.L.T("PH.Col.Version"), Sofa.Core.Localization.L.T("PH.Col.OutputPath"), Sofa.Core.Localization.L.T("PH.Col.OutputDate"));
            probs.FreezeHeader = true;
            foreach (var n in PhBomNode.Flatten(root))
            {
                // Stale outputs are always listed; missing ones are listed only when the node
                // belongs to the project, so missing outputs of outside parts are not reported.
                var bad = n.Outputs.Where(o => o.State == PhOutputState.Stale
                    || (o.State == PhOutputState.Missing && n.InProject));
                foreach (var o in bad)
                    probs.AppendRow(new object[] { n.Name, o.Format, StateText(o), n.Version, o.Path, o.Date });
            }
            probs.AutoFit(70);

            book.Save(path);
        }

        public static string StateText(PhOutputInfo o)
        {
            // Null or not-applicable outputs give an empty cell.
            if (o == null || o.State == PhOutputState.NotApplicable) return "";
            // A " *" suffix marks any non-missing output whose Linked flag is false; missing
            // outputs never get it.
            return Sofa.Core.Localization.L.T("PH.Out." + o.State) + (o.Linked || o.State == PhOutputState.Missing ? "" : " *");
        }
    }
}
