// Stand-in for SolidWorks: the bounding box BomCraft reads, the value a test sets in place of geometry
// (x1, y1, z1, x2, y2, z2 in metres; null when nothing is set).
namespace SolidWorks.InMemory
{
    public partial class SwModelDoc
    {
        public double[] Box { get; set; }
    }

    public partial class SwPartDoc
    {
        public object GetPartBox(bool Fixed) => Box;
    }

    public partial class SwAssemblyDoc
    {
        public object GetBox(int Options) => Box;
    }
}
