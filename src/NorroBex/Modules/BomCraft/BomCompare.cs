/*
 * Compares two lists of key and quantity pairs. Sum normalises each side by trimming keys,
 * dropping blank ones and adding up the quantities of keys that differ only in letter case.
 * Compare then walks the BOM keys in first-seen order and afterwards appends the list-only keys in
 * their own order. Each output line carries both quantities and a status.
 */
using System;
using System.Collections.Generic;

namespace NorroBex.Modules.BomCraft
{
    /// <summary>Result of comparing an assembly BOM with an external material list.</summary>
    public sealed class CompareLine
    {
        public string Key { get; set; }
        public double? BomQty { get; set; }
        public double? ListQty { get; set; }
        public CompareStatus Status { get; set; }
        /// <summary>
        /// Missing quantities count as zero, so a MissingInAssembly line with ListQty 3 gives -3
        /// and an extra BOM line with 2 gives 2.
        /// </summary>
        public double Difference => (BomQty ?? 0) - (ListQty ?? 0);
    }

    /// <summary>Compare key→qty. Merges duplicate keys by summing (case-insensitive keys), preserving first-seen key order,
    /// then reports matched-with-diff, in BOM only (extra) and in list only (missing).</summary>
    internal static class BomCompare
    {
        public static List<CompareLine> Compare(IEnumerable<KeyValuePair<string, double>> bom, IEnumerable<KeyValuePair<string, double>> list, double tolerance = 1e-6)
        {
            var (bomQ, bomKey, bomOrder) = Sum(bom);
            var (listQ, listKey, listOrder) = Sum(list);
            var res = new List<CompareLine>();
            foreach (var k in bomOrder)
            {
                double bq = bomQ[k];
                // The lookup ignores case because both dictionaries use OrdinalIgnoreCase; with
                // the default tolerance, 4 against 4.0000005 is a Match.
                if (listQ.TryGetValue(k, out var lq))
                    res.Add(new CompareLine { Key = bomKey[k], BomQty = bq, ListQty = lq, Status = Math.Abs(bq - lq) <= tolerance ? CompareStatus.Match : CompareStatus.QtyMismatch });
                else
                    res.Add(new CompareLine { Key = bomKey[k], BomQty = bq, ListQty = null, Status = CompareStatus.ExtraInAssembly });
            }
            foreach (var k in listOrder)
                if (!bomQ.ContainsKey(k))
                    res.Add(new CompareLine { Key = listKey[k], BomQty = null, ListQty = listQ[k], Status = CompareStatus.MissingInAssembly });
            return res;
        }

        private static (Dictionary<string, double> Q, Dictionary<string, string> Disp, List<string> Order) Sum(IEnumerable<KeyValuePair<string, double>> src)
        {
            var q = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var disp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var kv in src)
            {
                string nk = (kv.Key ?? "").Trim();
                if (nk.Length == 0) continue;
                // The first spelling seen is kept for display: "Bolt" with 2 followed by " bolt "
                // with 3 yields one key "Bolt" with 5.
                if (q.ContainsKey(nk)) q[nk] += kv.Value;
                else { q[nk] = kv.Value; disp[nk] = nk; order.Add(nk); }
            }
            return (q, disp, order);
        }
    }
}
