using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Sofa.Sw
{
    /// <summary>
    /// One node of an assembly component tree, with flags for virtual, suppressed,
    /// toolbox, envelope and BOM-excluded components and its quantities.
    /// </summary>
    internal sealed class SwNode
    {
        public string Path;                  ///< referenced file path
        public string Config;                ///< referenced configuration name
        public string Name;                  ///< component instance name
        public int Level;
        public string LevelNo;               ///< dotted structure level, e.g. "1.2.3"
        public int QtyInParent;              ///< quantity within the parent assembly
        public double TotalQty;              ///< total quantity in the whole assembly
        public bool IsAssembly;
        public bool IsVirtual;
        public bool IsToolbox;
        public bool ExcludedFromBom;
        public bool Suppressed;
        public bool Envelope;
        public int BomChildDisplay;          ///< swBomComponentChildDisplay_e
        public SwNode Parent;
        public SolidWorks.Interop.sldworks.IComponent2 Component;
        public readonly List<SwNode> Children = new List<SwNode>();

        /// <summary>
        /// The same file in different configurations yields different keys.
        /// </summary>
        public string Key => SwDocs.Key(Path) + "|" + Config;
        /// <summary>
        /// Falls back to the instance name, then to an empty string.
        /// </summary>
        public string FileName => System.IO.Path.GetFileNameWithoutExtension(Path ?? Name ?? "");

        /// <summary>
        /// Depth-first pre-order that excludes this node itself.
        /// </summary>
        public IEnumerable<SwNode> Descendants()
        {
            foreach (var c in Children)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }

        public IModelDoc2 Model() => Component?.GetModelDoc2() as IModelDoc2;
    }

    /// <summary>
    /// By default toolbox and virtual components are included, while suppressed, BOM-excluded and
    /// envelope components are left out.
    /// </summary>
    internal sealed class SwTreeOptions
    {
        public bool IncludeSuppressed;
        public bool IncludeExcludedFromBom;
        public bool IncludeEnvelope;
        public bool IncludeToolbox = true;
        public bool IncludeVirtual = true;
        public bool RespectBomChildDisplay;   ///< honour "Hide components in BOM" children flag
        /// <summary>
        /// With a pad of 2, the third child of the first child becomes "01.03".
        /// </summary>
        public int LevelPad;                  ///< zero-pad each dotted level to this width (0 = off)
        /// <summary>
        /// The multiplier becomes the root's TotalQty, which scales every quantity in the tree.
        /// </summary>
        public double Multiplier = 1;         ///< quantity multiplier
        public string LevelSeparator = ".";
    }
}
