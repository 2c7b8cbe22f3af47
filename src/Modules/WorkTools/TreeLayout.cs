/*
 * Holds the structure-tree card data and a tidy tree layout that places boxes. TreeNodeData keeps
 * per-node values with parent links and a quantity multiplied down from the root. LayoutNode is
 * the box the layout works on. Arrange makes three passes over a LayoutNode tree: Bands finds the
 * deepest box of each level, Breadth computes and caches each subtree's breadth bottom-up, and
 * Place sets positions top-down from both. With leftToRight the axes swap, so levels run along X
 * and siblings along Y.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>One card of the structure tree (built from <c>SwNode</c> by TreeBuilder).</summary>
    internal sealed class TreeNodeData
    {
        public string Name = "";
        public string Path = "";
        public string Config = "";
        public string LevelNo = "";
        public int Level;
        public int QtyInParent = 1;
        /// <summary>
        /// The total is the product of QtyInParent along the path from the root, kept together with
        /// the per-parent quantity.
        /// </summary>
        public double TotalQty = 1;
        public bool IsAssembly;
        public bool IsToolbox;
        public bool Suppressed;
        public bool Collapsed;
        public TreeNodeData Parent;
        public readonly List<TreeNodeData> Children = new List<TreeNodeData>();
        public readonly Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Thumb;

        /// <summary>Number of levels below and including this node (a lone node = 1).</summary>
        public int Depth() => 1 + (Children.Count == 0 ? 0 : Children.Max(c => c.Depth()));

        public IEnumerable<TreeNodeData> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in Children)
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        /// <summary>A small demo tree, shown when the window is opened without data.</summary>
        public static TreeNodeData Sample()
        {
            // The root keeps Level 0 and TotalQty 1, which become the starting values of the
            // products in Add.
            var root = new TreeNodeData { Name = "Assembly", IsAssembly = true };
            var sub = Add(root, "Sub-assembly", "1", 2, true);
            Add(sub, "Part A", "1.1", 4, false);
            Add(sub, "Part B", "1.2", 1, false);
            Add(root, "Part C", "2", 3, false);
            return root;
        }

        static TreeNodeData Add(TreeNodeData parent, string name, string no, int qty, bool asm)
        {
            // Level and TotalQty are derived from the parent: Sub-assembly gets 1×2 = 2, Part A
            // 2×4 = 8, Part B 2×1 = 2 and Part C 1×3 = 3.
            var n = new TreeNodeData
            {
                Name = name, LevelNo = no, Level = parent.Level + 1, QtyInParent = qty,
                TotalQty = parent.TotalQty * qty, IsAssembly = asm, Parent = parent
            };
            parent.Children.Add(n);
            return n;
        }
    }

    /// <summary>A box to place: size in, position out.</summary>
    internal sealed class LayoutNode
    {
        public double Width, Height, X, Y;
        public object Tag;
        public readonly List<LayoutNode> Children = new List<LayoutNode>();

        public IEnumerable<LayoutNode> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in Children)
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }
    }

    /// <summary>
    /// Tidy tree layout: every level gets its own band (as deep as its largest box),
    /// every subtree the breadth of its children, a parent is centred over its children.
    /// </summary>
    internal static class TreeLayout
    {
        /// <summary>Sets X/Y of every node; returns the overall size including the margin.</summary>
        public static (double Width, double Height) Arrange(LayoutNode root, bool leftToRight, double siblingGap, double levelGap, double margin)
        {
            // depth extent of each level (height top-down, width left-right)
            var band = new List<double>();
            Bands(root, 0, band, leftToRight);
            var offset = new double[band.Count];
            // Each level starts after the previous band plus the gap; bands 40 and 60 with a gap
            // of 20 give offsets 0, 60 and 140.
            for (int i = 1; i < band.Count; i++) offset[i] = offset[i - 1] + band[i - 1] + levelGap;

            var breadth = new Dictionary<LayoutNode, double>();
            // Place reads this map for every node, so it must be filled before Place runs.
            Breadth(root, leftToRight, siblingGap, breadth);
            Place(root, 0, margin, margin, leftToRight, siblingGap, offset, breadth);

            double w = 0, h = 0;
            foreach (var n in root.SelfAndDescendants())
            {
                w = Math.Max(w, n.X + n.Width);
                h = Math.Max(h, n.Y + n.Height);
            }
            // The near margin is already inside X and Y, so only the far margin is added here.
            return (w + margin, h + margin);
        }

        static void Bands(LayoutNode n, int level, List<double> band, bool ltr)
        {
            if (band.Count <= level) band.Add(0);
            // In left-to-right mode a level's depth is its widest box, because levels run along X.
            band[level] = Math.Max(band[level], ltr ? n.Width : n.Height);
            foreach (var c in n.Children) Bands(c, level + 1, band, ltr);
        }

        static double Breadth(LayoutNode n, bool ltr, double gap, Dictionary<LayoutNode, double> map)
        {
            double own = ltr ? n.Height : n.Width;
            // A subtree is as broad as its own box or its children plus the gaps between them,
            // whichever is larger; children of 30 and 50 with a gap of 10 give 90, and a parent
            // 120 wide gives 120.
            double kids = n.Children.Sum(c => Breadth(c, ltr, gap, map)) + gap * Math.Max(0, n.Children.Count - 1);
            return map[n] = Math.Max(own, kids);
        }

        static void Place(LayoutNode n, int level, double start, double margin, bool ltr, double gap,
                          double[] offset, Dictionary<LayoutNode, double> breadth)
        {
            double b = breadth[n], own = ltr ? n.Height : n.Width;
            double kids = n.Children.Sum(c => breadth[c]) + gap * Math.Max(0, n.Children.Count - 1);
            // The node is centred within its subtree's breadth.
            double along = start + (b - own) / 2;
            double depth = margin + offset[level];
            if (ltr) { n.X = depth; n.Y = along; } else { n.X = along; n.Y = depth; }

            // The children's block is centred in the same slot; with a breadth of 120 and children
            // of 90, the first child starts 15 past start.
            double s = start + (b - kids) / 2;
            foreach (var c in n.Children)
            {
                Place(c, level + 1, s, margin, ltr, gap, offset, breadth);
                // Each child takes its cached breadth plus one gap, so sibling subtrees never
                // overlap.
                s += breadth[c] + gap;
            }
        }
    }
}
