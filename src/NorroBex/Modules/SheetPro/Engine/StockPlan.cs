/*
 * Plain data holders for a linear cutting-stock plan: demanded pieces and stock bars that share a
 * Group key, cut options, and a result tree of plan, group results, bars and placed items. The
 * result classes store only their lists and per-bar loss values. Every total on CutGroupResult and
 * CutPlan is summed from the level below on each read, so totals follow bars and groups as they
 * are added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorroBex.Modules.SheetPro.Engine
{
    // Data model of the cutting-stock plan for linear profile bars.

    internal sealed class CutPiece
    {
        public double Length;
        public string Label = "";
        public int Qty = 1;
        public string Group = "";       // profile type + material (bin key)
        public string Info = "";        // e.g. "90° / 45°" — shown in exports
    }

    internal sealed class CutStock
    {
        public double Length;
        public int Available;
        public double Cost;
        public string Name = "";        // optional display label
        public string Group = "";
        /// <summary>
        /// Without a Name, the length is printed with the invariant culture, so 6000.5 shows as
        /// "6000.5" whatever the user's decimal separator.
        /// </summary>
        public override string ToString()
            => string.IsNullOrEmpty(Name) ? Length.ToString(CultureInfo.InvariantCulture) : Name;
    }

    internal sealed class CutOptions
    {
        public double Kerf;
        public double Trim;
        public double MinRemnant;
        public int SwapLimit = 1500;
    }

    internal sealed class CutItem
    {
        public CutPiece Piece;
        public double Length;
        public int Index;
    }

    internal sealed class CutBar
    {
        public CutStock Stock;
        public readonly List<CutItem> Items = new List<CutItem>();
        public double PiecesLength => Items.Sum(i => i.Length);
        /// <summary>
        /// One kerf is counted between each pair of neighbouring pieces: pieces of 500, 400 and 300
        /// with kerf 3 need 1200 + 3 × 2 = 1206. An empty bar needs 0.
        /// </summary>
        public double Needed(double kerf) => Items.Count == 0 ? 0 : PiecesLength + kerf * (Items.Count - 1);
        /// <summary>
        /// Trim is subtracted once per bar, so a 6000 bar with trim 10 leaves 5990 for pieces and
        /// kerfs.
        /// </summary>
        public double Usable(double trim) => Stock.Length - trim;
        /// <summary>
        /// These loss values are only assigned from inside the assembly and stay 0 until then.
        /// </summary>
        public double Remnant { get; internal set; }
        public double UsableRemnant { get; internal set; }
        public double KerfLoss { get; internal set; }
        public double TrimLoss { get; internal set; }
        public double Waste { get; internal set; }
        /// <summary>
        /// A fraction from 0 to 1, measured against the full stock length rather than the usable
        /// length. It is 0 for a bar of zero or negative length.
        /// </summary>
        public double Utilization => Stock.Length > 0 ? PiecesLength / Stock.Length : 0;
    }

    internal sealed class CutGroupResult
    {
        public string Group = "";
        public readonly List<CutBar> Bars = new List<CutBar>();
        public readonly List<CutItem> Unplaced = new List<CutItem>();
        public string Strategy = "";
        public double StockLength => Bars.Sum(b => b.Stock.Length);
        public double PiecesLength => Bars.Sum(b => b.PiecesLength);
        public double UsableRemnant => Bars.Sum(b => b.UsableRemnant);
        public double Waste => Bars.Sum(b => b.Waste);
        public double KerfLoss => Bars.Sum(b => b.KerfLoss);
        public double Cost => Bars.Sum(b => b.Stock.Cost);
        /// <summary>
        /// A percentage, not a fraction: 300 waste on 12000 of stock gives 2.5.
        /// </summary>
        public double WastePercent => StockLength > 0 ? Waste / StockLength * 100 : 0;
    }

    internal sealed class CutPlan
    {
        public CutOptions Options;
        public readonly List<CutGroupResult> Groups = new List<CutGroupResult>();
        public double StockLength => Groups.Sum(g => g.StockLength);
        public double PiecesLength => Groups.Sum(g => g.PiecesLength);
        public double Waste => Groups.Sum(g => g.Waste);
        public double UsableRemnant => Groups.Sum(g => g.UsableRemnant);
        public double Cost => Groups.Sum(g => g.Cost);
        public int BarCount => Groups.Sum(g => g.Bars.Count);
        /// <summary>
        /// Counts CutItem entries, not summed piece quantities.
        /// </summary>
        public int UnplacedCount => Groups.Sum(g => g.Unplaced.Count);
        public double WastePercent => StockLength > 0 ? Waste / StockLength * 100 : 0;
    }
}
