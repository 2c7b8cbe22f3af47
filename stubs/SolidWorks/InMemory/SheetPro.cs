// Stand-in for SolidWorks: body boxes and the bounding box feature of the in-memory SolidWorks, for SheetPro.
// No geometry: a test sets each body's box; the feature takes the box of the part's bodies.
using System;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwBody
    {
        /// <summary>x1, y1, z1, x2, y2, z2 in metres, as a test sets it; null: no box.</summary>
        public double[] Box { get; set; }

        public object GetBodyBox() => Box?.Clone();
    }

    public abstract partial class SwModelDoc
    {
        private SwFeatureManager _featureManager;

        public IFeatureManager FeatureManager => _featureManager ?? (_featureManager = new SwFeatureManager(this));
    }

    public partial class SwFeatureManager : IFeatureManager
    {
        private readonly SwModelDoc _doc;

        internal SwFeatureManager(SwModelDoc doc) { _doc = doc; }

        /// <summary>Adds a "Bounding Box" feature and, like SolidWorks, the Total Bounding Box Length/Width/Thickness
        /// properties of the active configuration (document units, mm), largest first. Status 0 = ok, 1 = no body.</summary>
        public Feature InsertGlobalBoundingBox(int FitOption, bool TessellatedBody, bool IncludeHiddenBodies, out int Status)
        {
            var boxes = (_doc as SwPartDoc)?.Bodies.Where(b => b.Box != null && (IncludeHiddenBodies || b.Visible)).Select(b => b.Box).ToList();
            if (boxes == null || boxes.Count == 0) { Status = 1; return null; }
            var size = Enumerable.Range(0, 3).Select(i => (boxes.Max(b => b[i + 3]) - boxes.Min(b => b[i])) * 1000.0).OrderByDescending(x => x).ToArray();
            var props = _doc.ActiveConfiguration.Properties;
            props.Set("Total Bounding Box Length", size[0].ToString("0.##", CultureInfo.InvariantCulture));
            props.Set("Total Bounding Box Width", size[1].ToString("0.##", CultureInfo.InvariantCulture));
            props.Set("Total Bounding Box Thickness", size[2].ToString("0.##", CultureInfo.InvariantCulture));
            _doc.Dirty = true;
            Status = 0;
            return _doc.AddFeature("Bounding Box", "BoundingBoxProfileFeat");
        }
    }
}
