using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swdocumentmgr;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.BomCraft
{
    /// <summary>Um item da árvore, já no formato em que será gravado no BOM.</summary>
    public sealed class BomItem
    {
        public int Level;
        public string LevelNo = "";
        public string Path = "";
        public string Config = "";
        public bool IsAssembly;
        public bool IsToolbox;
        public bool IsVirtual;
        public double QtyInParent = 1;
        public double TotalQty = 1;          // qtd total no conjunto a partir da montagem (multiplicador incluso)
        public int ParentIndex = -1;
        public byte[] Thumbnail;

        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string FileKey => (Path ?? "").Trim().ToLowerInvariant();
        public string Key => FileKey + "|" + Config;
        public string FileName => System.IO.Path.GetFileNameWithoutExtension(Path ?? "");
    }

    public sealed class BomRow
    {
        public BomItem Item;
        public double Qty;            // soma das ocorrências deste item (= quantidade no BOM)
        public double? QtyPerParent;  // qtd no pai; só nos modos sem agrupamento
        public int Occurrences = 1;   // quantas ocorrências foram somadas nesta linha
    }

    internal static class BomLogic
    {
        /// <summary>Aplica o agrupamento e a ordenação de cada modo de BOM.</summary>
        public static List<BomRow> Arrange(IList<BomItem> items, BomType type)
        {
            switch (type)
            {
                case BomType.Indented:
                    return items.Select(i => new BomRow { Item = i, Qty = i.TotalQty, QtyPerParent = i.QtyInParent }).ToList();

                case BomType.TopLevel:
                    return items.Where(i => i.Level == 1)
                                .Select(i => new BomRow { Item = i, Qty = i.TotalQty, QtyPerParent = i.QtyInParent })
                                .ToList();

                // Any type other than Indented and TopLevel lands here, and assemblies are dropped
                // only for PartsOnly. QtyPerParent stays null because a grouped row can span
                // several parents.
                default:  // Parts-Only / Summarized: soma peças iguais em TODO o conjunto
                    {
                        var groups = new Dictionary<string, BomRow>();
                        var order = new List<BomRow>();
                        foreach (BomItem i in items)
                        {
                            if (type == BomType.PartsOnly && i.IsAssembly) continue;
                            // Rows group by Key (file plus config), so one file used in two
                            // configs gives two rows. The first occurrence's item stays on the
                            // row, and later ones only add their TotalQty.
                            if (groups.TryGetValue(i.Key, out BomRow g)) { g.Qty += i.TotalQty; g.Occurrences++; }
                            else { g = new BomRow { Item = i, Qty = i.TotalQty }; groups[i.Key] = g; order.Add(g); }
                        }
                        return order;
                    }
            }
        }

        /// <summary>
        /// "1.2.3" → {1,2,3}. Ordena como número: "10" vem depois de "9".
        /// </summary>
        public static int[] ParseLevel(string levelNo)
        {
            if (string.IsNullOrWhiteSpace(levelNo)) return Array.Empty<int>();
            // For example, "1.10-2" gives {1,10,2}. Empty or non-integer pieces become -1 and are
            // filtered out, so "1..A.3" gives {1,3}.
            return levelNo.Split('.', '-', '/', ' ')
                          .Select(p => int.TryParse(p, System.Globalization.NumberStyles.Integer,
                                       System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : -1)
                          .Where(n => n >= 0)
                          .ToArray();
        }

        /// <summary>
        /// Leitura tolerante de número: vírgula decimal ("1,5"), ponto ("1.5"),
        /// milhar ("1.000,5", "1,000.5"), espaço. Planilha pt-BR usa vírgula.
        /// </summary>
        public static bool TryParseNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Drops ordinary and non-breaking spaces used as digit grouping, so "1 000,5" becomes
            // "1000,5".
            s = s.Trim().Replace(" ", "").Replace("\u00A0", "");
            int lastComma = s.LastIndexOf(',');
            int lastDot = s.LastIndexOf('.');

            // With only a comma, it is taken as the decimal mark, so "1,000" reads as 1. With only
            // dots, the text is left as is, so "1.000" also reads as 1.
            if (lastComma >= 0 && lastDot >= 0)
            {
                // os dois: o último é o decimal
                s = lastComma > lastDot
                    ? s.Replace(".", "").Replace(',', '.')   // 1.234,56
                    : s.Replace(",", "");                    //  1,234.56
            }
            else if (lastComma >= 0)
                s = s.Replace(',', '.');                     // 1,5

            return double.TryParse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Quantidade de volta a texto: "6", "0.5"... ponto sempre (padrão de gravação).</summary>
        public static string FormatQty(double q)
        {
            // A value within 1e-9 of a whole number prints as an integer, so float noise like
            // 2.9999999999 gives "3". Anything else gets at most three decimals, so 1/3 gives
            // "0.333".
            return Math.Abs(q - Math.Round(q)) < 1e-9
                ? Math.Round(q).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                : q.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
