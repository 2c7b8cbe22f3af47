using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>One model to inspect: a part/assembly config, with its effective quantity.</summary>
    internal sealed class SpTarget
    {
        public string Path;
        public string Config;
        /// <summary>
        /// Defaults to one piece per target before any multiplier is applied.
        /// </summary>
        public double Qty = 1;
        public IModelDoc2 Model;
    }

    /// <summary>A file plus the parts found inside it, for the picker tables.</summary>
    internal sealed class SpScanItem
    {
        public SpTarget Target;
        public IModelDoc2 Model;
        public string Path, Config;
        public double Qty;
        /// <summary>
        /// A null path gives an empty name instead of an exception.
        /// </summary>
        public string FileName { get { return System.IO.Path.GetFileNameWithoutExtension(Path ?? ""); } }
        public int ConfigCount;
    }
}
