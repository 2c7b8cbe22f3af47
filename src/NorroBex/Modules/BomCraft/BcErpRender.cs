/*
 * Converts BOM items into rows of named text fields and numbers, then writes them in a template's
 * format. ErpRows.Build filters items by the template and arranges them with the same grouping as
 * a BOM type. Each row gets fields, numbers and property lookups for its item, its parent and the
 * top assembly. Context builds the single row that header lines render against. ErpRenderer.Write
 * renders every column template for every row through Render and emits CSV, XLSX or XML. Presets
 * supplies three ready-made templates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Sofa.Core.Excel;
using Sofa.Core.Text;

namespace NorroBex.Modules.BomCraft
{
    // BOM items → ERP rows. The template's Structure is a BOM type name
    // (Indented, Flat, PartsOnly, TopLevel) and groups the rows the same way.
    internal static class ErpRows
    {
        public static List<ErpRow> Build(List<BomItem> items, BomItem top, ErpTemplate t, double multiplier, Func<BomItem, Func<string, string>> props)
        {
            // Toolbox and virtual items are dropped only when the template asks for it.
            var kept = items.Where(i => !(t.SkipToolbox && i.IsToolbox) && !(t.SkipVirtual && i.IsVirtual)).ToList();
            // An unknown or empty Structure falls back to Flat.
            BomType type = Enum.TryParse(t.Structure, true, out BomType bt) ? bt : BomType.Flat;
            var rows = new List<ErpRow>();
            // The top row comes first with RowNo 1, so arranged rows are numbered from 2. Without
            // it they start at 1.
            if (t.IncludeTop) rows.Add(Row(new BomRow { Item = top, Qty = multiplier, QtyPerParent = 1 }, null, top, multiplier, props, 1));
            foreach (BomRow r in BomLogic.Arrange(kept, type))
                rows.Add(Row(r, r.Item.ParentIndex >= 0 ? items[r.Item.ParentIndex] : top, top, multiplier, props, rows.Count + 1));
            return rows;
        }

        // The row used for header lines: the top assembly itself.
        public static ErpRow Context(BomItem top, double multiplier, Func<BomItem, Func<string, string>> props)
        {
            var row = new ErpRow();
            Fill(row, top);
            row.Numbers["Qty"] = multiplier;
            row.Numbers["Multiplier"] = multiplier;
            // Header lines see the top's properties through both Prop and TopProp, and ParentProp
            // is left unset.
            row.Prop = row.TopProp = props(top);
            return row;
        }

        private static ErpRow Row(BomRow r, BomItem parent, BomItem top, double multiplier, Func<BomItem, Func<string, string>> props, int no)
        {
            var row = new ErpRow();
            BomItem i = r.Item;
            Fill(row, i);
            row.Fields["LevelNo"] = i.LevelNo;
            row.Fields["Type"] = i.IsAssembly ? "Assembly" : "Part";
            row.Fields["Parent"] = parent?.FileName ?? "";
            // These read Values by the ids "Material" and "Mass", so they are filled only when
            // columns with those ids were evaluated. A mass that is not a double is skipped.
            if (i.Values.TryGetValue("Material", out object mat)) row.Fields["Material"] = Convert.ToString(mat, CultureInfo.InvariantCulture) ?? "";
            if (i.Values.TryGetValue("Mass", out object mass) && mass is double kg) row.Numbers["Mass"] = kg;
            row.Numbers["Qty"] = r.Qty;
            // Grouped rows carry no per-parent quantity, so {QtyPerParent} renders empty for them
            // through the Optional set.
            if (r.QtyPerParent.HasValue) row.Numbers["QtyPerParent"] = r.QtyPerParent.Value;
            row.Numbers["Level"] = i.Level;
            row.Numbers["Multiplier"] = multiplier;
            row.Numbers["RowNo"] = no;
            row.Prop = props(i);
            if (parent != null) row.ParentProp = props(parent);
            row.TopProp = props(top);
            return row;
        }

        private static void Fill(ErpRow row, BomItem i)
        {
            row.Fields["FileName"] = i.FileName;
            row.Fields["FileNameExt"] = Path.GetFileName(i.Path ?? "");
            row.Fields["Config"] = i.Config ?? "";
            row.Fields["Path"] = i.Path ?? "";
            row.Fields["Folder"] = Path.GetDirectoryName(i.Path ?? "") ?? "";
        }
    }

    // Writes ERP rows as csv, xlsx or xml, as the template says.
    internal static class ErpRenderer
    {
        // Row tokens that not every row has (the top, grouped rows, nothing read).
        private static readonly HashSet<string> Optional = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Material", "Mass", "QtyPerParent" };

        /// <summary>
        /// The Turkish CSV preset uses ";" as delimiter and "," as decimal separator. The XML
        /// preset keeps "." and UTF-8 without BOM in both languages.
        /// </summary>
        public static List<ErpTemplate> Presets(bool turkish)
        {
            string code = turkish ? "Stok Kodu" : "Code", desc = turkish ? "Açıklama" : "Description", qty = turkish ? "Miktar" : "Qty";
            string descValue = "{Prop:" + (turkish ? "Açıklama" : "Description") + "}";
            string dec = turkish ? "," : ".";
            return new List<ErpTemplate>
            {
                new ErpTemplate { Name = turkish ? "Genel CSV" : "Generic CSV", Format = "Csv", Structure = "Flat", Delimiter = turkish ? ";" : ",", DecimalSeparator = dec,
                    Columns = new List<ErpColumn> {
                        new ErpColumn { Header = code, Value = "{FileName}" },
                        new ErpColumn { Header = desc, Value = descValue },
                        new ErpColumn { Header = turkish ? "Konfigürasyon" : "Configuration", Value = "{Config}" },
                        new ErpColumn { Header = qty, Value = "{Qty}" },
                        new ErpColumn { Header = turkish ? "Birim" : "Unit", Value = turkish ? "AD" : "PCS" } } },
                new ErpTemplate { Name = turkish ? "Excel (girintili)" : "Excel (indented)", Format = "Xlsx", Structure = "Indented", IncludeTop = true, DecimalSeparator = dec,
                    Columns = new List<ErpColumn> {
                        new ErpColumn { Header = turkish ? "Seviye" : "Level", Value = "{LevelNo}" },
                        new ErpColumn { Header = code, Value = "{FileName}" },
                        new ErpColumn { Header = desc, Value = descValue },
                        new ErpColumn { Header = turkish ? "Üst" : "Parent", Value = "{Parent}" },
                        new ErpColumn { Header = turkish ? "Birim Miktar" : "Qty per parent", Value = "{QtyPerParent}" },
                        new ErpColumn { Header = qty, Value = "{Qty}" } } },
                new ErpTemplate { Name = "XML", Format = "Xml", Structure = "PartsOnly", DecimalSeparator = ".", Encoding = "utf-8",
                    Columns = new List<ErpColumn> {
                        new ErpColumn { Header = "Code", Value = "{FileName}" },
                        new ErpColumn { Header = "Description", Value = descValue },
                        new ErpColumn { Header = "Material", Value = "{Material}" },
                        new ErpColumn { Header = "Qty", Value = "{Qty}" } } },
            };
        }

        public static void Write(string path, List<ErpRow> rows, ErpTemplate t, ErpRow context)
        {
            var cols = t.Columns ?? new List<ErpColumn>();
            // Header lines are rendered against the context row and body cells against each row,
            // before any format is chosen.
            var head = (t.HeaderLines ?? new List<string>()).Select(l => Render(l, context, t)).ToList();
            var body = rows.Select(r => cols.Select(c => Render(c.Value, r, t)).ToList()).ToList();
            // The target folder is created first so a new output path works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            if (t.Format == "Xlsx")
            {
                var xlsx = new XlsxWriter();
                XlsxSheet sheet = xlsx.AddSheet(string.IsNullOrWhiteSpace(t.Name) ? "ERP" : TokenTemplate.SafeFileName(t.Name));
                // Each header line becomes its own row above the optional column-header row.
                foreach (string l in head) sheet.AppendRow(l);
                if (t.ColumnHeaders) sheet.AppendRow(cols.Select(c => (object)c.Header).ToArray());
                for (int r = 0; r < rows.Count; r++)
                    sheet.AppendRow(cols.Select((c, k) => Number(c.Value, rows[r], t) ?? (object)body[r][k]).ToArray());
                sheet.AutoFit(60);
                xlsx.Save(path);
            }
            else if (t.Format == "Xml")
            {
                // Element names come from headers with spaces turned into underscores and then
                // encoded into valid XML names. A blank header becomes Value.
                var names = cols.Select(c => XmlConvert.EncodeLocalName(string.IsNullOrWhiteSpace(c.Header) ? "Value" : c.Header.Trim().Replace(' ', '_'))).ToList();
                using (var w = XmlWriter.Create(path, new XmlWriterSettings { Indent = true, Encoding = Enc(t.Encoding) }))
                {
                    w.WriteStartDocument();
                    // Header lines are written as XML comments before the root element.
                    foreach (string l in head) w.WriteComment(l);
                    w.WriteStartElement(string.IsNullOrWhiteSpace(t.XmlRoot) ? "BOM" : t.XmlRoot);
                    foreach (var r in body)
                    {
                        w.WriteStartElement(string.IsNullOrWhiteSpace(t.XmlItem) ? "Item" : t.XmlItem);
                        for (int k = 0; k < names.Count; k++) w.WriteElementString(names[k], r[k]);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndDocument();
                }
            }
            else
            {
                // A delimiter written as the two characters \t, or as the word Tab, becomes a tab.
                // An empty delimiter becomes ";".
                string d = t.Delimiter == "\\t" || string.Equals(t.Delimiter, "Tab", StringComparison.OrdinalIgnoreCase) ? "\t" : string.IsNullOrEmpty(t.Delimiter) ? ";" : t.Delimiter;
                var sb = new StringBuilder();
                foreach (string l in head) sb.Append(l).Append("\r\n");
                if (t.ColumnHeaders) sb.Append(string.Join(d, cols.Select(c => Quote(c.Header, d, t.Quote)))).Append("\r\n");
                // Every line, the last included, ends with CRLF.
                foreach (var r in body) sb.Append(string.Join(d, r.Select(v => Quote(v, d, t.Quote)))).Append("\r\n");
                File.WriteAllText(path, sb.ToString(), Enc(t.Encoding));
            }
        }

        // {Name} → the row's field or number; {Prop:x}, {ParentProp:x}, {TopProp:x}; {Date:format}.
        public static string Render(string template, ErpRow row, ErpTemplate t)
        {
            return TokenTemplate.Render(template ?? "", (n, a) =>
            {
                switch (n.ToLowerInvariant())
                {
                    // Property tokens need an argument, and a property with no value renders
                    // empty.
                    case "prop": return a == null ? null : row.Prop(a) ?? "";
                    case "parentprop": return a == null ? null : row.ParentProp(a) ?? "";
                    case "topprop": return a == null ? null : row.TopProp(a) ?? "";
                    case "date": return DateTime.Now.ToString(string.IsNullOrEmpty(a) ? "yyyy-MM-dd" : a, CultureInfo.InvariantCulture);
                }
                // Numbers are rounded to Decimals, clamped to 0..10, with no trailing zeros. With
                // 2 decimals, 3.14159 gives "3.14" and 2.5 stays "2.5". A "," separator turns the
                // first into "3,14".
                if (row.Numbers.TryGetValue(n, out double v))
                {
                    int dec = Math.Max(0, Math.Min(10, t.Decimals));
                    string s = Math.Round(v, dec).ToString(dec > 0 ? "0." + new string('#', dec) : "0", CultureInfo.InvariantCulture);
                    return string.IsNullOrEmpty(t.DecimalSeparator) ? s : s.Replace(".", t.DecimalSeparator);
                }
                if (row.Fields.TryGetValue(n, out string f)) return f;
                // A token the row lacks gives "" when it is listed in Optional and null otherwise.
                return Optional.Contains(n) ? "" : null;
            });
        }

        // A column that is just one numeric token goes into Excel as a number.
        private static object Number(string template, ErpRow row, ErpTemplate t)
        {
            string s = (template ?? "").Trim();
            // Only a template that is exactly one {Name} token after trimming qualifies. "{Qty}"
            // yields the Qty number, while "{Qty} pcs" or "{Prop:Code}" stays text.
            if (s.Length < 3 || s[0] != '{' || s[s.Length - 1] != '}') return null;
            return row.Numbers.TryGetValue(s.Substring(1, s.Length - 2), out double v) ? (object)Math.Round(v, Math.Max(0, Math.Min(10, t.Decimals))) : null;
        }

        private static string Quote(string v, string delimiter, string mode)
        {
            v = v ?? "";
            // Always quotes every value and Never quotes none. Any other mode quotes only values
            // containing the delimiter, a quote or a line break. Embedded quotes are doubled, so
            // a"b becomes "a""b".
            bool q = mode == "Always" || (mode != "Never" && (v.Contains(delimiter) || v.Contains("\"") || v.Contains("\n") || v.Contains("\r")));
            return q ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }

        private static Encoding Enc(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                // An empty name means UTF-8 with a BOM. Other names go to Encoding.GetEncoding,
                // which throws for names it does not know.
                case "":
                case "utf-8-bom": return new UTF8Encoding(true);
                case "utf-8": return new UTF8Encoding(false);
                default: return Encoding.GetEncoding(name);
            }
        }
    }
}
