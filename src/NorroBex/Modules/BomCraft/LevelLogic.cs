/*
 * Builds level strings for assembly entries and plans one assignment per file, or per file and
 * configuration. Plan filters entries by type and options, groups them in first-seen order and
 * formats each entry's level path with Format. It then picks one level per group according to the
 * duplicate mode, and a fixed top row can precede the groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorroBex.Modules.BomCraft
{
    /// <summary>Pure "Level" logic: format a path (separator+pad+prefix+suffix) by rules, and a planner
    /// that groups entries by file (or file+config) and handles duplicate levels. Not COM → testable.</summary>
    internal static class LevelLogic
    {
        public static string Format(IList<int> parts, BcLevelOptions o)
        {
            if (parts == null || parts.Count == 0) return "";
            // A Pad above zero left-pads each number with zeros: parts 1,2,3 with separator ".",
            // Pad 2 and Prefix "A-" give "A-01.02.03"; a null prefix or suffix adds nothing.
            string core = string.Join(o.Separator ?? "", parts.Select(p => o.Pad > 0 ? p.ToString(CultureInfo.InvariantCulture).PadLeft(o.Pad, '0') : p.ToString(CultureInfo.InvariantCulture)));
            return o.Prefix + core + o.Suffix;
        }

        public static List<LevelAssignment> Plan(IList<LevelEntry> entries, LevelEntry top, BcLevelOptions o)
        {
            bool cfgScope = string.Equals(o.Scope, "Config", StringComparison.OrdinalIgnoreCase);
            // Tuples are values, so each group is read into g, changed and stored back; only the
            // assignment and the level list are shared references.
            var groups = new Dictionary<string, (LevelAssignment a, List<string> levels, double qty)>();
            var order = new List<string>();
            foreach (var e in entries)
            {
                if (e.IsAssembly && !o.IncludeAssemblies) continue;
                if (!e.IsAssembly && !o.IncludeParts) continue;
                if (e.IsToolbox && o.SkipToolbox) continue;
                if (e.IsVirtual && o.SkipVirtual) continue;
                string key = cfgScope ? e.FileKey + "|" + e.Config : e.FileKey;
                if (!groups.TryGetValue(key, out var g))
                {
                    g = (new LevelAssignment { Path = e.Path, Config = cfgScope ? (e.Config ?? "") : "", ConfigInfo = e.Config ?? "", IsAssembly = e.IsAssembly, IsVirtual = e.IsVirtual }, new List<string>(), 0);
                    order.Add(key);
                }
                g.levels.Add(Format(e.LevelPath, o));
                g.qty += e.TotalQty;
                g.a.Occurrences++;
                // Without this write-back, the summed qty would be lost.
                groups[key] = g;
            }

            var result = new List<LevelAssignment>();
            if (top != null && string.Equals(o.TopMode, "Fixed", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(new LevelAssignment { Path = top.Path, Config = cfgScope ? (top.Config ?? "") : "", ConfigInfo = top.Config ?? "", IsAssembly = true, IsTop = true, Occurrences = 1,
                    Level = o.WriteLevel ? (o.TopValue ?? "") : null, Qty = o.WriteQty ? BomLogic.FormatQty(top.TotalQty <= 0 ? 1 : top.TotalQty) : null, AllLevels = new List<string> { o.TopValue ?? "" } });
            }
            foreach (var key in order)
            {
                var g = groups[key]; var dl = g.levels; double tq = g.qty;
                // Empty levels, such as those from an empty level path, are dropped before
                // de-duplication: "1.2", "1.2", "3.1" leaves "1.2", "3.1", which join mode writes
                // as "1.2, 3.1" and any unknown mode as "1.2".
                var distinct = dl.Where(l => l.Length > 0).Distinct().ToList();
                g.a.AllLevels = distinct;
                if (o.WriteLevel)
                {
                    if (distinct.Count <= 1) g.a.Level = distinct.FirstOrDefault() ?? "";
                    else switch ((o.DuplicateMode ?? "First").ToLowerInvariant())
                    {
                        case "join": g.a.Level = string.Join(o.JoinSeparator ?? ", ", distinct); break;
                        case "skip": g.a.Level = null; g.a.Note = "duplicate-skipped"; break;
                        default: g.a.Level = distinct[0]; break;
                    }
                }
                if (o.WriteQty) g.a.Qty = BomLogic.FormatQty(tq);
                result.Add(g.a);
            }
            return result;
        }
    }
}
