using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>
    /// Bin packer specifico per le barre: ogni pezzo è un rettangolo largo quanto la barra, la barra ha la sua lunghezza.
    ///
    /// Euristiche provate per ogni gruppo, ciascuna con più politiche di scelta della barra:
    ///   - First Fit Decreasing: il pezzo va nella prima barra aperta in cui entra.
    ///   - Best Fit Decreasing: il pezzo va nella barra aperta in cui lascia meno residuo.
    ///   - Multi Best Sum (MBS): ogni barra nuova si riempie col sottoinsieme di pezzi che la satura meglio.
    ///
    /// Tutto deterministico, a parità di input il piano viene sempre uguale.
    /// </summary>
    internal static class CutOptimizer
    {
        private const double Eps = 1e-6;
        /// <summary>Tetto alle combinazioni esplorate per gruppo, oltre questa soglia si tiene la migliore trovata (best-effort).</summary>
        private const int MbsNodeLimit = 40000;

        public static CutPlan Optimize(IEnumerable<CutPiece> pieces, IEnumerable<CutStock> stocks, CutOptions opt)
        {
            opt = opt ?? new CutOptions();
            var plan = new CutPlan { Options = opt };
            // Null inputs become empty, and stock of non-positive length is dropped.
            var stockList = (stocks ?? Enumerable.Empty<CutStock>()).Where(s => s != null && s.Length > 0).ToList();
            // Disponibilità residua per barra, condivisa tra i gruppi in cui la barra entra.
            var globalAvail = stockList.ToDictionary(s => s, s => s.Available > 0 ? s.Available : int.MaxValue);
            var pieceList = (pieces ?? Enumerable.Empty<CutPiece>()).Where(p => p != null && p.Length > 0 && p.Qty > 0).ToList();

            // I gruppi esistono sempre: anche senza etichette si lavora su un unico gruppo.
            var groupOrder = new List<string>();
            foreach (var p in pieceList)
            {
                // Groups match ignoring case, and the first spelling seen is kept.
                if (!groupOrder.Any(g => string.Equals(g, p.Group ?? "", StringComparison.OrdinalIgnoreCase)))
                {
                    groupOrder.Add(p.Group ?? "");
                }
            }

            int idx = 0;
            foreach (var g in groupOrder)
            {
                var items = new List<CutItem>();
                foreach (var p in pieceList.Where(x => string.Equals(x.Group ?? "", g, StringComparison.OrdinalIgnoreCase)))
                {
                    for (int k = 0; k < p.Qty; k++)
                    {
                        // Index runs across all groups and is used only as a stable tie-breaker.
                        items.Add(new CutItem { Piece = p, Length = p.Length, Index = idx++ });
                    }
                }
                // Stocks with a blank group serve every group.
                var gstocks = stockList.Where(s => string.IsNullOrWhiteSpace(s.Group) || string.Equals(s.Group.Trim(), g.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                var res = SolveGroup(g, items, gstocks, globalAvail, opt);
                foreach (var bar in res.Bars)
                {
                    // Stock is charged globally only after a group is solved. Candidates worked on
                    // copies, so later groups see only what the chosen plan used.
                    if (globalAvail[bar.Stock] != int.MaxValue) globalAvail[bar.Stock]--;
                }
                plan.Groups.Add(res);
            }
            return plan;
        }

        /// <summary>
        /// Per ogni gruppo prova tutte le combinazioni di euristica (MBS, Best Fit, First Fit) e di politica di scelta della barra
        /// (lookahead, barra più lunga, ciascuna barra fissa), migliora ogni piano e tiene il migliore secondo Better.
        /// </summary>
        private static CutGroupResult SolveGroup(string group, List<CutItem> items, List<CutStock> stocks, Dictionary<CutStock, int> globalAvail, CutOptions opt)
        {
            // Ties are broken by Index so that the plan is deterministic.
            var sorted = items.OrderByDescending(i => i.Length).ThenBy(i => i.Index).ToList();
            var useCost = stocks.Any(s => s.Cost > 0);
            var candidates = new List<(Fit fit, Policy policy, CutStock fixedStock)>();
            foreach (var fit in new[] { Fit.Mbs, Fit.Best, Fit.First })
            {
                candidates.Add((fit, Policy.LookAhead, null));
                candidates.Add((fit, Policy.Largest, null));
                // With a single stock, Fixed is the same as Largest, so it is not tried.
                if (stocks.Count > 1)
                {
                    foreach (var s in stocks) candidates.Add((fit, Policy.Fixed, s));
                }
            }

            CutGroupResult best = null;
            // Prova ogni candidato su una copia della disponibilità residua e tiene la soluzione migliore.
            foreach (var (fit, policy, fixedStock) in candidates)
            {
                // Each candidate gets its own copy of availability so that trials do not consume
                // each other's stock.
                var avail = stocks.ToDictionary(s => s, s => globalAvail[s]);
                var r = fit == Fit.Mbs ? BuildMbs(group, sorted, stocks, avail, opt, policy, fixedStock, useCost) : Build(group, sorted, stocks, avail, opt, fit, policy, fixedStock);
                Improve(r, stocks, avail, opt, useCost);
                r.Strategy = (fit == Fit.Best ? "BFD" : fit == Fit.First ? "FFD" : "MBS") + "/" + policy + (fixedStock != null ? ":" + fixedStock : "");
                if (best == null || Better(r, best, opt, useCost)) best = r;
            }
            if (best == null) best = new CutGroupResult { Group = group };
            Finalize(best, opt);
            return best;
        }

        private static CutGroupResult Build(string group, List<CutItem> sorted, List<CutStock> stocks, Dictionary<CutStock, int> avail, CutOptions opt, Fit fit, Policy policy, CutStock fixedStock)
        {
            var res = new CutGroupResult { Group = group };
            for (int k = 0; k < sorted.Count; k++)
            {
                var item = sorted[k];
                CutBar target = null;
                double bestRem = double.MaxValue;
                foreach (var bar in res.Bars)
                {
                    var rem = Left(bar, item.Length, opt);
                    // A negative remainder means the piece plus its kerf does not fit.
                    if (rem < -Eps) continue;
                    if (fit == Fit.First) { target = bar; break; }
                    // Only a strictly smaller remainder replaces the target, so ties keep the
                    // earliest bar.
                    if (rem < bestRem - Eps) { bestRem = rem; target = bar; }
                }
                if (target == null)
                {
                    var st = ChooseStock(item, sorted, k, stocks, avail, opt, policy, fixedStock);
                    // If no stock can hold the piece, it becomes unplaced and the loop goes on.
                    if (st == null) { res.Unplaced.Add(item); continue; }
                    Take(avail, st);
                    target = new CutBar { Stock = st };
                    res.Bars.Add(target);
                }
                target.Items.Add(item);
            }
            return res;
        }

        /// <summary>
        /// Multi Best Sum: ogni barra nuova parte dal pezzo più lungo rimasto e si riempie col sottoinsieme dei pezzi restanti che la satura meglio.
        /// Tra le barre candidate si tiene quella col miglior rapporto tra riempimento e prezzo (o lunghezza, se i prezzi non sono definiti);
        /// a parità vince il riempimento maggiore, poi la barra più corta. Un pezzo che non entra in nessuna barra disponibile resta non piazzato.
        /// </summary>
        private static CutGroupResult BuildMbs(string group, List<CutItem> sorted, List<CutStock> stocks, Dictionary<CutStock, int> avail, CutOptions opt, Policy policy, CutStock fixedStock, bool useCost)
        {
            var res = new CutGroupResult { Group = group };
            var remaining = new List<CutItem>(sorted);
            while (remaining.Count > 0)
            {
                // remaining stays sorted by descending length, so the first item is the longest
                // left. If it fits nowhere, it alone becomes unplaced and shorter pieces still go
                // on.
                var first = remaining[0];
                var cands = stocks.Where(s => Has(avail, s) && Fits(s, first.Length, opt)).ToList();
                if (cands.Count == 0)
                {
                    res.Unplaced.Add(first);
                    remaining.RemoveAt(0);
                    continue;
                }
                List<CutStock> order;
                // A fixed stock that is exhausted or too short for the first piece falls back to
                // the longest candidate.
                if (policy == Policy.Fixed && fixedStock != null && cands.Contains(fixedStock)) order = new List<CutStock> { fixedStock };
                else if (policy == Policy.LookAhead) order = cands;
                else order = new List<CutStock> { cands.OrderByDescending(s => s.Length).ThenBy(s => s.Cost).ThenBy(s => stocks.IndexOf(s)).First() };

                CutStock bestStock = null;
                List<CutItem> bestSubset = null;
                double bestRatio = double.MinValue;
                double bestFill = 0;
                foreach (var st in order)
                {
                    var subset = BestSubset(remaining, st.Length - opt.Trim, opt.Kerf);
                    var fill = subset.Sum(i => i.Length);
                    // With prices, a zero-cost stock gets a huge ratio so it always wins.
                    // MaxValue/2 leaves headroom for the 1e-9 comparisons. Without prices the
                    // ratio is the fill fraction, for example 5400 on 6000 gives 0.9.
                    var ratio = useCost ? (st.Cost > 0 ? fill / st.Cost : double.MaxValue / 2) : fill / st.Length;
                    // On equal ratio, a higher fill wins, then a shorter stock.
                    if (bestStock == null || ratio > bestRatio + 1e-9 || (Math.Abs(ratio - bestRatio) <= 1e-9 && (fill > bestFill + Eps || (Math.Abs(fill - bestFill) <= Eps && st.Length < bestStock.Length))))
                    {
                        bestStock = st;
                        bestSubset = subset;
                        bestRatio = ratio;
                        bestFill = fill;
                    }
                }

                Take(avail, bestStock);
                var bar = new CutBar { Stock = bestStock };
                bar.Items.AddRange(bestSubset);
                res.Bars.Add(bar);
                var taken = new HashSet<CutItem>(bestSubset);
                remaining = remaining.Where(i => !taken.Contains(i)).ToList();
            }
            return res;
        }

        /// <summary>
        /// Miglior sottoinsieme per una barra usando una ricerca contenuta. Il primo pezzo entra sempre; gli altri pezzi della stessa lunghezza
        /// sono interscambiabili, quindi li si conta per lunghezza. La ricerca in profondità pota i rami che non possono superare il migliore
        /// trovato e, oltre una soglia di nodi, si tiene la migliore soluzione trovata finora.
        /// </summary>
        private static List<CutItem> BestSubset(List<CutItem> remaining, double usable, double kerf)
        {
            var first = remaining[0];
            // Usable plus one kerf, minus the first piece and its kerf, equals usable minus the
            // first piece. Every further piece costs its length plus one kerf. Example: usable
            // 6000, first 2000 and kerf 3 give a cap of 4000. Three 1000 pieces need 3009 and fit,
            // while four need 4012 and do not.
            var cap = usable + kerf - (first.Length + kerf);
            // Lengths are rounded to 6 decimals so equal pieces share one group. The search then
            // picks a count per length instead of every subset, which keeps identical pieces from
            // multiplying the branches.
            var groups = remaining.Skip(1).GroupBy(i => Math.Round(i.Length, 6)).Select(g => g.ToList()).OrderByDescending(g => g[0].Length).ToList();
            var n = groups.Count;
            var eff = groups.Select(g => g[0].Length + kerf).ToArray();
            var suffix = new double[n + 1];
            // suffix[i] is the total effective length of all groups from i onward. It is the upper
            // bound used for pruning.
            for (int i = n - 1; i >= 0; i--) suffix[i] = suffix[i + 1] + eff[i] * groups[i].Count;
            var take = new int[n];
            var best = new int[n];
            double bestFill = 0;
            int nodes = 0;
            void Search(int k, double left, double fill)
            {
                // The current path is recorded before the node limit is checked, so a search that
                // stops early still returns its best partial fill.
                if (fill > bestFill + Eps) { bestFill = fill; Array.Copy(take, best, n); }
                if (k == n || nodes++ > MbsNodeLimit || left < Eps) return;
                // Prune when even taking everything left, capped by the remaining space, cannot
                // beat the best fill by more than Eps.
                if (fill + Math.Min(left, suffix[k]) <= bestFill + Eps) return;
                // Counts are tried from the largest that fits down to zero, so good fills are
                // found early and pruning bites sooner.
                for (int x = Math.Min(groups[k].Count, (int)Math.Floor((left + Eps) / eff[k])); x >= 0; x--)
                {
                    take[k] = x;
                    Search(k + 1, left - x * eff[k], fill + x * eff[k]);
                    // Once the cap is saturated no branch can do better, so the remaining counts
                    // are skipped.
                    if (bestFill >= cap - Eps) break;
                }
                // take[k] is reset so a later branch cannot copy a stale count for this level into
                // best.
                take[k] = 0;
            }
            // With no room after the first piece, or no other pieces, the subset is just the first
            // piece.
            if (cap > Eps && n > 0) Search(0, cap, 0);
            var subset = new List<CutItem> { first };
            for (int i = 0; i < n; i++) subset.AddRange(groups[i].Take(best[i]));
            return subset;
        }

        /// <summary>
        /// Room left after adding a piece. A kerf is charged only if the bar already holds a piece.
        /// </summary>
        private static double Left(CutBar bar, double length, CutOptions opt)
            => bar.Usable(opt.Trim) - bar.Needed(opt.Kerf) - (bar.Items.Count > 0 ? opt.Kerf : 0) - length;

        private static bool Fits(CutStock s, double needed, CutOptions opt) => s.Length - opt.Trim >= needed - Eps;
        private static bool Has(Dictionary<CutStock, int> avail, CutStock s) => avail.TryGetValue(s, out int n) && n > 0;
        private static void Take(Dictionary<CutStock, int> avail, CutStock s) { if (avail[s] != int.MaxValue) avail[s]--; }
        private static void Give(Dictionary<CutStock, int> avail, CutStock s) { if (avail[s] != int.MaxValue) avail[s]++; }

        /// <summary>
        /// Sceglie la barra su cui aprire una barra nuova. Con politica fissa o della barra più lunga la scelta è diretta; con lookahead
        /// si simula il riempimento col pezzo corrente e i successivi e si tiene la barra col miglior rapporto tra riempimento e prezzo
        /// (o lunghezza, se i prezzi non sono definiti), a parità la più corta.
        /// </summary>
        private static CutStock ChooseStock(CutItem item, List<CutItem> sorted, int pos, List<CutStock> stocks, Dictionary<CutStock, int> avail, CutOptions opt, Policy policy, CutStock fixedStock)
        {
            var cands = stocks.Where(s => Has(avail, s) && Fits(s, item.Length, opt)).ToList();
            if (cands.Count == 0) return null;
            if (policy == Policy.Fixed && fixedStock != null && cands.Contains(fixedStock)) return fixedStock;
            if (policy == Policy.Largest || policy == Policy.Fixed)
            {
                // Fixed reaches here only when its stock cannot take the piece, so it falls back
                // to the longest stock.
                return cands.OrderByDescending(s => s.Length).ThenBy(s => s.Cost).ThenBy(s => stocks.IndexOf(s)).First();
            }
            var useCost = stocks.Any(s => s.Cost > 0);
            CutStock best = null;
            double bestRatio = double.MinValue;
            foreach (var c in cands)
            {
                var usable = c.Length - opt.Trim;
                double fill = item.Length;
                double fillCost = item.Length;
                int cnt = 1;
                // cnt caps the simulation at 10000 pieces per candidate.
                for (int k = pos + 1; k < sorted.Count && cnt < 10000; k++)
                {
                    var need = opt.Kerf + sorted[k].Length;
                    // Later pieces are added greedily when they still fit. fill counts kerf, while
                    // fillCost counts only piece length for the ratio.
                    if (fill + need <= usable + Eps) { fill += need; fillCost += sorted[k].Length; cnt++; }
                }
                var ratio = useCost ? (c.Cost > 0 ? fillCost / c.Cost : double.MaxValue / 2) : fillCost / c.Length;
                if (ratio > bestRatio + 1e-9 || (Math.Abs(ratio - bestRatio) <= 1e-9 && best != null && c.Length < best.Length))
                {
                    bestRatio = ratio; best = c;
                }
            }
            return best;
        }

        private static double Metric(CutStock s, bool useCost) => useCost ? s.Cost : s.Length;

        /// <summary>Migliorie su un piano valido: svuota le barre poco piene e rispedisce i loro pezzi altrove, poi ricerca di sostituzioni
        /// che riducono le barre o il rifilo.</summary>
        private static void Improve(CutGroupResult r, List<CutStock> stocks, Dictionary<CutStock, int> avail, CutOptions opt, bool useCost)
        {
            Eliminate(r, avail, opt);
            Downsize(r, stocks, avail, opt, useCost);
            // Swapping compares every pair of bars and every pair of their pieces, so it only runs
            // at or below SwapLimit pieces. It is capped at 50 rounds.
            if (r.Bars.Sum(b => b.Items.Count) <= opt.SwapLimit)
            {
                for (int iter = 0; iter < 50; iter++)
                {
                    if (!SwapOnce(r, stocks, avail, opt, useCost)) break;
                    Eliminate(r, avail, opt);
                    Downsize(r, stocks, avail, opt, useCost);
                }
            }
            // Pieces are re-sorted because moves and swaps leave them out of order.
            foreach (var b in r.Bars)
            {
                var ordered = b.Items.OrderByDescending(i => i.Length).ThenBy(i => i.Index).ToList();
                b.Items.Clear();
                b.Items.AddRange(ordered);
            }
        }

        private static void Eliminate(CutGroupResult r, Dictionary<CutStock, int> avail, CutOptions opt)
        {
            bool changed = true;
            int guard = 0;
            while (changed && guard++ < 1000)
            {
                changed = false;
                // Bars are tried least full first. Math.Max keeps a zero usable length from
                // dividing by zero.
                foreach (var victim in r.Bars.Select((b, i) => (b, i)).OrderBy(x => x.b.Needed(opt.Kerf) / Math.Max(Eps, x.b.Usable(opt.Trim))).ThenBy(x => x.i).Select(x => x.b).ToList())
                {
                    // Emptying a bar needs at least one other bar to receive its pieces.
                    if (r.Bars.Count < 2) return;
                    var targets = r.Bars.Where(b => !ReferenceEquals(b, victim)).ToList();
                    var moved = new List<(CutItem item, CutBar bar)>();
                    bool ok = true;
                    foreach (var item in victim.Items.OrderByDescending(i => i.Length).ThenBy(i => i.Index))
                    {
                        CutBar t = null;
                        double bestRem = double.MaxValue;
                        foreach (var c in targets)
                        {
                            var rem = Left(c, item.Length, opt);
                            if (rem >= -Eps && rem < bestRem - Eps) { bestRem = rem; t = c; }
                        }
                        if (t == null) { ok = false; break; }
                        t.Items.Add(item);
                        moved.Add((item, t));
                    }
                    if (!ok)
                    {
                        // If any piece finds no room, the pieces already moved are taken back out
                        // and the bar stays.
                        foreach (var m in moved) m.bar.Items.Remove(m.item);
                        continue;
                    }
                    r.Bars.Remove(victim);
                    Give(avail, victim.Stock);
                    changed = true;
                    // After removing a bar, the order is rebuilt because fill ratios have changed.
                    // guard caps the passes at 1000.
                    break;
                }
            }
        }

        private static void Downsize(CutGroupResult r, List<CutStock> stocks, Dictionary<CutStock, int> avail, CutOptions opt, bool useCost)
        {
            foreach (var b in r.Bars)
            {
                var needed = b.Needed(opt.Kerf);
                var best = b.Stock;
                foreach (var s in stocks)
                {
                    if (ReferenceEquals(s, b.Stock) || !Has(avail, s) || !Fits(s, needed, opt)) continue;
                    // A replacement must be strictly cheaper (or shorter without prices). On equal
                    // metric, the shorter stock wins.
                    if (Metric(s, useCost) < Metric(best, useCost) - Eps || (Math.Abs(Metric(s, useCost) - Metric(best, useCost)) <= Eps && s.Length < best.Length - Eps)) best = s;
                }
                if (!ReferenceEquals(best, b.Stock))
                {
                    // Give comes before Take so both counts stay balanced.
                    Give(avail, b.Stock);
                    Take(avail, best);
                    b.Stock = best;
                }
            }
        }

        private static bool SwapOnce(CutGroupResult r, List<CutStock> stocks, Dictionary<CutStock, int> avail, CutOptions opt, bool useCost)
        {
            for (int a = 0; a < r.Bars.Count; a++)
            {
                var barA = r.Bars[a];
                var needed = barA.Needed(opt.Kerf);
                var smaller = stocks.Where(s => !ReferenceEquals(s, barA.Stock) && Metric(s, useCost) < Metric(barA.Stock, useCost) - Eps && Has(avail, s)).OrderBy(s => Metric(s, useCost)).ThenBy(s => s.Length).ToList();
                if (smaller.Count == 0) continue;
                for (int b = 0; b < r.Bars.Count; b++)
                {
                    if (b == a) continue;
                    var barB = r.Bars[b];
                    var capB = barB.Needed(opt.Kerf);
                    var useB = barB.Usable(opt.Trim);
                    foreach (var x in barA.Items)
                    {
                        foreach (var y in barB.Items)
                        {
                            // Only a shorter piece is moved into bar A, so A's need shrinks and it
                            // may move to a cheaper or shorter stock.
                            if (y.Length >= x.Length - Eps) continue;
                            var newA = needed - x.Length + y.Length;
                            // Bar B must still hold its contents after receiving the longer piece.
                            if (capB - y.Length + x.Length > useB + Eps) continue;
                            // smaller is ordered by metric, so the first stock that fits is the
                            // cheapest (or shortest) one.
                            var ns = smaller.FirstOrDefault(s => Fits(s, newA, opt));
                            if (ns == null) continue;
                            // Items are swapped and the method returns at once. The lists being
                            // iterated have just changed, so enumeration cannot continue.
                            barA.Items.Remove(x);
                            barA.Items.Add(y);
                            barB.Items.Remove(y);
                            barB.Items.Add(x);
                            Give(avail, barA.Stock);
                            Take(avail, ns);
                            barA.Stock = ns;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>Ordine dei piani: meno pezzi non piazzati, poi somma minore del prezzo delle barre (o della loro lunghezza se i prezzi
        /// non sono definiti), con i prezzi poi minor lunghezza totale, poi meno barre, poi scarto unico più grande.</summary>
        private static bool Better(CutGroupResult x, CutGroupResult y, CutOptions opt, bool useCost)
        {
            if (x.Unplaced.Count != y.Unplaced.Count) return x.Unplaced.Count < y.Unplaced.Count;
            double sx = x.Bars.Sum(b => Metric(b.Stock, useCost));
            double sy = y.Bars.Sum(b => Metric(b.Stock, useCost));
            if (Math.Abs(sx - sy) > Eps) return sx < sy;
            if (useCost)
            {
                double lx = x.StockLength, ly = y.StockLength;
                if (Math.Abs(lx - ly) > Eps) return lx < ly;
            }
            if (x.Bars.Count != y.Bars.Count) return x.Bars.Count < y.Bars.Count;
            // A larger single leftover is preferred, so offcuts collect in one reusable remnant.
            var rx = x.Bars.Count == 0 ? 0 : x.Bars.Max(b => b.Usable(opt.Trim) - b.Needed(opt.Kerf));
            var ry = y.Bars.Count == 0 ? 0 : y.Bars.Max(b => b.Usable(opt.Trim) - b.Needed(opt.Kerf));
            return rx > ry + Eps;
        }

        private static void Finalize(CutGroupResult r, CutOptions opt)
        {
            foreach (var b in r.Bars)
            {
                var usable = b.Usable(opt.Trim);
                var piecesLength = b.PiecesLength;
                var n = b.Items.Count;
                // Kerf is charged once per piece, including the last one, and the result is
                // clamped at zero. Example: usable 5990, pieces 5900, kerf 3 and 4 pieces give a
                // rest of 78 and a kerf loss of 12.
                var rest = Math.Max(0.0, usable - piecesLength - opt.Kerf * n);
                b.Remnant = rest;
                b.TrimLoss = Math.Min(opt.Trim, b.Stock.Length);
                b.KerfLoss = Math.Max(0.0, usable - piecesLength - rest);
                // A MinRemnant of zero or less means no rest counts as a usable remnant.
                b.UsableRemnant = opt.MinRemnant > 0 && rest >= opt.MinRemnant - Eps ? rest : 0;
                // With stock length 6000, pieces 5900 and a usable remnant of 78, waste is 22.
                b.Waste = b.Stock.Length - piecesLength - b.UsableRemnant;
            }
            // Bars are listed longest stock first, then fullest, then by the earliest piece Index
            // for a stable order.
            var ordered = r.Bars
                .OrderByDescending(b => b.Stock.Length)
                .ThenByDescending(b => b.PiecesLength)
                .ThenBy(b => b.Items.Count > 0 ? b.Items.Min(i => i.Index) : int.MaxValue)
                .ToList();
            r.Bars.Clear();
            r.Bars.AddRange(ordered);
        }

        private enum Fit
        {
            First = 0,
            Best = 1,
            Mbs = 2,
        }

        private enum Policy
        {
            LookAhead = 0,
            Largest = 1,
            Fixed = 2,
        }
    }
}
