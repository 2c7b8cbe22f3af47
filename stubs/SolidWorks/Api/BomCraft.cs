// Stand-in for SolidWorks: the API members only BomCraft calls.
namespace SolidWorks.Interop.sldworks
{
    public partial interface IPartDoc
    {
        object GetPartBox(bool Fixed);
    }

    public partial interface IAssemblyDoc
    {
        object GetBox(int Options);
    }
}
