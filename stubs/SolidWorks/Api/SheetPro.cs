// Stand-in for SolidWorks: the API members only SheetPro calls (body box, bounding box feature).
namespace SolidWorks.Interop.sldworks
{
    public partial interface IModelDoc2
    {
        IFeatureManager FeatureManager { get; }
    }

    public partial interface IFeatureManager
    {
        Feature InsertGlobalBoundingBox(int FitOption, bool TessellatedBody, bool IncludeHiddenBodies, out int Status);
    }

    public partial interface IBody2
    {
        /// <summary>double[6]: x1, y1, z1, x2, y2, z2 in metres.</summary>
        object GetBodyBox();
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swGlobalBoundingBoxFitOptions_e { swBoundingBoxType_BestFit = 0 }
}
