using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorroBex.Modules.DrawPress
{
    // Splits each document's routing value into its individual parts, matches those
    // parts against the named route bands, then orders the members -
    // the core of the merge.
    //
    // A value separator means one document can appear in more than one part when its
    // property holds several values; MultiValueMode decides whether it lands in the
    // part it matched first, in every matched part, or as one combined part.
    internal static class DpGrouping
    {
        // One document can belong to several matched parts when its property carries
        // more than one value. Splitting on the separators gives the individual values
        // to match against. With no separators the whole value is one part.
        public static List<string> SplitValues(string raw, string separators)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
            char[] seps = string.IsNullOrEmpty(separators)
                ? new char[0]
                : separators.ToCharArray();
            string[] parts = seps.Length == 0
                ? new[] { raw }
                : raw.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<string>();
            foreach (var p in parts.Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                if (!list.Any(x => string.Equals(x, p, StringComparison.CurrentCultureIgnoreCase)))
                    list.Add(p);
            }
            return list;
        }

        // Does a document's value belong to this group? The Values column holds one
        // or more entries split on semicolons or line breaks, and each entry is compared
        // exactly or, with a * or ? in it, as a wildcard. With no values the group
        // matches itself by name.
        public static bool Matches(DpRouteGroup g, string value)
        {
            var entries = DpNaming.SplitList(g.Values, ";\n");
            if (entries.Count == 0) entries.Add(g.Name ?? "");

            foreach (var entry in entries)
            {
                if (entry.IndexOf('*') >= 0 || entry.IndexOf('?') >= 0)
                {
                    string pattern = "^" + Regex.Escape(entry).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    if (Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        return true;
                }
                else if (string.Equals(entry, value, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        public static List<DpGroup> Group(IEnumerable<DpMergeDoc> docs, DpMergeSettings s)
        {
            var bands = (s.Groups ?? new List<DpRouteGroup>()).Where(g => !string.IsNullOrWhiteSpace(g.Name)).ToList();
            var groups = new Dictionary<string, DpGroup>(StringComparer.CurrentCultureIgnoreCase);

            DpGroup Get(string name, double order, string template,
                bool other = false, bool combined = false)
            {
                if (!groups.TryGetValue(name, out var g))
                    groups[name] = g = new DpGroup { Name = name, Order = order, FileTemplate = template, IsOther = other, IsCombined = combined };
                return g;
            }

            void Add(DpGroup g, DpMergeDoc doc)
            {
                if (!g.Docs.Contains(doc)) g.Docs.Add(doc);
            }

            string mode = (s.MultiValueMode ?? "Each").ToLowerInvariant();
            string unmatched = (s.UnmatchedMode ?? "Other").ToLowerInvariant();
            int autoOrder = 10000;

            foreach (var d in docs)
            {
                var values = SplitValues(d.GroupValue, s.Separators);

                // Each matched band is recorded once, however many of the document's
                // values it matches.
                var matched = new List<DpRouteGroup>();
                var unclaimed = new List<string>();
                foreach (var v in values)
                {
                    var g = bands.FirstOrDefault(x => Matches(x, v));
                    if (g == null) unclaimed.Add(v);
                    else if (!matched.Contains(g)) matched.Add(g);
                }

                var parts = matched.Select(m => (name: m.Name, order: (double)m.Order,
                                                 template: m.FileTemplate, other: false)).ToList();

                // A value with no band can become a group of its own.
                if (unmatched == "auto")
                {
                    foreach (var u in unclaimed)
                        parts.Add((name: u, order: autoOrder++, template: null, other: false));
                }

                if (parts.Count == 0 && unmatched != "skip")
                    parts.Add((name: string.IsNullOrWhiteSpace(s.OtherGroupName) ? "Other" : s.OtherGroupName,
                               order: double.MaxValue, template: null, other: true));

                if (parts.Count == 0) continue;

                // One part, or each-mode (the default): the document sits in every part
                // it matched. First: the first part only. Combined: one new part joined
                // from its parts - its sheet is the joined name, with no file template.
                if (parts.Count == 1 || mode == "each")
                {
                    foreach (var p in parts) Add(Get(p.name, p.order, p.template, p.other), d);
                }
                else if (mode == "first")
                {
                    var p = parts[0];
                    Add(Get(p.name, p.order, p.template, p.other), d);
                }
                else // combined
                {
                    var core = parts.Where(t => !t.other).OrderBy(t => t.order).ToList();
                    string name = string.Join(s.CombinedJoiner ?? " + ", core.Select(t => t.name));
                    double order = core[0].order + 0.5 + (core.Count / 1000.0);
                    Add(Get(name, order, null, false, true), d);
                }
            }

            var list = groups.Values.ToList();
            foreach (var g in list) Sort(g.Docs, s);
            return list.OrderBy(g => g.IsOther ? 1 : 0).ThenBy(g => g.Order)
                       .ThenBy(g => g.Name, DpNaming.Natural).ToList();
        }

        // Orders the drawings inside a group.
        public static void Sort(List<DpMergeDoc> docs, DpMergeSettings s)
        {
            Comparison<DpMergeDoc> cmp;
            switch ((s.Order ?? "Level").ToLowerInvariant())
            {
                case "filename":
                    cmp = (a, b) => Chain(DpNaming.CompareNatural(a.FileName, b.FileName),
                                           a.Sequence.CompareTo(b.Sequence));
                    break;
                case "property":
                    cmp = (a, b) => Chain(
                        DpNaming.CompareNatural(a.OrderValue, b.OrderValue),
                        DpNaming.CompareNatural(a.LevelNo, b.LevelNo),
                        a.Sequence.CompareTo(b.Sequence));
                    break;
                default: // level
                    cmp = (a, b) => Chain(DpNaming.CompareNatural(a.LevelNo, b.LevelNo),
                                           a.Sequence.CompareTo(b.Sequence));
                    break;
            }
            var indexed = docs.Select((d, i) => (d, i)).ToList();
            indexed.Sort((x, y) => Chain(cmp(x.d, y.d), x.i.CompareTo(y.i)));
            docs.Clear();
            docs.AddRange(indexed.Select(x => x.d));
        }

        private static int Chain(params int[] results)
        {
            return results.FirstOrDefault(r => r != 0);
        }

        // The required fields whose value is missing from the document or from its
        // drawing. An empty marker such as "TBA" counts as missing. `drawingProp` and
        // `modelProp` read a property's stored value, caller supplying how.
        public static List<string> MissingFields(IEnumerable<DpRequiredField> fields,
            Func<string, string> drawingProp, Func<string, string> modelProp,
            string emptyMarkers)
        {
            var markers = new HashSet<string>(
                DpNaming.SplitList(emptyMarkers, ";\n"), StringComparer.CurrentCultureIgnoreCase);

            bool filled(string v) => !string.IsNullOrWhiteSpace(v) && !markers.Contains(v.Trim());

            var missing = new List<string>();
            foreach (var f in fields ?? Enumerable.Empty<DpRequiredField>())
            {
                if (string.IsNullOrWhiteSpace(f.Name)) continue;
                string dwg = null;
                string mdl = null;
                string src = (f.Source ?? "Any").ToLowerInvariant();
                if (src != "model") dwg = drawingProp != null ? drawingProp(f.Name) : null;
                if (src != "drawing") mdl = modelProp != null ? modelProp(f.Name) : null;
                bool ok = src == "drawing" ? filled(dwg)
                        : src == "model" ? filled(mdl)
                        : filled(dwg) || filled(mdl);
                if (!ok) missing.Add(string.IsNullOrWhiteSpace(f.Label) ? f.Name : f.Label);
            }
            return missing;
        }
    }
}
