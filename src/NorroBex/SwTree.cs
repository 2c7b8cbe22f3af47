/*
 * Builds an assembly's component tree as SwNode objects and totals quantities from it. Build reads
 * the active configuration's root component. AddChildren filters each level's components, groups
 * them by file plus referenced configuration while counting instances, recurses into
 * sub-assemblies, and can reshape a level by each sub-assembly's BOM child display value. Number
 * runs last, giving each node its dotted position and a total multiplied down from the root.
 * Flatten and QuantitiesByFile then merge nodes across branches by key or by file.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sofa.Sw
{
    /// <summary>BOM ağacı üretir — tüm tüketiciler için (önizleme, Excel çıktısı, proje BOM'u) tek yapı.</summary>
    internal static class SwTree
    {
        /// <summary>Açık montajdan ağaç üretir. Root = montajın kendisi; çocuklar yaprağa inene kadar.</summary>
        public static SwNode Build(IModelDoc2 assembly, SwTreeOptions opt = null)
        {
            // Missing options mean the SwTreeOptions defaults.
            opt = opt ?? new SwTreeOptions();
            var aDoc = assembly as IAssemblyDoc;
            // Anything other than an assembly document throws rather than returning an empty tree.
            if (aDoc == null) throw new InvalidOperationException("Not an assembly");
            // Lightweight components are resolved before the walk; a failure is ignored and the
            // walk goes on.
            try { aDoc.ResolveAllLightWeightComponents(false); } catch { }

            // The active configuration decides which components are read; without one, the root
            // has an empty configuration and no children.
            var cfgObj = assembly.GetActiveConfiguration() as IConfiguration;
            // The root stands for the assembly itself: count 1 and total equal to the multiplier,
            // so a multiplier of 2 doubles every total below. Its empty LevelNo makes first-level
            // numbers plain "1", "2".
            var root = new SwNode
            {
                Path   = assembly.GetPathName(),
                Config = cfgObj?.Name ?? "",
                Name   = System.IO.Path.GetFileNameWithoutExtension(assembly.GetPathName()),
                Level  = 0,
                LevelNo = "",
                QtyInParent = 1,
                TotalQty = opt.Multiplier,
                IsAssembly = true
            };

            // Without a root component the tree is just the root, which is still numbered.
            var rootComp = cfgObj != null ? cfgObj.GetRootComponent3(true) : null;
            if (rootComp != null)
                AddChildren(root, rootComp, opt);

            // Numbering runs after all reshaping, so positions and totals match the final tree.
            Number(root, opt);
            return root;
        }

        /// <summary>
        /// Builds one level under parent, then recurses. Grouping is per parent, so the same part
        /// under two sub-assemblies stays two nodes until Flatten merges them.
        /// </summary>
        private static void AddChildren(SwNode parent, IComponent2 comp, SwTreeOptions opt)
        {
            var children = SwDocs.ToObjects(comp.GetChildren()).OfType<IComponent2>().ToList();
            // Ordering happens before grouping, so each group sits where its first instance
            // appears in the feature tree.
            var list = OrderByFeatureTree(comp, children);
            // aynı bileşenin (aynı dosya+konfig) birden çok örneği tek node'da toplanır.
            // DİKKAT: ayrı config'ler ASLA birleştirilmez (farklı config = farklı kalem).
            var byKey = new Dictionary<string, SwNode>();

            foreach (var c in list)
            {
                int sup = c.GetSuppression2();
                // Suppressed components are skipped unless requested; every other suppression
                // state passes.
                if (sup != (int)swComponentSuppressionState_e.swComponentSuppressed || opt.IncludeSuppressed)
                {
                    // A property that throws reads as false, so the component counts as in the
                    // BOM, not an envelope and not virtual.
                    bool excl = SafeBool(() => c.ExcludeFromBOM),
                         env  = SafeBool(() => c.IsEnvelope()),
                         vir  = SafeBool(() => c.IsVirtual);
                    // All three filters must pass; the nested ifs act as one AND.
                    if (!excl || opt.IncludeExcludedFromBom)
                    if (!env || opt.IncludeEnvelope)
                    if (!vir || opt.IncludeVirtual)
                    {
                        string path = c.GetPathName() ?? "";
                        var childDoc = c.GetModelDoc2() as IModelDoc2;
                        // A component without a loaded model document is never marked as toolbox.
                        bool isTool = childDoc != null && SwDocs.IsToolbox(childDoc);
                        if (!isTool || opt.IncludeToolbox)
                        {
                            string cfg = c.ReferencedConfiguration ?? "";

                            // Same form as SwNode.Key, so grouping here and merging in Flatten
                            // agree.
                            string key = SwDocs.Key(path) + "|" + cfg;
                            SwNode child;
                            // Further instances only raise the count, and the node keeps the first
                            // instance's name and Component. Three instances of one file and
                            // configuration give one node with QtyInParent 3.
                            if (byKey.TryGetValue(key, out child))
                                child.QtyInParent++;
                            else
                            {
                                // A sub-assembly is recognised from its path or from its loaded
                                // document.
                                bool childIsAsm = SwDocs.IsAssembly(path)
                                    || (childDoc != null && childDoc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY);
                                child = new SwNode
                                {
                                    Path        = path,
                                    Config      = cfg,
                                    Name        = BaseName(c.Name2),
                                    Level       = parent.Level + 1,
                                    QtyInParent = 1,
                                    IsAssembly  = childIsAsm,
                                    IsVirtual   = vir,
                                    IsToolbox   = isTool,
                                    ExcludedFromBom = excl,
                                    Suppressed  = sup == (int)swComponentSuppressionState_e.swComponentSuppressed,
                                    Envelope    = env,
                                    Parent      = parent,
                                    Component   = c
                                };
                                // montaj konfigürasyonunun "alt parçaların BOM'da gösterimi" ayarı
                                if (childIsAsm && childDoc != null)
                                {
                                    // Read from the sub-assembly's referenced configuration; a
                                    // missing configuration or any exception gives 2, and parts
                                    // keep the field's default of 0.
                                    try
                                    {
                                        var acfg = childDoc.GetConfigurationByName(cfg) as IConfiguration;
                                        child.BomChildDisplay = acfg?.ChildComponentDisplayInBOM ?? 2;
                                    }
                                    catch { child.BomChildDisplay = 2; }
                                }
                                byKey[key] = child;
                                parent.Children.Add(child);
                            }
                        }
                    }
                }
            }

            // Recursion follows grouping, so each distinct sub-assembly is expanded once, through
            // its first instance; suppressed ones are not expanded.
            foreach (var n in parent.Children)
                if (n.IsAssembly && n.Component != null && !n.Suppressed)
                    AddChildren(n, n.Component, opt);

            // parent-config "Display subassembly children in BOM" — recurse'dan SONRA (tam nested)
            if (opt.RespectBomChildDisplay)
            {
                // Runs after the recursion, so deeper levels are already reshaped when their
                // parent is.
                for (int i = 0; i < parent.Children.Count; i++)
                {
                    var n = parent.Children[i];
                    if (!n.IsAssembly) continue;
                    // Value 1 keeps the sub-assembly as a single row with no children, value 3
                    // replaces it by its children, and other values leave it as it is.
                    if (n.BomChildDisplay == 1) n.Children.Clear();                          // tek satır kalır
                    else if (n.BomChildDisplay == 3)                                         // çocuklar montajın yerine geçer
                    {
                        // The sub-assembly is removed and its children are inserted at its
                        // position, in their order.
                        parent.Children.RemoveAt(i);
                        int at = i;
                        foreach (var ch in n.Children)
                        {
                            // Two instances of a sub-assembly holding four bolts give one bolt
                            // node with QtyInParent 8 under parent.
                            ch.QtyInParent *= n.QtyInParent;                                 // adet montaj adediyle çarpılır
                            ch.Parent = parent;
                            // Depths below are rewritten, since the children move up one level.
                            Relevel(ch, parent.Level + 1);
                            // Spliced children are not merged with siblings of the same key here;
                            // Flatten merges them later.
                            parent.Children.Insert(at++, ch);
                        }
                        // Resumes after the inserted children. With no children, i steps back so
                        // the node that moved into the freed slot is still checked.
                        i = at - 1;
                    }
                }
            }
        }

        /// <summary>Çocukları özellik ağacındaki "Reference" sırasına göre dizer; okunamazsa dokunulmaz.</summary>
        private static List<IComponent2> OrderByFeatureTree(IComponent2 parent, List<IComponent2> children)
        {
            // Zero or one child needs no ordering.
            if (children.Count < 2) return children;
            try
            {
                var order = new Dictionary<string, int>(StringComparer.Ordinal);
                // The parent's own document holds the feature tree; if it is not loaded, order
                // stays empty and the list is returned unchanged.
                var doc = parent.GetModelDoc2() as IModelDoc2;                 // parent'ın özellik ağacı taranır
                var f = (doc?.FirstFeature()) as IFeature;
                int i = 0;
                for (; f != null; f = f.GetNextFeature() as IFeature)
                {
                    // Only "Reference" features count, indexed in tree order; a repeated name
                    // keeps the later index.
                    if (f.GetTypeName2() == "Reference") order[f.Name] = i++;
                }
                if (order.Count == 0) return children;
                // OrderBy is stable, so components without a matching feature keep their relative
                // order at the end.
                return children.OrderBy(c =>
                {
                    string n = c.Name2 ?? "";
                    // Keeps the text after the last '/', so "Sub-1/Bolt-2" becomes "Bolt-2"; a
                    // name without '/' is unchanged.
                    n = n.Substring(n.LastIndexOf('/') + 1);
                    return order.TryGetValue(n, out int ix) ? ix : int.MaxValue;
                }).ToList();
            }
            catch { return children; }
        }

        /// <summary>
        /// The moved node gets level, its children level + 1, and so on down the subtree.
        /// </summary>
        private static void Relevel(SwNode n, int level)
        {
            n.Level = level;
            foreach (var c in n.Children) Relevel(c, level + 1);
        }

        /// <summary>Hiyerarşik sıra numarası (1.1.2 …) + toplam miktar.</summary>
        private static void Number(SwNode node, SwTreeOptions opt)
        {
            // Numbering restarts at 1 under each parent.
            int k = 1;
            foreach (var ch in node.Children)
            {
                // LevelPad 2 turns 3 into "03"; 0 leaves it unpadded.
                string seg = opt.LevelPad > 0 ? k.ToString().PadLeft(opt.LevelPad, '0') : k.ToString();
                // Parent "1.02" with separator "." gives "1.02.03"; children of the root get just
                // the segment.
                ch.LevelNo = string.IsNullOrEmpty(node.LevelNo) ? seg : node.LevelNo + opt.LevelSeparator + seg;
                // Totals multiply down the path: root 1, sub-assembly 2 and bolt 4 give a bolt
                // total of 8.
                ch.TotalQty = node.TotalQty * ch.QtyInParent;
                Number(ch, opt);
                k++;
            }
        }

        /// <summary>Ağacı düz satır listesine indirir: (node, toplam adet) çiftleri.
        /// partsOnly ise montajlar atlanır. Aynı anahtar birleşir; sıra ilk görünen.</summary>
        public static List<(SwNode node, double qty)> Flatten(SwNode root, bool partsOnly = false)
        {
            // Keyed by SwNode.Key; the separate list keeps first-seen order, since Dictionary
            // enumeration order is not guaranteed.
            var map = new Dictionary<string, (SwNode node, double qty)>();
            var order = new List<string>();
            // Depth-first with parents before children, so merged rows follow first appearance in
            // the tree.
            foreach (var n in root.Descendants())
            {
                // Assemblies are skipped but their children are still visited, since Descendants
                // already flattens the tree.
                if (partsOnly && n.IsAssembly) continue;          // sadece yapraklar
                // The same key in another branch adds its total to the first node's row; that
                // first node stays as the representative.
                if (map.TryGetValue(n.Key, out var e))
                    map[n.Key] = (e.node, e.qty + n.TotalQty);    // aynı parça farklı dallarda da olabilir
                else { map[n.Key] = (n, n.TotalQty); order.Add(n.Key); }
            }
            return order.Select(k => map[k]).ToList();
        }

        /// <summary>Aynı dosyanın tüm örneklerinin toplamı + konfig kırılımı.</summary>
        public static Dictionary<string, (double total, Dictionary<string, double> byConfig, SwNode node)> QuantitiesByFile(SwNode root)
        {
            // File keys ignore case; per-configuration keys are case-sensitive.
            var coll = new Dictionary<string, (double total, Dictionary<string, double> byConfig, SwNode node)>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in root.Descendants())
            {
                // Assemblies use SwDocs.Key and other files their lowercased path; a null path
                // becomes "", so nodes without a path share one entry.
                string k = SwDocs.IsAssembly(n.Path) ? SwDocs.Key(n.Path) : (n.Path ?? "").ToLower();
                if (!coll.TryGetValue(k, out var e))
                    e = (0, new Dictionary<string, double>(StringComparer.Ordinal), n);
                e.total += n.TotalQty;
                // Adds the node's total to its configuration's subtotal, so two "Default" nodes
                // with totals 2 and 3 give 5.
                e.byConfig[n.Config ?? ""] = (e.byConfig.TryGetValue(n.Config ?? "", out double v) ? v : 0) + n.TotalQty;
                // The tuple is a value copy, so it is written back after every update.
                coll[k] = e;
            }
            return coll;
        }

        /// <summary>"Part-1" → "Part". Sadece sayısal son ek atılır.</summary>
        public static string BaseName(string name2)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(name2)) return name2;
            // Drops the parent path before the last '/'.
            string n = name2.Substring(name2.LastIndexOf('/') + 1);
            int dash = n.LastIndexOf('-');
            // Only a numeric tail after the last dash is removed: "Bracket-12" gives "Bracket" and
            // "Bracket-A" stays. "-3" also stays, because a dash at index 0 is not stripped.
            return dash > 0 && int.TryParse(n.Substring(dash + 1), out _) ? n.Substring(0, dash) : n;
        }

        /// <summary>
        /// Any exception from the property read becomes false.
        /// </summary>
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }

    }
}
